using System;
using System.IO;

namespace Zennedex.CalligraphyMaker
{
    /// <summary>
    /// The one log file shared by the panel and the host code, under the user's local
    /// application data; one timestamped line per call.
    /// </summary>
    public static class Log
    {
        private static readonly object Gate = new object();

        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zennedex", "CalligraphyMaker", "CalligraphyMaker.log");

        /// <summary>Appends one line; logging never throws.</summary>
        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        /// <summary>Logs what failed and why.</summary>
        public static void Error(string context, Exception e)
        {
            Write("ERROR " + context + ": " + (e == null ? "" : e.GetType().Name + ": " + e.Message));
        }
    }
}
