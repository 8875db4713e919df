/*
 * Writes unit events into a per-job table named jobId_Events, building the SQL with DB's quoting
 * helpers and running it through DB.Execute. Each save sends one batch that creates the table on
 * first use and inserts one row, so SaveEvent needs no separate setup call.
 * DB.GetDeleteJobDataStatement empties this same table. CheckIfEventExists lets callers skip an
 * event they already hold in a list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace dmslib
{
    /// <summary>
    /// Saves the units' events into the job's events table.
    /// </summary>
    public class EventLogger
    {
        private readonly string jobId;
        private readonly MainData mainData;
        private readonly string machineName;

        /// <summary>
        /// An event or diagnostic message of a unit.
        /// </summary>
        public class EventType
        {
            public enum Types { NoType, ActivitySchedule, ActivityShift, Breakdown }
            public enum States { NoState, Start, End }

            public DateTime Datetime;
            public string Text;
            public DateTime SenderDateTimeUTC;
            public int SenderEventID;
            public int TypeOfEventInt;
            public int EventStateInt;
            public int MessageCode;
            public string SenderName;
            public string SenderUID;
            public bool IsReadOnly;

            public Types TypeOfEvent
            {
                // The cast does no range check, so a stored number outside the enum comes back as
                // that number rather than as NoType.
                get { return (Types)TypeOfEventInt; }
            }

            public States EventState
            {
                get { return (States)EventStateInt; }
            }
        }

        public EventLogger(string jobId, MainData mainData, string machineName)
        {
            this.jobId = jobId;
            this.mainData = mainData;
            this.machineName = machineName;
        }

        public bool SaveEvent(EventType ev, bool isManual, string userName)
        {
            // The connection string is rebuilt from mainData on each call. A failure is logged
            // through mainData and returns false.
            return DB.Execute(DB.GetConnectionString(mainData), mainData, GetSaveEventStatement(jobId, machineName, ev, isManual, userName));
        }

        /// <summary>
        /// Creates the job's events table where it is missing and inserts the event.
        /// </summary>
        public static string GetSaveEventStatement(string jobId, string machineName, EventType ev, bool isManual, string userName)
        {
            string table = DB.Table(jobId + "_Events");
            // Values follow the column order exactly, because the INSERT names no columns. Bools
            // become 1 or 0 for the bit columns, and a null userName or Text becomes NULL.
            return "IF OBJECT_ID(" + DB.Str(table) + ", N'U') IS NULL CREATE TABLE " + table
                + " (Datetime datetime2(3), Text nvarchar(max), SenderDateTimeUTC datetime2(3), SenderEventID int, TypeOfEvent int, EventState int, MessageCode int,"
                + " SenderName nvarchar(255), SenderUID nvarchar(255), IsReadOnly bit, ComputerName nvarchar(255), IsManual bit, UserName nvarchar(255) NULL); "
                + "INSERT INTO " + table + " VALUES (" + DB.Time(ev.Datetime) + "," + DB.Str(ev.Text) + "," + DB.Time(ev.SenderDateTimeUTC) + ","
                + Int(ev.SenderEventID) + "," + Int(ev.TypeOfEventInt) + "," + Int(ev.EventStateInt) + "," + Int(ev.MessageCode) + ","
                + DB.Str(ev.SenderName) + "," + DB.Str(ev.SenderUID) + "," + (ev.IsReadOnly ? "1" : "0") + "," + DB.Str(machineName) + ","
                + (isManual ? "1" : "0") + "," + DB.Str(userName) + ")";
        }

        /// <summary>
        /// True where the list holds an event of the same sender, id and sender's time.
        /// </summary>
        public static bool CheckIfEventExists(EventType ev, List<EventType> list)
        {
            // Two events count as the same when the sender UID, its event id and the sender's UTC
            // time all match; Text and the local Datetime are not compared.
            return list.Exists(e => e.SenderUID == ev.SenderUID && e.SenderEventID == ev.SenderEventID && e.SenderDateTimeUTC == ev.SenderDateTimeUTC);
        }

        private static string Int(int value)
        {
            // The invariant culture writes a negative number with '-' whatever the machine's
            // culture.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
