/*
 * Copies a portal patient record (MasterPatientObject) onto lab-side DTOs. The order is: the
 * patient, then the first portal visit onto a lab visit, that visit's insurance, the first portal
 * sample, its orders and its medications. MapWp2ToXlab runs these steps in that order, and
 * CreateOrUpdateXlabPatientFromWp then saves the patient, visit and sample. The mapped visit and
 * sample are not returned by their steps, so each is found again in the patient's lists by status
 * VALID or NEW. Codes from the portal are turned into lab ids in two stages: lists fetched through
 * the injected service, then the static Persistent caches, mostly matched by code without regard
 * to case. The GetOrAdd helpers create lab physicians and users that are missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

using xLab.Common;
using xLab.Services;
using xLab.Types;
using xLab.Enums;

using WebPortal.Types;
using WebPortal.Services;

using LORVOLIX.Extensions;

namespace MappingWpXlab
{
    public class Mapping
    {
        /// <summary>
        /// Portal-side service used for reference lists (races, billing types, insurance companies,
        /// relationships) and for looking up physicians and users, always keyed by the client id.
        /// </summary>
        private readonly xLabService api;

        public List<SysTest> m_SysTests;
        public List<PhysicianEntity> m_SysPhysicians;
        public List<WebPortalUser> m_SysUsers;
        public List<BillingType> m_SysBillingTypes;
        public List<Icd> m_SysIcds;
        public List<InsuranceCompany> m_SysInsuranceCompanies;
        public List<Medication> m_SysMedications;

        public Mapping(xLabService apiService)
        {
            api = apiService;
        }

        /// <summary>
        /// Changes xPatient_ in place and returns it, or starts from a new PatientDto when it is
        /// null. It returns null when MpObj is null, the client id is unknown, sample mapping
        /// fails, or any step throws; a throw is logged first. Orders are added only when
        /// fProcessOrders is set.
        /// </summary>
        public async Task<PatientDto> MapWp2ToXlab(string clientId_, PatientDto xPatient_, MasterPatientObject MpObj, VisitDto xVisit, SampleDto xSample, bool fProcessOrders = true)
        {
            if (MpObj == null)
                return null;
            if (xPatient_ == null)
                xPatient_ = new PatientDto();
            var client = PortalClientModel.FromID(clientId_);
            if (client == null)
                return null;
            try
            {
                await MapWpPatient(client, MpObj, xPatient_);
                if (MpObj.Patient.Visits.Count != 0)
                {
                    await MapWpVisit(client, MpObj, xPatient_, xVisit);
                    // MapWpVisit puts the mapped visit into xPatient_.Visits without returning it,
                    // so the first visit with status VALID or NEW is taken here and passed to the
                    // later steps.
                    xVisit = xPatient_.Visits.Find(v => v.Status == eStatus.VALID || v.Status == eStatus.NEW);
                    await MapWpVisitInsurance(client, MpObj, xPatient_, xVisit);
                    // A first portal sample whose Dtordered is DateTime.MinValue has no order
                    // date, so no sample, orders or medications are mapped and the patient is
                    // returned with only visit data.
                    if (MpObj.Patient.Visits[0].Samples.Count != 0 && MpObj.Patient.Visits[0].Samples[0].Dtordered != DateTime.MinValue)
                    {
                        if (await MapWpSample(client, MpObj, xPatient_, xVisit, xSample))
                        {
                            xSample = xVisit.Samples.Find(s => s.Status == eStatus.VALID || s.Status == eStatus.NEW);
                            if (fProcessOrders)
                                await MapWpOrders(client, MpObj, xPatient_, xVisit, xSample);
                            await MapWpMedication(client, MpObj, xPatient_, xSample);
                        }
                        else
                            return null;
                    }
                }
            }
            catch (Exception ex)
            {
                QSCommonEnv.ws_log?.Error("Mapping the portal patient failed: " + ex.Message + $" StackTrace: {ex.StackTrace}");
                return null;
            }

            return xPatient_;
        }

        /// <summary>
        /// Maps with orders and then saves in a fixed order: patient, then its first VALID or NEW
        /// visit, then that visit's first VALID or NEW sample. The current patient is returned as
        /// soon as no such visit or sample exists. A save that throws is logged and gives null.
        /// </summary>
        public async Task<PatientDto> CreateOrUpdateXlabPatientFromWp(string clientId_, PatientDto xPatient_, MasterPatientObject MpObj, VisitDto visit, SampleDto sample)
        {
            xPatient_ = await MapWp2ToXlab(clientId_, xPatient_, MpObj, visit, sample, true);
            try
            {
                PatientModel.InsertOrUpdate(xPatient_, false);

                var xVisit = xPatient_.Visits.Find(v => v.Status == eStatus.VALID || v.Status == eStatus.NEW);
                if (xVisit == null)
                    return xPatient_;
                VisitModel.InsertOrUpdate(xVisit);

                var xSample = xVisit.Samples.Find(s => s.Status == eStatus.VALID || s.Status == eStatus.NEW);
                if (xSample == null)
                    return xPatient_;
                SampleModel.InsertOrUpdate(xSample);
            }
            catch (Exception ex)
            {
                QSCommonEnv.ws_log?.Error("Saving the mapped patient failed: " + ex.Message + $" StackTrace: {ex.StackTrace}");
                return null;
            }

            return xPatient_;
        }

        public async Task MapWpPatient(PortalClientDto client_, MasterPatientObject MpObj, PatientDto xLabPatient)
        {
            // The result of this call is discarded; the race lookups below read
            // RaceSpeciesModel.Persistent instead.
            await api.GetRaces(client_.ClientId);
            var location = LocationModel.FromCode(client_.ClientId);
            // The callbacks turn portal race and ethnicity codes into lab ids by comparing codes
            // without regard to case against the cached lab lists. An unknown code yields null.
            MpObj.Patient.ToXLabType(xLabPatient,
                client_.facility,
                code => RaceSpeciesModel.Persistent.FirstOrDefault(r => r.sr_code.Equals(code, StringComparison.OrdinalIgnoreCase))?.sr_idx,
                code => EthnicityModel.Persistent.FirstOrDefault(e => e.e_code.Equals(code, StringComparison.OrdinalIgnoreCase))?.e_idx);

            // If the client id has no location, this throws, and MapWp2ToXlab catches that and
            // returns null.
            xLabPatient.pt_primarylocation = location.loc_id;
            xLabPatient.pt_primaryphysician = await GetOrAddPhysician(client_, MpObj.Patient.primary_physician);
            // Only UNCHANGED is promoted to VALID; NEW and any other status are left as they are.
            if (xLabPatient.status == eStatus.UNCHANGED)
                xLabPatient.status = eStatus.VALID;
        }

        /// <summary>
        /// The visit that xVisit matches is the one filled in; without a match a new visit is
        /// added and filled in.
        /// </summary>
        public async Task<bool> MapWpVisit(PortalClientDto client_, MasterPatientObject MpObj, PatientDto xLabPatient, VisitDto xVisit)
        {
            VisitDto visit = new VisitDto();
            if (xVisit == null)
            {
                xLabPatient.Visits.Add(visit);
            }
            else
            {
                // xVisit is matched against the patient's visits by v_id. A stale id falls through
                // to a new visit, the same as a null xVisit.
                visit = xLabPatient.Visits.Find(v => v.v_id == xVisit.v_id);
                if (visit == null)
                {
                    visit = new VisitDto();
                    xLabPatient.Visits.Add(visit);
                }
            }

            // Only the first portal visit is mapped, even when MpObj holds several visits.
            var wp2Visit = MpObj.Patient.Visits[0];
            var billingtypes = await api.GetBillingTypes(client_.ClientId);
            // The billing code is translated in two hops. First the portal index gives the portal
            // billing code, then that code gives the lab bt_id. For example, index 7 finds the
            // portal entry with idx 7 and code "SELF", which matches the lab billing type with
            // bt_code "self". An unknown index gives a null code, Equals returns false, and the id
            // is null.
            wp2Visit.ToXLabType(visit,
                code => BillingTypeModel.Persistent.FirstOrDefault(r => r.bt_code.Equals(billingtypes.FirstOrDefault(b => b.idx.Equals(code))?.code, StringComparison.OrdinalIgnoreCase))?.bt_id
            );

            if (visit.Status == eStatus.UNCHANGED)
                visit.Status = eStatus.VALID;
            return true;
        }

        /// <summary>
        /// Maps onto the insurance of the lab visit xVisit, the one just mapped, creating it if
        /// absent.
        /// </summary>
        public async Task<bool> MapWpVisitInsurance(PortalClientDto client_, MasterPatientObject MpObj, PatientDto xLabPatient, VisitDto xVisit)
        {
            // An existing insurance on xVisit is updated in place. Otherwise the new DTO is
            // attached before it is filled.
            var visitIns = new VisitInsuranceDto();
            if (xVisit.insurance == null)
            {
                xVisit.insurance = visitIns;
            }
            else
            {
                visitIns = xVisit.insurance;
            }

            var wp2VisitIns = MpObj.Patient.Visits[0].VisitInsurance;
            var wp2InsCompany = await api.GetInsuranceCompanies(client_.ClientId);
            var wp2Relationships = await api.GetRelationships(client_.ClientId);
            // The relationship code maps straight to rel_id. The insurance company goes from the
            // portal index to the portal carrier code, then to the lab ins_id whose
            // ins_carriercode matches without regard to case. A missing step yields null.
            wp2VisitIns.ToXLabType(visitIns,
                code => RelationshipModel.Persistent.FirstOrDefault(r => r.rel_codecode.Equals(code, StringComparison.OrdinalIgnoreCase))?.rel_id,
                wp2idx => InsuranceCompanyModel.Persistent.FirstOrDefault(i => i.ins_carriercode.Equals(wp2InsCompany.FirstOrDefault(w => w.Idx == wp2idx)?.CarrierCode, StringComparison.OrdinalIgnoreCase))?.ins_id
            );

            if (visitIns.Status == eStatus.UNCHANGED)
                visitIns.Status = eStatus.VALID;

            // The portal-side object in MpObj is changed as well, so callers that still hold MpObj
            // see the record as "Dirty" from here on.
            if (wp2VisitIns.recordstatus == "Existing")
                wp2VisitIns.recordstatus = "Dirty";

            return true;
        }

        public async Task<bool> MapWpSample(PortalClientDto client_, MasterPatientObject MpObj, PatientDto xLabPatient, VisitDto xVisit, SampleDto xSample)
        {
            // A null xSample gets a new DTO added to xVisit.Samples. A given sample is forced to
            // VALID, even when it was NEW, so the caller's VALID/NEW search can find it.
            if (xSample == null)
            {
                xSample = new SampleDto();
                xVisit.Samples.Add(xSample);
            }
            else
            {
                xSample.Status = eStatus.VALID;
            }

            // Only the first sample of the first portal visit is mapped onto the lab sample.
            var wpSample = MpObj.Patient.Visits[0].Samples[0];
            wpSample.ToXLabType(xSample);
            var location = LocationModel.FromCode(client_.ClientId);
            xSample.s_orderlocation = location.loc_id;
            // A sample with no ordering provider leaves the physician empty.
            xSample.s_orderphysician = await GetOrAddPhysician(client_, wpSample.Ordering_provider);
            // Collector and orderer are looked up by portal user code. A lab user that does not
            // exist yet is created by GetOrAddxLabUser.
            xSample.s_bycollected = await GetOrAddxLabUser(client_, wpSample.Collectedby);
            xSample.s_byordered = await GetOrAddxLabUser(client_, wpSample.Orderedby);

            if (wpSample.recordstatus == "Existing")
                wpSample.recordstatus = "Dirty";

            // Every path that returns reaches true; failures surface only as exceptions.
            return true;
        }

        /// <summary>
        /// Adds the test and its ICD codes to the sample, then runs business rules. Returns false
        /// if the test or any ICD code is unknown or the test cannot be added, leaving the order
        /// and any ICDs already attached on the sample.
        /// </summary>
        public async Task<bool> MapWpOrder(Order wOrder, PatientDto xLabPatient, VisitDto xLabVisit, SampleDto xLabSample)
        {
            // ts_id.Value throws when the test has no id.
            var test = TestModel.FromTcode(wOrder.TestCode);
            if (test == null)
                return false;
            if (SampleModel.AddOrderToSample(xLabSample, test.ts_id.Value, xLabPatient.pt_facility) != eAddTestErrors.NONE)
                return false;
            // AddOrderToSample appends the new order, so the last entry of SampleOrders is taken
            // to be the one just added.
            var xOrder = xLabSample.SampleOrders[xLabSample.SampleOrders.Count - 1];
            foreach (var icd in wOrder.OrderIcds)
            {
                var xLabIcd = IcdModel.FromCode(icd.icd_code);
                if (xLabIcd == null)
                    return false;
                var xIcd = new OrderIcdDto { x_icd = icd.icd_code, icd = xLabIcd };
                xOrder.Icds.Add(xIcd);
            }

            BusinessRules.ApplyBusinessRules(xLabPatient, xLabVisit, xLabSample, eOrderSource.WEBPORTAL);

            await Task.CompletedTask;
            return true;
        }

        /// <summary>
        /// Every order from every portal visit and sample is added to the single lab sample
        /// xSample. Orders whose test code is unknown or whose add returns an error are skipped
        /// without notice.
        /// </summary>
        public async Task<bool> MapWpOrders(PortalClientDto client_, MasterPatientObject MpObj, PatientDto xLabPatient, VisitDto xVisit, SampleDto xSample)
        {
            var facility = xLabPatient.pt_facility;
            foreach (var visit in MpObj.Patient.Visits)
            {
                foreach (var wpSample in visit.Samples)
                {
                    foreach (var wOrder in wpSample.Orders)
                    {
                        var xLabTest = TestModel.FromTcode(wOrder.TestCode);
                        if (xLabTest != null)
                        {
                            var res = SampleModel.AddOrderToSample(xSample, xLabTest.ts_id.Value, facility);
                            if (res == eAddTestErrors.NONE)
                            {
                                // This finds the order for the test whose o_status is not "D", and
                                // sets its priority, order time and orderer from the portal order.
                                var xOrder = xSample.SampleOrders.Find(o => o.o_testid == xLabTest.ts_id && o.o_status != "D");
                                xOrder.o_priority = wOrder.priority;
                                xOrder.o_dtordered = wOrder.requested_timestamp;
                                xOrder.o_orderedby = await GetOrAddxLabUser(client_, wOrder.requestor_identifier);
                                foreach (var icd in wOrder.OrderIcds)
                                {
                                    // ICDs are kept unique by code. Unlike MapWpOrder, an ICD code
                                    // unknown to IcdModel is still added, with icd left null, and
                                    // is not treated as a failure.
                                    var xIcd = xOrder.Icds.Find(i => i.x_icd == icd.icd_code);
                                    if (xIcd == null)
                                    {
                                        xIcd = new OrderIcdDto { x_icd = icd.icd_code, icd = IcdModel.FromCode(icd.icd_code) };
                                        xOrder.Icds.Add(xIcd);
                                    }
                                }
                            }
                        }
                    }
                    // Business rules run once for each portal sample, after that sample's orders
                    // have been added.
                    BusinessRules.ApplyBusinessRules(xLabPatient, xVisit, xSample, eOrderSource.WEBPORTAL);
                }
            }
            await Task.CompletedTask;
            return true;
        }

        /// <summary>
        /// Syncs the mapped lab sample's medications with the first portal sample's list by name.
        /// Lab entries with no portal counterpart are marked DELETED, not removed.
        /// </summary>
        public async Task<bool> MapWpMedication(PortalClientDto client_, MasterPatientObject MpObj, PatientDto xLabPatient, SampleDto xSample)
        {
            foreach (var med in MpObj.Patient.Visits[0].Samples[0].Medications)
            {
                // Names must match exactly, case included. A portal medication that is not in the
                // lab list is ignored and leaves no trace on the sample.
                var oMed = MedicationModel.Persistent.Find(m => m.pmed_name == med.name);
                if (oMed != null)
                {

                    var xmed = xSample.SampleMedications.Find(sm => sm.sd_mid == oMed.pmed_idx);
                    if (xmed != null)
                    {
                        xmed.sd_hrs = med.hrs;
                        xmed.Status = eStatus.VALID;
                    }
                    else
                    {
                        // New entries keep the default status of SampleMedicationsDto; only
                        // entries that already exist are set to VALID.
                        xmed = new SampleMedicationsDto { sd_mid = oMed.pmed_idx, sd_hrs = med.hrs };
                        xSample.SampleMedications.Add(xmed);
                    }
                }
            }
            // Second pass over the lab entries. For example, a sample holding A and B, with portal
            // meds A and an unknown C, ends with A updated and VALID, C skipped, and B marked
            // DELETED.
            foreach (var xmed in xSample.SampleMedications)
            {
                var mMed = MedicationModel.Persistent.Find(m => m.pmed_idx == xmed.sd_mid);
                // mMed is null when the lab's medication list lacks sd_mid; such an entry has no
                // name to match and is left as it is.
                if (mMed == null)
                    continue;
                var wpMed = MpObj.Patient.Visits[0].Samples[0].Medications.Find(w => w.name == mMed.pmed_name);
                if (wpMed == null)
                {
                    xmed.Status = eStatus.DELETED;
                }
            }
            await Task.CompletedTask;
            return true;
        }

        /// <summary>
        /// Returns null when no portal id is given, -1 when the portal has no such physician, and
        /// otherwise the lab doc_id. A lab physician is matched by portal code and linked to the
        /// client's location. A missing physician is built from the portal data and saved only
        /// through UpdatexLabPhysician, and its doc_id is read after that call.
        /// </summary>
        private async Task<int?> GetOrAddPhysician(PortalClientDto client_, int? wpPhyId_)
        {
            if (wpPhyId_ == null)
                return null;
            var wpPhy = await api.GetPhysicianById(client_.ClientId, wpPhyId_.ToString());
            if (wpPhy == null)
                return -1;
            var xLabPhy = PhysicianModel.FromCodeR(wpPhy.code);
            if (xLabPhy != null)
            {
                UpdatexLabPhysician(client_, xLabPhy);
                return xLabPhy.doc_id;
            }
            xLabPhy = new PhysicianDto
            {
                doc_code = wpPhy.code,
                doc_upin = wpPhy.upin,
                doc_fname = wpPhy.firstName,
                doc_lname = wpPhy.lastName,
                doc_middlename = wpPhy.middleName,
                doc_facility = client_.facility
            };
            UpdatexLabPhysician(client_, xLabPhy);

            return xLabPhy.doc_id;
        }

        /// <summary>
        /// Links the physician to the client's location at most once. The physician is saved only
        /// when a link is added, so an already linked physician causes no write. NEW status is
        /// kept, and any other status becomes VALID.
        /// </summary>
        private void UpdatexLabPhysician(PortalClientDto client_, PhysicianDto xLabPhy)
        {
            var ploc = LocationModel.FromCode(client_.ClientId);
            if (xLabPhy.phy2loc.Find(pl => pl.locId == ploc.loc_id) == null)
            {
                var phyLoc = new PhyToLocDto { locId = ploc.loc_id };
                xLabPhy.phy2loc.Add(phyLoc);
                if (xLabPhy.Status != eStatus.NEW)
                    xLabPhy.Status = eStatus.VALID;
                PhysicianModel.InsertOrUpdate(xLabPhy);
            }
        }

        /// <summary>
        /// Looks up only, never creates. Returns null for a null id, for a portal user that does
        /// not exist, or when no lab user has exactly the same code.
        /// </summary>
        public async Task<int?> GetxLabUser(PortalClientDto client_, int? wpUserID_)
        {
            if (wpUserID_ == null)
                return null;
            xLab.Common.UserDto xUser;
            var wpUser = await api.GetUserById(client_.ClientId, wpUserID_.ToString());
            if (wpUser == null)
                return null;
            xUser = UserModel.Persistent.Find(u => u.ucode == wpUser.code);
            if (xUser != null)
                return xUser.UID;
            return null;
        }

        /// <summary>
        /// Looks up by portal user code. A missing lab user is created with a random password and
        /// the client's facility, and the result of InsertOrUpdate is returned. Unlike the int
        /// overload, this one adds no userToFacility link and does not check existing users'
        /// facilities.
        /// </summary>
        public async Task<int?> GetOrAddxLabUser(PortalClientDto client_, string wpUserCode_)
        {
            if (String.IsNullOrWhiteSpace(wpUserCode_))
                return null;
            xLab.Common.UserDto xUser;
            var wpUser = await api.GetUserByCode(client_.ClientId, wpUserCode_);
            if (wpUser == null)
                return null;
            xUser = UserModel.Persistent.Find(u => u.ucode == wpUser.code);
            if (xUser != null)
                return xUser.UID;
            xUser = new xLab.Common.UserDto
            {
                UFname = wpUser.firstName,
                ULname = wpUser.lastName,
                ucode = wpUser.code,
                Password = GenerateInitialPassword(),
                facility = client_.facility
            };
            return xLab.Common.UserModel.InsertOrUpdate(xUser);
        }

        /// <summary>
        /// 24 random bytes from the cryptographic generator give a 32-character Base64 string with
        /// no '=' padding, because 24 is a multiple of 3.
        /// </summary>
        private static string GenerateInitialPassword()
        {
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }
        /// <summary>
        /// Resolves a portal user id to a lab user in three cases, based on how many lab users
        /// share the portal code: none, one, or several.
        /// </summary>
        public async Task<int?> GetOrAddxLabUser(PortalClientDto client_, int? wpUserID_)
        {
            if (wpUserID_ == null)
                return null;
            var wpUser = await api.GetUserById(client_.ClientId, wpUserID_.ToString());
            if (wpUser == null)
                return null;
            var xUsers = UserModel.ReadUsersByCode(wpUser.code);
            // No lab user has this code, so one is created and linked to the client's facility.
            if (xUsers.Count == 0)
            {
                var user = new xLab.Common.UserDto
                {
                    UFname = wpUser.firstName,
                    ULname = wpUser.lastName,
                    ucode = wpUser.code,
                    Password = GenerateInitialPassword(),
                    facility = client_.facility
                };
                user.userToFacility.Add(new UserToFacility { facility = client_.facility });
                return UserModel.InsertOrUpdate(user);
            }
            // A single match is returned if it is already linked to the client's facility.
            // Otherwise the link is added and the user saved.
            if (xUsers.Count == 1)
            {
                var user = xUsers[0];
                foreach (var fac in user.userToFacility)
                {
                    if (fac.facility == client_.facility)
                        return user.UID;
                }
                user.userToFacility.Add(new UserToFacility { facility = client_.facility });
                return UserModel.InsertOrUpdate(user);
            }
            else
            {
                // With several matches, the first user linked to the client's facility wins.
                foreach (var xUser in xUsers)
                {
                    foreach (var fac in xUser.userToFacility)
                    {
                        if (fac.facility == client_.facility)
                            return xUser.UID;
                    }
                }

                // Otherwise the client's parent facility is looked up. A parent with status NEW
                // ends the search with null. A user whose home facility is the parent's fid is
                // then linked to the client's facility and saved.
                var parent = FacilityModel.FromClient(client_.facility);
                if (parent.Status == eStatus.NEW)
                    return null;
                // Find returns null when no user belongs to the parent, and null is returned.
                var puser = xUsers.Find(p => p.facility == parent.fid);
                if (puser == null)
                    return null;
                puser.userToFacility.Add(new UserToFacility {facility = client_.facility});
                return UserModel.InsertOrUpdate(puser);
            }
        }

        /// <summary>
        /// Adds the test to the sample without a facility, and returns AddOrderToSample's result
        /// code unchanged.
        /// </summary>
        eAddTestErrors SelectTest(SampleDto sample, int testid)
        {
            return SampleModel.AddOrderToSample(sample, testid, null);
        }
    }
}
