/*
 * Shared names used by the control module: settings file names, command-line switches, named-pipe
 * message texts, the connection string that DB calls use, a clock accessor, and the work states
 * reported to the DMS. Everything here is static or constant. A change to a message, switch or
 * file name therefore has to match what the other program reads or writes.
 */
namespace dmslib
{
    public static class Globals
    {
        public static string configFolder = "Config";
        public static string dmsSettingsFileName = "DmsSettings.xml";
        public static string dmhSettings = "DmhSettings.xml";
        public static string dmsCloudSettings = "DmsCloudSettings.xml";
        /// <summary>
        /// DataExportOptionsType combines this with mainDirectoryPath and the config folder to find
        /// its file.
        /// </summary>
        public static string dataExportOptionsFileName = "DataExportOptions.xml";
        public static string serverConfigFileName = "CurrentSettings.xml";
    }

    public static class Constants
    {
        // command-line switches
        public const string DMSCONFIG = "/dmsconfig=";
        public const string CURRENTSETTINGS = "/currentsettings=";
        public const string PRIMARYSERVER = "/primaryserver=";
        public const string LIMITEDACCESS = "/limitedaccess";
        public const string AUTOSTART = "/autostart";

        // named-pipe messages to the DMS
        public const string NP_STATUS = "STATUS:";
        /// <summary>
        /// Like NP_STATUS, these end in ':' and are prefixes with text following them.
        /// </summary>
        public const string NP_STATUS_OK = "UNITOK:";
        public const string NP_STATUS_WARNING = "UNITWARNING:";
        public const string NP_STATUS_ERROR = "UNITERROR:";
        public const string NP_UNITLIST = "UNITLIST:";
        public const string NP_JOBIDENTIFIER = "JOBID:";
        public const string NP_DEBUG_MESSAGE = "DEBUG:";
        public const string NP_DATARECEIVED = "DATARECEIVED:";
        // named-pipe messages from the DMS; none is a prefix of another
        public const string NP_ACTIVATE_WINDOW = "ACTIVATEWINDOW";
        /// <summary>
        /// These have no colon and are complete commands; the ones below that end in ':' take text
        /// after them.
        /// </summary>
        public const string NP_START_JOB = "STARTJOB";
        public const string NP_STOP_JOB = "STOPJOB";
        public const string NP_CLOSEWINDOW = "CLOSEWINDOW";
        public const string NP_IDANDJOBNAME = "IDANDJOBNAME:";
        public const string NP_RESET_TOTAL = "RESETTOTAL:";
        public const string NP_SET_VALUE = "SETVALUE:";
        public const string NP_SENDJOBSETTINGS = "SENDJOBSETTINGS";
        public const string NP_RESET_LATCH = "RESETLATCH:";

        /// <summary>The DMS cloud is a stand-in on this machine.</summary>
        public const string PUBLIC_CLOUD_BASE_ADDRESS = "http://localhost:5080";
    }

    public static class SQLData
    {
        /// <summary>
        /// Empty until the program sets it. ClearingData hands it to DB as the whole connection
        /// string.
        /// </summary>
        public static string connectionParameters = "";
    }

    public class DateTimeNow
    {
        public System.DateTime Get
        {
            // Returns a fresh local time on each read; nothing is cached.
            get { return System.DateTime.Now; }
        }
    }

    /// <summary>
    /// Work states of the control module, sent to the DMS as text.
    /// </summary>
    public enum WorkStates
    {
        initializing, dataTransferReady, creatingDatabase, databaseReady, runningJob, pauzed, workFinished, clearingData, databaseClearReady, closing,
        /// <summary>
        /// Closing is a second name for the same value as closing, so comparing against either one
        /// matches both.
        /// </summary>
        Closing = closing
    }
}
