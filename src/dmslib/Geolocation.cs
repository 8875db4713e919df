/*
 * Polls a GeoCoordinateWatcher on a thread-pool timer and stores each known position as a row of
 * the jobId_Geolocation table, which is created on first use. Start records the job, starts the
 * watcher and then the timer; Stop disposes the timer and then the watcher. The caller's thread
 * and the timer callback share the watcher, so every access to it goes through watcherLock.
 */
using System;
using System.Device.Location;
using System.Threading;

namespace dmslib
{
    /// <summary>
    /// Saves the computer's position into the job's geolocation table at an interval.
    /// </summary>
    public class Geolocation
    {
        private readonly object watcherLock = new object();
        private readonly int intervalSeconds;
        private readonly MainData mainData;
        private GeoCoordinateWatcher watcher;
        private Timer timer;
        private string jobId;

        public Geolocation(int intervalSeconds, MainData mainData)
        {
            this.intervalSeconds = intervalSeconds;
            this.mainData = mainData;
        }

        public void Start(string jobId)
        {
            this.jobId = jobId;
            lock (watcherLock)
            {
                watcher = new GeoCoordinateWatcher();
                watcher.Start();
            }
            // The first save comes one interval after Start, then one every interval. An interval
            // of 0 saves once, immediately, as System.Threading.Timer does with a zero period.
            timer = new Timer(Save, null, intervalSeconds * 1000, intervalSeconds * 1000);
        }

        public void Stop()
        {
            if (timer != null)
                timer.Dispose();
            lock (watcherLock)
            {
                if (watcher != null)
                {
                    watcher.Stop();
                    watcher.Dispose();
                    // Clearing the field under the lock makes a tick still running after the
                    // timer's disposal return at once instead of reading a disposed watcher.
                    watcher = null;
                }
            }
        }

        private void Save(object state)
        {
            GeoCoordinate position;
            lock (watcherLock)
            {
                if (watcher == null)
                    return;
                // The location is copied out inside the lock and written outside it, so the SQL
                // call never holds the lock.
                position = watcher.Position.Location;
            }
            // No row is written until the watcher has a fix.
            if (position.IsUnknown)
                return;
            DB.Execute(DB.GetConnectionString(mainData), mainData, GetSaveStatement(jobId, DateTime.Now, position));
        }

        /// <summary>
        /// Creates the job's geolocation table where it is missing and inserts the position.
        /// </summary>
        public static string GetSaveStatement(string jobId, DateTime time, GeoCoordinate position)
        {
            string table = DB.Table(jobId + "_Geolocation");
            return "IF OBJECT_ID(" + DB.Str(table) + ", N'U') IS NULL CREATE TABLE " + table
                + " (RecordTime datetime2(3), Latitude float, Longitude float, Altitude float NULL, HorizontalAccuracy float NULL); "
                + "INSERT INTO " + table + " VALUES (" + DB.Time(time) + "," + DB.Num(position.Latitude) + "," + DB.Num(position.Longitude) + ","
                + NumOrNull(position.Altitude) + "," + NumOrNull(position.HorizontalAccuracy) + ")";
        }

        /// <summary>
        /// NULL for a value the position lacks (NaN).
        /// </summary>
        private static string NumOrNull(double value)
        {
            // Altitude and accuracy are NaN when unknown and go in as NULL, since those columns
            // allow it. Latitude and longitude are written as numbers, because Save checks
            // IsUnknown first.
            return double.IsNaN(value) ? "NULL" : DB.Num(value);
        }
    }
}
