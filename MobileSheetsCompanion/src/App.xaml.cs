using System;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using SelbeVel;
using Utility;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Starts the Companion: loads the saved preferences, then opens MainWindow. The program ends
    /// when MainWindow closes (ShutdownMode in App.xaml); TabletConnection only ever hides itself,
    /// so it never keeps the program running.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The preference document that holds the connection settings of Settings, and its keys.
        /// MainWindow writes the manual IP after a manual connect.
        /// </summary>
        public const string CONNECTION_PREFS = SharedPrefs.CONNECTION;
        public const string CONNECTION_TYPE_KEY = "connection_type";
        public const string BROADCAST_PORT_KEY = "broadcast_port";
        public const string SEND_PORT_KEY = "send_port";
        public const string RECV_PORT_KEY = "recv_port";
        public const string MANUAL_IP_KEY = "manual_ip";
        public const string AUTO_CONNECT_KEY = "auto_connect";

        public App() : base()
        {
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Settings must be filled before MainWindow creates the connection, which reads the
            // connection type and the ports.
            LoadPreferences();

            MainWindow window = new MainWindow();
            MainWindow = window;
            window.Show();
        }

        /// <summary>
        /// Fills Settings from the connection preferences, then the library, storage, text and
        /// scroll settings from the main preference document. A missing connection key keeps the
        /// default in Settings; the config classes apply their own defaults.
        /// </summary>
        private static void LoadPreferences()
        {
            PreferenceDocument doc = new PreferenceDocument(CONNECTION_PREFS);
            if (doc.Open(false))
            {
                // Stored as the enum's number: 0 Wi-Fi, 1 USB. Any other number is ignored.
                int syncMode = doc.GetInt(CONNECTION_TYPE_KEY, (int)Settings._syncMode);
                if (Enum.IsDefined(typeof(Settings.ConnectionType), syncMode))
                    Settings._syncMode = (Settings.ConnectionType)syncMode;

                Settings._broadcastPort = doc.GetInt(BROADCAST_PORT_KEY, Settings._broadcastPort);
                Settings._sendPort = doc.GetInt(SEND_PORT_KEY, Settings._sendPort);
                Settings._recvPort = doc.GetInt(RECV_PORT_KEY, Settings._recvPort);
                Settings._autoConnect = doc.GetBoolean(AUTO_CONNECT_KEY, Settings._autoConnect);

                // Only an IPv4 address is kept, since ManualConnectDialog shows four fields. The
                // manual endpoint uses the send port, like every connection to the tablet.
                IPAddress address;
                string ip = doc.GetString(MANUAL_IP_KEY, null);
                if (ip == null || !IPAddress.TryParse(ip, out address) || address.AddressFamily != AddressFamily.InterNetwork)
                    address = Settings._manualTabletIP.Address;
                Settings._manualTabletIP = new IPEndPoint(address, Settings._sendPort);
            }

            PreferenceDocument prefs = new PreferenceDocument(CoreConfig.DEFAULT_PREFERENCE_NAME);
            LibraryConfig.HandleChanges(prefs);
            StorageConfig.HandleChanges(prefs);
            TextConfig.HandleChanges(prefs);
            ScrollConfig.HandleChanges(prefs);
        }
    }
}
