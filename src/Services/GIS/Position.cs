namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// A coordinate; Z is NaN when the position has none.
    /// </summary>
    public class Position
    {
        public Position(double x, double y) : this(x, y, double.NaN)
        {
        }

        public Position(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }

        public double Y { get; private set; }

        public double Z { get; private set; }
    }
}
