// Stand-in for the Teigha CAD SDK: the database objects that CadDirect opens, symbol tables and
// their records, dictionaries, Xrecords and result buffers, with their iterators.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Teigha.TD
{
    /// <summary>
    /// An object read from its DXF groups. The groups inside 102 braces and the XData (1001 and
    /// after) are kept apart from the object's own.
    /// </summary>
    public class OdDbObject
    {
        internal OdDbDatabase Database;
        internal List<DxfGroup> Groups = new List<DxfGroup>();
        internal List<DxfGroup> XData = new List<DxfGroup>();
        internal ulong Handle;
        internal ulong ExtensionDictionaryHandle;

        /// <summary>
        /// Groups inside any 102 brace other than the extension dictionary's handle, such as the
        /// reactor handles under {ACAD_REACTORS, are dropped here, while the SDK keeps them as the
        /// object's persistent reactors.
        /// </summary>
        internal OdDbObject Init(OdDbDatabase database, List<DxfGroup> groups)
        {
            Database = database;
            string brace = null;
            foreach (var group in groups)
            {
                if (group.Code >= 1000 || XData.Count > 0)
                {
                    XData.Add(group);
                }
                else if (group.Code == 102)
                {
                    brace = group.Value.StartsWith("{") ? group.Value : null;
                }
                else if (brace == "{ACAD_XDICTIONARY" && group.Code == 360)
                {
                    ExtensionDictionaryHandle = OdDbHandle.Parse(group.Value);
                }
                else if (brace == null)
                {
                    Groups.Add(group);
                }
            }
            Handle = OdDbHandle.Parse(Value(5));
            return this;
        }

        public OdDbObjectId objectId()
        {
            return new OdDbObjectId(Database, Handle, this);
        }

        /// <summary>
        /// This stub always gives a null id, and the overload below always gives null, even where
        /// the object has fields; the SDK gives the field dictionary held in the object's extension
        /// dictionary when there is one.
        /// </summary>
        public OdDbObjectId getFieldDictionary()
        {
            return new OdDbObjectId(Database, 0, null);
        }

        public OdDbObject getFieldDictionary(OpenMode mode)
        {
            return null;
        }

        internal string Value(int code, string fallback = null)
        {
            foreach (var group in Groups)
            {
                if (group.Code == code)
                {
                    return group.Value;
                }
            }
            return fallback;
        }

        internal double Number(int code, double fallback = 0)
        {
            string value = Value(code);
            return value == null ? fallback : ToDouble(value);
        }

        internal static double ToDouble(string value)
        {
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        internal Core.OdGePoint3d Point(int code)
        {
            return new Core.OdGePoint3d(Number(code), Number(code + 10), Number(code + 20));
        }
    }

    /// <summary>
    /// A result buffer: one group of a chain, a point (x, y and z) being one node.
    /// </summary>
    public class OdResBuf
    {
        private readonly int _type;
        private readonly string _value;
        private OdResBuf _next;

        internal OdResBuf(int type, string value)
        {
            _type = type;
            _value = value;
        }

        public int restype()
        {
            return _type;
        }

        public string getString()
        {
            return _value;
        }

        public double getDouble()
        {
            return OdDbObject.ToDouble(_value);
        }

        public short getInt16()
        {
            return short.Parse(_value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public int getInt32()
        {
            return int.Parse(_value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public OdResBuf next()
        {
            return _next;
        }

        /// <summary>
        /// The chain of the groups, or null for none. A point's x group (10 to 18, 1010 to 1013)
        /// takes the y and z groups after it into one node, its value "x,y,z".
        /// </summary>
        internal static OdResBuf Chain(IList<DxfGroup> groups)
        {
            OdResBuf head = null, tail = null;
            for (int i = 0; i < groups.Count; i++)
            {
                int code = groups[i].Code;
                string value = groups[i].Value;
                // A point becomes one text node here, its value "x,y,z" read through getString,
                // where the SDK's result buffer holds a point as a 3D point value.
                bool point = (code >= 10 && code <= 18) || (code >= 1010 && code <= 1013);
                while (point && i + 1 < groups.Count && (groups[i + 1].Code == code + 10 || groups[i + 1].Code == code + 20))
                {
                    value += "," + groups[++i].Value;
                }
                var node = new OdResBuf(code, value);
                if (head == null)
                {
                    head = node;
                }
                else
                {
                    tail._next = node;
                }
                tail = node;
            }
            return head;
        }
    }

    /// <summary>
    /// Walks a list; done() once past its end, where the current item is the default.
    /// </summary>
    public abstract class OdListIterator<T>
    {
        private readonly IList<T> _items;
        private int _index;

        internal OdListIterator(IList<T> items)
        {
            _items = items;
        }

        public void start()
        {
            _index = 0;
        }

        public bool done()
        {
            return _index >= _items.Count;
        }

        public void step()
        {
            _index++;
        }

        public void next()
        {
            _index++;
        }

        internal T Current
        {
            get { return done() ? default(T) : _items[_index]; }
        }
    }

    /// <summary>
    /// Entries by name: each name (3) with the handle after it (350 or 360).
    /// </summary>
    public class OdDbDictionary : OdDbObject
    {
        public OdDbDictionaryIterator newIterator()
        {
            var entries = new List<KeyValuePair<string, OdDbObjectId>>();
            string name = null;
            foreach (var group in Groups)
            {
                if (group.Code == 3)
                {
                    name = group.Value;
                }
                else if ((group.Code == 350 || group.Code == 360) && name != null)
                {
                    entries.Add(new KeyValuePair<string, OdDbObjectId>(name, new OdDbObjectId(Database, OdDbHandle.Parse(group.Value), null)));
                    name = null;
                }
            }
            return new OdDbDictionaryIterator(entries);
        }
    }

    public class OdDbDictionaryIterator : OdListIterator<KeyValuePair<string, OdDbObjectId>>
    {
        internal OdDbDictionaryIterator(IList<KeyValuePair<string, OdDbObjectId>> entries) : base(entries)
        {
        }

        public string name()
        {
            return Current.Key;
        }

        public OdDbObject getObject()
        {
            return Current.Value == null ? null : Current.Value.openObject();
        }
    }

    /// <summary>
    /// Its data are the groups after the subclass marker AcDbXrecord and the cloning flag (280).
    /// </summary>
    public class OdDbXrecord : OdDbObject
    {
        public OdResBuf rbChain()
        {
            int start = Groups.FindIndex(group => group.Code == 100 && group.Value == "AcDbXrecord") + 1;
            if (start < Groups.Count && Groups[start].Code == 280)
            {
                start++;
            }
            return OdResBuf.Chain(Groups.GetRange(start, Groups.Count - start));
        }

        public OdDbXrecordIterator newIterator()
        {
            var nodes = new List<OdResBuf>();
            for (var node = rbChain(); node != null; node = node.next())
            {
                nodes.Add(node);
            }
            return new OdDbXrecordIterator(nodes);
        }
    }

    public class OdDbXrecordIterator : OdListIterator<OdResBuf>
    {
        internal OdDbXrecordIterator(IList<OdResBuf> nodes) : base(nodes)
        {
        }

        public OdResBuf getCurResbuf()
        {
            return Current;
        }
    }

    public class OdDbSymbolTable : OdDbObject
    {
        internal readonly List<OdDbSymbolTableRecord> Records = new List<OdDbSymbolTableRecord>();

        public OdDbSymbolTableIterator newIterator()
        {
            return new OdDbSymbolTableIterator(Records);
        }
    }

    public class OdDbLayerTable : OdDbSymbolTable
    {
    }

    public class OdDbBlockTable : OdDbSymbolTable
    {
    }

    public class OdDbSymbolTableIterator : OdListIterator<OdDbSymbolTableRecord>
    {
        internal OdDbSymbolTableIterator(IList<OdDbSymbolTableRecord> records) : base(records)
        {
        }

        public OdDbObjectId getRecordId()
        {
            return Current.objectId();
        }
    }

    public class OdDbSymbolTableRecord : OdDbObject
    {
        public string getName()
        {
            return Value(2, string.Empty);
        }
    }

    public class OdDbLayerTableRecord : OdDbSymbolTableRecord
    {
    }

    public class OdDbBlockTableRecord : OdDbSymbolTableRecord
    {
        internal readonly List<OdDbEntity> Entities = new List<OdDbEntity>();

        public OdDbObjectIterator newIterator()
        {
            return new OdDbObjectIterator(Entities);
        }

        public bool hasAttributeDefinitions()
        {
            return Entities.Any(entity => entity is OdDbAttributeDefinition);
        }
    }

    public class OdDbObjectIterator : OdListIterator<OdDbEntity>
    {
        internal OdDbObjectIterator(IList<OdDbEntity> entities) : base(entities)
        {
        }

        public OdDbEntity entity()
        {
            return Current;
        }
    }
}
