using System;

namespace Daybreak.Core
{
    /// <summary>
    /// Writes each log line, with its severity, to standard error.
    /// </summary>
    public static class Lumberjack
    {
        public enum Severity
        {
            Spam,
            Debug,
            Info,
            Warning,
            Error
        }

        private static readonly object LogLock = new object();

        public static void Log(Severity severity, string message)
        {
            lock (LogLock)
            {
                Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{severity}] {message}");
            }
        }

        public static void SafeLog(Severity severity, string message)
        {
            try
            {
                Log(severity, message);
            }
            catch (Exception)
            {
                // Logging must never take its caller down.
            }
        }
    }
}
