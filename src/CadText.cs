/*
 * Carries one text entity: handle, layer name, text, entity type and X/Y position. It does not
 * derive from CadProperty.
 */
using System;

namespace LANNOLOR.Services.Provider.ThinkGeoExtension
{
    public class CadText
    {
        public UInt64 Handle;
        public string Layer;
        public string Text;
        public string EntityType;
        public double X;
        public double Y;

        public CadText()
        {
            Handle = 0;
            Layer = string.Empty;
            Text = string.Empty;
            X = 0;
            Y = 0;
        }
    }
}
