/*
 * Carries one point entity: handle, layer name, entity type and a single X/Y position, plus the
 * CadProperty text fields.
 */
using System;


namespace LANNOLOR.Services.Provider.ThinkGeoExtension
{
    public class CadPoint : CadProperty
    {
        public UInt64 Handle;
        public string Layer;
        public string EntityType;
        public double X;
        public double Y;

        public CadPoint()
        {
            Handle = 0;
            Layer = string.Empty;
            X = 0;
            Y = 0;
        }
    }
}
