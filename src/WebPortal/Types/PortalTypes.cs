/*
 * Defines the portal's record types and the lookup and view models that the service reads with
 * Dapper. Record classes map onto client tables through Dapper.Contrib. Table names the table, Key
 * marks the database-generated id that InsertAsync fills in and UpdateAsync matches on, and
 * Write(false) keeps recordstatus, display-only fields and child lists out of the SQL. The records
 * nest from patient to visit, then insurance and samples, then medications and orders, then order
 * ICDs. InsertOrUpdateSample walks the sample part of this tree by each record's recordstatus,
 * which starts as "New" on every new object. The lookup and view models are filled by SELECT * or
 * by aliased columns, so their property names must match the column names or aliases.
 */
using System;
using System.Collections.Generic;
using Dapper.Contrib.Extensions;

namespace WebPortal.Types
{
    /// <summary>A portal record's recordstatus is "New", "Existing", "Dirty" or "Delete".</summary>
    public class Patient
    {
        public string Patient_mrn { get; set; }
        public string Patient_ssn { get; set; }
        public DateTime? Patient_dob { get; set; }
        public string Patient_sex { get; set; }
        public string Patient_maiden { get; set; }
        public string Patient_lname { get; set; }
        public string Patient_fname { get; set; }
        public string Patient_initial { get; set; }
        public string Patient_race { get; set; }
        public string Patient_ethnicity { get; set; }
        public string Addr1 { get; set; }
        public string Addr2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string Homephone { get; set; }
        public string Workphone { get; set; }
        public string Cellphone { get; set; }
        public string Email { get; set; }
        public string Island { get; set; }
        public int? primary_physician { get; set; }
        /// <summary>
        /// Defaults to "New", so an object built in code counts as not yet saved until something
        /// marks it otherwise.
        /// </summary>
        public string recordstatus { get; set; } = "New";
        /// <summary>
        /// Get-only and created empty, so Visits is never null; the example program reads Visits[0]
        /// and needs at least one entry.
        /// </summary>
        public List<Visit> Visits { get; } = new List<Visit>();
    }

    [Table("visit")]
    public class Visit
    {
        /// <summary>
        /// As the Key, Idx is left out of inserts and set from the generated id, and UpdateAsync
        /// uses it in its WHERE clause.
        /// </summary>
        [Key] public int Idx { get; set; }
        public string Visitid { get; set; }
        public int Patientid { get; set; }
        public string Patient_mrn { get; set; }
        public string HeightUnits { get; set; }
        public string WeightUnits { get; set; }
        public DateTime? Admitdatetime { get; set; }
        public int? BillingCode { get; set; }
        public string Height { get; set; }
        public string Weight { get; set; }
        public string Room { get; set; }
        public string Ward { get; set; }
        /// <summary>
        /// These three stay out of the visit table's insert and update column lists; the insurance
        /// and samples live in their own tables.
        /// </summary>
        [Write(false)] public string recordstatus { get; set; } = "New";
        /// <summary>
        /// Created with the visit, so callers can read its fields without a null check.
        /// </summary>
        [Write(false)] public VisitInsurance VisitInsurance { get; set; } = new VisitInsurance();
        [Write(false)] public List<Sample> Samples { get; } = new List<Sample>();

        public VisitViewModel ToViewModel()
        {
            // The view model carries only Idx, Visitid and Admitdatetime, renamed to id, visitId
            // and admitted.
            return new VisitViewModel { id = Idx, visitId = Visitid, admitted = Admitdatetime };
        }
    }

    public class VisitViewModel
    {
        public int id { get; set; }
        public string visitId { get; set; }
        public DateTime? admitted { get; set; }
    }

    [Table("visitinsurance")]
    public class VisitInsurance
    {
        [Key] public int idx { get; set; }
        public int visit { get; set; }
        public string glastname { get; set; }
        public string gfirstname { get; set; }
        public string gmi { get; set; }
        public string gaddr1 { get; set; }
        public string gaddr2 { get; set; }
        public string gcity { get; set; }
        public string gstate { get; set; }
        public string gzip { get; set; }
        public string grelationship { get; set; }
        public bool? workmanscomp { get; set; }
        public int? pinsid { get; set; }
        public string pgroupnumber { get; set; }
        public string pplancode { get; set; }
        public string ppolicynumber { get; set; }
        public string pfirstname { get; set; }
        public string plastname { get; set; }
        public string pmi { get; set; }
        public string prelationship { get; set; }
        public int? sinsid { get; set; }
        public string sgroupnumber { get; set; }
        public string splancode { get; set; }
        public string spolicynumber { get; set; }
        public string sfirstname { get; set; }
        public string slastname { get; set; }
        public string smi { get; set; }
        public string srelationship { get; set; }
        /// <summary>
        /// Like the other records, it starts as "New" and is never written as a column.
        /// </summary>
        [Write(false)] public string recordstatus { get; set; } = "New";
    }

    [Table("sample")]
    public class Sample
    {
        /// <summary>
        /// InsertOrUpdateSample copies this key into each medication's sid, each order's sample_sid
        /// and each order ICD's sid after the sample is saved.
        /// </summary>
        [Key] public int sid { get; set; }
        public string Sample_id { get; set; }
        public string Placer { get; set; }
        public string Filler { get; set; }
        public string Fasting { get; set; }
        public string Status { get; set; }
        public DateTime? Dtcollected { get; set; }
        public DateTime? Dtordered { get; set; }
        public int? Ordering_provider { get; set; }
        public int? Orderedby { get; set; }
        public int? Collectedby { get; set; }
        public int Patient_id { get; set; }
        public string patient_mrn { get; set; }
        public int Visit_id { get; set; }
        public string visit_rn { get; set; }
        [Write(false)] public string recordstatus { get; set; } = "New";
        /// <summary>
        /// Unlike Order.OrderIcds and Visit.Samples, these lists are settable; InsertOrUpdateSample
        /// removes the entries it deletes from them.
        /// </summary>
        [Write(false)] public List<SampleMedication> Medications { get; set; } = new List<SampleMedication>();
        [Write(false)] public List<Order> Orders { get; set; } = new List<Order>();
    }

    [Table("sample_meds")]
    public class SampleMedication
    {
        [Key] public int idx { get; set; }
        /// <summary>
        /// Overwritten with the parent sample's sid just before the medication is saved, so its
        /// value on entry does not matter.
        /// </summary>
        public int sid { get; set; }
        public int med_idx { get; set; }
        public int? hrs { get; set; }
        /// <summary>
        /// sHrs and name are for display only and never reach sample_meds; med_idx is the stored
        /// link.
        /// </summary>
        [Write(false)] public string sHrs { get; set; }
        [Write(false)] public string name { get; set; }
        [Write(false)] public string recordstatus { get; set; } = "New";

        /// <summary>The hours since the last dose as text; empty when unknown.</summary>
        public static string ReturnAge(int? hrs, bool longForm)
        {
            // The int? is concatenated with text: hrs 12 gives "12 hours" when longForm is true
            // and "12 hrs" otherwise, and null gives an empty string.
            return hrs == null ? string.Empty : hrs + (longForm ? " hours" : " hrs");
        }
    }

    [Table("orders")]
    public class Order
    {
        [Key] public int order_id { get; set; }
        /// <summary>
        /// Set from the sample's sid right before the order is saved, in the same way as the
        /// medication's sid.
        /// </summary>
        public int sample_sid { get; set; }
        public int? test { get; set; }
        public string status { get; set; }
        public string priority { get; set; }
        public DateTime? collected_timestamp { get; set; }
        public int? collector_identifier { get; set; }
        public DateTime? requested_timestamp { get; set; }
        public int? requestor_identifier { get; set; }
        public DateTime? received_timestamp { get; set; }
        public int? ordering_provider { get; set; }
        /// <summary>
        /// TestCode is display text only; the numeric test column is what gets stored.
        /// </summary>
        [Write(false)] public string TestCode { get; set; }
        [Write(false)] public string recordstatus { get; set; } = "New";
        /// <summary>
        /// Get-only and created empty; InsertOrUpdateSample saves these after their order and
        /// removes any it deletes.
        /// </summary>
        [Write(false)] public List<OrderIcd> OrderIcds { get; } = new List<OrderIcd>();
    }

    [Table("order_icd")]
    public class OrderIcd
    {
        [Key] public int idx { get; set; }
        /// <summary>
        /// oid takes the order's order_id, and deleting an order removes its order_icd rows by this
        /// column before removing the order.
        /// </summary>
        public int oid { get; set; }
        public int sid { get; set; }
        public int icd_idx { get; set; }
        /// <summary>
        /// icd_code is not written; the row stores only icd_idx.
        /// </summary>
        [Write(false)] public string icd_code { get; set; }
        [Write(false)] public string recordstatus { get; set; } = "New";
    }

    public class InsuranceCompany
    {
        /// <summary>
        /// AddInsuranceCompany sets this from LAST_INSERT_ID(), and a duplicate carrier code leaves
        /// it unchanged.
        /// </summary>
        public int Idx { get; set; }
        public string Name { get; set; }
        public string Addr1 { get; set; }
        public string Addr2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Contact { get; set; }
        public string CarrierCode { get; set; }
    }

    public class BillingType
    {
        public int idx { get; set; }
        public string code { get; set; }
        /// <summary>
        /// The SQL quotes this column as `desc` because DESC is a reserved word in MySQL.
        /// </summary>
        public string desc { get; set; }
    }

    public class Medication
    {
        public int Idx { get; set; }
        public string Name { get; set; }
    }

    public class SysTest
    {
        /// <summary>
        /// Nullable until InsertTestAsync assigns the generated id; the INSERT leaves it out.
        /// </summary>
        public int? ts_id { get; set; }
        public string ts_name { get; set; }
        public string ts_code { get; set; }
        public string ts_instructions { get; set; }
        public string ts_container { get; set; }
        public bool ts_supports_priority { get; set; }
        public bool ts_requires_approval { get; set; }
        public int? ts_order { get; set; }
        public bool ts_visible { get; set; }
    }

    public class Icd
    {
        /// <summary>
        /// GetIcds aliases the icd table's idx, code and description columns to these names.
        /// </summary>
        public int Idx { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
    }

    public class IcdAddModel
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }

    public class IcdViewModel
    {
        public int id { get; set; }
        public string code { get; set; }
        public string description { get; set; }
    }

    public class Race
    {
        public int idx { get; set; }
        public string code { get; set; }
    }

    public class Relationship
    {
        public int idx { get; set; }
        public string Code { get; set; }
    }

    public class WeightUnits
    {
        public string Code { get; set; }
        public string Value { get; set; }
    }

    public class PhysicianViewModel
    {
        /// <summary>
        /// Filled by SELECT * from physician, or built by AddPhysician, which leaves out the
        /// enabled flag.
        /// </summary>
        public int id { get; set; }
        public string code { get; set; }
        public string upin { get; set; }
        public string lastName { get; set; }
        public string firstName { get; set; }
        public string middleName { get; set; }
    }

    public class PhysicianAddModel
    {
        public string code { get; set; }
        public string upin { get; set; }
        public string lastName { get; set; }
        public string firstName { get; set; }
        public string middleName { get; set; }
        /// <summary>
        /// Only the add model carries enabled, and AddPhysician writes it into the new row.
        /// </summary>
        public bool enabled { get; set; }
    }

    public class PhysicianEntity
    {
        public string Physician_code { get; set; }
        public string Physician_upin { get; set; }
        public string Physician_lname { get; set; }
        public string Physician_fname { get; set; }
        public string Physician_mname { get; set; }
    }
}
