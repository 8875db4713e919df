using System;
using System.Globalization;

namespace dmslib
{
    public static class ConvertDouble
    {
        /// <summary>
        /// Reads a number written with '.' or ',' as its decimal separator.
        /// </summary>
        public static bool TryConvertToDouble(string text, out double value)
        {
            return double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public static double ToDouble(double value, int digits)
        {
            return Math.Round(value, digits);
        }
    }

    /// <summary>
    /// How values are shown.
    /// </summary>
    public class DataExportOptionsType
    {
        public enum SettingsType { Programs }

        /// <summary>Decimals of the values shown in the programs.</summary>
        public int DigitsPrograms = 3;

        public DataExportOptionsType(MainData mainData, SettingsType settingsType)
        {
        }
    }
}
