using System.Collections.Generic;

namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// Features that share one list of attributes. Metadata holds what goes with the whole
    /// collection, such as its "Projection".
    /// </summary>
    public class FeatureCollection<TId> : BaseEntity<TId>
    {
        public FeatureCollection(TId id, string name, IDictionary<string, object> metadata) : base(id)
        {
            Name = name;
            Attributes = new List<Attribute>();
            Features = new List<Feature>();
            Metadata = metadata ?? new Dictionary<string, object>();
        }

        public string Name { get; private set; }

        public List<Attribute> Attributes { get; private set; }

        public List<Feature> Features { get; private set; }

        public IDictionary<string, object> Metadata { get; private set; }
    }
}
