using System.Collections.Generic;

namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// Polygons, each as its rings with the outer ring first.
    /// </summary>
    public class MultiPolygon : Geometry
    {
        private readonly List<List<List<Position>>> _coordinates = new List<List<List<Position>>>();

        public IList<List<List<Position>>> Coordinates
        {
            get { return _coordinates; }
        }
    }
}
