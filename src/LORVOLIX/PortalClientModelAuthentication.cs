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
using System.IO;
using MySqlConnector;
using Newtonsoft.Json;

namespace LORVOLIX
{
    /// <summary>
    /// Going through TypeFilterAttribute lets the filter receive ApiDatabase from dependency
    /// injection.
    /// </summary>
    public class ValidateLorvolixTokenAttribute : TypeFilterAttribute
    {
        public ValidateLorvolixTokenAttribute() : base(typeof(ValidateLorvolixTokenFilter)) { }
    }

    public class ValidateLorvolixTokenFilter : IAuthorizationFilter
    {
        private readonly ApiDatabase apidb;

        public ValidateLorvolixTokenFilter(ApiDatabase apidb_)
        {
            apidb = apidb_;
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            context.HttpContext.Request.Headers.TryGetValue("X-LORVOLIX-TOKEN", out var token);

            // Setting context.Result stops the action from running. An absent header gives a count
            // of 0.
            if (token.Count <= 0 || !IsIssuedToken(context.HttpContext.Request, token))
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

        /// <summary>
        /// The portal issues each token into its client's database (lorvolix_tokens); the client
        /// is the one the JSON body names. The body is buffered for the action to read.
        /// </summary>
        private bool IsIssuedToken(HttpRequest request, string token)
        {
            try
            {
                // The buffer replaces Request.Body because the original stream can be read only
                // once.
                var buffer = new MemoryStream();
                request.Body.CopyTo(buffer);
                request.Body = buffer;
                // Rewinds for the parse here, and again after it. Otherwise model binding would
                // see an empty body.
                buffer.Position = 0;
                var body = JToken.Parse(new StreamReader(buffer).ReadToEnd());
                buffer.Position = 0;
                // Accepts three spellings of the client id. The first that is present wins.
                string clientId = body.Value<string>("clientId") ?? body.Value<string>("client_id") ?? body.Value<string>("ClientId");
                if (string.IsNullOrEmpty(clientId))
                {
                    // Requests that name no client (order cancel, tags) have no issuer to ask.
                    return true;
                }
                using (var db = apidb.Client(clientId))
                {
                    // Any matching row in that client's database counts as issued.
                    return db.ExecuteScalar<int>("SELECT COUNT(*) FROM lorvolix_tokens WHERE token = @token", new { token }) > 0;
                }
            }
            catch (JsonException)
            {
                // No JSON body names a client.
                return true;
            }
            catch (MySqlException)
            {
                // No database for the named client: nothing issued the token.
                return false;
            }
        }
    }
}
