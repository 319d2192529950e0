// Stand-in for the xLab LIS's xLab.Types: the row types of the xLab database tables.
using System;
using System.Collections.Generic;
using Dapper.Contrib.Extensions;
using xLab.Enums;

namespace xLab.Types
{
    [Table("patient")]
    public class PatientDtoType
    {
        [Key] public int pt_id { get; set; }
        public string pt_mrn { get; set; }
        public string pt_ssn { get; set; }
        public DateTime? pt_dob { get; set; }
        public string pt_sex { get; set; }
        public string pt_maidenname { get; set; }
        public string pt_lname { get; set; }
        public string pt_fname { get; set; }
        public string pt_mi { get; set; }
        public int? pt_race { get; set; }
        public int? pt_ethnicgroup { get; set; }
        public string pt_addr1 { get; set; }
        public string pt_addr2 { get; set; }
        public string pt_city { get; set; }
        public string pt_state { get; set; }
        public string pt_zip { get; set; }
        public string pt_country { get; set; }
        public string pt_city2 { get; set; }
        public string pt_hphone { get; set; }
        public string pt_wphone { get; set; }
        public string pt_cell { get; set; }
        public string pt_email { get; set; }
        public int? pt_primaryphysician { get; set; }
        [Write(false)] public VisitDtoType visit { get; set; }
        [Write(false)] public eStatus status { get; set; }
    }

    [Table("visit")]
    public class VisitDtoType
    {
        [Key] public int v_idx { get; set; }
        public string v_id { get; set; }
        public string v_heightunits { get; set; }
        public string v_weightunits { get; set; }
        public DateTime? v_dtadmit { get; set; }
        public int? v_billtype { get; set; }
        public decimal? v_height { get; set; }
        public decimal? v_weight { get; set; }
        public string v_room { get; set; }
        public string v_ward { get; set; }
        [Write(false)] public string bt_code { get; set; }
        [Write(false)] public string bt_description { get; set; }
        [Write(false)] public VisitInsuranceDtoType VisitInsurance { get; set; }
        [Write(false)] public SampleDtoType sample { get; set; }
        [Write(false)] public eStatus Status { get; set; }
    }

    [Table("visitins")]
    public class VisitInsuranceDtoType
    {
        [Key] public int vins_id { get; set; }
        public string vins_vid { get; set; }
        public string vins_glname { get; set; }
        public string vins_gfname { get; set; }
        public string vins_gmi { get; set; }
        public string vins_gaddr1 { get; set; }
        public string vins_gaddr2 { get; set; }
        public string vins_gcity { get; set; }
        public string vins_gstate { get; set; }
        public string vins_gzip { get; set; }
        public int? vins_grelationship { get; set; }
        public bool? vins_workmanscomp { get; set; }
        public int? vins_pinsurance { get; set; }
        public string vins_pgroup { get; set; }
        public string vins_pplancode { get; set; }
        public string vins_ppolicy { get; set; }
        public string vins_pfname { get; set; }
        public string vins_plname { get; set; }
        public string vins_pmi { get; set; }
        public int? vins_prelationship { get; set; }
        public int? vins_sinsurance { get; set; }
        public string vins_sgroup { get; set; }
        public string vins_splancode { get; set; }
        public string vins_spolicy { get; set; }
        public string vins_sfname { get; set; }
        public string vins_slname { get; set; }
        public string vins_smi { get; set; }
        public int? vins_srelationship { get; set; }
        [Write(false)] public string primarycarrier { get; set; }
        [Write(false)] public string secondarycarrier { get; set; }
        [Write(false)] public eStatus Status { get; set; }
    }

    [Table("samples")]
    public class SampleDtoType
    {
        [Key] public int s_id { get; set; }
        public string s_accno { get; set; }
        public string s_fillersample { get; set; }
        public string s_fasting { get; set; }
        public string s_status { get; set; }
        public DateTime? s_dtcollected { get; set; }
        public DateTime? s_dtordered { get; set; }
        public DateTime? s_dtreceived { get; set; }
        public int? s_orderphysician { get; set; }
        public int? s_byordered { get; set; }
        public int? s_bycollected { get; set; }
        [Write(false)] public string orderedby { get; set; }
        [Write(false)] public string collectedBy { get; set; }
        [Write(false)] public string doc_code { get; set; }
        [Write(false)] public List<SampleMedicationDtoType> medications { get; set; } = new List<SampleMedicationDtoType>();
        [Write(false)] public List<SampleResultDtoType> SampleResults { get; set; } = new List<SampleResultDtoType>();
        [Write(false)] public List<SoutlistTypeDto> Soutlist { get; } = new List<SoutlistTypeDto>();
        [Write(false)] public List<OrderDtoType> orders { get; set; } = new List<OrderDtoType>();
        [Write(false)] public List<OoutlistTypeDto> Ooutlist { get; } = new List<OoutlistTypeDto>();
        [Write(false)] public eStatus Status { get; set; }
    }

    [Table("orders")]
    public class OrderDtoType
    {
        [Key] public int o_id { get; set; }
        public int? o_testid { get; set; }
        public string o_status { get; set; }
        public DateTime? o_dtcollected { get; set; }
        [Write(false)] public string ts_code { get; set; }
        [Write(false)] public List<OrderIcdDtoType> Icds { get; } = new List<OrderIcdDtoType>();
        [Write(false)] public eStatus Status { get; set; }
    }

    [Table("xordtoicd")]
    public class OrderIcdDtoType
    {
        [Key] public int x_id { get; set; }
        public int x_oid { get; set; }
        public string x_icd { get; set; }
        [Write(false)] public string icd_desc { get; set; }
        [Write(false)] public eStatus Status { get; set; }
    }

    [Table("sampledrug")]
    public class SampleMedicationDtoType
    {
        [Key] public int sd_id { get; set; }
        public int? sd_hrs { get; set; }
        [Write(false)] public string pmed_name { get; set; }
    }

    [Table("results")]
    public class SampleResultDtoType
    {
    }

    public class OoutlistTypeDto
    {
        public eStatus Status { get; set; }
    }

    public class SoutlistTypeDto
    {
        public eStatus Status { get; set; }
    }

    public class TestDtoType
    {
        public bool ts_noreport { get; set; }
        public string ts_code { get; set; }
        public string ts_name { get; set; }
        public string ts_note { get; set; }
        public string ts_container { get; set; }
    }

    public class XoeTypeDto
    {
        public bool xoe_allowpriority { get; set; }
        public bool xoe_requires_approval { get; set; }
        public int? xoe_order { get; set; }
    }

    [Table("users")]
    public class UserDtoType
    {
        public string ucode { get; set; }
        public string ULname { get; set; }
        public string UFname { get; set; }
        public string ULogin { get; set; }
        public string UPassword { get; set; }
    }

    [Table("physicians")]
    public class PhysicianDtoType
    {
        public string doc_code { get; set; }
        public string doc_upin { get; set; }
        public string doc_lname { get; set; }
        public string doc_fname { get; set; }
        public string doc_middlename { get; set; }
        public string doc_password { get; set; }
    }

    [Table("insurance")]
    public class InsuranceCompanyDtoType
    {
        public string ins_name { get; set; }
        public string ins_addr1 { get; set; }
        public string ins_addr2 { get; set; }
        public string ins_city { get; set; }
        public string ins_state { get; set; }
        public string ins_zip { get; set; }
        public string ins_phone { get; set; }
        public string ins_fax { get; set; }
        public string ins_contact { get; set; }
        public string ins_carriercode { get; set; }
    }

    public class xDataServerDto
    {
        public string xds_ip { get; set; }
        public int xds_port { get; set; }
    }

    public class XLabEthnicGroup
    {
        public int e_idx { get; set; }
        public string e_code { get; set; }
    }
}
