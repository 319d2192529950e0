/*
 * Copies fields from xLab DTO types onto WebPortal entities. The overloads that take a target fill
 * that caller-supplied object in place and return an ApiResponse wrapping an InsertOrUpdateResp.
 * Any exception raised while copying is caught and reported as a single error with code 6, and
 * fields assigned before the throw keep their new values. The caller supplies the functions that
 * turn coded values (race, ethnicity, relationship) into strings. Zip and phone values go through
 * the two sanitizers, while the insurance company overload builds a new object and does not catch
 * exceptions.
 */
using System;
using System.Linq;
using WebPortal.Services;
using WebPortal.Types;

namespace WebPortal.Service.Extensions
{
    public static class xLabInteropExtensions
    {
        /// <summary>
        /// Keeps only digit characters and accepts the result only when exactly ten digits remain;
        /// otherwise returns null. For example "(808) 555-1234" becomes "8085551234", but
        /// "1-808-555-1234" yields eleven digits and returns null. Null, empty or whitespace input
        /// also returns null, and char.IsDigit counts any Unicode decimal digit, not just ASCII.
        /// </summary>
        public static string SanitizePhone(string phone_)
        {
            if (string.IsNullOrWhiteSpace(phone_))
            {
                return null;
            }

            var phone = new string(phone_.Where(char.IsDigit).ToArray());
            if (phone.Length != 10)
            {
                return null;
            }

            return phone;
        }

        /// <summary>
        /// Strips non-digits but puts no limit on length, so "96813-1234" becomes the nine-digit
        /// "968131234". Null or whitespace input, or input with no digits at all such as "N/A",
        /// returns null.
        /// </summary>
        public static string SanitizeZip(string zip_)
        {
            if (string.IsNullOrWhiteSpace(zip_))
            {
                return null;
            }

            var zip = new string(zip_.Where(char.IsDigit).ToArray());
            if (zip.Length == 0)
            {
                return null;
            }

            return zip;
        }

        /// <summary>
        /// Assignments run top to bottom, so if a mapper throws, the fields above it are already
        /// set and the ones below are not. A null target or model throws inside the try and is
        /// reported as error code 6 rather than escaping.
        /// </summary>
        public static ApiResponse<InsertOrUpdateResp> ToWebPortalType(this xLab.Types.PatientDtoType model_, Patient target_, Func<int?, string> raceMapper, Func<int?, string> ethnicityMapper)
        {
            var result = new InsertOrUpdateResp();

            try
            {
                target_.Patient_mrn = model_.pt_mrn;
                target_.Patient_ssn = model_.pt_ssn;
                target_.Patient_dob = model_.pt_dob;
                target_.Patient_sex = model_.pt_sex;
                target_.Patient_maiden = model_.pt_maidenname;
                target_.Patient_lname = model_.pt_lname;
                target_.Patient_fname = model_.pt_fname;
                target_.Patient_initial = model_.pt_mi;
                // Race and ethnicity arrive as nullable codes and are converted by the caller's
                // mappers; this method adds no handling of its own for null codes.
                target_.Patient_race = raceMapper(model_.pt_race);
                target_.Patient_ethnicity = ethnicityMapper(model_.pt_ethnicgroup);
                target_.Addr1 = model_.pt_addr1;
                target_.Addr2 = model_.pt_addr2;
                target_.City = model_.pt_city;
                target_.State = model_.pt_state;
                target_.Zip = SanitizeZip(model_.pt_zip);
                target_.Country = model_.pt_country;
                // A phone that does not reduce to exactly ten digits is stored as null, so the
                // previous value on the target is overwritten, not kept.
                target_.Homephone = SanitizePhone(model_.pt_hphone);
                target_.Workphone = SanitizePhone(model_.pt_wphone);
                target_.Cellphone = SanitizePhone(model_.pt_cell);
                target_.Email = model_.pt_email;
                // Island is filled from the second city field of the DTO.
                target_.Island = model_.pt_city2;
            }
            catch (Exception ex)
            {
                // The error is not tied to one field, so FieldName is empty, and the response is
                // returned at once with whatever partial state the target now has.
                result.Values.Add(new SaveUpdateError {ErrorCode=6, FieldName = "", ErrorText = ex.Message});
                return new ApiResponse<InsertOrUpdateResp>(result);
            }

            // On success the response carries the result without any error added by this method.
            return new ApiResponse<InsertOrUpdateResp>(result);
        }

        public static ApiResponse<InsertOrUpdateResp> ToWebPortalType(this xLab.Types.VisitDtoType model_, Visit target_)
        {
            var result = new InsertOrUpdateResp();

            try
            {
                target_.Visitid = model_.v_id;
                target_.HeightUnits = model_.v_heightunits;
                target_.WeightUnits = model_.v_weightunits;
                target_.Admitdatetime = model_.v_dtadmit;
                target_.BillingCode = model_.v_billtype;

                // Height and weight are the only visit fields converted, turned into strings by
                // DecimalExtensions.ToFormattedString; the rest are copied as they are.
                target_.Height = DecimalExtensions.ToFormattedString(model_.v_height);
                target_.Weight = DecimalExtensions.ToFormattedString(model_.v_weight);

                target_.Room = model_.v_room;
                target_.Ward = model_.v_ward;
            }
            catch (Exception ex)
            {
                result.Values.Add(new SaveUpdateError {ErrorCode=6, FieldName = "", ErrorText = ex.Message});
                return new ApiResponse<InsertOrUpdateResp>(result);
            }

            return new ApiResponse<InsertOrUpdateResp>(result);
        }

        /// <summary>
        /// One relationship mapper serves all three parties, the guarantor, primary insured and
        /// secondary insured, so it must handle every code any of them can carry.
        /// </summary>
        public static ApiResponse<InsertOrUpdateResp> ToWebPortalType(this xLab.Types.VisitInsuranceDtoType model_, VisitInsurance target_, Func<int?, string> relationshipMapper_)
        {
            var result = new InsertOrUpdateResp();

            try
            {
                target_.glastname = model_.vins_glname;
                target_.gfirstname = model_.vins_gfname;
                target_.gmi = model_.vins_gmi;
                target_.gaddr1 = model_.vins_gaddr1;
                target_.gaddr2 = model_.vins_gaddr2;
                target_.gcity = model_.vins_gcity;
                target_.gstate = model_.vins_gstate;
                // Only the guarantor zip is sanitized; the insured parties have no address fields
                // here.
                target_.gzip = SanitizeZip(model_.vins_gzip);
                target_.grelationship = relationshipMapper_(model_.vins_grelationship);

                target_.workmanscomp = model_.vins_workmanscomp;

                target_.pinsid = model_.vins_pinsurance;
                target_.pgroupnumber = model_.vins_pgroup;
                target_.pplancode = model_.vins_pplancode;
                target_.ppolicynumber = model_.vins_ppolicy;
                target_.pfirstname = model_.vins_pfname;
                target_.plastname = model_.vins_plname;
                target_.pmi = model_.vins_pmi;
                target_.prelationship = relationshipMapper_(model_.vins_prelationship);

                target_.sinsid = model_.vins_sinsurance;
                target_.sgroupnumber = model_.vins_sgroup;
                target_.splancode = model_.vins_splancode;
                target_.spolicynumber = model_.vins_spolicy;
                target_.sfirstname = model_.vins_sfname;
                target_.slastname = model_.vins_slname;
                target_.smi = model_.vins_smi;
                target_.srelationship = relationshipMapper_(model_.vins_srelationship);
            }
            catch (Exception ex)
            {
                result.Values.Add(new SaveUpdateError {ErrorCode=6, FieldName = "", ErrorText = ex.Message});
                return new ApiResponse<InsertOrUpdateResp>(result);
            }

            return new ApiResponse<InsertOrUpdateResp>(result);
        }

        /// <summary>
        /// Copies the accession number, filler sample, fasting flag, status and the collected and
        /// ordered times directly, with no conversion.
        /// </summary>
        public static ApiResponse<InsertOrUpdateResp> ToWebPortalType(this xLab.Types.SampleDtoType model_, Sample target_)
        {
            var result = new InsertOrUpdateResp();

            try
            {
                target_.Sample_id = model_.s_accno;
                target_.Filler = model_.s_fillersample;
                target_.Fasting = model_.s_fasting;
                target_.Status = model_.s_status;
                target_.Dtcollected = model_.s_dtcollected;
                target_.Dtordered = model_.s_dtordered;
            }
            catch (Exception ex)
            {
                result.Values.Add(new SaveUpdateError {ErrorCode=6, FieldName = "", ErrorText = ex.Message});
                return new ApiResponse<InsertOrUpdateResp>(result);
            }

            return new ApiResponse<InsertOrUpdateResp>(result);
        }

        /// <summary>
        /// Unlike the other overloads, this builds and returns a new InsuranceCompany with no try
        /// block, so a null model or any exception propagates to the caller. Phone and fax are
        /// copied unsanitized, whereas patient phones go through SanitizePhone.
        /// </summary>
        public static InsuranceCompany ToWebPortalType(this xLab.Types.InsuranceCompanyDtoType model_)
        {
            return new InsuranceCompany
            {
                Name = model_.ins_name,
                Addr1 = model_.ins_addr1,
                Addr2 = model_.ins_addr2,
                City = model_.ins_city,
                State = model_.ins_state,
                Zip = SanitizeZip(model_.ins_zip),
                Phone = model_.ins_phone,
                Fax = model_.ins_fax,
                Contact = model_.ins_contact,
                CarrierCode = model_.ins_carriercode
            };
        }
    }
}
