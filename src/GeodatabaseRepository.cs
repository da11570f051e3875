/*
 * Reads and writes a file geodatabase through ThinkGeo's FileGeoDatabaseFeatureSource, converting
 * between its tables and the GIS model's feature collections. Reading opens each table in the
 * geodatabase and copies its columns, except OBJECTID and SHAPE, as attributes. Each feature's
 * geometry is decoded from well-known binary. Writing creates a new geodatabase at the entity's
 * Id, then one table per non-empty collection, named from TableNames by index, and inserts that
 * table's features in one transaction. Update moves an existing geodatabase aside, calls Add, and
 * then either restores or deletes the moved copy; Remove deletes the directory.
 */
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.Provider.GeoAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ThinkGeo.MapSuite.Core;
using Attribute = LANNOLOR.Services.GIS.Attribute;
using Feature = LANNOLOR.Services.GIS.Feature;
using Geometry = LANNOLOR.Services.Provider.GeoAPI.Geometry;

namespace LANNOLOR.Services.Provider.ThinkGeoExtension
{
    /// <summary>
    /// Provides a repository of file geodatabase entities.
    /// </summary>
    public class GeoDatabaseRepository : BaseDiscreteRepository<GeodatabaseEntity, string>, IUpdatableRepository<GeodatabaseEntity, string>
    {
        /// <summary>
        /// Geodatabase directory that Get and GetAll read from; Add, Remove and Update instead work
        /// on the path given by the entity or id.
        /// </summary>
        private readonly string _gdbFilePath;
           
        public GeoDatabaseRepository(string gdbFilePath)
        {
            _gdbFilePath = gdbFilePath;
            // The field is assigned before the checks, but a failing check throws, so no instance
            // keeps a null or rejected path.
            if (_gdbFilePath == null)
            {
                throw new ArgumentNullException("Geodatabase path");
            }

            if (!_IsGeoFilePathValid(_gdbFilePath))
            {
                throw new ArgumentException("Geodatabase path is not valid");
            }
        }

        /// <summary>
        /// Returns false whenever Path.GetFullPath throws. Only the path's form is checked, so a
        /// path that does not exist still passes.
        /// </summary>
        private bool _IsGeoFilePathValid(string filePath)
        {
            try
            {
                //validate the file path
                Path.GetFullPath(filePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a geodatabase column type name, compared case-insensitively, to the .NET type used
        /// for the attribute. OID and INTEGER both give int, and any name not listed falls back to
        /// string, so reading never fails on an unknown column type.
        /// </summary>
        private Type _Gdb2SystemType(string gdbType)
        {
            gdbType = gdbType.ToUpper();
            switch (gdbType)
            {
                case "OID":
                    return typeof(int);

                case "SMALLINTEGER":
                    return typeof(short);

                case "INTEGER":
                    return typeof(int);

                case "BIGINTEGER":
                    return typeof(long);

                case "FLOAT":
                    return typeof(float);

                case "DOUBLE":
                    return typeof(double);

                case "STRING":
                    return typeof(string);

                case "DATE":
                    return typeof(DateTime);

                case "GEOMETRY":
                    return typeof(byte[]);

                default:
                    return typeof(string);
            }
        }

        /// <summary>
        /// Maps an attribute's .NET type back to a geodatabase column for CreateTable. Every
        /// integer width, including long and unsigned ones, becomes a 4-byte INTEGER, and bool
        /// becomes SMALLINTEGER, so a short read from a SMALLINTEGER column is written back as
        /// INTEGER. Any other type, such as the byte[] that _Gdb2SystemType gives for GEOMETRY,
        /// throws.
        /// </summary>
        private FeatureSourceColumn _Attr2FeatureColumn(Attribute attribute)
        {
            if (attribute.DataType == typeof(string))
                return new FeatureSourceColumn(attribute.Name, "STRING", attribute.Length);
            if (attribute.DataType == typeof(bool))
                return new FeatureSourceColumn(attribute.Name, "SMALLINTEGER", 2);
            if (attribute.DataType == typeof(long)
                || attribute.DataType == typeof(ulong)
                || attribute.DataType == typeof(int)
                || attribute.DataType == typeof(uint)
                || attribute.DataType == typeof(short)
                || attribute.DataType == typeof(ushort))
                return new FeatureSourceColumn(attribute.Name, "INTEGER", 4);
            if (attribute.DataType == typeof(float))
                return new FeatureSourceColumn(attribute.Name, "FLOAT", 4);
            if (attribute.DataType == typeof(double))
                return new FeatureSourceColumn(attribute.Name, "DOUBLE", 8);
            if (attribute.DataType == typeof(DateTime))
                return new FeatureSourceColumn(attribute.Name, "DATE", 8);
            throw new Exception("Not supported gis attribute type.");
        }

        /// <summary>
        /// Chooses the table's geometry type from a feature's geometry type name, compared
        /// case-sensitively. Add calls it only with a collection's first feature, so the table
        /// takes that feature's type.
        /// </summary>
        private WellKnownType _FeatureWellKnownType(Feature feature)
        {
            string geometryType = feature.Geometry.Type;
            WellKnownType knownType;
            switch (geometryType)
            {
                case "Point":
                    knownType = WellKnownType.Point;
                    break;
                case "LineString":
                    knownType = WellKnownType.Line;
                    break;
                case "Polygon":
                    knownType = WellKnownType.Polygon;
                    break;
                case "MultiPoint":
                    knownType = WellKnownType.Multipoint;
                    break;
                case "MultiLineString":
                    knownType = WellKnownType.Multiline;
                    break;
                case "MultiPolygon":
                    knownType = WellKnownType.Multipolygon;
                    break;
                default:
                    throw new NotSupportedException("Feature geometry type is not supported.");
            }
            return knownType;
        }

        /// <summary>
        /// Gives the value written in place of a null or DBNull attribute, chosen by the column's
        /// .NET type. Add stores it as a string, so an int column gets the text of Int32.MinValue
        /// and a float or double column gets the text of the double -1e+20.
        /// </summary>
        private object _GetDefaultAttributeValue(Type attrType)
        {
            if (attrType == typeof(string))
                return String.Empty;
            if (attrType == typeof(bool))
                return false;
            if (attrType == typeof(long)
                || attrType == typeof(ulong)
                || attrType == typeof(int)
                || attrType == typeof(uint)
                || attrType == typeof(short)
                || attrType == typeof(ushort))
                return Int32.MinValue;
            if (attrType == typeof(float)
                || attrType == typeof(double))
                return -1e+20;
            if (attrType == typeof(DateTime))
                return DateTime.MinValue;
            throw new Exception("Not supported gis attribute type.");
        }

        /// <summary>
        /// Loads one table into a collection named after it. OBJECTID and SHAPE, matched
        /// case-insensitively, are left out of both the attribute list and each feature's values,
        /// because the geometry is carried by the Feature itself.
        /// </summary>
        private FeatureCollection<string> _BuildFeatureCollection(string tableName, IEnumerable<QueryCondition> filter = null)
        {
            FeatureCollection<string> featureCollection = new FeatureCollection<string>(tableName, tableName, null);
            var tableSrc = new FileGeoDatabaseFeatureSource(_gdbFilePath, tableName);
            tableSrc.Open();

            foreach (var col in tableSrc.GetColumns())
            {
                if (col.ColumnName.ToUpper() != "OBJECTID"
                    && col.ColumnName.ToUpper() != "SHAPE")
                    featureCollection.Attributes.Add(new Attribute(col.ColumnName, _Gdb2SystemType(col.TypeName), col.MaxLength));
            }

            foreach (var aFeature in tableSrc.GetAllFeatures(ReturningColumnsType.AllColumns))
            {
                var twkb = aFeature.GetWellKnownBinary();
                var geometry = Geometry.FromWkb(twkb);
                var tFeature = new Feature(geometry);
                foreach (var kv in aFeature.ColumnValues)
                {
                    if (kv.Key.ToUpper() != "OBJECTID"
                        && kv.Key.ToUpper() != "SHAPE")
                        tFeature.AttributeValues.Add(kv.Key, kv.Value);                    
                }

                // The conditions are ORed: a feature is kept when any one of them matches, with
                // both sides compared by ToString. For conditions Name = "A" and Code = 5, a
                // feature with Name "B" and Code 5 fails the first, matches the second and is
                // kept. A null or empty filter keeps every feature.
                var matchesFilter = true;
                if (filter != null && filter.Any())
                {
                    matchesFilter = false;
                    foreach (var f in filter)
                    {
                        // A non-Equal condition throws only when it is reached, so one listed
                        // after a condition that already matched goes unchecked for that feature.
                        if (f.QueryOperator != QueryOperator.Equal)
                            throw new Exception("Only QueryOperator equal allowed");
                        if (tFeature.AttributeValues[f.Item].ToString() == f.Value.ToString())
                        {
                            matchesFilter = true;
                            break;
                        }
                    }
                }

                if (matchesFilter) featureCollection.Features.Add(tFeature);
            }

            tableSrc.Close();
            return featureCollection;
        }


        /// <summary>
        /// The id is not used: every table of the repository's own geodatabase is loaded.
        /// TableNames gets each name at the same index as its collection, the pairing Add relies
        /// on.
        /// </summary>
        public override Maybe<GeodatabaseEntity> Get(string id)
        {
            var entity = new GeodatabaseEntity(_gdbFilePath);
            var tableNames = FileGeoDatabaseFeatureSource.GetTableNames(_gdbFilePath);
            foreach (var tableName in tableNames)
            {
                entity.FeatureCollections.Add(_BuildFeatureCollection(tableName));
                entity.TableNames.Add(tableName);
            }
            return entity.ToMaybe(); 
        }

        /// <summary>
        /// Builds the same single entity as Get, so the sequence always holds exactly one element.
        /// </summary>
        public override IEnumerable<GeodatabaseEntity> GetAll()
        {
            var entity = new GeodatabaseEntity(_gdbFilePath);
            var tableNames = FileGeoDatabaseFeatureSource.GetTableNames(_gdbFilePath);
            foreach (var tableName in tableNames)
            {
                entity.FeatureCollections.Add(_BuildFeatureCollection(tableName));
                entity.TableNames.Add(tableName);
            }
            return new List<GeodatabaseEntity> { entity };
        }


        /// <summary>
        /// Writes the entity as a new geodatabase at its Id. An Id that fails the path check makes
        /// the call return without writing anything or throwing.
        /// </summary>
        public void Add(GeodatabaseEntity entity)
        {
            if (!_IsGeoFilePathValid(entity.Id))
            {
                return;
            }
            var featCollects = entity.FeatureCollections;
            var tableNames = entity.TableNames;

            FileGeoDatabaseFeatureSource.CreateFileGeoDatabase(entity.Id);

            // Collections and table names are paired by index, so TableNames needs an entry at the
            // index of every non-empty collection.
            for (int i = 0; i < featCollects.Count; i++)
            {
                // An empty collection gets no table, because its geometry type is taken from its
                // first feature.
                if (featCollects[i].Features.Count== 0)
                {
                    continue;
                }
                var featureColumns = new List<FeatureSourceColumn>();
                var tFeatCollect = featCollects[i];
                tFeatCollect.Attributes.ForEach(x => featureColumns.Add(_Attr2FeatureColumn(x)));
                WellKnownType knownType = featCollects[i].Features.Count > 0 ? _FeatureWellKnownType(featCollects[i].Features[0]) : WellKnownType.Invalid;

                FileGeoDatabaseFeatureSource tableSrc= null;
                try
                {
                    FileGeoDatabaseFeatureSource.CreateTable(entity.Id, tableNames[i], knownType, featureColumns);
                    tableSrc = new FileGeoDatabaseFeatureSource(entity.Id, tableNames[i]);
                    tableSrc.Open();

                    List<ThinkGeo.MapSuite.Core.Feature> netTopologyFeatures = new List<ThinkGeo.MapSuite.Core.Feature>();

                    // Built so a null value can find its column's type; when two attributes share
                    // a name, the first one's type is kept.
                    Dictionary<string, Type> featureColumnNameTypeMapping = new Dictionary<string, Type>();

                    foreach (Attribute featureColumn in tFeatCollect.Attributes)
                    {
                        if (!featureColumnNameTypeMapping.ContainsKey(featureColumn.Name))
                        {
                            featureColumnNameTypeMapping.Add(featureColumn.Name, featureColumn.DataType);
                        }
                    }

                    tFeatCollect.Features.ForEach(feature =>
                    {
                        // Each geometry is converted to a GeoAPI geometry and then to well-known
                        // binary, the form the ThinkGeo Feature is built from. Every attribute
                        // value is stored as its string form.
                        var geom = Geometry.ToGeoAPIGeometry(feature.Geometry);
                        var netTopoFeature = new ThinkGeo.MapSuite.Core.Feature(geom.AsBinary());
                        foreach (var feaProp in feature.AttributeValues)
                        {
                            // Only null or DBNull values need a type lookup. Such a value whose
                            // key is not among the collection's attributes throws
                            // KeyNotFoundException. A bool is written as 1 or 0 for its
                            // SMALLINTEGER column.
                            var propValue = feaProp.Value == null || feaProp.Value == DBNull.Value
                                ? _GetDefaultAttributeValue(featureColumnNameTypeMapping[feaProp.Key])
                                : feaProp.Value;
                            netTopoFeature.ColumnValues.Add(feaProp.Key, (propValue is bool ? Convert.ToInt16(propValue) : propValue).ToString());
                        }
                        netTopologyFeatures.Add(netTopoFeature);
                    });

                    // All of a table's features go in one transaction, so a failing insert leaves
                    // none of them in that table. Tables written by earlier passes of the loop
                    // stay committed.
                    tableSrc.BeginTransaction();
                    netTopologyFeatures.ForEach(feature => { tableSrc.AddFeature(feature); });
                    tableSrc.CommitTransaction();
                }
                catch (Exception)
                {
                    // tableSrc is still null when CreateTable or the constructor threw, so there
                    // is no transaction to roll back; the exception is rethrown either way.
                    if (tableSrc != null)
                    {
                        tableSrc.RollbackTransaction();
                    }
                    throw;
                }
                finally
                {
                    // Closing in finally releases the table on both success and failure, before
                    // the next collection is written.
                    if (tableSrc != null)
                    {
                        tableSrc.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the geodatabase directory and everything in it; an id that is not an existing
        /// directory does nothing.
        /// </summary>
        public void Remove(string id)
        {
            if (Directory.Exists(id))
            {
                Directory.Delete(id, true);
            }
        }

        public void Update(GeodatabaseEntity entity)
        {
            // The old geodatabase is moved aside before the new one is written, put back if Add
            // throws and removed once Add returns.
            var oldGdbFilePath = Path.TrimEndingDirectorySeparator(entity.Id) + ".old";
            // For an Id of "data/roads.gdb/", the trailing separator is trimmed, so the copy goes
            // to "data/roads.gdb.old" rather than inside the directory. Directory.Move throws if
            // that .old directory already exists, before anything has changed.
            if (Directory.Exists(entity.Id))
            {
                Directory.Move(entity.Id, oldGdbFilePath);
            }
            try
            {
                Add(entity);
            }
            catch (Exception)
            {
                // Remove first deletes whatever Add wrote, including tables committed before the
                // failure, so the old geodatabase can be moved back to the same path.
                Remove(entity.Id);
                if (Directory.Exists(oldGdbFilePath))
                {
                    Directory.Move(oldGdbFilePath, entity.Id);
                }
                throw;
            }
            // Reached only when Add returned, so the moved-aside copy is no longer needed; Remove
            // does nothing if there was no old geodatabase.
            Remove(oldGdbFilePath);
        }
    }
}
