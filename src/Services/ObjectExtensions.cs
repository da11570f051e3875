using System;
using System.Globalization;

namespace LANNOLOR.Services
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// The value's text in the invariant culture; an object with no text of its own gives its
        /// type's full name.
        /// </summary>
        public static string ToStandardString(this object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
