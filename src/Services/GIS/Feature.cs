using System.Collections.Generic;

namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// One geometry with its attribute values by attribute name.
    /// </summary>
    public class Feature
    {
        public Feature(Geometry geometry)
        {
            Geometry = geometry;
            AttributeValues = new Dictionary<string, object>();
        }

        public Geometry Geometry { get; private set; }

        public IDictionary<string, object> AttributeValues { get; private set; }
    }
}
