using System;
using System.Collections.Generic;

namespace TELSALIA.Utilities
{
    /// <summary>
    /// Keeps the log lines in memory (and writes them to the debug output) while logging is enabled.
    /// </summary>
    public static class Log
    {
        const int MaxLines = 1000;

        static readonly List<string> lines = new List<string>();

        public static bool IsEnable { get; set; }

        public static void Show(Logs type, string message)
        {
            if (!IsEnable)
                return;

            string line = DateTime.Now.ToString("HH:mm:ss") + " " + type + ": " + message;
            lock (lines)
            {
                // The oldest lines go first, so a long session cannot grow the log without bound.
                if (lines.Count >= MaxLines)
                    lines.RemoveAt(0);
                lines.Add(line);
            }
            System.Diagnostics.Debug.WriteLine(line);
        }

        public static string GetLogs()
        {
            lock (lines)
                return string.Join("\n", lines);
        }

        public static void ClearLogs()
        {
            lock (lines)
                lines.Clear();
        }
    }
}
