using System;

namespace DatabaseSynchronizer
{
    /// <summary>
    /// Failures of statements run on worker threads are logged, not shown, so a failing step does
    /// not stop the run behind a message box.
    /// </summary>
    public static class Error
    {
        /// <summary>
        /// The install folder the sync run is updating.
        /// </summary>
        public static string AccountingExePath = "";

        public static void Handle(string place, Exception ex)
        {
            Logger.Log(place + ": " + ex.Message);
        }
    }
}
