namespace dmslib
{
    /// <summary>
    /// The DMS's main configuration, read from the XML file the DMS names with /dmsconfig=.
    /// </summary>
    public class MainData
    {
        public string myIp = "";
        public string mainDirectoryPath = "";
        public string configFolder = Globals.configFolder;
        public string logFolder = "Log";
        public string unitsFolder = "Units";
        public string LSTempFolder = "Temp";
        public string licenseFilename = "license.lic";
        public string language = "en-GB";
        public string roleInSystem = "";
        public string SQLServerName = "SQLEXPRESS";
        public string SQLDatabaseName = "DMS";
        public string SQLAdminName = "";
        public string SQLAdminPassword = "";
        /// <summary>Largest size of the job database, in GB.</summary>
        public double SQLMaxDatabaseSize = 10;
    }

    public class SaveLoadMainData
    {
        public MainData Load(string path)
        {
            return Serialization.DeserializeObject<MainData>(path) ?? new MainData();
        }
    }
}
