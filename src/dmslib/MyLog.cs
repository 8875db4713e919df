/*
 * Appends time-stamped lines to one log file per program and per local day, creating the folder
 * when needed. Each write opens and closes the file, and a static lock serializes writers within
 * the process. Write, which DB uses to log SQL failures, builds a new instance from mainData on
 * every call.
 */
using System;
using System.IO;

namespace dmslib
{
    /// <summary>
    /// Time-stamped lines in a dated file in mainDirectoryPath/logFolder.
    /// </summary>
    public class MyLog
    {
        /// <summary>
        /// Static, so every instance in the process shares the lock.
        /// </summary>
        private static readonly object fileLock = new object();
        private string folder;
        private string programName;
        /// <summary>Forwarding the log over UDP is the DMS's own; the control module keeps it off.</summary>
        public bool UdpEnabled = false;

        public MyLog(string ip, string mainDirectoryPath, string logFolder, string programName)
        {
            folder = Path.Combine(mainDirectoryPath, logFolder);
            this.programName = programName;
        }

        public void Save(string text)
        {
            // Any failure, such as a locked file or missing rights, is swallowed, so logging never
            // throws into the caller.
            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(folder);
                    // The file name is the program name, '_', the local date as yyyyMMdd and
                    // ".log", so each new day starts a new file.
                    File.AppendAllText(Path.Combine(folder, programName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
                }
            }
            catch { }
        }

        public static void Write(MainData mainData, string text)
        {
            // The program name is the running executable's name without its extension, so each
            // program logs to its own files.
            new MyLog(mainData.myIp, mainData.mainDirectoryPath, mainData.logFolder, Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName)).Save(text);
        }
    }
}
