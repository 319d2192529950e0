/*
 * Serves two POST endpoints that produce requisition documents. The main one reads the local
 * patient by accession number and renders Requisition.rpt from the working directory. It passes
 * the stream to SamplePdfModel.ToPdf and returns the full attachment path. The debug endpoint
 * renders through Render.Debug without a patient, copies the stream to bytes and stores them with
 * RequisitionModel under the given accession, returning the value InsertOrUpdate reports. Both
 * endpoints turn any exception into a 500 problem details response carrying the exception message.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using WebPortal.Services;
using WebPortal.UI.Extensions;
using MappingWpXlab;
using Serilog;
using WebPortal.Types;
using xLab.Common;
using xLab.Types;
using xLab.Services;
using xLab.Requisition;
using Newtonsoft.Json.Linq;
using System.IO;


namespace LORVOLIX
{
    [Route("/api/lorvolix")]
    [ValidateLorvolixToken]
    public class RequisitionController : ControllerBase
    {
        private readonly xLabService api;
        public RequisitionController(xLabService api_)
        {
            api = api_;
        }

        [HttpPost("sample/requisition")]
        public ActionResult OnGetRequisition([FromBody] JToken dto_)
        {
            string clientId = dto_.Value<string>("clientId");
            string accno = dto_.Value<string>("sample_rn");
            try
            {
                // A blank MRN counts as "not found". The exception thrown below is caught by this
                // method and returned as a 500 with its message.
                PatientDto Patient = PatientModel.Read(accno, null, ePatientRead.eAccno , eModelFlags.eAll);
                if (string.IsNullOrWhiteSpace(Patient.pt_mrn))
                {
                    throw new Exception("Patient Record Not Found");
                }

                // The template path is resolved against Environment.CurrentDirectory, so the
                // process's working directory must contain Requisition.rpt.
                var reportPath = Path.Combine(Environment.CurrentDirectory, "Requisition.rpt");
                System.IO.Stream stream = Render.RenderRequisition( clientId, reportPath, Patient);
                if (stream == null)
                {
                    return new ApiProblemDetails
                        {
                            Status = StatusCodes.Status500InternalServerError,
                            Title = "Requisition",
                            Detail = "Requisition cannot be created"
                        }
                        .ToObjectResult();
                }

                // Example: accession 12345 gives the name 12345_Requisition. ToPdf receives the
                // stream keyed by the accession with exclude set. The response then carries the
                // path AttachmentFullPath builds from that name and key, not the PDF bytes.
                var fn = accno + "_Requisition";
                var samplePdfDto = new SamplePdfDto()
                {
                    key = accno, stream = stream, file = fn, exclude = true
                };
                SamplePdfModel.ToPdf(samplePdfDto);

                samplePdfDto.file = SamplePdfModel.AttachmentFullPath(fn, accno);
                return Ok(new ValueResponse<string>(samplePdfDto.file));
            }
            catch(Exception ex)
            {
                return new ApiProblemDetails
                    {
                        Status = StatusCodes.Status500InternalServerError,
                        Title = "Exception",
                        Detail = ex.Message
                    }
                    .ToObjectResult();
            }
        }

        [HttpPost("patient/requisition/debug")]
        public ActionResult OnGetDebugRequisition([FromBody] JToken dto_)
        {
            // This endpoint reads capitalised keys, ClientId and Accno, unlike sample/requisition,
            // which reads clientId and sample_rn.
            var ClientId = dto_.Value<string>("ClientId");
            var Accno    = dto_.Value<string>("Accno");
            try
            {
                System.IO.Stream stream = Render.Debug();
                if (stream == null)
                {
                    return new ApiProblemDetails
                        {
                            Status = StatusCodes.Status500InternalServerError,
                            Title = "Requisition",
                            Detail = "Requisition cannot be created"
                        }
                        .ToObjectResult();
                }

                byte[] bytes;
                using (MemoryStream ms = new MemoryStream())
                {
                    // Rewinding first means the stream is copied whole even if rendering left it
                    // at its end. A non-seekable stream would throw here and be returned as a 500.
                    stream.Seek(0, SeekOrigin.Begin );
                    stream.CopyTo(ms);
                    bytes=ms.ToArray();
                }

                int retVal = RequisitionModel.InsertOrUpdate(new RequisitionDto() { accno=Accno, requisition=bytes });
                // A result below 1 is treated as nothing written to the requisition table.
                if (retVal < 1)
                {
                    return new ApiProblemDetails
                        {
                            Status = StatusCodes.Status500InternalServerError,
                            Title = "Requisition",
                            Detail = "Failed to insert into the table"
                        }
                        .ToObjectResult();
                }
                
                return Ok(new ValueResponse<int>(retVal));
            }
            catch(Exception ex)
            {
                return new ApiProblemDetails
                    {
                        Status = StatusCodes.Status500InternalServerError,
                        Title = "Exception",
                        Detail = ex.Message
                    }
                    .ToObjectResult();
            }
        }
    }
    
}
