/*
 * Turns a CAD drawing into GIS feature collections. The static constructor adds the CAD library
 * folder to the process PATH before any instance exists. Get, GetAll and GetIds go through
 * fillData, which has CadDirect read the file and then GetGisFeatures convert it, and _CadDirect
 * and _featureCollections hold the result between calls. GetGisFeatures walks each layer and
 * builds at most one collection per entity list on that layer. Each feature gets ID and LAYER
 * values plus columns parsed from its XData and extension dictionary XML, and Set can replace the
 * cached list directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using LANNOLOR.Services.GIS;

namespace LANNOLOR.Services.Provider.ThinkGeoExtension
{
    /// <summary>
    /// Exposes each CAD layer and entity kind as one feature collection, keyed
    /// "&lt;layer&gt;_&lt;EntityType&gt;". The file is read lazily on the first Get, GetAll or
    /// GetIds call, again after a failed read, and cached once read.
    /// </summary>
    public class CadRepository : BaseGisRepository<string>
    {
        /// <summary>
        /// Null means no read yet or the last read failed; fillData tests it to decide whether to
        /// read, and GetAllLayers reads its LayerList.
        /// </summary>
        private CadDirect _CadDirect;
        /// <summary>
        /// A collection's id comes from the first matching entity's EntityType; later entities from
        /// the same list and layer join that collection whatever their own EntityType.
        /// </summary>
        private List<FeatureCollection<string>> _featureCollections;
        /// <summary>
        /// Holds the missing-file text, an exception message or the generic failure text; fillData
        /// clears it at the start of each read attempt.
        /// </summary>
        public string ErrorMessage = string.Empty;
        private string _CadFileName = string.Empty;

        /// <summary>
        /// Only stores the path; the file is neither checked nor opened here.
        /// </summary>
        public CadRepository(string cadFileName)
        {
            _CadFileName = cadFileName;
        }

        /// <summary>
        /// Runs once, before the type is first used, and changes only this process's PATH so that
        /// later DLL loads also search the CAD library folder.
        /// </summary>
        static CadRepository()
        {
            // Environment.SystemDirectory is the Windows system folder; for example
            // C:\Windows\system32 gives C:\Windows\system32\Map Suite 8.0\CadX64.
            string cadLibraryFolder = Environment.SystemDirectory + "\\Map Suite 8.0\\CadX64";
            string envValue = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process);
            // GetEnvironmentVariable returns null when PATH is unset, and that case is handled
            // here along with an empty value.
            if (string.IsNullOrEmpty(envValue))
            {
                Environment.SetEnvironmentVariable("PATH", cadLibraryFolder, EnvironmentVariableTarget.Process);
            }
            else
            {
                // Contains compares whole entries exactly, so an entry that differs only in case
                // or a trailing backslash does not count as present and the folder is appended
                // again.
                if (!envValue.Split(';').Contains(cadLibraryFolder))
                {
                    Environment.SetEnvironmentVariable("PATH", envValue + ";" + cadLibraryFolder, EnvironmentVariableTarget.Process);
                }
            }
        }

        /// <summary>
        /// filter and associations are not used. Returns null rather than a Maybe when the read
        /// fails; otherwise the Maybe wraps GetFeatureCollection's result, which is null for an
        /// unknown id.
        /// </summary>
        public override Maybe<FeatureCollection<string>> Get(string id, IEnumerable<QueryCondition> filter, bool associations)
        {
            if (!fillData())
            {
                return null;
            }

            return new Maybe<FeatureCollection<string>>(GetFeatureCollection(id));
        }

        /// <summary>
        /// Same lookup as the filtered overload; associations is not used.
        /// </summary>
        public override Maybe<FeatureCollection<string>> Get(string id, bool associations)
        {
            if (!fillData())
            {
                return null;
            }

            return new Maybe<FeatureCollection<string>>(GetFeatureCollection(id));
        }

        /// <summary>
        /// Returns the cached list itself, so changes a caller makes to it are seen by later Get
        /// and GetIds calls.
        /// </summary>
        public override IEnumerable<FeatureCollection<string>> GetAll()
        {
            if (!fillData())
            {
                return null;
            }

            return _featureCollections;
        }

        /// <summary>
        /// The argument is cast to List, so any other IEnumerable type throws InvalidCastException.
        /// _CadDirect is left alone, so if no read has happened yet, the next loading call reads
        /// the file and replaces this list.
        /// </summary>
        public void Set(IEnumerable<FeatureCollection<string>> featureCollectionList)
        {
            _featureCollections = (List<FeatureCollection<string>>)featureCollectionList;
        }

        /// <summary>
        /// Returns null, not an empty list, both when the read fails and when the file produced no
        /// collections.
        /// </summary>
        public override IEnumerable<string> GetIds()
        {
            if (!fillData())
            {
                return null;
            }

            if (_featureCollections.Count > 0)
            {
                List<string> idList = new List<string>();
                foreach (var fc in _featureCollections)
                {
                    idList.Add(fc.Id);
                }

                return idList;
            }

            return null;
        }

        /// <summary>
        /// Returns null until one of the loading calls has read the file.
        /// </summary>
        public IEnumerable<string> GetAllLayers()
        {
            if (_CadDirect != null)
            {
                List<string> idList = new List<string>();
                // Lists every layer CadDirect reported, including layers with no entities, which
                // have no collection and so no id in GetIds.
                foreach (CadLayer cadLayer in _CadDirect.LayerList)
                {
                    idList.Add(cadLayer.Name);
                }

                return idList;
            }

            return null;
        }

        /// <summary>
        /// Linear scan with ordinal, case-sensitive equality; when ids repeat, the first collection
        /// in the list wins, and no match gives null.
        /// </summary>
        private FeatureCollection<string> GetFeatureCollection(string id)
        {
            FeatureCollection<string> fc = null;
            foreach (var v in _featureCollections)
            {
                if (v.Id == id)
                {
                    fc = v;
                    break;
                }
            }

            return fc;
        }

        /// <summary>
        /// Reads the file on the first call. A failed read clears _CadDirect, so each later call
        /// reads it again until one succeeds; from then on it is cached.
        /// </summary>
        private bool fillData()
        {
            bool succeed = true;

            if (_CadDirect == null)
            {
                _CadDirect = new CadDirect();
                // Resetting the list before reading means a failed read leaves an empty list, not
                // data from an earlier file.
                _featureCollections = new List<FeatureCollection<string>>();
                ErrorMessage = string.Empty;
                // The generic message is used only when readFile gives no reason of its own.
                succeed = readFile();
                if (!succeed)
                {
                    _CadDirect = null;
                    if (string.IsNullOrEmpty(ErrorMessage))
                    {
                        ErrorMessage = "Error: cannot read file.";
                    }
                }
            }

            return succeed;
        }

        private bool readFile()
        {
            try
            {
                // Returning here keeps CadDirect from being handed a path that does not exist, and
                // gives the caller a specific message.
                if (File.Exists(_CadFileName) == false)
                {
                    ErrorMessage = "File not exist: " + _CadFileName;
                    return false;
                }

                // A false result from CadDirect sets no message, so ErrorMessage stays empty for
                // fillData to fill in.
                if (!_CadDirect.ReadFile(_CadFileName))
                {
                    return false;
                }
                // Conversion runs inside the try, so an exception thrown while building features
                // also turns the whole read into a failure.
                _featureCollections = GetGisFeatures();

                return true;
            }
            catch (Exception e)
            {
                // Only the message is kept; the exception itself is discarded.
                ErrorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Adds one string column per value in each brace group of the XData XML. The data nodes
        /// are the children of the root's first child: a node whose text is "{" opens a group, "}"
        /// closes it, and the node just before "{" is the group title. For nodes [Name, {, a, b,
        /// }], "{" is at 1 and "}" at 4, which gives Name_1 and Name_2.
        /// </summary>
        private void AddXdataAttributeColumn(FeatureCollection<string> featureCollection, string xdata)
        {
            if (featureCollection == null || string.IsNullOrEmpty(xdata))
            {
                return;
            }

            try
            {
                #region [ parse xdata ]
                XmlDocument doc = new XmlDocument();
                // With no resolver, the parser does not fetch external DTDs or entities named in
                // the text.
                doc.XmlResolver = null;
                doc.LoadXml(xdata);
                if (doc.ChildNodes.Count == 0)
                {
                    return;
                }

                // Braces are paired by order, the i-th "{" with the i-th "}", which holds only for
                // flat, balanced groups; an extra "{" runs past closeBraceIndex and the catch
                // stops parsing, keeping the columns already added.
                List<int> openBraceIndex = new List<int>();
                List<int> closeBraceIndex = new List<int>();
                XmlNode childNode = doc.ChildNodes[0].ChildNodes[0];
                for (int i = 0; i < childNode.ChildNodes.Count; i++)
                {
                    var v = childNode.ChildNodes[i];
                    if (v.InnerText == "{")
                    {
                        openBraceIndex.Add(i);
                    }

                    if (v.InnerText == "}")
                    {
                        closeBraceIndex.Add(i);
                    }
                }
                #endregion

                if (openBraceIndex.Count == 0)
                {
                    return;
                }

                for (int i = 0; i < openBraceIndex.Count; i++)
                {
                    // The title is the node right before the brace, so a "{" as the very first
                    // node indexes -1 and throws into the catch.
                    XmlNode node = childNode.ChildNodes[openBraceIndex[i] - 1];
                    string columntitle = node.InnerText;
                    // Counts the nodes strictly between the braces: with "{" at 3 and "}" at 5, 5
                    // - 3 - 1 = 1 value.
                    int valueCount = closeBraceIndex[i] - openBraceIndex[i] - 1;
                    if (valueCount == 0)
                    {
                        // An empty group "{ }" adds no column, and AddXdataAttributeValue skips it
                        // the same way so columns and values stay matched.
                        continue;
                    }
                    else if (valueCount == 1)
                    {
                        // A single value keeps the bare title with no numeric suffix.
                        LANNOLOR.Services.GIS.Attribute fcAttribute = new LANNOLOR.Services.GIS.Attribute(columntitle, typeof(string), 0);
                        featureCollection.Attributes.Add(fcAttribute);
                    }
                    else
                    {
                        for (int j = 0; j < valueCount; j++)
                        {
                            // Suffixes start at 1, so three values give Title_1, Title_2 and
                            // Title_3.
                            string columnname = columntitle + "_" + (j + 1).ToString();
                            LANNOLOR.Services.GIS.Attribute fcAttribute = new LANNOLOR.Services.GIS.Attribute(columnname, typeof(string), 0);
                            featureCollection.Attributes.Add(fcAttribute);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
            }
        }

        /// <summary>
        /// Parses the same layout as AddXdataAttributeColumn and builds the same keys, so each
        /// feature's values fall under the columns made for its collection. For [Name, {, a, b, }]
        /// it adds Name_1 = "a" and Name_2 = "b".
        /// </summary>
        private void AddXdataAttributeValue(Dictionary<string, object> attributeValues, string xdata)
        {
            if (attributeValues == null || string.IsNullOrEmpty(xdata))
            {
                return;
            }

            try
            {
                #region [ parse xdata ]
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xdata);
                if (doc.ChildNodes.Count == 0)
                {
                    return;
                }

                List<int> openBraceIndex = new List<int>();
                List<int> closeBraceIndex = new List<int>();
                XmlNode childNode = doc.ChildNodes[0].ChildNodes[0];
                for (int i = 0; i < childNode.ChildNodes.Count; i++)
                {
                    var v = childNode.ChildNodes[i];
                    if (v.InnerText == "{")
                    {
                        openBraceIndex.Add(i);
                    }

                    if (v.InnerText == "}")
                    {
                        closeBraceIndex.Add(i);
                    }
                }
                #endregion

                if (openBraceIndex.Count == 0)
                {
                    return;
                }

                for (int i = 0; i < openBraceIndex.Count; i++)
                {
                    XmlNode node = childNode.ChildNodes[openBraceIndex[i] - 1];
                    string columntitle = node.InnerText;
                    int valueCount = closeBraceIndex[i] - openBraceIndex[i] - 1;
                    if (valueCount == 0)
                    {
                        continue;
                    }
                    else if (valueCount == 1)
                    {
                        // The single value is the node right after "{". Dictionary.Add throws on a
                        // repeated key, such as two groups with one title or a title of ID or
                        // LAYER, and the catch then keeps the values added before it.
                        attributeValues.Add(columntitle, childNode.ChildNodes[openBraceIndex[i] + 1].InnerText);
                    }
                    else
                    {
                        for (int j = 0; j < valueCount; j++)
                        {
                            string columnname = columntitle + "_" + (j + 1).ToString();
                            // The j-th value sits j + 1 nodes after the brace, so j = 0 reads the
                            // first node inside the group.
                            string columnvalue = childNode.ChildNodes[openBraceIndex[i] + j + 1].InnerText;
                            attributeValues.Add(columnname, columnvalue);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
            }
        }

        /// <summary>
        /// Turns an extension dictionary into columns named title_key. The root's first XML
        /// attribute gives the title, and its children alternate key and value. For title Dict and
        /// children [k1, v1, k2, v2], the columns are Dict_k1 and Dict_k2.
        /// </summary>
        private void AddExtensionDictionaryAttributeColumn(FeatureCollection<string> featureCollection, string extensionDictionary)
        {
            if (featureCollection == null || string.IsNullOrEmpty(extensionDictionary))
            {
                return;
            }
            try
            {
                #region [ parse extension dictionary ]
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(extensionDictionary);
                if (doc.ChildNodes.Count == 0)
                {
                    return;
                }
                // Without an attribute there is no title, so the dictionary adds nothing.
                if (doc.ChildNodes[0].Attributes.Count == 0)
                {
                    return;
                }

                // An odd child count leaves a key without a value, so the whole dictionary is
                // skipped, and the value method applies the same test.
                if (doc.ChildNodes[0].ChildNodes.Count % 2 == 1)
                {
                    return;
                }

                string fieldTitle = doc.ChildNodes[0].Attributes[0].InnerText;
                for (int i = 0; i < doc.ChildNodes[0].ChildNodes.Count; i++)
                {
                    var v = doc.ChildNodes[0].ChildNodes[i];
                    // Even positions hold keys and odd positions hold values; only the keys become
                    // column names here.
                    if (i % 2 == 0)
                    {
                        string columnname = fieldTitle + "_" + v.InnerText;
                        LANNOLOR.Services.GIS.Attribute fcAttribute = new LANNOLOR.Services.GIS.Attribute(columnname, typeof(string), 0);
                        featureCollection.Attributes.Add(fcAttribute);
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                Log(e.Message);
            }
        }

        /// <summary>
        /// Reads the children in pairs (2i, 2i + 1) under the same title and checks as the column
        /// method, so for title Dict and [k1, v1, k2, v2] it adds Dict_k1 = v1 and Dict_k2 = v2.
        /// </summary>
        private void AddExtensionDictionaryAttributeValue(Dictionary<string, object> attributeValues, string extensionDictionary)
        {
            if (attributeValues == null || string.IsNullOrEmpty(extensionDictionary))
            {
                return;
            }

            try
            {
                #region [ parse extension dictionary ]
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(extensionDictionary);
                if (doc.ChildNodes.Count == 0)
                {
                    return;
                }

                if (doc.ChildNodes[0].Attributes.Count == 0)
                {
                    return;
                }

                if (doc.ChildNodes[0].ChildNodes.Count % 2 == 1)
                {
                    return;
                }

                string fieldTitle = doc.ChildNodes[0].Attributes[0].InnerText;
                for (int i = 0; i < doc.ChildNodes[0].ChildNodes.Count / 2; i++)
                {
                    var v = doc.ChildNodes[0].ChildNodes[2 * i];
                    var v2 = doc.ChildNodes[0].ChildNodes[2 * i + 1];
                    string columnname = fieldTitle + "_" + v.InnerText;
                    string columnvalue = v2.InnerText;
                    // A repeated key throws here; the catch keeps the pairs already added and
                    // drops the rest.
                    attributeValues.Add(columnname, columnvalue);
                }
                #endregion
            }
            catch (Exception e)
            {
                Log(e.Message);
            }
        }

        /// <summary>
        /// Always adds ID (ulong, size 8) and LAYER first, then the XML-derived columns.
        /// GetGisFeatures calls it once per collection with the first matching entity's XML, so the
        /// columns follow that entity's XData and dictionary.
        /// </summary>
        private void AddColumnHeader(FeatureCollection<string> featureCollection, string IdName, string XData, string ExtensionDictionary)
        {
            try
            {
                LANNOLOR.Services.GIS.Attribute fcId = new LANNOLOR.Services.GIS.Attribute("ID", typeof(ulong), 8);
                LANNOLOR.Services.GIS.Attribute fcLayer = new LANNOLOR.Services.GIS.Attribute("LAYER", typeof(string), 0);
                featureCollection.Attributes.Add(fcId);
                featureCollection.Attributes.Add(fcLayer);
                if (!string.IsNullOrEmpty(XData))
                {
                    AddXdataAttributeColumn(featureCollection, XData);
                }

                if (!string.IsNullOrEmpty(ExtensionDictionary))
                {
                    AddExtensionDictionaryAttributeColumn(featureCollection, ExtensionDictionary);
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
            }
        }

        /// <summary>
        /// Fills ID with the entity handle and LAYER with IdName, which GetGisFeatures passes as
        /// the Layer_EntityType id, for example "Walls_Line" rather than "Walls".
        /// </summary>
        private void AddColumnValue(Feature feature, ulong Handle, string IdName, string XData, string ExtensionDictionary)
        {
            try
            {
                feature.AttributeValues.Add("ID", Handle);
                feature.AttributeValues.Add("LAYER", IdName);
                if (!string.IsNullOrEmpty(XData))
                {
                    // The cast needs AttributeValues to be a Dictionary<string, object> at run
                    // time; otherwise the exception is logged after ID and LAYER were already set.
                    AddXdataAttributeValue((Dictionary<string, object>)feature.AttributeValues, XData);
                }
                if (!string.IsNullOrEmpty(ExtensionDictionary))
                {
                    AddExtensionDictionaryAttributeValue((Dictionary<string, object>)feature.AttributeValues, ExtensionDictionary);
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
            }
        }

        /// <summary>
        /// For each layer, scans all four entity lists in full, so the work grows with layers times
        /// entities. Collections come out in layer order and, within a layer, as points, lines,
        /// polylines and polygons, with at most one collection per list and layer.
        /// </summary>
        private List<FeatureCollection<string>> GetGisFeatures()
        {
            List<FeatureCollection<string>> featureCollections = new List<FeatureCollection<string>>();
            FeatureCollection<string> features;
            Feature feature;
            foreach (var layer in _CadDirect.LayerList)
            {
                #region [ point ]
                // A null or empty list is skipped, so that entity kind adds no collection for any
                // layer.
                if (_CadDirect.PointList != null && _CadDirect.PointList.Count > 0)
                {
                    #region [ Create featureCollection ]
                    // Reset for each list so that each list and layer pair starts its own
                    // collection.
                    features = null;
                    foreach (var v in _CadDirect.PointList)
                    {
                        if (v.Layer == layer.Name)
                        {
                            // Layer "Walls" with EntityType "Point" gives the id "Walls_Point",
                            // which is both the collection id and the LAYER value.
                            string id = v.Layer + "_" + v.EntityType;
                            if (features == null)
                            {
                                features = new FeatureCollection<string>(id, id, null);
                                AddColumnHeader(features, id, v.XData, v.ExtensionDictionary); // Create field columns once.
                            }
                            #region [ Create feature ]
                            feature = new Feature(new Point(new Position(v.X, v.Y)));
                            AddColumnValue(feature, v.Handle, id, v.XData, v.ExtensionDictionary); // Add field value
                            features.Features.Add(feature);
                            #endregion
                        }
                    }
                    // Keeps the collection only when at least one entity on this layer matched.
                    if (features != null && features.Features != null && features.Features.Count > 0)
                    {
                        featureCollections.Add(features);
                    }
                    #endregion
                }
                #endregion

                #region [ line ]
                if (_CadDirect.LineList != null && _CadDirect.LineList.Count > 0)
                {
                    #region [ Create featureCollection ]
                    features = null;
                    foreach (var v in _CadDirect.LineList)
                    {
                        if (v.Layer == layer.Name)
                        {
                            string id = v.Layer + "_" + v.EntityType;
                            if (features == null)
                            {
                                features = new FeatureCollection<string>(id, id, null);
                                AddColumnHeader(features, id, v.XData,v.ExtensionDictionary); // Create field columns once.
                            }
                            #region [ Create feature ]
                            // The line's vertices become LineString positions in list order, each
                            // with z set to 0.
                            LineString geom = new LineString();
                            for (int i = 0; i < v.XList.Count; i++)
                            {
                                geom.Coordinates.Add(new Position(v.XList[i], v.YList[i], 0));
                            }
                            feature = new Feature(geom);
                            AddColumnValue(feature, v.Handle, id, v.XData, v.ExtensionDictionary); // Add field value
                            features.Features.Add(feature);
                            #endregion
                        }
                    }
                    if (features != null && features.Features != null && features.Features.Count > 0)
                    {
                        featureCollections.Add(features);
                    }
                    #endregion
                }
                #endregion

                #region [ Polyline ]
                // Polylines become LineStrings the same way as lines but in their own collection;
                // if both share a Layer and EntityType, the two ids are equal and
                // GetFeatureCollection returns the line collection, which comes first.
                if (_CadDirect.PolyLineList != null && _CadDirect.PolyLineList.Count > 0)
                {
                    #region [ Create featureCollection ]
                    features = null;
                    foreach (var v in _CadDirect.PolyLineList)
                    {
                        if (v.Layer == layer.Name)
                        {
                            string id = v.Layer + "_" + v.EntityType;
                            if (features == null)
                            {
                                features = new FeatureCollection<string>(id, id, null);
                                AddColumnHeader(features, id, v.XData, v.ExtensionDictionary); // Create field columns once.
                            }
                            #region [ Create feature ]
                            LineString geom = new LineString();
                            for (int i = 0; i < v.XList.Count; i++)
                            {
                                geom.Coordinates.Add(new Position(v.XList[i], v.YList[i], 0));
                            }
                            feature = new Feature(geom);
                            AddColumnValue(feature, v.Handle, id, v.XData, v.ExtensionDictionary); // Add field value
                            features.Features.Add(feature);
                            #endregion
                        }
                    }
                    if (features != null && features.Features != null && features.Features.Count > 0)
                    {
                        featureCollections.Add(features);
                    }
                    #endregion
                }
                #endregion

                #region [ polygon ]
                if (_CadDirect.PolygonList != null && _CadDirect.PolygonList.Count > 0)
                {
                    #region [ Create featureCollection ]
                    features = null;
                    foreach (var v in _CadDirect.PolygonList)
                    {
                        if (v.Layer == layer.Name)
                        {
                            string id = v.Layer + "_" + v.EntityType;
                            if (features == null)
                            {
                                features = new FeatureCollection<string>(id, id, null);
                                AddColumnHeader(features, id, v.XData, v.ExtensionDictionary); // Create field columns once.
                            }
                            #region [ Create feature ]
                            // All vertices form a single ring, added as the polygon's only ring,
                            // with z set to 0.
                            Polygon geom = new Polygon();
                            List<Position> points = new List<Position>(v.XList.Count);
                            for (int i = 0; i < v.XList.Count; i++)
                            {
                                points.Add(new Position(v.XList[i], v.YList[i], 0));
                            }
                            geom.Coordinates.Add(points);
                            feature = new Feature(geom);
                            AddColumnValue(feature, v.Handle, id, v.XData, v.ExtensionDictionary); // Add field value
                            features.Features.Add(feature);
                            #endregion
                        }
                    }
                    if (features != null && features.Features != null && features.Features.Count > 0)
                    {
                        featureCollections.Add(features);
                    }
                    #endregion
                }
                #endregion
            }

            return featureCollections;
        }

        private void Log(string s)
        {
        }
    }
}
