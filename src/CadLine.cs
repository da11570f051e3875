/*
 * Carries one line entity: its handle, layer name, entity type and vertices as parallel X and Y
 * lists, plus the CadProperty text fields.
 */
using System;
using System.Collections.Generic;

namespace LANNOLOR.Services.Provider.ThinkGeoExtension
{
    public class CadLine : CadProperty
    {
        public UInt64 Handle;
        public string Layer;
        public string EntityType;
        /// <summary>
        /// The repository pairs XList[i] with YList[i] and counts by XList, so YList must be at
        /// least as long.
        /// </summary>
        public List<double> XList;
        public List<double> YList;

        public CadLine()
        {
            Handle = 0;
            Layer = string.Empty;
            XList = new List<double>();
            YList = new List<double>();
        }
    }
}
