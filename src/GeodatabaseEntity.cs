/*
 * Holds a whole geodatabase in memory, keyed by the path passed to the constructor. It keeps
 * feature collections and the table names that pair with them by index, as the repository's Get
 * fills them and Add reads them.
 */
using LANNOLOR.Services.GIS;
using System.Collections.Generic;

namespace LANNOLOR.Services.Provider.ThinkGeoExtension
{
    public class GeodatabaseEntity : BaseEntity<string>
    {
        private readonly List<FeatureCollection<string>> _featureCollections = new List<FeatureCollection<string>>();
        private readonly List<string> _tableNames = new List<string>();

        public GeodatabaseEntity(string geoFileName) : base(geoFileName)
        {
            
        }


        public List<FeatureCollection<string>> FeatureCollections
        {
            get { return _featureCollections; }
        }

        public List<string> TableNames
        {
            get { return _tableNames; }
        }
    }
}
