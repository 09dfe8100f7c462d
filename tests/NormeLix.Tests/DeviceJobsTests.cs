using System.Reflection;
using Device;
using Grpc.Core;
using NormeLix.Utils;
using NormeLix.Utils.Exceptions;
using sw.j1grpc;
using Xunit;

// The device stand-in holds port 50051 and SeriloggerW10 replaces the process-wide logger, so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NormeLix.Tests
{
    /// <summary>
    /// The device jobs of IPUtils against the analyzer stand-in, listening on this machine.
    /// </summary>
    public class DeviceJobsTests : IAsyncLifetime
    {
        static readonly string Ip = Environment.GetEnvironmentVariable("NORMELIX_TEST_DEVICE_IP") ?? "127.0.0.1";

        /// <summary>
        /// The backup file names come from these serials: SerialNumber "123" and BoardSerialNumber
        /// "45" give the "_SN123_BOARD45" suffix the backup tests expect.
        /// </summary>
        readonly AnalyzerDevice _Device = new AnalyzerDevice
        {
            Model = "J1",
            SerialNumber = "123",
            FirmwareVersion = "v2.1rc3",
            BoardSerialNumber = "45",
        };

        readonly string _AppData = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The folder where the tests expect BackupSettings to put its files:
        /// &lt;temp&gt;/NormeLix/Backup.
        /// </summary>
        string BackupFolder => Path.Combine(_AppData, "NormeLix", "Backup");

        public Task InitializeAsync()
        {
            // BackupSettings writes under the user's application data folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _AppData);
            // Environment.GetFolderPath(ApplicationData) reads APPDATA on Windows and
            // XDG_CONFIG_HOME on Unix, so setting both sends the backups to the temp folder on
            // either platform.
            Environment.SetEnvironmentVariable("APPDATA", _AppData);
            // HeaderStateGet streams the three states below in the order they are added, and the
            // last one has Diluter false.
            _Device.SP1.Add(1.5f);
            _Device.MacroFamilies.Add("EU");
            _Device.HeaderStates.Add(new HeaderState { Diluter = true, Battery = 80 });
            _Device.HeaderStates.Add(new HeaderState { Diluter = true, Battery = 80 });
            _Device.HeaderStates.Add(new HeaderState { Diluter = false, Battery = 80 });
            _Device.Start(Ip);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The channels that Grpc.Core still holds open: each one stays registered until it is shut
        /// down.
        /// </summary>
        static int OpenChannels()
        {
            // Reads the private static registeredChannels set of GrpcEnvironment by reflection; if
            // that field is not there, the null-forgiving GetValue throws.
            var channels = (HashSet<Channel>)typeof(GrpcEnvironment)
                .GetField("registeredChannels", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            lock (channels)
            {
                return channels.Count;
            }
        }

        /// <summary>
        /// Killing the server frees port 50051 for the next test, and the recursive delete also
        /// removes any backups the test wrote.
        /// </summary>
        public async Task DisposeAsync()
        {
            await _Device.StopAsync();
            Directory.Delete(_AppData, true);
        }

        [Fact]
        public async Task GrpcPingTest_answers_while_the_device_listens()
        {
            Assert.True(await IPUtils.GrpcPingTest(Ip, CancellationToken.None));

            await _Device.StopAsync();
            // The count is taken after the server is down, so an equal count afterwards means the
            // failed ping left no extra registered channel behind.
            var open = OpenChannels();
            Assert.False(await IPUtils.GrpcPingTest(Ip, CancellationToken.None));
            Assert.Equal(open, OpenChannels());
        }

        [Fact]
        public async Task SdkPingForBlockingGUI_pings_while_the_device_listens()
        {
            Assert.True(await IPUtils.SdkPingForBlockingGUI(Ip, CancellationToken.None));
            Assert.Equal(0, Assert.Single(_Device.Pings).Mode);

            await _Device.StopAsync();
            var open = OpenChannels();
            Assert.False(await IPUtils.SdkPingForBlockingGUI(Ip, CancellationToken.None));
            Assert.Equal(open, OpenChannels());
        }

        [Fact]
        public async Task BackupSettings_writes_the_three_files_named_after_the_serials()
        {
            // The job returns a tuple with result, invalidVersion and the paths of the .ext and
            // .int files.
            var backup = await IPUtils.BackupSettings(Ip, CancellationToken.None);

            Assert.True(backup.result);
            Assert.False(backup.invalidVersion);
            Assert.Equal(BackupFolder, Path.GetDirectoryName(backup.extPath));
            Assert.EndsWith("_SN123_BOARD45.ext", backup.extPath);
            Assert.EndsWith("_SN123_BOARD45.int", backup.intPath);
            // The third file has the same base name as the .ext file, with a .cs extension.
            Assert.True(File.Exists(Path.ChangeExtension(backup.extPath, ".cs")));
        }

        [Fact]
        public async Task BackupSettings_refuses_firmware_older_than_2_0()
        {
            // "v1.9" is older than 2.0, so the job must return invalidVersion and must not even
            // create the backup folder.
            _Device.FirmwareVersion = "v1.9";

            var backup = await IPUtils.BackupSettings(Ip, CancellationToken.None);

            Assert.False(backup.result);
            Assert.True(backup.invalidVersion);
            Assert.False(Directory.Exists(BackupFolder));

            // A release with only major and minor parts is 2.0 itself, not older.
            _Device.FirmwareVersion = "v2.0";
            Assert.True((await IPUtils.BackupSettings(Ip, CancellationToken.None)).result);
        }

        [Fact]
        public async Task BackupSettings_reports_lost_data_after_writing_the_files()
        {
            // An empty serial and an empty MacroFamily list make the job write its files and then
            // throw. With the serial empty, the suffix becomes "_SN_BOARD45".
            _Device.SerialNumber = "";
            _Device.MacroFamilies.Clear();

            var lost = await Assert.ThrowsAsync<DataLostException>(() => IPUtils.BackupSettings(Ip, CancellationToken.None));

            // The expected flags are ExtEE and CS set with IntEE clear, which matches the message
            // "DATA:EXTCS".
            Assert.True(lost.ExtEE);
            Assert.False(lost.IntEE);
            Assert.True(lost.CS);
            Assert.Equal("DATA:EXTCS", lost.Message);
            Assert.Equal(3, Directory.GetFiles(BackupFolder, "*_SN_BOARD45.*").Length);
        }

        [Fact]
        public async Task RestoreSettings_reads_back_a_backup()
        {
            var backup = await IPUtils.BackupSettings(Ip, CancellationToken.None);
            // Passing null to ChangeExtension drops ".ext", which leaves the shared base path that
            // RestoreSettings is given.
            var basePath = Path.ChangeExtension(backup.extPath, null);

            var restored = await IPUtils.RestoreSettings(basePath, CancellationToken.None);

            Assert.True(restored.valid);
            Assert.Equal("123", restored.externalCfg?.Serialnumber);
            Assert.Equal("J1", restored.externalCfg?.Model);
            Assert.Equal("45", restored.internalCfg?.Serialnumberboard);
            Assert.Equal(new[] { 1.5f }, restored.internalCfg?.Calib.SP1);
        }

        [Fact]
        public async Task RestoreSettings_without_files_is_empty_and_with_a_corrupt_file_invalid()
        {
            var basePath = Path.Combine(_AppData, "none");

            // When neither file exists, the result counts as valid and both configs are null.
            Assert.Equal((true, null, null), await IPUtils.RestoreSettings(basePath, CancellationToken.None));

            // Three 0xFF bytes cannot be read as a config, so the result must be invalid.
            File.WriteAllBytes(basePath + ".int", new byte[] { 0xFF, 0xFF, 0xFF });
            Assert.False((await IPUtils.RestoreSettings(basePath, CancellationToken.None)).valid);
        }

        [Fact]
        public async Task RebootInUpdateMode_waits_for_the_end_of_autozero_then_asks_for_update_mode()
        {
            Assert.True(await IPUtils.RebootInUpdateMode(Ip, CancellationToken.None));

            Assert.True(Assert.Single(_Device.Reboots).Update);
        }
    }
}
