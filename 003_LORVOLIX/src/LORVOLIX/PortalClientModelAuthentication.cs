using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;
using WebPortal.Types;
using WebPortal.UI.Extensions;
using System.Linq;
using System.Net.Http;
using xLab.Services;
using MappingWpXlab;
using Serilog;
using WebPortal.Services;
using Newtonsoft.Json.Linq;
using xLab.Common;
using xLab.Types;
using Dapper;

namespace LORVOLIX
{
    public class ValidateLorvolixTokenAttribute : TypeFilterAttribute
    {
        public ValidateLorvolixTokenAttribute() : base(typeof(ValidateLorvolixTokenFilter)) { }
    }

    public class ValidateLorvolixTokenFilter : IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var r = context.HttpContext.Request.Headers.TryGetValue("X-LORVOLIX-TOKEN", out var token);

            if (token.Count <= 0)
            {
                var validationError = new ApiProblemDetails
                {
                    Title = "Authentication error",
                    Detail = "Bad token",
                    Status = StatusCodes.Status401Unauthorized,
                };

                context.Result = validationError.ToObjectResult();
            }
        }
    }
}
