// Stand-in for the xLab LIS's xLab.Common model objects. Each one that shares a table with an
// xLab.Types row type derives from it, so the columns are declared once.
using System;
using System.Collections.Generic;
using System.IO;
using Dapper.Contrib.Extensions;
using xLab.Enums;
using xLab.Types;

namespace xLab.Common
{
    public enum eModelFlags { eAll }

    public enum eOrderSource { WEBPORTAL, ePortalClient, Collected }

    /// <summary>eLast reads by MRN and takes the last visit; eAccno and Full read by accession number.</summary>
    public enum ePatientRead { eLast, eAccno, Full }

    public class PatientDto : PatientDtoType
    {
        public int? pt_facility { get; set; }
        public int? pt_primarylocation { get; set; }
        [Write(false)] public List<VisitDto> Visits { get; } = new List<VisitDto>();
    }

    public class VisitDto : VisitDtoType
    {
        public int v_ptid { get; set; }
        [Write(false)] public List<SampleDto> Samples { get; } = new List<SampleDto>();
        [Write(false)] public VisitInsuranceDto insurance { get; set; }
    }

    public class VisitInsuranceDto : VisitInsuranceDtoType
    {
        public string vins_gcity2 { get; set; }
    }

    public class SampleDto : SampleDtoType
    {
        public string s_vid { get; set; }
        public string s_placersample { get; set; }
        public int? s_orderlocation { get; set; }
        public bool s_collected { get; set; }
        [Write(false)] public List<OrderDto> SampleOrders { get; } = new List<OrderDto>();
        [Write(false)] public List<SampleMedicationsDto> SampleMedications { get; } = new List<SampleMedicationsDto>();
        [Write(false)] public List<SampleContainerDto> containerList { get; } = new List<SampleContainerDto>();
        [Write(false)] public List<CupDto> cuplist { get; } = new List<CupDto>();
        [Write(false)] public List<ResultDto> resultList { get; } = new List<ResultDto>();
        [Write(false)] public List<SamplePdfDto> SamplePdf { get; } = new List<SamplePdfDto>();
    }

    public class OrderDto : OrderDtoType
    {
        public int o_sid { get; set; }
        public int? o_collectedby { get; set; }
        public DateTime? o_dtordered { get; set; }
        public int? o_orderedby { get; set; }
        public string o_priority { get; set; }
        public int? o_containerid { get; set; }
        public bool o_collected { get; set; }
        [Write(false)] public SampleContainerDto container { get; set; }
        [Write(false)] public new List<OrderIcdDto> Icds { get; } = new List<OrderIcdDto>();
        [Write(false)] public List<OrderIcdDto> ICDlist => Icds;

        public void DtoFromTypeDto(OrderDtoType source)
        {
            o_id = source.o_id;
            o_testid = source.o_testid;
            o_status = source.o_status;
            o_dtcollected = source.o_dtcollected;
            ts_code = source.ts_code;
        }
    }

    public class OrderIcdDto : OrderIcdDtoType
    {
        [Write(false)] public IcdDto icd { get; set; }

        public void DtoTypeToDto(OrderIcdDtoType source)
        {
            x_id = source.x_id;
            x_oid = source.x_oid;
            x_icd = source.x_icd;
            icd_desc = source.icd_desc;
        }
    }

    public class SampleMedicationsDto : SampleMedicationDtoType
    {
        public int sd_sid { get; set; }
        public int sd_mid { get; set; }
        [Write(false)] public eStatus Status { get; set; }
    }

    [Table("samplecontainer")]
    public class SampleContainerDto
    {
        [Key] public int? cont_idx { get; set; }
        public int cont_id { get; set; }
        public int cont_sid { get; set; }
        public int? cont_csid { get; set; }
        public bool cont_collected { get; set; }
        public int? cont_bycollected { get; set; }
        public DateTime cont_dtcollected { get; set; }
        public int? cont_site { get; set; }
        public string cont_comment { get; set; }
        [Write(false)] public string cs_name { get; set; }
        [Write(false)] public eStatus Status { get; set; }
    }

    [Table("cups")]
    public class CupDto
    {
        [Key] public int cup_id { get; set; }
        public int cup_sid { get; set; }
        public int? cup_contidx { get; set; }
        public bool cup_collected { get; set; }
        public string cup_status { get; set; }
        public DateTime cup_dtcollected { get; set; }
        [Write(false)] public SampleContainerDto container { get; set; }
        [Write(false)] public List<CupTestDto> ctlist { get; } = new List<CupTestDto>();
        [Write(false)] public List<CupResultDto> crlist { get; } = new List<CupResultDto>();
        [Write(false)] public eStatus Status { get; set; }
    }

    [Table("cuptests")]
    public class CupTestDto
    {
        [Key] public int ct_id { get; set; }
        public int ct_cupid { get; set; }
        public int ct_oid { get; set; }
        public int? ct_tsid { get; set; }
        public string ct_status { get; set; }
        [Write(false)] public eStatus Status { get; set; }
    }

    [Table("cupresults")]
    public class CupResultDto
    {
        [Key] public int cr_id { get; set; }
        public int cr_cupid { get; set; }
        public int? cr_ctest { get; set; }
        public int cr_rid { get; set; }
        public string cr_rstatus { get; set; }
        [Write(false)] public ResultDto resultdata { get; set; }
        [Write(false)] public eStatus Status { get; set; }
    }

    public class ResultDto : SampleResultDtoType
    {
        [Key] public int r_id { get; set; }
        public int r_sid { get; set; }
        public string r_status { get; set; }
        [Write(false)] public eStatus Status { get; set; }
    }

    public class SamplePdfDto
    {
        public string key { get; set; }
        public Stream stream { get; set; }
        public string file { get; set; }
        public bool exclude { get; set; }
    }

    public class TestsDto : TestDtoType
    {
        public int? ts_id { get; set; }
        public int? ts_primarycontainer { get; set; }
        public List<WorkstationDto> workstationList { get; set; } = new List<WorkstationDto>();
    }

    public class WorkstationDto
    {
        public int? w_facility { get; set; }
    }

    public class ContainerDto
    {
        public string Name { get; set; }
        public bool Require_Site { get; set; }
        public List<CollectionSiteDto> CollectionSites { get; set; }
    }

    public class CollectionSiteDto
    {
        public string code { get; set; }
        public string desc { get; set; }
        public bool requirecmt { get; set; }
    }

    public class AccessionContainers
    {
        public string accno { get; set; }
        public List<OrderDto> orders { get; set; }
    }

    public class UserDto : UserDtoType
    {
        [Key] public int UID { get; set; }
        public int? facility { get; set; }
        /// <summary>The password column, under the name the models use.</summary>
        [Write(false)] public string Password { get => UPassword; set => UPassword = value; }
        [Write(false)] public List<UserToFacility> userToFacility { get; } = new List<UserToFacility>();
    }

    public class UserToFacility
    {
        public int? facility { get; set; }
    }

    public class PhysicianDto : PhysicianDtoType
    {
        [Key] public int? doc_id { get; set; }
        public int? doc_facility { get; set; }
        [Write(false)] public List<PhyToLocDto> phy2loc { get; } = new List<PhyToLocDto>();
        [Write(false)] public eStatus Status { get; set; }
    }

    public class PhyToLocDto
    {
        public int? locId { get; set; }
    }

    public class InsuranceCompanyDto : InsuranceCompanyDtoType
    {
        [Key] public int ins_id { get; set; }
        public int ins_billtype { get; set; }
    }

    [Table("ordercancel")]
    public class OrderCancelDto
    {
        [Key] public int cancel_id { get; set; }
        public DateTime cancel_timestamp { get; set; }
        public int? cancel_by { get; set; }
        public string cancel_reason { get; set; }
        public int cancel_orderid { get; set; }
        public int cancel_sid { get; set; }
        [Write(false)] public eStatus Status { get; set; }
    }

    public class RequisitionDto
    {
        public string accno { get; set; }
        public byte[] requisition { get; set; }
    }

    public class IcdDto
    {
        public string icd_code { get; set; }
        public string icd_desc { get; set; }
    }

    public class MedicationDto
    {
        public int pmed_idx { get; set; }
        public string pmed_name { get; set; }
    }

    public class BillingTypeDto
    {
        public int bt_id { get; set; }
        public string bt_code { get; set; }
    }

    public class RaceSpeciesDto
    {
        public int sr_idx { get; set; }
        public string sr_code { get; set; }
    }

    public class RelationshipDto
    {
        public int rel_id { get; set; }
        public string rel_codecode { get; set; }
    }

    public class MicroSourceDto
    {
        public int? src_idx { get; set; }
        public string src_code { get; set; }
    }

    public class LocationDto
    {
        public int? loc_id { get; set; }
    }

    /// <summary>A facility's parent facility; NEW when it has none.</summary>
    public class FacilityDto
    {
        public int? fid { get; set; }
        public eStatus Status { get; set; }
    }

    public class PortalClientDto
    {
        public string ClientId { get; set; }
        public int? facility { get; set; }
    }

    /// <summary>A single value answered as the JSON object {"value": ...}.</summary>
    public class ValueResponse<T>
    {
        public ValueResponse(T value) { this.value = value; }
        public T value { get; }
    }
}

namespace xLab.Common.Models
{
    public class CollectSampleModel
    {
        public string sample_rn { get; set; }
        public int container_id { get; set; }
        public string container_name { get; set; }
        public bool site_required { get; set; }
        public List<CollectionTestModel> tests { get; } = new List<CollectionTestModel>();
        public List<CollectionSiteModel> sites { get; } = new List<CollectionSiteModel>();
    }

    public class CollectionTestModel
    {
        public string test_code { get; set; }
        public bool auto_receive { get; set; }
    }

    public class CollectionSiteModel
    {
        public string site_code { get; set; }
        public string description { get; set; }
        public bool comment_required { get; set; }
    }

    public class UpdateContainer
    {
        public string client_id { get; set; }
        public string sample_rn { get; set; }
        public List<UpdateContainerItem> containers { get; set; }
    }

    public class UpdateContainerItem
    {
        public int container_id { get; set; }
        public bool collected { get; set; }
        public bool cannotcollect { get; set; }
        public DateTime dt_collected { get; set; }
        public string site_code { get; set; }
        public string collected_by { get; set; }
        public string comments { get; set; }
    }
}
