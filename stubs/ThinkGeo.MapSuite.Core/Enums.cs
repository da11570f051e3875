// Stand-in for the ThinkGeo Map Suite GIS SDK (ThinkGeo.MapSuite.Core): the enums that the
// repositories name.
namespace ThinkGeo.MapSuite.Core
{
    public enum DbfColumnType
    {
        Character,
        Date,
        DateTime,
        Float,
        Logical,
        Memo,
        Number
    }

    public enum ShapeFileType
    {
        Null,
        Point,
        Line,
        Polygon,
        MultiPoint
    }

    public enum ShapeFileReadWriteMode
    {
        ReadOnly,
        ReadWrite
    }

    public enum ReturningColumnsType
    {
        AllColumns
    }

    public enum WellKnownType
    {
        Invalid,
        Point,
        Line,
        Polygon,
        Multipoint,
        Multiline,
        Multipolygon
    }
}
