/*
 * Maps one patient read from the xLab database onto the web portal's MasterPatientObject, one part
 * at a time: visit, visit insurance, sample, medications and orders. Each Map method first copies
 * fields with a ToWebPortalType conversion and returns its errors at once. It then resolves coded
 * references against the system lists passed in and adds any missing entry to the portal for
 * clientId. Added physicians, users, medications, tests and ICDs are also appended to those lists,
 * so later lookups in the same run reuse them. Stored records move from recordstatus Existing to
 * Dirty, and medications and orders can be set to Delete. The later methods read Visits[0] and
 * Samples[0], which MapVisit and MapSample create when their lists are empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using xLab.Types;
using WebPortal.Service.Extensions;
using WebPortal.Types;
using System.Web;
using Newtonsoft.Json;
using Dapper.Contrib.Extensions;
using System.Security.Cryptography;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        public async Task<ApiResponse<InsertOrUpdateResp>> MapVisit(List<BillingType> sysBillingTypes, MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId)
        {
            // Nothing in this method adds to resp, so a successful call returns an empty error
            // list.
            var resp = new InsertOrUpdateResp();
            Visit visit;

            /* Add a Visit if there isn't one - the client may or may not add one before we get this far */
            if (MpObj.Patient.Visits == null || MpObj.Patient.Visits.Count == 0)
            {
                // An empty visit list gets a blank Visit, which becomes the target of the mapping
                // below.
                visit = new Visit();
                MpObj.Patient.Visits.Add(visit);
            }
            else
            {
                // Only the first visit is mapped; any further visits are left untouched.
                visit = MpObj.Patient.Visits[0];
            }
            BillingType bt = null;
            // The conversion writes the xLab visit fields into visit in place and reports field
            // errors in Data.Values. A blank visit appended above stays in the list even when this
            // returns early.
            var response = xLabPatient.visit.ToWebPortalType(visit);
            if (response.Data.Values.Count > 0)
            {
                return response; /* badly formatted dates will cause an error so we need to reject the update */
            }
            // The billing type is resolved only when xLab supplies a code, and it is matched by
            // exact, case-sensitive equality on code.
            if (xLabPatient.visit.bt_code != null)
            {
                bt = sysBillingTypes.Find(b => b.code == xLabPatient.visit.bt_code);
                if (bt == null)
                {
                    // A code with no system match is inserted for this client, using the xLab
                    // description.
                    bt = new BillingType() { code = xLabPatient.visit.bt_code, desc = xLabPatient.visit.bt_description };
                    await InsertBillingType(clientId, bt);
                }
            }

            if (bt != null)
            {
                // With no bt_code, BillingCode keeps whatever value the visit already had.
                visit.BillingCode = bt.idx;
            }
            // Only a stored record becomes Dirty. A visit created above keeps the status a new
            // Visit starts with.
            if (visit.recordstatus == "Existing")
            {
                visit.recordstatus = "Dirty";
            }

            return new ApiResponse<InsertOrUpdateResp>(resp);
        }

        public async Task<ApiResponse<InsertOrUpdateResp>> MapVisitInsurance(List<InsuranceCompany> sysInsuranceCompanies, MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId)
        {
            // Reads the first visit without checking, so it relies on one existing; MapVisit
            // creates one when the list is empty.
            var visit = MpObj.Patient.Visits[0];

            InsertOrUpdateResp resp = new InsertOrUpdateResp();

            // Relationships are loaded on every call. The lambda below turns a relationship idx
            // into its Code, or into null when no relationship has that idx.
            List<Relationship> rels = await GetRelationships(clientId);

            if (xLabPatient.visit.VisitInsurance == null)
            {
                // A missing insurance block becomes an empty DTO, so the conversion and the null
                // checks below always have an object to read.
                xLabPatient.visit.VisitInsurance = new VisitInsuranceDtoType();
            }

            // The conversion writes into visit.VisitInsurance before any carrier is resolved. An
            // early return further down therefore leaves those field changes in place, without the
            // Dirty flag.
            var response = xLabPatient.visit.VisitInsurance.ToWebPortalType(visit.VisitInsurance, idx => rels.FirstOrDefault(r => r.idx == idx)?.Code);
            if (response.Data.Values.Count > 0)
            {
                return response; /* badly formatted dates will cause an error so we need to reject the update */
            }

            // The primary insurer is looked up in the system list by the carrier code,
            // primarycarrier. The xLab fetch that follows, for a missing carrier, uses the numeric
            // id vins_pinsurance instead.
            if (xLabPatient.visit.VisitInsurance.vins_pinsurance != null)
            {
                InsuranceCompany pins = sysInsuranceCompanies.Find(i => i.CarrierCode == xLabPatient.visit.VisitInsurance.primarycarrier);
                if (pins == null)
                {
                    // ins[0] assumes the xLab insurance row exists for that id.
                    List<InsuranceCompanyDtoType> ins = await xLab_InsuranceCompany((int)xLabPatient.visit.VisitInsurance.vins_pinsurance);
                    pins = ins[0].ToWebPortalType();
                    try
                    {
                        await AddInsuranceCompany(clientId, pins);
                    }
                    catch (WP2ObjectExistsException ex)
                    {
                        // Error code 3 is returned when the portal reports that the company
                        // already exists. Neither pinsid nor the secondary insurer is set in that
                        // case.
                        resp.Values.Add(new SaveUpdateError() { ErrorCode = 3, FieldName = "", ErrorText = ex.Message });
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }
                }
                visit.VisitInsurance.pinsid = pins.Idx;
            }

            if (xLabPatient.visit.VisitInsurance.vins_sinsurance != null)
            {
                // This mirrors the primary block, using secondarycarrier, vins_sinsurance and
                // sinsid.
                InsuranceCompany pins = sysInsuranceCompanies.Find(i => i.CarrierCode == xLabPatient.visit.VisitInsurance.secondarycarrier);
                if (pins == null)
                {
                    List<InsuranceCompanyDtoType> ins = await xLab_InsuranceCompany((int)xLabPatient.visit.VisitInsurance.vins_sinsurance);
                    pins = ins[0].ToWebPortalType();
                    try
                    {
                        await AddInsuranceCompany(clientId, pins);
                    }
                    catch (WP2ObjectExistsException ex)
                    {
                        resp.Values.Add(new SaveUpdateError() { ErrorCode = 3, FieldName = "", ErrorText = ex.Message });
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }
                }
                visit.VisitInsurance.sinsid = pins.Idx;
            }

            // Marks stored insurance as changed only after both carriers have been resolved
            // without error.
            if (visit.VisitInsurance.recordstatus == "Existing")
            {
                visit.VisitInsurance.recordstatus = "Dirty";
            }

            return new ApiResponse<InsertOrUpdateResp>(resp);
        }

        private async Task<int?> TryAddPhysician(List<PhysicianViewModel> sysPhysicians, PhysicianDtoType xlabPhy_, PatientDtoType xLabPatient, string clientId)
        {
            int? ret = null;
            // Code is checked first, then UPIN. A UPIN-only match returns that physician and
            // adds nothing.
            var MpPhysician = sysPhysicians.Find(p => p.code == xlabPhy_.doc_code);
            if (MpPhysician == null)
            {
                /* Check UPIN */
                var upinPhysician = sysPhysicians.Find(p => p.upin == xlabPhy_.doc_upin);
                // With ==, a null doc_upin matches a system physician whose upin is also null.
                if (upinPhysician == null)
                {
                    /* Add the physician */
                    var np = new PhysicianAddModel()
                    {
                        code = xlabPhy_.doc_code,
                        upin = xlabPhy_.doc_upin,
                        lastName = xlabPhy_.doc_lname,
                        firstName = xlabPhy_.doc_fname,
                        middleName = xlabPhy_.doc_middlename,
                        enabled = true,
                    };
                    
                    // The added physician is appended, so a later call with the same list can find
                    // it by code instead of adding it again.
                    var addedPhysician = await AddPhysician(clientId, np);
                    sysPhysicians.Add(addedPhysician);
                    ret = addedPhysician.id;
                }
                else
                {
                    ret = upinPhysician.id;
                }
            }
            else
            {
                ret = MpPhysician.id;
            }
            return ret;
        }

        public async Task<ApiResponse<InsertOrUpdateResp>> MapSample(List<PhysicianViewModel> sysPhysicians, List<UserViewModel> sysUsers, MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId)
        {
            // Only the first sample is ever mapped; any other samples are ignored.
            var visit = MpObj.Patient.Visits[0];  /* This method only called if visit exists */

            InsertOrUpdateResp resp = new InsertOrUpdateResp();

            if (visit.Samples == null || visit.Samples.Count == 0)
            {
                visit.Samples.Add(new Sample());
            }

            // The sample fields are copied into Samples[0] in place, and conversion errors are
            // handed back unchanged.
            var response = xLabPatient.visit.sample.ToWebPortalType(visit.Samples[0]);
            if (response.Data.Values.Count > 0)
            {
                return response; /* badly formatted dates will cause an error so we need to reject the update */
            }
            if (xLabPatient.visit.sample.s_orderphysician != null)
            {
                // When xLab has no physician row for the id, this block is skipped and
                // Ordering_provider keeps its earlier value.
                xLab.Types.PhysicianDtoType xlabPhy = (await xLab_PhysicianAsync((int)xLabPatient.visit.sample.s_orderphysician)).FirstOrDefault();
                if (xlabPhy != null)
                {
                    // phy is looked up before TryAddPhysician runs, so it is null when the
                    // physician is new or matched only by UPIN. In both cases the xLab doc_code is
                    // used as the user code below; when phy is found its code equals doc_code
                    // anyway.
                    var phy = sysPhysicians.Find(p => p.code == xlabPhy.doc_code);
                    var ret = await TryAddPhysician(sysPhysicians, xlabPhy, xLabPatient, clientId);
                    if (ret == null)
                    {
                        resp.Values.Add(new SaveUpdateError() { ErrorCode = 6, FieldName = "", ErrorText = "Failed to add Ordering Physician " + xlabPhy.doc_code });
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }
                    // The returned user id is not used here, and its -1 failure value does not
                    // stop the mapping.
                    await GetOrAddPhysicianAsUser(sysUsers, phy?.code ?? xlabPhy.doc_code, xLabPatient.visit.sample.s_orderphysician, clientId);
                    // Stores the physician id, not the physician's user id.
                    visit.Samples[0].Ordering_provider = ret;
                }
            }

            if (!string.IsNullOrWhiteSpace(xLabPatient.visit.sample.orderedby))
            {
                // The xLab user is read here only to confirm it exists and to supply ucode for the
                // error text; GetOrAddUser fetches it again when it must add the user.
                var xlabUser = (await xLab_UserAsync((int)xLabPatient.visit.sample.s_byordered)).FirstOrDefault();
                if(xlabUser == null)
                {
                    resp.Values.Add(new SaveUpdateError() { ErrorCode = 6, FieldName = "", ErrorText = "Error reading xLab user ID: " + xLabPatient.visit.sample.s_byordered });
                    return new ApiResponse<InsertOrUpdateResp>(resp);
                }

                // The orderedby text is matched case-insensitively against the code of the system
                // users.
                var ret = await GetOrAddUser(sysUsers, xLabPatient.visit.sample.orderedby, (int)xLabPatient.visit.sample.s_byordered, clientId);

                // GetOrAddUser returns -1 on any failure, which this check turns into error code
                // 6.
                if (ret < 1)
                {
                    resp.Values.Add(new SaveUpdateError() { ErrorCode = 6, FieldName = "", ErrorText = "Failed to add Ordered By " + xlabUser.ucode });
                    return new ApiResponse<InsertOrUpdateResp>(resp);
                }
                visit.Samples[0].Orderedby = ret;
            }

            if (!string.IsNullOrWhiteSpace(xLabPatient.visit.sample.collectedBy))
            {
                // This follows the same steps as Ordered By, using collectedBy and s_bycollected.
                var xlabUser = (await xLab_UserAsync((int)xLabPatient.visit.sample.s_bycollected)).FirstOrDefault();
                if (xlabUser == null)
                {
                    resp.Values.Add(new SaveUpdateError() { ErrorCode = 6, FieldName = "", ErrorText = "Error reading xLab user ID: " + xLabPatient.visit.sample.s_bycollected });
                    return new ApiResponse<InsertOrUpdateResp>(resp);
                }
                var ret = await GetOrAddUser(sysUsers, xLabPatient.visit.sample.collectedBy, (int)xLabPatient.visit.sample.s_bycollected, clientId);

                if (ret < 1)
                {
                    resp.Values.Add(new SaveUpdateError() { ErrorCode = 6, FieldName = "", ErrorText = "Failed to add Collected By " + xlabUser.ucode, });
                    return new ApiResponse<InsertOrUpdateResp>(resp);
                }
                visit.Samples[0].Collectedby = ret;
            }


            // Stored samples become Dirty only after all three people have been resolved.
            if (visit.Samples[0].recordstatus == "Existing")
            {
                visit.Samples[0].recordstatus = "Dirty";
            }

            return new ApiResponse<InsertOrUpdateResp>(resp);
        }

        public async Task<ApiResponse<InsertOrUpdateResp>> MapMedications(List<Medication> sysMedications, MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId)
        {
            var visit = MpObj.Patient.Visits[0];  /* This method only called if visit exists */

            InsertOrUpdateResp resp = new InsertOrUpdateResp();
            // Each xLab medication is matched to a system medication by exact, case-sensitive
            // name, and a missing one is added and appended.
            foreach (var itm in xLabPatient.visit.sample.medications)
            {
                var MpSampleMed = new SampleMedication();
                var MpMed = sysMedications.FirstOrDefault(m => m.Name == itm.pmed_name);
                if (MpMed == null)
                {
                    MpMed = await AddMedication(clientId, new Medication() { Name = itm.pmed_name });
                    sysMedications.Add(MpMed);
                }
                MpSampleMed.med_idx = MpMed.Idx;
                MpSampleMed.hrs = itm.sd_hrs;
                MpSampleMed.name = MpMed.Name;

                // Entries are deduplicated by med_idx, so a medication already on the sample keeps
                // its previous hrs.
                if (visit.Samples[0].Medications.Find(m => m.med_idx == MpSampleMed.med_idx) == null)
                {
                    visit.Samples[0].Medications.Add(MpSampleMed);
                }
            }
            /* Delete medications that are Existing but are not in the update */
            foreach (var itm in visit.Samples[0].Medications)
            {
                // Entries not listed in the update are set to Delete, unless they are New.
                // Example: the sample holds Existing A and B and the update lists A and C. C is
                // added, B becomes Delete, and A keeps its status, since nothing here marks
                // medications Dirty.
                if (itm.recordstatus != "New")
                {
                    if (xLabPatient.visit.sample.medications.Find(m => m.pmed_name == itm.name) == null)
                    {
                        itm.recordstatus = "Delete";
                    }
                }
            }

            // This method adds no errors, so resp is always empty.
            return new ApiResponse<InsertOrUpdateResp>(resp);
        }

        public async Task<ApiResponse<InsertOrUpdateResp>> MapOrder(List<PhysicianViewModel> sysPhysicians, List<SysTest> sysTests, List<Icd> sysIcds, List<UserViewModel> sysUsers,
            MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId)
        {
            var visit = MpObj.Patient.Visits[0];  /* This method only called if visit exists */

            InsertOrUpdateResp resp = new InsertOrUpdateResp();

            // Each order item is processed in turn. Orders handled before an early return below
            // have already changed the sample.
            foreach (var itm in xLabPatient.visit.sample.orders)
            {
                // The xLab test is fetched by the numeric o_testid, while the system test and the
                // order are matched by ts_code.
                var xTests = await xLab_TestAsync((int)itm.o_testid);
                // Report-only tests create no order and no ICDs. The lab test row is assumed to
                // exist, since xTests[0] is read unchecked.
                if (!xTests[0].ts_noreport)  /* Report only - no order to create */
                {
                    var tc = sysTests.Find(t => t.ts_code == itm.ts_code);
                    if (tc == null)
                    {
                        // xXoe[0] is read unchecked, so this assumes an xoe row exists for the
                        // test code.
                        var xXoe = await xLab_XoeAsync(1, xTests[0].ts_code);
                        tc = new SysTest()
                        {
                            ts_name = xTests[0].ts_name,
                            ts_code = xTests[0].ts_code,
                            ts_instructions = xTests[0].ts_note,
                            ts_container = xTests[0].ts_container,
                            ts_supports_priority = xXoe[0].xoe_allowpriority,
                            ts_requires_approval = xXoe[0].xoe_requires_approval,
                            ts_order = xXoe[0].xoe_order,
                            ts_visible = true
                        };
                        // The new test is inserted and appended, so later order items with the
                        // same ts_code find it in sysTests.
                        await InsertTestAsync(clientId, tc);
                        sysTests.Add(tc);
                    }

                    // Existing orders are matched by TestCode on the first sample only.
                    var orderObj = visit.Samples[0].Orders.Find(o => o.TestCode == itm.ts_code);
                    if (orderObj != null)
                    {
                        // A D status on an existing order marks it Delete and changes none of its
                        // other fields.
                        if (itm.o_status == "D")
                        {
                            orderObj.recordstatus = "Delete";
                        }
                        else
                        {
                            // The update path sets neither ordering_provider nor the ICD
                            // deletions. It refreshes the test, the timestamps, the people and the
                            // status.
                            orderObj.test = tc.ts_id;
                            orderObj.collected_timestamp = itm.o_dtcollected;
                            // A blank name stores null. Otherwise the user is resolved on every
                            // order, and after the first add it can be found in sysUsers.
                            orderObj.collector_identifier = string.IsNullOrWhiteSpace(xLabPatient.visit.sample.collectedBy) ? (int?)null :
                                await GetOrAddUser(sysUsers,
                                    xLabPatient.visit.sample.collectedBy,
                                    xLabPatient.visit.sample.s_bycollected,
                                    clientId);
                            orderObj.requested_timestamp = xLabPatient.visit.sample.s_dtordered;

                            orderObj.requestor_identifier = string.IsNullOrWhiteSpace(xLabPatient.visit.sample.orderedby) ? (int?)null :
                                    await GetOrAddUser(sysUsers,
                                    xLabPatient.visit.sample.orderedby,
                                    xLabPatient.visit.sample.s_byordered,
                                    clientId);

                            orderObj.received_timestamp = xLabPatient.visit.sample.s_dtreceived;
                            orderObj.status = itm.o_status;
                            if (orderObj.recordstatus == "Existing")
                            {
                                orderObj.recordstatus = "Dirty";
                            }
                        }
                    }
                    else if (itm.o_status != "D")
                    {
                        orderObj = new Order()
                        {
                            test = tc.ts_id,
                            collected_timestamp = itm.o_dtcollected,
                            collector_identifier = string.IsNullOrWhiteSpace(xLabPatient.visit.sample.collectedBy) ? (int?)null :
                                    await GetOrAddUser(sysUsers,
                                        xLabPatient.visit.sample.collectedBy,
                                        xLabPatient.visit.sample.s_bycollected,
                                        clientId),
                            requested_timestamp = xLabPatient.visit.sample.s_dtordered,
                            requestor_identifier = string.IsNullOrWhiteSpace(xLabPatient.visit.sample.orderedby) ? (int?)null :
                                    await GetOrAddUser(sysUsers,
                                        xLabPatient.visit.sample.orderedby,
                                        xLabPatient.visit.sample.s_byordered,
                                        clientId),
                            received_timestamp = xLabPatient.visit.sample.s_dtreceived,
                            TestCode = itm.ts_code,
                            status = itm.o_status,
                        };
                        // The ordering physician is set only when a new order is created.
                        if (xLabPatient.visit.sample.s_orderphysician != null)
                        {
                            xLab.Types.PhysicianDtoType xlabPhy = (await xLab_PhysicianAsync((int)xLabPatient.visit.sample.s_orderphysician)).First();
                            var ret = await TryAddPhysician(sysPhysicians, xlabPhy, xLabPatient, clientId);
                            // ordering_provider holds the physician id from TryAddPhysician, as
                            // Ordering_provider does in MapSample.
                            orderObj.ordering_provider = ret;
                            if (ret != null)
                            {
                                // This looks up the sample's doc_code in the list TryAddPhysician
                                // may just have extended. On a miss (a UPIN-only match) the lab
                                // doc_code is used, as in MapSample.
                                var phyPatient = sysPhysicians.Find(p => p.code == xLabPatient.visit.sample.doc_code);
                                await GetOrAddPhysicianAsUser(sysUsers, phyPatient?.code ?? xlabPhy.doc_code, xLabPatient.visit.sample.s_orderphysician, clientId);
                            }
                        }
                        visit.Samples[0].Orders.Add(orderObj);
                    }

                    // A user that could not be found or added (-1) rejects the update, as in MapSample.
                    if (orderObj?.collector_identifier < 1 || orderObj?.requestor_identifier < 1)
                    {
                        // A null orderObj or a null identifier compares false here, so only -1
                        // fails. Order items after the failing one are not processed.
                        resp.Values.Add(new SaveUpdateError() { ErrorCode = 6, FieldName = "", ErrorText = "Failed to add user for order " + itm.ts_code });
                        return new ApiResponse<InsertOrUpdateResp>(resp);
                    }

                    /* Now process the ICDs for this test */
                    if (itm.o_status != "D")
                    {
                        // The D check also keeps orderObj non-null here, since every other path
                        // either found or created an order.
                        foreach (var icd in itm.Icds)
                        {
                            // ICDs are matched by exact Code, and a missing one is added for the
                            // client.
                            var ic = sysIcds.FirstOrDefault(i => i.Code == icd.x_icd);
                            if (ic == null)
                            {
                                // The added model's id, code and description are copied into an
                                // Icd and appended, so later orders reuse it.
                                var newIcd = await AddIcd(clientId, new IcdAddModel() { Code = icd.x_icd, Description = icd.icd_desc });
                                ic = new Icd() {Idx = newIcd.id, Code = newIcd.code, Description = newIcd.description };
                                sysIcds.Add(ic);
                            }
                            // An existing OrderIcd is matched on icd_code, which new entries set
                            // too, so a code listed twice is added once.
                            if (orderObj.OrderIcds.Find(i => i.icd_code == icd.x_icd) == null)
                            {
                                orderObj.OrderIcds.Add(new OrderIcd() { icd_idx = ic.Idx, icd_code = icd.x_icd });
                            }
                        }
                    }
                }
            }
            // resp is empty unless a user failure returned earlier.
            return new ApiResponse<InsertOrUpdateResp>(resp);
        }

        /**
         * <summary>Attempts to find the user in the WP 2 user </summary>
         * 
         */
        async Task<int?> GetOrAddUser(List<UserViewModel> sysUsers, string UserCode_, int? UserId_, string clientId)
        {
            // Matches sysUsers by code, ignoring case, and returns the first hit. With no hit, the
            // user is built from the xLab users row for UserId_ and added to the portal.
            var MpUser = sysUsers.FirstOrDefault(itm => String.Compare(itm.code, UserCode_, StringComparison.OrdinalIgnoreCase) == 0);
            if (MpUser != null)
            {
                return MpUser.id;
            }
            else
            {
                /* Not in WP2 already need to add it */
                try
                {
                    // A null UserId_, a missing xLab row or a failing AddUser all throw here and
                    // end in the -1 return below.
                    var xlabUser = (await xLab_UserAsync((int)UserId_)).First();
                    var newUser = new UserAddModel()
                    {
                        enabled = true,
                        code = xlabUser.ucode,
                        lastName = xlabUser.ULname,
                        firstName = xlabUser.UFname,
                        username = xlabUser.ULogin,
                        password = PasswordHash.HashPassword(xlabUser.UPassword),
                        homePage = "/portal/inbox",
                    };
                    // New users get only the UpdateData and AddData rights. Permissions on the
                    // returned model are derived from that same acl.
                    newUser.acl = WebPortalUser.eACL.UpdateData | WebPortalUser.eACL.AddData;
                    MpUser = await AddUser(clientId, newUser);
                    MpUser.Permissions = WebPortalUser.PermissionList.FromAcl(newUser.acl);
                    // Appending lets later calls with the same list match the user, provided its
                    // code equals the UserCode_ being searched.
                    sysUsers.Add(MpUser);
                    return MpUser.id;
                }
                catch (Exception)
                {
                    // -1 is the failure signal. MapSample and MapOrder reject the update when the
                    // result is below 1.
                    return -1;
                }
            }
        }

        /**
         * <summary>Gets or adds a user for the Providers / Phys in WebPortal</summary>
         */
        async Task<int?> GetOrAddPhysicianAsUser(List<UserViewModel> sysUsers, string PhysicianCode_, int? PhysicianId_, string clientId)
        {
            // This follows the steps of GetOrAddUser, but it reads the xLab physicians row, and
            // doc_code serves as both code and username.
            var MpUser = sysUsers.FirstOrDefault(itm => String.Compare(itm.code, PhysicianCode_, StringComparison.OrdinalIgnoreCase) == 0);
            if (MpUser != null)
            {
                return MpUser.id;
            }
            else
            {
                /* Not in WP2 already need to add it */
                try
                {
                    // A null PhysicianId_ or a missing physician row throws and yields -1.
                    var xlabUser = (await xLab_PhysicianAsync((int)PhysicianId_)).First();
                    var newUser = new UserAddModel()
                    {
                        enabled = true,
                        code = xlabUser.doc_code,
                        lastName = xlabUser.doc_lname,
                        firstName = xlabUser.doc_fname,
                        username = xlabUser.doc_code,
                        homePage = "/portal/inbox"
                    };

                    /* If no password in xLab create a random one */
                    string p = xlabUser.doc_password?.Trim();
                    // A null or whitespace-only doc_password is replaced by a random one, so every
                    // added physician user has a password.
                    if (string.IsNullOrEmpty(p))
                    {
                        p = CreateRandomPassword();
                    }
                    newUser.password = PasswordHash.HashPassword(p);

                    newUser.acl = WebPortalUser.eACL.UpdateData | WebPortalUser.eACL.AddData;

                    MpUser = await AddUser(clientId, newUser);
                    MpUser.Permissions = WebPortalUser.PermissionList.FromAcl(newUser.acl);
                    sysUsers.Add(MpUser);
                    return MpUser.id;
                }
                catch (Exception)
                {
                    // Callers treat -1 as failure. MapSample and MapOrder do not check this
                    // method's result.
                    return -1;
                }

            }
        }

        private static string CreateRandomPassword()
        {
            // 24 random bytes encode to exactly 32 Base64 characters with no padding, since 24 is
            // a multiple of 3.
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create())
            {
                // The bytes come from the platform's cryptographic random generator, not from
                // System.Random.
                rng.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes);
        }

        public async Task<List<InsuranceCompanyDtoType>> xLab_InsuranceCompany(int id_)
        {
            // The id is passed as a Dapper parameter, not concatenated into the SQL. The list is
            // empty when no row matches, and callers here index it with [0], First or
            // FirstOrDefault.
            string sql = "SELECT * FROM insurance WHERE ins_id = @id";
            // The connection from apidb.xLab is disposed when the method returns.
            using var xlabDb = apidb.xLab;
            return (await xlabDb.QueryAsync<InsuranceCompanyDtoType>(sql, new { id = id_ })).ToList<InsuranceCompanyDtoType>();
        }

        public async Task<List<PhysicianDtoType>> xLab_PhysicianAsync(int id_)
        {
            // Returns all matching physician rows; the callers use only the first.
            string sql = "SELECT * FROM physicians WHERE doc_id = @id";
            using var xlabDb = apidb.xLab;
            return (await xlabDb.QueryAsync<PhysicianDtoType>(sql, new { id = id_ })).ToList();
        }

        public async Task<List<UserDtoType>> xLab_UserAsync(int id_)
        {
            // Looks up users by UID, the same id that the sample's s_byordered and s_bycollected
            // fields carry.
            string sql = "SELECT * FROM users WHERE UID = @id";
            using var xlabDb = apidb.xLab;
            return (await xlabDb.QueryAsync<UserDtoType>(sql, new { id = id_ })).ToList();
        }
    }
}
