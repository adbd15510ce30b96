/*
 * Routes the library's log lines by level to a pluggable handler or to the console. Also converts
 * between DateTime and the int Unix-second timestamps that readings carry.
 */
using System;
using System.Threading.Tasks;

namespace Velsavel
{
    /// <summary>
    /// The order matters: Write drops any line whose level is above LogLevel, so None drops every
    /// line and Verbose keeps all of them.
    /// </summary>
    public enum DebugLevel
    {
        None,
        Error,
        Warning,
        Info,
        Verbose
    }

    /// <summary>
    /// The library's log: each line at or under LogLevel goes to OnDebugWrite (App hands it to its LogFile), else to the console.
    /// </summary>
    public static class Debug
    {
        public static DebugLevel LogLevel { get; set; } = DebugLevel.Info;

        public static Action<string, object[]> OnDebugWrite { get; set; }

        /// <summary>
        /// Each level's prefix is joined to the format before the format reaches the handler, which
        /// gets the format and its arguments unformatted.
        /// </summary>
        public static void Error(string format, params object[] args) { Write(DebugLevel.Error, "ERROR " + format, args); }

        public static void Warning(string format, params object[] args) { Write(DebugLevel.Warning, "WARN " + format, args); }

        public static void Info(string format, params object[] args) { Write(DebugLevel.Info, "INFO " + format, args); }

        public static void WriteLine(string format, params object[] args) { Write(DebugLevel.Verbose, format, args); }

        public static void WriteException(Task task, string message)
        {
            var ex = task.Exception != null ? task.Exception.GetBaseException() : null;
            Error("{0}: {1}", message, ex);
        }

        static void Write(DebugLevel level, string format, object[] args)
        {
            if (level > LogLevel)
                return;

            // Copying the delegate first means a handler removed on another thread cannot turn
            // null between the check and the call.
            var write = OnDebugWrite;
            // Without a handler, the format is run through string.Format only when arguments are
            // given, so braces in a plain message print as they are.
            if (write != null)
                write(format, args ?? new object[0]);
            else
                Console.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public static class VelsavelDataDateTimeConverter
    {
        /// <summary>
        /// A reading's timestamp: whole seconds since 1970-01-01 UTC.
        /// </summary>
        public static int ToSensorDataTimestampUtc(DateTime dateTime)
        {
            // ToUniversalTime treats an Unspecified kind as local. Clamping keeps times beyond
            // int.MaxValue seconds from wrapping when cast to int.
            var seconds = new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeSeconds();
            return (int)Math.Clamp(seconds, int.MinValue, int.MaxValue);
        }

        public static DateTime FromSensorDataTimestampUtc(int timestamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime;
        }
    }
}
