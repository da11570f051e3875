/*
 * Checks that GeoDatabaseRepository writes a GeodatabaseEntity to a .gdb folder and reads it back.
 * The input built by Drawing() holds a roads table, a table with neither attributes nor features,
 * and a wells table with one point carrying a double and a bool. Values read back as text, and
 * tables without features are dropped. Further tests cover Update, Remove, refused column types
 * and nulls.
 */
using System;
using System.IO;
using System.Linq;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.Provider.ThinkGeoExtension;
using Xunit;
using Attribute = LANNOLOR.Services.GIS.Attribute;

namespace ThinkGeoExtension.Tests
{
    public class GeoDatabaseRepositoryTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folder.
        /// </summary>
        private readonly string _geodatabase = Path.Combine(TestFiles.NewFolder(), "drawing.gdb");

        private GeodatabaseEntity Drawing()
        {
            var entity = new GeodatabaseEntity(_geodatabase);
            entity.FeatureCollections.Add(TestFiles.Roads("roads"));
            entity.TableNames.Add("roads");
            entity.FeatureCollections.Add(new FeatureCollection<string>("empty", "empty", null));
            entity.TableNames.Add("empty");
            var wells = new FeatureCollection<string>("wells", "wells", null);
            wells.Attributes.Add(new Attribute("DEPTH", typeof(double), 0));
            wells.Attributes.Add(new Attribute("DRY", typeof(bool), 0));
            var well = new Feature(new Point(new Position(3, 4)));
            well.AttributeValues.Add("DEPTH", 12.5);
            well.AttributeValues.Add("DRY", true);
            wells.Features.Add(well);
            entity.FeatureCollections.Add(wells);
            entity.TableNames.Add("wells");
            return entity;
        }

        [Fact]
        public void Add_ThenGetAndGetAll_GiveEveryTableWithAFeature()
        {
            var repository = new GeoDatabaseRepository(_geodatabase);

            repository.Add(Drawing());

            var drawing = repository.Get(_geodatabase).Value;
            // The empty table is not written, so only two table names come back.
            Assert.Equal(new[] { "roads", "wells" }, drawing.TableNames);
            var roads = drawing.FeatureCollections[0];
            Assert.Equal(new[] { ("NAME", typeof(string)), ("ID", typeof(int)) }, roads.Attributes.Select(attribute => (attribute.Name, attribute.DataType)));
            Assert.Equal(new object[] { "b", "2" }, roads.Features[1].AttributeValues.Values);
            Assert.Equal(new[] { 0.0, 5, 10, 6 }, ((LineString)roads.Features[1].Geometry).Coordinates.SelectMany(position => new[] { position.X, position.Y }));
            var well = Assert.Single(drawing.FeatureCollections[1].Features);
            Assert.Equal(typeof(double), drawing.FeatureCollections[1].Attributes[0].DataType);
            // Values return as text: the double 12.5 as "12.5" and the bool true as "1".
            Assert.Equal((3.0, 4.0, "12.5", "1"), (((Point)well.Geometry).Coordinates.X, ((Point)well.Geometry).Coordinates.Y, well.AttributeValues["DEPTH"], well.AttributeValues["DRY"]));
            Assert.Equal(drawing.TableNames, Assert.Single(repository.GetAll()).TableNames);
        }

        [Fact]
        public void Update_RewritesTheGeodatabaseAndRemove_DeletesIt()
        {
            var repository = new GeoDatabaseRepository(_geodatabase);
            var drawing = Drawing();
            repository.Add(drawing);
            drawing.FeatureCollections[0].Features.RemoveAt(0);

            repository.Update(drawing);
            drawing.FeatureCollections[0].Attributes.Add(new Attribute("PRICE", typeof(decimal), 0));
            // A decimal column cannot be written, so this Update throws and the geodatabase keeps
            // the one-feature version from the earlier Update.
            Assert.Throws<Exception>(() => repository.Update(drawing));

            Assert.Single(repository.Get(_geodatabase).Value.FeatureCollections[0].Features);
            repository.Remove(_geodatabase);
            Assert.False(Directory.Exists(_geodatabase));
        }

        [Fact]
        public void Add_WritesANullAsItsTypeSentinel()
        {
            var repository = new GeoDatabaseRepository(_geodatabase);
            var drawing = Drawing();
            drawing.FeatureCollections[0].Features[0].AttributeValues["NAME"] = null;
            drawing.FeatureCollections[0].Features[0].AttributeValues["ID"] = DBNull.Value;
            drawing.FeatureCollections[2].Features[0].AttributeValues["DEPTH"] = null;

            repository.Add(drawing);

            var written = repository.Get(_geodatabase).Value.FeatureCollections;
            // A null string reads back as "" and a DBNull int as Int32.MinValue; written[1] is
            // wells because the empty table was dropped, and its null double reads back as -1e+20.
            Assert.Equal(new object[] { "", Int32.MinValue.ToString() }, written[0].Features[0].AttributeValues.Values);
            Assert.Equal((-1e+20).ToString(), written[1].Features[0].AttributeValues["DEPTH"]);
        }
    }
}
