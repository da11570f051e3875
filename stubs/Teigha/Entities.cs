// Stand-in for the Teigha CAD SDK: the drawing entities that CadDirect parses, read from their DXF
// group codes. An entity type with no class here reads as a plain OdDbEntity.
using System.Collections.Generic;
using System.Linq;
using Teigha.Core;

namespace Teigha.TD
{
    public class OdDbEntity : OdDbObject
    {
        internal OdDbObjectId Owner;

        public string layer()
        {
            return Value(8, "0");
        }

        public OdDbObjectId blockId()
        {
            return Owner;
        }

        public OdDbObjectId extensionDictionary()
        {
            return new OdDbObjectId(Database, ExtensionDictionaryHandle, null);
        }

        /// <summary>
        /// The XData from its first application name (1001) on, or null for none.
        /// </summary>
        public OdResBuf xData()
        {
            return OdResBuf.Chain(XData);
        }
    }

    public class OdDbLine : OdDbEntity
    {
        public OdGePoint3d startPoint()
        {
            return Point(10);
        }

        public OdGePoint3d endPoint()
        {
            return Point(11);
        }

        /// <summary>
        /// The color index; 256 is by layer.
        /// </summary>
        public int color()
        {
            return (int)Number(62, 256);
        }

        /// <summary>
        /// The line weight in hundredths of a millimetre; -1 is by layer.
        /// </summary>
        public int lineWeight()
        {
            return (int)Number(370, -1);
        }

        public string linetype()
        {
            return Value(6, "ByLayer");
        }
    }

    public class OdDbText : OdDbEntity
    {
        public OdGePoint3d position()
        {
            return Point(10);
        }

        public string textString()
        {
            return Value(1, string.Empty);
        }

        /// <summary>
        /// The multiline text embedded after group 101, or null for none.
        /// </summary>
        internal OdDbMText EmbeddedMText()
        {
            int start = Groups.FindIndex(group => group.Code == 101);
            return start < 0 ? null : (OdDbMText)new OdDbMText().Init(Database, Groups.Skip(start + 1).ToList());
        }
    }

    public class OdDbAttributeDefinition : OdDbText
    {
        public string tag()
        {
            return Value(2, string.Empty);
        }

        public OdDbMText getMTextAttributeDefinition()
        {
            return EmbeddedMText();
        }
    }

    public class OdDbAttribute : OdDbText
    {
        public int fieldLength()
        {
            return (int)Number(73);
        }

        public bool isMTextAttribute()
        {
            return EmbeddedMText() != null;
        }

        public OdDbMText getMTextAttribute()
        {
            return EmbeddedMText();
        }
    }

    public class OdDbMText : OdDbEntity
    {
        public int getColumnCount()
        {
            return (int)Number(76);
        }
    }

    public class OdDbPoint : OdDbEntity
    {
        public OdGePoint3d position()
        {
            return Point(10);
        }
    }

    /// <summary>
    /// A lightweight polyline: each vertex an x (10) with its y (20) after it, at the elevation (38).
    /// </summary>
    public class OdDbPolyline : OdDbEntity
    {
        private List<int> _vertices;
        private double _elevation;

        public uint numVerts()
        {
            return (uint)Vertices().Count;
        }

        public void getPointAt(uint index, OdGePoint3d point)
        {
            int at = Vertices()[(int)index];
            point.x = ToDouble(Groups[at].Value);
            point.y = ToDouble(Groups[at + 1].Value);
            point.z = _elevation;
        }

        private List<int> Vertices()
        {
            if (_vertices == null)
            {
                _elevation = Number(38);
                _vertices = Enumerable.Range(0, Groups.Count).Where(i => Groups[i].Code == 10).ToList();
            }
            return _vertices;
        }
    }

    public class OdDbSolid : OdDbEntity
    {
        /// <summary>
        /// Its corner points (10 to 13), in stored order.
        /// </summary>
        public OdResult getStretchPoints(OdGePoint3dArray points)
        {
            for (int code = 10; code <= 13; code++)
            {
                if (Value(code) != null)
                {
                    points.Add(Point(code));
                }
            }
            return OdResult.eOk;
        }
    }

    public class OdDbBlockReference : OdDbEntity
    {
        internal readonly List<OdDbEntity> Attributes = new List<OdDbEntity>();

        public OdGePoint3d position()
        {
            return Point(10);
        }

        /// <summary>
        /// The ATTRIBs that follow the INSERT up to its SEQEND.
        /// </summary>
        public OdDbObjectIterator attributeIterator()
        {
            return new OdDbObjectIterator(Attributes);
        }
    }

    public class OdDbTable : OdDbEntity
    {
    }
}
