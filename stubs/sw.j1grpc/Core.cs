/*
 * Stand-in for the maker's sw.j1grpc.Core helpers, which no registry serves: the addresses of the
 * analyzer's update-mode web server and the status message its websocket sends during an update.
 */
namespace sw.j1grpc.Core
{
    public static class Constants
    {
        /// <summary>
        /// Websocket on which the device in update mode reports the progress of an update.
        /// </summary>
        public static string URL_STATUS(string ip) => $"ws://{ip}:8080/ws";

        /// <summary>
        /// Address that takes the firmware package as a multipart HTTP POST.
        /// </summary>
        public static string URL_UPLOAD(string ip) => $"http://{ip}:8080/upload";
    }
}

namespace sw.j1grpc.Core.AnalyzerSoftwareUpdate
{
    public class WebSocketStatus
    {
        public string? type { get; set; }
        public int step { get; set; }
        public int percent { get; set; }
    }
}
