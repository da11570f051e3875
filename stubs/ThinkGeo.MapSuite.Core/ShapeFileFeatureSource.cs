// Stand-in for the ThinkGeo Map Suite GIS SDK (ThinkGeo.MapSuite.Core): a shapefile (.shp, .shx,
// .dbf) as a feature source. The file format is handed on to NetTopologySuite.IO.Esri.Shapefile;
// values travel as text, numbers in the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;

namespace ThinkGeo.MapSuite.Core
{
    /// <summary>
    /// Keeps the whole shapefile in memory from Open until Close and, on a commit, appends the
    /// added features and rewrites the shapefile from that list; the index properties and the
    /// returning-columns choice are ignored.
    /// </summary>
    public class ShapeFileFeatureSource : FeatureSource
    {
        private readonly string _shapePathFileName;
        private readonly ShapeFileReadWriteMode _readWriteMode;
        private ShapeType _shapeType;
        private List<DbfColumn> _columns;
        private List<Feature> _features;

        public ShapeFileFeatureSource(string shapePathFileName, ShapeFileReadWriteMode readWriteMode)
        {
            _shapePathFileName = ShpPath(shapePathFileName);
            _readWriteMode = readWriteMode;
        }

        /// <summary>
        /// The text encoding of the .dbf; when null, the .cpg beside it decides.
        /// </summary>
        public Encoding Encoding { get; set; }

        /// <summary>
        /// Neither this nor RequireIndex is read anywhere in this stub, so no spatial index is made
        /// or needed; Map Suite's shapefile source keeps its spatial index in the .idx file that
        /// this property names.
        /// </summary>
        public string IndexPathFileName { get; set; }

        public bool RequireIndex { get; set; }

        public void Open()
        {
            // A ring that crosses itself, as a solid's four corners in their stored order do, is
            // read back as it was written, not refused.
            var options = new ShapefileReaderOptions { Encoding = Encoding, GeometryBuilderMode = GeometryBuilderMode.IgnoreInvalidShapes };
            using (var reader = Shapefile.OpenRead(_shapePathFileName, options))
            {
                _shapeType = reader.ShapeType;
                _columns = new List<DbfColumn>();
                for (var i = 0; i < reader.Fields.Count; i++)
                {
                    var field = reader.Fields[i];
                    _columns.Add(new DbfColumn(field.Name, ToColumnType(field.FieldType), field.Length, field.NumericScale));
                }

                _features = new List<Feature>();
                while (reader.Read())
                {
                    var feature = new Feature(SinglePart(reader.Geometry).AsBinary());
                    for (var i = 0; i < reader.Fields.Count; i++)
                    {
                        feature.ColumnValues.Add(reader.Fields[i].Name, Convert.ToString(reader.Fields[i].Value, CultureInfo.InvariantCulture));
                    }
                    _features.Add(feature);
                }
            }
        }

        public void Close()
        {
            _columns = null;
            _features = null;
        }

        public IEnumerable<FeatureSourceColumn> GetColumns()
        {
            return _columns;
        }

        public IEnumerable<DbfColumn> GetDbfColumns()
        {
            return _columns;
        }

        /// <summary>
        /// The argument is ignored, so every feature comes back with all its column values, whereas
        /// in Map Suite ReturningColumnsType.NoColumns gives features without them.
        /// </summary>
        public IEnumerable<Feature> GetAllFeatures(ReturningColumnsType returningColumnsType)
        {
            return _features;
        }

        /// <summary>
        /// Creates an empty shapefile; an existing one of that name is replaced.
        /// </summary>
        public static void CreateShapeFile(ShapeFileType shapeType, string shapePathFileName, IEnumerable<DbfColumn> databaseColumns, Encoding encoding)
        {
            Write(ShpPath(shapePathFileName), ToShapeType(shapeType), databaseColumns.ToList(), encoding, new List<Feature>());
        }

        protected override void Commit(IList<Feature> addedFeatures)
        {
            if (_readWriteMode != ShapeFileReadWriteMode.ReadWrite)
            {
                throw new InvalidOperationException("The shapefile is open read-only.");
            }
            _features.AddRange(addedFeatures);
            Write(_shapePathFileName, _shapeType, _columns, Encoding, _features);
        }

        private static void Write(string shapePathFileName, ShapeType shapeType, List<DbfColumn> columns, Encoding encoding, List<Feature> features)
        {
            var fields = columns.Select(ToField).ToArray();
            var options = new ShapefileWriterOptions(shapeType, fields) { Encoding = encoding ?? Encoding.UTF8 };
            using (var writer = Shapefile.OpenWrite(shapePathFileName, options))
            {
                var wkbReader = new WKBReader();
                foreach (var feature in features)
                {
                    writer.Geometry = wkbReader.Read(feature.GetWellKnownBinary());
                    for (var i = 0; i < columns.Count; i++)
                    {
                        string text;
                        feature.ColumnValues.TryGetValue(columns[i].ColumnName, out text);
                        fields[i].Value = ToValue(columns[i].ColumnType, text);
                    }
                    writer.Write();
                }
            }
        }

        /// <summary>
        /// A record of one part reads back as a LineString or Polygon, one of several parts as a
        /// MultiLineString or MultiPolygon.
        /// </summary>
        private static Geometry SinglePart(Geometry geometry)
        {
            return (geometry is MultiLineString || geometry is MultiPolygon) && geometry.NumGeometries == 1
                ? geometry.GetGeometryN(0)
                : geometry;
        }

        private static string ShpPath(string shapePathFileName)
        {
            return shapePathFileName.EndsWith(".shp", StringComparison.OrdinalIgnoreCase) ? shapePathFileName : shapePathFileName + ".shp";
        }

        private static ShapeType ToShapeType(ShapeFileType shapeType)
        {
            switch (shapeType)
            {
                case ShapeFileType.Point:
                    return ShapeType.Point;
                case ShapeFileType.Line:
                    return ShapeType.PolyLine;
                case ShapeFileType.Polygon:
                    return ShapeType.Polygon;
                case ShapeFileType.MultiPoint:
                    return ShapeType.MultiPoint;
                default:
                    throw new NotSupportedException("Shape file type " + shapeType + " is not supported.");
            }
        }

        private static DbfColumnType ToColumnType(DbfType fieldType)
        {
            switch (fieldType)
            {
                case DbfType.Character:
                    return DbfColumnType.Character;
                case DbfType.Date:
                    return DbfColumnType.Date;
                case DbfType.Float:
                    return DbfColumnType.Float;
                case DbfType.Logical:
                    return DbfColumnType.Logical;
                case DbfType.Numeric:
                    return DbfColumnType.Number;
                default:
                    throw new NotSupportedException("dBase field type " + fieldType + " is not supported.");
            }
        }

        private static DbfField ToField(DbfColumn column)
        {
            switch (column.ColumnType)
            {
                case DbfColumnType.Character:
                    return new DbfCharacterField(column.ColumnName, column.Length);
                case DbfColumnType.Number:
                    return new NumericField(column.ColumnName, column.Length, column.DecimalLength);
                case DbfColumnType.Float:
                    return new DbfFloatField(column.ColumnName, column.Length, column.DecimalLength);
                case DbfColumnType.Logical:
                    return new DbfLogicalField(column.ColumnName);
                case DbfColumnType.Date:
                    return new DbfDateField(column.ColumnName);
                default:
                    throw new NotSupportedException("dBase column type " + column.ColumnType + " is not supported.");
            }
        }

        /// <summary>
        /// A number whose fixed-notation form is wider than the field is written in its shortest
        /// form ("-1E+20") when that fits.
        /// </summary>
        private class NumericField : DbfNumericDoubleField
        {
            public NumericField(string name, int length, int decimalCount)
                : base(name, length, decimalCount)
            {
            }

            protected override string NumberToString(double number)
            {
                try
                {
                    return base.NumberToString(number);
                }
                catch (ArgumentException)
                {
                    var shortest = number.ToString(CultureInfo.InvariantCulture);
                    if (shortest.Length > Length)
                    {
                        throw;
                    }
                    return shortest;
                }
            }
        }

        private static object ToValue(DbfColumnType columnType, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            switch (columnType)
            {
                case DbfColumnType.Number:
                case DbfColumnType.Float:
                    return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                case DbfColumnType.Logical:
                    return bool.Parse(text);
                case DbfColumnType.Date:
                    return DateTime.Parse(text, CultureInfo.InvariantCulture);
                default:
                    return text;
            }
        }
    }
}
