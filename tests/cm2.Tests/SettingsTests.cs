using System;
using System.Collections;
using System.IO;
using dct;
using dmslib;
using Xunit;

namespace cm2.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// A fresh temp directory per test instance keeps the files of different tests apart.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void DmsConfigFileLoadsIntoMainData()
        {
            string path = Path.Combine(dir, "DmsConfig.xml");
            File.WriteAllText(path, "<MainData><mainDirectoryPath>C:\\DMS</mainDirectoryPath><unitsFolder>U</unitsFolder>"
                + "<language>de-DE</language><SQLServerName>SQL1</SQLServerName><SQLMaxDatabaseSize>2.5</SQLMaxDatabaseSize></MainData>");

            MainData mainData = new SaveLoadMainData().Load(path);

            Assert.Equal("C:\\DMS", mainData.mainDirectoryPath);
            Assert.Equal("U", mainData.unitsFolder);
            Assert.Equal("de-DE", mainData.language);
            Assert.Equal("SQL1", mainData.SQLServerName);
            // "2.5" has to load as 2.5. The file uses a point whatever the current culture is.
            Assert.Equal(2.5, mainData.SQLMaxDatabaseSize);
            // configFolder is absent from the file, so its default must survive loading.
            Assert.Equal(Globals.configFolder, mainData.configFolder);
        }

        [Fact]
        public void SettingsFileRoundTripsAndAMissingOneGivesNull()
        {
            string path = Path.Combine(dir, Globals.configFolder, Globals.dmsSettingsFileName);
            // The trailing space in the prefix must survive the round trip.
            var ldData = new LDData { defaultJobNamePrefix = "Line 1 ", WorkMode = 3, WaitingForMACTimeout = 20, dmhSettings = new DMHSettings { DisableTotalsResetByStart = true } };
            ldData.dataReaderSettings = new DataReaderSettings { RecordingPeriod = 500 };
            ldData.dataReaderSettings.unitList.Add(new UnitListType { id = "7", isSelected = true });

            Serialization.SerializeObject(path, ldData);
            LDData read = Serialization.DeserializeObject<LDData>(path);

            Assert.Equal("Line 1 ", read.defaultJobNamePrefix);
            Assert.Equal(3, read.WorkMode);
            Assert.Equal(20, read.WaitingForMACTimeout);
            Assert.True(read.dmhSettings.DisableTotalsResetByStart);
            Assert.Equal(500, read.dataReaderSettings.RecordingPeriod);
            Assert.True(Assert.Single(read.dataReaderSettings.unitList).isSelected);
            // A settings object that was never set stays null after reading back.
            Assert.Null(read.dmsCloudSettings);
            // A missing file gives null, not an exception.
            Assert.Null(Serialization.DeserializeObject<LDData>(Path.Combine(dir, "missing.xml")));
        }

        [Fact]
        public void DataExportOptionsFileGivesTheProgramsDecimalsAndAMissingOneGives3()
        {
            Directory.CreateDirectory(Path.Combine(dir, Globals.configFolder));
            File.WriteAllText(Path.Combine(dir, Globals.configFolder, Globals.dataExportOptionsFileName),
                "<DataExportOptionsType><DigitsPrograms>1</DigitsPrograms></DataExportOptionsType>");

            var options = new DataExportOptionsType(new MainData { mainDirectoryPath = dir }, DataExportOptionsType.SettingsType.Programs);
            // The "none" directory does not exist, so the default of 3 decimals applies.
            var missing = new DataExportOptionsType(new MainData { mainDirectoryPath = Path.Combine(dir, "none") }, DataExportOptionsType.SettingsType.Programs);

            Assert.Equal(1, options.DigitsPrograms);
            Assert.Equal(3, missing.DigitsPrograms);
        }

        [Fact]
        public void ConvertDoubleTakesCommaAndPointAndRefusesText()
        {
            // Both comma and point decimals are accepted, but trailing text makes the whole value
            // fail.
            Assert.True(ConvertDouble.TryConvertToDouble("12,5", out double comma));
            Assert.True(ConvertDouble.TryConvertToDouble("-0.25", out double point));
            Assert.False(ConvertDouble.TryConvertToDouble("12 kg", out _));
            Assert.Equal(12.5, comma);
            Assert.Equal(-0.25, point);
            // Worked example: pi to 3 decimals is 3.14159… rounded to 3.142.
            Assert.Equal(3.142, ConvertDouble.ToDouble(Math.PI, 3));
        }

        [Fact]
        public void TranslateGivesTheKeyWhereTheDictionaryLacksIt()
        {
            var dictionary = new LngDictionary(new Hashtable { { "Stop", "Halt" } });

            Assert.Equal("Halt", dictionary.Translate("Stop"));
            // A key the dictionary lacks comes back as it is.
            Assert.Equal("Pause", dictionary.Translate("Pause"));
        }

        [Fact]
        public void MyLogSaveWritesItsLineIntoTheDatedFile()
        {
            // The log goes into a "Log" folder under dir, in a file whose name holds today's
            // yyyyMMdd date.
            new MyLog("127.0.0.1", dir, "Log", "cm2").Save("Program Start");

            string file = Assert.Single(Directory.GetFiles(Path.Combine(dir, "Log")));
            Assert.Contains(DateTime.Now.ToString("yyyyMMdd"), Path.GetFileName(file));
            Assert.EndsWith(" Program Start", File.ReadAllText(file).TrimEnd());
        }
    }
}
