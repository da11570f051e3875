// Stand-in for the ThinkGeo Map Suite GIS SDK (ThinkGeo.MapSuite.Core): the columns of a feature
// source; a DbfColumn is a shapefile's dBase column.
namespace ThinkGeo.MapSuite.Core
{
    public class FeatureSourceColumn
    {
        public FeatureSourceColumn(string columnName, string typeName, int maxLength)
        {
            ColumnName = columnName;
            TypeName = typeName;
            MaxLength = maxLength;
        }

        public string ColumnName { get; private set; }

        public string TypeName { get; private set; }

        public int MaxLength { get; private set; }
    }

    public class DbfColumn : FeatureSourceColumn
    {
        public DbfColumn(string columnName, DbfColumnType columnType, int length, int decimalLength)
            : base(columnName, columnType.ToString(), length)
        {
            ColumnType = columnType;
            Length = length;
            DecimalLength = decimalLength;
        }

        public DbfColumnType ColumnType { get; private set; }

        public int Length { get; private set; }

        public int DecimalLength { get; private set; }
    }
}
