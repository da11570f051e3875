// Stand-in for the Teigha CAD SDK: the Teigha.Core types that CadDirect calls, points, point
// arrays, results and the system services that the SDK is started with.
using System.Collections.Generic;

namespace Teigha.Core
{
    public class OdRxSystemServices
    {
    }

    public class ExSystemServices : OdRxSystemServices
    {
    }

    public enum OdResult
    {
        eOk,
        eInvalidInput
    }

    public class OdGePoint2d
    {
        public double x { get; set; }

        public double y { get; set; }
    }

    public class OdGePoint3d
    {
        public OdGePoint3d()
        {
        }

        public OdGePoint3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double x { get; set; }

        public double y { get; set; }

        public double z { get; set; }
    }

    public class OdGePoint3dArray : List<OdGePoint3d>
    {
    }

    public class OdGePoint2dArray : List<OdGePoint2d>
    {
    }

    public class OdGeDoubleArray : List<double>
    {
    }
}
