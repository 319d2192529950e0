/*
 * Builds ZPL container labels for a sample through one token-protected POST action. It reads the
 * patient by sample number, gives every cup's container a collection date and an xLab collector
 * taken from the request defaults, and asks the label builder for labels of ordered containers
 * only. A missing patient, a builder error, or an empty label list gives 400, and any exception
 * gives 500. The changed collection data is only used to print; this action saves nothing.
 */
using static MappingWpXlab.WebPortalInteropExtensions;
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using WebPortal.Types;
using WebPortal.Services;
using WebPortal.UI;
using xLab.Common;
using xLab.Enums;
using xLab.Types;
using xEngine.Framework;
using xLab.Labels;
using WebPortal.UI.Extensions;
using MappingWpXlab;

namespace LORVOLIX
{
    [Route("/api/lorvolix")]
    [ValidateLorvolixToken]
    public class LabelsController : ControllerBase
    {
        private readonly xLab.Services.xLabService api;

        public LabelsController(xLab.Services.xLabService api_)
        {
            api = api_;
        }

        /***
         * @method: POST
         * @description: 
         * @argument: {
         *  "sample_rn": "2023-231e1d-059",
         *  "client_id": "1-CLA" ,
         *  "default_date": "10/18/2023"
         *  
         * }
         */
        [HttpPost("sample/labels/list")]
        public ActionResult OnGetLabels([FromBody] JToken dto_)
        {
            string sample_rn = dto_.Value<string>("sample_rn");
            string client_id = dto_.Value<string>("client_id");
            string default_date = dto_.Value<string>("default_date");
            // default_time is optional. When present, it is joined to default_date before parsing.
            string default_time = dto_.Value<string>("default_time");
            // An optional portal tech id. It is mapped to an xLab user below.
            int? default_tech = dto_.Value<int?>("default_tech");

            var portalClient = PortalClientModel.FromID(client_id);
            try
            {
                var patient = PatientModel.Read(sample_rn);
                // A record without an MRN is treated as not found.
                if (string.IsNullOrWhiteSpace(patient.pt_mrn))    //Sample always contains 1 Visit and 1 Sample as specified by READ_FULL model flag set
                {
                    return new ApiProblemDetails
                    {
                        Status = StatusCodes.Status400BadRequest,
                        Title = "Failed to retrieve labels",
                        Detail = $"Patient Record Not Found",
                    }.ToObjectResult();
                }


                SampleDto sample = patient.Visits[0].Samples[0];
                var mapping = new Mapping(api);
                // The date parsed in the steps just below, in the configured format, is the
                // collection time the labels get.
                sample.s_dtcollected = DateTime.MinValue;
                // Without a date, the collection time stays DateTime.MinValue.
                if (!string.IsNullOrWhiteSpace(default_date))
                {
                    if (!string.IsNullOrWhiteSpace(default_time))
                    {
                        // For example, "10/18/2023" and "14:20" are parsed together as "10/18/2023
                        // 14:20".
                        sample.s_dtcollected = (default_date + " " + default_time).ToDateTime(QSCommonEnv.DateTimeFormat);
                    }
                    else
                    {
                        sample.s_dtcollected = default_date.ToDate(QSCommonEnv.DateTimeFormat);
                    }
                }
                // Blocks on the asynchronous lookup, because this action is synchronous.
                int? subuserid = mapping.GetxLabUser(portalClient, default_tech).Result;
                // The format-based parse above is the one that stays, whatever the server's
                // culture.
                DateTime dt = sample.s_dtcollected.Value;
                // Every cup's container gets the same time and collector, so all labels carry the
                // same values.
                foreach (var cup in sample.cuplist)
                {
                    cup.container.cont_dtcollected = dt;
                    cup.container.cont_bycollected = subuserid;
                }
                string error;
                // Only containers that have orders get labels. Any failure is reported through the
                // error string rather than by throwing.
                var resp = new Labels(patient).ZplLabelsOrderedOnly(eLabelCreateType.Container, out error);
                if (!string.IsNullOrEmpty(error))
                {
                    return new ApiProblemDetails
                    {
                        Status = StatusCodes.Status400BadRequest,
                        Title = "Failed to retrieve labels",
                        Detail = error,
                    }.ToObjectResult();
                }
                // A sample with no ordered containers yields an empty list, which is reported as
                // 400.
                if (resp.Count == 0)
                {
                    return new ApiProblemDetails
                    {
                        Status = StatusCodes.Status400BadRequest,
                        Title = "Failed to retrieve labels",
                        Detail = $"No labels for this sample",
                    }.ToObjectResult();
                }
                return new JsonResult(resp);
            }
            catch (Exception ex)
            {
                // Exceptions from reading, parsing or mapping all end here as 500 with the
                // exception message.
                return new ApiProblemDetails
                {
                    Status = StatusCodes.Status500InternalServerError,
                    Title = "Exception",
                    Detail = ex.Message
                }.ToObjectResult();
            }
        }
    }
}
