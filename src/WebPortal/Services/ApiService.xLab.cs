/*
 * Reads lab records from the xLab database and a client database with Dapper and returns them as
 * typed DTOs. It also flags a sample's orders and results with a delete status and builds SQL
 * search and sort fragments for Syncfusion grid requests. Each data method opens its own
 * connection from `apidb` inside a `using` and disposes it when the method returns. The two
 * master-patient readers send one multi-statement batch and read its result sets in the order of
 * the SELECTs, attaching each row to its parent object. The xLab-to-portal update loads the
 * client's lookup lists first, then runs the mapping steps in a fixed order and stops at the first
 * one that returns data.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebPortal.Types;
using Api = WebPortal.Services.ApiHelperExtensions;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        /// <summary>
        /// Returns the `teststatic` rows whose id matches, each with its primary container's name
        /// as `ts_container`. The LEFT JOIN keeps a test that has no container, leaving that column
        /// null. A missing id gives an empty list.
        /// </summary>
        public async Task<List<xLab.Types.TestDtoType>> xLab_TestAsync(int id_)
        {
            var sql = @"
SELECT
    t.*,
    cs.cs_name AS ts_container
FROM
    teststatic t
    LEFT JOIN containerstatic cs
        ON cs.cs_id = t.ts_primarycontainer
WHERE
    t.ts_id = @id";

            using var xlabDb = apidb.xLab;

            // The query expression only projects each row unchanged, so this is the Dapper result
            // materialised as a list.
            return (from itm in await xlabDb.QueryAsync<xLab.Types.TestDtoType>(sql, new { id = id_ }) select itm).ToList();
        }
        public async Task<List<xLab.Types.XoeTypeDto>> xLab_XoeAsync(int facility_, string testcode_)
        {
            var sql = @"
SELECT
    x.*
FROM
    xoets x
WHERE
    x.xoe_facility = @id
AND
    x.xoe_tscode = @Tscode";

            using var xlabDb = apidb.xLab;

            return (from itm in await xlabDb.QueryAsync<xLab.Types.XoeTypeDto>(sql, new { id = facility_, Tscode = testcode_ }) select itm).ToList();
        }

        /// <summary>
        /// Returns the first insurance row whose carrier code matches. Because this is
        /// QueryFirstOrDefaultAsync on a class type, no match gives null.
        /// </summary>
        public async Task<xLab.Types.InsuranceCompanyDtoType> xLab_ReadInsuranceCompany(string carriercode_)
        {
            string ssql = @"
SELECT
    *
FROM
    `insurance`
WHERE
    `ins_carriercode` = @CarrierCode";

            using var xlabDb = apidb.xLab;

            return await xlabDb.QueryFirstOrDefaultAsync<xLab.Types.InsuranceCompanyDtoType>(ssql, new
            {
                CarrierCode = carriercode_
            });

        }

        /// <summary>
        /// xLab_ReadSample sets Status to Delete on any sample it finds. When nothing is found it
        /// returns a new object whose Status is the type's default, and unless that default is
        /// Delete this method returns true at once without touching the database.
        /// </summary>
        public async Task<bool> xLab_DeleteSample(string accno_)
        {
            var obSample = await xLab_ReadSample(accno_);

            if (obSample.Status != xLab.Enums.eStatus.Delete) return true;

            var sid = obSample.s_id;

            using (var xlabDb = apidb.xLab)
            {


                // Every order of the sample that is not already "V" becomes "D". This update must
                // run before the orders are reread below, so that the status checks see the new
                // values.
                string usql = @"
UPDATE
    `orders`
SET `o_status` = @OSTATUS
WHERE
    `o_sid` = @SID
AND
    `o_status` != @VSTATUS";

                await xlabDb.ExecuteAsync(usql, new
                {
                    SID = sid,
                    OSTATUS = "D",
                    VSTATUS = "V"
                });

                // Results follow the same rule as orders: every status except "V" becomes "D".
                string rsql = @"
UPDATE
    `results`
SET
    `r_status` = @OSTATUS
WHERE
    `r_sid` = @SID
AND
    `r_status` != @VSTATUS";

                await xlabDb.ExecuteAsync(rsql, new
                {
                    SID = sid,
                    OSTATUS = "D",
                    VSTATUS = "V"
                });


                string sql = @"
SELECT
    *
FROM
    `orders`
WHERE
    `o_sid` = @SID";

                // Orders are reread after the update so that each one's status is either its kept
                // "V" or the new "D".
                List<xLab.Types.OrderDtoType> olist = (await xlabDb.QueryAsync<xLab.Types.OrderDtoType>(sql, new { SID = sid })).ToList();

                foreach (var odbitm in olist)
                {
                    // Outlist rows are removed only for orders now marked "D". Their lists go
                    // because those orders are deleted.
                    if (odbitm.o_status == "D")
                    {
                        string dsql = @"
DELETE FROM
    `ooutlist`
WHERE
    `oo_oid` = @OID";

                        await xlabDb.ExecuteAsync(dsql, new
                        {
                            OID = odbitm.o_id
                        });
                    }
                }

                // Find returns the first order still marked "V", or null. Example: orders A (V)
                // and B (P). B becomes D and its ooutlist rows are deleted, A is found, so the
                // sample is set to "V" and its soutlist rows stay.
                xLab.Types.OrderDtoType obOrder = olist.Find(o => o.o_status == "V");
                var sstatus = string.Empty;
                string strSqlString = string.Empty;
                // Both branches use the same UPDATE text; only the status bound to @SSTATUS
                // differs.
                if (obOrder == null)
                {
                    sstatus = "D";
                    strSqlString = @"
UPDATE
    `samples`
SET
    `s_status` = @SSTATUS
WHERE
    `s_id` = @SID
";
                }
                else
                {
                    sstatus = "V";
                    strSqlString = @"
UPDATE
    `samples`
SET
    `s_status` = @SSTATUS
WHERE
    `s_id` = @SID
";
                }

                await xlabDb.ExecuteAsync(strSqlString, new
                {
                    SID = sid,
                    SSTATUS = sstatus
                });

                // Sample-level outlist rows are removed only when no order of the sample kept
                // status "V".
                if (sstatus == "D")
                {
                    string ssql = @"
DELETE FROM
    `soutlist`
WHERE
    `so_sid` = @SID
";
                    await xlabDb.ExecuteAsync(ssql, new
                    {
                        SID = sid
                    });
                }
            }
            // When the sample is marked for delete and no statement throws, the method reaches
            // this point and returns true.
            return true;
        }


        /// <summary>
        /// Looks up a sample by accession number and tags a found row with Status Delete. It never
        /// returns null: a missing sample yields a new, empty SampleDtoType instead.
        /// </summary>
        public async Task<xLab.Types.SampleDtoType> xLab_ReadSample(string accno_)
        {
            string sql = "SELECT * FROM samples WHERE s_accno = @accno";

            using var xlabDb = apidb.xLab;

            var resp = await xlabDb.QueryFirstOrDefaultAsync<xLab.Types.SampleDtoType>(sql, new { accno = accno_ });


            if (resp != null)
            {
                resp.Status = xLab.Enums.eStatus.Delete;
            }

            return resp ?? new xLab.Types.SampleDtoType();
        }

        /// <summary>
        /// Reads a named string parameter from the grid request. It returns the value and true only
        /// when Params holds the key and the value is a string with some non-whitespace content.
        /// The text comes back untrimmed, so " abc " gives (" abc ", true). A blank string, a
        /// non-string value or a missing key gives (def_, false).
        /// </summary>
        private static (string, bool) GetParam(string key_, string def_, SyncfusionGridReqModel model_)
        {
            if (model_.Params != null && model_.Params.TryGetValue(key_, out var value))
            {
                if (value is string text && !string.IsNullOrEmpty(text.Trim()))
                    return (text, true);
            }
            return (def_, false);
        }

        /// <summary>
        /// Maps a grid search field to the column names it searches. "patient_fullname" expands to
        /// last and first name, so one term matches either column. Any other field gives null, and
        /// ApplySearch then skips it.
        /// </summary>
        internal static string[] PatientSearchColumns(string field_)
        {
            return field_ switch
            {
                "patient_rn" => new[] { "p.`patient_mrn`" },
                "patient_fullname" => new[] { "p.`patient_lname`", "p.`patient_fname`" },
                "room" => new[] { "v.`room`" },
                _ => null
            };
        }

        /// <summary>
        /// Maps a grid sort field to its ORDER BY column, which here is the field name itself. Only
        /// the listed names return non-null; anything else returns null, and ApplySort then adds no
        /// clause.
        /// </summary>
        internal static string PatientSortColumn(string field_)
        {
            return field_ switch
            {
                "patient_fullname" => field_,
                "patient_rn" => field_,
                "patient_sex" => field_,
                "patient_dob" => field_,
                "sample_rn" => field_,
                "dt_collected" => field_,
                "status" => field_,
                _ => null
            };
        }

        /// <summary>
        /// Maps the grid's camel-case sample fields to their column names. Unknown fields return
        /// null.
        /// </summary>
        internal static string SampleSortColumn(string field_)
        {
            return field_ switch
            {
                "sampleRn" => "Sample_id",
                "dtCollected" => "Dtcollected",
                _ => null
            };
        }

        /// <summary>
        /// Maps the grid's visit fields to their column names. Unknown fields return null.
        /// </summary>
        internal static string VisitSortColumn(string field_)
        {
            return field_ switch
            {
                "visitId" => "Visitid",
                "admitted" => "Admitdatetime",
                _ => null
            };
        }

        /// <summary>
        /// Static helpers that append WHERE and ORDER BY text to a query under construction, using
        /// caller-supplied functions that map grid fields to columns.
        /// </summary>
        private static class Details
        {
            public static bool ApplySearch(
            SyncfusionGridReqModel model_,
            StringBuilder sb_,
            DynamicParameters dp_,
            Func<string, string[]> applySearch)
            {
                // A null Search array yields -1, so the single `<= 0` test covers both null and
                // empty. In that case nothing is appended and the method returns false.
                var len = model_.Search?.Length ?? -1;
                if (len <= 0)
                    return false;

                // Seeding the group with FALSE lets every column test begin with " OR " and still
                // form valid SQL.
                sb_.AppendLine(" AND (FALSE ");
                foreach (var term in model_.Search)
                {
                    foreach (var field in term.Fields)
                    {
                        var cols = applySearch(field);
                        if (cols != null)
                        {
                            // An exact match uses "=" with no wildcards. A starts-with search
                            // drops the leading "%" and an ends-with search drops the trailing
                            // one, so a starts-with term "Sm" binds "Sm%".
                            var leadingQuote = term.isEqual || term.isStartsWith ? string.Empty : "%";
                            var trailingQuote = term.isEqual || term.isEndsWith ? string.Empty : "%";
                            var op = term.isEqual ? "=" : "LIKE";

                            foreach (var col in cols)
                            {
                                // The parameter name is "@" plus the field name and the term's
                                // index, so every column of a field shares one parameter and each
                                // search term on the same field binds its own.
                                var name = "@" + field + Array.IndexOf(model_.Search, term);
                                sb_.AppendLine(" OR " + col + " " + op + " " + name);
                                // The key is trimmed before the wildcards are added, so "  smi "
                                // on a contains search binds "%smi%".
                                dp_.Add(name, leadingQuote + term.Key.Trim() + trailingQuote);
                            }
                        }
                    }
                }
                sb_.AppendLine(")");

                return true;
            }

            /// <summary>
            /// Uses only the first entry of Sorted. When that entry's name maps to a column it
            /// appends a single ORDER BY and returns true. A null or empty Sorted, or an unmapped
            /// name, appends nothing and returns false.
            /// </summary>
            public static bool ApplySort(
                SyncfusionGridReqModel model_,
                StringBuilder sb_,
                Func<string, string> applySort)
            {
                var len = model_.Sorted?.Length ?? -1;
                if (len <= 0)
                    return false;

                var sort = model_.Sorted[0];
                var col = applySort(sort.Name);
                if (col != null)
                {
                    // Any direction other than "ascending" or "descending", including null, sorts
                    // ascending.
                    var dir = sort.Direction switch
                    {
                        "ascending" => "ASC",
                        "descending" => "DESC",
                        _ => "ASC"
                    };
                    sb_.AppendLine("ORDER BY " + col + " " + dir);
                    return true;
                }

                return false;
            }

        }

        /// <summary>
        /// Loads the xLab patient, visit, insurance, sample, medications, results, orders and order
        /// ICDs in one eight-statement batch, and tags each object it attaches with Status Delete.
        /// The key values come from the JToken fields PatientMrn, VisitId, Sid and Accno. A missing
        /// patient gives an empty PatientDtoType.
        /// </summary>
        public async Task<xLab.Types.PatientDtoType> xLab_ReadMasterPatient(JToken dto_)
        {
            string sql = @"
SELECT p.*, r.sr_code 
FROM patient p
LEFT JOIN racestatic r ON r.sr_idx = p.pt_race
WHERE p.pt_mrn = @Mrn;

SELECT v.*, b.bt_code, b.bt_description
FROM visit v
LEFT JOIN billingtype b ON b.bt_id = v.v_billtype
WHERE v_id = @VisitId;

SELECT vi.*, ip.ins_carriercode AS primarycarrier, si.ins_carriercode AS secondarycarrier
FROM visitins vi
LEFT JOIN insurance ip ON ip.ins_id = vi.vins_pinsurance
LEFT JOIN insurance si ON si.ins_id = vi.vins_sinsurance
WHERE vi.vins_vid = @VisitId;

SELECT s.*, u1.ucode AS collectedby, u2.ucode AS orderedby, p.doc_code AS doc_code 
FROM samples s
LEFT JOIN users u1 ON u1.UID = s.s_bycollected
LEFT JOIN users u2 ON u2.UID = s.s_byordered
LEFT JOIN physicians p ON p.doc_id = s.s_orderphysician
WHERE s.s_accno = @Accno;

SELECT s.*, m.pmed_name 
FROM sampledrug s
LEFT JOIN medication m ON m.pmed_idx = s.sd_mid
WHERE sd_sid = @Sid;

SELECT r.*
FROM results r
WHERE r.r_sid = @SID;

SELECT o.*, ts.ts_code, ts.ts_name, c.cs_name, c.cs_notes 
FROM orders o
LEFT JOIN teststatic ts ON ts.ts_id = o.o_testid
LEFT JOIN containerstatic c ON c.cs_id = ts.ts_primarycontainer
WHERE o.o_sid = @Sid
AND ts.ts_noreport = false;

SELECT i.*, ic.icd_desc
FROM samples s
LEFT JOIN orders o ON o.o_sid = s.s_id
LEFT JOIN xordtoicd i ON i.x_oid = o.o_id
LEFT JOIN icd ic ON ic.icd_code = i.x_icd
WHERE s.s_accno = @Accno;

";
            using var xlabDb = apidb.xLab;

            var results = await xlabDb.QueryMultipleAsync(sql, new
            {
                Mrn = dto_.Value<string>("PatientMrn"),
                VisitId = dto_.Value<string>("VisitId"),
                Sid = dto_.Value<int>("Sid"),
                Accno = dto_.Value<string>("Accno")
            });

            // The result sets must be read in the same order as the SELECTs, because Dapper's grid
            // reader returns them one after another. Returning here leaves the remaining sets
            // unread.
            var mPatient = results.Read<xLab.Types.PatientDtoType>().FirstOrDefault();


            if (mPatient == null)
            {
                return new xLab.Types.PatientDtoType();
            }

            mPatient.status = xLab.Enums.eStatus.Delete;

            var visit = results.Read<xLab.Types.VisitDtoType>().FirstOrDefault();
            if (visit != null)
            {
                mPatient.visit = visit;
                mPatient.visit.Status = xLab.Enums.eStatus.Delete;
            }

            var visitInsurance = results.Read<xLab.Types.VisitInsuranceDtoType>().FirstOrDefault();
            if (visitInsurance != null)
            {
                mPatient.visit.VisitInsurance = visitInsurance;
                mPatient.visit.VisitInsurance.Status = xLab.Enums.eStatus.Delete;
            }


            // The medications, results, orders and ICD sets are read only when a sample row
            // exists, so their order inside this block must stay aligned with the batch.
            var sample = results.Read<xLab.Types.SampleDtoType>().FirstOrDefault();
            if (sample != null)
            {
                mPatient.visit.sample = sample;
                sample.Status = xLab.Enums.eStatus.Delete;
                mPatient.visit.sample.medications = results.Read<xLab.Types.SampleMedicationDtoType>().ToList();

                mPatient.visit.sample.SampleResults = results.Read<xLab.Types.SampleResultDtoType>().ToList();

                foreach (var rSample in mPatient.visit.sample.Soutlist)
                {
                    rSample.Status = xLab.Enums.eStatus.Delete;
                }
                mPatient.visit.sample.orders = results.Read<xLab.Types.OrderDtoType>().ToList();

                foreach (var order in mPatient.visit.sample.orders)
                {
                    order.Status = xLab.Enums.eStatus.Delete;
                }
                // ICD rows come from a join that starts at the sample, so each one is attached to
                // the order with the same id. Rows with no matching order, such as the null row
                // produced for an order without ICDs, are dropped.
                var orderIcds = results.Read<xLab.Types.OrderIcdDtoType>().ToList();
                foreach (var itm in orderIcds)
                {
                    var obj = mPatient.visit.sample.orders.Find(i => i.o_id == itm.x_oid);
                    if (obj != null)
                    {
                        itm.Status = xLab.Enums.eStatus.Delete;
                        obj.Icds.Add(itm);
                    }
                }

                // Outlist rows are fetched with one query per order. These queries run only after
                // the batch's last result set has been read, and each row found is tagged Delete.
                foreach (var itm in mPatient.visit.sample.orders)
                {
                    string sql2 = @"
SELECT oo.*
FROM
    ooutlist oo
WHERE oo_oid = @OID";

                    foreach (var oitm in await xlabDb.QueryAsync<xLab.Types.OoutlistTypeDto>(sql2, new { OID = itm.o_id }))
                    {
                        oitm.Status = xLab.Enums.eStatus.Delete;
                        mPatient.visit.sample.Ooutlist.Add(oitm);
                    }
                }
            }


            if (mPatient == null)
            {
                return new xLab.Types.PatientDtoType();
            }
            return mPatient;


        }

        #region Objects to map
        /// <summary>
        /// Reads one insurance row from the client database chosen by `clientId`, matched on
        /// `insuranceId`. It returns null when no row matches and also when the query throws.
        /// </summary>
        public async Task<WebPortal.Types.InsuranceCompany> Wp2_ReadInsuranceCompany(JToken dto_)
        {
            using var clientDb = apidb.Client(dto_.Value<string>("clientId"));

            try
            {

                string sql = @"
SELECT
    *
FROM
    `insurance`
WHERE
    `idx` = @IDX
    ";

                return (await clientDb.QueryAsync<WebPortal.Types.InsuranceCompany>(sql, new
                {
                    IDX = dto_.Value<int>("insuranceId"),
                })).FirstOrDefault();


            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a client database's patient, visit, insurance, sample, medications, orders and
        /// order ICDs in one batch and tags each found record "Existing". A missing patient returns
        /// a response whose Patient is null, and a missing visit returns with the patient alone.
        /// Any exception turns into the UnableToFetchData response.
        /// </summary>
        public async Task<ApiResponse<CreateMasterPatientResp>> xLab_ReadMasterPatient(string clientId_, int patient_id_, int visitIdx_, int sid_)
        {

            using var clientDb = apidb.Client(clientId_);

            var resp = new CreateMasterPatientResp();
            try
            {
                string sql = @"
SELECT * FROM patient WHERE patient_id = @PatientId;
SELECT * FROM visit WHERE idx = @VisitIdx;
SELECT * FROM visitinsurance Where visit = @VisitIdx;
SELECT * FROM sample Where sid = @SampleId;

SELECT sm.*, m.name FROM sample_meds sm
LEFT JOIN medications m ON m.idx = sm.med_idx
WHERE sm.sid = @SampleId;

SELECT o.*, t.ts_code AS TestCode 
FROM orders o
LEFT JOIN systests t ON t.ts_id = o.test
WHERE sample_sid = @SampleId;

SELECT oi.*, i.code AS icd_code
FROM order_icd oi
LEFT JOIN icd i ON i.idx = oi.icd_idx
WHERE sid = @SampleId;
";


                var results = await clientDb.QueryMultipleAsync(sql, new
                {
                    PatientId = patient_id_,
                    VisitIdx = visitIdx_,
                    SampleId = sid_
                });

                var patient = results.Read<WebPortal.Types.Patient>().FirstOrDefault();


                if (patient == null)
                {

                    resp.MasterPatientObject.Patient = null;
                    return new ApiResponse<CreateMasterPatientResp>(resp);
                }

                resp.MasterPatientObject.Patient = patient;
                resp.MasterPatientObject.Patient.recordstatus = "Existing";


                // The remaining sets are read in batch order. Returning at a missing visit leaves
                // them unread.
                var visit = results.Read<WebPortal.Types.Visit>().FirstOrDefault();


                if (visit == null)
                {
                    return new ApiResponse<CreateMasterPatientResp>(resp);
                }
                visit.recordstatus = "Existing";
                patient.Visits.Add(visit);

                var visitInsurance = results.Read<WebPortal.Types.VisitInsurance>().FirstOrDefault();
                if (visitInsurance != null)
                {
                    visitInsurance.recordstatus = "Existing";
                    visit.VisitInsurance = visitInsurance;
                }

                var sample = results.Read<WebPortal.Types.Sample>().FirstOrDefault();
                if (sample != null)
                {
                    sample.recordstatus = "Existing";
                    visit.Samples.Add(sample);
                    sample.Medications = results.Read<WebPortal.Types.SampleMedication>().ToList();
                    foreach (var itm in sample.Medications)
                    {
                        // Each medication's display value sHrs is derived from its hrs value by
                        // SampleMedication.ReturnAge.
                        itm.sHrs = SampleMedication.ReturnAge(itm.hrs, false);
                        itm.recordstatus = "Existing";
                    }
                    sample.Orders = results.Read<WebPortal.Types.Order>().ToList();
                    var orderIcds = results.Read<WebPortal.Types.OrderIcd>().ToList();

                    foreach (var itm in sample.Orders)
                    {
                        itm.recordstatus = "Existing";
                        // ICDs are loaded for the whole sample and then split across orders by
                        // matching oid to order_id. An order with no match keeps an empty list.
                        var icds = orderIcds.FindAll(i => i.oid == itm.order_id);
                        if (icds.Count > 0)
                        {

                            itm.OrderIcds.AddRange(icds);
                            foreach (var icd in icds)
                            {
                                icd.recordstatus = "Existing";
                            }
                        }
                    }
                }

                return new ApiResponse<CreateMasterPatientResp>(resp);
            }
            catch (Exception)
            {
                return Api.UnableToFetchData<CreateMasterPatientResp>();
            }

        }


        /// <summary>
        /// Replaces any patient in mpObj with a new chain of patient, visit and sample, then fills
        /// it from the xLab patient through MapXlabToMaster for the client named in the JToken.
        /// </summary>
        public async Task<ApiResponse<InsertOrUpdateResp>> xLab_CreateNewWpPatient(JToken dto_, xLab.Types.PatientDtoType patient, WebPortal.Types.MasterPatientObject mpObj)
        {
            var clientId = dto_.Value<string>("clientId");

            mpObj.Patient = new WebPortal.Types.Patient();
            var visit = new WebPortal.Types.Visit();
            var sample = new WebPortal.Types.Sample();
            visit.Samples.Add(sample);
            mpObj.Patient.Visits.Add(visit);

            return await MapXlabToMaster(mpObj, patient, clientId);
        }




        /// <summary>
        /// Loads the client's lookup lists once, then maps patient, visit, insurance, sample,
        /// medications and orders in that order into MpObj. Each step returns a response; the first
        /// whose Data.Values is non-empty is returned and stops the chain. When all six steps
        /// return empty data, the result is an empty InsertOrUpdateResp.
        /// </summary>
        public async Task<ApiResponse<InsertOrUpdateResp>> xLab_UpdatewpPatientFromxLab(JToken dto_, xLab.Types.PatientDtoType xPatient_, WebPortal.Types.MasterPatientObject MpObj)
        {

            var clientId = dto_.Value<string>("clientId");

            var resp = new InsertOrUpdateResp();

            var sysTests = await GetSysTests(clientId);
            var sysIcds = await GetIcds(clientId);
            var sysBillingTypes = await GetBillingTypes(clientId);
            var sysMedications = await GetMedications(clientId);
            var sysInsuranceCompanies = await GetInsuranceCompanies(clientId);
            var sysPhysicians = await GetPhysiciansInternal(clientId);
            var sysUsers = await GetUsersInternal(clientId);
            var races = await GetRaces(clientId);
            await GetEthnicGroups(clientId);
            var XlabEthnic = await GetXLabEthnicGroups();


            var sysObj = await MapPatient(sysPhysicians, sysUsers, MpObj, xPatient_, races, XlabEthnic, clientId);
            if (sysObj.Data.Values.Count > 0) return sysObj;
            sysObj = await MapVisit(sysBillingTypes, MpObj, xPatient_, clientId);
            if (sysObj.Data.Values.Count > 0) return sysObj;
            sysObj = await MapVisitInsurance(sysInsuranceCompanies, MpObj, xPatient_, clientId);
            if (sysObj.Data.Values.Count > 0) return sysObj;
            sysObj = await MapSample(sysPhysicians, sysUsers, MpObj, xPatient_, clientId);
            if (sysObj.Data.Values.Count > 0) return sysObj;
            sysObj = await MapMedications(sysMedications, MpObj, xPatient_, clientId);
            if (sysObj.Data.Values.Count > 0) return sysObj;
            sysObj = await MapOrder(sysPhysicians, sysTests, sysIcds, sysUsers, MpObj, xPatient_, clientId);
            if (sysObj.Data.Values.Count > 0) return sysObj;

            return new ApiResponse<InsertOrUpdateResp>(resp);
        }
        /// <summary>
        /// Carries the values one save operation works with together: the client id, the order
        /// model, an open client connection with its transaction, a cancellation token, an HTTP
        /// client and the acting user.
        /// </summary>
        private class SaveOperationBundle
        {
            public string ClientId { get; set; }
            public OrderContext Model { get; set; }
            public MySqlConnection ClientDb { get; set; }
            public MySqlTransaction ClientTxn { get; set; }
            public CancellationToken Token { get; set; }
            public LorvolixHttpClient Lorvolix { get; set; }

            public ClaimsPrincipal User { get; set; }

        }
        #endregion
    }
}
