using static MappingWpXlab.WebPortalInteropExtensions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using WebPortal.Types;
using WebPortal.Services;
using WebPortal.UI;
using Xlab = xLab.Services;

namespace LORVOLIX
{
    /// <summary>
    /// Shares the "/api/lorvolix" prefix with the other portal controllers, and every action requires a
    /// valid LORVOLIX token.
    /// </summary>
    [Route("/api/lorvolix")]
    [ValidateLorvolixToken]
    public class CollectionListController : ControllerBase
    {
        private readonly Xlab.xLabService api;

        public CollectionListController(Xlab.xLabService api_) 
        { 
            api = api_;
        }
    }
}
