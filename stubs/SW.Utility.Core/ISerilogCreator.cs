/*
 * Stand-in for the maker's SW.Utility.Core logger factory contract, which no registry serves: the
 * members a log creator such as NormeLix's SeriloggerW10 gives.
 */
using Microsoft.Extensions.Logging;
using Serilog.Events;

namespace SW.Utility.Core
{
    public interface ISerilogCreator
    {
        LogEventLevel LogLevel { get; }
        Serilog.ILogger Create();
        ILoggerFactory Factory();
        ILoggerProvider Provider();
        void ChangeLogLevel(LogEventLevel level);
        void ChangeLogLevelCom(LogEventLevel level);
        void DefaultLogLevel();
    }
}
