/*
 * Main returns 2 when it is not given exactly two arguments, 1 when the drawing yields no
 * collections, and 0 once both stores have been written and read back. Each collection is first
 * tried as a shapefile. If that fails, only that collection's shapefile is skipped, and a message
 * is printed. Every collection, whether or not its shapefile was written, still goes into the
 * geodatabase entity. That entity is saved once, through GeoDatabaseRepository.Update, after the
 * loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.Provider.ThinkGeoExtension;

namespace Example
{
    /// <summary>
    /// Reads a drawing with CadRepository, writes each of its collections to a shapefile and all of
    /// them into one file geodatabase, then reads both back.
    /// Usage: dotnet run --project example -- &lt;drawing.dxf&gt; &lt;output folder&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- <drawing.dxf> <output folder>");
                return 2;
            }
            var drawing = new CadRepository(args[0]);
            var collections = drawing.GetAll();
            // A null result is the only failure signal checked here, and the text printed for it
            // comes from the repository's ErrorMessage.
            if (collections == null)
            {
                Console.Error.WriteLine(drawing.ErrorMessage);
                return 1;
            }
            Console.WriteLine("Layers: " + string.Join(", ", drawing.GetAllLayers()));
            Print("Drawing", collections);

            Directory.CreateDirectory(args[1]);
            var shapefiles = new ShapefileRepository(args[1]);
            var geodatabase = new GeodatabaseEntity(Path.Combine(args[1], "drawing.gdb"));
            foreach (var collection in collections)
            {
                // The catch is per collection, so one collection that cannot be written as a
                // shapefile does not stop the loop or the geodatabase add below.
                try
                {
                    shapefiles.Add(collection);
                }
                catch (Exception e)
                {
                    Console.WriteLine("  " + collection.Id + " is not written to a shapefile: " + e.Message);
                }
                // FeatureCollections and TableNames are filled in step, with each collection's Id
                // used as its table name.
                geodatabase.FeatureCollections.Add(collection);
                geodatabase.TableNames.Add(collection.Id);
            }
            var geodatabases = new GeoDatabaseRepository(geodatabase.Id);
            geodatabases.Update(geodatabase);

            Print("Shapefiles in " + args[1], shapefiles.GetAll());
            // Value is read without checking HasValue, so Get must find the geodatabase that
            // Update wrote just above.
            Print("Geodatabase " + geodatabase.Id, geodatabases.Get(geodatabase.Id).Value.FeatureCollections);
            return 0;
        }

        private static void Print(string title, IEnumerable<FeatureCollection<string>> collections)
        {
            Console.WriteLine(title + ":");
            foreach (var collection in collections)
            {
                // FirstOrDefault gives null for a collection with no features, which prints "-" as
                // its type. Only the first feature's type is shown, even if later features differ.
                var first = collection.Features.FirstOrDefault();
                Console.WriteLine("  {0}: {1}, {2} features", collection.Name, first == null ? "-" : first.Geometry.Type, collection.Features.Count);
            }
        }
    }
}
