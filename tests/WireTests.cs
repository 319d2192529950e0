using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using xEngine.Framework;
using Xunit;

namespace Tests
{
    [Collection("program")]
    public class WireTests
    {
        readonly ProgramFixture program;

        public WireTests(ProgramFixture program_) { program = program_; }

        /// <summary>
        /// Root under the common application data folder; attachment and report files are looked up
        /// beneath it.
        /// </summary>
        static readonly string Lfs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "accelerator", "lfs");

        /// <summary>Stands in for the web portal: records each request and answers 200.</summary>
        sealed class PortalListener : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Filled from the background accept loop under a lock; each entry is the path, token
            /// header and parsed body of one request.
            /// </summary>
            public readonly List<(string Path, string Token, JToken Body)> Requests = new List<(string, string, JToken)>();
            public string Url { get; }

            public PortalListener()
            {
                // Binding to port 0 lets the OS pick a free port; the probe is stopped at once so
                // HttpListener can take that port.
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                // Runs on the thread pool until Close; the pending GetContextAsync then fails,
                // which ends the loop.
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        var context = await listener.GetContextAsync();
                        using (var reader = new StreamReader(context.Request.InputStream))
                            lock (Requests)
                                Requests.Add((context.Request.Url.AbsolutePath, context.Request.Headers["X-LORVOLIX-TOKEN"], JToken.Parse(reader.ReadToEnd())));
                        // Every request gets 200 with an empty body.
                        context.Response.StatusCode = 200;
                        context.Response.Close();
                    }
                });
            }

            /// <summary>
            /// After this, posts to Url can no longer connect.
            /// </summary>
            public void Dispose() => listener.Close();
        }

        [Fact]
        public void AttachmentIsSavedUnderLfs()
        {
            // StatusMessage carries the directory the attachment was written to, which must lie
            // under Lfs/tests.
            var report = program.Send(new xwmAttachment { Directory = "tests", FileKey = "K-1", FileName = "note", FileExtension = ".txt", BinaryBlob = Encoding.UTF8.GetBytes("hello") });
            Assert.Equal(kvStatusCode.STC_XWM_ACCPT, report.StatusCode);
            Assert.StartsWith(Path.Combine(Lfs, "tests"), report.StatusMessage);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(report.StatusMessage, "note.txt")));

            // A directory climbing out of the root with ".." is refused with a validity error
            // before anything is written.
            var refused = program.Send(new xwmAttachment { Directory = "../../escape", FileKey = "K-1", FileName = "x", FileExtension = ".txt", BinaryBlob = new byte[0] });
            Assert.Equal(kvStatusCode.STC_XWM_ERR, refused.StatusCode);
            Assert.Equal(kvErrorCode.XWEM_Validity, refused.ErrorCode);
            Assert.Equal("Invalid attachment path", refused.StatusMessage);
        }

        [Fact]
        public void WebPortalReportSavesPdfAndPostsRefresh()
        {
            using var portal = new PortalListener();
            var report = program.Send(new xwmWebPortalReport { Sid = 400, Accno = "ACC400", ClientId = ProgramFixture.Client, Mrn = "MRN400", VisitId = "V400", Creds = "c", Url = portal.Url, BinaryBlob = Encoding.ASCII.GetBytes("%PDF-1.4 report") });
            Assert.Equal(kvStatusCode.STC_XWM_ACCPT, report.StatusCode);
            var request = Assert.Single(portal.Requests);
            Assert.Equal("/patient/refresh", request.Path);
            Assert.NotEmpty(request.Token);
            Assert.Equal("MRN400", (string)request.Body["PatientMrn"]);
            Assert.Equal(400, (int)request.Body["SampleId"]);
            // The PDF lands in the folder StablePathFrom derives from Lfs/wppr and the accession
            // number, named after that accession number.
            Assert.Equal("%PDF-1.4 report", File.ReadAllText(Path.Combine(xLab.Common.UniformFileNameHash.StablePathFrom(Path.Combine(Lfs, "wppr"), "ACC400"), "ACC400.pdf")));

            // A null blob yields an error, and the request count stays at one, so nothing is
            // posted.
            var unsaved = program.Send(new xwmWebPortalReport { Sid = 400, Accno = "ACC400", ClientId = ProgramFixture.Client, Url = portal.Url, BinaryBlob = null });
            Assert.Equal(kvStatusCode.STC_XWM_ERR, unsaved.StatusCode);
            Assert.Single(portal.Requests);

            // An empty blob with an unknown Sid is still accepted but posts nothing to the portal.
            var nothing = program.Send(new xwmWebPortalReport { Sid = 999, Accno = "ACC999", Url = portal.Url, BinaryBlob = new byte[0] });
            Assert.Equal(kvStatusCode.STC_XWM_ACCPT, nothing.StatusCode);
            Assert.Single(portal.Requests);
        }

        [Fact]
        public void WebPortalAddUpdatePostsAndReportsUnreachablePortal()
        {
            string url;
            // The listener is scoped so its port is closed before the failure case below reuses
            // the same url.
            using (var portal = new PortalListener())
            {
                url = portal.Url;
                var report = program.Send(new xwmWebPortalAddUpdate { Sid = 400, Accno = "ACC400", ClientId = ProgramFixture.Client, Mrn = "MRN400", VisitId = "V400", Creds = "c", Url = url });
                Assert.Equal(kvStatusCode.STC_XWM_ACCPT, report.StatusCode);
                var request = Assert.Single(portal.Requests);
                Assert.Equal("/patient/addupdate", request.Path);
                Assert.Equal("ACC400", (string)request.Body["Accno"]);
            }
            var failed = program.Send(new xwmWebPortalAddUpdate { Accno = "ACC400", Url = url });
            Assert.Equal(kvStatusCode.STC_XWM_ERR, failed.StatusCode);
            // With nothing listening, the report carries an error whose message starts with "1|".
            Assert.Equal("1|Failed to connect to the Web Portal Server Client.", failed.StatusMessage);
        }
    }
}
