/*
 * Exercises the sample endpoints of the running program through the shared ProgramFixture:
 * container listing, container update, label listing, requisition rendering and the debug
 * requisition route. Each test posts an anonymous object, checks the HTTP status and the parsed
 * JSON body, and, where the endpoint writes data, opens the Xlab database with Dapper to confirm
 * the stored rows and files. The expectations rely on records such as ACC400, ACC410 and DBG1
 * being present, and the update test changes rows that other tests in the collection can also see.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dapper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in one xUnit collection share the fixture and run one at a time, which matters here
    /// because several tests change the same database rows and one changes a process-wide default
    /// culture.
    /// </summary>
    [Collection("program")]
    public class SampleTests
    {
        readonly ProgramFixture program;

        public SampleTests(ProgramFixture program_) { program = program_; }

        [Fact]
        public async Task ContainersListMergesReportableTests()
        {
            // NOPE has no record, yet the request still answers OK and every returned container
            // belongs to ACC400, so unknown accession numbers are dropped rather than failing the
            // call.
            var (status, body) = await program.Post("sample/containers/list", new { client_id = ProgramFixture.Client, samples = new[] { "ACC400", "NOPE" } });
            Assert.Equal(HttpStatusCode.OK, status);
            // Exactly two containers are expected, with ids 1 then 2 in that order.
            Assert.Equal(new[] { 1, 2 }, body.Select(c => (int)c["container_id"]));
            Assert.All(body, c => Assert.Equal("ACC400", (string)c["sample_rn"]));
            Assert.Equal("CBC", (string)body[0]["tests"].Single()["test_code"]);
            // auto_receive is carried per test, so the two containers of one sample can differ
            // (true for CBC, false for BMP).
            Assert.True((bool)body[0]["tests"][0]["auto_receive"]);
            Assert.Empty(body[0]["sites"]);
            Assert.Equal("BMP", (string)body[1]["tests"].Single()["test_code"]);
            Assert.False((bool)body[1]["tests"][0]["auto_receive"]);
            // Container 2 needs a collection site, and its sites are expected in the order 2R, LA,
            // with only LA demanding a comment.
            Assert.True((bool)body[1]["site_required"]);
            Assert.Equal(new[] { "2R", "LA" }, body[1]["sites"].Select(s => (string)s["site_code"]));
            Assert.True((bool)body[1]["sites"][1]["comment_required"]);

            // With two samples in one request, each container is tagged with its own sample_rn, so
            // ACC410's container 1 is picked out by both fields.
            var (_, both) = await program.Post("sample/containers/list", new { client_id = ProgramFixture.Client, samples = new[] { "ACC400", "ACC410" } });
            Assert.Equal("CBC", (string)both.Single(c => (string)c["sample_rn"] == "ACC410" && (int)c["container_id"] == 1)["tests"].Single()["test_code"]);
        }

        [Fact]
        public async Task ContainersUpdateCollectsAndStoresRequisition()
        {
            // Collects container 2 of ACC410 at site 2R by collector "1", which the assertions
            // below trace through every table the update touches.
            var (status, _) = await program.Post("sample/containers/update", new
            {
                client_id = ProgramFixture.Client,
                sample_rn = "ACC410",
                containers = new[] { new { container_id = 2, collected = true, cannotcollect = false, dt_collected = "2026-12-03 10:15:00", site_code = "2R", collected_by = "1", comments = "left arm busy" } }
            });
            Assert.Equal(HttpStatusCode.OK, status);

            using var db = program.Xlab();
            // Row 411 is the stored row the test expects for container 2 of ACC410.
            var container = db.QuerySingle("SELECT * FROM samplecontainer WHERE cont_idx = 411");
            Assert.True((bool)container.cont_collected);
            // The site code 2R is stored as its numeric id 1, and the collector string "1" is
            // stored as the integer 1.
            Assert.Equal(1, (int)container.cont_site);
            Assert.Equal(1, (int)container.cont_bycollected);
            Assert.Equal("left arm busy", (string)container.cont_comment);
            // Of the three orders on sample 410, only the first stays O while the other two move
            // to C.
            Assert.Equal(new[] { "O", "C", "C" }, db.Query<string>("SELECT o_status FROM orders WHERE o_sid = 410 ORDER BY o_id"));
            // The C status is expected on the cups, cuptests, cupresults and results rows with id
            // 411.
            Assert.Equal("C", db.ExecuteScalar<string>("SELECT cup_status FROM cups WHERE cup_id = 411"));
            Assert.Equal("C", db.ExecuteScalar<string>("SELECT ct_status FROM cuptests WHERE ct_id = 411"));
            Assert.Equal("C", db.ExecuteScalar<string>("SELECT cr_rstatus FROM cupresults WHERE cr_id = 411"));
            Assert.Equal("C", db.ExecuteScalar<string>("SELECT r_status FROM results WHERE r_id = 411"));
            Assert.True(db.ExecuteScalar<bool>("SELECT s_collected FROM samples WHERE s_id = 410"));
            // The tocollect row for container 411 is removed while the one for 410 remains.
            Assert.Equal(new[] { 410 }, db.Query<int>("SELECT tc_contidx FROM tocollect WHERE tc_contidx IN (410, 411)"));
            // The update also stores a requisition PDF; its file name comes from samplepdf and is
            // opened under ../test_attachments/ACC410 so the %PDF header can be checked.
            string file = db.ExecuteScalar<string>("SELECT `file` FROM samplepdf WHERE `key` = 'ACC410'");
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine("../test_attachments/ACC410", file)));
        }

        [Fact]
        public async Task ContainersUpdateWithNothingCollectedSavesNothing()
        {
            // With both collected and cannotcollect set, the test expects nothing to be saved:
            // cont_collected stays false and no ACC400.pdf row appears.
            var (status, _) = await program.Post("sample/containers/update", new
            {
                client_id = ProgramFixture.Client,
                sample_rn = "ACC400",
                containers = new[] { new { container_id = 1, collected = true, cannotcollect = true, dt_collected = "2026-12-03 10:15:00" } }
            });
            Assert.Equal(HttpStatusCode.OK, status);
            using var db = program.Xlab();
            Assert.False(db.ExecuteScalar<bool>("SELECT cont_collected FROM samplecontainer WHERE cont_idx = 400"));
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM samplepdf WHERE `key` = 'ACC400' AND `file` = 'ACC400.pdf'"));
        }

        [Fact]
        public async Task LabelsListOneLabelPerContainer()
        {
            // The default date, time and tech fill the collection line of each label.
            var (status, body) = await program.Post("sample/labels/list", new { sample_rn = "ACC400", client_id = ProgramFixture.Client, default_date = "12/03/2026", default_time = "10:15", default_tech = 1 });
            Assert.Equal(HttpStatusCode.OK, status);
            // One label per container, so ACC400's two containers give two strings.
            Assert.Equal(2, body.Count());
            Assert.Contains("^FDLavender top^FS", (string)body[0]);
            Assert.Contains("^FDCBC^FS", (string)body[0]);
            Assert.Contains("^FDBMP QC^FS", (string)body[1]);
            Assert.Contains("Coll: 12/03/2026 10:15 By: 1^FS", (string)body[1]);
            Assert.All(body, l => Assert.Contains("MRN: MRN400", (string)l));

            // The date is read in the configured format (MM/dd/yyyy), whatever the server's culture.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-GB");
            // en-GB reads the day before the month, so the label only matches if the endpoint
            // parses the date with its own configured format.
            try { (status, body) = await program.Post("sample/labels/list", new { sample_rn = "ACC400", client_id = ProgramFixture.Client, default_date = "12/03/2026", default_time = "10:15", default_tech = 1 }); }
            finally { CultureInfo.DefaultThreadCurrentCulture = null; }
            Assert.Contains("Coll: 12/03/2026 10:15 By: 1^FS", (string)body[1]);

            // An unknown sample is answered with 400 and the message in the problem detail.
            var (missing, problem) = await program.Post("sample/labels/list", new { sample_rn = "NOPE", client_id = ProgramFixture.Client, default_date = "12/03/2026" });
            Assert.Equal(HttpStatusCode.BadRequest, missing);
            Assert.Equal("Patient Record Not Found", (string)problem["detail"]);
        }

        [Fact]
        public async Task RequisitionIsRenderedAndSaved()
        {
            // This route takes clientId rather than the client_id used by the other sample routes.
            var (status, body) = await program.Post("sample/requisition", new { clientId = ProgramFixture.Client, sample_rn = "ACC400" });
            Assert.Equal(HttpStatusCode.OK, status);
            // The body's value is a path to the rendered file on disk, read back as text to
            // inspect the PDF content.
            string pdf = File.ReadAllText((string)body["value"]);
            Assert.StartsWith("%PDF", pdf);
            Assert.Contains("(Test: CBC)", pdf);
            using var db = program.Xlab();
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM samplepdf WHERE `key` = 'ACC400' AND `file` = 'ACC400_Requisition.pdf'"));

            var (missing, problem) = await program.Post("sample/requisition", new { clientId = ProgramFixture.Client, sample_rn = "NOPE" });
            // The requisition route reports a missing record as 500, while the labels route
            // returns 400 with the same detail.
            Assert.Equal(HttpStatusCode.InternalServerError, missing);
            Assert.Equal("Patient Record Not Found", (string)problem["detail"]);
        }

        [Fact]
        public async Task DebugRequisitionIsStored()
        {
            // The debug route answers with the value 1 and stores the PDF bytes in the requisition
            // table, which are decoded as ASCII to check the header.
            var (status, body) = await program.Post("patient/requisition/debug", new { ClientId = ProgramFixture.Client, Accno = "DBG1" });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(1, (int)body["value"]);
            using var db = program.Xlab();
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(db.ExecuteScalar<byte[]>("SELECT requisition FROM requisition WHERE accno = 'DBG1'")));
        }
    }
}
