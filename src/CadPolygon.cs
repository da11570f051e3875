/*
 * Carries one polygon entity: handle, layer name, entity type and ring vertices as parallel X and
 * Y lists, plus CadProperty fields.
 */
using System;
using System.Collections.Generic;

namespace LANNOLOR.Services.Provider.ThinkGeoExtension
{
    public class CadPolygon : CadProperty
    {
        public UInt64 Handle;
        public string Layer;
        public string EntityType;
        /// <summary>
        /// The repository reads these in list order into one ring, indexing YList by XList's count,
        /// and adds no closing vertex.
        /// </summary>
        public List<double> XList;
        public List<double> YList;

        public CadPolygon()
        {
            Handle = 0;
            Layer = string.Empty;
            XList = new List<double>();
            YList = new List<double>();
        }
    }
}
