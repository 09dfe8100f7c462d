/*
 * Tests that need no device: the RNDIS address lookup, the Lang text lookup, and SeriloggerW10
 * writing to its file and changing its level.
 */
using NormeLix.Services;
using NormeLix.Utils;
using Serilog;
using Serilog.Events;
using Xunit;

namespace NormeLix.Tests
{
    public class TextAndLogTests
    {
        [Fact]
        public void GetRNDISIPFirstOrDefault_gives_null_without_WMI()
        {
            // The test expects null on a machine where the WMI query yields nothing.
            Assert.Null(IPUtils.GetRNDISIPFirstOrDefault());
        }

        [Fact]
        public void Lang_T_gives_the_text_of_a_known_key_and_an_unknown_key_unchanged()
        {
            // A known key gives its property's text, which differs from the key itself. An unknown
            // key comes back unchanged.
            Assert.Equal(Lang.SLG_WELCOME, Lang.T("SLG_WELCOME"));
            Assert.NotEqual("SLG_WELCOME", Lang.T("SLG_WELCOME"));
            Assert.Contains(Constants.AJS_VERSION, Lang.SLG_AJS_WARNING_TEXT);
            Assert.Equal("SLG_NO_SUCH_KEY", Lang.T("SLG_NO_SUCH_KEY"));
        }

        [Fact]
        public void SeriloggerW10_logs_to_its_file_at_the_level_it_is_set_to()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var creator = new SeriloggerW10("Test", folder, "test.log", "testCom.log",
                LogEventLevel.Information, LogEventLevel.Information, "", false);
            SW.Utility.Core.Logger.Init(creator);

            // The first line is logged at Information, before the level is raised to Warning, so
            // it must appear. After the change, Logger.I is dropped and Logger.W is kept.
            creator.Create().Information("first line");
            creator.ChangeLogLevel(LogEventLevel.Warning);
            SW.Utility.Core.Logger.I("second line", "Method1");
            SW.Utility.Core.Logger.W("third line", "Method2");
            // Closes and flushes the static Log so the file is complete before it is read.
            Log.CloseAndFlush();

            // The pattern also matches testCom.log, so Assert.Single requires that only the main
            // log file exists.
            var text = File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "test*.log")));
            Assert.Contains("first line", text);
            Assert.DoesNotContain("second line", text);
            // The test expects the source context "Test", then the method name passed to W, then
            // the text.
            Assert.Contains("Test Method2 third line", text);
            Assert.Equal(LogEventLevel.Warning, creator.LogLevel);
            Directory.Delete(folder, true);
        }
    }
}
