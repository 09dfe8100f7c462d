/*
 * The start: builds the process-wide logger, with its files under the user's AppData/NormeLix
 * folder, and hands it to Logger before MainWindow opens.
 */
using NormeLix.Services;
using Serilog.Events;
using SW.Utility.Core;
using System.IO;
using System.Windows;

namespace NormeLix
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NormeLix");
            Logger.Init(new SeriloggerW10("NormeLix", folder, "NormeLix.log", "NormeLixCom.log",
                LogEventLevel.Information, LogEventLevel.Information, "", false));
            base.OnStartup(e);
        }
    }
}
