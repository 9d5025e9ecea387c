/*
 * Process-wide static defaults for connection mode, the manually entered tablet endpoint, the
 * broadcast, send and receive ports, and auto-connect.
 */
using System.Net;
using System.Windows;

namespace MobileSheetsCompanion
{
    public static class Settings
    {
        public enum ConnectionType { Wifi, USB }

        public static ConnectionType _syncMode = ConnectionType.Wifi;

        public static IPEndPoint _manualTabletIP = new IPEndPoint(IPAddress.Parse("192.168.0.1"), 16569);

        public static int _broadcastPort = 8888;
        public static int _sendPort = 16569;
        public static int _recvPort = 16568;

        public static bool _autoConnect = false;
    }
}
