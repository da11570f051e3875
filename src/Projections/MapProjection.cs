using System;

namespace LANNOLOR.Projections
{
    public static class MapProjection
    {
        /// <summary>
        /// True when the WKT describes a local (LOCAL_CS) coordinate system, which has no place on
        /// the earth.
        /// </summary>
        public static bool IsLocal(string projection)
        {
            return projection.TrimStart().StartsWith("LOCAL_CS", StringComparison.OrdinalIgnoreCase);
        }
    }
}
