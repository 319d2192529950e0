/*
 * Exposes POST endpoints that copy a master patient record, read through xLabService, into the
 * local patient model, plus one endpoint that deletes a sample. Create and update requests carry
 * clientId, patientId, visitId and sid in a JSON body. The handler reads the master patient, then
 * calls Mapping.CreateOrUpdateXlabPatientFromWp with as much of the existing local patient, visit
 * and sample as it finds. Update walks that chain and stops at the first level it cannot match. On
 * a full match it cancels local orders that the incoming sample no longer lists, then applies
 * business rules and saves. Failures return 400 problem details.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;
using WebPortal.Services;
using WebPortal.UI.Extensions;
using MappingWpXlab;
using Serilog;
using WebPortal.Types;
using xLab.Common;
using xLab.Types;
using xLab.Enums;
using xLab.Services;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace LORVOLIX
{
    /// <summary>
    /// Every action here first passes ValidateLorvolixTokenFilter, which also buffers the request
    /// body so that [FromBody] can still read it.
    /// </summary>
    [Route("/api/lorvolix")]
    [ValidateLorvolixToken]
    public class PatientsController : ControllerBase
    {
        /// <summary>
        /// Injected service: it reads master patients and deletes samples, and each Mapping
        /// instance receives it.
        /// </summary>
        private readonly xLabService api;

        public PatientsController( xLabService api_)
        {
            api = api_;
        }
        [HttpPost("patients/create")]
        public async Task<ActionResult> CreatePatient([FromBody] JToken dto_)
        {
            // With Newtonsoft's Value<T>, a missing property gives null for clientId and 0 for
            // each int id; the read below receives those values unchanged.
            string clientId = dto_.Value<string>("clientId");
            int patientId = dto_.Value<int>("patientId");
            int visitId = dto_.Value<int>("visitId");
            int sid = dto_.Value<int>("sid");

            Log.Debug($"Creating Patient: Client:{clientId},  PatientId:{patientId}");

            var wpPatient = await api.xLab_ReadMasterPatient(clientId, patientId, visitId, sid);

            // Data is read only after this check, so a failed read never reaches
            // MasterPatientObject, and the service's own error message is returned.
            if (wpPatient.Error != null)
            {
                return new ApiProblemDetails
                    {
                        Status = StatusCodes.Status400BadRequest,
                        Title = "Failed to read master patient object",
                        Detail = wpPatient.Error.Message
                    }
                    .ToObjectResult();
            }

            MasterPatientObject wpPatientMaster = wpPatient.Data.MasterPatientObject;
            Mapping mapping = new Mapping(api);

            try
            {
                // The nulls mean no existing local patient, visit or sample is supplied. A null
                // result counts as a failed insert, and an exception counts as a failed update.
                PatientDto patient = await mapping.CreateOrUpdateXlabPatientFromWp(clientId, null, wpPatientMaster, null, null);
                if (patient == null)
                {
                    return new ApiProblemDetails
                        {
                            Status = StatusCodes.Status400BadRequest,
                            Title = "Failed to Create xLab Patient",
                            Detail = "Failed to insert xLab Patient"
                        }
                        .ToObjectResult();
                }
            }
            catch (Exception ex)
            {
                // The log line records only the stack trace, not the exception message. The caller
                // gets a generic 400 in either case.
                Serilog.Log.Error("Failed to Map xLab from WP2.\nException: " + ex.StackTrace);
                return new ApiProblemDetails
                    {
                        Status = StatusCodes.Status400BadRequest,
                        Title = "Failed to Update Patient",
                        Detail = "Failed to Update Patient"
                    }
                    .ToObjectResult();
            }

            return Ok();
        }
        [HttpPost("patients/update")]
        public async Task<ActionResult> UpdatePatient([FromBody] JToken dto_)
        {
            string clientId = dto_.Value<string>("clientId");
            int patientId = dto_.Value<int>("patientId");
            int visitId = dto_.Value<int>("visitId");
            int sid = dto_.Value<int>("sid");

            Log.Debug($"Updateing Patient: Client:{clientId},  PatientId:{patientId}");

            var wpPatient = await api.xLab_ReadMasterPatient(clientId, patientId, visitId, sid);

            if (wpPatient.Error != null)
            {
                return new ApiProblemDetails
                    {
                        Status = StatusCodes.Status400BadRequest,
                        Title = "Failed to read master patient object",
                        Detail = wpPatient.Error.Message
                    }
                    .ToObjectResult();
            }

            MasterPatientObject wpPatientMaster = wpPatient.Data.MasterPatientObject;

            // The incoming MRN is the key for the local patient record. Only the first visit and
            // that visit's first sample are compared: with visits [V1, V2], only V1 is used.
            string xLabPatId = wpPatientMaster.Patient.Patient_mrn;
            // The visit id and accession stay empty when the incoming record has no visit or no
            // sample.
            string xLabVisitId = String.Empty;
            string xLabAccno = String.Empty;

            Sample wpSample = null;

            Mapping mapWp2xlab = new Mapping(api);

            if (wpPatientMaster.Patient.Visits.Count > 0)
            {
                xLabVisitId = wpPatientMaster.Patient.Visits[0].Visitid;
            }

            PatientDto oldPatient;

            // When there is no visit holding at least one sample, nothing is read or written, and
            // the method still falls through to 200 OK.
            if (wpPatientMaster.Patient.Visits.Count > 0 && wpPatientMaster.Patient.Visits[0].Samples.Count > 0)
            {

                xLabAccno = wpPatientMaster.Patient.Visits[0].Samples[0].Sample_id;
                wpSample = wpPatientMaster.Patient.Visits[0].Samples[0];
                // eLast reads the most recent local record for this MRN. A status of eNew sends
                // the request down the same path as the create endpoint, with no existing patient
                // passed in.
                oldPatient = PatientModel.Read(xLabPatId, ePatientRead.eLast, eModelFlags.eAll);

                if (oldPatient.status == eStatus.eNew)
                {

                    var result = await mapWp2xlab.CreateOrUpdateXlabPatientFromWp(clientId, null, wpPatientMaster, null, null);
                    if (result == null)
                    {
                        return new ApiProblemDetails
                            {
                                Status = StatusCodes.Status400BadRequest,
                                Title = "Failed to Create Patient",
                                Detail = "Failed to Create Patient"
                            }
                            .ToObjectResult();

                    }

                    return Ok();
                }

                // The local visit is matched by the incoming visit id. If no visit matches,
                // mapping receives the existing patient but no visit, and the method returns
                // without running business rules.
                VisitDto visit = oldPatient.Visits.Find(v => v.v_id == xLabVisitId);

                if (visit == null)
                {
                    var result = await mapWp2xlab.CreateOrUpdateXlabPatientFromWp(clientId, oldPatient, wpPatientMaster, null, null);
                    if (result == null)
                    {
                        return new ApiProblemDetails
                            {
                                Status = StatusCodes.Status400BadRequest,
                                Title = "Failed to Create Patient",
                                Detail = "Failed to Create Patient"
                            }
                            .ToObjectResult();
                    }

                    return Ok();
                }

                // The same step one level down: the sample is matched by accession number. A
                // missing sample is mapped with the existing patient and visit but no sample.
                SampleDto sample = visit.Samples.Find(s => s.s_accno == xLabAccno);

                if (sample == null)
                {
                    var result = await mapWp2xlab.CreateOrUpdateXlabPatientFromWp(clientId, oldPatient, wpPatientMaster, visit, null);
                    if (result == null)
                    {
                        return new ApiProblemDetails
                            {
                                Status = StatusCodes.Status400BadRequest,
                                Title = "Failed to Create Patient",
                                Detail = "Failed to Create Patient"
                            }
                            .ToObjectResult();
                    }

                    return Ok();
                }


                // The sample exists here. Each local order is dropped from the sample and gets a
                // cancel record when its test resolves, is reportable, and its code is absent from
                // the incoming orders. Example: local orders for tests A and B with incoming
                // orders for A only means B is removed and cancelled.
                foreach (OrderDto dtoOrder in sample.SampleOrders)
                {
                    TestsDto test = TestModel.FromTid(dtoOrder.o_testid, false);
                    // Check to Remove Results
                    if (test != null && !test.ts_noreport && wpSample.Orders.Find(o => o.TestCode == test.ts_code) == null)
                    {
                        // WP Test is not on the patient record remove it from sample and mark it as canceled
                        SampleModel.RemoveOrderFromSample(sample, test.ts_id.Value);

                        PortalClientModel.FromID(clientId);

                        // Insert or Update Cancel Order
                        var cancelOrder = new OrderCancelDto()
                        {
                            cancel_timestamp = DateTime.Now,
                            cancel_by = dtoOrder.o_orderedby,
                            cancel_reason = "Canceled by Portal Client",
                            cancel_orderid = dtoOrder.o_id,
                            cancel_sid = sid,
                            Status = eStatus.eNew
                        };
                        // cancel_by keeps the original orderer, and cancel_sid comes from the
                        // request. Status eNew marks this cancel record as new for InsertOrUpdate.
                        OrderCancelModel.InsertOrUpdate(cancelOrder);
                    }
                }

                // This runs after the cancellation loop, so mapping receives the sample as that
                // loop left it.
                if (await mapWp2xlab.CreateOrUpdateXlabPatientFromWp(clientId, oldPatient, wpPatientMaster, visit, sample) == null)
                {
                    return new ApiProblemDetails
                        {
                            Status = StatusCodes.Status400BadRequest,
                            Title = "Failed to Update Patient",
                            Detail = "Failed to Update Patient"
                        }
                        .ToObjectResult();
                }

                // Business rules and the save happen only on this full-match path. The sample is
                // saved after the rules run, so any changes they make to it are stored.
                BusinessRules.ApplyBusinessRules(oldPatient, visit, sample, eOrderSource.ePortalClient);

                // Save Sample
                SampleModel.InsertOrUpdate(sample);
            }
            return Ok();
        }

        [HttpPost("patients/order/cancel")]
        public async Task<ActionResult> CancelPatientOrder([FromBody] JToken dto_)
        {
            string accno = dto_.Value<string>("sample_rn");
            // Only sample_rn is read from the body. A false result from xLab_DeleteSample becomes
            // a 400.
            if (await api.xLab_DeleteSample(accno) == false)
            {
                Serilog.Log.Error("Failed to delete Sample.");
                return new ApiProblemDetails
                    {
                        Status = StatusCodes.Status400BadRequest,
                        Title = "Failed to delete Sample",
                        Detail = "Failed to delete Sample"
                    }
                    .ToObjectResult();
            }

            return Ok();
        }
        
        /// <summary>
        /// Adds the incoming medication to the new patient's first sample only when a stored
        /// medication has the same name. When the old sample already lists that name, the
        /// medication is marked eModified. It needs newPatient.Visits[0].Samples[0] and
        /// oldPatient.visit.sample to exist, and it returns true on every path.
        /// </summary>
        bool AddModifyMedication(PatientDtoType oldPatient, PatientDto newPatient, SampleMedication wpMed)
        {
            SampleMedicationsDto medication = new SampleMedicationsDto();

            MedicationDto med = MedicationModel.Persistent.Find(m => m.pmed_name == wpMed.name);
            if (med != null)
            {
                medication = new SampleMedicationsDto() { sd_mid = med.pmed_idx, sd_hrs = wpMed.hrs };
                newPatient.Visits[0].Samples[0].SampleMedications.Add(medication);
            }

            if (oldPatient.visit.sample.medications.Find(m => m.pmed_name == wpMed.name) != null)
            {
                medication.Status = eStatus.eModified;
            }

            return true;
        }

        /// <summary>
        /// Resolves the incoming test code to a local test and returns false when none exists. If
        /// the old sample has no order for that test, MapWpOrder builds a new order on the new
        /// patient's first visit and sample. Otherwise the current order is copied as eModified,
        /// its ICDs are loaded as eNoChange, and the copy is added to the sample before the
        /// incoming ICDs are checked. An unknown ICD code therefore returns false with that order
        /// already added.
        /// </summary>
        async Task<bool> AddModifyOrder(PatientDtoType oldPatient, PatientDto newPatient, Order wOrder)
        {
            TestsDto xLabTest = TestModel.FromTcode(wOrder.TestCode, false);
            if (xLabTest == null)
            {
                return false;
            }

            Mapping mapping = new Mapping(api);
            OrderDtoType currentOrderType = null;
            // A missing old visit or sample leaves currentOrderType null, so every order takes the
            // new-order path.
            if (oldPatient.visit != null && oldPatient.visit.sample != null)
            {

                currentOrderType = oldPatient.visit.sample.orders.Find(o => o.o_testid == xLabTest.ts_id);
            }

            if (currentOrderType == null)
            {
                // Not ordered already, create the new Order
                await mapping.MapWpOrder(wOrder, newPatient, newPatient.Visits[0], newPatient.Visits[0].Samples[0]);
                return true;
            }

            OrderDto newOrder = new OrderDto();

            newOrder.DtoFromTypeDto(currentOrderType);
            newOrder.Status = eStatus.eModified;

            foreach (OrderIcdDtoType icdType in currentOrderType.Icds)  // Load original Icds to Updated Order
            {
                OrderIcdDto icd = new OrderIcdDto();
                icd.DtoTypeToDto(icdType);
                icd.Status = eStatus.eNoChange;

                newOrder.ICDlist.Add(icd);
            }

            // Add Orders to Sample
            newPatient.Visits[0].Samples[0].SampleOrders.Add(newOrder);

            // Example: current ICDs {A} and incoming {A, B}, with both codes known to IcdModel: A
            // is found and marked eModified, and B is added as a new ICD.
            foreach (OrderIcd icd in wOrder.OrderIcds)
            {
                IcdDto xLabIcd = IcdModel.FromCode(icd.icd_code);

                if (xLabIcd == null)
                {
                    return false;
                }

                OrderIcdDto newIcd = newOrder.ICDlist.Find(i => i.x_icd == icd.icd_code);
                if (newIcd == null)
                {
                    // Did not find Icd create a new one, its new
                    newOrder.Icds.Add(new OrderIcdDto() { x_icd = icd.icd_code, icd = xLabIcd });
                }
                else
                {
                    // Found, Update it
                    newIcd.Status = eStatus.eModified;
                }
            }
            return true;
        }
            
    }
    
}
