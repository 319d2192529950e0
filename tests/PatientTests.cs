/*
 * Drives the program's HTTP endpoints through ProgramFixture.Post, which adds the client token,
 * and then reads the xLab database with Dapper to see what each call wrote. Create copies a seeded
 * portal patient, with visit, insurance, sample, orders, containers and medications, into xLab.
 * Update reconciles a record xLab already has, and cancel changes the status of unverified orders
 * and samples. Insurance create copies a carrier only once. Refusals come back as problem JSON
 * whose title or detail the tests match.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dapper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the shared collection, so these tests use the same running program and databases as
    /// the other classes and never run alongside them.
    /// </summary>
    [Collection("program")]
    public class PatientTests
    {
        readonly ProgramFixture program;

        public PatientTests(ProgramFixture program_) { program = program_; }

        /// <summary>
        /// The ids 1 name seeded portal rows. The checks follow each portal key into its xLab
        /// counterpart: the physician by code DOC1, the ordering user by code NURSE1, and the
        /// insurance, containers and drug.
        /// </summary>
        [Fact]
        public async Task CreateCopiesPortalPatientIntoXlab()
        {
            var (status, _) = await program.Post("patients/create", new { clientId = ProgramFixture.Client, patientId = 1, visitId = 1, sid = 1 });
            Assert.Equal(HttpStatusCode.OK, status);

            using var db = program.Xlab();
            var patient = db.QuerySingle("SELECT * FROM patient WHERE pt_mrn = 'MRN100'");
            Assert.Equal("Doe", (string)patient.pt_lname);
            Assert.Equal(1, (int)patient.pt_race);
            Assert.Equal(2, (int)patient.pt_facility);
            var doctor = db.QuerySingle("SELECT * FROM physicians WHERE doc_code = 'DOC1'");
            Assert.Equal((int)doctor.doc_id, (int)patient.pt_primaryphysician);
            var visit = db.QuerySingle("SELECT * FROM visit WHERE v_ptid = @pt_id", new { patient.pt_id });
            Assert.Equal("V100", (string)visit.v_id);
            // Compared as decimal because the xLab column is read back as a decimal, not as text.
            Assert.Equal(65.5m, (decimal)visit.v_height);
            Assert.Equal(1, (int)visit.v_billtype);
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT vins_pinsurance FROM visitins WHERE vins_vid = 'V100'"));
            var sample = db.QuerySingle("SELECT * FROM samples WHERE s_accno = 'ACC100'");
            Assert.Equal("V100", (string)sample.s_vid);
            Assert.Equal((int)doctor.doc_id, (int)sample.s_orderphysician);
            Assert.Equal(1, (int)sample.s_bycollected);
            Assert.Equal("NURSE1", db.ExecuteScalar<string>("SELECT ucode FROM users WHERE UID = @s_byordered", new { sample.s_byordered }));
            // LEFT JOIN keeps orders without an ICD, and ORDER BY ts_code lines the rows up with
            // the expected arrays.
            var orders = db.Query("SELECT ts.ts_code, o.o_priority, o.o_containerid, x.x_icd FROM orders o JOIN teststatic ts ON ts.ts_id = o.o_testid " +
                "LEFT JOIN xordtoicd x ON x.x_oid = o.o_id WHERE o.o_sid = @s_id ORDER BY ts.ts_code", new { sample.s_id }).ToList();
            Assert.Equal(new[] { "BMP", "CBC" }, orders.Select(o => (string)o.ts_code));
            // Worked example: BMP sorts first and has no ICD row, so it gives null; CBC carries
            // R51.
            Assert.Equal(new[] { null, "R51" }, orders.Select(o => (string)o.x_icd));
            // Two containers of this sample must have entries in tocollect.
            Assert.Equal(2, db.ExecuteScalar<int>("SELECT COUNT(*) FROM samplecontainer c JOIN tocollect t ON t.tc_contidx = c.cont_idx WHERE c.cont_sid = @s_id", new { sample.s_id }));
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT sd_mid FROM sampledrug WHERE sd_sid = @s_id AND sd_hrs = 12", new { sample.s_id }));
        }

        [Fact]
        public async Task CreateForUnknownClientIsRefused()
        {
            // "9-NONE" is not a seeded client, so a valid token for 1-CLA is still refused with
            // 401.
            var (status, body) = await program.Post("patients/create", new { clientId = "9-NONE", patientId = 1, visitId = 1, sid = 1 });
            Assert.Equal(HttpStatusCode.Unauthorized, status);
            Assert.Equal("Authentication error", (string)body["title"]);

        }

        /// <summary>
        /// Portal sample 2 corresponds to xLab sample 200. An order xLab has but the portal no
        /// longer has is expected to be removed, leaving only CBC, and to be logged in ordercancel
        /// with a fixed reason. The patient must still have one visit, not a duplicate.
        /// </summary>
        [Fact]
        public async Task UpdateCancelsOrdersNoLongerInPortal()
        {
            var (status, _) = await program.Post("patients/update", new { clientId = ProgramFixture.Client, patientId = 2, visitId = 2, sid = 2 });
            Assert.Equal(HttpStatusCode.OK, status);

            using var db = program.Xlab();
            Assert.Equal(new[] { "CBC" }, db.Query<string>("SELECT ts.ts_code FROM orders o JOIN teststatic ts ON ts.ts_id = o.o_testid WHERE o.o_sid = 200"));
            var cancel = db.QuerySingle("SELECT * FROM ordercancel WHERE cancel_orderid = 200");
            Assert.Equal("Canceled by Portal Client", (string)cancel.cancel_reason);
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM visit WHERE v_ptid = 200"));

            // A portal visit that xLab lacks is added with its own insurance, sample and medications.
            Assert.Equal(HttpStatusCode.OK, (await program.Post("patients/update", new { clientId = ProgramFixture.Client, patientId = 6, visitId = 7, sid = 7 })).Item1);
            Assert.Equal("Kahale", db.ExecuteScalar<string>("SELECT vins_plname FROM visitins WHERE vins_vid = 'V601'"));
            var sample = db.QuerySingle("SELECT * FROM samples WHERE s_accno = 'ACC601'");
            // The test expects no ordering physician on this sample.
            Assert.Null(sample.s_orderphysician);
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT sd_mid FROM sampledrug WHERE sd_sid = @s_id AND sd_hrs = 3", new { sample.s_id }));
        }

        /// <summary>
        /// Cancels two accession numbers. Order 300 stays verified ("V") and keeps its results and
        /// outlist row, while orders 301 and 302 are marked "D". Likewise sample 300 stays "V" and
        /// sample 301 becomes "D", with only 300 left in soutlist.
        /// </summary>
        [Fact]
        public async Task CancelDeletesUnverifiedOrdersAndSample()
        {
            Assert.Equal(HttpStatusCode.OK, (await program.Post("patients/order/cancel", new { sample_rn = "ACC300" })).Item1);
            Assert.Equal(HttpStatusCode.OK, (await program.Post("patients/order/cancel", new { sample_rn = "ACC301" })).Item1);

            using var db = program.Xlab();
            Assert.Equal(new[] { "V", "D", "D" }, db.Query<string>("SELECT o_status FROM orders WHERE o_id IN (300, 301, 302) ORDER BY o_id"));
            Assert.Equal(new[] { "V", "D", "D" }, db.Query<string>("SELECT r_status FROM results WHERE r_id IN (300, 301, 302) ORDER BY r_id"));
            Assert.Equal(new[] { 300 }, db.Query<int>("SELECT oo_oid FROM ooutlist WHERE oo_oid IN (300, 301, 302)"));
            Assert.Equal(new[] { "V", "D" }, db.Query<string>("SELECT s_status FROM samples WHERE s_id IN (300, 301) ORDER BY s_id"));
            Assert.Equal(new[] { 300 }, db.Query<int>("SELECT so_sid FROM soutlist"));
        }

        /// <summary>
        /// The first call copies the carrier PC02 into xLab. A repeat is refused with 400, and the
        /// count stays at one. An insurance id the portal lacks gives 400 with a different title.
        /// </summary>
        [Fact]
        public async Task InsuranceCreateCopiesCompanyOnce()
        {
            var (status, _) = await program.Post("insurance/create", new { clientId = ProgramFixture.Client, insuranceId = 2 });
            Assert.Equal(HttpStatusCode.OK, status);
            using var db = program.Xlab();
            var company = db.QuerySingle("SELECT * FROM insurance WHERE ins_carriercode = 'PC02'");
            Assert.Equal("Pacific Care", (string)company.ins_name);
            Assert.Equal("Kona", (string)company.ins_city);

            var (again, body) = await program.Post("insurance/create", new { clientId = ProgramFixture.Client, insuranceId = 2 });
            Assert.Equal(HttpStatusCode.BadRequest, again);
            Assert.Equal("WP2 insurance Company CarrierCode already exists in xLab", (string)body["detail"]);
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM insurance WHERE ins_carriercode = 'PC02'"));

            var (unknown, problem) = await program.Post("insurance/create", new { clientId = ProgramFixture.Client, insuranceId = 99 });
            Assert.Equal(HttpStatusCode.BadRequest, unknown);
            Assert.Equal("Failed to read WP2 insurance Company", (string)problem["title"]);
        }
    }
}
