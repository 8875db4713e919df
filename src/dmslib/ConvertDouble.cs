using System;
using System.Globalization;
using System.IO;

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
    /// How values are shown: the DMS's data-export options, read from its config folder.
    /// </summary>
    public class DataExportOptionsType
    {
        public enum SettingsType { Programs }

        /// <summary>Decimals of the values shown in the programs.</summary>
        public int DigitsPrograms = 3;

        public DataExportOptionsType()
        {
        }

        public DataExportOptionsType(MainData mainData, SettingsType settingsType)
        {
            var options = Serialization.DeserializeObject<DataExportOptionsType>(Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, Globals.dataExportOptionsFileName));
            if (options != null)
                DigitsPrograms = options.DigitsPrograms;
        }
    }
}
