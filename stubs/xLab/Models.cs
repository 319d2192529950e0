// Stand-in for the xLab LIS's xLab.Common models: reads and writes over the xLab database.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Dapper.Contrib.Extensions;
using Newtonsoft.Json.Linq;
using xEngine.Framework;
using xLab.Enums;
using xLab.Types;

namespace xLab.Common
{
    public static class QSCommonEnv
    {
        public static Logger ws_log { get; set; }
        public static xLogger xLog { get; set; }
        public static string DateTimeFormat { get; } = "MM/dd/yyyy HH:mm";
    }

    public static class PatientModel
    {
        public static PatientDto Read(string key, ePatientRead read = ePatientRead.Full, eModelFlags flags = eModelFlags.eAll)
        {
            return Read(key, null, read, flags);
        }

        /// <summary>
        /// eLast: the patient with MRN key and its last visit; otherwise the patient of accession
        /// number key with that one visit and sample. A patient not found comes back NEW.
        /// </summary>
        public static PatientDto Read(string key, string key2, ePatientRead read, eModelFlags flags)
        {
            using var db = Db.Open();
            PatientDto patient;
            VisitDto visit;
            List<SampleDto> samples;
            if (read == ePatientRead.eLast)
            {
                patient = Db.Read<PatientDto>(db, "SELECT * FROM patient WHERE pt_mrn = @key", new { key }).FirstOrDefault();
                if (patient == null)
                    return new PatientDto();
                visit = Db.Read<VisitDto>(db, "SELECT * FROM visit WHERE v_ptid = @pt_id ORDER BY v_idx DESC LIMIT 1", patient).FirstOrDefault();
                if (visit == null)
                    return patient;
                samples = Db.Read<SampleDto>(db, "SELECT * FROM samples WHERE s_vid = @v_id", visit);
            }
            else
            {
                samples = Db.Read<SampleDto>(db, "SELECT * FROM samples WHERE s_accno = @key", new { key });
                if (samples.Count == 0)
                    return new PatientDto();
                visit = Db.Read<VisitDto>(db, "SELECT * FROM visit WHERE v_id = @s_vid", samples[0]).First();
                patient = Db.Read<PatientDto>(db, "SELECT * FROM patient WHERE pt_id = @v_ptid", visit).First();
            }
            visit.insurance = Db.Read<VisitInsuranceDto>(db, "SELECT * FROM visitins WHERE vins_vid = @v_id", visit).FirstOrDefault();
            samples.ForEach(s => SampleModel.Load(db, s));
            visit.Samples.AddRange(samples);
            patient.Visits.Add(visit);
            return patient;
        }

        /// <summary>Saves the patient row and points its visits at it; with saveVisits the visits are saved too.</summary>
        public static void InsertOrUpdate(PatientDto patient, bool saveVisits)
        {
            using (var db = Db.Open())
                Db.Save(db, patient);
            foreach (var visit in patient.Visits)
            {
                visit.v_ptid = patient.pt_id;
                if (saveVisits)
                    VisitModel.InsertOrUpdate(visit);
            }
        }
    }

    public static class VisitModel
    {
        /// <summary>Saves the visit and its insurance, and points its samples at it.</summary>
        public static void InsertOrUpdate(VisitDto visit)
        {
            using var db = Db.Open();
            Db.Save(db, visit);
            if (visit.insurance != null)
            {
                visit.insurance.vins_vid = visit.v_id;
                Db.Save(db, visit.insurance);
            }
            visit.Samples.ForEach(s => s.s_vid = visit.v_id);
        }
    }

    public static class SampleModel
    {
        internal static void Load(IDbConnection db, SampleDto sample)
        {
            sample.containerList.AddRange(Db.Read<SampleContainerDto>(db, @"
SELECT c.*, cs.cs_name FROM samplecontainer c
LEFT JOIN containerstatic cs ON cs.cs_id = c.cont_csid
WHERE c.cont_sid = @s_id", sample));
            foreach (var order in Db.Read<OrderDto>(db, @"
SELECT o.*, ts.ts_code FROM orders o
LEFT JOIN teststatic ts ON ts.ts_id = o.o_testid
WHERE o.o_sid = @s_id", sample))
            {
                order.container = sample.containerList.Find(c => c.cont_idx == order.o_containerid);
                order.Icds.AddRange(Db.Read<OrderIcdDto>(db, @"
SELECT x.*, i.icd_desc FROM xordtoicd x
LEFT JOIN icd i ON i.icd_code = x.x_icd
WHERE x.x_oid = @o_id", order));
                sample.SampleOrders.Add(order);
            }
            sample.resultList.AddRange(Db.Read<ResultDto>(db, "SELECT * FROM results WHERE r_sid = @s_id", sample));
            foreach (var cup in Db.Read<CupDto>(db, "SELECT * FROM cups WHERE cup_sid = @s_id", sample))
            {
                cup.container = sample.containerList.Find(c => c.cont_idx == cup.cup_contidx);
                cup.ctlist.AddRange(Db.Read<CupTestDto>(db, "SELECT * FROM cuptests WHERE ct_cupid = @cup_id", cup));
                cup.crlist.AddRange(Db.Read<CupResultDto>(db, "SELECT * FROM cupresults WHERE cr_cupid = @cup_id", cup));
                cup.crlist.ForEach(cr => cr.resultdata = sample.resultList.Find(r => r.r_id == cr.cr_rid));
                sample.cuplist.Add(cup);
            }
            sample.SampleMedications.AddRange(Db.Read<SampleMedicationsDto>(db, @"
SELECT s.*, m.pmed_name FROM sampledrug s
LEFT JOIN medication m ON m.pmed_idx = s.sd_mid
WHERE s.sd_sid = @s_id", sample));
            sample.SamplePdf.AddRange(Db.Read<SamplePdfDto>(db, "SELECT `key`, `file`, `exclude` FROM samplepdf WHERE `key` = @s_accno", sample));
        }

        /// <summary>
        /// Adds an order for the test, on an uncollected container of the test's primary container
        /// type (a new one when the sample has none). A test already ordered is left as it is.
        /// </summary>
        public static eAddTestErrors AddOrderToSample(SampleDto sample, int testId, int? facility)
        {
            if (sample.SampleOrders.Any(o => o.o_testid == testId && o.o_status != "D" && o.Status != eStatus.DELETED))
                return eAddTestErrors.NONE;
            var test = TestModel.FromTid(testId, false);
            var container = sample.containerList.Find(c => c.cont_csid == test.ts_primarycontainer && !c.cont_collected);
            if (container == null)
            {
                container = new SampleContainerDto { cont_csid = test.ts_primarycontainer };
                sample.containerList.Add(container);
            }
            sample.SampleOrders.Add(new OrderDto { o_testid = testId, o_status = "O", ts_code = test.ts_code, container = container });
            return eAddTestErrors.NONE;
        }

        public static void RemoveOrderFromSample(SampleDto sample, int testId)
        {
            sample.SampleOrders.FindAll(o => o.o_testid == testId).ForEach(o => o.Status = eStatus.DELETED);
        }

        /// <summary>
        /// Saves the sample with its containers (a new one is put on the to-collect list), orders
        /// and their ICDs, medications, cups, results and PDFs.
        /// </summary>
        public static void InsertOrUpdate(SampleDto sample)
        {
            using var db = Db.Open();
            Db.Save(db, sample);
            foreach (var container in sample.containerList)
            {
                container.cont_sid = sample.s_id;
                if (Db.Save(db, container) == eStatus.NEW)
                {
                    container.cont_id = container.cont_idx.Value;
                    db.Execute("UPDATE samplecontainer SET cont_id = @cont_id WHERE cont_idx = @cont_idx", container);
                    db.Execute("INSERT INTO tocollect (tc_contidx) VALUES (@cont_idx)", container);
                }
            }
            sample.SampleOrders.RemoveAll(order =>
            {
                order.o_sid = sample.s_id;
                order.o_containerid = order.container?.cont_idx ?? order.o_containerid;
                if (Db.Save(db, order) == eStatus.DELETED)
                    return true;
                order.Icds.ForEach(icd => icd.x_oid = order.o_id);
                order.Icds.RemoveAll(icd => Db.Save(db, icd) == eStatus.DELETED);
                return false;
            });
            sample.SampleMedications.RemoveAll(med =>
            {
                med.sd_sid = sample.s_id;
                return Db.Save(db, med) == eStatus.DELETED;
            });
            foreach (var cup in sample.cuplist)
            {
                Db.Save(db, cup);
                cup.ctlist.ForEach(ct => Db.Save(db, ct));
                cup.crlist.ForEach(cr => Db.Save(db, cr));
            }
            sample.resultList.ForEach(r => Db.Save(db, r));
            sample.SamplePdf.ForEach(pdf => SamplePdfModel.Record(db, pdf));
        }

        public static bool HasReportableTests(int sid)
        {
            using var db = Db.Open();
            return db.ExecuteScalar<int>(@"
SELECT COUNT(*) FROM orders o
JOIN teststatic ts ON ts.ts_id = o.o_testid
WHERE o.o_sid = @sid AND ts.ts_noreport = 0 AND o.o_status <> 'D'", new { sid }) > 0;
        }

        /// <summary>The orders of each known accession number, each with its container.</summary>
        public static IEnumerable<AccessionContainers> LorvoLixContainers4Accessions(JArray samples)
        {
            using var db = Db.Open();
            var result = new List<AccessionContainers>();
            foreach (var accno in samples.Values<string>())
            {
                var sample = Db.Read<SampleDto>(db, "SELECT * FROM samples WHERE s_accno = @accno", new { accno }).FirstOrDefault();
                if (sample == null)
                    continue;
                Load(db, sample);
                result.Add(new AccessionContainers { accno = accno, orders = sample.SampleOrders });
            }
            return result;
        }
    }

    public static class SamplePdfModel
    {
        static string Root => ConfigurationManager.AppSettings["attachments"];

        /// <summary>The name a PDF is saved under.</summary>
        public static string RequisitionAttachment(string attachment, string accno) => attachment + ".pdf";

        public static string AttachmentFullPath(string file, string accno)
        {
            return Path.GetFullPath(Path.Combine(Root, accno, RequisitionAttachment(file, accno)));
        }

        /// <summary>Writes the PDF under the attachments folder and records it for its sample.</summary>
        public static void ToPdf(SamplePdfDto pdf)
        {
            string path = AttachmentFullPath(pdf.file, pdf.key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = File.Create(path))
            {
                pdf.stream.Seek(0, SeekOrigin.Begin);
                pdf.stream.CopyTo(file);
            }
            using var db = Db.Open();
            Record(db, new SamplePdfDto { key = pdf.key, file = RequisitionAttachment(pdf.file, pdf.key), exclude = pdf.exclude });
        }

        internal static void Record(IDbConnection db, SamplePdfDto pdf)
        {
            db.Execute(@"
INSERT INTO samplepdf (`key`, `file`, `exclude`) VALUES (@key, @file, @exclude)
ON DUPLICATE KEY UPDATE `exclude` = @exclude", new { pdf.key, pdf.file, pdf.exclude });
        }
    }

    public static class ToCollectModel
    {
        public static void RemovebyContIdx(int cont_idx)
        {
            using var db = Db.Open();
            db.Execute("DELETE FROM tocollect WHERE tc_contidx = @cont_idx", new { cont_idx });
        }
    }

    public static class TestModel
    {
        static TestsDto Read(string where, object param, bool withWorkstations)
        {
            using var db = Db.Open();
            var test = db.QueryFirstOrDefault<TestsDto>("SELECT * FROM teststatic WHERE " + where, param);
            if (test != null && withWorkstations)
                test.workstationList = db.Query<WorkstationDto>("SELECT w_facility FROM workstation WHERE w_tsid = @ts_id", test).ToList();
            return test;
        }

        public static TestsDto FromTid(int? id, bool withWorkstations = true) => Read("ts_id = @id", new { id }, withWorkstations);

        public static TestsDto FromTcode(string code, bool withWorkstations = true) => Read("ts_code = @code", new { code }, withWorkstations);
    }

    public static class ContainerModel
    {
        public static ContainerDto FromId(int? id)
        {
            using var db = Db.Open();
            var container = db.QueryFirst<ContainerDto>("SELECT cs_name AS Name, cs_requiresite AS Require_Site FROM containerstatic WHERE cs_id = @id", new { id });
            container.CollectionSites = db.Query<CollectionSiteDto>("SELECT code, `desc`, requirecmt FROM containersite WHERE cs_id = @id", new { id }).ToList();
            return container;
        }
    }

    public static class PortalClientModel
    {
        public static PortalClientDto FromID(string clientId)
        {
            using var db = Db.Open();
            return db.QueryFirstOrDefault<PortalClientDto>("SELECT ClientId, facility FROM portalclient WHERE ClientId = @clientId", new { clientId });
        }
    }

    public static class LocationModel
    {
        public static LocationDto FromCode(string code)
        {
            using var db = Db.Open();
            return db.QueryFirstOrDefault<LocationDto>("SELECT loc_id FROM location WHERE loc_code = @code", new { code }) ?? new LocationDto();
        }
    }

    public static class FacilityModel
    {
        /// <summary>The parent of the facility; NEW when it has none.</summary>
        public static FacilityDto FromClient(int? facility)
        {
            using var db = Db.Open();
            return Db.Read<FacilityDto>(db, @"
SELECT p.f_id AS fid FROM facility f
JOIN facility p ON p.f_id = f.f_parent
WHERE f.f_id = @facility", new { facility }).FirstOrDefault() ?? new FacilityDto();
        }
    }

    public static class IcdModel
    {
        public static IcdDto FromCode(string code)
        {
            using var db = Db.Open();
            return db.QueryFirstOrDefault<IcdDto>("SELECT icd_code, icd_desc FROM icd WHERE icd_code = @code", new { code });
        }
    }

    public static class PhysicianModel
    {
        public static PhysicianDto FromCodeR(string code)
        {
            using var db = Db.Open();
            var physician = Db.Read<PhysicianDto>(db, "SELECT * FROM physicians WHERE doc_code = @code", new { code }).FirstOrDefault();
            physician?.phy2loc.AddRange(db.Query<PhyToLocDto>("SELECT locId FROM phytoloc WHERE doc_id = @doc_id", physician));
            return physician;
        }

        public static void InsertOrUpdate(PhysicianDto dto)
        {
            using var db = Db.Open();
            Db.Save(db, dto);
            foreach (var loc in dto.phy2loc)
                db.Execute("INSERT IGNORE INTO phytoloc (doc_id, locId) VALUES (@doc_id, @locId)", new { dto.doc_id, loc.locId });
        }
    }

    public static class UserModel
    {
        public static List<UserDto> Persistent { get; internal set; } = new List<UserDto>();

        public static List<UserDto> ReadUsersByCode(string code)
        {
            using var db = Db.Open();
            var users = db.Query<UserDto>("SELECT * FROM users WHERE ucode = @code", new { code }).ToList();
            foreach (var user in users)
                user.userToFacility.AddRange(db.Query<UserToFacility>("SELECT facility FROM usertofacility WHERE uf_uid = @UID", user));
            return users;
        }

        /// <summary>Inserts a new user (no UID yet) or updates it, adds its facility links, and returns its UID.</summary>
        public static int? InsertOrUpdate(UserDto dto)
        {
            using var db = Db.Open();
            Db.InsertOrUpdate(db, dto, dto.UID == 0, Persistent);
            foreach (var link in dto.userToFacility)
                db.Execute("INSERT IGNORE INTO usertofacility (uf_uid, facility) VALUES (@UID, @facility)", new { dto.UID, link.facility });
            return dto.UID;
        }
    }

    public static class InsuranceCompanyModel
    {
        public static List<InsuranceCompanyDto> Persistent { get; internal set; } = new List<InsuranceCompanyDto>();

        public static void InsertOrUpdate(InsuranceCompanyDto dto)
        {
            using var db = Db.Open();
            Db.InsertOrUpdate(db, dto, dto.ins_id == 0, Persistent);
        }
    }

    public static class OrderCancelModel
    {
        public static void InsertOrUpdate(OrderCancelDto dto)
        {
            using var db = Db.Open();
            Db.Save(db, dto);
        }
    }

    public static class RequisitionModel
    {
        /// <summary>Stores the requisition of the accession number; returns the affected row count.</summary>
        public static int InsertOrUpdate(RequisitionDto dto)
        {
            using var db = Db.Open();
            return db.Execute(@"
INSERT INTO requisition (accno, requisition) VALUES (@accno, @requisition)
ON DUPLICATE KEY UPDATE requisition = @requisition", dto);
        }
    }

    public static class MicroSourceModel
    {
        public static List<MicroSourceDto> Persistent { get; internal set; } = new List<MicroSourceDto>();

        public static MicroSourceDto ReadByCode(string code) => Persistent.Find(m => m.src_code == code);
    }

    public static class RaceSpeciesModel
    {
        public static List<RaceSpeciesDto> Persistent { get; internal set; } = new List<RaceSpeciesDto>();
    }

    public static class EthnicityModel
    {
        public static List<XLabEthnicGroup> Persistent { get; internal set; } = new List<XLabEthnicGroup>();
    }

    public static class BillingTypeModel
    {
        public static List<BillingTypeDto> Persistent { get; internal set; } = new List<BillingTypeDto>();
    }

    public static class RelationshipModel
    {
        public static List<RelationshipDto> Persistent { get; internal set; } = new List<RelationshipDto>();
    }

    public static class MedicationModel
    {
        public static List<MedicationDto> Persistent { get; internal set; } = new List<MedicationDto>();
    }

    /// <summary>Loads the models' Persistent lists from the xLab database.</summary>
    public static class BuildPersistent
    {
        public static void ReadAllPersistent()
        {
            using var db = Db.Open();
            RaceSpeciesModel.Persistent = db.Query<RaceSpeciesDto>("SELECT sr_idx, sr_code FROM racestatic").ToList();
            EthnicityModel.Persistent = db.Query<XLabEthnicGroup>("SELECT e_idx, e_code FROM ethnicgroup").ToList();
            BillingTypeModel.Persistent = db.Query<BillingTypeDto>("SELECT bt_id, bt_code FROM billingtype").ToList();
            RelationshipModel.Persistent = db.Query<RelationshipDto>("SELECT rel_id, rel_codecode FROM relationship").ToList();
            InsuranceCompanyModel.Persistent = db.Query<InsuranceCompanyDto>("SELECT * FROM insurance").ToList();
            MedicationModel.Persistent = db.Query<MedicationDto>("SELECT pmed_idx, pmed_name FROM medication").ToList();
        }

        public static void ReadPortalPersistent()
        {
            using var db = Db.Open();
            UserModel.Persistent = db.Query<UserDto>("SELECT * FROM users").ToList();
        }

        public static void ReadMicroPersistent()
        {
            using var db = Db.Open();
            MicroSourceModel.Persistent = db.Query<MicroSourceDto>("SELECT src_idx, src_code FROM microsource").ToList();
        }
    }

    public static class UniformFileNameHash
    {
        /// <summary>A stable two-level sub-folder of baseDirectory taken from the SHA-1 of key.</summary>
        public static string StablePathFrom(string baseDirectory, string key)
        {
            using var sha = SHA1.Create();
            string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""))).Replace("-", "").ToLowerInvariant();
            return Path.Combine(baseDirectory, hex.Substring(0, 2), hex.Substring(2, 2));
        }
    }

    /// <summary>Plain stand-in for the LIS's rule engine: no rules are configured.</summary>
    public static class BusinessRules
    {
        public static List<string> ApplyBusinessRules(PatientDto p, VisitDto v, SampleDto s, eOrderSource source) => new List<string>();

        public static void ApplyReflexRules(PatientDto p, VisitDto v, SampleDto s, eOrderSource source)
        {
        }
    }
}
