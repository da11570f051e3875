/*
 * Builds test fixtures: an in-memory two-road feature collection tagged with a WGS 1984
 * projection, new empty temp folders, and DXF files written from compact text. WriteDxf calls
 * NewFolder, so each DXF lands in its own new folder.
 */
using System;
using System.IO;
using System.Linq;
using LANNOLOR.Services.GIS;
using Attribute = LANNOLOR.Services.GIS.Attribute;

namespace ThinkGeoExtension.Tests
{
    internal static class TestFiles
    {
        public const string Wgs84 = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";

        /// <summary>
        /// Two roads, "a" from (0,0) to (10,1) and "b" from (0,5) to (10,6), with a NAME and an ID.
        /// </summary>
        public static FeatureCollection<string> Roads(string id)
        {
            var roads = new FeatureCollection<string>(id, "roads", null);
            roads.Attributes.Add(new Attribute("NAME", typeof(string), 20));
            roads.Attributes.Add(new Attribute("ID", typeof(ulong), 8));
            roads.Metadata["Projection"] = Wgs84;
            // Each tuple holds the NAME, the ID, and the y where the line starts; the line ends
            // one unit higher at x = 10.
            foreach (var road in new[] { Tuple.Create("a", 1UL, 0.0), Tuple.Create("b", 2UL, 5.0) })
            {
                var line = new LineString();
                line.Coordinates.Add(new Position(0, road.Item3));
                line.Coordinates.Add(new Position(10, road.Item3 + 1));
                var feature = new Feature(line);
                feature.AttributeValues.Add("NAME", road.Item1);
                feature.AttributeValues.Add("ID", road.Item2);
                roads.Features.Add(feature);
            }
            return roads;
        }

        public static string NewFolder()
        {
            // The "N" GUID format gives 32 hex digits with no hyphens, so each call yields a
            // distinct folder; nothing here deletes it.
            var path = Path.Combine(Path.GetTempPath(), "thinkgeoextension-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Writes a DXF from lines of "code value", one group a line.
        /// </summary>
        public static string WriteDxf(string groups)
        {
            var path = Path.Combine(NewFolder(), "drawing.dxf");
            // Lines are trimmed and blank ones dropped, then split at the first space only, so "1
            // my text" writes code 1 and value "my text", while "999" alone writes code 999 with
            // an empty value.
            File.WriteAllText(path, string.Concat(groups.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0)
                .Select(line => line.IndexOf(' ') < 0 ? line + "\n\n" : line.Substring(0, line.IndexOf(' ')) + "\n" + line.Substring(line.IndexOf(' ') + 1) + "\n")));
            return path;
        }
    }
}
