/*
 * Turns problem details into an ObjectResult whose HTTP status code equals the details' Status.
 */
using WebPortal.Types;
using Microsoft.AspNetCore.Mvc;

namespace WebPortal.UI.Extensions
{
    public static class ApiProblemDetailsExtensions
    {
        public static ObjectResult ToObjectResult(this ApiProblemDetails pd_)
        {
            return new ObjectResult(pd_)
            {
                StatusCode = pd_.Status
            };
        }
    }
}
