using System;
using System.IO;
using Xamarin.Essentials;

namespace Sign.Services
{
    /// <summary>
    /// Appends time-stamped lines to log.txt in the cache folder, the file that the settings page
    /// shares and deletes.
    /// </summary>
    public static class LoggingService
    {
        const long MaxLogFileSize = 5 * 1024 * 1024;
        static readonly object fileLock = new object();

        static string LogFilePath => Path.Combine(FileSystem.CacheDirectory, "log.txt");

        public static void Log(string text)
        {
            lock (fileLock)
            {
                try
                {
                    File.AppendAllText(LogFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
                }
                catch (IOException)
                {
                    // Logging never stops the app.
                }
            }
        }

        public static void ResetLogfileIfTooLarge()
        {
            lock (fileLock)
            {
                var logFile = new FileInfo(LogFilePath);
                if (logFile.Exists && logFile.Length > MaxLogFileSize)
                    logFile.Delete();
            }
        }
    }
}
