using System.Collections.Generic;

namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// Rings of positions, the outer ring first and then the holes.
    /// </summary>
    public class Polygon : Geometry
    {
        private readonly List<List<Position>> _coordinates = new List<List<Position>>();

        public IList<List<Position>> Coordinates
        {
            get { return _coordinates; }
        }
    }
}
