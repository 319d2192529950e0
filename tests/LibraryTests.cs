/*
 * Exercises the library service directly, without HTTP, against the shared test databases. Each
 * test builds a fresh service with program.Api(), calls it, and checks the result both through
 * return values and through raw Dapper queries on the client database (Portal()) or the xLab
 * database (Xlab()). Every class in the "program" collection shares one ProgramFixture, so these
 * tests run one at a time on the same seeded data, and rows one test writes stay visible to later
 * tests. The Lorvolix link test empties a table and then restores it, so the seeded row is back
 * for any test that follows.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using LORVOLIX;
using Newtonsoft.Json.Linq;
using WebPortal.Types;
using Xunit;

namespace Tests
{
    /// <summary>The calls the web portal makes on the WebPortal library, on the test databases.</summary>
    [Collection("program")]
    public class LibraryTests
    {
        /// <summary>
        /// The single fixture for the "program" collection; xUnit creates it once and passes it
        /// into this constructor for each test.
        /// </summary>
        readonly ProgramFixture program;
        /// <summary>
        /// Copied from the fixture so that every call below names the same seeded client, which is
        /// also the suffix of the client database name.
        /// </summary>
        const string Client = ProgramFixture.Client;

        public LibraryTests(ProgramFixture program_) { program = program_; }

        /// <summary>
        /// Checks four things about users. Passwords are stored hashed. A repeated code is refused.
        /// A blank password on edit keeps the old hash while a real one replaces it. Paging reports
        /// the full row count whatever page is asked for.
        /// </summary>
        [Fact]
        public async Task UsersAreAddedEditedAndListed()
        {
            var api = program.Api();
            var added = await api.AddUser(Client, new UserAddModel { enabled = true, code = "ED1", firstName = "Ed", lastName = "Ito", username = "eito", password = "first", acl = WebPortalUser.eACL.AddData });
            Assert.Equal(new[] { "AddData" }, added.Permissions);
            using var db = program.Portal();
            // Portal() opens the per-client database, so the user table read here is the one
            // AddUser wrote to.
            string hash = db.ExecuteScalar<string>("SELECT password FROM `user` WHERE user_id = @id", new { added.id });
            Assert.NotEqual("first", hash);
            // The username differs from the first user, so a repeated code alone is enough to
            // raise WP2ObjectExistsException.
            await Assert.ThrowsAsync<WP2ObjectExistsException>(() => api.AddUser(Client, new UserAddModel { code = "ED1", username = "other", password = "x" }));

            // The password is a single space; the assertion below expects this to leave the stored
            // hash unchanged rather than hash the space.
            var edit = new UserEditModel { id = added.id, enabled = true, code = "ED1", firstName = "Eddie", lastName = "Ito", username = "eito", password = " ", acl = WebPortalUser.eACL.AddData | WebPortalUser.eACL.UpdateData };
            Assert.Equal("Eddie", (await api.EditUser(Client, edit)).firstName);
            Assert.Equal(hash, db.ExecuteScalar<string>("SELECT password FROM `user` WHERE user_id = @id", new { added.id }));
            edit.password = "second";
            await api.EditUser(Client, edit);
            Assert.NotEqual(hash, db.ExecuteScalar<string>("SELECT password FROM `user` WHERE user_id = @id", new { added.id }));
            // No user with id 9999 is seeded, and EditUser is expected to return null for an
            // unknown id instead of throwing.
            edit.id = 9999;
            Assert.Null(await api.EditUser(Client, edit));

            // Take = -1 asks for every row. The next assertions use this full list as the
            // reference order for the one-row page.
            var users = await api.PagedGetUsers(Client, new SyncfusionGridReqModel { Take = -1 });
            var listed = users.Result.Single(u => u.code == "ED1");
            Assert.Equal(new[] { "AddData", "UpdateData" }, listed.Permissions);
            Assert.Equal(users.Result.Length, users.Count);
            var page = await api.PagedGetUsers(Client, new SyncfusionGridReqModel { Skip = 1, Take = 1 });
            // With Skip 1 and Take 1 the page holds exactly the second user of the full list,
            // while Count still reports the total, not 1.
            Assert.Equal(users.Result[1].id, page.Result.Single().id);
            Assert.Equal(users.Count, page.Count);
        }

        /// <summary>
        /// Saves a new visit whose Visitid is "AUTO" and expects a generated id of V plus seven
        /// digits written back into the object. The insurance and sample rows must be linked to the
        /// new Idx. Marking the visit and its insurance "Dirty" then turns the next save into an
        /// update. Sorting is checked on a second visit for the same patient.
        /// </summary>
        [Fact]
        public async Task VisitsAreSavedReadAndSorted()
        {
            var api = program.Api();
            var visit = new Visit { Patientid = 77, Patient_mrn = "MRN77", Visitid = "AUTO", Admitdatetime = new DateTime(2026, 1, 2), Room = "3" };
            visit.VisitInsurance.plastname = "Kai";
            visit.Samples.Add(new Sample { Sample_id = "ACC77", Dtordered = new DateTime(2026, 1, 2) });
            // Every save in these tests is expected to return an empty Data collection.
            Assert.Empty((await api.InsertOrUpdateVisit(Client, visit)).Data.Values);
            Assert.Matches("^V[0-9]{7}$", visit.Visitid);
            var second = new Visit { Patientid = 77, Patient_mrn = "MRN77", Visitid = "ZV77", Admitdatetime = new DateTime(2025, 1, 2) };
            await api.InsertOrUpdateVisit(Client, second);

            using var db = program.Portal();
            // The insurance row is found by last name and must point at the Idx the save assigned
            // to the visit object.
            Assert.Equal(visit.Idx, db.ExecuteScalar<int>("SELECT visit FROM visitinsurance WHERE plastname = 'Kai'"));
            var sample = db.QuerySingle("SELECT * FROM sample WHERE Sample_id = 'ACC77'");
            Assert.Equal(visit.Idx, (int)sample.Visit_id);
            // The sample keeps both the numeric visit key and the generated visit number.
            Assert.Equal(visit.Visitid, (string)sample.visit_rn);

            visit.Room = "4";
            visit.recordstatus = "Dirty";
            visit.VisitInsurance.plastname = "Kai2";
            visit.VisitInsurance.recordstatus = "Dirty";
            Assert.Empty((await api.InsertOrUpdateVisit(Client, visit)).Data.Values);
            Assert.Equal("4", (await api.GetVisitById(Client, visit.Visitid)).Room);
            // This call takes the numeric Idx as a string, while GetVisitById above takes the
            // Visitid text.
            var withInsurance = await api.PagedGetVisitWithInsuranceByPk(Client, visit.Idx.ToString());
            Assert.Equal(visit.Visitid, withInsurance.Result.Single().visitId);
            // The visit object itself is the Dapper parameter, so @Idx binds to visit.Idx.
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM visitinsurance WHERE visit = @Idx AND plastname = 'Kai2'", visit));

            // Worked example: ZV77 was admitted a year before the generated visit, so ascending by
            // admission date puts ZV77 first.
            var byAdmitted = await api.PagedGetVisitsForPatient(Client, "77", new VisitListReqModel { Take = -1, Sorted = new[] { new SortedItem { Name = "admitted", Direction = "ascending" } } });
            Assert.Equal(new[] { "ZV77", visit.Visitid }, byAdmitted.Result.Select(v => v.visitId));
            // Descending by visitId also puts ZV77 first, because 'Z' sorts after 'V'. Both sorts
            // therefore expect the same order.
            var byId = await api.PagedGetVisitsForPatient(Client, "77", new VisitListReqModel { Take = -1, Sorted = new[] { new SortedItem { Name = "visitId", Direction = "descending" } } });
            Assert.Equal(new[] { "ZV77", visit.Visitid }, byId.Result.Select(v => v.visitId));
            Assert.Equal(2, byId.Count);

            // Sorted here, so the check does not depend on the order the library returns units in.
            Assert.Equal(new[] { "kg", "lb" }, (await api.GetWeightUnits(Client)).Select(u => u.Code).OrderBy(c => c));
        }

        /// <summary>
        /// The base URL is expected to be built from the xdataserver row, and a generated token
        /// must be stored once in lorvolix_tokens. With the table empty the URL becomes an empty
        /// string. The finally block puts the seeded row back even if that assertion fails, so
        /// later tests still find it.
        /// </summary>
        [Fact]
        public async Task LorvolixLinkFromXdataserverAndTokens()
        {
            var api = program.Api();
            Assert.Equal("https://lorvolix.example:5443/api/lorvolix/", await api.GetLorvolixBaseUrl());
            string token = await api.GenerateLorvolixAuthToken(Client);
            using (var db = program.Portal())
                Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM lorvolix_tokens WHERE token = @token", new { token }));

            using var xlab = program.Xlab();
            xlab.Execute("DELETE FROM xdataserver");
            try { Assert.Equal(string.Empty, await api.GetLorvolixBaseUrl()); }
            finally { xlab.Execute("INSERT INTO xdataserver VALUES ('LORVOLIX-API', 'lorvolix.example', 5443)"); }
        }

        /// <summary>
        /// Builds a new JToken on every read, so a call that changes its argument cannot affect the
        /// next test. The ids all point at the xLab records numbered 500.
        /// </summary>
        static JToken RefreshOf500 => JToken.FromObject(new { clientId = Client, PatientMrn = "MRN500", VisitId = "V500", Sid = 500, Accno = "ACC500" });

        /// <summary>
        /// Reads the xLab patient for record 500 (orders CBC and LIP, with an ICD) and the portal
        /// master patient (order BMP). It merges the first into the second, saves the merged visit,
        /// and checks each foreign key the save resolved in the client database.
        /// </summary>
        [Fact]
        public async Task XlabPatientRefreshesPortalVisit()
        {
            var api = program.Api();
            var xPatient = await api.xLab_ReadMasterPatient(RefreshOf500);
            Assert.Equal(new[] { "CBC", "LIP" }, xPatient.visit.sample.orders.Select(o => o.ts_code));
            Assert.Equal("E11.9", xPatient.visit.sample.orders[0].Icds.Single().x_icd);
            // The three 5s match the visit Idx and sample sid that the queries below read back.
            var master = (await api.xLab_ReadMasterPatient(Client, 5, 5, 5)).Data.MasterPatientObject;
            Assert.Equal("BMP", master.Patient.Visits[0].Samples[0].Orders.Single().TestCode);

            Assert.Empty((await api.xLab_UpdatewpPatientFromxLab(RefreshOf500, xPatient, master)).Data.Values);
            Assert.Equal("8085551234", master.Patient.Homephone);
            // After the merge the cell phone is expected to be null, even though home phone and
            // zip come through.
            Assert.Null(master.Patient.Cellphone);
            Assert.Equal("96720", master.Patient.Zip);
            var visit = master.Patient.Visits[0];
            Assert.Empty((await api.InsertOrUpdateVisit(Client, visit)).Data.Values);

            using var db = program.Portal();
            var saved = db.QuerySingle("SELECT v.*, b.code FROM visit v JOIN billingtype b ON b.idx = v.BillingCode WHERE v.Idx = 5");
            Assert.Equal("CASH", (string)saved.code);
            // Height is compared as text, so the stored value must read exactly "170.25".
            Assert.Equal("170.25", (string)saved.Height);
            var insurance = db.QuerySingle("SELECT * FROM visitinsurance WHERE idx = 5");
            Assert.Equal(1, (int)insurance.pinsid);
            // The secondary insurance must point at the client's insurance row with carrier HM05,
            // looked up here rather than fixed.
            Assert.Equal(db.ExecuteScalar<int>("SELECT Idx FROM insurance WHERE CarrierCode = 'HM05'"), (int)insurance.sinsid);
            Assert.Equal("SPOUSE", (string)insurance.prelationship);
            var sample = db.QuerySingle("SELECT * FROM sample WHERE sid = 5");
            Assert.Equal("QM9", db.ExecuteScalar<string>("SELECT code FROM physician WHERE id = @Ordering_provider", new { sample.Ordering_provider }));
            Assert.Equal("LABU", db.ExecuteScalar<string>("SELECT user_code FROM `user` WHERE user_id = @Orderedby", new { sample.Orderedby }));
            Assert.Equal(1, (int)sample.Collectedby);
            // Exactly one user with code DOC9 may exist, so the save must not add the same code
            // twice.
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM `user` WHERE user_code = 'DOC9'"));
            // The portal's own BMP order is kept alongside the CBC and LIP orders that came from
            // xLab; ORDER BY makes the expected array stable.
            Assert.Equal(new[] { "BMP", "CBC", "LIP" }, db.Query<string>("SELECT t.ts_code FROM orders o JOIN systests t ON t.ts_id = o.test WHERE o.sample_sid = 5 ORDER BY t.ts_code"));
            Assert.Equal("E11.9", db.ExecuteScalar<string>("SELECT i.code FROM order_icd oi JOIN icd i ON i.idx = oi.icd_idx WHERE oi.sid = 5"));
            Assert.Equal("Warfarin", db.ExecuteScalar<string>("SELECT m.name FROM sample_meds sm JOIN medications m ON m.idx = sm.med_idx WHERE sm.sid = 5 AND sm.hrs = 6"));
        }

        /// <summary>
        /// Fills an empty MasterPatientObject from the xLab record 500. It expects one visit marked
        /// "New" and carrying xLab's MRN, race code, visit number and orders, ready to be saved.
        /// </summary>
        [Fact]
        public async Task XlabPatientBecomesNewPortalPatient()
        {
            var master = new MasterPatientObject();
            var api = program.Api();
            Assert.Empty((await api.xLab_CreateNewWpPatient(RefreshOf500, await api.xLab_ReadMasterPatient(RefreshOf500), master)).Data.Values);
            Assert.Equal("MRN500", master.Patient.Patient_mrn);
            Assert.Equal("B", master.Patient.Patient_race);
            var visit = master.Patient.Visits.Single();
            Assert.Equal("V500", visit.Visitid);
            Assert.Equal("New", visit.recordstatus);
            Assert.Equal(new[] { "CBC", "LIP" }, visit.Samples.Single().Orders.Select(o => o.TestCode));
        }

        /// <summary>
        /// Runs single lookups on the xLab data by id or code. An unknown carrier or user code is
        /// expected to give null, not throw. The last lines insert a user and read it back by the
        /// id InsertUserAsync returns.
        /// </summary>
        [Fact]
        public async Task XlabLookups()
        {
            var api = program.Api();
            Assert.Equal("Lavender top", (await api.xLab_TestAsync(1)).Single().ts_container);
            Assert.True((await api.xLab_XoeAsync(1, "BMP")).Single().xoe_requires_approval);
            Assert.Equal("AH01", (await api.xLab_InsuranceCompany(1)).Single().ins_carriercode);
            Assert.Equal("Aloha Health", (await api.xLab_ReadInsuranceCompany("AH01")).ins_name);
            Assert.Null(await api.xLab_ReadInsuranceCompany("NONE"));
            Assert.Equal("DOC9", (await api.xLab_PhysicianAsync(1)).Single().doc_code);
            Assert.Equal("TECH1", (await api.xLab_UserAsync(1)).Single().ucode);
            Assert.Equal(400, (await api.xLab_ReadSample("ACC400")).s_id);
            Assert.Equal(3, (await api.GetTestByCodeAsync("LIP")).ts_id);
            Assert.Equal("LABU", (await api.GetUserByIdAsync(2)).ucode);
            Assert.Equal(1, (await api.GetUserByCodeAsync("TECH1")).UID);
            Assert.Null(await api.GetUserByCodeAsync("NOBODY"));
            // The new user NEWU stays in the xLab database after this test, since nothing here
            // removes it.
            int uid = await api.InsertUserAsync(new xLab.Common.UserDto { ucode = "NEWU", UFname = "New", ULname = "User", Password = "p", facility = 2 });
            Assert.Equal("NEWU", (await api.GetUserByIdAsync(uid)).ucode);
        }

        /// <summary>
        /// The fixture's own base address must answer as online. Loopback port 1 is expected to
        /// refuse the connection, which must give Success false rather than an exception.
        /// </summary>
        [Fact]
        public async Task ServerOnLineAnswersFromVersionEndpoint()
        {
            Assert.True((await WebApiClient.IsServerOnLine(program.Http.BaseAddress.ToString())).Success);
            Assert.False((await WebApiClient.IsServerOnLine("http://127.0.0.1:1/")).Success);
        }

        /// <summary>
        /// readParameters is expected to flatten the elements under lorvolix, including those
        /// nested in params, into one dictionary keyed by element name. A file whose root is not
        /// LORVOLIX_SOCKET gives an empty dictionary. An empty configuration is enough to construct
        /// the server for this.
        /// </summary>
        [Fact]
        public void SocketParametersReadFromXml()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<LORVOLIX_SOCKET><lorvolix><port_number>10030</port_number><params><use_tls>false</use_tls></params></lorvolix></LORVOLIX_SOCKET>");
            var parameters = new LorvolixSocketServer(new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build()).readParameters(file);
            Assert.Equal("10030", parameters["port_number"]);
            Assert.Equal("false", parameters["use_tls"]);
            File.WriteAllText(file, "<other><lorvolix><port_number>1</port_number></lorvolix></other>");
            Assert.Empty(new LorvolixSocketServer(new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build()).readParameters(file));
        }
    }
}
