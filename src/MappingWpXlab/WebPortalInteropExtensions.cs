/*
 * Copies field values from web portal entity types onto xLab DTOs through overloaded ToXLabType
 * extension methods, each of which fills a target object the caller supplies instead of returning
 * a new one. Coded values such as race, ethnicity, billing type, guarantor or insured relationship
 * and insurance ids are translated by mapper delegates the caller passes in. FromXLabType runs the
 * other way and writes order data from a DTO back onto the portal order. The methods keep no
 * shared state, so they can be called in any order.
 */
using System;
using xEngine.Framework;
using xLab.Common;
using xLab.Enums;
using xLab.Types;
using LORVOLIX.Extensions;

namespace MappingWpXlab
{
    public static class WebPortalInteropExtensions
    {
        /// <summary>
        /// The facility is not read from the portal patient; the caller supplies it, and it is
        /// stored unchanged in pt_facility.
        /// </summary>
        public static void ToXLabType(
            this WebPortal.Types.Patient model_,
            PatientDto target_,
            int? facility_,
            Func<string, int?> raceMapper_,
            Func<string, int?> ethnicityMapper_)
        {
            target_.pt_mrn = model_.Patient_mrn;
            target_.pt_ssn = model_.Patient_ssn;
            // Patient_dob is unwrapped with .Value, so the source patient needs a date of birth
            // before it is mapped.
            target_.pt_dob = model_.Patient_dob.Value;
            target_.pt_sex = model_.Patient_sex;
            target_.pt_maidenname = model_.Patient_maiden;
            target_.pt_lname = model_.Patient_lname;
            target_.pt_fname = model_.Patient_fname;
            // A missing middle initial is stored as an empty string. The other text fields are
            // copied as they are, nulls included.
            target_.pt_mi = model_.Patient_initial ?? string.Empty;
            // Each mapper receives the raw portal code, and its nullable int result is stored
            // without any further check.
            target_.pt_race = raceMapper_(model_.Patient_race);
            target_.pt_ethnicgroup = ethnicityMapper_(model_.Patient_ethnicity);
            target_.pt_addr1 = model_.Addr1;
            target_.pt_addr2 = model_.Addr2;
            target_.pt_city = model_.City;
            target_.pt_state = model_.State;
            target_.pt_zip = model_.Zip;
            target_.pt_country = model_.Country;
            // The portal's Island value goes into the target's second city field.
            target_.pt_city2 = model_.Island;
            target_.pt_hphone = model_.Homephone;
            target_.pt_wphone = model_.Workphone;
            target_.pt_cell = model_.Cellphone;
            target_.pt_email = model_.Email;
            target_.pt_facility = facility_;
        }

        /// <summary>
        /// The caller's billingTypeMapper_ translates BillingCode; the other visit fields are
        /// copied directly or converted.
        /// </summary>
        public static void ToXLabType(this WebPortal.Types.Visit model_, VisitDto target_, Func<int?, int?> billingTypeMapper_)
        {
            target_.v_id = model_.Visitid;
            target_.v_heightunits = model_.HeightUnits;
            target_.v_weightunits = model_.WeightUnits;
            target_.v_dtadmit = model_.Admitdatetime;
            target_.v_billtype = billingTypeMapper_(model_.BillingCode);
            // Height and weight are held as text on the portal side and are converted to decimal
            // by the StringToDecimal extension.
            target_.v_height = model_.Height.StringToDecimal();
            target_.v_weight = model_.Weight.StringToDecimal();
            target_.v_room = model_.Room;
            target_.v_ward = model_.Ward;
        }

        /// <summary>
        /// One relationship mapper serves all three relationship fields, and one insurance mapper
        /// serves both the pinsid and sinsid ids.
        /// </summary>
        public static void ToXLabType(this WebPortal.Types.VisitInsurance model_, VisitInsuranceDto target_, Func<string, int?> relationshipMapper_,
            Func<int?, int?> insuranceMapper_)
        {
            target_.vins_glname = model_.glastname;
            target_.vins_gfname = model_.gfirstname;
            target_.vins_gmi = model_.gmi;
            target_.vins_gaddr1 = model_.gaddr1;
            target_.vins_gaddr2 = model_.gaddr2;
            target_.vins_gcity = model_.gcity;
            // This field is always set to an empty string, whatever the source holds.
            target_.vins_gcity2 = string.Empty;
            target_.vins_gstate = model_.gstate;
            target_.vins_gzip = model_.gzip;
            target_.vins_grelationship = relationshipMapper_(model_.grelationship);
            target_.vins_workmanscomp = model_.workmanscomp;
            target_.vins_pinsurance = insuranceMapper_(model_.pinsid);
            target_.vins_pgroup = model_.pgroupnumber;
            target_.vins_pplancode = model_.pplancode;
            target_.vins_ppolicy = model_.ppolicynumber;
            target_.vins_pfname = model_.pfirstname;
            target_.vins_plname = model_.plastname;
            target_.vins_pmi = model_.pmi;
            target_.vins_prelationship = relationshipMapper_(model_.prelationship);
            target_.vins_sinsurance = insuranceMapper_(model_.sinsid);
            target_.vins_sgroup = model_.sgroupnumber;
            target_.vins_splancode = model_.splancode;
            target_.vins_spolicy = model_.spolicynumber;
            target_.vins_sfname = model_.sfirstname;
            target_.vins_slname = model_.slastname;
            target_.vins_smi = model_.smi;
            target_.vins_srelationship = relationshipMapper_(model_.srelationship);
        }

        /// <summary>
        /// This overload has the same body as the one for InsuranceCompanyDto. The compiler picks
        /// between them by the static type of the target argument.
        /// </summary>
        public static void ToXLabType(
            this WebPortal.Types.InsuranceCompany model_,
            InsuranceCompanyDtoType target_
        )
        {
            target_.ins_name = model_.Name;
            target_.ins_addr1 = model_.Addr1;
            target_.ins_addr2 = model_.Addr2;
            target_.ins_city = model_.City;
            target_.ins_state = model_.State;
            target_.ins_zip = model_.Zip;
            target_.ins_phone = model_.Phone;
            target_.ins_fax = model_.Fax;
            target_.ins_contact = model_.Contact;
            target_.ins_carriercode = model_.CarrierCode;
        }

        public static void ToXLabType(this WebPortal.Types.Sample model_, SampleDto target_)
        {
            target_.s_accno = model_.Sample_id;
            target_.s_placersample = model_.Placer;
            target_.s_fillersample = model_.Filler;
            target_.s_fasting = model_.Fasting;
            target_.s_status = model_.Status;
            // A missing collection time becomes DateTime.MinValue instead of being left empty.
            // Dtordered, below, is copied as it is.
            target_.s_dtcollected = model_.Dtcollected ?? DateTime.MinValue;
            target_.s_dtordered = model_.Dtordered;
        }

        public static void ToXLabType(
            this WebPortal.Types.InsuranceCompany model_,
            InsuranceCompanyDto target_
        )
        {
            target_.ins_name = model_.Name;
            target_.ins_addr1 = model_.Addr1;
            target_.ins_addr2 = model_.Addr2;
            target_.ins_city = model_.City;
            target_.ins_state = model_.State;
            target_.ins_zip = model_.Zip;
            target_.ins_phone = model_.Phone;
            target_.ins_fax = model_.Fax;
            target_.ins_contact = model_.Contact;
            target_.ins_carriercode = model_.CarrierCode;
        }

        public static void ToXLabType(this WebPortal.Types.UserEntity model_, UserDto target_)
        {
            target_.ucode = model_.user_code;
            target_.UFname = model_.user_fname;
            target_.ULname = model_.user_lname;
        }

        public static void ToXLabType(
            this WebPortal.Types.PhysicianEntity model_,
            PhysicianDto target_
        )
        {
            target_.doc_code = model_.Physician_code;
            target_.doc_upin = model_.Physician_upin;
            target_.doc_lname = model_.Physician_lname;
            target_.doc_fname = model_.Physician_fname;
            target_.doc_middlename = model_.Physician_mname;
        }

        /// <summary>
        /// Only the collection time, collector and status are written. The ordered time and orderer
        /// on the DTO are left untouched.
        /// </summary>
        public static void ToXLabType(this WebPortal.Types.Order model_, OrderDto target_)
        {
            target_.o_dtcollected = model_.collected_timestamp;
            target_.o_collectedby = model_.collector_identifier;
            target_.o_status = model_.status;
        }

        public static void ToXLabType(this WebPortal.Types.OrderIcd model_, OrderIcdDto target_)
        {
            // If IcdModel.FromCode gives null for the code, the method returns at once. Neither
            // icd nor x_oid is written, so the target keeps its earlier values, and the caller
            // cannot tell from the return that nothing was mapped.
            if (xLab.Common.IcdModel.FromCode(model_.icd_code) is not { } result)
                return;
            target_.icd = result;
            target_.x_oid = model_.oid;
        }

        /// <summary>
        /// This method copies in the reverse direction. Despite its name, target_ is the source
        /// here and model_ is written. Requested time and requestor are copied back, but status is
        /// not.
        /// </summary>
        public static void FromXLabType(this WebPortal.Types.Order model_, OrderDto target_)
        {
            model_.collected_timestamp = target_.o_dtcollected;
            model_.collector_identifier = target_.o_collectedby;
            model_.requested_timestamp = target_.o_dtordered;
            model_.requestor_identifier = target_.o_orderedby;

        }
    }
}
