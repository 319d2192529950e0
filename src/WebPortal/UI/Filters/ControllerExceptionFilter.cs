/*
 * Converts unhandled exceptions thrown by attribute-routed API actions into problem-details
 * responses. The exception's type name and message are kept as Type and Detail, and known
 * exception types choose the status and title. The exception is then marked handled, so it does
 * not propagate further. Exceptions from other actions are left alone.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using MySqlConnector;
using WebPortal.Types;
using WebPortal.Services;
using WebPortal.UI.Extensions;

namespace WebPortal.UI.Filters
{
    public class ControllerExceptionFilter : IAsyncExceptionFilter
    {
        public Task OnExceptionAsync(ExceptionContext context_)
        {
            // The template is matched without a leading slash, so "api/..." matches but "/api/..."
            // would not. Conventionally routed actions have no attribute route info.
            if (context_.ActionDescriptor.AttributeRouteInfo?.Template?.StartsWith("api/") == true)
            {
                var problemDetails = new ApiProblemDetails
                {
                    Type = context_.Exception.GetType().Name,
                    Detail = context_.Exception.Message,
                };

                switch (context_.Exception)
                {
                    // An existing object maps to 409 Conflict.
                    case WP2ObjectExistsException:
                        problemDetails.Status = (int)HttpStatusCode.Conflict;
                        problemDetails.Title = "Object already exists";
                        break;
                    case WP2StoredProcedureException:
                        problemDetails.Status = (int)HttpStatusCode.InternalServerError;
                        problemDetails.Title = "SQL stored procedure error";
                        break;
                    case WP2NotImplementedException:
                        problemDetails.Status = (int)HttpStatusCode.NotImplemented;
                        problemDetails.Title = "Not Implemented";
                        break;
                    case MySqlException mySqlException:
                        problemDetails.Status = (int)HttpStatusCode.InternalServerError;
                        problemDetails.Title = "Internal server error";
                        // The database error code is added as an extra member of the response
                        // body.
                        problemDetails["MySqlErrorCode"] = mySqlException.ErrorCode;
                        break;
                    case ApiProblemDetailsException apdException:
                        // The exception's own problem details replace the whole object, including
                        // Type, Detail and Status.
                        problemDetails = apdException.ProblemDetails;
                        break;
                    default:
                        problemDetails.Status = (int)HttpStatusCode.InternalServerError;
                        problemDetails.Title = "Unexpected error occured";
                        break;
                }

                context_.Result = problemDetails.ToObjectResult();

                // Without this flag the exception would keep propagating even though a result has
                // been set.
                context_.ExceptionHandled = true;
            }
            return Task.CompletedTask;
        }
    }
}
