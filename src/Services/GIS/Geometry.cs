namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// A geometry; Type is the kind's name: Point, LineString, Polygon, MultiPoint, MultiLineString
    /// or MultiPolygon.
    /// </summary>
    public abstract class Geometry
    {
        public string Type
        {
            get { return GetType().Name; }
        }
    }
}
