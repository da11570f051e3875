/*
 * Stores and loads feature collections as shapefiles, rooted either at one shapefile path or at a
 * directory whose entries are addressed by id. Get and GetAll load through
 * _BuildFeatureCollection, which opens a ThinkGeo ShapeFileFeatureSource with an encoding chosen
 * by _GetTextEncoding, turns DBF columns into typed attributes and copies each feature's geometry
 * and values into a GIS feature. Add maps attribute types back to DBF columns, creates a new UTF-8
 * shapefile, fills it in one transaction and then writes the .prj and .cpg companions. Update
 * builds on Remove and Add, keeping copies of the old companion files so that a failed Add can put
 * them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text;
using LANNOLOR.Services;
using LANNOLOR.Services.GIS;
using LANNOLOR.Projections;
using ThinkGeo.MapSuite.Core;
using GeoAPIGeometry = LANNOLOR.Services.Provider.GeoAPI.Geometry;

namespace LANNOLOR.Services.Provider.ThinkGeoExtension
{
    /// <summary>
    /// Ids are file names relative to the root directory; when the root is itself an existing file,
    /// every id resolves to that file.
    /// </summary>
    public class ShapefileRepository : BaseGisRepository<string>, IUpdatableRepository<FeatureCollection<string>, string>
    {
        #region Constants

        /// <summary>
        /// Column widths and decimal counts that DbfTypeByType hands to Add when it builds DBF
        /// columns; an attribute's own Length can widen them.
        /// </summary>
        private const int DOUBLE_LENGTH = 18;
        private const int DOUBLE_DECIMALS = 8;
        private const int INT_LENGTH = 11;
        private const int LONG_LENGTH = 18;
        private const int INT_DECIMALS = 0;
        /// <summary>
        /// Width used for text columns whose attribute declares no length.
        /// </summary>
        private const int STRING_LENGTH = 254;
        private const int STRING_DECIMALS = 0;
        private const int BOOL_LENGTH = 1;
        private const int BOOL_DECIMALS = 0;
        private const int DATE_LENGTH = 8;
        private const int DATE_DECIMALS = 0;

        #endregion Constants

        #region Private Fields

        /// <summary>
        /// Either a shapefile path or a directory; every lookup first tests it as a file with
        /// File.Exists and only then combines it with the id.
        /// </summary>
        private readonly string _path;

        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// Only null is rejected; the path need not exist yet, since Add can create the file later.
        /// </summary>
        public ShapefileRepository(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            _path = path;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// True for any id when the root is an existing file; otherwise true only when root/id
        /// names an existing file, so the id has to match the file name with its extension, e.g.
        /// "roads.shp".
        /// </summary>
        public override bool Contains(string id)
        {
            return File.Exists(_path) ||
                File.Exists(Path.Combine(_path, id));
        }

        public override Maybe<FeatureCollection<string>> Get(string id)
        {
            // The root file wins, then root/id; null means nothing was found, which yields an
            // empty Maybe rather than an exception.
            string shapeFile = File.Exists(_path) ? _path : File.Exists(Path.Combine(_path, id)) ? Path.Combine(_path, id) : null;
            return shapeFile != null ? _BuildFeatureCollection(shapeFile).ToMaybe() : Maybe.Empty<FeatureCollection<string>>();
        }

        public override Maybe<FeatureCollection<string>> Get(string id, bool associations)
        {
            string shapeFile = File.Exists(_path) ? _path : File.Exists(Path.Combine(_path, id)) ? Path.Combine(_path, id) : null;
            // The associations flag plays no part; a null filter builds the collection unfiltered,
            // the same as the one-argument overload.
            return shapeFile != null ? _BuildFeatureCollection(shapeFile, null).ToMaybe() : Maybe.Empty<FeatureCollection<string>>();
        }

        public override Maybe<FeatureCollection<string>> Get(string id, IEnumerable<QueryCondition> filter, bool associations)
        {
            string shapeFile = File.Exists(_path) ? _path : File.Exists(Path.Combine(_path, id)) ? Path.Combine(_path, id) : null;
            // The filter is passed through to _BuildFeatureCollection, which keeps a feature when
            // any one condition matches.
            return shapeFile != null ? _BuildFeatureCollection(shapeFile, filter).ToMaybe() : Maybe.Empty<FeatureCollection<string>>();
        }

        public override IEnumerable<FeatureCollection<string>> GetAll()
        {
            var shapeFiles = new List<string>();
            // A root that is a file yields one collection; otherwise every .shp under the
            // directory and its subdirectories is read, and Directory.GetFiles throws if the
            // directory does not exist.
            if (File.Exists(_path))
                shapeFiles.Add(_path);
            else
                shapeFiles.AddRange(Directory.GetFiles(_path, "*.shp", SearchOption.AllDirectories));
            // ToList reads every file here, inside this call, so a single failing file makes the
            // whole call throw.
            return shapeFiles.Select(shapeFile => _BuildFeatureCollection(shapeFile))
                .ToList();
        }

        /// <summary>
        /// Checks whether the specified shapefile has the specified attribute.
        /// </summary>
        /// <param name="id">Id of the feature collection.</param>
        /// <param name="name">Name of the attribute.</param>
        /// <returns>Found or not.</returns>
        public override bool ContainsAttribute(string id, string name)
        {
            // shapeFile can be null here; no separate not-found branch exists, so any failure from
            // opening it surfaces through the catch below.
            string shapeFile = File.Exists(_path) ? _path : File.Exists(Path.Combine(_path, id)) ? Path.Combine(_path, id) : null;
            try
            {
                var shapeFeatureSrc = new ShapeFileFeatureSource(shapeFile, ShapeFileReadWriteMode.ReadOnly);
                // The encoding is set before Open, as in _BuildFeatureCollection, so column names
                // are decoded with the .cpg or DBF code page.
                shapeFeatureSrc.Encoding = _GetTextEncoding(shapeFile);
                shapeFeatureSrc.Open();
                var columns = shapeFeatureSrc.GetColumns();
                shapeFeatureSrc.GetAllFeatures(ReturningColumnsType.AllColumns);
                shapeFeatureSrc.Close();
                var attributeColumns = columns.ToList();
                // Names are compared with ==, so the match is exact and case-sensitive: "Name"
                // does not find a column "NAME".
                return attributeColumns.Exists(x => x.ColumnName == name);
            }
            catch (Exception ex)
            {
                // Every failure, including a missing file, is rethrown as a plain Exception
                // carrying the file name and only the original message; the original exception
                // object is not attached.
                throw new Exception(string.Format("The file {0} is corrupted, please repair geometry. ({1})", shapeFile, ex.Message));
            }
        }

        /// <summary>
        /// Reads a whole shapefile into memory: header columns become Attributes, every feature is
        /// copied, an optional equality filter is applied and the .prj text, if present, is stored
        /// in Metadata["Projection"].
        /// </summary>
        private FeatureCollection<string> _BuildFeatureCollection(string fileName, IEnumerable<QueryCondition> filter = null)
        {
            try
            {
                var shapeFileSource = new ShapeFileFeatureSource(fileName, ShapeFileReadWriteMode.ReadOnly);
                // A spatial index with the same base name and an .idx extension is required when
                // present; with no such file the source runs without one.
                var idxFile = Path.ChangeExtension(fileName, ".idx");
                if (File.Exists(idxFile))
                {
                    shapeFileSource.IndexPathFileName = idxFile;
                    shapeFileSource.RequireIndex = true;
                }
                else
                {
                    shapeFileSource.IndexPathFileName = "";
                    shapeFileSource.RequireIndex = false;
                }
                shapeFileSource.Encoding = _GetTextEncoding(fileName);
                shapeFileSource.Open();
                var shpHeader = shapeFileSource.GetDbfColumns();
                var features = shapeFileSource.GetAllFeatures(ReturningColumnsType.AllColumns);
                // The source is closed before the collection is built, so everything after this
                // works on the columns and features already loaded.
                shapeFileSource.Close();
                // The full file path becomes the collection id and the bare file name its name,
                // e.g. "data/roads.shp" gives id "data/roads.shp" and name "roads".
                var featureCollection = new FeatureCollection<string>(fileName, Path.GetFileNameWithoutExtension(fileName), null);
                foreach (var field in shpHeader)
                {
                    // Each DBF column keeps its declared length, and its type comes from
                    // TypeByDbfColumnType, which throws for column kinds it does not map.
                    featureCollection.Attributes.Add(new GIS.Attribute(field.ColumnName, TypeByDbfColumnType(field.ColumnType), field.Length));
                }

                foreach (var f in features)
                {
                    // Geometry crosses between the libraries as well-known binary: ThinkGeo writes
                    // WKB and GeoAPIGeometry.FromWkb parses it.
                    var feature = new GIS.Feature(GeoAPIGeometry.FromWkb(f.GetWellKnownBinary()));
                    for (var i = 0; i < featureCollection.Attributes.Count; i++)
                    {
                        // protect from having more attribute values than attribute definitions
                        var attrName = featureCollection.Attributes[i].Name;
                        // Values are looked up by the header's attribute names, so each feature
                        // gets one value per column in header order.
                        feature.AttributeValues.Add(attrName, f.ColumnValues[attrName]);
                    }
                    var hasMatch = true;
                    // An empty filter counts as no filter. Conditions are joined by OR: with TYPE
                    // = "A" and TYPE = "B", a feature whose TYPE is "B" is kept at the second
                    // condition and one whose TYPE is "C" is dropped.
                    if (filter != null && filter.Any())
                    {
                        hasMatch = false;
                        // check if the filter matchs the feature
                        foreach (var q in filter)
                        {
                            // A non-Equal operator throws, and the catch below rewraps that as the
                            // corrupted-file message.
                            if (q.QueryOperator != QueryOperator.Equal)
                                throw new Exception("Only QueryOperator equal allowed");
                            // Both sides are compared as strings, so the number 5 and the text "5"
                            // match, and text comparison is exact and case-sensitive.
                            if (feature.AttributeValues[q.Item].ToString() == q.Value.ToString())
                            {
                                hasMatch = true;
                                break;
                            }
                        }
                    }
                    if (hasMatch)
                        featureCollection.Features.Add(feature);
                }
                // ChangeExtension adds the dot itself, so "prj" gives the same path as ".prj".
                var prjFile = Path.ChangeExtension(fileName, "prj");
                if (File.Exists(prjFile))
                    featureCollection.Metadata["Projection"] = File.ReadAllText(prjFile);
                return featureCollection;
            }
            catch (Exception ex)
            {
                // Filter errors, unmapped column types and a rejected DBF version byte all arrive
                // with this same message.
                throw new Exception(string.Format("The file {0} is corrupted, please repair geometry. ({1})", fileName, ex.Message));
            }
        }

        /// <summary>
        /// Writes the projection text verbatim to the base name plus ".prj", replacing any existing
        /// file; empty text, or a projection that MapProjection.IsLocal reports as local, produces
        /// no file.
        /// </summary>
        private void _CreatePrjFile(string shapeFilePathWithoutExt, string projectionString)
        {
            if ((string.IsNullOrEmpty(projectionString)) || (MapProjection.IsLocal(projectionString))) return;
            var fileName = shapeFilePathWithoutExt + ".prj";

            // The writer is closed in finally so the file handle is released even when writing
            // throws.
            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter(fileName);
                writer.Write(projectionString);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        /// <summary>
        /// Returns byte 29 of the 32-byte DBF header, the dBASE language driver id; a missing file
        /// gives 0. Only version byte 0x03 is accepted, and any other throws NotSupportedException,
        /// which _GetTextEncoding does not catch.
        /// </summary>
        private Byte _ReadLdid(string dbfFilePath)
        {
            Byte ldid = 0;
            if (File.Exists(dbfFilePath))
            {
                using (FileStream fileStream = new FileStream(dbfFilePath, FileMode.Open, FileAccess.Read))
                {
                    byte[] dbfHeader = new byte[32];
                    fileStream.Seek(0, SeekOrigin.Begin);
                    fileStream.Read(dbfHeader, 0, 32);
                    if (dbfHeader[0] != 0x3)
                        throw new NotSupportedException("Unsupported DBF Type");
                    ldid = dbfHeader[29];
                    fileStream.Close();
                }
            }
            return ldid;
        }

        /// <summary>
        /// Number always reads as double, even for integer columns, so an int attribute written by
        /// Add comes back as a double attribute.
        /// </summary>
        private Type TypeByDbfColumnType(DbfColumnType columnType)
        {
            switch (columnType)
            {
                case DbfColumnType.Character:
                    return typeof (string);
                case DbfColumnType.Date:
                case DbfColumnType.DateTime:
                    return typeof (DateTime);
                case DbfColumnType.Float:
                    return typeof (float);
                case DbfColumnType.Logical:
                    return typeof (bool);
                case DbfColumnType.Memo:
                    return typeof (DBNull);
                case DbfColumnType.Number:
                    return typeof (double);
                default:
                    throw new Exception("Not matched dbf column type.");
            }
        }

        /// <summary>
        /// Reverse mapping used by Add, returning the DBF kind with its default width and decimals.
        /// It is not symmetric with TypeByDbfColumnType: double and every integer type write as
        /// Number, which reads back as double, while only float writes as Float.
        /// </summary>
        private DbfColumnType DbfTypeByType(Type type, out int length, out int decimalLength)
        {
            // Defaults apply to string and memo columns, which get length 0 here.
            decimalLength = INT_DECIMALS;
            length = 0;
            if (type == typeof (DateTime))
            {
                length = DATE_LENGTH;
                return DbfColumnType.Date;
            }
            if (type == typeof (String))
            {
                return (DbfColumnType.Character);
            }
            if (type == typeof (float))
            {
                length = DOUBLE_LENGTH;
                decimalLength = DOUBLE_DECIMALS;
                return (DbfColumnType.Float);
            }
            if (type == typeof (bool))
            {
                length = BOOL_LENGTH;
                return (DbfColumnType.Logical);
            }
            if (type == typeof (DBNull))
            {
                return (DbfColumnType.Memo);
            }
            // Long integers get 18 digits. The other widths get 11 characters, room for
            // Int32.MinValue, the null sentinel.
            if ((type == typeof (int)) || (type == typeof (long)) || (type == typeof (short)) || (type == typeof (byte))
                || (type == typeof (uint)) || (type == typeof (ulong)) || (type == typeof (ushort)))
            {
                // Integers keep the default of 0 decimals set at the top, e.g. long gives
                // Number(18, 0) and short gives Number(11, 0).
                length = (type == typeof (long)) || (type == typeof (ulong)) ? LONG_LENGTH : INT_LENGTH;
                return (DbfColumnType.Number);
            }
            if (type == typeof (double))
            {
                length = DOUBLE_LENGTH;
                decimalLength = DOUBLE_DECIMALS;
                return (DbfColumnType.Number);
            }

            // Types such as decimal or Guid reach this throw, which stops Add while it builds the
            // header, before any file is created.
            throw new Exception("Not supported type.");
        }

        /// <summary>
        /// A .cpg holding a numeric code page or the text "utf-8" in any case wins; otherwise the
        /// DBF header's language driver byte decides; with neither file, Encoding.Default stays.
        /// </summary>
        private Encoding _GetTextEncoding(string shapeFilePath)
        {
            Encoding encoding = Encoding.Default;
            var encodingFromCodePageFile = false;
            if (!string.IsNullOrEmpty(shapeFilePath))
            {
                try
                {
                    var codepageFileName = Path.ChangeExtension(shapeFilePath, ".cpg");
                    if (File.Exists(codepageFileName))
                    {
                        using (var sr = new StreamReader(codepageFileName))
                        {
                            var str = sr.ReadLine();
                            Int32 codepage;
                            // Only the first line counts. A .cpg reading "1252" gives code page
                            // 1252; one reading "UTF-8" fails the number parse and then matches
                            // UTF8.BodyName case-insensitively.
                            if (Int32.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out codepage))
                            {
                                encoding = Encoding.GetEncoding(codepage);
                                encodingFromCodePageFile = true;
                            }
                            else if (String.Compare(str, Encoding.UTF8.BodyName, true, CultureInfo.InvariantCulture) == 0)
                            {
                                encoding = Encoding.UTF8;
                                encodingFromCodePageFile = true;
                            }
                        }
                    }
                }
                catch
                {
                    // Any error while reading the .cpg or resolving its code page, such as an
                    // unknown code page number, falls back to the DBF path below instead of
                    // failing.
                    encodingFromCodePageFile = false;
                }
            }

            // A .cpg holding other text, such as a charset name, also leaves the flag false, so
            // the DBF byte is used.
            if (!encodingFromCodePageFile)
            {
                var dbaseFileName = Path.ChangeExtension(shapeFilePath, ".dbf");
                if (File.Exists(dbaseFileName))
                {
                    // _ReadLdid throws for DBF files whose version byte is not 0x03, and that
                    // exception leaves this method unhandled.
                    var localeIdentification = _ReadLdid(dbaseFileName);
                    switch (localeIdentification)
                    {
                        case 0x57: //87
                            encoding = Encoding.Default;
                            break;
                        default:
                            encoding = DbaseLocaleRegistry.GetEncoding(localeIdentification);
                            break;
                    }
                }
            }
            return encoding;
        }

        /// <summary>
        /// Writes "UTF-8" into the base name plus ".cpg"; _GetTextEncoding later reads it back as
        /// Encoding.UTF8, which matches the encoding Add creates the file with.
        /// </summary>
        private void _CreateShapeCodePageFile(string shapeFilePathWithoutExt)
        {
            var fileName = shapeFilePathWithoutExt + ".cpg";

            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter(fileName);
                writer.Write("UTF-8");
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }
        
        /// <summary>
        /// Add calls this with the first feature only, so that feature's geometry type decides the
        /// shape type of the whole file. Type names other than Point, LineString, Polygon and
        /// MultiPoint, such as MultiPolygon, throw.
        /// </summary>
        private ShapeFileType _ParseFeatureType(GIS.Feature feature)
        {
            ShapeFileType sfType = ShapeFileType.Null;
            switch (feature.Geometry.Type)
            {
                case "Point":
                    sfType = ShapeFileType.Point;
                    break;
                case "LineString":
                    sfType = ShapeFileType.Line;
                    break;
                case "Polygon":
                    sfType = ShapeFileType.Polygon;
                    break;
                case "MultiPoint":
                    sfType = ShapeFileType.MultiPoint;
                    break;
                default:
                    throw new Exception("Not supported shapefile type by thinkgeo.");
            }
            return sfType;
        }

        /// <summary>
        /// Substitutes a fixed value for a null or DBNull value so Add can still write the column;
        /// non-null values pass through unchanged. For example, null in a double column becomes
        /// -1e20, in an Int64 column Int32.MinValue, and in a string column an empty string. Types
        /// without a branch, including DBNull memo columns and byte, throw ArgumentException.
        /// </summary>
        private object _IgnoreNullAttribute(LANNOLOR.Services.GIS.Attribute attr, object attributeValue)
        {
            object value = attributeValue;
            if (attributeValue == null || attributeValue == DBNull.Value)
            {
                Type type = attr.DataType;
                if (type == typeof(double) || type == typeof(float))
                {
                    value = -1e20;
                }
                else if (type == typeof(Int16) || type == typeof(Int32) || type == typeof(Int64))
                {
                    value = Int32.MinValue;
                }
                else if (type == typeof(UInt16) || type == typeof(UInt32) || type == typeof(UInt64))
                {
                    value = 0;
                }
                else if (type == typeof(string))
                {
                    value = String.Empty;
                }
                else if (type == typeof(bool))
                {
                    value = false;
                }
                else if (type == typeof(DateTime))
                {
                    value = DateTime.MinValue;
                }
                else
                {
                    throw new ArgumentException("Type " + type.Name + " not supported");
                }
            }
            return value;
        }

        /// <summary>
        /// Returns the key exactly as given.
        /// </summary>
        private string _AdjustKey(string key)
        {
            return key;
        }

        #endregion Methods

        #region IUpdatableRepository<FeatureCollection<string>, string> Members

        /// <summary>
        /// Creates a new shapefile for the entity and writes all of its features, then adds a .prj
        /// when Metadata holds a projection and always adds a .cpg.
        /// </summary>
        public void Add(FeatureCollection<string> entity)
        {
            // An empty collection is refused because the shape type is taken from the first
            // feature.
            if (entity.Features.Count == 0)
                throw new ArgumentException("No geometry data.");

            var projection = entity.Metadata.ContainsKey("Projection") ? (string) entity.Metadata["Projection"] : null;
            var shpFileName = _path;
            // When the root is an existing directory the file is root/entity.Id, with the id used
            // as the file name including its extension; otherwise the root path itself is written,
            // whatever the id.
            if (Directory.Exists(_path))
            {
                bool isDirectory = (File.GetAttributes(_path) & FileAttributes.Directory) == FileAttributes.Directory;
                shpFileName = isDirectory ? Path.Combine(_path, entity.Id) : _path;
            }
            // filePath is shpFileName re-joined from its parts; the base name without extension is
            // what the companion writers append ".prj" and ".cpg" to.
            var filePath = Path.Combine(Path.GetDirectoryName(shpFileName), Path.GetFileName(shpFileName));
            var filePathWithoutExtension = Path.Combine(Path.GetDirectoryName(shpFileName), Path.GetFileNameWithoutExtension(shpFileName));
            int length, decimalLength;

            // Header
            var shpHeader = new List<DbfColumn>();
            foreach (var field in entity.Attributes)
            {
                var dbfType = DbfTypeByType(field.DataType, out length, out decimalLength);
                // The field's declared length wins when larger. Strings get 0 from DbfTypeByType,
                // so their width comes from the attribute's Length, or is the widest text field
                // when that is 0.
                length = Math.Max(length, field.Length);
                // Beyond the string case: a string with Length 40 gives Character(40), an int with
                // Length 5 stays Number(11, 0) because 11 is larger, and a double with Length 20
                // becomes Number(20, 8).
                if (length == 0 && dbfType == DbfColumnType.Character)
                    length = STRING_LENGTH;
                shpHeader.Add(new DbfColumn(field.Name, dbfType, length, decimalLength));
            }
            // Create shapefile.
            ShapeFileFeatureSource.CreateShapeFile(_ParseFeatureType(entity.Features[0]), filePath, shpHeader, Encoding.UTF8);

            // Reopens the just-created file for writing with the same UTF-8 encoding and adds
            // every feature inside one transaction that ends with CommitTransaction.
            var shapeFeatureSrc = new ShapeFileFeatureSource(filePath, ShapeFileReadWriteMode.ReadWrite);
            try
            {
                shapeFeatureSrc.Encoding = Encoding.UTF8;
                shapeFeatureSrc.Open();
                shapeFeatureSrc.BeginTransaction();

                entity.Features.ForEach(gisServicefeature =>
                    {
                        var geometry = GeoAPIGeometry.ToGeoAPIGeometry(gisServicefeature.Geometry);
                        // Geometry crosses back as WKB: the GIS geometry becomes a GeoAPI
                        // geometry, and its binary form builds the ThinkGeo feature.
                        var feature = new ThinkGeo.MapSuite.Core.Feature(geometry.AsBinary());
                        foreach (var attr in gisServicefeature.AttributeValues)
                        {
                            string strValue = null;
                            // Every value is stored as text. A null whose key matches an attribute
                            // gets the value from _IgnoreNullAttribute, e.g. "" for a string
                            // column; a null whose key has no attribute definition is added as a
                            // null string.
                            if (attr.Value == null || attr.Value == DBNull.Value)
                            {
                                var dbfAttribute = entity.Attributes.Find(x => x.Name == attr.Key);
                                if (dbfAttribute != null)
                                {
                                    strValue = _IgnoreNullAttribute(dbfAttribute, attr.Value).ToString();
                                }
                            }
                            else
                            {
                                // Non-null values use their own ToString, so numbers and dates are
                                // formatted by the current culture.
                                strValue = attr.Value.ToString();
                            }
                            feature.ColumnValues.Add(attr.Key, strValue);
                        }
                        shapeFeatureSrc.AddFeature(feature);
                    });
                shapeFeatureSrc.CommitTransaction();
                shapeFeatureSrc.Close();
                // The .prj and .cpg are written only after the transaction is committed and the
                // source closed.
                if (!string.IsNullOrEmpty(projection))
                {
                    _CreatePrjFile(filePathWithoutExtension, projection);
                }
                _CreateShapeCodePageFile(filePathWithoutExtension);
            }
            catch (Exception)
            {
                // Any failure from opening onward rolls the transaction back and rethrows the
                // original exception; the files made by CreateShapeFile stay in place.
                shapeFeatureSrc.RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// The old files are copied aside before Remove, put back if Add throws and deleted once
        /// it succeeds.
        /// </summary>
        public void Update(FeatureCollection<string> entity)
        {
            // When nothing exists yet, shapeFile is null, File.Exists filters out every name and
            // oldFiles is empty, so Update acts as a plain Add.
            string shapeFile = File.Exists(_path) ? _path : File.Exists(Path.Combine(_path, entity.Id)) ? Path.Combine(_path, entity.Id) : null;
            var oldFiles = new[] { ".shp", ".shx", ".dbf", ".prj", ".cpg" }.Select(ext => shapeFile == null ? null : Path.ChangeExtension(shapeFile, ext)).Where(File.Exists).ToList();
            // Copies overwrite any ".old" files left from earlier runs, e.g. "roads.dbf" is copied
            // to "roads.dbf.old".
            oldFiles.ForEach(file => File.Copy(file, file + ".old", true));
            // Remove clears the current companion files so that Add writes a fresh set at the same
            // path.
            Remove(entity.Id);
            try
            {
                Add(entity);
            }
            catch (Exception)
            {
                // The File.Move overload with an overwrite flag replaces whatever partial file Add
                // left behind with the saved copy before the exception is rethrown.
                oldFiles.ForEach(file => File.Move(file + ".old", file, true));
                throw;
            }
            oldFiles.ForEach(file => File.Delete(file + ".old"));
        }

        #endregion IUpdatableRepository<FeatureCollection<string>, string> Members

        /// <summary>
        /// Deletes the .shp, .shx, .dbf, .prj and .cpg that share the resolved base name; an id
        /// that resolves to nothing is ignored. Other files beside them, such as an .idx index used
        /// when reading, are left in place, and when the root is a file, that file's set is removed
        /// whatever id is passed.
        /// </summary>
        public void Remove(string id)
        {
            string shapeFile = File.Exists(_path) ? _path : File.Exists(Path.Combine(_path, id)) ? Path.Combine(_path, id) : null;
            if (!String.IsNullOrEmpty(shapeFile))
            {
            var filePath = Path.Combine(Path.GetDirectoryName(shapeFile), Path.GetFileNameWithoutExtension(shapeFile));
            if (File.Exists(filePath + ".shp"))
                File.Delete(filePath + ".shp");
            if (File.Exists(filePath + ".shx"))
                File.Delete(filePath + ".shx");
            if (File.Exists(filePath + ".dbf"))
                File.Delete(filePath + ".dbf");
            if (File.Exists(filePath + ".prj"))
                File.Delete(filePath + ".prj");
            if (File.Exists(filePath + ".cpg"))
                File.Delete(filePath + ".cpg");
            }
        }
    }
}
