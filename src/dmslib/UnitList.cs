using System;
using System.Collections.Generic;
using System.IO;
using dct;

namespace dmslib
{
    /// <summary>
    /// The units folder's UnitList.txt: one unit a line, "id;name;connection type;COM port".
    /// </summary>
    public class UnitList
    {
        public enum Connections { Usb, CPCOM, Modbus }

        /// <summary>
        /// Adds the file's units to the list; "true", or the reason it can't be read.
        /// </summary>
        public string ReadFromFile(string path, List<UnitListType> unitList, LngDictionary dictionary)
        {
            if (!File.Exists(path))
                return "File not found: " + path;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            // Units are added as they are read. The list is not cleared first, and a bad line
            // returns with the earlier units already added.
            for (int i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i]))
                    continue;
                string[] fields = lines[i].Split(';');
                // Three fields are needed, and the COM port may be left off, giving "". The line
                // number in the message counts from 1.
                if (fields.Length < 3 || string.IsNullOrWhiteSpace(fields[0]))
                    return path + ", line " + (i + 1) + ": id;name;connection type;COM port expected";
                unitList.Add(new UnitListType
                {
                    id = fields[0].Trim(),
                    name = fields[1].Trim(),
                    nameTranslation = dictionary.Translate(fields[1].Trim()),
                    connectionType = fields[2].Trim(),
                    comPortName = fields.Length > 3 ? fields[3].Trim() : ""
                });
            }
            return "true";
        }

        /// <summary>
        /// Sorts by id: numbers first, numerically, then the other ids, ordinally.
        /// </summary>
        public void SortByID(List<UnitListType> unitList)
        {
            unitList.Sort((a, b) =>
            {
                bool aIsNumber = int.TryParse(a.id, out int x), bIsNumber = int.TryParse(b.id, out int y);
                // "10", "2", "B" and "A1" sort as 2, 10, A1, B.
                return aIsNumber && bIsNumber ? x.CompareTo(y) : aIsNumber != bIsNumber ? bIsNumber.CompareTo(aIsNumber) : string.CompareOrdinal(a.id, b.id);
            });
        }

        /// <summary>
        /// The connection a unit's connection type names; Usb where it names none.
        /// </summary>
        public static Connections GetConnection(string connectionType)
        {
            Connections connection;
            // Case-insensitive, and a numeric string such as "2" also parses, giving Modbus. Null,
            // empty or unknown names give Usb.
            if (Enum.TryParse(connectionType, true, out connection))
                return connection;
            return Connections.Usb;
        }
    }
}
