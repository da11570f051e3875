/*
 * Several lines, each its own list of positions, filled in place through Coordinates.
 */
using System.Collections.Generic;

namespace LANNOLOR.Services.GIS
{
    public class MultiLineString : Geometry
    {
        private readonly List<List<Position>> _coordinates = new List<List<Position>>();

        public IList<List<Position>> Coordinates
        {
            get { return _coordinates; }
        }
    }
}
