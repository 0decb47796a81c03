/*
 * File logger shared by the data collection and the printer health monitor. It writes only while
 * the ENABLE_PSDR_LOGGING environment variable (the monitor's
 * PrintHealthMonitorConstants.File_Logging_Environment_VariableName) is set, appending to
 * IXVEVO_PSDr.log in the temp folder.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Ixvevo.DataCollection.Utils
{
    public class LoggerUtil
    {
        private const string SwitchVariable = "ENABLE_PSDR_LOGGING";
        private static readonly object sync = new object();

        /// <summary>
        /// CallerMemberName fills caller with the calling method's name, so LogEntry("x") from
        /// Collect writes "Enter Collect x".
        /// </summary>
        public static void LogEntry(string message = "", [CallerMemberName] string caller = "") => Write($"Enter {caller} {message}");

        /// <summary>
        /// The decoration repeats 20 times: '*' puts 20 stars before Enter and the caller name.
        /// </summary>
        public static void LogEntry(char decoration, [CallerMemberName] string caller = "") => Write($"{new string(decoration, 20)} Enter {caller}");

        public static void LogExit(string message = "", [CallerMemberName] string caller = "") => Write($"Exit {caller} {message}");

        public static void LogExit(char decoration, [CallerMemberName] string caller = "") => Write($"{new string(decoration, 20)} Exit {caller}");

        public static void LogInfo(string message, [CallerMemberName] string caller = "") => Write($"{caller}: {message}");

        public static void LogMultiLineInfo(string message)
        {
            // Splits on CRLF or LF so each line gets its own timestamp; a null message logs one
            // empty line.
            foreach (var line in (message ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                Write(line);
            }
        }

        public static void LogException(Exception ex, string message = "", [CallerMemberName] string caller = "") => Write($"Exception in {caller}: {message} {ex}");

        private static void Write(string line)
        {
            // The variable is read on every call, so setting or clearing it in this process takes
            // effect from the next line.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(SwitchVariable))) return;
            // Serializes appends from different threads of this process.
            lock (sync)
            {
                // Each line is prefixed with the local time to the millisecond, year first.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "IXVEVO_PSDr.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
    }
}
