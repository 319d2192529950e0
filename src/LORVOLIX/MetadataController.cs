/*
 * Serves a tag endpoint that requires a LORVOLIX token and returns two text assets with a fixed
 * greeting, and an open version endpoint with fixed values.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using WebPortal.Services;
using Xlab = xLab.Services;

namespace LORVOLIX
{
    [Route("/api/lorvolix")]
    public class MetadataController : ControllerBase
    {
        private readonly Xlab.xLabService api;

        public MetadataController(Xlab.xLabService api_)
        {
            api = api_;
        }

        /// <summary>
        /// Unlike the version endpoint, this route requires a LORVOLIX token.
        /// </summary>
        [Route("tags/{id}")]
        [ValidateLorvolixToken]
        public async Task<ActionResult> GetTag(string id)
        {
            // Both assets are fetched in turn and returned unchanged as y and z.
            var y = await api.GetTextAsset("tag_lines");
            var z = await api.GetTextAsset("ad_lines");
            return new JsonResult(new { x = "Hello there!", id, y, z });
        }

        /// <summary>
        /// Needs no token, because the controller carries no class-level validation. The request
        /// body is ignored.
        /// </summary>
        [HttpPost("version")]
        public ActionResult GetVersion([FromBody] JToken dto_)
        {
            return new JsonResult(new { version = "1.0.0", s = string.Empty, success = true });
        }
    }
}
