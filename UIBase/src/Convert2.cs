namespace UIBase
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Conversions in the invariant culture, for values read from or written to files.
    /// </summary>
    public static class Convert2
    {
        public static long ToInt64(string value)
        {
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public static double ToDouble(string value)
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public static string ToString(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
