/*
 * A line geometry; callers fill the position list in place through Coordinates.
 */
using System.Collections.Generic;

namespace LANNOLOR.Services.GIS
{
    public class LineString : Geometry
    {
        private readonly List<Position> _coordinates = new List<Position>();

        public IList<Position> Coordinates
        {
            get { return _coordinates; }
        }
    }
}
