/*
 * A single-position geometry whose position is set only at construction.
 */
namespace LANNOLOR.Services.GIS
{
    public class Point : Geometry
    {
        public Point(Position coordinates)
        {
            Coordinates = coordinates;
        }

        public Position Coordinates { get; private set; }
    }
}
