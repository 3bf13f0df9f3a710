using System;
using System.IO;

namespace SafeGuard.Utilities.Logging
{
    /// <summary>
    /// Appends timestamped lines to SafeGuardDebug.log in the temp folder; never throws.
    /// </summary>
    public class DebugLogging
    {
        private static readonly object _sync = new object();

        public void WriteToLog(string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine;
                lock (_sync)
                {
                    System.IO.File.AppendAllText(Path.Combine(Path.GetTempPath(), "SafeGuardDebug.log"), line);
                }
            }
            catch (Exception)
            {
                // logging must never break the caller
            }
        }
    }
}
