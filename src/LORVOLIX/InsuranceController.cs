/*
 * Creates an xLab insurance company from a WP2 one in a single token-protected POST action. It
 * reads the WP2 company described by the request body and refuses the request when the company is
 * missing or its carrier code already exists in xLab. Otherwise it converts the company to the
 * xLab type and copies the address and contact fields into a new record, which it saves with bill
 * type 1.
 */
using static MappingWpXlab.WebPortalInteropExtensions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using WebPortal.Types;
using WebPortal.Services;
using WebPortal.UI;
using Xlab = xLab.Services;
using xLab.Common;
using xLab.Types;
using WebPortal.UI.Extensions;

namespace LORVOLIX
{
    [Route("/api/lorvolix")]
    [ValidateLorvolixToken]
    public class InsuranceController : ControllerBase
    {
        private readonly Xlab.xLabService api;

        public InsuranceController(Xlab.xLabService api_)
        {
            api = api_;
        }

        /***
         * @method: POST
         * @description: Creates an xLab insurance company from a WP2 insurance company
         */
        [HttpPost("insurance/create")]
        public async Task<ActionResult> CreateInsurance([FromBody] JToken dto_)
        {
            //Read the WP2 insurance company
            var inscompany = await api.Wp2_ReadInsuranceCompany(dto_);
            // A WP2 company that cannot be read gives 400, not 404.
            if (inscompany is null)
            {
                return new ApiProblemDetails
                {
                    Status = StatusCodes.Status400BadRequest,
                    Title = "Failed to read WP2 insurance Company",
                    Detail = $"WP2 insurance Company not found",
                }.ToObjectResult();
            }
            
            //Check if Insurance comapany already exists
            var currInsComp = await api.xLab_ReadInsuranceCompany(inscompany.CarrierCode);
            // A duplicate carrier code is also reported as 400. Nothing is written in that case.
            if (currInsComp is not null)
            {
                return new ApiProblemDetails
                {
                    Status = StatusCodes.Status400BadRequest,
                    Title = $"WP2 insurance Company",
                    Detail = "WP2 insurance Company CarrierCode already exists in xLab",
                }.ToObjectResult();

            }
            // The fresh object is filled by ToXLabType; its fields are then copied into the DTO
            // that gets saved.
            currInsComp = new InsuranceCompanyDtoType();
            inscompany.ToXLabType(currInsComp);
            
            //Now create the insurance Comapany and send to xlab
            var newInsComp = new InsuranceCompanyDto
            {
                ins_name = currInsComp.ins_name,
                ins_addr1 = currInsComp.ins_addr1,
                ins_addr2 = currInsComp.ins_addr2,
                ins_city = currInsComp.ins_city,
                ins_state = currInsComp.ins_state,
                ins_zip = currInsComp.ins_zip,
                ins_phone = currInsComp.ins_phone,
                ins_fax = currInsComp.ins_fax,
                ins_contact = currInsComp.ins_contact,
                ins_carriercode = currInsComp.ins_carriercode,
                ins_billtype = 1
            };

            // The save is synchronous. On success the action returns 200 with no body.
            InsuranceCompanyModel.InsertOrUpdate(newInsComp);

            return Ok();
        }
    }
}
