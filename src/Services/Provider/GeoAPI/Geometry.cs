/*
 * Maps each of the six GIS geometry kinds to its NetTopologySuite counterpart and back. FromWkb
 * parses bytes with WKBReader and switches on the type of the result. It builds positions through
 * ToPosition and rings through AddRings. ToGeoAPIGeometry goes the other way through one shared
 * factory. It turns positions into CoordinateZ values, and in ToPolygon it turns rings into closed
 * linear rings. A geometry of any other kind, such as a GeometryCollection, throws
 * NotSupportedException in either direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using GIS = LANNOLOR.Services.GIS;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;

namespace LANNOLOR.Services.Provider.GeoAPI
{
    /// <summary>
    /// Converts between the framework's GIS geometries and NetTopologySuite's, which read and write
    /// well-known binary.
    /// </summary>
    public static class Geometry
    {
        /// <summary>
        /// A default GeometryFactory uses floating precision and SRID 0, so every geometry built
        /// here carries no spatial reference.
        /// </summary>
        private static readonly GeometryFactory Factory = new GeometryFactory();

        /// <summary>
        /// The GIS geometry of a WKB, with z where the WKB has it.
        /// </summary>
        public static GIS.Geometry FromWkb(byte[] wkb)
        {
            var geometry = new WKBReader().Read(wkb);
            switch (geometry)
            {
                case NetTopologySuite.Geometries.Point point:
                    return new GIS.Point(ToPosition(point.Coordinate));
                case NetTopologySuite.Geometries.LineString lineString:
                    var gisLineString = new GIS.LineString();
                    AddPositions(gisLineString.Coordinates, lineString.Coordinates);
                    return gisLineString;
                case NetTopologySuite.Geometries.Polygon polygon:
                    var gisPolygon = new GIS.Polygon();
                    AddRings(gisPolygon.Coordinates, polygon);
                    return gisPolygon;
                case NetTopologySuite.Geometries.MultiPoint multiPoint:
                    var gisMultiPoint = new GIS.MultiPoint();
                    AddPositions(gisMultiPoint.Coordinates, multiPoint.Coordinates);
                    return gisMultiPoint;
                case NetTopologySuite.Geometries.MultiLineString multiLineString:
                    var gisMultiLineString = new GIS.MultiLineString();
                    foreach (NtsGeometry part in multiLineString.Geometries)
                    {
                        // Each part becomes one position list. For example, two lines of 3 and 4
                        // points give two lists of 3 and 4 positions.
                        gisMultiLineString.Coordinates.Add(part.Coordinates.Select(ToPosition).ToList());
                    }
                    return gisMultiLineString;
                case NetTopologySuite.Geometries.MultiPolygon multiPolygon:
                    var gisMultiPolygon = new GIS.MultiPolygon();
                    foreach (NtsGeometry part in multiPolygon.Geometries)
                    {
                        var rings = new List<List<GIS.Position>>();
                        // The parts of a MultiPolygon are Polygons, so the cast holds. Each part's
                        // rings go into their own list, exterior ring first.
                        AddRings(rings, (NetTopologySuite.Geometries.Polygon)part);
                        gisMultiPolygon.Coordinates.Add(rings);
                    }
                    return gisMultiPolygon;
                default:
                    // GeometryType gives NetTopologySuite's name for the type, for example
                    // GeometryCollection.
                    throw new NotSupportedException("Geometry type " + geometry.GeometryType + " is not supported.");
            }
        }

        /// <summary>
        /// The NetTopologySuite geometry of a GIS geometry. A polygon ring that does not end on its
        /// first position is closed there.
        /// </summary>
        public static NtsGeometry ToGeoAPIGeometry(GIS.Geometry geometry)
        {
            switch (geometry)
            {
                case GIS.Point point:
                    return Factory.CreatePoint(ToCoordinate(point.Coordinates));
                case GIS.LineString lineString:
                    return Factory.CreateLineString(ToCoordinates(lineString.Coordinates));
                case GIS.Polygon polygon:
                    return ToPolygon(polygon.Coordinates);
                case GIS.MultiPoint multiPoint:
                    // CreateMultiPointFromCoords wraps each coordinate in its own point, keeping
                    // the order of the positions.
                    return Factory.CreateMultiPointFromCoords(ToCoordinates(multiPoint.Coordinates));
                case GIS.MultiLineString multiLineString:
                    // Each GIS part becomes its own LineString before the parts are combined into
                    // one MultiLineString.
                    return Factory.CreateMultiLineString(multiLineString.Coordinates
                        .Select(part => Factory.CreateLineString(ToCoordinates(part))).ToArray());
                case GIS.MultiPolygon multiPolygon:
                    return Factory.CreateMultiPolygon(multiPolygon.Coordinates.Select(ToPolygon).ToArray());
                default:
                    throw new NotSupportedException("Geometry type " + geometry.Type + " is not supported.");
            }
        }

        private static GIS.Position ToPosition(Coordinate coordinate)
        {
            // A coordinate read from 2D WKB reports Z as NaN, which Position also uses to mean no
            // Z.
            return new GIS.Position(coordinate.X, coordinate.Y, coordinate.Z);
        }

        private static void AddPositions(IList<GIS.Position> positions, IEnumerable<Coordinate> coordinates)
        {
            foreach (var coordinate in coordinates)
            {
                positions.Add(ToPosition(coordinate));
            }
        }

        private static void AddRings(IList<List<GIS.Position>> rings, NetTopologySuite.Geometries.Polygon polygon)
        {
            // The exterior ring is added first and then each hole in order, so index 0 is always
            // the outer ring, which ToPolygon relies on when converting back.
            rings.Add(polygon.ExteriorRing.Coordinates.Select(ToPosition).ToList());
            foreach (var hole in polygon.InteriorRings)
            {
                rings.Add(hole.Coordinates.Select(ToPosition).ToList());
            }
        }

        private static Coordinate ToCoordinate(GIS.Position position)
        {
            // This always makes a CoordinateZ. A position with no Z therefore gives a coordinate
            // whose Z is NaN rather than a plain 2D coordinate.
            return new CoordinateZ(position.X, position.Y, position.Z);
        }

        private static Coordinate[] ToCoordinates(IEnumerable<GIS.Position> positions)
        {
            return positions.Select(ToCoordinate).ToArray();
        }

        private static NetTopologySuite.Geometries.Polygon ToPolygon(IEnumerable<List<GIS.Position>> rings)
        {
            var linearRings = rings.Select(ring =>
            {
                var coordinates = ToCoordinates(ring).ToList();
                // Closure is tested on X and Y only. For example, the ring (0,0),(1,0),(1,1) ends
                // away from its start, so (0,0) is copied onto the end, giving four points. A ring
                // whose ends differ only in Z is left as it is, and an empty ring is passed
                // through unchanged.
                if (coordinates.Count > 0 && !coordinates[0].Equals2D(coordinates[coordinates.Count - 1]))
                {
                    // Copy makes a separate coordinate, so the first and last points of the ring
                    // are not the same object.
                    coordinates.Add(coordinates[0].Copy());
                }
                return Factory.CreateLinearRing(coordinates.ToArray());
            }).ToArray();
            // The first ring becomes the shell and the rest become holes. The ring list therefore
            // must not be empty, since element 0 is read.
            return Factory.CreatePolygon(linearRings[0], linearRings.Skip(1).ToArray());
        }
    }
}
