/*
 * Prepares everything the test classes need. It derives test connection strings from the built
 * appsettings.json, rebuilds three databases from schema plus seed SQL, and issues a token. Only
 * then does it start the program on free ports and block until the program reports its persistent
 * data loaded. The helpers reach the running system four ways: Api() calls the library directly,
 * Xlab() and Portal() open raw connections, Post() calls HTTP and Send() uses the socket protocol.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using LORVOLIX;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using xEngine.Framework;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the program the way its service host does, on test databases made from the shipped
    /// schemas and tests/seed, with free ports, and stops it after the last test.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Also the suffix of the client database name: with the prefix below it gives database
        /// lorvolix_test_wp2_1-CLA.
        /// </summary>
        public const string Client = "1-CLA";
        /// <summary>
        /// Resolved once, when the type is first used, and Recreate reads every SQL path relative
        /// to it.
        /// </summary>
        public static readonly string Root = FindRoot();
        public string XlabCn { get; }
        public string PortalCn { get; }
        public string ClientCn { get; }
        public string ClientPrefixCn { get; }
        /// <summary>
        /// Chosen when the fixture is built and passed to the program, so Send connects to the same
        /// port the program listens on.
        /// </summary>
        public int SocketPort { get; } = FreePort();
        public HttpClient Http { get; }
        /// <summary>A token the portal issued for the client, as the program checks it.</summary>
        public string Token { get; }

        public ProgramFixture()
        {
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(ProgramStartup).Assembly.Location), "appsettings.json")));
            // Keeps server and credentials from the xlab connection string and swaps only its
            // Database value. For example "Server=h;Database=x;User=u" becomes
            // "Server=h;Database=lorvolix_test_portal;User=u".
            string Cn(string db) => Regex.Replace((string)settings["ApiDb"]["xlab"]["cn"], "Database=[^;]*", "Database=" + db);
            XlabCn = Cn("lorvolix_test_xlab");
            PortalCn = Cn("lorvolix_test_portal");
            ClientPrefixCn = Cn("lorvolix_test_wp2_");
            // Client is appended to the whole string, so this names the client database only when
            // Database is the last key in the configured string.
            ClientCn = ClientPrefixCn + Client;
            // The databases must exist before the token is issued and before the program starts,
            // because both read them.
            Recreate(XlabCn, "stubs/xLab/xlab.sql", "tests/seed/xlab.sql");
            Recreate(PortalCn, "src/WebPortal/sql/portal.sql", "tests/seed/portal.sql");
            Recreate(ClientCn, "src/WebPortal/sql/client.sql", "tests/seed/client.sql");
            // Issued through the library into the portal database before the program runs; Post
            // sends it with each request.
            Token = Api().GenerateLorvolixAuthToken(Client).GetAwaiter().GetResult();
            int httpPort = FreePort();
            // Command-line style overrides point the program at the test databases and the chosen
            // ports.
            ProgramStartup.Run(new[]
            {
                "--ApiDb:xlab:cn=" + XlabCn,
                "--ApiDb:portal:cn=" + PortalCn,
                "--ApiDb:client_prefix:cn=" + ClientPrefixCn,
                "--LORVOLIX:port_number=" + SocketPort,
                "--Kestrel:EndPoints:Http:Url=http://127.0.0.1:" + httpPort,
            }, isService: true);
            // If loading takes over a minute the constructor throws, and every test in the
            // collection fails.
            if (!ProgramStartup.PersistentDataLoaded.WaitOne(TimeSpan.FromMinutes(1)))
                throw new TimeoutException("The program did not load its persistent data");
            // The trailing slash matters: relative paths such as "patients/create" then resolve
            // under api/lorvolix/ instead of replacing its last segment.
            Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{httpPort}/api/lorvolix/") };
        }

        public void Dispose()
        {
            ProgramStartup.Stop();
        }

        /// <summary>
        /// Walks up from the test output folder until it finds the solution file.
        /// </summary>
        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "LORVOLIX.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// Port 0 lets the operating system pick a free loopback port. The listener is stopped at
        /// once so the program can bind that port.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Connects with no database selected, drops and recreates the named one, then runs every
        /// SQL file in the order given, as one batch. The backticks are needed because names such
        /// as lorvolix_test_wp2_1-CLA contain a hyphen.
        /// </summary>
        static void Recreate(string cn, params string[] sqlFiles)
        {
            var builder = new MySqlConnectionStringBuilder(cn);
            string name = builder.Database;
            builder.Database = "";
            using var db = new MySqlConnection(builder.ConnectionString);
            db.Execute($"DROP DATABASE IF EXISTS `{name}`; CREATE DATABASE `{name}`; USE `{name}`;\n" +
                string.Concat(sqlFiles.Select(f => File.ReadAllText(Path.Combine(Root, f)) + "\n")));
        }

        public MySqlConnection Xlab() => new MySqlConnection(XlabCn);

        /// <summary>The library's service over the test databases, as the program builds it.</summary>
        public xLab.Services.xLabService Api() => new xLab.Services.xLabService(new WebPortal.Services.ApiDatabase(
            new System.Collections.Generic.Dictionary<string, WebPortal.Services.ApiDbConfiguration>
            {
                ["portal"] = new WebPortal.Services.ApiDbConfiguration { cn = PortalCn },
                ["xlab"] = new WebPortal.Services.ApiDbConfiguration { cn = XlabCn },
                ["client_prefix"] = new WebPortal.Services.ApiDbConfiguration { cn = ClientPrefixCn },
            }), null);
        /// <summary>
        /// Opens the per-client database, not the one PortalCn names; the tests call that one the
        /// portal side.
        /// </summary>
        public MySqlConnection Portal() => new MySqlConnection(ClientCn);

        /// <summary>POSTs JSON, with a token unless told otherwise.</summary>
        public async Task<(HttpStatusCode, JToken)> Post(string path, object body, bool token = true)
        {
            // The body is serialized with Json.NET, so anonymous-object property names reach the
            // program exactly as written.
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };
            if (token)
                request.Headers.Add("X-LORVOLIX-TOKEN", Token);
            var response = await Http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            // An empty response body gives null instead of a parse error.
            return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        /// <summary>Sends one wire message to the socket server and returns the status report it answers.</summary>
        public xwmStatusReport Send(xWireMessageBase message)
        {
            // Uses a new connection for each message. The reply is read into an xWireParseState
            // until it can parse a header, and the result is then decoded.
            using var client = new TcpClient("127.0.0.1", SocketPort);
            byte[] frame = message.Serialize();
            client.GetStream().Write(frame, 0, frame.Length);
            // Set before the first read, so a silent server makes Read throw after 60 seconds
            // instead of waiting forever.
            client.ReceiveTimeout = 60000;
            var ps = new xWireParseState();
            var buffer = new byte[65536];
            while (!ps.TryParseHeader())
            {
                int read = client.GetStream().Read(buffer, 0, buffer.Length);
                // A zero-byte read means the server closed the connection before a full header
                // arrived.
                if (read == 0)
                    throw new IOException("connection closed");
                ps.AppendData(buffer, read);
            }
            // The cast throws if the server answers with any other message type.
            return (xwmStatusReport)xWireMessageBase.Deserialize(ps);
        }
    }

    /// <summary>
    /// Ties the name "program" to ProgramFixture, so xUnit builds one instance for all classes in
    /// the collection and disposes it after the last of them.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
