/*
 * Checks behaviour that wraps the endpoints rather than their data. The version call needs no
 * token. The tags endpoint refuses a missing or wrong token with a 401 problem body, and otherwise
 * returns text assets. An exception inside a handler comes back as a 500 problem naming its type.
 */
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("program")]
    public class ProgramTests
    {
        readonly ProgramFixture program;

        public ProgramTests(ProgramFixture program_) { program = program_; }

        [Fact]
        public async Task VersionAnswersWithoutToken()
        {
            var (status, body) = await program.Post("version", new { }, token: false);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("1.0.0", (string)body["version"]);
            Assert.True((bool)body["success"]);
        }

        [Fact]
        public async Task TagsNeedTokenAndReturnTextAssets()
        {
            // A GET with no token and no body must already be refused.
            var refused = await program.Http.GetAsync("tags/7");
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            var problem = JToken.Parse(await refused.Content.ReadAsStringAsync());
            Assert.Equal("Authentication error", (string)problem["title"]);
            Assert.Equal(401, (int)problem["status"]);

            // The client id is valid but the token is not one the portal issued, so this must also
            // be refused.
            var forged = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "tags/7") { Content = new System.Net.Http.StringContent("{\"clientId\":\"1-CLA\"}", System.Text.Encoding.UTF8, "application/json") };
            forged.Headers.Add("X-LORVOLIX-TOKEN", "test");
            Assert.Equal(HttpStatusCode.Unauthorized, (await program.Http.SendAsync(forged)).StatusCode);

            var (_, body) = await program.Post("tags/7", new { clientId = ProgramFixture.Client });
            Assert.Equal("7", (string)body["id"]);
            Assert.Equal("Fast lab results", (string)body["y"]);
            Assert.Equal("Ask about our panels", (string)body["z"]);
        }

        [Fact]
        public async Task UnhandledExceptionBecomesProblemDetails()
        {
            // The body sends client_id instead of clientId. The test expects the resulting
            // NullReferenceException to surface as a 500 problem, not to crash the program.
            var (status, body) = await program.Post("sample/containers/list", new { client_id = ProgramFixture.Client });
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal("Unexpected error occured", (string)body["title"]);
            Assert.Equal("NullReferenceException", (string)body["type"]);
        }
    }
}
