/*
 * Writes log lines to a single file in the program's base directory. Each line starts with the
 * local time.
 */
using System;
using System.IO;

namespace DatabaseSynchronizer
{
    /// <summary>
    /// Appends timestamped lines to a log file beside the program.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// The lock keeps appends from several threads from interleaving within this process.
        /// </summary>
        private static readonly object fileLock = new object();

        public static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DatabaseSynchronizer.log"); }
        }

        public static void Log(string text)
        {
            lock (fileLock)
            {
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
        }
    }
}
