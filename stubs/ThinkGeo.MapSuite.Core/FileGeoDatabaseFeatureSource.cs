// Stand-in for the ThinkGeo Map Suite GIS SDK (ThinkGeo.MapSuite.Core): a table of a file
// geodatabase. No served package writes Esri's file geodatabase format, so this is a plain
// stand-in: the .gdb folder holds one JSON file a table with its geometry type, its columns, and
// its rows as WKB and text. As a file geodatabase does, each table also reports an OBJECTID column
// (type OID, numbered from 1) and a SHAPE column (type GEOMETRY).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ThinkGeo.MapSuite.Core
{
    public class FileGeoDatabaseFeatureSource : FeatureSource
    {
        private const string TableExtension = ".table.json";
        private readonly string _tableFileName;
        private Table _table;

        public FileGeoDatabaseFeatureSource(string pathName, string tableName)
        {
            _tableFileName = TableFileName(pathName, tableName);
        }

        public static IEnumerable<string> GetTableNames(string pathName)
        {
            return Directory.GetFiles(pathName, "*" + TableExtension)
                .Select(Path.GetFileName)
                .Select(fileName => fileName.Substring(0, fileName.Length - TableExtension.Length))
                .OrderBy(tableName => tableName, System.StringComparer.Ordinal)
                .ToList();
        }

        public static void CreateFileGeoDatabase(string pathName)
        {
            Directory.CreateDirectory(pathName);
        }

        public static void CreateTable(string pathName, string tableName, WellKnownType shapeType, IEnumerable<FeatureSourceColumn> columns)
        {
            var table = new Table
            {
                ShapeType = shapeType.ToString(),
                Columns = columns.Select(column => new Column { Name = column.ColumnName, Type = column.TypeName, MaxLength = column.MaxLength }).ToList()
            };
            File.WriteAllText(TableFileName(pathName, tableName), JsonSerializer.Serialize(table));
        }

        public void Open()
        {
            _table = JsonSerializer.Deserialize<Table>(File.ReadAllText(_tableFileName));
        }

        public void Close()
        {
            _table = null;
        }

        public IEnumerable<FeatureSourceColumn> GetColumns()
        {
            var columns = new List<FeatureSourceColumn> { new FeatureSourceColumn("OBJECTID", "OID", 4) };
            columns.AddRange(_table.Columns.Select(column => new FeatureSourceColumn(column.Name, column.Type, column.MaxLength)));
            columns.Add(new FeatureSourceColumn("SHAPE", "GEOMETRY", 0));
            return columns;
        }

        public IEnumerable<Feature> GetAllFeatures(ReturningColumnsType returningColumnsType)
        {
            return _table.Rows.Select((row, index) =>
            {
                var feature = new Feature(row.Wkb);
                // The OBJECTID is the row's position plus one, worked out on each read and never
                // stored, where a file geodatabase stores each row's id with the row.
                feature.ColumnValues.Add("OBJECTID", (index + 1).ToString(CultureInfo.InvariantCulture));
                foreach (var value in row.Values)
                {
                    feature.ColumnValues.Add(value.Key, value.Value);
                }
                return feature;
            }).ToList();
        }

        protected override void Commit(IList<Feature> addedFeatures)
        {
            _table.Rows.AddRange(addedFeatures.Select(feature => new Row { Wkb = feature.GetWellKnownBinary(), Values = new Dictionary<string, string>(feature.ColumnValues) }));
            File.WriteAllText(_tableFileName, JsonSerializer.Serialize(_table));
        }

        private static string TableFileName(string pathName, string tableName)
        {
            return Path.Combine(pathName, tableName + TableExtension);
        }

        private class Table
        {
            public string ShapeType { get; set; }

            public List<Column> Columns { get; set; }

            public List<Row> Rows { get; set; } = new List<Row>();
        }

        private class Column
        {
            public string Name { get; set; }

            public string Type { get; set; }

            public int MaxLength { get; set; }
        }

        private class Row
        {
            public byte[] Wkb { get; set; }

            public Dictionary<string, string> Values { get; set; }
        }
    }
}
