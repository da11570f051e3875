/*
 * Holds one CAD layer's handle and name; the repository groups entities by matching this name.
 */
using System;

namespace LANNOLOR.Services.Provider.ThinkGeoExtension
{
    public class CadLayer
    {
        public UInt64 Handle;
        public string Name;

        public CadLayer()
        {
            Handle = 0;
            Name = string.Empty;
        }
    }
}
