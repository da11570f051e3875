// Stand-in for the ThinkGeo Map Suite GIS SDK (ThinkGeo.MapSuite.Core): the transaction that the
// feature sources share. Added features are written at commit; a rollback discards them.
using System.Collections.Generic;

namespace ThinkGeo.MapSuite.Core
{
    public abstract class FeatureSource
    {
        private readonly List<Feature> _addedFeatures = new List<Feature>();

        public void BeginTransaction()
        {
            _addedFeatures.Clear();
        }

        public void AddFeature(Feature feature)
        {
            _addedFeatures.Add(feature);
        }

        public void CommitTransaction()
        {
            Commit(_addedFeatures);
            _addedFeatures.Clear();
        }

        public void RollbackTransaction()
        {
            _addedFeatures.Clear();
        }

        protected abstract void Commit(IList<Feature> addedFeatures);
    }
}
