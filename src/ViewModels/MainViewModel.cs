/*
 * Drives a firmware update of a device reached over an RNDIS network link, and can optionally
 * update its AJS sensors as well. StartInternal runs the whole sequence. It backs up settings over
 * gRPC, uploads and runs patch scripts over SSH/SCP, and reboots the device into update mode. It
 * then extracts and hash-checks the embedded .swu package, POSTs it over HTTP, and reads progress
 * from a status websocket. The upload (UploadTask) and the status reader run at the same time and
 * share _ErrorCanceler, which UploadTask cancels on failure. SetState maps each outcome onto the
 * bound Messages, Errors, Progress and SuccessShow properties, and the Busy flag stops a second
 * run from starting while one is in progress.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NormeLix.Properties;
using NormeLix.Utils;
using NormeLix.Utils.Exceptions;
using Renci.SshNet;
using sw.j1grpc;
using sw.j1grpc.Core;
using sw.j1grpc.Core.AnalyzerSoftwareUpdate;
using SW.Utility.Core;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace NormeLix.ViewModels
{
    /// <summary>
    /// View model for the main window; every long operation goes through StartInternal, and
    /// _CancelToken (cancelled in ViewClosing) is polled throughout it.
    /// </summary>
    public class MainViewModel : BaseViewModel
    {

        /// <summary>
        /// Path of the local temp copy of the .swu package; kept in a field so ViewClosing, the
        /// UpdateFileException handler and the finally block can all delete it, and reset to empty
        /// once deleted.
        /// </summary>
        private string _TempSWU;
        /// <summary>
        /// Device address found by IPUtils.GetRNDISIPFirstOrDefault; ssh_exec, ssh_copy and
        /// ssh_download all connect to this field, so it must be set before any of them is called.
        /// </summary>
        private string _Ip;
        private string _SerialNumberFilter;

        public MainViewModel()
        {
            Title = "NormeLix FW V " + V + Constants.ReleaseCandidateVersion;
            // Both start commands share StartCan, so neither can run while a run in progress keeps
            // Busy set.
            StartCommand = new AsyncRelayCommand<string>(Start, StartCan);
            StartSensorsCommand = new AsyncRelayCommand<string>(StartSensors, StartCan);

            // Starts from the Idle state so progress, messages and the success panel begin
            // cleared.
            SetState(e_UpdaterState.Idle, null, null);

            // Sample values so the designer shows the error panel with text and image.
            if (DesignMode)
            {
                Uploaded = true;
                Errors = "Esempio di errore molto lungo co immagine a seguito. E anche dvrebbe andare a capo prima o poiin modo da vedere le'efetto sulla capo.\r\nAncora più a capo";
                ErrorImg = "./Assets/rndis.png";
                ErrorShow = false;
            }
        }

        /// <summary>
        /// Enables the start commands only when no run is active; the finally block of
        /// StartInternal clears Busy and asks WPF to re-query.
        /// </summary>
        private bool StartCan(string? obj)
        {
            return !Busy;
        }

        public IAsyncRelayCommand<string> StartCommand
        {
            get;
        }

        /// <summary>
        /// Removes the leftover temp package, ignoring any file error, then cancels _CancelToken so
        /// a running StartInternal stops at its next check.
        /// </summary>
        public override void ViewClosing(CancelEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(_TempSWU))
                {
                    Logger.I($"Main.Deleting " + _TempSWU, nameof(ViewClosing));
                    File.Delete(_TempSWU);
                    _TempSWU = "";
                }
            }
            catch
            { }
            _CancelToken.Cancel();
        }

        public override void ViewLoaded()
        {
            Errors = Lang.T("SLG_WELCOME");
        }

        /// <summary>
        /// Holding both LeftShift and LeftCtrl while triggering StartCommand turns on the AJS
        /// sensor update; askForAlsoFw is true, so after the sensors the user is asked whether to
        /// go on to the firmware.
        /// </summary>
        private async Task Start(string name)
        {
            var shift = Keyboard.IsKeyDown(Key.LeftShift);
            var ctrl = Keyboard.IsKeyDown(Key.LeftCtrl);

            var ajs = shift && ctrl;

            Logger.I($"Main.AJS: shift={shift}, ctrl ={ctrl}, ajs={ajs}", nameof(Start));

            await StartInternal(name, ajs, true);
        }

        public bool Uploaded
        {
            get => uploaded;
            set => SetProperty(ref uploaded, value);
        }

        internal enum e_UpdaterState
        {
            Idle,
            Error,
            Uploaded
        }

        /// <summary>
        /// Runs the whole update. The steps are: find the IP; if gRPC answers, back up settings,
        /// patch, optionally update the AJS sensors and reboot into update mode; then connect to
        /// the update-mode websocket, extract and verify the package, and upload while tracking
        /// progress. Each exit path sets a state through SetState, and the finally block always
        /// deletes both temp files and clears Busy.
        /// </summary>
        private async Task StartInternal(string name, bool ajsUpdate, bool askForAlsoFw)
        {
            Busy = true;
            SetState(e_UpdaterState.Idle);

            // GetTempFileName creates empty files on disk; ExtractFile later replaces both, and
            // the finally block deletes them.
            _TempSWU = Path.GetTempFileName();
            var tempHash = Path.GetTempFileName();
            Logger.I($"Created {_TempSWU} and {tempHash}", nameof(StartInternal));

            try
            {
                // Reset is awaited before the progress bar is set to indeterminate.
                await Reset();
                ProgressIndeterminate = true;
                if (ajsUpdate)
                {
                    // A declined warning turns AJS off. In sensor-only mode (askForAlsoFw false)
                    // there is then nothing left to do, so the run stops. In the normal mode it
                    // goes on with the firmware path alone.
                    ajsUpdate = MessageBox.Show(
                        Lang.T("SLG_AJS_WARNING_TEXT"),
                        Lang.T("SLG_AJS_WARNING_TITLE"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning
                    ) == MessageBoxResult.Yes;
                    if (!askForAlsoFw && !ajsUpdate)
                    {
                        Logger.E($"AJS: USer stops here");
                        return;
                    }
                }
                Messages = Lang.T("SLG_FINDING_IP");
                // An empty or whitespace result means no RNDIS interface was found; the run ends
                // with the RNDIS help image.
                _Ip = IPUtils.GetRNDISIPFirstOrDefault();
                if (string.IsNullOrWhiteSpace(_Ip))
                {
                    Logger.E("Main.Reconnect can't find RDNIS");
                    SetState(e_UpdaterState.Error, Lang.T("SLG_RNDIS"), "./Assets/rndis.png");
                    return;
                }
                if (_CancelToken.IsCancellationRequested)
                    return;

                string backupExtWarnText = "";
                Messages = Lang.T("SLG_CONNECTING");
                await Task.Delay(500);

                // If the device does not answer gRPC, or the user cancelled, the whole
                // backup/patch/reboot block is skipped and control goes straight to the
                // update-mode connection loop below.
                if (await IPUtils.GrpcPingTest(_Ip, _CancelToken.Token) && !_CancelToken.IsCancellationRequested)
                {
                    try
                    {
                        // An invalid version throws a plain Exception, which this try does not
                        // catch, so it reaches the outer handler as "SLG_ERROR: ...". A false
                        // result is only logged and the run goes on.
                        var backupResult = await IPUtils.BackupSettings(_Ip, _CancelToken.Token);
                        if (backupResult.invalidVersion)
                        {
                            Logger.E($"GRPC backup failed for {_Ip} due to invalid version");
                            throw new Exception(Lang.T("SLG_INVALID_VERSION"));

                        }
                        if (backupResult.result)
                        {
                            Logger.I($"GRPC backup ok for {_Ip}");
                        }
                        else
                        {
                            Logger.E($"GRPC backup failed for {_Ip}");
                        }
                    }
                    catch (DataLostException ex)
                    {
                        // Lost-data failures are not fatal; the text is kept and shown later as
                        // the success message in place of SLG_UPDATE_OK.
                        backupExtWarnText = string.Format(Lang.T("SLG_PATCH_FAILED"), ex.Message);
                    }

                    Messages = Lang.T("SLG_PATCH");
                    await Task.Delay(500);
                    try
                    {
                        // Remote paths on the device for the uploaded resources; the AJS hex file
                        // names embed Constants.AJS_VERSION.
                        var file_check = "/tmp/missing-mnt-check.sh";
                        var file_backup = "/tmp/missing-mnt-data.tar.gz";
                        var file_resol = "/tmp/missing-mnt-fix.sh";
                        var file_ajs32 = "/tmp/" + Constants.AJS_VERSION + "-32.hex";
                        var file_ajs48 = "/tmp/" + Constants.AJS_VERSION + "-48.hex";
                        var file_blhost = "/tmp/blhost-linux-armv7l";
                        var file_boot = "/tmp/bootmode.sh";
                        var file_hwrev = "/tmp/hwrev.sh";
                        var file_fwv = "/tmp/fwv.sh";
                        var file_updater = "/tmp/u.sh";

                        Logger.I($"PATCH:Uploading files...");
                        // Each entry is an embedded resource's bytes paired with its remote path.
                        // The three patch files are always sent, and the AJS hex files, tool and
                        // scripts only when ajsUpdate is set.
                        var files = new List<(byte[], string)>();
                        files.Add((Properties.Resources.missing_mnt_data_tar, file_backup));
                        files.Add((Properties.Resources.missing_mnt_check, file_check));
                        files.Add((Properties.Resources.missing_mnt_fix, file_resol));
                        if (ajsUpdate)
                        {
                            Logger.I($"AJS sensor update uploading {Constants.AJS_VERSION}");
                            files.Add((Properties.Resources._209_32, file_ajs32));
                            files.Add((Properties.Resources._209_48, file_ajs48));
                            files.Add((Properties.Resources.blhost_linux_armv7l, file_blhost));
                            files.Add((Properties.Resources.bootmode, file_boot));
                            files.Add((Properties.Resources.fwv, file_fwv));
                            files.Add((Properties.Resources.hwrev, file_hwrev));
                            files.Add((Properties.Resources.u, file_updater));
                        }

                        // Runs synchronously on the calling thread over one SCP connection; any
                        // failure throws into the catch below and ends the run as
                        // SLG_PATCH_FAILED.
                        ssh_copy(files);

                        Logger.I($"PATCH:Uploaded files OK. DIAG exec...");

                        // Exit code 0 from the check script means no patch is needed; any other
                        // value runs the fix script.
                        var resol_diag = ssh_exec($"sh {file_check}");
                        Logger.I($"PATCH:{file_check} returned {resol_diag}");
                        if (resol_diag == 0)
                        {
                            Logger.I($"PATCH: no patch required");
                        }
                        else
                        {
                            Logger.W($"PATCH:Required! Executing {file_resol}");
                            int resol_res = 0;
                            // ssh_exec blocks, so the fix script runs on the thread pool to keep
                            // the UI responsive; only exit code 0 continues, after a 10 s pause,
                            // and anything else throws "RESOL:<code>".
                            await Task.Run(() => resol_res = ssh_exec($"sh {file_resol}"));
                            Logger.I($"PATCH:{file_resol} returned from task: {resol_res}");
                            if (resol_res == 0)
                            {
                                Logger.I($"PATCH:{file_resol} returned {resol_res}. Sleeping 10 secs...");
                                await Task.Delay(10000);
                                Logger.I($"PATCH:{file_resol} returned {resol_res}. Sleeped 10 secs");
                            }
                            else
                            {
                                Logger.E($"PATCH:{file_resol} returned {resol_res}");
                                throw new Exception($"RESOL:{resol_res}");
                            }
                        }

                        if (ajsUpdate)
                        {
                            Messages = Lang.T("SLG_AJS");
                            // Two SDK pings one second apart come before the sensor updater runs.
                            await IPUtils.SdkPingForBlockingGUI(_Ip, _CancelToken.Token);
                            await Task.Delay(1000);
                            await IPUtils.SdkPingForBlockingGUI(_Ip, _CancelToken.Token);
                            Logger.I($"PATCH:Uploaded AJS files OK. Changing 700...");
                            var ajs_res = 1;
                            // The chmod exit code is overwritten just after; only the updater's
                            // code decides success.
                            ajs_res = ssh_exec($"chmod 700 {file_blhost}");
                            Logger.I($"PATCH:Chmod 700 AJS file OK. update exec...");
                            ajs_res = 1;
                            // Arguments are the AJS version, 4, and --force, e.g. "sh /tmp/u.sh
                            // <AJS_VERSION> 4 --force".
                            string cmd = $"sh {file_updater} {Constants.AJS_VERSION} 4";
                            cmd += " --force";
                            await Task.Run(() => ajs_res = ssh_exec(cmd));
                            Logger.I($"PATCH:{file_updater} returned {ajs_res}");
                            Messages = Lang.T("SLG_AJS_COMPLETED");
                            if (ajs_res == 0)
                            {
                                // On success the device log is fetched. Each line is logged, and
                                // lines containing "ERROR#" are counted, but the count is only
                                // logged and does not change the flow. A null download is ignored.
                                var log = ssh_download("/tmp/fw.log");
                                if (log != null)
                                {
                                    var lines = log.Split("\n");
                                    var errors = new List<string>();
                                    foreach (var line in lines)
                                    {
                                        Logger.I(line);
                                        if (line.Contains("ERROR#"))
                                        {
                                            errors.Add(line);
                                        }
                                    }
                                    if (errors.Count > 0)
                                    {
                                        Logger.E($"END LOG {errors.Count} errors");
                                    }
                                }

                            }
                            else
                            {
                                Logger.E($"Error {ajs_res} updating AJS sensors");
                                // A failed sensor update shows its exit code but does not stop the
                                // run; the continue question below is still asked.
                                MessageBox.Show(Lang.T("SLG_AJS_ERROR") + $" ERR:{ajs_res}");
                            }
                            var cont = false;
                            // cont stays false when askForAlsoFw is false, so sensor-only runs
                            // always end here in the Uploaded state, whatever ajs_res was.
                            if (askForAlsoFw)
                            {
                                cont = MessageBox.Show(
                                Lang.T("SLG_AJS_CONTINUE_TO_JALDETIA"),
                                "NormeLix",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Warning
                                ) == MessageBoxResult.Yes;
                            }
                            if (!cont)
                            {
                                Logger.E($"PATCH: Stop here");
                                SetState(e_UpdaterState.Uploaded);
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.E($"PATCH:Error {ex}");
                        SetState(e_UpdaterState.Error, $"{Lang.T("SLG_PATCH_FAILED")} '" + ex.Message + "'");
                        return;
                    }

                    Messages = Lang.T("SLG_CONNECTION_GRPC_OK_REBOOTING");
                    Logger.I($"GRPC ping ok, rebooting in update mode for {_Ip}");
                    // A false result from the reboot request ends the run with the reboot help
                    // image.
                    if (await IPUtils.RebootInUpdateMode(_Ip, _CancelToken.Token) == false)
                    {
                        Logger.E("Main.Reconnect can't reboot");
                        SetState(e_UpdaterState.Error, Lang.T("SLG_CANT_REBOOT"), Lang.IMG_REBOOT);
                        return;
                    }
                    Logger.I("Main.Reconnect waiting reboot for 30s");
                    Messages = Lang.T("SLG_WAITING_REBOOT");
                    ProgressIndeterminate = false;
                    // Fixed wait of about 30 s for the reboot; Progress goes 0, 3, ... 87 and
                    // stops early on cancel.
                    for (var k = 0; k < 30; k++)
                    {
                        Progress = (k * 3);
                        await Task.Delay(1000);
                        if (_CancelToken.IsCancellationRequested)
                        {
                            break;
                        }
                        Logger.D("Main.Reconnect waiting reboot " + Progress.ToString());
                    }
                }
                if (_CancelToken.IsCancellationRequested)
                {
                    return;
                }

                // Attempts to reach the update-mode websocket are retried until 10 s have passed
                // since the first attempt. The loop condition is only checked between attempts,
                // and once a connection opens, that iteration always returns or throws.
                var connectStopwatch = Stopwatch.StartNew();
                var count = 0;
                Messages = Lang.T("SLG_CONNECTING_UPDATE_MODE");
                ProgressIndeterminate = true;
                while (connectStopwatch.ElapsedMilliseconds < 10000 && !_CancelToken.IsCancellationRequested)
                {
                    count++;
                    // The socket is disposed at the end of each loop iteration, so every retry
                    // starts with a fresh ClientWebSocket.
                    using var socket = new ClientWebSocket();
                    try
                    {
                        Logger.I($"Main.Reconnect[{count}]websocket trying connection, state={socket.State}");
                        await socket.ConnectAsync(new Uri(sw.j1grpc.Core.Constants.URL_STATUS(_Ip)), _CancelToken.Token);
                        Logger.I($"Main.Reconnect[{count}]websocket opened, state={socket.State}");
                        Messages = Lang.T("SLG_CONNECTION_OK");

                        // Extraction and hash check happen only after the websocket opens. Their
                        // UpdateFileException is not retried: the catch filter below lets it reach
                        // the outer handler.
                        await ExtractFile(tempHash);

                        ProgressIndeterminate = true;
                        Logger.I($"Main.Up. Starting for {_TempSWU}");
                        // A new error source is created for each attempt; UploadTask cancels it on
                        // failure, which the status loop and the post-upload check both watch.
                        _ErrorCanceler = new CancellationTokenSource();
                        // Not awaited here: the HTTP POST runs while the loop below reads status
                        // messages, and it is awaited after the loop.
                        var uploader = UploadTask(_Ip, _TempSWU, _ErrorCanceler, _CancelToken.Token);
                        ProgressIndeterminate = false;
                        Progress = 1;
                        // Reads status until the socket throws WebSocketException, which is taken
                        // as the end of the status stream. Other exceptions end the run only when
                        // a canceler is set; otherwise they are swallowed and the loop reads
                        // again.
                        for (var x = 0; true; x++)
                        {
                            // Each receive reads at most 512 bytes. Only a message that arrives
                            // complete in one receive is parsed; longer or empty ones go to the
                            // warning branch.
                            var buffer = new ArraySegment<byte>(new byte[512]);
                            try
                            {
                                // The first two iterations wait 500 ms before receiving.
                                if (x < 2)
                                    await Task.Delay(500);
                                if (_CancelToken.IsCancellationRequested)
                                    throw new Exception("Cancelled by user");

                                if (_ErrorCanceler.IsCancellationRequested)
                                    throw new Exception("Cancelled by error");

                                Logger.I($"[{x}]Trying receiving. ErrorCancelerTriggered={_ErrorCanceler.IsCancellationRequested}");
                                // The receive watches _ErrorCanceler, so an upload failure ends a
                                // pending receive. Whether that surfaces here or through the
                                // WebSocketException path, the run ends in SLG_NEED_REBOOT.
                                var result = await socket.ReceiveAsync(buffer, _ErrorCanceler.Token);
                                Logger.I($"[{x}]Got {result?.Count} bytes. EOF={result?.EndOfMessage}. ErrorCancelerTriggered={_ErrorCanceler.IsCancellationRequested}");
                                if (result?.EndOfMessage == true && result.Count > 0)
                                {
                                    try
                                    {
                                        var resultString = Encoding.UTF8.GetString(buffer.Array, buffer.Offset, result.Count);
                                        var status = Newtonsoft.Json.JsonConvert.DeserializeObject<WebSocketStatus>(resultString);
                                        Logger.I($"status offset={buffer.Offset}, count={result.Count}: {resultString}");
                                        Messages = Lang.T("SLG_UPLOADING");
                                        // Only "step" messages with step > 0 move the bar, to 1 +
                                        // percent, and never backwards. For example, percent 40
                                        // gives Progress 41, and a later 30 leaves it at 41.
                                        if (status?.type == "step" && status.step > 0)
                                        {
                                            if ((1 + status.percent) > Progress)
                                            {
                                                Progress = 1 + status.percent;
                                            }

                                            Logger.I($"status offset={buffer.Offset}, count{result.Count}: {Progress}%");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.E($"decoding status error", ex);
                                    }
                                }
                                else
                                {
                                    Logger.W($"[{count}]Receiving status error, eom={result?.EndOfMessage}, count={result?.Count}, type={result?.MessageType}");
                                }
                            }
                            catch (WebSocketException ex)
                            {
                                Logger.I($"Main.Upload: status websocket exception, means end: {ex.Message}");
                                break;
                            }
                            catch (Exception ex)
                            {
                                if (_ErrorCanceler.IsCancellationRequested)
                                {
                                    Logger.E(ex, $"[{x}] Error canceler triggered");
                                    SetState(e_UpdaterState.Error, Lang.T("SLG_NEED_REBOOT"), Lang.IMG_REBOOT);
                                    return;
                                }
                                else if (_CancelToken.IsCancellationRequested)
                                {
                                    Logger.E(ex, $"[{x}] User cancel triggered");
                                    throw;
                                }
                            }
                        }

                        Logger.I($"Main.Upload wait upload task");
                        try
                        {
                            // UploadTask never throws; it reports failure only by cancelling
                            // _ErrorCanceler, so that flag is checked after awaiting it.
                            await uploader;
                            Logger.I($"Main.Upload upload task: " + uploader.Status);
                            if (_ErrorCanceler.IsCancellationRequested)
                                throw new Exception("ErrorCanceler triggered");
                        }
                        catch (Exception ex)
                        {
                            SetState(e_UpdaterState.Error, Lang.T("SLG_NEED_REBOOT"), Lang.IMG_REBOOT);
                            Logger.E(ex, $"Main.Upload. Upload error");
                            return;
                        }
                        Logger.I($"Main.Upload: SUCCESS");
                        // backupExtWarnText, if set, replaces the default success message.
                        SetState(e_UpdaterState.Uploaded, backupExtWarnText);
                        return;
                    }
                    catch (Exception ex) when (ex is not UpdateFileException)
                    {
                        Logger.E(ex, $"LoopWait generic");
                        await Task.Delay(1000);
                    }
                }
                if (_CancelToken.IsCancellationRequested)
                {
                    return;
                }
                // Reached when the 10 s window runs out without an open connection.
                SetState(e_UpdaterState.Error, Lang.T("SLG_CANT_CONNECT_UPDATE_MODE"), Lang.IMG_REBOOT);
                Logger.E("Main.Reconnect can't connect update mode");
            }
            catch (UpdateFileException ex)
            {
                SetState(e_UpdaterState.Error, Lang.T(ex.LangMessage));
                Logger.E($"LoadFile file error {ex.Reason}");
                try
                {
                    if (!string.IsNullOrEmpty(_TempSWU))
                    {
                        File.Delete(_TempSWU);
                        Logger.I($"Main.Load:deleted {_TempSWU}");
                        _TempSWU = "";
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                SetState(e_UpdaterState.Error, $"{Lang.T("SLG_ERROR")}: {ex.Message}");
                Logger.E(ex, $"Reconnect generic error");
            }
            finally
            {
                // A cancellation replaces whatever state the run set before, including a success
                // state.
                if (_CancelToken.IsCancellationRequested)
                {
                    Logger.E("Main: cancellation requested");
                    SetState(e_UpdaterState.Error, Lang.T("SLG_CANCELLATION_TOKEN"));
                }
                try
                {
                    // Each delete has its own empty catch, so a failure on one file does not stop
                    // the other delete or the Busy reset.
                    File.Delete(tempHash);
                    Logger.I($"Main.Load: deleted hash " + tempHash);
                }
                catch { }
                try
                {
                    if (!string.IsNullOrEmpty(_TempSWU))
                    {
                        File.Delete(_TempSWU);
                        Logger.I($"Main.Load:deleted {_TempSWU}");
                        _TempSWU = "";
                    }
                }
                catch { }
                Busy = false;
                // Makes WPF re-evaluate command availability now that Busy is false.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /* ----------------------------------------------------------------------------------------------------- EXTRACT */
        private async Task ExtractFile(string tempHash)
        {
            Logger.I($"Main.Extract: Extracting zip...");
            Messages = Lang.T("SLG_CHECKING_FILE");
            ProgressIndeterminate = false;
            Progress = 10;
            using var ms = new System.IO.MemoryStream(Properties.Resources.j1fwupdate);
            using var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read);
            foreach (var entry in archive.Entries)
            {
                // Extensions are compared upper-cased, so ".swu" and ".SWU" both match.
                if (Path.GetExtension(entry.FullName).ToUpperInvariant() == ".SWU")
                {
                    await Task.Delay(100);
                    Logger.I($"Main.Load: Loaded " + entry.FullName);
                    // The empty temp file is deleted and _TempSWU is renamed to .swu before
                    // extraction, so the finally block in StartInternal deletes the extracted
                    // package.
                    File.Delete(_TempSWU);
                    _TempSWU = Path.ChangeExtension(_TempSWU, "swu");
                    Progress += 70;
                    entry.ExtractToFile(_TempSWU);
                }
                else if (Path.GetExtension(entry.FullName).ToUpperInvariant() == ".SHA")
                {
                    await Task.Delay(100);
                    Logger.I($"Main.Load: Loaded " + entry.FullName);
                    File.Delete(tempHash);
                    Progress += 10;
                    entry.ExtractToFile(tempHash);
                }
            }
            // With no .SWU entry, _TempSWU still names the empty file from GetTempFileName. That
            // file exists, so it is the size check below that rejects it.
            if (!System.IO.File.Exists(_TempSWU))
            {
                throw new UpdateFileException(Lang.T("SLG_NO_TMP_FILE"), "Can't temporize", _TempSWU);
            }
            var newFile = new System.IO.FileInfo(_TempSWU);
            if (newFile.Length < 50000000)
            {
                throw new UpdateFileException(Lang.T("SLG_WRONG_FILE"), "Bad temp size", "rsx");
            }
            var fileInfo = new FileInfo(tempHash);
            // With no .SHA entry, tempHash is still the empty temp file, so its zero length
            // triggers this error.
            if (fileInfo.Length <= 0)
            {
                throw new UpdateFileException(Lang.T("SLG_NO_HASH_CONTENT_FILE"), $"Null sized hash", tempHash);
            }
            Logger.I($"Main.Load: Hashing {_TempSWU}...");

            Progress = 90;
            using (var sha256 = SHA256.Create())
            {
                using (var fileStream = newFile.Open(FileMode.Open))
                {
                    fileStream.Position = 0;
                    byte[] fileHashBytes = sha256.ComputeHash(fileStream);
                    Logger.I($"Main.Load: Hashed {newFile?.Name}: {SW.Utility.Core.Utility.Stringify(fileHashBytes)}");

                    // The Stringify text is lower-cased, its dots are removed and its first four
                    // characters are dropped. The result is compared character for character with
                    // the whole .SHA file text, with no trimming.
                    var computed = SW.Utility.Core.Utility.Stringify(fileHashBytes).ToLowerInvariant().Replace(".", "");
                    computed = computed.Substring(4, computed.Length - 4);
                    var orig = File.ReadAllText(tempHash);
                    if (orig != computed)
                    {
                        throw new UpdateFileException(Lang.T("SLG_WRONG_HASH_FILE"), "Compute hash mismatch: {originalHash} != {computedHash}", "rsx");
                    }
                    else
                    {
                        Logger.I($"Main.Load: Hash OK={computed} for {_TempSWU}");
                    }
                }
            }
            Progress = 100;
            return;
        }

        /* ------------------------------------------------------------------------------------------------ UPLOAD TASK */
        private async Task UploadTask(string ip, string FwFile, CancellationTokenSource cancelOnerror, CancellationToken cancel)
        {
            Logger.I($"UpTask.Starting upload for {FwFile}");
            try
            {
                using (var fileStream = new FileStream(FwFile, FileMode.Open, FileAccess.Read))
                {
                    Logger.I($"UpTask.file={FwFile}, length={fileStream.Length}");
                    using (var httpClient = new HttpClient())
                    {
                        var timeout = 200;
                        httpClient.Timeout = TimeSpan.FromSeconds(timeout);
                        Logger.I($"UpTask.Starting http uploaded with timeout {timeout}s");
                        using (var content = new MultipartFormDataContent())
                        {
                            content.Add(new StreamContent(fileStream));
                            var response = await httpClient.PostAsync(new Uri(sw.j1grpc.Core.Constants.URL_UPLOAD(ip)), content, cancel);

                            if (response.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                Logger.I($"UpTask.post upload result=" + await response.Content.ReadAsStringAsync());
                            }
                            else
                            {
                                throw new Exception("status=" + response.StatusCode.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.E($"UpTask.POST error", ex);
                cancelOnerror.Cancel();
            }
            Logger.I($"UpTask.Stopping upload task, bye bye");

        }
        bool uploaded;
        /// <summary>
        /// Backing field for SuccessShow; the public getter also depends on WwwLoaded.
        /// </summary>
        bool successShow;
        private bool wwwLoaded;
        RelayCommand successCloseCommand;

        /// <summary>
        /// Changing it raises notifications for both success panels, since their values depend on
        /// it.
        /// </summary>
        public bool WwwLoaded
        {
            get => wwwLoaded;
            set
            {
                if (SetProperty(ref wwwLoaded, value))
                {
                    OnPropertyChanged(nameof(SuccessShow));
                    OnPropertyChanged(nameof(SuccessShowOffline));
                }
            }
        }
        /// <summary>
        /// Visible only when a success is flagged and the web content is loaded; SuccessShowOffline
        /// covers the opposite case, so at most one of the two is true.
        /// </summary>
        public bool SuccessShow
        {
            get => successShow && WwwLoaded;
            set
            {
                if (SetProperty(ref successShow, value))
                {
                    OnPropertyChanged(nameof(WwwLoaded));
                    OnPropertyChanged(nameof(SuccessShowOffline));
                }
            }
        }

        public bool SuccessShowOffline => successShow && !WwwLoaded;

        /// <summary>
        /// Created on first access and reused.
        /// </summary>
        public ICommand SuccessCloseCommand => successCloseCommand ?? (successCloseCommand = new RelayCommand(SuccessClose));

        /// <summary>
        /// Resets the state, then shuts the application down.
        /// </summary>
        private void SuccessClose()
        {
            SetState(e_UpdaterState.Idle);
            App.Current.Shutdown();
        }

        /// <summary>
        /// Looked up through Lang.T on each read.
        /// </summary>
        public string LoadFileText => Lang.T("SLG_LOADFILE");

        public string UploadText => Lang.T("SLG_UPLOAD");

        public bool Debug => false;

        /// <summary>
        /// Central state switch for the bound properties. Error and Uploaded first apply Idle,
        /// which clears progress, messages and the success flag, and then set their own fields. For
        /// Uploaded, a non-empty error argument is shown as the success message in place of
        /// SLG_UPDATE_OK.
        /// </summary>
        private void SetState(e_UpdaterState state, string? error = null, string? errorImg = null)
        {
            switch (state)
            {
                case e_UpdaterState.Idle:
                    SuccessShow = false;
                    Progress = 0;
                    ProgressIndeterminate = false;
                    Messages = "";
                    Uploaded = true;
                    break;
                case e_UpdaterState.Error:
                    SetState(e_UpdaterState.Idle);
                    Messages = "";
                    // Errors and ErrorImg are set only here; Idle leaves them unchanged.
                    Errors = error;
                    ErrorImg = errorImg;
                    break;
                case e_UpdaterState.Uploaded:
                    SetState(e_UpdaterState.Idle);
                    SuccessShow = true;
                    if (!string.IsNullOrEmpty(error))
                    {
                        Messages = error;
                    }
                    else
                    {
                        Messages = Lang.T("SLG_UPDATE_OK");
                    }
                    break;
                default:
                    Logger.W($"State unkonwn: {state}");
                    break;
            }
        }
        /// <summary>
        /// Opens a new SSH connection to _Ip for each call and runs one command synchronously. It
        /// returns the exit status, counting a missing status as 0. Connection or command errors
        /// are not caught here.
        /// </summary>
        private int ssh_exec(string command)
        {
            Logger.I($"Ssh[{sshUser}@{_Ip}]: connecting...");
            using (var client = new SshClient(new ConnectionInfo(_Ip, "root",
                  new Renci.SshNet.AuthenticationMethod[] {
                    new Renci.SshNet.PasswordAuthenticationMethod(Utility.Log(sshUser), Utility.Log(sshPassword))
                  })))
            {
                client.HostKeyReceived += (object? sender, Renci.SshNet.Common.HostKeyEventArgs e) =>
                {
                    Logger.I($"Ssh[{sshUser}@{_Ip}]: trusting everything...");
                    e.CanTrust = true;
                };
                client.Connect();

                Logger.I($"Ssh[{sshUser}@{_Ip}]: connected");

                Logger.I($"Ssh[{sshUser}@{_Ip}]: executing {command}...");
                SshCommand res = client.RunCommand(command);
                Logger.I($"Ssh[{sshUser}@{_Ip}]: executed {command}: {res.Result}");
                return res.ExitStatus ?? 0;

            }
        }

        /// <summary>
        /// Uploads each (bytes, remote path) pair in list order over one SCP connection; the first
        /// failing upload throws and the rest are not sent.
        /// </summary>
        private void ssh_copy(List<(byte[],string)> files)
        {
            Logger.I($"Scp[{sshUser}@{_Ip}]: connecting...");
            using (var client = new ScpClient(new ConnectionInfo(_Ip, "root",
                  new Renci.SshNet.AuthenticationMethod[] {
                    new PasswordAuthenticationMethod(Utility.Log(sshUser), Utility.Log(sshPassword)),
                  })))
            {
                client.HostKeyReceived += (object? sender, Renci.SshNet.Common.HostKeyEventArgs e) =>
                {
                    Logger.I($"Scp[{sshUser}@{_Ip}]: trusting everything...");
                    e.CanTrust = true;
                };
                client.Connect();
                Logger.I($"Scp[{sshUser}@{_Ip}]: connected");
                foreach(var file in files)
                {
                    Logger.I($"Scp[{sshUser}@{_Ip}]: uploading '{file.Item2}'...");
                    using (var fs = new MemoryStream(file.Item1))
                    {
                        client.Upload(fs, file.Item2);
                        Logger.I($"Scp[{sshUser}@{_Ip}]: upload OK '{file.Item2}'...");
                    }
                }
            }
            Logger.I($"Scp[{sshUser}@{_Ip}]: upload ALL OK ");
        }

        /// <summary>
        /// Downloads a remote file over SCP and decodes it as UTF-8; any error is logged and turns
        /// into null, which callers must handle.
        /// </summary>
        private string? ssh_download(string file)
        {
            try
            {
                Logger.I($"Scp[{sshUser}@{_Ip}]: connecting...");
                using (var client = new ScpClient(new ConnectionInfo(_Ip, "root",
                    new Renci.SshNet.AuthenticationMethod[] {
                    new PasswordAuthenticationMethod(Utility.Log(sshUser), Utility.Log(sshPassword)),
                    })))
                {
                    client.HostKeyReceived += (object? sender, Renci.SshNet.Common.HostKeyEventArgs e) =>
                    {
                        Logger.I($"Scp[{sshUser}@{_Ip}]: trusting everything...");
                        e.CanTrust = true;
                    };
                    client.Connect();
                    Logger.I($"Scp[{sshUser}@{_Ip}]: connected");

                    Logger.I($"Scp[{sshUser}@{_Ip}]: downloading '{file}'...");
                    using (var fs = new MemoryStream())
                    {
                        client.Download(file, fs);
                        Logger.I($"Scp[{sshUser}@{_Ip}]: download OK '{file}'...");
                        var data = fs.ToArray();
                        return System.Text.Encoding.UTF8.GetString(data);
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.E(ex, $"Scp[{sshUser}@{_Ip}]: downloading '{file}'...");
                return null;
            }

        }

        /// <summary>
        /// Created on first access and reused.
        /// </summary>
        public ICommand TestCommand => testCommand ?? (testCommand = new AsyncRelayCommand(Test));

        /// <summary>
        /// Bound filter for Test; empty or whitespace means no filtering, and the comparison trims
        /// both sides.
        /// </summary>
        public string? SerialNumberFilter { get => _SerialNumberFilter; set => SetProperty(ref _SerialNumberFilter, value); }

        /// <summary>
        /// Diagnostic command: for each *.ext file in c:\temp\normelix it passes the path without
        /// extension to IPUtils.RestoreSettings and shows the decoded internal and external
        /// settings. Invalid entries get an error box and are skipped; any exception is shown in a
        /// message box.
        /// </summary>
        private async Task Test()
        {
            try
            {
                MessageBox.Show("Metti i file *.ext e *.int in c:\\temp\\normelix");
                foreach (var file in System.IO.Directory.GetFiles(@"c:\temp\normelix", "*.ext"))
                {
                    var folder = System.IO.Path.GetDirectoryName(file);
                    var filename = System.IO.Path.GetFileNameWithoutExtension(file);
                    var res = await IPUtils.RestoreSettings(System.IO.Path.Combine(folder, filename), _CancelToken.Token);
                    if (!res.valid)
                    {
                        MessageBox.Show("errore su " + file);
                        continue;
                    }
                    var i = res.internalCfg;
                    var e = res.externalCfg;

                    // An entry is shown if the filter matches either the external serial number or
                    // the internal board serial number.
                    if (!string.IsNullOrWhiteSpace(SerialNumberFilter) && e.Serialnumber.Trim() != SerialNumberFilter.Trim() && i.Serialnumberboard.Trim() != SerialNumberFilter.Trim())
                    {
                        Logger.I($"Test:Skipping filtered {SerialNumberFilter}. Ext:{e.Serialnumber} Int:{i.Serialnumberboard}");
                        continue;
                    }
                    Logger.I($"INTERNAL " + i.Serialnumberboard);
                    Logger.I($"Test:" + ObjectDumper.Dump(i, false, true, 1, 1));

                    Logger.I($"EXTERNAL " + e.Serialnumber);
                    Logger.I($"Test:" + ObjectDumper.Dump(e, false, true, 1, 1));

                    MessageBox.Show(ObjectDumper.Dump(i, false, true, 1, 1), "INTERNAL " + i.Serialnumberboard);
                    MessageBox.Show(ObjectDumper.Dump(e, false, true, 1, 1), "EXTERNAL " + e.Serialnumber);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Errore " + ex);
            }
        }
        AsyncRelayCommand? testCommand;
        object? lblUpdateSensor;
        ulong[] sshUser = new ulong[] { 0UL };
        ulong[] sshPassword = new ulong[] { 0UL, 0UL };

        public IAsyncRelayCommand<string> StartSensorsCommand { get; }

        /// <summary>
        /// Sensor-only run: AJS is forced on and askForAlsoFw is false, so StartInternal stops
        /// after the sensor update, or at once if the warning is declined.
        /// </summary>
        private async Task StartSensors(string? name)
        {
            await StartInternal(name, true, false);
        }

        public object LblUpdateSensor => Lang.T("SLG_UPDATE_SENSOR");

       
    }
}
