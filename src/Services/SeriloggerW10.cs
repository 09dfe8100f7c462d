/*
 * The constructor builds the process-wide Serilog logger out of four sub-loggers. General events
 * go to the console and to a rolling file, and events carrying a "COM" property go to a second
 * console sink and a second rolling file. Each pair follows its own level switch. Create, Factory
 * and Provider return the static logger or adapters over it, so call them only after construction.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;
using SW.Utility.Core;

namespace NormeLix.Services;

public class SeriloggerW10 : ISerilogCreator
{
    /// <summary>
    /// Per-file cap of 200 × 1024 × 1024 = 209,715,200 bytes and 30 retained files, applied to both
    /// file sinks.
    /// </summary>
    public long FileSizeLimit => 200 * 1024 * 1024;
    public int FileCountLimit => 30;

    readonly LogEventLevel _DefaultLogLevel;
    readonly LogEventLevel _DefaultLogLevelCom;
    LoggingLevelSwitch _LogLevelSwitch;
    LoggingLevelSwitch _LogLevelComSwitch;

    /// <summary>
    /// Reports the general switch only, not the COM one.
    /// </summary>
    public LogEventLevel LogLevel => _LogLevelSwitch.MinimumLevel;

    public string Prefix { get; set; }
    public string Folder { get; set; }
    public string File { get; set; }
    public string FileCom { get; set; }

    /// <summary>
    /// The constructor reads both paths once to open the sinks, so changing Folder or File
    /// afterwards does not move the files.
    /// </summary>
    public string FullPath => System.IO.Path.Combine(Folder, File);
    public string FullPathCom => System.IO.Path.Combine(Folder, FileCom);

    public string DatabaseFullPath { get; set; }

    public bool SingleFileFlat { get; private set; }

    private LoggerConfiguration _LogConfig;

    public Serilog.ILogger Create()
    {
        return Log.Logger;
    }

    public ILoggerFactory Factory()
    {
        return new SerilogLoggerFactory();
    }

    public ILoggerProvider Provider()
    {
        return new SerilogLoggerProvider();
    }

    /// <summary>
    /// Takes effect at once on the running logger, because the sub-loggers are bound to the switch
    /// rather than to a fixed level.
    /// </summary>
    public void ChangeLogLevel(LogEventLevel level)
    {
        _LogLevelSwitch.MinimumLevel = level;
    }

    public void ChangeLogLevelCom(LogEventLevel level)
    {
        _LogLevelComSwitch.MinimumLevel = level;
    }

    public void DefaultLogLevel()
    {
        _LogLevelSwitch.MinimumLevel = _DefaultLogLevel;
        _LogLevelComSwitch.MinimumLevel = _DefaultLogLevelCom;
    }

    public SeriloggerW10(string prefix, string folder, string logFileName, string logFileNameCom, LogEventLevel defaultLogLevel,
        LogEventLevel defaultLogLevelCom, string databaseFullPath, bool singleFlat)
    {
        this.Prefix = prefix;
        this.Folder = folder;
        this.File = logFileName;
        this.FileCom = logFileNameCom;
        this.DatabaseFullPath = databaseFullPath;
        this._DefaultLogLevel = defaultLogLevel;
        this._DefaultLogLevelCom = defaultLogLevelCom;

        this._LogLevelSwitch = new LoggingLevelSwitch(defaultLogLevel);
        this._LogLevelComSwitch = new LoggingLevelSwitch(defaultLogLevelCom);

        // The root minimum is Verbose so that the two switches alone decide what passes. The
        // filters test only whether a COM property is present, whatever its value, so each event
        // reaches exactly one console sink and one file sink.
        this._LogConfig = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .Enrich.WithProperty("SourceContext", this.Prefix)

        .WriteTo.Logger(lc => lc
            .WriteTo.Console(outputTemplate: SW.Utility.Core.Logger.OutputTemplate)
            .MinimumLevel.ControlledBy(_LogLevelSwitch)
            .Filter.ByExcluding(e => e.Properties.ContainsKey("COM"))
        )

        .WriteTo.Logger(lc => lc
            .WriteTo.Console(outputTemplate: SW.Utility.Core.Logger.OutputTemplate)
            .MinimumLevel.ControlledBy(_LogLevelComSwitch)
            .Filter.ByIncludingOnly(e => e.Properties.ContainsKey("COM"))
        )

        .WriteTo.Logger(lc => lc
            .WriteTo.File(this.FullPath, outputTemplate: SW.Utility.Core.Logger.OutputTemplate, fileSizeLimitBytes: FileSizeLimit,
            rollingInterval: SW.Utility.Core.Logger.RollingInterval, retainedFileCountLimit: FileCountLimit)
            .MinimumLevel.ControlledBy(_LogLevelSwitch)
            .Filter.ByExcluding(e => e.Properties.ContainsKey("COM"))
        )

        .WriteTo.Logger(lc => lc
            .WriteTo.File(this.FullPathCom, outputTemplate: SW.Utility.Core.Logger.OutputTemplate, fileSizeLimitBytes: FileSizeLimit,
            rollingInterval: SW.Utility.Core.Logger.RollingInterval, retainedFileCountLimit: FileCountLimit)
            .MinimumLevel.ControlledBy(_LogLevelComSwitch)
            .Filter.ByIncludingOnly(e => e.Properties.ContainsKey("COM"))
        );

        this.SingleFileFlat = singleFlat;

        // Replaces the global logger, so a second instance would redirect all logging in the
        // process.
        Log.Logger = _LogConfig.CreateLogger();
        // Fatal is the highest level, so these separator lines always reach the general sinks at
        // any switch setting.
        Log.Fatal(string.Empty);
        Log.Fatal("---");
        Log.Fatal(string.Empty);
        // Both lines lack a COM property, so they go to the general sinks, and only when the
        // general switch is at Verbose.
        Log.Verbose("Started new serilogger {SeriloggerW10} on file {File}", this, FullPath);
        Log.Verbose("Started new serilogger {SeriloggerW10} on file {File}", this, FullPathCom);
    }
}
