/*
 * Exposes two token-protected POST actions for specimen collection. The list action walks each
 * accession's orders and gathers each uncollected container once per sample, together with its
 * tests and allowed collection sites. The update action loads the full patient record and marks
 * matching containers, their orders, cups and results as collected. When anything changed, it
 * renders a requisition PDF, saves the sample, removes the collected containers' to-collect
 * entries, and then runs reflex rules. Both actions read and write through static model classes;
 * the injected service is only handed to the user mapping.
 */
using static MappingWpXlab.WebPortalInteropExtensions;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using WebPortal.Types;
using WebPortal.Services;
using WebPortal.UI;
using Serilog;
using Xlab = xLab.Services;
using xLab.Common;
using xLab.Enums;
using xLab.Types;
using WebPortal.UI.Extensions;
using xLab.Common.Models;
using MappingWpXlab;

namespace LORVOLIX
{
    [Route("/api/lorvolix")]
    [ValidateLorvolixToken]
    public class ContainersController : ControllerBase
    {
        /// <summary>
        /// Used only to build the Mapping that turns portal sub-user ids into xLab user ids in the
        /// update action.
        /// </summary>
        private readonly Xlab.xLabService api;

        public ContainersController(Xlab.xLabService api_) 
        { 
            api = api_;
        }

        /***
         * @method: POST
         * @description: Get all containers by sample rn and create appropriate list with information for display
         * @argument: {
         *  "client_id": "1-CLA",
         *  "samples": [
         *      "2023-230dda-063",
         *      "2023-230dda-068" //Sample not found
         *  ]
         * }
         */
        [HttpPost("sample/containers/list")]
        public async Task<ActionResult> OnRetrieveContainers([FromBody] JToken dto_)
        {
            var client_id = dto_.Value<string>("client_id");
            // A body without "samples" leaves this null, and the Count in the log line below then
            // throws.
            var samples = dto_.Value<JArray>("samples");
            var resp = new List<CollectSampleModel>();
            var portalClient = PortalClientModel.FromID(client_id);
            Log.Debug($"Getting Container info for {samples.Count} samples");
            // Each accession carries its orders, and each order carries the container it was
            // placed in.
            foreach (var accession in SampleModel.LorvoLixContainers4Accessions(samples))
            {
                foreach (var o in accession.orders)
                {
                    var test = TestModel.FromTid(o.o_testid);
                    if (test.ts_noreport == true || o.o_status == "D")
                    {
                        //continue to the next test
                        continue;
                    }
                    // The name and the collection sites come from the test's primary container
                    // definition. The container id and the collected flag come from the order's
                    // own container.
                    var cont = ContainerModel.FromId(test.ts_primarycontainer);
                    var sites = cont.CollectionSites;
                    var oContainer = o.container;
                    // Orders whose container is already collected add nothing to the response.
                    if (!oContainer.cont_collected) //Container not collected yet
                    {
                        CollectSampleModel container = null;
                        // Entries are keyed by container id plus accession number. For example,
                        // two orders on container 7962 of the same sample give one entry with two
                        // tests, but the same container id under another sample gives a separate
                        // entry.
                        container = resp.Find(r => r.container_id == oContainer.cont_id && r.sample_rn == accession.accno); //find if already in resp
                        bool Exist = false;
                        if (container == null) { //if not in resp yet
                            container = new CollectSampleModel{
                                //cont.cont_collected is received from wp order.container
                                sample_rn = accession.accno,
                                container_id = oContainer.cont_id,
                                container_name = cont.Name,
                                site_required = cont.Require_Site,
                            };  
                        }
                        else {
                            Exist = true;
                        }
                        // A test is auto-received when any of its workstations sits in the portal
                        // client's facility.
                        bool sampleLocationEqualAutoReceive = test.workstationList.Any(ws => ws.w_facility == portalClient.facility);
                        CollectionTestModel collectionTest = new CollectionTestModel
                        {
                            test_code = test.ts_code,
                            auto_receive = sampleLocationEqualAutoReceive
                        };
                        // The test is added to both new and already-listed entries, so a shared
                        // container lists every test drawn into it.
                        container.tests.Add(collectionTest);
                        //Sites
                        if (!Exist)
                        {
                            // Sites are filled only when the entry is first created, so a
                            // container reached through several orders does not repeat its sites.
                            foreach (var s in sites)
                            {
                                var site = new CollectionSiteModel
                                {
                                    site_code = s.code,
                                    description = s.desc,
                                    comment_required = s.requirecmt,
                                };
                                container.sites.Add(site);
                            }
                            // An existing entry is already in the list and was changed in place
                            // above, so only new entries are appended.
                            resp.Add(container);
                        }
                    }
                }
            }
            // This method has no real awaits; the completed task only satisfies the async
            // signature. The list may be empty.
            await Task.CompletedTask;
            return new JsonResult(resp);
        }

        /***
         * @method: POST
         * @description: Gets information of sample and containers, updates them with the collection data
         * and generates a new requisition
         * @argument: {
         *  "client_id": 1-CLA,
         *  "sample_rn": "2023-230dda-064",
         *  "containers": [
         *      { 
         *          "container_id": 7962,                   
         *          "collected" : true,
         *          "cannotcollect" : false,
         *          "dt_collected" : "2023-09-14 14:20:00",
         *          "site_code": "2R",    //Optional  
         *          "collected_by" : "750",  //Optional
         *          "cannot_reason" : "",  //Optional
         *          "comments" : "context.Accept"   //Optional
         *      },
         *      {
         *          "container_id" : 7949,                   
         *          "collected" : true,
         *          "cannotcollect" : false,
         *          "dt_collected" : "2023-09-14 14:20:00",
         *          "collected_by" : "750",  
         *          "cannot_reason" : "", 
         *          "comments" : "context.Accept"        
         *      }
         *  ]
         * }
         */
        [HttpPost("sample/containers/update")]
        public async Task<ActionResult> OnUpdateContainers([FromBody] UpdateContainer dto_)
        {
            // Collects the cont_idx of every matched container. Its to-collect entries are removed
            // only after the sample has been saved.
            List<int> ContainersToRemove = new List<int>();
            PatientDto patient = PatientModel.Read(dto_.sample_rn, ePatientRead.Full);   //Sample always contains 1 Visit and 1 Sample
                                                                                        //as specified by READ_FULL model flag set
            SampleDto sample = patient.Visits[0].Samples[0];
            bool sampleChanged = false;
            // Resolves portal sub-users to xLab users and adds them when missing.
            var mapping = new Mapping(api);
            var client = PortalClientModel.FromID(dto_.client_id);
            foreach (var container in dto_.containers)
            {
                // Entries flagged cannotcollect, or not flagged collected, change nothing in this
                // action.
                if (!container.cannotcollect && container.collected) //Verify if the sample is correct
                {
                    // Containers are matched by cont_id. An id that is not on the sample is
                    // skipped without error.
                    SampleContainerDto sampleContainer = sample.containerList.Find(c => c.cont_id == container.container_id);
                    if (sampleContainer != null)
                    {
                        sampleContainer.cont_collected = true;
                        if (!string.IsNullOrEmpty(container.collected_by))
                        {
                            // Convert.ToInt32 throws on a non-numeric value. This happens before
                            // the try block below, so the exception leaves the action.
                            var subuserid = Convert.ToInt32(container.collected_by);
                            sampleContainer.cont_bycollected = await mapping.GetOrAddxLabUser(client, subuserid);
                        }
                        sampleContainer.cont_dtcollected = container.dt_collected;
                        // A missing site code gives null from GetSite.
                        sampleContainer.cont_site = GetSite(container.site_code);
                        sampleContainer.cont_comment = container.comments; 
                        sampleContainer.Status = eStatus.Modified;
                        sampleChanged = true;
                        // Orders point at the container by cont_idx, not by the cont_id used to
                        // match the request.
                        foreach(var thisOrder in sample.SampleOrders.FindAll(or => or.o_containerid == sampleContainer.cont_idx))
                        {
                        // Orders with status "D" keep their state and collection data.
                        if(thisOrder.o_status!="D"){
                            thisOrder.o_dtcollected = sampleContainer.cont_dtcollected;
                            thisOrder.o_collected = true;
                            thisOrder.o_collectedby = sampleContainer.cont_bycollected;
                            thisOrder.container = sampleContainer;
                            thisOrder.o_status = "C";
                            thisOrder.Status = eStatus.Modified;
                            // Every cup that has a cup-test for this order is marked collected
                            // with the container's date.
                            foreach(var thisCup in sample.cuplist)
                            {
                                var thisCTest = thisCup.ctlist.Find(ct => ct.ct_oid == thisOrder.o_id);
                                if(thisCTest!=null)
                                {
                                    thisCTest.ct_status = "C";
                                    thisCup.cup_collected = true;
                                    thisCup.Status = eStatus.Modified;
                                    thisCup.cup_status = "C";
                                    thisCup.cup_dtcollected = sampleContainer.cont_dtcollected;
                                    thisCTest.Status = eStatus.Modified;
                                    // Cup results are matched by the cup-test's test id (ct_tsid),
                                    // not by order id.
                                    foreach(var thisCresult in thisCup.crlist.FindAll(cr => cr.cr_ctest == thisCTest.ct_tsid))
                                    {
                                        thisCresult.cr_rstatus = "C";
                                        thisCresult.Status = eStatus.Modified;
                                        thisCresult.resultdata.r_status = "C";
                                        thisCresult.resultdata.Status = eStatus.Modified;
                                        // The entry with the same result id in the sample's
                                        // resultList is marked as well, when one exists.
                                        var thisResult = sample.resultList.Find(r => r.r_id == thisCresult.cr_rid);
                                        if(thisResult!=null){
                                            thisResult.r_status = "C";
                                            thisResult.Status = eStatus.Modified;
                                        }
                                    }
                                }
                            }
                        }
                    }
                        // These sample-level fields are overwritten for each matched container.
                        // With containers 7962 and 7949 both collected, the values of 7949,
                        // processed last, remain.
                        sample.s_collected = true;
                        sample.Status = eStatus.Modified;
                        sample.s_dtcollected = container.dt_collected;
                        if (!string.IsNullOrEmpty(container.collected_by))
                        {
                            var subuserid = Convert.ToInt32(container.collected_by);
                            sample.s_bycollected = await mapping.GetOrAddxLabUser(client, subuserid);
                        }
                        ContainersToRemove.Add((int)sampleContainer.cont_idx);
                        
                    }
                }
            }


            // When no container matched, nothing is saved, no requisition is made, no reflex rules
            // run, and the action still returns 200.
            if (sampleChanged)
            {
                try
                {
                    //Create requisition and save on DB TBSAMPLEPDF
                    string ReportPath = System.IO.Path.Combine(Environment.CurrentDirectory, "Requisition.rpt");
                    // Rendered once from the whole patient after the loop, so one requisition
                    // covers every container collected in this request.
                    var renderedFromStream = xLab.Requisition.Render.RenderRequisition(dto_.client_id, ReportPath, patient);
                    // A failed render returns 500 before anything has been saved.
                    if (renderedFromStream == null)
                    {
                        return new ApiProblemDetails
                        {
                            Status = (int)System.Net.HttpStatusCode.InternalServerError,
                            Title = "Requisition",
                            Detail = "Requisition cannot be created"
                        }.ToObjectResult();
                    }
                    // Falls back to an empty string when the sample number is null.
                    var attachment = dto_.sample_rn ?? "";
                    var pdf = new SamplePdfDto
                    {
                        key = dto_.sample_rn,
                        stream = renderedFromStream,
                        file = attachment,
                        exclude = true,
                    };

                    SamplePdfModel.ToPdf(pdf);
                    //get the new file name as saved by ToPdf() method in pdf.file
                    pdf.file = SamplePdfModel.RequisitionAttachment(attachment, dto_.sample_rn);
                    //Add requisition to db
                    sample.SamplePdf.Add(pdf);

                    //Update Sample in the database
                    sample.Status = eStatus.Modified;
                    // The sample, with the new PDF attached, is saved before the to-collect
                    // entries are removed. A failure here returns 500 and leaves those entries in
                    // place.
                    SampleModel.InsertOrUpdate(sample);

                    //removing collected containers
                    foreach (int cont_idx in ContainersToRemove)
                    {
                        ToCollectModel.RemovebyContIdx(cont_idx);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from rendering, saving or removal becomes a 500 carrying the
                    // exception message.
                    return new ApiProblemDetails
                    {
                        Status = (int)System.Net.HttpStatusCode.InternalServerError,
                        Title = "Exception",
                        Detail = ex.Message
                    }.ToObjectResult();
                }
                //Execute Bussiness Rules
                BusinessRules.ApplyReflexRules(patient, patient.Visits[0], patient.Visits[0].Samples[0], eOrderSource.Collected);

            }
            // Reflex rules run after the save and outside the try block, so their exceptions are
            // not turned into the 500 above. The body is empty.
            return Ok();
        }

        /// <summary>
        /// Looks up the site by code and returns its src_idx, or null when no site is found.
        /// </summary>
        private int? GetSite(string code_)
        {
            var site = MicroSourceModel.ReadByCode(code_);
            if (site is null)
            {
                return null;
            }
            return site.src_idx;
        }
    }
}
