/*
 * Every Get without a filter goes through Get(id, false), so associations are never loaded on that
 * path. ContainsAttribute builds on it: it loads the collection that way and compares attribute
 * names exactly and case-sensitively. A collection that is missing, or a Maybe that is null, gives
 * false.
 */
using System.Collections.Generic;
using System.Linq;

namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// A repository of feature collections. Get(id) answers through Get(id, false).
    /// </summary>
    public abstract class BaseGisRepository<TId> : BaseDiscreteRepository<FeatureCollection<TId>, TId>
    {
        public abstract Maybe<FeatureCollection<TId>> Get(TId id, bool associations);

        public abstract Maybe<FeatureCollection<TId>> Get(TId id, IEnumerable<QueryCondition> filter, bool associations);

        public override Maybe<FeatureCollection<TId>> Get(TId id)
        {
            return Get(id, false);
        }

        public virtual bool ContainsAttribute(TId id, string name)
        {
            var featureCollection = Get(id);
            return featureCollection != null && featureCollection.HasValue
                && featureCollection.Value.Attributes.Any(attribute => attribute.Name == name);
        }
    }
}
