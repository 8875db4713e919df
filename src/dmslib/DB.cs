/*
 * Builds SQL text for the job database on SQL Server and runs it through one static Execute, which
 * the event and geolocation savers also use. Each job gets a row in JobList and its own tables
 * named from the job id: jobId_Units, jobId_ChannelNames, and one jobId_unitId data table per unit
 * whose columns C1…Cn follow that unit's channel list. Values enter the SQL as literals through
 * Str, Table, Time and Num rather than as parameters, so every statement builder depends on those
 * four for quoting and invariant formatting. CreateAllTables has to run before the update, insert
 * and delete methods, which expect the job's tables to exist.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using dct;

namespace dmslib
{
    /// <summary>
    /// The job database on SQL Server: the job list, and each job's units, channel names and one data table per unit.
    /// </summary>
    public class DB
    {
        private const string JobListTable = "JobList";
        /// <summary>
        /// sys.database_files gives size in 8 KB pages, so times 8 is KB and divided by 1024 is MB;
        /// type 0 keeps only data files, leaving the log out, and the CAST makes the result a
        /// double.
        /// </summary>
        private const string DatabaseSizeQuery = "SELECT SUM(CAST(size AS float)) * 8 / 1024 FROM sys.database_files WHERE type = 0";

        private readonly string connectionString;
        private readonly MainData mainData;

        /// <summary>
        /// A data table's insert waiting to be written.
        /// </summary>
        public class RecordBufferType
        {
            /// <summary>
            /// Run as one complete statement by InsertIntoDataTable.
            /// </summary>
            public string record;
            /// <summary>
            /// Added to dataSize only once this record has been written.
            /// </summary>
            public double size;
            public DateTime dateTime;
            public string tableName;
        }

        public DB(string connectionString, MainData mainData)
        {
            this.connectionString = connectionString;
            this.mainData = mainData;
        }

        public DB(MainData mainData) : this(GetConnectionString(mainData), mainData)
        {
        }

        public static string GetConnectionString(MainData mainData)
        {
            // Connects to the named instance on this machine (MachineName\SQLServerName) with a
            // SQL Server login rather than Windows authentication.
            return string.Format("Server={0}\\{1};Initial Catalog={2};User={3};Password={4};Integrated Security=False;", Environment.MachineName, mainData.SQLServerName, mainData.SQLDatabaseName, mainData.SQLAdminName, mainData.SQLAdminPassword);
        }

        /// <summary>
        /// The job id: the time to the tenth of a second, 15 characters.
        /// </summary>
        public static string GetIdentifier(DateTime time)
        {
            // Fourteen digits of date and time to the second plus one digit of tenths, which fits
            // JobList's nvarchar(15) key; two jobs created within the same tenth get the same id,
            // and the second INSERT into JobList then fails on the primary key.
            return time.ToString("yyyyMMddHHmmssf", CultureInfo.InvariantCulture);
        }

        public static string GetDataTableName(string jobId, string unitId)
        {
            // Also stored as DataTableName in the units table, which GetDeleteJobDataStatement
            // reads back to find the data tables.
            return jobId + "_" + unitId;
        }

        /// <summary>
        /// The time and the values of a data table's row, as SQL.
        /// </summary>
        public static string PrepareDataString(DateTime time, double[] values)
        {
            // Example: values {1.5, 2} give the quoted time followed by ",1.5,2", and an empty
            // array gives the time alone. The count must match the data table's C columns, since
            // the INSERT names no columns.
            StringBuilder sb = new StringBuilder(Time(time));
            foreach (double value in values)
                sb.Append(',').Append(Num(value));
            return sb.ToString();
        }

        public string PrepareInsertQuery(string tableName, string sysId, string dataString)
        {
            return "INSERT INTO " + Table(tableName) + " VALUES (" + Str(sysId) + "," + dataString + ")";
        }

        /// <summary>
        /// The size of the database's data files in MB; false where it can't be read.
        /// </summary>
        public static bool GetDatabaseSizeinMB(string connectionString, out double sizeMB)
        {
            sizeMB = 0;
            // A SUM over no rows comes back as DBNull rather than a double, so the pattern fails
            // and the method returns false with sizeMB left at 0. A null mainData means failures
            // here are not logged.
            if (!Execute(connectionString, null, new[] { DatabaseSizeQuery }, false, out _, out object result, out _) || !(result is double size))
                return false;
            sizeMB = size;
            return true;
        }

        /// <summary>
        /// Creates the job's row and tables in one transaction; false, and the reason in message, on failure.
        /// </summary>
        public bool CreateAllTables(string jobId, List<UnitListType> units, List<List<ChannelListType>> channelLists, string jobName, LngDictionary dictionary, int jobType, ref string message)
        {
            // The statements are built before Execute, so an exception there, such as channelLists
            // being shorter than units, reaches the caller instead of message.
            List<string> statements = GetCreateAllTablesStatements(jobId, units, channelLists, jobName, jobType);
            // Runs in one transaction, so a failure at any step, for example a JobId already in
            // JobList, leaves none of the job's row or tables behind.
            if (Execute(connectionString, mainData, statements, true, out _, out _, out string error))
                return true;
            message = dictionary.Translate("error") + ": " + error;
            return false;
        }

        /// <summary>
        /// The statements CreateAllTables runs; channelLists[i] holds the recorded channels of units[i].
        /// </summary>
        public static List<string> GetCreateAllTablesStatements(string jobId, List<UnitListType> units, List<List<ChannelListType>> channelLists, string jobName, int jobType)
        {
            List<string> statements = new List<string>();
            // JobList is shared by all jobs and created only the first time. StartTime, StopTime
            // and DataSizeKB stay NULL until the UpdateJobListTable overloads fill them.
            statements.Add("IF OBJECT_ID(" + Str(Table(JobListTable)) + ", N'U') IS NULL CREATE TABLE " + Table(JobListTable)
                + " (JobId nvarchar(15) PRIMARY KEY, JobName nvarchar(255), JobType int, CreatedAt datetime2(3), StartTime datetime2(3) NULL, StopTime datetime2(3) NULL, DataSizeKB float NULL)");
            // CreatedAt comes from the server's clock, not the caller's.
            statements.Add("INSERT INTO " + Table(JobListTable) + " (JobId, JobName, JobType, CreatedAt) VALUES ("
                + Str(jobId) + "," + Str(jobName) + "," + jobType.ToString(CultureInfo.InvariantCulture) + ",SYSDATETIME())");

            string unitsTable = Table(jobId + "_Units");
            statements.Add("CREATE TABLE " + unitsTable + " (UnitId nvarchar(255), Name nvarchar(255), NameTranslation nvarchar(255), Uid nvarchar(255), ConnectionType nvarchar(255), DataTableName nvarchar(255))");
            foreach (UnitListType unit in units)
                statements.Add("INSERT INTO " + unitsTable + " VALUES (" + Str(unit.id) + "," + Str(unit.name) + "," + Str(unit.nameTranslation) + ","
                    + Str(unit.uid) + "," + Str(unit.connectionType) + "," + Str(GetDataTableName(jobId, unit.id)) + ")");

            string channelNamesTable = Table(jobId + "_ChannelNames");
            statements.Add("CREATE TABLE " + channelNamesTable + " (UnitId nvarchar(255), ChannelIndex int, Name nvarchar(255), NameTranslated nvarchar(255), Kind nvarchar(32))");
            foreach (ChannelNamesListType row in GetChannelNames(units, channelLists))
                statements.Add("INSERT INTO " + channelNamesTable + " VALUES (" + Str(row.UnitId) + "," + row.ChannelIndex.ToString(CultureInfo.InvariantCulture) + ","
                    + Str(row.Name) + "," + Str(row.NameTranslated) + "," + Str(row.Kind.ToString()) + ")");

            // units and channelLists are walked by the same index. A unit with an empty channel
            // list gets a table holding only SysId and RecordTime.
            for (int i = 0; i < units.Count; i++)
            {
                StringBuilder sb = new StringBuilder("CREATE TABLE " + Table(GetDataTableName(jobId, units[i].id)) + " (SysId nvarchar(32), RecordTime datetime2(3)");
                // Numbered from 1 to match ChannelIndex; for example, three channels give C1, C2
                // and C3.
                for (int c = 1; c <= channelLists[i].Count; c++)
                    sb.Append(", C").Append(c.ToString(CultureInfo.InvariantCulture)).Append(" float");
                statements.Add(sb.Append(')').ToString());
            }
            return statements;
        }

        private static List<ChannelNamesListType> GetChannelNames(List<UnitListType> units, List<List<ChannelListType>> channelLists)
        {
            List<ChannelNamesListType> rows = new List<ChannelNamesListType>();
            for (int i = 0; i < units.Count; i++)
            {
                for (int c = 0; c < channelLists[i].Count; c++)
                {
                    ChannelListType channel = channelLists[i][c];
                    // ChannelIndex is c + 1, so each row names the column C{ChannelIndex} of the
                    // unit's data table.
                    rows.Add(new ChannelNamesListType { UnitId = units[i].id, ChannelIndex = c + 1, Name = channel.name, NameTranslated = channel.nameTranslated, Kind = channel.Kind });
                }
            }
            return rows;
        }

        /// <summary>
        /// Each overload sets different columns of the job's JobList row. An UPDATE that matches no
        /// row raises no error, so an unknown jobId still returns true.
        /// </summary>
        public bool UpdateJobListTable(string jobId, DateTime start)
        {
            return Execute(connectionString, mainData, GetUpdateJobStartStatement(jobId, start));
        }

        public bool UpdateJobListTable(string jobId, DateTime stop, double sizeKB)
        {
            return Execute(connectionString, mainData, GetUpdateJobStopStatement(jobId, stop, sizeKB));
        }

        public bool UpdateJobListTable(string jobId, string newName)
        {
            return Execute(connectionString, mainData, GetUpdateJobNameStatement(jobId, newName));
        }

        public static string GetUpdateJobStartStatement(string jobId, DateTime start)
        {
            return "UPDATE " + Table(JobListTable) + " SET StartTime = " + Time(start) + " WHERE JobId = " + Str(jobId);
        }

        public static string GetUpdateJobStopStatement(string jobId, DateTime stop, double sizeKB)
        {
            return "UPDATE " + Table(JobListTable) + " SET StopTime = " + Time(stop) + ", DataSizeKB = " + Num(sizeKB) + " WHERE JobId = " + Str(jobId);
        }

        public static string GetUpdateJobNameStatement(string jobId, string newName)
        {
            return "UPDATE " + Table(JobListTable) + " SET JobName = " + Str(newName) + " WHERE JobId = " + Str(jobId);
        }

        public bool UpdateUnitListUid(string jobId, string unitId, string uid)
        {
            return Execute(connectionString, mainData, GetUpdateUnitUidStatement(jobId, unitId, uid));
        }

        public static string GetUpdateUnitUidStatement(string jobId, string unitId, string uid)
        {
            return "UPDATE " + Table(jobId + "_Units") + " SET Uid = " + Str(uid) + " WHERE UnitId = " + Str(unitId);
        }

        public bool UpdateInChannelNamesTable(string jobId, string unitId, string channelName, ChannelListType channel)
        {
            return Execute(connectionString, mainData, GetUpdateChannelNameStatement(jobId, unitId, channelName, channel));
        }

        public static string GetUpdateChannelNameStatement(string jobId, string unitId, string channelName, ChannelListType channel)
        {
            // Rows are matched by unit and current name, not by ChannelIndex, so every row of the
            // unit with that name is updated; Name itself stays unchanged.
            return "UPDATE " + Table(jobId + "_ChannelNames") + " SET NameTranslated = " + Str(channel.nameTranslated) + ", Kind = " + Str(channel.Kind.ToString())
                + " WHERE UnitId = " + Str(unitId) + " AND Name = " + Str(channelName);
        }

        /// <summary>
        /// Writes the records in order; recordsSaved is the number written before a failure, and dataSize grows by their size.
        /// </summary>
        public bool InsertIntoDataTable(List<RecordBufferType> records, ref int recordsSaved, ref double dataSize)
        {
            // No transaction is used, so records before a failing one stay written. Example: with
            // five records where the third fails, executed is 2, recordsSaved is 2, and dataSize
            // grows by the sizes of records[0] and records[1]. An empty list returns true with
            // recordsSaved 0.
            bool done = Execute(connectionString, mainData, records.Select(r => r.record).ToList(), false, out int executed, out _, out _);
            recordsSaved = executed;
            for (int i = 0; i < executed; i++)
                dataSize += records[i].size;
            return done;
        }

        /// <summary>
        /// Deletes the job's recorded data: the rows of its data tables and of its events table.
        /// </summary>
        public bool DeleteJobData(string jobId)
        {
            return Execute(connectionString, mainData, GetDeleteJobDataStatement(jobId));
        }

        public static string GetDeleteJobDataStatement(string jobId)
        {
            string eventsTable = Table(jobId + "_Events");
            // The batch builds one DELETE per DataTableName listed in the units table, each
            // bracketed by QUOTENAME. It adds the events table only if that table exists and runs
            // everything through sp_executesql. The tables are emptied, not dropped, and the
            // JobList row is left as it is.
            return "DECLARE @sql nvarchar(max) = N''; "
                + "SELECT @sql = @sql + N'DELETE FROM ' + QUOTENAME(DataTableName) + N'; ' FROM " + Table(jobId + "_Units") + "; "
                + "IF OBJECT_ID(" + Str(eventsTable) + ", N'U') IS NOT NULL SET @sql = @sql + " + Str("DELETE FROM " + eventsTable + "; ") + "; "
                + "EXEC sp_executesql @sql;";
        }

        /// <summary>
        /// A string as SQL: N'…' with ' doubled; NULL for null.
        /// </summary>
        internal static string Str(string value)
        {
            // Example: O'Neil becomes N'O''Neil'. The N prefix makes the literal Unicode for the
            // nvarchar columns.
            return value == null ? "NULL" : "N'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// A table's name as SQL: […] with ] doubled.
        /// </summary>
        internal static string Table(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        internal static string Time(DateTime time)
        {
            // Milliseconds match the datetime2(3) columns. The DateTime is written as it stands,
            // with no time-zone conversion.
            return "'" + time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
        }

        internal static string Num(double value)
        {
            // "R" writes enough digits to read back the same double, and the invariant culture
            // always uses '.' as the decimal separator.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static bool Execute(string connectionString, MainData mainData, string statement)
        {
            return Execute(connectionString, mainData, new[] { statement }, false, out _, out _, out _);
        }

        /// <summary>
        /// Runs the statements in order on one connection, in one transaction where asked. executed counts those run,
        /// result is the last one's first value; false, with the exception's message in error (logged where mainData is given), on failure.
        /// </summary>
        internal static bool Execute(string connectionString, MainData mainData, IList<string> statements, bool inTransaction, out int executed, out object result, out string error)
        {
            executed = 0;
            result = null;
            error = "";
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    // With inTransaction false the transaction is null, which using accepts and
                    // SqlCommand treats as none, so each statement commits on its own.
                    using (SqlTransaction transaction = inTransaction ? connection.BeginTransaction() : null)
                    {
                        foreach (string statement in statements)
                        {
                            using (SqlCommand command = new SqlCommand(statement, connection, transaction))
                                result = command.ExecuteScalar();
                            // Counted only after the statement succeeds, so on failure executed
                            // equals the index of the failing statement.
                            executed++;
                        }
                        // Commit comes only after every statement has run. An exception skips it,
                        // and disposing the uncommitted transaction rolls everything back.
                        if (transaction != null)
                            transaction.Commit();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                if (mainData != null)
                    MyLog.Write(mainData, "DB: " + ex.Message);
                return false;
            }
        }
    }
}
