// Stand-in for the Teigha CAD SDK: the database that ExHostAppServices.readFile gives. It reads
// ASCII DXF (R2000 and later, as CAD programs write it; a file with only some of the sections reads
// too). A DWG or any other file makes readFile throw, as the SDK does on a file that it cannot read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Teigha.Core;

namespace Teigha.TD
{
    public static class TD_Db
    {
        /// <summary>
        /// Makes the code pages that drawings before R2007 are written in available.
        /// </summary>
        public static void odInitialize(OdRxSystemServices systemServices)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }

    public class ExHostAppServices
    {
        public void disableOutput(bool disable)
        {
        }

        public OdDbDatabase readFile(string fileName)
        {
            return new OdDbDatabase(fileName);
        }
    }

    public enum OpenMode
    {
        /// <summary>
        /// Only a read mode exists in this stub, whereas the SDK's OpenMode also has write and
        /// notify modes.
        /// </summary>
        kForRead
    }

    public class OdDbHandle
    {
        private readonly ulong _value;

        internal OdDbHandle(ulong value)
        {
            _value = value;
        }

        public ulong ToUInt64()
        {
            return _value;
        }

        public override string ToString()
        {
            return _value.ToString("X", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Handles are written in hex; none gives 0.
        /// </summary>
        internal static ulong Parse(string hex)
        {
            return string.IsNullOrWhiteSpace(hex) ? 0 : ulong.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Names an object by its handle, or holds the object itself; an id with no object opens to null.
    /// </summary>
    public class OdDbObjectId
    {
        private readonly OdDbDatabase _database;
        private readonly ulong _handle;
        private readonly OdDbObject _object;

        internal OdDbObjectId(OdDbDatabase database, ulong handle, OdDbObject obj)
        {
            _database = database;
            _handle = handle;
            _object = obj;
        }

        public OdDbObject openObject()
        {
            return _object ?? _database.Find(_handle);
        }

        public bool isValid()
        {
            return openObject() != null;
        }

        public OdDbHandle getHandle()
        {
            return new OdDbHandle(_handle);
        }
    }

    public class OdDbDatabase
    {
        private readonly Dictionary<ulong, OdDbObject> _objects = new Dictionary<ulong, OdDbObject>();
        private readonly OdDbLayerTable _layerTable = new OdDbLayerTable();
        private readonly OdDbBlockTable _blockTable = new OdDbBlockTable();
        private readonly string _version;
        private OdDbDictionary _namedObjectsDictionary;

        internal OdDbDatabase(string fileName)
        {
            byte[] bytes = File.ReadAllBytes(fileName);
            string header = Encoding.Latin1.GetString(bytes);
            _version = Regex.Match(header, @"\$ACADVER\s+1\s+(\S+)").Groups[1].Value;
            // Before R2007 (AC1021) text is in the drawing's ANSI code page, with \U+XXXX for what it lacks.
            Match codePage = Regex.Match(header, @"\$DWGCODEPAGE\s+3\s+ANSI_(\d+)");
            Encoding encoding = codePage.Success && string.CompareOrdinal(_version, "AC1021") < 0
                ? Encoding.GetEncoding(int.Parse(codePage.Groups[1].Value, CultureInfo.InvariantCulture))
                : Encoding.UTF8;
            string text = Regex.Replace(encoding.GetString(bytes), @"\\U\+([0-9A-Fa-f]{4})",
                match => ((char)Convert.ToInt32(match.Groups[1].Value, 16)).ToString());
            _layerTable.Database = _blockTable.Database = this;
            Read(Records(text));
        }

        /// <summary>
        /// Empty in this stub, as is endTransaction. In the SDK, startTransaction opens a
        /// transaction on the database that endTransaction commits; here nothing is tracked between
        /// the two calls.
        /// </summary>
        public void startTransaction()
        {
        }

        public void endTransaction()
        {
        }

        /// <summary>
        /// The drawing's $ACADVER, such as AC1015 for R2000.
        /// </summary>
        public string version()
        {
            return _version;
        }

        /// <summary>
        /// The first DICTIONARY of the OBJECTS section.
        /// </summary>
        public OdDbObjectId getNamedObjectsDictionaryId()
        {
            // The id holds the dictionary object itself with handle 0, so getHandle on it gives 0.
            // In the SDK, the named objects dictionary id gives that dictionary's own handle.
            return new OdDbObjectId(this, 0, _namedObjectsDictionary);
        }

        public OdDbObjectId xrefBlockId()
        {
            return new OdDbObjectId(this, 0, null);
        }

        public OdDbObjectId getLayerTableId()
        {
            return _layerTable.objectId();
        }

        public OdDbObjectId getBlockTableId()
        {
            return _blockTable.objectId();
        }

        internal OdDbObject Find(ulong handle)
        {
            OdDbObject obj;
            return _objects.TryGetValue(handle, out obj) ? obj : null;
        }

        /// <summary>
        /// Splits the group codes and values into records, one at each group code 0. A line that
        /// is not a group code, as in a DWG, throws, and so does a file with no SECTION.
        /// </summary>
        private static List<KeyValuePair<string, List<DxfGroup>>> Records(string text)
        {
            var records = new List<KeyValuePair<string, List<DxfGroup>>>();
            string[] lines = text.Split('\n');
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code = int.Parse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                string value = lines[i + 1].TrimEnd('\r');
                if (code == 0)
                {
                    records.Add(new KeyValuePair<string, List<DxfGroup>>(value.Trim(), new List<DxfGroup>()));
                }
                else if (records.Count > 0)
                {
                    records[records.Count - 1].Value.Add(new DxfGroup(code, value));
                }
            }
            if (!records.Any(record => record.Key == "SECTION"))
            {
                throw new InvalidDataException("Not a DXF drawing.");
            }
            return records;
        }

        private void Read(List<KeyValuePair<string, List<DxfGroup>>> records)
        {
            string section = null;
            ulong blockOwner = 0;
            OdDbEntity last = null;
            var entities = new List<Tuple<OdDbEntity, ulong, bool>>();
            foreach (var record in records)
            {
                string type = record.Key;
                List<DxfGroup> groups = record.Value;
                if (type == "SECTION")
                {
                    section = groups.Where(group => group.Code == 2).Select(group => group.Value).FirstOrDefault();
                }
                else if (type == "ENDSEC")
                {
                    section = null;
                }
                else if (section == "TABLES")
                {
                    ReadTableRecord(type, groups);
                }
                else if (section == "OBJECTS")
                {
                    var obj = Register(type == "DICTIONARY" ? new OdDbDictionary() : type == "XRECORD" ? new OdDbXrecord() : new OdDbObject(), groups);
                    _namedObjectsDictionary = _namedObjectsDictionary ?? obj as OdDbDictionary;
                }
                else if (section == "BLOCKS" && type == "BLOCK")
                {
                    blockOwner = OdDbHandle.Parse(new OdDbObject().Init(this, groups).Value(330));
                }
                else if (type == "ATTRIB")
                {
                    var blockReference = last as OdDbBlockReference;
                    if (blockReference != null)
                    {
                        blockReference.Attributes.Add(Register(new OdDbAttribute(), groups));
                    }
                }
                else if ((section == "BLOCKS" || section == "ENTITIES") && type != "ENDBLK" && type != "SEQEND" && type != "VERTEX")
                {
                    last = Register(NewEntity(type), groups);
                    ulong owner = OdDbHandle.Parse(last.Value(330));
                    entities.Add(Tuple.Create(last, owner == 0 && section == "BLOCKS" ? blockOwner : owner, section == "ENTITIES"));
                }
            }

            // Each entity goes to the block table record that owns it (330); one of ENTITIES whose
            // owner is not in the table goes to model space.
            var blockTableRecords = new Dictionary<ulong, OdDbBlockTableRecord>();
            foreach (var record in _blockTable.Records.OfType<OdDbBlockTableRecord>().Where(record => record.Handle != 0))
            {
                blockTableRecords[record.Handle] = record;
            }
            foreach (var entity in entities)
            {
                OdDbBlockTableRecord blockTableRecord;
                if (!blockTableRecords.TryGetValue(entity.Item2, out blockTableRecord))
                {
                    blockTableRecord = entity.Item3 ? ModelSpace() : null;
                }
                if (blockTableRecord != null)
                {
                    blockTableRecord.Entities.Add(entity.Item1);
                    entity.Item1.Owner = blockTableRecord.objectId();
                }
            }
        }

        private void ReadTableRecord(string type, List<DxfGroup> groups)
        {
            if (type == "TABLE")
            {
                string name = groups.Where(group => group.Code == 2).Select(group => group.Value).FirstOrDefault();
                if (name == "LAYER")
                {
                    Register(_layerTable, groups);
                }
                else if (name == "BLOCK_RECORD")
                {
                    Register(_blockTable, groups);
                }
            }
            else if (type == "LAYER")
            {
                _layerTable.Records.Add(Register(new OdDbLayerTableRecord(), groups));
            }
            else if (type == "BLOCK_RECORD")
            {
                _blockTable.Records.Add(Register(new OdDbBlockTableRecord(), groups));
            }
        }

        private OdDbBlockTableRecord ModelSpace()
        {
            var modelSpace = _blockTable.Records.OfType<OdDbBlockTableRecord>()
                .FirstOrDefault(r => string.Equals(r.getName(), "*Model_Space", StringComparison.OrdinalIgnoreCase));
            if (modelSpace == null)
            {
                modelSpace = (OdDbBlockTableRecord)new OdDbBlockTableRecord().Init(this, new List<DxfGroup> { new DxfGroup(2, "*Model_Space") });
                _blockTable.Records.Add(modelSpace);
            }
            return modelSpace;
        }

        private T Register<T>(T obj, List<DxfGroup> groups) where T : OdDbObject
        {
            obj.Init(this, groups);
            if (obj.Handle != 0)
            {
                _objects[obj.Handle] = obj;
            }
            return obj;
        }

        private static OdDbEntity NewEntity(string type)
        {
            switch (type)
            {
                case "LINE":
                    return new OdDbLine();
                case "TEXT":
                    return new OdDbText();
                case "MTEXT":
                    return new OdDbMText();
                case "ATTDEF":
                    return new OdDbAttributeDefinition();
                case "POINT":
                    return new OdDbPoint();
                case "LWPOLYLINE":
                    return new OdDbPolyline();
                case "HATCH":
                    return new OdDbHatch();
                case "SOLID":
                    return new OdDbSolid();
                case "INSERT":
                    return new OdDbBlockReference();
                default:
                    return new OdDbEntity();
            }
        }
    }

    /// <summary>
    /// One group code and its value, as written in the DXF.
    /// </summary>
    internal struct DxfGroup
    {
        public readonly int Code;
        public readonly string Value;

        public DxfGroup(int code, string value)
        {
            Code = code;
            Value = value;
        }
    }
}
