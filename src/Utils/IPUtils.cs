/*
 * Finds a USB network-linked analyzer from Windows WMI adapter data and talks to it over insecure
 * gRPC on port 50051. To reach the device, discovery takes the host's RNDIS adapter address and
 * rewrites its last octet to 1. Each device operation opens its own channel, waits up to
 * GRPC_TIMEOUT_S seconds for it to become ready, makes its calls and shuts the channel down, so
 * methods share no channel or client. BackupSettings reads the firmware version first and refuses
 * versions below 2.0.0. It then writes three protobuf configuration blobs to files with a common
 * timestamped name, and RestoreSettings parses two of them back from that shared base path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using NormeLix.Utils.Exceptions;
using sw.j1grpc;
using SW.Utility.Core;

namespace NormeLix.Utils
{
    /// <summary>
    /// Every member is static, and the only shared value is the connect timeout constant.
    /// </summary>
    public class IPUtils
    {
        /// <summary>
        /// Seconds allowed for ConnectAsync in every method; GrpcPingTest also uses it as its
        /// streaming deadline.
        /// </summary>
        private const int GRPC_TIMEOUT_S = 3;

        public static string? GetRNDISIPFirstOrDefault()
        {
            try
            {
                List<string> allIPs = GetCurrentRNDISIPs();

                foreach (string ip in allIPs)
                {
                    if (string.IsNullOrEmpty(ip))
                    {
                        continue;
                    }

                    // This is a substring test, so any address containing 169.254 is skipped,
                    // which covers the link-local range an adapter falls back to without a lease.
                    if (ip.Contains("169.254"))
                    {
                        continue;
                    }

                    // Null only when the address has fewer than four dot-separated parts, in which
                    // case the next adapter's address is tried.
                    string? j1Ip = RNDISIPtoJ1IP(ip);
                    if (string.IsNullOrEmpty(j1Ip))
                    {
                        continue;
                    }

                    return j1Ip;
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.E("GRPC scan for ips", ex, nameof(GetRNDISIPFirstOrDefault));
                return null;
            }
        }

        /// <summary>
        /// Returns true when the reboot request was issued, or when the catch below reads the
        /// failure as the device dropping the link. Returns false on a channel that is not ready or
        /// on any other error.
        /// </summary>
        public static async Task<bool> RebootInUpdateMode(string ip, CancellationToken cancel)
        {
            Channel? grpcChannel = null;
            try
            {
                Logger.I($"GRPC run software update to {ip}:{50051}", nameof(RebootInUpdateMode));
                grpcChannel = new Channel(ip, 50051, ChannelCredentials.Insecure);
                // One start time is captured, so the 3 s connect deadline and the 120 s stream
                // deadline both count from this moment, not from when the stream opens.
                DateTime timeout = DateTime.UtcNow;
                await grpcChannel.ConnectAsync(timeout.AddSeconds(GRPC_TIMEOUT_S));
                if (grpcChannel.State != ChannelState.Ready)
                {
                    Logger.E("GRPC can't reboot, channel state " + grpcChannel.State);
                    return false;
                }
              
                var analyzer = new Analyzer.AnalyzerClient(grpcChannel);
                // HeaderStateGet streams device status, and the loop reads messages until one
                // reports Diluter false, taken as auto-zero finished. If the stream ends first,
                // the reboot still proceeds. If the 120 s deadline passes or cancel is signalled,
                // an RpcException goes to the catch and the method returns false.
                using (AsyncServerStreamingCall<HeaderState> headerStream =
                       analyzer.HeaderStateGet(new Empty(), null, timeout.AddSeconds(120), cancel))
                {
                    while (await headerStream.ResponseStream.MoveNext())
                    {
                        if (headerStream.ResponseStream.Current.Diluter == false)
                        {
                            Logger.I("End Autozero", nameof(RebootInUpdateMode));
                            break;
                        }
                        else
                        {
                            Logger.I("Autozeroing...", nameof(RebootInUpdateMode));
                        }
                    }
                }
                // Fixed two-second pause between the end of auto-zero and the reboot command.
                await Task.Delay(2000);

                Logger.I($"GRPC RebootSet {ip}:{50051} {grpcChannel.State}", nameof(RebootInUpdateMode));
                // Update = true requests the reboot into update mode. The reply of the blocking
                // RebootSet call is not used.
                var req = new RebootRequest{ Update = true, Timeout = 2};
                analyzer.RebootSet(req);
                Logger.I($"GRPC Reboot sent to {ip}:{50051} {grpcChannel.State}", nameof(RebootInUpdateMode));
              
                await grpcChannel.ShutdownAsync();
                grpcChannel = null;
                return true;
            }
            catch (RpcException rex)
            {
                // A removed stream or Unknown status counts as success, because the device can
                // reset while RebootSet is still open. Every other status code returns false.
                if (rex.Status.Detail == "Stream removed" || rex.StatusCode==StatusCode.Unknown)
                {
                    Logger.I($"GRPC Reboot sent to {ip}:{50051}", nameof(RebootInUpdateMode));
                    return true;
                }
                
                Logger.E("GRPC reboot rex " + ip, rex);
                return false;
            }
            catch (Exception ex)
            {
                Logger.E("GRPC reboot ex " + ip, ex);
            }
            finally
            {
                if (grpcChannel != null)
                {
                    await grpcChannel.ShutdownAsync();
                }
            }

            // Reached only after a non-gRPC exception, which has already been logged.
            return false;
        }

        /// <summary>
        /// Returns true only if the channel connects within GRPC_TIMEOUT_S seconds and the first
        /// header-state message arrives before a deadline of the same length. Any exception,
        /// including deadline exceeded or cancellation, yields false.
        /// </summary>
        public static async Task<bool> GrpcPingTest(string ip, CancellationToken cancel)
        {
            bool testOk = false;
            Channel? grpcChannel = null;
            try
            {
                grpcChannel = new Channel(ip, 50051, ChannelCredentials.Insecure);
                DateTime timeout = DateTime.UtcNow;
                await grpcChannel.ConnectAsync(timeout.AddSeconds(GRPC_TIMEOUT_S));
                if (grpcChannel.State == ChannelState.Ready)
                {
                    var analyzer = new Analyzer.AnalyzerClient(grpcChannel);
                    timeout = DateTime.UtcNow;
                    using (AsyncServerStreamingCall<HeaderState> header =
                           analyzer.HeaderStateGet(new Empty(), null, timeout.AddSeconds(GRPC_TIMEOUT_S), cancel))
                    {
                        // The body always breaks after its first pass, so this loop acts as a
                        // single read of one status message.
                        while (await header.ResponseStream.MoveNext(cancel))
                        {
                            testOk = header?.ResponseStream?.Current != null;
                            if (!testOk)
                            {
                                break;
                            }
                            var state = header?.ResponseStream.Current;
                            Logger.I($"Ping ok, dilutor={state.Diluter}, Battery={state.Battery}",
                                nameof(GrpcPingTest));
                            break;
                        }
                    }
                }
                else
                {
                    Logger.E("GRPC pinging test channel status  " + grpcChannel.State, null, nameof(GrpcPingTest));
                }

                await grpcChannel.ShutdownAsync();
                grpcChannel = null;

            }
            catch (System.Exception ex)
            {
                Logger.E("GRPC pinging test to " + ip, ex, nameof(GrpcPingTest));
            }
            finally
            {
                if (grpcChannel != null)
                {
                    await grpcChannel.ShutdownAsync();
                }
            }

            return testOk;
        }

        /// <summary>
        /// Returns (ok, extPath, intPath, versionTooOld). A firmware version that is too old gives
        /// (false, "", "", true), and connection or device errors give (false, "", "", false).
        /// Missing key data raises DataLostException to the caller after the files are written. The
        /// countries file path is not returned.
        /// </summary>
        public static async Task<(bool result, string extPath, string intPath, bool invalidVersion)> BackupSettings(string ip, CancellationToken cancel)
        {
            // Placeholder tag for the error log in case the call fails before the serial number is
            // read.
            string serialTag = "xxx";
            Channel? grpcChannel = null;
            try
            {
                
                Logger.I($"GRPC backupping settings from {ip}:{50051}", nameof(BackupSettings));
                grpcChannel = new Channel(ip, 50051, ChannelCredentials.Insecure);
                DateTime timeout = DateTime.UtcNow;
                await grpcChannel.ConnectAsync(timeout.AddSeconds(GRPC_TIMEOUT_S));
                if (grpcChannel.State != ChannelState.Ready)
                {
                    Logger.E("GRPC can't backup, channel state " + grpcChannel.State);
                    return (false, "", "", false);
                }

                var analyzer = new Analyzer.AnalyzerClient(grpcChannel);
                // Firmware info is fetched first, so the version gate runs before any
                // configuration is read.
                ModelDetails details = await analyzer.InfoServiceModelGetAsync(new Empty());
                SdkSysInfo info = SdkInfoVersionGet(details);

                // SdkInfoVersionGet has already removed the leading v and turned rc into a dot,
                // and here colons are stripped. For example, "v2.1rc3" becomes 2.1.3 and passes,
                // while "1.9.4" is rejected. A string that System.Version can't parse throws and
                // ends in the general catch.
                var fwV = new System.Version(info.VersionFw.Replace(":", ""));
                if (fwV < new System.Version("2.0"))
                {
                    Logger.E("GRPC invalid version " + info.VersionFw);
                    return (false, "", "", true);
                }

                ExternalConfig data = await analyzer.ExternalConfigGetAsync(new Empty());

                // Example: serial 123 with board serial 45 gives the tag "_SN123_BOARD45", which
                // becomes part of every backup file name.
                serialTag = "_SN" + data.Serialnumber;
                Logger.I($"GRPC backupping extCfg from {ip}:{50051} {grpcChannel.State} {serialTag}", nameof(BackupSettings));
                
                var dataInt = await analyzer.InternalConfigGetAsync(new Empty());
                if (!string.IsNullOrWhiteSpace(dataInt.Serialnumberboard))
                {
                    serialTag += "_BOARD" + dataInt.Serialnumberboard ;
                }

                Logger.I($"GRPC backupping intCfg from {ip}:{50051} {grpcChannel.State} {serialTag}", nameof(BackupSettings));
                var countries = await analyzer.CountriesSettingsGetAsync(new Empty());
                Logger.I($"GRPC backupping countries settings from {ip}:{50051} {grpcChannel.State} {serialTag}", nameof(BackupSettings));

                // Backups go under the user's roaming application data folder in NormeLix\Backup,
                // which is created on first use.
                string backupFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NormeLix", "Backup");
                if (!Directory.Exists(backupFolder))
                {
                    Directory.CreateDirectory(backupFolder);
                }

                // All three files share one timestamp-plus-tag base name and differ only by
                // extension (.ext, .int, .cs). RestoreSettings relies on this by appending .ext
                // and .int to that base.
                string dt = DateTime.Now.ToString("yyyyyMMddHHmmss");
                string resultExt = Path.Combine(backupFolder, dt+ serialTag +  ".ext" );
                string resultInt = Path.Combine(backupFolder, dt+serialTag+ ".int");
                string resultSettings = Path.Combine(backupFolder, dt + serialTag + ".cs");

                File.WriteAllBytes(resultExt, data.ToByteArray());
                Logger.I("GRPC backupped extCfg to " + resultExt + " " + serialTag, nameof(BackupSettings));

                File.WriteAllBytes(resultInt, dataInt.ToByteArray());
                Logger.I("GRPC backupped intCfg to " + resultInt + " " + serialTag, nameof(BackupSettings));

                File.WriteAllBytes(resultSettings, countries.ToByteArray());
                Logger.I("GRPC backupped cs to " + resultSettings + " " + serialTag, nameof(BackupSettings));

                // These three flags feed DataLostException: the first for an empty external serial
                // or model, the second for empty calibration SP1, the third for empty country
                // macro families.
                bool extLost = false;
                bool calibLost = false;
                bool countriesLost = false;
                if (string.IsNullOrWhiteSpace(data?.Serialnumber))
                {
                    Logger.E("DATA.LOSS " + serialTag + ": extcfg.SN");
                    extLost = true;
                }
                if (string.IsNullOrWhiteSpace(data?.Model))
                {
                    Logger.E("DATA.LOSS " + serialTag + ": extcfg.MODEL");
                    extLost = true;
                }

                // With null-conditional access, a missing Calib or SP1 yields null, which doesn't
                // equal 0. So only an existing empty list sets the flag, and the same holds for
                // MacroFamily below.
                if (dataInt?.Calib?.SP1?.Count == 0)
                {
                    Logger.E("DATA.LOSS " + serialTag + ": intcfg.SP1");
                    calibLost = true;
                }

                if (countries?.MacroFamily?.Count == 0)
                {
                    Logger.E("DATA.LOSS " + serialTag + ": countrysettings");
                    countriesLost = true;
                }

                await grpcChannel.ShutdownAsync();
                grpcChannel = null;

                // This check runs after the files are written and the channel is shut down, so the
                // backup files stay on disk even when data loss is reported.
                if (countriesLost || calibLost || extLost)
                {
                    throw new DataLostException("DATA:", extLost, calibLost, countriesLost);
                }
                return (true, resultExt, resultInt, false);
            }
            catch (DataLostException de)
            {
                // Rethrown here so the general catch below can't turn it into a plain failure
                // tuple.
                throw de;
            }
            catch (Exception ex)
            {
                Logger.E("GRPC backup error " + ip + " " + serialTag, ex);
                return (false, "", "", false);
            }
            finally
            {
                if (grpcChannel != null)
                {
                    await grpcChannel.ShutdownAsync();
                }
            }
        }

        /// <summary>
        /// Takes the shared base path without extension. A missing file leaves its slot null but
        /// still reports success, so (true, null, null) means neither file exists, while a read or
        /// parse error returns (false, null, null). The tuple is ordered internal then external,
        /// the reverse of the path order in BackupSettings.
        /// </summary>
        public static async Task<(bool valid, InternalConfig? internalCfg, ExternalConfig? externalCfg)> RestoreSettings(string pathNoExt, CancellationToken cancelToken)
        {
            ExternalConfig? extConfig = null;
            InternalConfig? intCfg = null;
            try
            {
                string pathExt = pathNoExt + ".ext";
                if (File.Exists(pathExt))
                {
                    extConfig = ExternalConfig.Parser.ParseFrom(File.ReadAllBytes(pathExt));
                }
            }
            catch
            {
                return (false, null, null);
            }

            try
            {
                string pathInt = pathNoExt + ".int";
                if (File.Exists(pathInt))
                {
                    intCfg = InternalConfig.Parser.ParseFrom(File.ReadAllBytes(pathInt));
                }
            }
            catch
            {
                return (false, null, null);
            }

            return (true, intCfg, extConfig);
        }

        /// <summary>
        /// Makes two passes over WMI Win32_NetworkAdapterConfiguration instances with IP enabled:
        /// first matching on service name, then, only if that finds nothing, on description. Each
        /// matching adapter contributes the first entry of its IPAddress array.
        /// </summary>
        private static List<string> GetCurrentRNDISIPs()
        {
            var result = new List<string>();
            using var interfaces = new ManagementClass("Win32_NetworkAdapterConfiguration");
            using ManagementObjectCollection col = interfaces.GetInstances();

            foreach (ManagementObject adapter in col)
            {
                using var adapterObject = adapter;
                if ((bool)adapter["IPEnabled"] == true)
                {
                    string? caption = adapter["Caption"]?.ToString();
                    string? desc = adapter["Description"]?.ToString();
                    string? serv = adapter["ServiceName"]?.ToString();
                    // Matches RNDIS case-insensitively. An adapter with no ServiceName gives null
                    // here, which isn't false, so that adapter is kept.
                    if (serv?.ToUpperInvariant()?.Contains("RNDIS") == false)
                    {
                        continue;
                    }
                    var ip = ((string[])adapter["IPAddress"])?.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(ip))
                    {
                        Logger.I($"GRPC fine found Ip-ed srv:{serv} {caption}:{desc} to {ip}");
                        result.Add(ip);
                    }
                }
            }

            if (result.Count > 0)
            {
                return result;
            }
           
            // Numbers only the matching adapters in the property dump, so each adapter's log lines
            // can be grouped.
            int i = 0;

            Logger.W("GRPC fine not found, going old...");
            foreach (ManagementObject adapter in col)
            {
                using var adapterObject = adapter;
                if ((bool)adapter["IPEnabled"] == true)
                {
                    string? caption = adapter["Caption"]?.ToString();
                    string? desc = adapter["Description"]?.ToString();
                    string? serv = adapter["ServiceName"]?.ToString();
                    // The fallback match on NDIS is case-sensitive and also hits descriptions
                    // containing RNDIS. A null description is not skipped, and every property of
                    // each matching adapter is logged.
                    if ( desc?.Contains("NDIS") == false)  
                    {
                        continue;
                    }
                    i++;
                    foreach (var prop in adapter.Properties)
                    {
                        Logger.I($"Obj[{i}]prop {prop.Name}:{prop.Type} --> {prop.Value}");
                    }
                    var ip = ((string[])adapter["IPAddress"])?.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(ip))
                    {
                        Logger.I($"GRPC found Ip-ed {caption}:{desc} to {ip}");
                        result.Add(ip);
                    }
                }
            }

            return result;
        }

        private static string? RNDISIPtoJ1IP(string rndisip)
        {
            try
            {
                Logger.I("GRPC rndis to j1 ip " + rndisip);
                var ips = rndisip.Split('.');
                if (Int32.TryParse(ips[3], out int v))
                {
                    if (v > 1)
                    {
                        ips[3] = "1";
                    }
                }

                return string.Join('.', ips);
            }
            catch (Exception ex)
            {
                Logger.E("GRPC rndis to j1 ip error", ex);
            }

            return null;
        }

        /// <summary>
        /// Builds an SdkSysInfo from the typed key/value list in ModelDetails. Text fields take the
        /// value or an empty string, and numeric fields are set only when the value parses as an
        /// unsigned integer. A kind that appears twice takes its later entry, and unknown kinds are
        /// ignored.
        /// </summary>
        static SdkSysInfo SdkInfoVersionGet(ModelDetails details)
        {
            var info = new SdkSysInfo();
            foreach (var detail in details.List)
            {
                switch ((TipoSystemInfo)detail.TipoSystemInfo)
                {
                    case TipoSystemInfo.Model:
                    {
                        info.Model = detail.Value ?? "";
                        Logger.I("SdkInfo Model=" + info.Model);
                    }
                        break;
                    case TipoSystemInfo.SerialNumber:
                    {
                        info.SerialNumber = detail.Value ?? "";
                        Logger.I("SdkInfo S/N=" + info.SerialNumber);
                    }
                        break;
                    case TipoSystemInfo.Fwver:
                    {
                        // TrimStart removes every leading v, not just one; for example, "v2.0rc1"
                        // becomes "2.0.1".
                        info.VersionFw = detail.Value?.TrimStart('v').Replace("rc",".") ?? "";
                        Logger.I("SdkInfo FW=" + info.VersionFw);
                    }
                        break;
                    case TipoSystemInfo.VersionDb:
                    {
                        if (UInt32.TryParse(detail.Value ?? "", out uint v))
                        {
                            info.VersionDb = v;
                            Logger.I($"SdkInfo version db={info.VersionDb}");
                        }
                    }
                        break;
                    case TipoSystemInfo.VersionsystemHwRevisionLcd:
                    {
                        if (UInt32.TryParse(detail.Value ?? "", out uint v))
                        {
                            info.HwRevisionLcd = v;
                            Logger.I($"SdkInfo version LCD={info.HwRevisionLcd}");
                        }
                    }
                        break;
                    case TipoSystemInfo.VersionsystemHwRevisionBattery:
                    {
                        if (UInt32.TryParse(detail.Value ?? "", out uint v))
                        {
                            info.HwRevisionBattery = v;
                            Logger.I($"SdkInfo version batt={info.HwRevisionBattery}");
                        }
                    }
                        break;
                    case TipoSystemInfo.InternalProgVer:
                    {
                        if (UInt32.TryParse(detail.Value ?? "", out uint v))
                        {
                            info.VersionInternalCfg = v;
                            Logger.I($"SdkInfo version intCfg={info.VersionInternalCfg}");
                        }
                    }
                        break;
                    case TipoSystemInfo.InternalCountrycodeVer:
                    {
                        if (UInt32.TryParse(detail.Value ?? "", out uint v))
                        {
                            info.VersionCountry = v;
                            Logger.I($"SdkInfo version country={info.VersionCountry}");
                        }
                    }
                        break;
                    case TipoSystemInfo.InternalVerconfig:
                    {
                        if (UInt32.TryParse(detail.Value ?? "", out uint v))
                        {
                            info.VersionExternalCfg = v;
                            Logger.I($"SdkInfo version extCfg={info.VersionExternalCfg}");
                        }
                    }
                        break;
                    case TipoSystemInfo.SdkVersion:
                    {
                        if (UInt32.TryParse(detail.Value ?? "", out uint v))
                        {
                            info.VersionSdk = v;
                            Logger.I($"SdkInfo version sdk={info.VersionSdk}");
                        }
                    }
                        break; 
                    default:
                        break;
                }
            }

            return info;
        }

        /// <summary>
        /// Sends one SDK ping with mode 0 and ignores the reply. Returns true whenever no exception
        /// escapes, including when the channel is not ready, which is only logged; an exception
        /// from connect, the call or shutdown gives false.
        /// </summary>
        public static async Task<bool> SdkPingForBlockingGUI(string ip, CancellationToken cancel)
        {
            Channel? grpcChannel = null;
            try
            {
                grpcChannel = new Channel(ip, 50051, ChannelCredentials.Insecure);
                DateTime timeout = DateTime.UtcNow;
                await grpcChannel.ConnectAsync(timeout.AddSeconds(GRPC_TIMEOUT_S));
                if (grpcChannel.State == ChannelState.Ready)
                {
                    var sdk = new Sdk.SdkClient(grpcChannel);
                    SdkPingRequest req = new SdkPingRequest();
                    req.Mode = 0;
                    // No deadline is passed here, so this call waits until it completes, fails or
                    // cancel is signalled.
                    await sdk.SdkPingGetAsync(req, null, null, cancel);
                   
                }
                else
                {
                    Logger.E("GRPC SDK ping channel status  " + grpcChannel.State);
                }

                await grpcChannel.ShutdownAsync();
                grpcChannel = null;
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.E("GRPC SDK ping to " + ip, ex);
            }
            finally
            {
                if (grpcChannel != null)
                {
                    await grpcChannel.ShutdownAsync();
                }
            }

            return false;
        }
    }
}
