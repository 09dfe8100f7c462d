/*
 * Stand-in for the analyzer, a device that is not rebuilt: a gRPC server with the Analyzer and Sdk
 * services on port 50051 of the address it is given. It answers from the state it holds and
 * records what it is asked to do.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using sw.j1grpc;

namespace Device
{
    /// <summary>
    /// Serves the Analyzer and Sdk gRPC services without credentials on port 50051 of the given
    /// address. Each get answers from the properties the caller sets. Each reboot or ping request
    /// is added to its list under a lock on that list. HeaderStateGet writes the listed states in
    /// order and then ends the stream. StopAsync kills the server and clears it, so a second
    /// StopAsync does nothing.
    /// </summary>
    public class AnalyzerDevice : Analyzer.AnalyzerBase
    {
        public const int Port = 50051;

        public string Model { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string FirmwareVersion { get; set; } = "";
        public string BoardSerialNumber { get; set; } = "";
        public List<float> SP1 { get; } = new List<float>();
        public List<string> MacroFamilies { get; } = new List<string>();

        /// <summary>
        /// The status messages that HeaderStateGet streams, in order.
        /// </summary>
        public List<HeaderState> HeaderStates { get; } = new List<HeaderState>();

        public List<RebootRequest> Reboots { get; } = new List<RebootRequest>();
        public List<SdkPingRequest> Pings { get; } = new List<SdkPingRequest>();

        Server? _Server;

        public void Start(string address)
        {
            _Server = new Server
            {
                Services = { Analyzer.BindService(this), Sdk.BindService(new SdkService(this)) },
                Ports = { new ServerPort(address, Port, ServerCredentials.Insecure) },
            };
            _Server.Start();
        }

        public async Task StopAsync()
        {
            if (_Server != null)
            {
                await _Server.KillAsync();
                _Server = null;
            }
        }

        public override async Task HeaderStateGet(Empty request, IServerStreamWriter<HeaderState> responseStream, ServerCallContext context)
        {
            foreach (var state in HeaderStates)
            {
                await responseStream.WriteAsync(state);
            }
        }

        public override Task<ModelDetails> InfoServiceModelGet(Empty request, ServerCallContext context)
        {
            var details = new ModelDetails();
            details.List.Add(new ModelDetail { TipoSystemInfo = (int)TipoSystemInfo.Model, Value = Model });
            details.List.Add(new ModelDetail { TipoSystemInfo = (int)TipoSystemInfo.SerialNumber, Value = SerialNumber });
            details.List.Add(new ModelDetail { TipoSystemInfo = (int)TipoSystemInfo.Fwver, Value = FirmwareVersion });
            return Task.FromResult(details);
        }

        public override Task<ExternalConfig> ExternalConfigGet(Empty request, ServerCallContext context)
        {
            return Task.FromResult(new ExternalConfig { Serialnumber = SerialNumber, Model = Model });
        }

        public override Task<InternalConfig> InternalConfigGet(Empty request, ServerCallContext context)
        {
            var calib = new Calib();
            calib.SP1.Add(SP1);
            return Task.FromResult(new InternalConfig { Serialnumberboard = BoardSerialNumber, Calib = calib });
        }

        public override Task<CountriesSettings> CountriesSettingsGet(Empty request, ServerCallContext context)
        {
            var settings = new CountriesSettings();
            settings.MacroFamily.Add(MacroFamilies);
            return Task.FromResult(settings);
        }

        public override Task<Empty> RebootSet(RebootRequest request, ServerCallContext context)
        {
            lock (Reboots)
            {
                Reboots.Add(request);
            }
            return Task.FromResult(new Empty());
        }

        class SdkService : Sdk.SdkBase
        {
            readonly AnalyzerDevice _Device;

            public SdkService(AnalyzerDevice device)
            {
                _Device = device;
            }

            public override Task<Empty> SdkPingGet(SdkPingRequest request, ServerCallContext context)
            {
                lock (_Device.Pings)
                {
                    _Device.Pings.Add(request);
                }
                return Task.FromResult(new Empty());
            }
        }
    }
}
