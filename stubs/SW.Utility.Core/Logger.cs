/*
 * Stand-in for the maker's SW.Utility.Core logger, which no registry serves: short static calls
 * that write through Serilog's static Log, tagging each event with the calling method.
 */
using Serilog;
using Serilog.Events;

namespace SW.Utility.Core
{
    public static class Logger
    {
        public const string OutputTemplate =
            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Method} {Message:lj}{NewLine}{Exception}";

        public static Serilog.RollingInterval RollingInterval => Serilog.RollingInterval.Day;

        public static ISerilogCreator? Creator { get; private set; }

        /// <summary>
        /// Keeps the creator that built the process-wide logger, so its levels can be changed later.
        /// </summary>
        public static void Init(ISerilogCreator creator)
        {
            Creator = creator;
        }

        static void Write(LogEventLevel level, Exception? ex, string msg, string? method)
        {
            // The message is passed as a property, so braces in it are never read as a template.
            Log.ForContext("Method", method ?? "").Write(level, ex, "{Text}", msg);
        }

        public static void I(string msg, string? method = null) => Write(LogEventLevel.Information, null, msg, method);

        public static void W(string msg, string? method = null) => Write(LogEventLevel.Warning, null, msg, method);

        public static void D(string msg, string? method = null) => Write(LogEventLevel.Debug, null, msg, method);

        public static void E(string msg) => Write(LogEventLevel.Error, null, msg, null);

        public static void E(string msg, Exception? ex, string? method = null) => Write(LogEventLevel.Error, ex, msg, method);

        public static void E(Exception ex, string msg) => Write(LogEventLevel.Error, ex, msg, null);
    }
}
