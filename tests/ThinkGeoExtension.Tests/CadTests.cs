/*
 * Checks that CadDirect parses a DXF text drawing into one list per entity kind, and that
 * CadRepository regroups the model-space entities into feature collections named by layer and
 * kind. Most tests write the shared Drawing to a fresh file with TestFiles.WriteDxf and read it
 * back, so any edit to that text moves the expected values below. A missing or unreadable file
 * makes CadDirect.ReadFile return false and makes CadRepository return null with an ErrorMessage.
 */
using System.IO;
using System.Linq;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.Provider.ThinkGeoExtension;
using Xunit;

namespace ThinkGeoExtension.Tests
{
    public class CadTests
    {
        /// <summary>
        /// Layers 0 and ROADS; in model space a line with an empty Xrecord, a polyline and a hatch
        /// of five horizontal lines in a 10 x 10 square on ROADS, and on 0 a point with XData and an
        /// extension dictionary, a text, a solid and an insert of block B1, which holds a line and
        /// an attribute definition, with an attribute.
        /// </summary>
        internal const string Drawing = @"
            0 SECTION
            2 HEADER
            9 $ACADVER
            1 AC1015
            0 ENDSEC
            0 SECTION
            2 TABLES
            0 TABLE
            2 LAYER
            5 2
            0 LAYER
            5 10
            2 0
            0 LAYER
            5 11
            2 ROADS
            0 ENDTAB
            0 TABLE
            2 BLOCK_RECORD
            5 1
            0 BLOCK_RECORD
            5 1F
            2 *Model_Space
            0 BLOCK_RECORD
            5 20
            2 B1
            0 ENDTAB
            0 ENDSEC
            0 SECTION
            2 BLOCKS
            0 BLOCK
            5 21
            330 20
            2 B1
            0 ATTDEF
            5 22
            330 20
            8 0
            10 0
            20 0
            1 default
            2 TAG
            0 LINE
            5 24
            330 20
            8 ROADS
            10 0
            20 0
            11 1
            21 1
            0 ENDBLK
            5 23
            0 ENDSEC
            0 SECTION
            2 ENTITIES
            0 LINE
            5 30
            102 {ACAD_XDICTIONARY
            360 42
            102 }
            330 1F
            8 ROADS
            10 1
            20 2
            11 5
            21 6
            0 LWPOLYLINE
            5 31
            330 1F
            8 ROADS
            90 3
            10 0
            20 0
            10 10
            20 0
            10 10
            20 10
            0 POINT
            5 32
            102 {ACAD_XDICTIONARY
            360 40
            102 }
            330 1F
            8 0
            10 3
            20 4
            1001 APP
            1000 NAME
            1002 {
            1000 well
            1002 }
            1000 XY
            1002 {
            1040 1.5
            1070 7
            1002 }
            0 TEXT
            5 33
            330 1F
            8 0
            10 7
            20 8
            1 hello
            0 HATCH
            5 34
            330 1F
            8 ROADS
            2 USER
            70 0
            91 1
            92 2
            72 0
            73 1
            93 4
            10 0
            20 0
            10 10
            20 0
            10 10
            20 10
            10 0
            20 10
            97 0
            75 0
            76 0
            78 1
            53 0
            43 0
            44 0.5
            45 0
            46 2
            79 0
            0 SOLID
            5 35
            330 1F
            8 0
            10 0
            20 0
            11 1
            21 0
            12 0
            22 1
            13 1
            23 1
            0 INSERT
            5 36
            330 1F
            8 0
            66 1
            2 B1
            10 20
            20 30
            0 ATTRIB
            5 37
            330 36
            8 0
            10 20
            20 30
            1 V1
            2 TAG
            0 SEQEND
            5 38
            0 ENDSEC
            0 SECTION
            2 OBJECTS
            0 DICTIONARY
            5 C
            3 ACAD_GROUP
            350 D
            0 DICTIONARY
            5 D
            0 DICTIONARY
            5 40
            330 32
            3 PROPS
            360 41
            0 XRECORD
            5 41
            330 40
            100 AcDbXrecord
            280 1
            1 OWNER
            1 Smith
            1 AREA
            40 12.5
            0 DICTIONARY
            5 42
            330 30
            3 EMPTY
            360 43
            0 XRECORD
            5 43
            330 42
            100 AcDbXrecord
            280 1
            0 ENDSEC
            0 EOF";

        [Fact]
        public void ReadFile_FillsTheListsOfEveryEntityKind()
        {
            var cad = new CadDirect();

            // ReadFile reports success as a bool instead of throwing, and the lists checked below
            // are filled by this one call.
            Assert.True(cad.ReadFile(TestFiles.WriteDxf(Drawing)));

            Assert.Equal(new[] { "0", "ROADS" }, cad.LayerList.Select(layer => layer.Name));
            // Handles come from group code 5 read as hexadecimal, so the layer handles "10" and
            // "11" become 0x10 and 0x11 (16 and 17); the table's own handle "2" gives no layer.
            Assert.Equal(new ulong[] { 0x10, 0x11 }, cad.LayerList.Select(layer => layer.Handle));
            var line = Assert.Single(cad.LineList);
            Assert.Equal((0x30UL, "ROADS", "Line"), (line.Handle, line.Layer, line.EntityType));
            // Coordinates are kept as separate X and Y lists in vertex order: start (1,2) and end
            // (5,6) give XList {1,5} and YList {2,6}, which Concat joins into one sequence for the
            // comparison.
            Assert.Equal(new double[] { 1, 5, 2, 6 }, line.XList.Concat(line.YList));
            var polyline = Assert.Single(cad.PolyLineList);
            // The three LWPOLYLINE vertices (0,0), (10,0) and (10,10) come back as they are, with
            // no closing vertex added.
            Assert.Equal(new double[] { 0, 10, 10, 0, 0, 10 }, polyline.XList.Concat(polyline.YList));
            var point = Assert.Single(cad.PointList);
            Assert.Equal((0x32UL, "0", 3.0, 4.0), (point.Handle, point.Layer, point.X, point.Y));
            // XData becomes one B element per group value in file order, starting with the 1001
            // application name and keeping the 1002 braces, so the real 1.5 and the integer 7
            // appear as text.
            Assert.Equal("<XData><BufferList><B>APP</B><B>NAME</B><B>{</B><B>well</B><B>}</B><B>XY</B><B>{</B><B>1.5</B><B>7</B><B>}</B></BufferList></XData>", point.XData);
            // The point's 360 handle 40 leads to the dictionary whose PROPS entry points at
            // Xrecord 41; that record's 100 and 280 values are left out, and each group 1 or 40
            // value becomes one R element.
            Assert.Equal("<ExtensionDictionary RecordName='PROPS'><R>OWNER</R><R>Smith</R><R>AREA</R><R>12.5</R></ExtensionDictionary>", point.ExtensionDictionary);
            // The line and the attribute definition of block B1 are not model space.
            Assert.Equal("hello", Assert.Single(cad.TextList).Text);
            // Hatches and solids both land in PolygonList, and ordering by type keeps the check
            // independent of the list order.
            Assert.Equal(new[] { "Hatch", "Solid" }, cad.PolygonList.Select(polygon => polygon.EntityType).OrderBy(type => type));
            var hatch = cad.PolygonList.Single(polygon => polygon.EntityType == "Hatch");
            // The hatch gives the four vertices of its boundary path, (0,0), (10,0), (10,10) and
            // (0,10), not its five pattern lines, and its ring is not closed.
            Assert.Equal(new double[] { 0, 10, 10, 0, 0, 0, 10, 10 }, hatch.XList.Concat(hatch.YList));
            var solid = cad.PolygonList.Single(polygon => polygon.EntityType == "Solid");
            // The solid's corners keep their stored order 10/20, 11/21, 12/22, 13/23, so (0,0),
            // (1,0), (0,1), (1,1) form a crossing ring rather than a square outline.
            Assert.Equal(new double[] { 0, 1, 0, 1, 0, 0, 1, 1 }, solid.XList.Concat(solid.YList));
            var insert = Assert.Single(cad.BlockReferencePointList);
            Assert.Equal((0x36UL, 20.0, 30.0), (insert.Handle, insert.X, insert.Y));
            // The ATTRIB that follows the INSERT, which is flagged by group 66, supplies V1, and
            // the "default" of the attribute definition in block B1 does not appear.
            Assert.Equal("<Attributes><Attribute>V1</Attribute></Attributes>", insert.Attribute);
        }

        [Fact]
        public void ReadFile_DrawingWithOnlyAnEntitiesSection_ReadsItsEntities()
        {
            var cad = new CadDirect();

            // No HEADER, TABLES or handles are present, yet the entity is read and its layer name
            // is taken straight from group 8.
            Assert.True(cad.ReadFile(TestFiles.WriteDxf("0 SECTION\n2 ENTITIES\n0 LINE\n8 A\n10 0\n20 0\n11 1\n21 1\n0 ENDSEC\n0 EOF")));

            Assert.Equal("A", Assert.Single(cad.LineList).Layer);
        }

        [Fact]
        public void ReadFile_MissingOrUnreadableFile_ReturnsFalse()
        {
            // A file that exists but cannot be read as a drawing.
            var dwg = Path.Combine(TestFiles.NewFolder(), "drawing.dwg");
            File.WriteAllBytes(dwg, new byte[] { 0x41, 0x43, 0x31, 0x30, 0x31, 0x35, 0, 0, 0, 0, 0, 6, 1 });

            // Both the missing path and the unreadable content make ReadFile return false rather
            // than throw.
            Assert.False(new CadDirect().ReadFile(dwg + ".missing"));
            Assert.False(new CadDirect().ReadFile(dwg));
        }

        [Fact]
        public void CadRepository_GivesOneCollectionALayerAndEntityKind()
        {
            var repository = new CadRepository(TestFiles.WriteDxf(Drawing));

            // Each id joins a layer name and an entity kind; the text and the insert get no
            // collection, and no id is made for a kind that a layer lacks, so exactly five ids
            // come out.
            Assert.Equal(new[] { "0_Point", "0_Solid", "ROADS_Line", "ROADS_Polyline", "ROADS_Hatch" }, repository.GetIds());
            Assert.Equal(new[] { "0", "ROADS" }, repository.GetAllLayers());
            var points = repository.Get("0_Point").Value;
            // After ID and LAYER, each XData group becomes columns: the one-value NAME group gives
            // NAME, the two-value XY group gives XY_1 and XY_2, and each name/value pair of the
            // PROPS Xrecord gives PROPS_ plus that name.
            Assert.Equal(new[] { "ID", "LAYER", "NAME", "XY_1", "XY_2", "PROPS_OWNER", "PROPS_AREA" }, points.Attributes.Select(a => a.Name));
            var point = Assert.Single(points.Features);
            Assert.Equal("Point", point.Geometry.Type);
            Assert.Equal((3.0, 4.0), (((Point)point.Geometry).Coordinates.X, ((Point)point.Geometry).Coordinates.Y));
            // ID keeps the handle as a ulong, LAYER holds the collection id rather than the layer
            // name, and the XData and Xrecord values stay text.
            Assert.Equal(new object[] { 0x32UL, "0_Point", "well", "1.5", "7", "Smith", "12.5" }, point.AttributeValues.Values);
            var hatch = Assert.Single(repository.GetAll().Single(collection => collection.Id == "ROADS_Hatch").Features);
            // In the collection, the hatch is a polygon of one ring holding its four boundary
            // vertices, still not closed.
            Assert.Equal(4, Assert.Single(((Polygon)hatch.Geometry).Coordinates).Count);
            Assert.Equal(2, ((LineString)repository.Get("ROADS_Line", new QueryCondition[0], false).Value.Features[0].Geometry).Coordinates.Count);
            // An id that names no collection gives an empty result, unlike an unreadable drawing,
            // which gives null.
            Assert.False(repository.Get("ROADS_Point").HasValue);
        }

        [Fact]
        public void CadRepository_HatchWrittenToAShapefile_ReadsBackAsItsOneRing()
        {
            var shapefiles = new ShapefileRepository(TestFiles.NewFolder());

            shapefiles.Add(new CadRepository(TestFiles.WriteDxf(Drawing)).Get("ROADS_Hatch").Value);

            var hatch = Assert.Single(shapefiles.Get("ROADS_Hatch.shp").Value.Features);
            // Written to a shapefile and read back, the four-vertex ring comes back with five
            // coordinates, the first one repeated at the end.
            Assert.Equal(5, Assert.Single(((Polygon)hatch.Geometry).Coordinates).Count);
        }

        [Fact]
        public void CadRepository_DrawingThatCannotBeRead_GivesNullAndErrorMessageUntilItCanBe()
        {
            var missingFile = Path.Combine(TestFiles.NewFolder(), "missing.dxf");
            var missing = new CadRepository(missingFile);
            var notDxf = Path.Combine(TestFiles.NewFolder(), "drawing.dwg");
            File.WriteAllText(notDxf, "AC1015 not a drawing");
            var unreadable = new CadRepository(notDxf);

            // A missing file makes GetAll return null and puts its path into ErrorMessage instead
            // of throwing.
            Assert.Null(missing.GetAll());
            Assert.Equal("File not exist: " + missingFile, missing.ErrorMessage);
            Assert.Null(unreadable.Get("0_Point"));
            Assert.Equal("Error: cannot read file.", unreadable.ErrorMessage);
            Assert.Null(unreadable.GetAll());
            // Once the file exists, the same repository reads it, so an earlier failure is not
            // remembered between calls.
            File.Copy(TestFiles.WriteDxf(Drawing), missingFile);
            Assert.Equal(5, missing.GetAll().Count());
        }
    }
}
