// Stand-in for the xLab LIS's xLab.Enums.
namespace xLab.Enums
{
    /// <summary>A record's state: new objects are NEW, rows read from the database UNCHANGED.</summary>
    public enum eStatus
    {
        NEW,
        UNCHANGED,
        VALID,
        DELETED,
        eNew = NEW,
        eNoChange = UNCHANGED,
        Modified = VALID,
        eModified = VALID,
        Delete = DELETED
    }

    public enum eAddTestErrors { NONE }

    public enum eLabelCreateType { Container }
}
