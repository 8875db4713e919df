using System.Collections.Generic;

namespace dmslib
{
    /// <summary>
    /// The settings files of the DMS: the current job settings, the DMS settings, the cloud and DMH settings.
    /// </summary>
    public class LDData
    {
        public DataReaderSettings dataReaderSettings;
        public DMSCloudSettings dmsCloudSettings;
        public DMHSettings dmhSettings;
        public string defaultJobNamePrefix = "";
        public bool hideDateTimeInJobName = false;
        public int WorkMode = 0;
        /// <summary>Seconds a new job waits for the MAC of its units.</summary>
        public int WaitingForMACTimeout = 0;
    }

    public class DataReaderSettings
    {
        public List<UnitListType> unitList = new List<UnitListType>();
        /// <summary>Milliseconds between two records.</summary>
        public int RecordingPeriod = 1000;
    }

    public class DMSCloudSettings
    {
        public bool PublicServerEnabled = false;
        public bool PublicServerAutoExport = false;
    }

    public class DMHSettings
    {
        public bool DisableTotalsResetByStart = false;
    }
}
