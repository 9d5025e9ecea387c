/*
 * Bundles a UDP socket with its endpoint and two flags tracking port shutdown.
 */
using System.Net;
using System.Net.Sockets;

namespace MobileSheetsCompanion
{
    public class BroadcastInfo
    {
        public UdpClient Socket { get; set; }
        public IPEndPoint EndPoint;
        public bool PortClosing { get; set; }
        public bool PortClosed { get; set; }
    }
}
