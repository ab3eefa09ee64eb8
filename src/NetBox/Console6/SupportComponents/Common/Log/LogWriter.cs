using System;
using System.IO;
using NetBox.Console6.SupportComponents.Common.Helper;

namespace NetBox.Console6.SupportComponents.Common.Log
{
    /// <summary>
    /// Appends one line a call (time, level, title, message) to Console6.log in the run directory.
    /// Readers call it from native callback threads, so writes are serialised.
    /// </summary>
    public static class LogWriter
    {
        private static readonly object writeLock = new object();

        public static void WriteDebug(string message, string title)
        {
            Write("DEBUG", title, message);
        }

        public static void WriteError(Exception ex, string title)
        {
            Write("ERROR", title, ex.Message);
        }

        private static void Write(string level, string title, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}{4}", DateTime.Now, level, title, message, Environment.NewLine);
            lock (writeLock)
            {
                File.AppendAllText(Path.Combine(RunPathHelper.RunDir, "Console6.log"), line);
            }
        }
    }
}
