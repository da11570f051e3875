using System;

namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// A column of a feature collection. Length 0 leaves the width to the writer.
    /// </summary>
    public class Attribute
    {
        public Attribute(string name, Type dataType, int length)
        {
            Name = name;
            DataType = dataType;
            Length = length;
        }

        public string Name { get; private set; }

        public Type DataType { get; private set; }

        public int Length { get; private set; }
    }
}
