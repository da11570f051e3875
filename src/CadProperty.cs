/*
 * Base for point, line and polygon entities; the repository parses XData and ExtensionDictionary
 * as XML.
 */
using System;

namespace LANNOLOR.Services.Provider.ThinkGeoExtension
{
    public class CadProperty
    {
        public String Attribute = string.Empty;
        public String XData = string.Empty;
        public String ExtensionDictionary = string.Empty;

        public CadProperty()
        {
        }
    }
}
