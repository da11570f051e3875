// Stand-in for the ThinkGeo Map Suite GIS SDK (ThinkGeo.MapSuite.Core): a feature as the SDK hands
// it over, its geometry as well-known binary and its column values as text.
using System.Collections.Generic;

namespace ThinkGeo.MapSuite.Core
{
    public class Feature
    {
        private readonly byte[] _wellKnownBinary;

        public Feature(byte[] wellKnownBinary)
        {
            _wellKnownBinary = wellKnownBinary;
            ColumnValues = new Dictionary<string, string>();
        }

        public Dictionary<string, string> ColumnValues { get; private set; }

        public byte[] GetWellKnownBinary()
        {
            return _wellKnownBinary;
        }
    }
}
