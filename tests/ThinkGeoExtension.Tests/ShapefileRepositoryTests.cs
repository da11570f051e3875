/*
 * Checks ShapefileRepository against shapefiles in a fresh folder for each test. Add writes a
 * FeatureCollection whose id is like "roads.shp" together with a UTF-8 .cpg, and Get and GetAll
 * read the files back with text values. Update, Remove, filtering and attribute lookup work on
 * those same files. The encoding test builds its file through ShapeFileFeatureSource with an
 * explicit encoding, then edits the .dbf header and the .cpg to see which of them decides how text
 * is read.
 */
using System;
using System.IO;
using System.Linq;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.Provider.ThinkGeoExtension;
using ThinkGeo.MapSuite.Core;
using Xunit;
using Feature = LANNOLOR.Services.GIS.Feature;
using LineString = LANNOLOR.Services.GIS.LineString;

namespace ThinkGeoExtension.Tests
{
    public class ShapefileRepositoryTests
    {
        private readonly string _folder = TestFiles.NewFolder();

        [Fact]
        public void Add_ThenGet_GivesGeometryValuesAndProjection()
        {
            var repository = new ShapefileRepository(_folder);

            repository.Add(TestFiles.Roads("roads.shp"));

            var roads = repository.Get("roads.shp").Value;
            // The collection name drops the .shp extension used in its id.
            Assert.Equal("roads", roads.Name);
            Assert.Equal(new[] { "NAME", "ID" }, roads.Attributes.Select(attribute => attribute.Name));
            // The numeric ID 2 comes back as the text "2", as every value does.
            Assert.Equal(new object[] { "b", "2" }, roads.Features[1].AttributeValues.Values);
            var line = (LineString)roads.Features[1].Geometry;
            Assert.Equal(new[] { 0.0, 5, 10, 6 }, line.Coordinates.SelectMany(position => new[] { position.X, position.Y }));
            Assert.Equal(TestFiles.Wgs84, roads.Metadata["Projection"]);
            Assert.Equal("UTF-8", File.ReadAllText(Path.Combine(_folder, "roads.cpg")));
            Assert.True(repository.Contains("roads.shp"));
        }

        [Fact]
        public void GetAll_ReadsEveryShapefileUnderTheFolder()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "more"));
            new ShapefileRepository(_folder).Add(TestFiles.Roads("roads.shp"));
            new ShapefileRepository(Path.Combine(_folder, "more")).Add(TestFiles.Roads("streets.shp"));

            // GetAll also searches subfolders, so "streets" under "more" is found as well.
            var all = new ShapefileRepository(_folder).GetAll();

            Assert.Equal(new[] { "roads", "streets" }, all.Select(collection => collection.Name).OrderBy(name => name));
            Assert.All(all, collection => Assert.Equal(2, collection.Features.Count));
        }

        [Fact]
        public void ContainsAttribute_LooksAtTheColumns()
        {
            var repository = new ShapefileRepository(_folder);
            repository.Add(TestFiles.Roads("roads.shp"));

            Assert.True(repository.ContainsAttribute("roads.shp", "NAME"));
            Assert.False(repository.ContainsAttribute("roads.shp", "WIDTH"));
        }

        [Fact]
        public void Get_WithFilter_KeepsFeaturesThatEqualAnyConditionAndRefusesOtherOperators()
        {
            var repository = new ShapefileRepository(_folder);
            repository.Add(TestFiles.Roads("roads.shp"));

            // Conditions are joined by OR: NAME = "x" matches nothing and ID = 2 matches the
            // second road, so one feature is left.
            var filtered = repository.Get("roads.shp", new[] { new QueryCondition("NAME", QueryOperator.Equal, "x"), new QueryCondition("ID", QueryOperator.Equal, 2) }, false);

            Assert.Equal("b", Assert.Single(filtered.Value.Features).AttributeValues["NAME"]);
            var refused = Assert.Throws<Exception>(() => repository.Get("roads.shp", new[] { new QueryCondition("NAME", QueryOperator.GreaterThan, "a") }, false));
            Assert.Contains("Only QueryOperator equal allowed", refused.Message);
        }

        [Fact]
        public void Update_ReplacesTheShapefileAndRemove_DeletesIt()
        {
            var repository = new ShapefileRepository(_folder);
            var roads = TestFiles.Roads("roads.shp");
            repository.Add(roads);
            roads.Features.RemoveAt(0);

            repository.Update(roads);
            roads.Attributes.Add(new LANNOLOR.Services.GIS.Attribute("PRICE", typeof(decimal), 0));
            // A decimal column is refused, and the earlier Update, which dropped the first road,
            // stays on disk.
            Assert.Throws<Exception>(() => repository.Update(roads));

            Assert.Equal("b", Assert.Single(repository.Get("roads.shp").Value.Features).AttributeValues["NAME"]);
            repository.Remove("roads.shp");
            // Remove deletes every file of the shapefile, leaving the folder empty, and Get then
            // has no value.
            Assert.Empty(Directory.GetFiles(_folder));
            Assert.False(repository.Get("roads.shp").HasValue);
        }

        [Fact]
        public void TextEncoding_ComesFromTheCpgElseFromTheLanguageDriverByte()
        {
            var gbk = DbaseLocaleRegistry.GetEncoding(0x4D);
            var shapeFile = Path.Combine(_folder, "gbk.shp");
            // An empty point shapefile is created and one named feature is added through a
            // transaction, so the .dbf holds the name in gbk's encoding.
            ShapeFileFeatureSource.CreateShapeFile(ShapeFileType.Point, shapeFile, new[] { new DbfColumn("NAME", DbfColumnType.Character, 20, 0) }, gbk);
            var source = new ShapeFileFeatureSource(shapeFile, ShapeFileReadWriteMode.ReadWrite) { Encoding = gbk };
            source.Open();
            source.BeginTransaction();
            var road = new ThinkGeo.MapSuite.Core.Feature(new NetTopologySuite.Geometries.Point(1, 2).AsBinary());
            road.ColumnValues.Add("NAME", "道路");
            source.AddFeature(road);
            source.CommitTransaction();
            source.Close();
            var repository = new ShapefileRepository(shapeFile);

            // The header's language driver byte is replaced by another id while a .cpg is present;
            // the name still reads correctly, so the .cpg decides.
            SetLanguageDriver(shapeFile, 0x57);
            File.WriteAllText(Path.ChangeExtension(shapeFile, ".cpg"), "936");
            Assert.Equal("道路", repository.Get("gbk").Value.Features[0].AttributeValues["NAME"]);
            // With the original byte back and no .cpg, the header byte alone decides the encoding.
            SetLanguageDriver(shapeFile, 0x4D);
            File.Delete(Path.ChangeExtension(shapeFile, ".cpg"));
            Assert.Equal("道路", repository.Get("gbk").Value.Features[0].AttributeValues["NAME"]);
        }

        private static void SetLanguageDriver(string shapeFile, byte languageDriverId)
        {
            var dbf = Path.ChangeExtension(shapeFile, ".dbf");
            var bytes = File.ReadAllBytes(dbf);
            // Byte 29 of a dBase header holds the language driver id.
            bytes[29] = languageDriverId;
            File.WriteAllBytes(dbf, bytes);
        }

        [Fact]
        public void Add_WritesANullAsItsTypeSentinelAndEachValueWhole()
        {
            var repository = new ShapefileRepository(_folder);
            var roads = TestFiles.Roads("roads.shp");
            roads.Features[0].AttributeValues["NAME"] = null;
            roads.Features[0].AttributeValues["ID"] = DBNull.Value;
            roads.Features[1].AttributeValues["ID"] = 123456789012UL;
            roads.Attributes.Add(new LANNOLOR.Services.GIS.Attribute("WIDTH", typeof(double), 0));
            roads.Features[0].AttributeValues.Add("WIDTH", null);
            roads.Features[1].AttributeValues.Add("WIDTH", 2.5);
            roads.Attributes.Add(new LANNOLOR.Services.GIS.Attribute("LANES", typeof(int), 0));
            roads.Features[0].AttributeValues.Add("LANES", null);
            roads.Features[1].AttributeValues.Add("LANES", 2);
            roads.Attributes.Add(new LANNOLOR.Services.GIS.Attribute("NOTE", typeof(string), 0));
            roads.Features[0].AttributeValues.Add("NOTE", "new");
            roads.Features[1].AttributeValues.Add("NOTE", "old");

            repository.Add(roads);

            var features = repository.Get("roads.shp").Value.Features;
            // Nulls read back by column type: an empty NAME, "0" for the DBNull ID, -1E+20 for the
            // double WIDTH and Int32.MinValue for the int LANES; NOTE, added after the other
            // columns, keeps its value.
            Assert.Equal(new object[] { "", "0", "-1E+20", "-2147483648", "new" }, features[0].AttributeValues.Values);
            // The twelve-digit ulong ID comes back whole, not in exponent form, and 2.5 stays as
            // written.
            Assert.Equal(new object[] { "b", "123456789012", "2.5", "2", "old" }, features[1].AttributeValues.Values);
        }

        [Fact]
        public void Add_RefusesAnEmptyCollectionAndAGeometryTypeThatShapefilesDoNotHold()
        {
            var repository = new ShapefileRepository(_folder);
            var lines = new FeatureCollection<string>("lines.shp", "lines", null);
            // An empty collection is refused before anything is written.
            Assert.Throws<ArgumentException>(() => repository.Add(lines));
            lines.Features.Add(new Feature(new MultiLineString()));

            var refused = Assert.Throws<Exception>(() => repository.Add(lines));

            Assert.Equal("Not supported shapefile type by thinkgeo.", refused.Message);
            // The refused MultiLineString collection leaves no file behind.
            Assert.Empty(Directory.GetFiles(_folder));
        }
    }
}
