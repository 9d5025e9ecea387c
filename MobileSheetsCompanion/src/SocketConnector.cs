/*
 * Runs the PC end of a binary TCP protocol with a tablet. In Wi-Fi mode it finds tablets through
 * UDP broadcasts; in USB mode it sets up an adb port forward. Either way it opens one TCP socket
 * and exchanges packets whose header is a length and an event id. ListenThread reads each header
 * and calls the matching Handle* method, which must consume exactly that packet's payload from
 * _inStream. Send and Request methods build messages in _sendBuf while holding the one-slot
 * semaphore _sem, then push them out with Flush. Numbers travel big-endian by reversing
 * BitConverter's bytes, and results reach callers through ConnectionHandler callbacks or per-path
 * callback dictionaries run on the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using SelbeVel;
using Utility;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// One instance handles at most one TCP connection at a time, because ConnectTo refuses to
    /// start while Connecting is set. After ConnectThread succeeds, _sendingSocket carries traffic
    /// in both directions, and callers on any thread share it through _sem.
    /// </summary>
    public class SocketConnector
    {
        /// <summary>
        /// ConnectTo sets this before starting the connect thread, and HandleDisconnect clears it.
        /// While it is true, further ConnectTo calls return at once. ConnectThread also gives up
        /// quietly when it sees it turn false between attempts.
        /// </summary>
        public bool Connecting { get; set; }

        /// <summary>
        /// Reads the static _ver, so every SocketConnector sees the same value. It stays 0 until a
        /// REQUEST_TABLET_VERSION reply has been handled by HandleVersionResponse.
        /// </summary>
        public int TabletVersion { get { return _ver; } }
        public bool IsIOS { get { return _isIOS; } }
        public static int _ver = 0;

        /// <summary>
        /// These are the starting values for the port fields below. The constructor replaces all
        /// three fields with its own arguments, so these constants only matter to code that passes
        /// them in.
        /// </summary>
        public const int DEFAULT_SEND_PORT = 16569;
        public const int DEFAULT_RECEIVE_PORT = 16568;
        public const int DEFAULT_BROADCAST_RECEIVE_PORT = 8888;
        /// <summary>
        /// Loopback port for USB mode. LaunchAdb forwards tcp:6100 on the PC to tcp:7100 on the
        /// device, so this value must match the first port in that adb argument.
        /// </summary>
        public const int USB_PORT = 6100;

        private int _sendPort = SocketConnector.DEFAULT_SEND_PORT;
        private int _receivePort = SocketConnector.DEFAULT_RECEIVE_PORT;
        private int _broadcastPort = SocketConnector.DEFAULT_BROADCAST_RECEIVE_PORT;

        /// <summary>
        /// Holds one entry per UDP listener started by StartConnection. CloseBroadcast closes each
        /// entry and waits for its OnBroadcast thread to set PortClosed before it clears the list.
        /// </summary>
        private List<BroadcastInfo> _broadcastSockets = new List<BroadcastInfo>();
        private Socket _sendingSocket;
        private ConnectionHandler _handler;

        /// <summary>
        /// SendStampFile, MySendSong, SendTracks and InternalSendCommands set this to true and put
        /// it back to false when they finish or fail. Inside this class it is only read through
        /// IsSending.
        /// </summary>
        private bool _isSending = false;
        /// <summary>
        /// ListenThread clears this when RESTORE_COMPLETE arrives. Nothing in this class sets it to
        /// true; only the IsRestoringLibrary setter does.
        /// </summary>
        private bool _isRestoringLibrary = false;

        public bool IsSending 
        { 
            get 
            {
                return _isSending;
            }
            set 
            {
                _isSending = value;
            }
        }
        
        public bool IsRestoringLibrary
        {
            get
            {
                return _isRestoringLibrary;
            }
            set
            {
                _isRestoringLibrary = value;
            }
        }

        /// <summary>
        /// Null before any connect and after HandleDisconnect. Once ConnectThread succeeds, the
        /// same socket is also the receive socket.
        /// </summary>
        public Socket SendSocket
        {
            get
            {
                return _sendingSocket;
            }
        }

        /// <summary>
        /// Scratch buffer for ReadBytes. Every ReadInt, ReadLong, ReadDouble and ReadString
        /// overwrites its start, so a value must be copied out before the next read.
        /// HandleBackupTransfer depends on the raw bytes of the last field still being here.
        /// HandleDatabaseReply uses all 65535 bytes as its chunk size.
        /// </summary>
        private byte[] _receiveBuf = new byte[65535];
        /// <summary>
        /// CancelRequest sets _cancelTransfer, and the CANCEL_ACKNOWLEDGED packet clears it.
        /// FreeRequest polls it, and HandleSongTransfer uses it together with _cancelAcked to stop
        /// reading a file early.
        /// </summary>
        private bool _cancelTransfer = false;
        private bool _cancelAcked = false;
        
        /// <summary>
        /// True from a successful connect until HandleDisconnect. It keeps the heartbeat loop
        /// running, stops OnBroadcast from parsing datagrams, and decides whether Disconnect sends
        /// DISCONNECT_EVENT and whether ReportConnectionLost shows anything.
        /// </summary>
        private bool _synced = false;
        private Socket _activeReceiveSocket = null;

        /// <summary>
        /// Header of the last UDP datagram parsed by OnBroadcast. It is reset to 0 and -1 after a
        /// connection request has been passed on to the handler.
        /// </summary>
        private int _curBroadcastLen = 0;
        private int _curBroadcastEvent = -1;

        /// <summary>
        /// Header of the TCP packet being handled. The length counts the 4-byte event id plus the
        /// payload, so a raw body is _curPacketLen - 4 bytes long. HandleSongTransfer overwrites
        /// both fields when it reads the header of each further file packet.
        /// </summary>
        private int _curPacketLen = 0;
        private int _curPacketEvent = -1;

        /// <summary>
        /// The song request whose files are being received. HandleSongTransfer takes it from
        /// _requests when it is empty. CancelRequest, HandleDisconnect and the end of every
        /// transfer reset it to null.
        /// </summary>
        private ConnectionRequest _curRequest;

        /// <summary>
        /// Event ids: the first int after the length in each TCP packet, and the second int of a
        /// UDP broadcast. The tablet decodes the same numbers, so none of these values may change.
        /// </summary>
        public const int CONNECTION_REQUEST_EVENT   = 0;
        public const int CONNECTION_ACCEPTED_EVENT  = 1;
        public const int BROADCAST_IDENTIFIER_EVENT = 2;

        public const int REQUEST_DATABASE_FILE      = 3;
        public const int DATABASE_FILE_REPLY        = 4;
        public const int DISCONNECT_EVENT           = 5;
        public const int UPDATE_DATABASE_EVENT      = 6;
        public const int REQUEST_SONG_EVENT         = 7;
        public const int SONG_TRANSFER_EVENT        = 8;
        public const int CANCEL_SONG_TRANSFER       = 9;
        /// <summary>
        /// Besides arriving as a normal packet id, HandleSongTransfer also looks for this value
        /// inside raw file bytes, to spot an acknowledgment that arrives while a file is still
        /// being read.
        /// </summary>
        public const int CANCEL_ACKNOWLEDGED        = 12345678;
        public const int TRANSFER_SONG_FILES        = 12;
        public const int DELETE_SONG_FILES          = 13;
        public const int TABLET_SETTINGS_EVENT      = 15;
        public const int REQUEST_MUSIC_LIBRARY      = 16;
        public const int RESPONSE_MUSIC_LIBRARY     = 17;
        public const int SEND_TRACKS_EVENT          = 18;
        public const int RECEIVE_TRACK_PATHS        = 19;
        public const int REQUEST_TABLET_VERSION     = 20;
        public const int REQUEST_PC_VERSION         = 21;
        public const int START_BACKUP               = 22;
        public const int TRANSFER_BACKUP            = 23;
        public const int DELETE_ALL_SONG_FILES      = 24;
        public const int BACKUP_FAILED              = 26;
        public const int HEARTBEAT_EVENT            = 27;
        public const int TRANSFER_FILE_ERRORS       = 28;
        public const int REQUEST_ADDITIONAL_INFO    = 29;
        public const int REQUEST_ADDITIONAL_INFO_REPLY = 30;
        public const int RESTORE_LIBRARY_BACKUP     = 31;
        public const int RESTORE_FAILED             = 32;
        public const int REQUEST_FILE_EXISTS        = 33;
        public const int FILE_EXISTS_RESPONSE       = 34;
        public const int REQUEST_STORAGE_LOCATION   = 35;
        public const int STORAGE_LOCATION_RESPONSE  = 36;
        public const int REQUEST_FILES_EXISTS       = 37;
        public const int FILES_EXISTS_RESPONSE      = 38;
        public const int RESTORE_COMPLETE           = 39;
        public const int CALCULATE_FILE_HASH        = 40;
        public const int FILE_HASH_RESPONSE         = 41;
        public const int UPDATE_SONG                = 42;
        public const int PAGE_COUNT_REQUEST          = 43;
        public const int PAGE_COUNT_RESPONSE         = 44;
        public const int SQL_COMMANDS                = 45;
        public const int STAMP_FILE                  = 46;
        public const int IS_FV                       = 50;
        /// <summary>
        /// CancelBackup sends this as a bare int. HandleBackupTransfer also treats it as a stop
        /// signal when it appears in place of any 8-byte length or song id.
        /// </summary>
        public const int CANCEL_BACKUP              = -999;

        /// <summary>
        /// Type tags that WriteCachedCommandValues writes before each value. Byte and short values
        /// still go out as 4-byte ints after their tag, and bool goes out as the int 1 or 0.
        /// </summary>
        private const int SQL_TYPE_INT              = 0;
        private const int SQL_TYPE_LONG             = 1;
        private const int SQL_TYPE_DOUBLE           = 2;
        private const int SQL_TYPE_BOOL             = 3;
        private const int SQL_TYPE_STRING           = 4;
        private const int SQL_TYPE_BYTE             = 5;
        private const int SQL_TYPE_BYTES            = 6;
        private const int SQL_TYPE_FLOAT            = 7;
        private const int SQL_TYPE_SHORT            = 8;

        /// <summary>
        /// Runs ConnectThread. Disconnect and HandleDisconnect abort it if it is still alive, for
        /// example while it is still retrying.
        /// </summary>
        private Thread _connectThread;
        /// <summary>
        /// Read side of the connection, created by ListenThread over _activeReceiveSocket. Every
        /// Read* method and handler reads through it, and HandleDisconnect sets it to null.
        /// </summary>
        private System.Net.Sockets.NetworkStream _inStream;

        /// <summary>
        /// Folder under the roaming application data directory where HandleSongTransfer writes
        /// received song files. It is created on first use.
        /// </summary>
        private string _tempDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)  + "\\Cynonix\\MobileSheetsProCompanion\\temp";

        /// <summary>
        /// Binary semaphore that guards _sendBuf, _bytesToSend and writes to _sendingSocket. Each
        /// sender does WaitOne, builds and flushes its message, then calls SafeSemRelease, so
        /// messages from senders that follow this pattern are not mixed byte by byte. Lock and
        /// Unlock expose the same gate to outside callers.
        /// </summary>
        private System.Threading.Semaphore _sem = new System.Threading.Semaphore(1, 1);

        /// <summary>
        /// CancelBackup sets this and nothing here clears it. Once it is set,
        /// HandleBackupTransfer's error paths skip OnBackupFailed, and a song loop that runs to the
        /// end is turned into a reported failure.
        /// </summary>
        private bool _backupCancelled = false;

        /// <summary>
        /// True when the connection came from ManualConnection. When CONNECTION_ACCEPTED arrives,
        /// ListenThread then also sends REQUEST_ADDITIONAL_INFO.
        /// </summary>
        private bool _manualConnection = false;

        /// <summary>
        /// Controls whether Log writes anything. It is changed only through EnableLogging, which
        /// also creates or closes _logger.
        /// </summary>
        private bool _enableLogging = false;
        private Logger _logger;

        /// <summary>
        /// _recvThread runs ListenThread. _sendRequestThread runs SendRequests in USB mode;
        /// HandleDisconnect waits up to a second for it to end and then aborts it.
        /// </summary>
        private Thread _recvThread;
        private Thread _sendRequestThread;

        /// <summary>
        /// _versionReceived ends the polling loop in SendRequests. _sentRequestForVersion turns a
        /// repeat of SendRequestForVersion() with reporting on into a no-op. ConnectThread resets
        /// both before each connect.
        /// </summary>
        private bool _versionReceived = false;
        /// <summary>
        /// When true, ListenThread stops as soon as the receive socket and the send socket are the
        /// same object.
        /// </summary>
        private bool _legacyConnect = false;
        private bool _sentRequestForVersion = false;

        /// <summary>
        /// 10 MiB outgoing buffer. Write* methods append at _bytesToSend, and Flush sends the
        /// contents and empties it. WriteString and WriteBytes send payloads too large for it
        /// straight to the socket.
        /// </summary>
        private byte[] _sendBuf = new byte[10485760];
        private int _bytesToSend = 0;

        /// <summary>
        /// Lowest tablet version that HandleTabletSettingsResponse accepts. Versions are packed as
        /// major*10000 + minor*100 + revision, so 30810 is 3.8.10.
        /// </summary>
        private static int REQUIRED_TABLET_VERSION = 30810;

        /// <summary>
        /// _receivingFiles is true while HandleSongTransfer runs. If CancelRequest fires during
        /// that time, it sets _sendCancelTransfer instead of writing, and HandleSongTransfer sends
        /// CANCEL_SONG_TRANSFER after the current file has been fully read.
        /// </summary>
        private bool _receivingFiles = false;
        private bool _sendCancelTransfer = false;

        /// <summary>
        /// Set from the package name in HandleVersionResponse. When true,
        /// HandleTabletSettingsResponse reads its version-gated extra fields whatever TabletVersion
        /// says.
        /// </summary>
        private bool _isIOS;

        /// <summary>
        /// Song requests in the order RequestSong wrote them. HandleSongTransfer pairs each
        /// incoming run of SONG_TRANSFER_EVENT packets with the oldest entry.
        /// </summary>
        private Queue<ConnectionRequest> _requests = new Queue<ConnectionRequest>();
        
        /// <summary>
        /// Stores the three ports and calls StartConnection right away. Building an instance
        /// therefore starts UDP listening in Wi-Fi mode, or runs adb and device checks in USB mode,
        /// before the constructor returns.
        /// </summary>
        public SocketConnector(ConnectionHandler handler, int broadcastPort, int sendPort, int recvPort)
	    {
            _handler = handler;
            _broadcastPort = broadcastPort;
            _sendPort = sendPort;
            _receivePort = recvPort;
            StartConnection();
        }

        /// <summary>
        /// Starts the mode in Settings._syncMode: in Wi-Fi mode listens for the tablets'
        /// broadcasts, in USB mode forwards the port through adb and connects over loopback.
        /// </summary>
        public void StartConnection()
        {
            if (Settings._syncMode == Settings.ConnectionType.Wifi)
            {
                try
                {
                    // The UdpClient constructor binds the port. If another process already holds
                    // it, the SocketException is thrown here and handled by the catch below.
                    System.Net.Sockets.UdpClient socket = new System.Net.Sockets.UdpClient(_broadcastPort);
                    socket.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);
                    socket.Ttl = 32;
                    BroadcastInfo info = new BroadcastInfo();
                    info.Socket = socket;

                    _broadcastSockets.Add(info);

                    // Each listener gets its own thread running OnBroadcast with its
                    // BroadcastInfo, which carries the socket, the sender endpoint filled in by
                    // Receive, and the closing flags.
                    Thread thread = new Thread(this.OnBroadcast);
                    thread.Start(info);

                    Log("Initialized broadcast using port: " + _broadcastPort);
                }
                catch (System.Net.Sockets.SocketException exc)
                {
                    // 10048 is the Winsock error code for an address already in use, meaning some
                    // other socket already holds the broadcast port.
                    if (exc.ErrorCode == 10048)
                    {
                        MessageAndLog("Unable to set up wireless connection. Do you have another instance of MobileSheets Companion running? If so, close both and restart the application.", "Another Instance of MobileSheets Running?");
                    }
                    else
                    {
                        MessageAndLog("Unable to connect to IP Addresses to communicate with tablet. Are you connected to a network?", "Connection Error");
                    }
                }
            }
            else
            {
                // USB mode: set up the adb forward (this blocks until adb exits), then connect to
                // the loopback end of the forward once a device is listed. If the user cancels the
                // device dialog, no connection is attempted.
                LaunchAdb();
                _manualConnection = false;
                if (WaitForUsbDevice())
                {
                    ConnectTo(new System.Net.IPEndPoint(IPAddress.Loopback, USB_PORT), USB_PORT);
                }
            }
	    }

        /// <summary>
        /// Works in two passes. First it flags and closes every socket, which makes the blocked
        /// Receive in each OnBroadcast thread throw so its loop sees PortClosing. Then it waits in
        /// 50 ms steps until every thread has set PortClosed. Any exception ends the method without
        /// clearing the list.
        /// </summary>
        public void CloseBroadcast()
        {
            try
            {
                foreach (BroadcastInfo bo in _broadcastSockets)
                {
                    bo.PortClosing = true;
                    bo.PortClosed = false;
                    bo.Socket.Close();
                    bo.Socket = null;
                }
                foreach (BroadcastInfo bo in _broadcastSockets)
                {
                    while (!bo.PortClosed)
                    {
                        System.Threading.Thread.Sleep(50);
                    }
                }
                _broadcastSockets.Clear();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Connects to an endpoint the user supplied, on the send port, and marks the connection as
        /// manual so that acceptance is followed by a REQUEST_ADDITIONAL_INFO request.
        /// </summary>
        public void ManualConnection(System.Net.IPEndPoint ep)
        {
            _manualConnection = true;
            ConnectTo(ep, _sendPort);
        }

        /// <summary>
        /// Started by ListenThread when CONNECTION_ACCEPTED arrives. Every 3 s it sends the bare
        /// HEARTBEAT_EVENT id while holding _sem. A null socket disconnects at once, and so do
        /// three failed sends in a row. The loop ends when _synced turns false.
        /// </summary>
        public void HeartbeatThread()
        {
            // The 4-byte big-endian event id, prepared once. A heartbeat is only this id, with no
            // length field.
            byte[] buffer = BitConverter.GetBytes(HEARTBEAT_EVENT);
            Array.Reverse(buffer);
            int errorCount = 0;
            while (_synced)
            {
                try
                {
                    _sem.WaitOne();
                }
                catch (System.Threading.SemaphoreFullException)
                {
                    Log("Semaphore full error, disconnecting if not already disconnected.");
                    HandleDisconnect();
                }

                try
                {
                    if (_sendingSocket != null)
                    {
                        _sendingSocket.Send(buffer, buffer.Length, SocketFlags.None);
                        errorCount = 0;
                    }
                    else
                    {
                        // The semaphore is released before HandleDisconnect because that path can
                        // call CancelRequest, which waits on _sem in SendCancelSongTransfer;
                        // holding it here would block forever.
                        SafeSemRelease();
                        HandleDisconnect();
                        break;
                    }
                }
                catch (System.Exception)
                {
                    // errorCount counts consecutive failures, and any successful send resets it.
                    // Only three failures in a row end the connection, so occasional send errors
                    // never do.
                    errorCount++;
                    if (errorCount >= 3)
                    {
                        Log("SocketConnector::Heartbeat failure, killing connection");
                        SafeSemRelease();
                        HandleDisconnect();
                        break;
                    }
                }
                try
                {
                    SafeSemRelease();
                }
                catch (System.Threading.SemaphoreFullException)
                {
                    Log("Semaphore full error, disconnecting if not already disconnected.");
                    HandleDisconnect();
                }

                // Sleeps 3000 ms between heartbeats. The semaphore is released before sleeping, so
                // other senders can write whole messages in between.
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Receive loop for the connected socket, started by ConnectThread. For each packet it
        /// reads the length and the event id, then calls the matching handler. That handler must
        /// consume exactly the payload, or the next header is read from the wrong place.
        /// EndOfStreamException ends the loop through HandleDisconnect; any other exception is
        /// logged and the loop moves on to the next header.
        /// </summary>
        public void ListenThread()
        {
            try
            {
                // The third argument gives the stream ownership of the socket. Reads never time
                // out, so this thread blocks until data arrives, the stream ends or the socket is
                // closed.
                _inStream = new System.Net.Sockets.NetworkStream(_activeReceiveSocket, FileAccess.Read, true);
                _inStream.ReadTimeout = System.Threading.Timeout.Infinite;
            }
            catch (System.Exception exc)
            {
                Log("SocketThread::ListenThread died immediately:\n" + exc.ToString() + "\n" + Environment.StackTrace);
                return;
            }

            // Keeps running while a receive socket exists. With _legacyConnect set, it also stops
            // once the receive and send sockets are the same object.
            while (_activeReceiveSocket != null && (!_legacyConnect || _activeReceiveSocket != _sendingSocket))
            {
                try
                {
                    // The length comes first: its 4 bytes land in _receiveBuf and GetBytes
                    // reverses them. For example, wire bytes 00 00 00 0C give a packet length of
                    // 12, that is a 4-byte event id plus 8 payload bytes.
                    ReadBytes(4);
                    if (_legacyConnect && _activeReceiveSocket == _sendingSocket)
                    {
                        break;
                    }

                    byte[] tempBuffer = GetBytes(_receiveBuf, 4, 0);
                    _curPacketLen = BitConverter.ToInt32(tempBuffer, 0);
                    // Both header fields stay set while the handler runs, because handlers such as
                    // HandleDatabaseReply size their reads from _curPacketLen.
                    _curPacketEvent = ReadInt();

                    Log("SocketConnector::Packet received with id: " + _curPacketEvent);

                    switch (_curPacketEvent)
                    {
                        case SocketConnector.CONNECTION_ACCEPTED_EVENT:
                            {
                                // HeartbeatThread loops only while _synced is true, so the flag
                                // must be set before that thread starts.
                                _synced = true;

                                Thread heartbeatThread = new Thread(this.HeartbeatThread);
                                heartbeatThread.Start();
                                
                                if (_manualConnection)
                                {
                                    Log("SocketConnector::Manual connection accepted, requesting additional information");
                                    // A manual connection also sends REQUEST_ADDITIONAL_INFO. Its
                                    // reply is parsed by HandleAdditionalInfo, which sets the
                                    // tablet's path delimiter.
                                    RequestAdditionalInfo();
                                }
                                else
                                {
                                    Log("SocketConnector::Connection accepted");
                                }
                                break;
                            }
                        case SocketConnector.DATABASE_FILE_REPLY:
                            HandleDatabaseReply();
                            break;
                        // Clearing _cancelTransfer ends FreeRequest's wait loop, and setting
                        // _cancelAcked tells HandleSongTransfer that the tablet has stopped the
                        // transfer.
                        case SocketConnector.CANCEL_ACKNOWLEDGED:
                            Log("SocketConnector::Cancel acknowledged");
                            _cancelTransfer = false;
                            _cancelAcked = true;
                            break;
                        case SocketConnector.SONG_TRANSFER_EVENT:
                            HandleSongTransfer();
                            break;
                        case SocketConnector.TABLET_SETTINGS_EVENT:
                            HandleTabletSettingsResponse();
                            break;
                        case SocketConnector.STORAGE_LOCATION_RESPONSE:
                            HandleStorageLocationResponse();
                            break;
                        case SocketConnector.RESPONSE_MUSIC_LIBRARY:
                            HandleMusicLibraryResponse();
                            break;
                        case SocketConnector.RECEIVE_TRACK_PATHS:
                            HandleTrackPaths();
                            break;
                        // The tablet is closing the link: stop the heartbeat, tear everything
                        // down, and end this thread by returning instead of breaking out of the
                        // switch.
                        case SocketConnector.DISCONNECT_EVENT:
                            _synced = false;
                            HandleDisconnect();
                            return;
                        case SocketConnector.REQUEST_TABLET_VERSION:
                            HandleVersionResponse();
                            break;
                        case SocketConnector.REQUEST_PC_VERSION:
                            SendMyVersion();
                            break;
                        case SocketConnector.TRANSFER_BACKUP:
                            HandleBackupTransfer();
                            break;
                        case SocketConnector.BACKUP_FAILED:
                            _handler.OnBackupFailed();
                            break;
                        case SocketConnector.TRANSFER_FILE_ERRORS:
                            HandleTransferErrors();
                            break;
                        case SocketConnector.REQUEST_ADDITIONAL_INFO_REPLY:
                            HandleAdditionalInfo();
                            break;
                        case SocketConnector.IS_FV:
                            HandleIsFv();
                            break;
                        case SocketConnector.FILE_EXISTS_RESPONSE:
                            HandleFileExistsResponse();
                            break;
                        case SocketConnector.FILES_EXISTS_RESPONSE:
                            HandleFilesExistsResponse();
                            break;
                        case SocketConnector.FILE_HASH_RESPONSE:
                            HandleHashResponse();
                            break;
                        case SocketConnector.PAGE_COUNT_RESPONSE:
                            HandleFilePageCountResponse();
                            break;
                        case SocketConnector.RESTORE_COMPLETE:
                            IsRestoringLibrary = false;
                            break;
                        default:
                            {
                                // The payload length of an unknown id is not used. The code
                                // instead drains whatever bytes are already buffered and hopes the
                                // next read starts on a header.
                                Log("Unknown id, reading until no more data is left");
                                while (_inStream.DataAvailable && _inStream.ReadByte() >= 0) ;
                                break;
                            }
                    }
                }
                catch (System.IO.EndOfStreamException)
                {
                    // ReadBytes throws this when Read returns 0, which means the tablet closed the
                    // connection.
                    Log("SocketConnector::Connection closed by tablet");
                    HandleDisconnect();
                    return;
                }
                catch (System.Exception exc)
                {
                    Log("SocketConnector::Exception encountered while receiving:\n" + exc.ToString() + "\n" + Environment.StackTrace);
                }
            }
        }

        /// <summary>
        /// Pending callbacks keyed by tablet path, matched without regard to case. A request stores
        /// its callback before flushing. The matching Handle* method finds it by the path echoed in
        /// the reply, queues it on the UI dispatcher and removes it. A second request for the same
        /// path before the reply replaces the first callback.
        /// </summary>
        private Dictionary<string, Action<bool>> _onFileExistsResponses = new Dictionary<string, Action<bool>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Action<List<bool>>> _onFilesExistsResponses = new Dictionary<string, Action<List<bool>>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Action<int>> _hashResponses = new Dictionary<string, Action<int>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Action<int>> _pageCountResponses = new Dictionary<string, Action<int>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sends REQUEST_FILE_EXISTS with the path. It returns false only if writing failed. The
        /// answer arrives later through HandleFileExistsResponse, which runs onResponse on the UI
        /// thread.
        /// </summary>
        public bool CheckIfFileExists(string path, Action<bool> onResponse)
        {
            bool retVal = true;
            _sem.WaitOne();
            Log("Checking if file exists on tablet: " + path);

            try
            {
                WriteInt(REQUEST_FILE_EXISTS);
                WriteString(path);

                // The callback is stored before Flush, so a reply cannot reach the listen thread
                // before its callback exists.
                _onFileExistsResponses[path] = onResponse;

                Flush();
            }
            catch (System.Exception)
            {
                Log("Unable to check for file existance on tablet.");
                retVal = false;
            }
            SafeSemRelease();

            return retVal;
        }

        /// <summary>
        /// Batch form of CheckIfFileExists. The callback is keyed by the first path, which the
        /// reply echoes back, and the reply carries one bool per path in the order sent.
        /// </summary>
        public bool CheckIfFilesExists(List<string> paths, Action<List<bool>> onResponse)
        {
            bool retVal = true;
            _sem.WaitOne();
            Log("Checking if files exists on tablet");

            try
            {
                WriteInt(REQUEST_FILES_EXISTS);
                WriteInt(paths.Count);
                foreach (string path in paths)
                {
                    WriteString(path);
                }

                // For an empty list, paths[0] throws ArgumentOutOfRangeException. That is caught
                // below and the method returns false.
                _onFilesExistsResponses[paths[0]] = onResponse;

                Flush();
            }
            catch (System.Exception)
            {
                Log("Unable to check for file existance on tablet.");
                retVal = false;
            }
            SafeSemRelease();

            return retVal;
        }

        /// <summary>
        /// Asks the tablet to hash a file with the given seed. The int result comes back through
        /// HandleHashResponse, keyed by the same path.
        /// </summary>
        public bool GetHashForFile(string path, int seed, Action<int> onResponse)
        {
            bool retVal = true;
            _sem.WaitOne();
            Log("Calculating hash for tablet file: " + path);

            try
            {
                WriteInt(CALCULATE_FILE_HASH);
                WriteString(path);
                WriteInt(seed);
                _hashResponses[path] = onResponse;

                Flush();
            }
            catch (System.Exception)
            {
                Log("Unable to calculate hash for file on tablet.");
                retVal = false;
            }
            SafeSemRelease();

            return retVal;
        }

        /// <summary>
        /// Sends the path and the password. Unlike the other requests it reports no failure to its
        /// caller, and the callback runs only if a PAGE_COUNT_RESPONSE for the same path arrives.
        /// </summary>
        public void GetPageCountForFile(string filePath, string password, Action<int> onResponse)
        {
            _sem.WaitOne();
            Log("Calculating page count for tablet file: " + filePath);

            try
            {
                WriteInt(PAGE_COUNT_REQUEST);
                WriteString(filePath);
                WriteString(password);
                _pageCountResponses[filePath] = onResponse;

                Flush();
            }
            catch (System.Exception)
            {
                Log("Unable to get page count for file on tablet.");
            }
            SafeSemRelease();
        }

        /// <summary>
        /// Reads the echoed path and the page count. A reply with no registered callback is still
        /// read in full, so the stream stays aligned.
        /// </summary>
        public void HandleFilePageCountResponse()
        {
            string path = ReadString();
            int pageCount = ReadInt();

            Action<int> response;
            if (_pageCountResponses.TryGetValue(path, out response))
            {
                // BeginInvoke queues the callback on the UI thread and returns at once, so UI work
                // never runs on, or blocks, the listen thread.
                WindowManager.ApplicationWindow.Dispatcher.BeginInvoke(response, pageCount);
                _pageCountResponses.Remove(path);
            }
        }

        public void HandleFileExistsResponse()
        {
            string path = ReadString();
            bool exists = ReadBool();

            Action<bool> response;
            if (_onFileExistsResponses.TryGetValue(path, out response))
            {
                WindowManager.ApplicationWindow.Dispatcher.BeginInvoke(response, exists);
                _onFileExistsResponses.Remove(path);
            }
        }
        
        /// <summary>
        /// The wire order is count, key path, then one byte per file. All the bools are read before
        /// the zero-count check so the packet is consumed either way. A count of zero returns
        /// without calling or removing the callback.
        /// </summary>
        public void HandleFilesExistsResponse()
        {
            int numFiles = ReadInt();
            List<bool> responses = new List<bool>();
            string key = ReadString();
            
            for (int i = 0; i < numFiles; i++)
            {
                responses.Add(ReadBool());
            }

            if (numFiles == 0)
            {
                return;
            }

            Action<List<bool>> response;
            if (_onFilesExistsResponses.TryGetValue(key, out response))
            {
                WindowManager.ApplicationWindow.Dispatcher.BeginInvoke(response, responses);
                _onFilesExistsResponses.Remove(key);
            }
        }

        public void HandleHashResponse()
        {
            string path = ReadString();
            int hash = ReadInt();

            Action<int> response;
            if (_hashResponses.TryGetValue(path, out response))
            {
                WindowManager.ApplicationWindow.Dispatcher.BeginInvoke(response, hash);
                _hashResponses.Remove(path);
            }
        }

        /// <summary>
        /// Reads the whole input file into memory, then sends UPDATE_SONG with the tablet output
        /// path, the ids of the affected songs, and the file bytes after a 4-byte length. A read
        /// error shows a message and sends nothing. A send error goes through ReportConnectionLost,
        /// which also releases _sem.
        /// </summary>
        public void SendSongUpdate(string inputPath, string outputPath, List<Song> songs)
        {
            _sem.WaitOne();
            Log("Sending file " + inputPath + " to update songs") ;

            // A three-step progress display in the owner window. Each failure path marks it
            // finished.
            TaskProgress taskProgress = new TaskProgress("Reading data from file ", 3, _handler.Owner);
            int progressSteps = 0;

            try
            {
                
                byte[] buffer;
                try
                {
                    System.IO.FileStream infile = new System.IO.FileStream(inputPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    
                    buffer = new byte[infile.Length];
                    infile.Read(buffer, 0, (int)infile.Length);
                    infile.Close();
                    progressSteps++;
                }
                catch (System.Exception)
                {
                    MessageAndLog("Error opening file: " + inputPath + ". Changes will not be sent.", "Error Opening File");
                    SafeSemRelease();
                    taskProgress.IsFinished = true;
                    _isSending = false;
                    return;
                }
                
                WriteInt(SocketConnector.UPDATE_SONG);
                WriteString(outputPath);
                WriteInt(songs.Count);
                foreach (Song song in songs)
                {
                    WriteInt(song.Id);
                }
                // The header goes out before the body. A body too large for the buffer is sent by
                // WriteBytes directly on the socket after its length.
                Flush();
                taskProgress.DisplayedText = "Sending file " + inputPath;
                taskProgress.UpdateOwner();
                WriteBytes(buffer, true);
                taskProgress.Progress++;
                taskProgress.UpdateOwner();
                Flush();
            }
            catch (System.Exception exc)
            {
                Log(exc.ToString());
                ReportConnectionLost(exc.ToString());
                taskProgress.IsFinished = true;
                _isSending = false;
                return;
            }
            finally
            {
                // Resetting _bytesToSend in finally keeps a failed send from leaving half a
                // message in _sendBuf for the next sender.
                _bytesToSend = 0;
            }

            SafeSemRelease();
            _isSending = false;
        }

        /// <summary>
        /// Stores the tablet's storage directory and removes one trailing delimiter, so
        /// "/storage/music/" becomes "/storage/music". An empty reply stays empty and is only
        /// logged.
        /// </summary>
        public void HandleStorageLocationResponse()
        {
            StorageConfig.StorageDir = ReadString();

            if (StorageConfig.StorageDir.Length == 0)
            {
                Log("Storage directory is still blank. Problems will most likely occur with file paths");
                return;
            }

            // Which delimiter is checked depends on TabletConfig.PathDelimiter, which
            // HandleAdditionalInfo may have switched to a backslash.
            if (StorageConfig.StorageDir.EndsWith(TabletConfig.PathDelimiter))
            {
                StorageConfig.StorageDir = StorageConfig.StorageDir.Remove(StorageConfig.StorageDir.Length - 1, 1);
            }
        }

        /// <summary>
        /// Reads a 4-byte flag. Exactly 1 sets CoreConfig.IsPaid to true; any other value sets it
        /// to false.
        /// </summary>
        public void HandleIsFv()
        {
            CoreConfig.IsPaid = ReadInt() == 1;
        }

        /// <summary>
        /// Reads a count, then that many paths, and lists them in one warning. A count of zero or
        /// below reads nothing more and shows nothing.
        /// </summary>
        public void HandleTransferErrors()
        {
            int numMessages = ReadInt();

            if (numMessages > 0)
            {
                StringBuilder caption = new StringBuilder(200);
                caption.Append("An error was encountered transferring the following files:\r\n\r\n");

                for (int c = 0; c < numMessages; c++)
                {
                    string path = ReadString();
                    caption.AppendLine(path);
                }
                caption.Append("\r\nThe associated song will not display correctly. Ensure that you don't have files/folders locked that may have prevented deleting existing files.");

                MessageAndLog(caption.ToString(), "Transfer Error");
            }
        }

        /// <summary>
        /// Wire order is song id, track count, then one tablet path per track. The handler is
        /// called on the listen thread.
        /// </summary>
        public void HandleTrackPaths()
        {
            List<string> filePaths = new List<string>();
            int songId = ReadInt();
            int numTracks = ReadInt();
            for (int c = 0; c < numTracks; c++)
            {
                filePaths.Add(ReadString());
            }
            Log("Received " + numTracks + " audio track paths from the tablet");
            _handler.OnTrackPaths(songId, filePaths);        
        }

        /// <summary>
        /// Reads a big-endian int from the decompressed stream by reversing the 4 bytes before
        /// passing them to BitConverter.
        /// </summary>
        private int ReadBufferInt(System.IO.BinaryReader reader)
        {
            byte[] buffer = reader.ReadBytes(4);
            Array.Reverse(buffer);
            return BitConverter.ToInt32(buffer, 0);
        }
        /// <summary>
        /// Reads a string with a 2-byte big-endian length from the decompressed stream. The lenData
        /// argument is replaced by a new array, so the caller's array is never filled. A length of
        /// zero or below gives an empty string.
        /// </summary>
        protected string ReadBufferString(System.IO.BinaryReader reader, byte[] lenData)
        {
            lenData = reader.ReadBytes(2);
            Array.Reverse(lenData);
            int stringLength = BitConverter.ToInt16(lenData, 0);
            string str = "";
            if (stringLength > 0)
            {
                byte[] tempBuffer = reader.ReadBytes(stringLength);
                str = Encoding.UTF8.GetString(tempBuffer);
            }
            return str;
        }

        /// <summary>
        /// The body is one gzip blob holding an int entry count, then per entry four strings:
        /// title, album, artist and file path. On any failure it shows a message and drains the
        /// bytes already available.
        /// </summary>
        public void HandleMusicLibraryResponse()
        {
            try
            {
                byte[] buffer = new byte[2];
                // The blob is taken to be the packet length minus 8 bytes, so _curPacketLen 1008
                // reads a 1000-byte compressed body.
                byte[] compressedData = new byte[_curPacketLen - 8];
                ReadBytes(compressedData, compressedData.Length);
                using (MemoryStream ms = new MemoryStream(compressedData))
                {
                    using (GZipStream zipStream = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        using (System.IO.BinaryReader reader = new System.IO.BinaryReader(zipStream))
                        {
                            int count = ReadBufferInt(reader);
                            List<MusicLibraryEntry> entries = new List<MusicLibraryEntry>();
                            MusicLibraryEntry newEntry = null;
                            for (int i = 0; i < count; i++)
                            {
                                newEntry = new MusicLibraryEntry(null, null, null, null);
                                newEntry.Title = ReadBufferString(reader, buffer);
                                newEntry.Album = ReadBufferString(reader, buffer);
                                newEntry.Artist = ReadBufferString(reader, buffer);
                                newEntry.FilePath = ReadBufferString(reader, buffer);
                                entries.Add(newEntry);
                            }
                            Log("Successfully received music library from tablet containing " + count + " entries");
                            _handler.OnMusicLibraryTransferred(entries);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                MessageAndLog("Unable to successfully retrieve tablet music library.", "Error Accessing Tablet Music Library");
                while (_inStream.DataAvailable && _inStream.ReadByte() >= 0) ;
            }
        }

        /// <summary>
        /// Reads the tablet's settings into the static config classes in a fixed order. Any change
        /// to the order or number of reads must match the tablet exactly, or every later field is
        /// misread. It relies on TabletVersion, so the version reply must be handled first;
        /// otherwise _ver is 0 and the connection is refused.
        /// </summary>
        public void HandleTabletSettingsResponse() 
        {
            // Check first that we can connect
            if (TabletVersion < SocketConnector.REQUIRED_TABLET_VERSION)
            {
                // Refused here means the settings payload is left unread, and Disconnect then
                // tears down the stream.
                MessageAndLog("You appear to be connecting to an outdated version of MobileSheets. Please update MobileSheets to the latest available version.", "Incompatible Version Detected");
                Disconnect();
                return;
            }

            try
            {
                // The density arrives as an 8-byte double and is narrowed to float.
                DisplayConfig.Density = (float)ReadDouble();
                LibraryConfig.CustomGroupName = ReadString();
                LibraryConfig.SongTitleFormat = ReadString();
                LibraryConfig.SongCaptionFormat = ReadString();
                int size = ReadInt();

                for (int c = 0; c < size; c++)
                {
                    LibraryConfig.SortIgnoreWords.Add(ReadString());
                }

                // Same trailing-delimiter rule as HandleStorageLocationResponse. An empty value is
                // handled at the end by a separate storage request.
                StorageConfig.StorageDir = ReadString();

                if (StorageConfig.StorageDir.Length > 0)
                {
                    if (StorageConfig.StorageDir.EndsWith(TabletConfig.PathDelimiter))
                    {
                        StorageConfig.StorageDir = StorageConfig.StorageDir.Remove(StorageConfig.StorageDir.Length - 1, 1);
                    }
                    Log("Successfully received storage location from tablet: " + StorageConfig.StorageDir);
                }
                else
                {
                    Log("Failed to receive storage location from tablet. This may cause problems.");
                }

                LibraryConfig.EnableSortIgnore = ReadBool();
                LibraryConfig.NormalizeCharacters = ReadBool();
                LibraryConfig.UseAggressiveCropping = ReadBool();
                LibraryConfig.ShowSimpleSongTitles = ReadBool();
                LibraryConfig.ShowSongCount = ReadBool();
                StorageConfig.CreateSubdirectories = ReadBool();
                // The tablet sends a bool at this position that this side does not use; it is read
                // only to keep the later fields aligned.
                ReadBool();
                StorageConfig.ManageFiles = ReadBool();

                TextConfig.WrapText = ReadBool();
                TextConfig.UseMultipleColumns = ReadBool();
                TextConfig.PlaceChordsAbove = ReadBool();
                TextConfig.UseFieldsForSongs = ReadBool();
                TextConfig.ModulateCapoDown = ReadBool();
                TextConfig.UseOutputDirectives = ReadBool();
                TextConfig.KeyDetection = ReadInt();
                TextConfig.AutoSizeFont = ReadBool();
                TextConfig.MaxAutoFontSize = ReadInt();
                TextConfig.Encoding = ReadInt();
                TextConfig.FontFamily = ReadInt();
                TextConfig.TitleSize = ReadInt();
                TextConfig.MetaSize = ReadInt();
                TextConfig.LyricsSize = ReadInt();
                TextConfig.ChordsSize = ReadInt();
                TextConfig.TabSize = ReadInt();
                TextConfig.ChorusSize = ReadInt();
                TextConfig.ChordHighlight = ReadInt();
                TextConfig.ChordColor = ReadInt();
                TextConfig.ChordStyle = ReadInt();
                TextConfig.ShowTitle = ReadBool();
                TextConfig.ShowMeta = ReadBool();
                TextConfig.ShowChords = ReadBool();
                TextConfig.ShowLyrics = ReadBool();
                TextConfig.LineSpacing = (float)ReadDouble();
                MidiConfig.SupportMultipleMidiChannels = ReadBool();
                MidiConfig.MidiDeviceType = ReadInt();
                MidiConfig.MidiRecvChannel = ReadInt();
                TextConfig.HideChordBrackets = ReadBool();
                TextConfig.Rtl = ReadBool();
                TextConfig.SourceChordLocale = ReadInt();
                TextConfig.DisplayChordLocale = ReadInt();

                // Anything below 30810 was refused above, so this gate and the next are true
                // whenever execution reaches them, on Android and iOS alike.
                if (TabletVersion >= 20708 || _isIOS)
                {
                    LibraryConfig.AssociateAudioAutomatically = ReadBool();
                    LibraryConfig.UseAudioForFields = ReadBool();
                    LibraryConfig.ImportPdfBookmarks = ReadBool();
                }

                if (TabletVersion >= 30208 || _isIOS)
                {
                    MidiConfig.MidiSendChannel = ReadInt();
                }

            }
            catch (System.Exception)
            {
                MessageAndLog("Error accessing tablet MobileSheets settings.", "Tablet Settings Error");
                while (_inStream.DataAvailable && _inStream.ReadByte() >= 0) ;
            }
            
            // This runs even after a failed read. If no storage directory was received, a separate
            // request is sent, and HandleStorageLocationResponse stores the answer.
            if (StorageConfig.StorageDir.Length == 0)
            {
                SendStorageRequest();
            }
        }

        /// <summary>
        /// Sends a bare REQUEST_STORAGE_LOCATION message. Write errors are ignored, and the
        /// semaphore is released either way.
        /// </summary>
        public void SendStorageRequest()
        {
            _sem.WaitOne();
            Log("Requesting storage location from tablet, as it was blank in the first response");
            try
            {
                WriteInt(SocketConnector.REQUEST_STORAGE_LOCATION);
                Flush();
            }
            catch (System.Exception)
            {
            }
            SafeSemRelease();
        }

        /// <summary>
        /// Receives the files of the current song request. Each non-blank SongFile arrives as its
        /// own SONG_TRANSFER_EVENT packet, whose body of _curPacketLen - 4 bytes is the raw file.
        /// ListenThread read the first header; later headers are read at the bottom of the loop.
        /// Each file is stored in _tempDir and reported through OnFileTransferred. Cancels are
        /// handled between files, or mid-file by watching for the acknowledgment.
        /// </summary>
        public void HandleSongTransfer()
        {
            _cancelAcked = false;
            _cancelTransfer = false;

            // If no request is active, the oldest queued one is taken. With no request at all, the
            // method returns at once.
            if (_curRequest == null && _requests.Count > 0)
            {
                _curRequest = _requests.Dequeue();
            }

            if (_curRequest == null)
            {
                return;
            }

            try
            {
                _receivingFiles = true;
                if (!Directory.Exists(_tempDir))
                {
                    Directory.CreateDirectory(_tempDir);
                }
                
                // 4 MiB chunk buffer. Each file is read in pieces of at most this size and written
                // straight to disk.
                byte[] fileBuf = new byte[1024 * 1024 * 4];

                int index = 0;
                Log("Receiving song: " + _curRequest.song.Title + " from the tablet, containing " + _curRequest.song.Files.Count + " files.");
                while (index < _curRequest.song.Files.Count)
                {
                    SongFile songFile = _curRequest.song.Files[index];
                    if (!songFile.IsBlank)
                    {
                        // The local name is only the last part of the tablet path, as returned by
                        // CommonUtils.GetFileName.
                        string outfile = _tempDir + "\\" + CommonUtils.GetFileName(songFile.AndroidPath);

                        // FileMode.Create truncates any existing file of the same name.
                        FileStream outStream = new System.IO.FileStream(outfile, System.IO.FileMode.Create);
                        try
                        {
                            int fileLen = 0;
                            int bytesRead = 0, read= 0, count = 0;
                            // The file length is the packet length minus the 4-byte event id.
                            int tempBufferLen = _curPacketLen - 4;

                            while (fileLen < tempBufferLen)
                            {
                                read = 0;
                                count = 0;
                                // Each chunk is the smaller of the bytes left and the buffer size,
                                // so a 10 MiB file is read as 4 MiB, 4 MiB and 2 MiB chunks.
                                bytesRead = tempBufferLen - fileLen > fileBuf.Length ? fileBuf.Length : tempBufferLen - fileLen;
                                // The inner loop fills one chunk. A read of 0 ends it with an
                                // exception unless the cancel branch below returns first.
                                while (count < bytesRead && (read = _inStream.Read(fileBuf, count, bytesRead - count)) >= 0)
                                {
                                    // This branch runs when a cancel was already sent and none is
                                    // waiting to be sent. A file whose nothing has yet been
                                    // written is closed and deleted before returning.
                                    if (_cancelTransfer && !_sendCancelTransfer)
                                    {
                                        // We are waiting for this to end. Means there aren't any bytes available from the NetworkStream
                                        // or we have already received the cancel acknowledged signal
                                        if (_cancelAcked || read == 0)
                                        {
                                            if (fileLen == 0)
                                            {
                                                outStream.Close();
                                                outStream = null;
                                                try
                                                {
                                                    System.IO.File.Delete(outfile);
                                                }
                                                catch (System.Exception)
                                                {
                                                }
                                            }

                                            // Should be now reading the start of the cancel transfer acknowledged command, so we should be able to start receiving packets as per normal
                                            return;
                                        }
                                        else if (read >= 4 && BitConverter.ToInt32(GetBytes(fileBuf, 4, count + read - 4), 0) == SocketConnector.CANCEL_ACKNOWLEDGED)
                                        {
                                            // The acknowledgment was found in the last four bytes
                                            // read. Marking it acknowledged and dropping the
                                            // request lets the next packet be handled normally.
                                            Log("Cancel received, aborting transferring files");
                                            _cancelAcked = true;
                                            _curRequest = null;
                                            return;
                                        }
                                    }
                                    // A read of 0 with no cancel in progress means the tablet
                                    // closed the connection. The outer catch reports the failure
                                    // and drains the stream.
                                    if (read == 0)
                                    {
                                        throw new System.IO.EndOfStreamException();
                                    }
                                    count += read;
                                }
                                if (count > 0)
                                {
                                    fileLen += count;
                                }
                                
                                outStream.Write(fileBuf, 0, count);
                            }
                            
                            if (fileLen == 0)
                            {
                                try
                                {
                                    System.IO.File.Delete(outfile);
                                }
                                catch (System.Exception)
                                {
                                }
                            }
                        }
                        finally
                        {
                            if (outStream != null)
                            {
                                outStream.Close();
                            }
                        }

                        // A cancel requested while this file was being read is sent only now,
                        // after the whole file has been consumed from the stream.
                        if (_sendCancelTransfer)
                        {
                            SendCancelSongTransfer();
                            _curRequest = null;
                            return;
                        }

                        if (_cancelTransfer)
                        {
                            _curRequest = null;
                            return;
                        }

                        // The local copy is recorded on the SongFile and the handler is told about
                        // each file before the next header is read.
                        if (_curRequest.song != null)
                        {
                            Log("Successfully transferred file " + index);
                            songFile.LocalPath = outfile;
                            songFile.TransferComplete = true;
                            _handler.OnFileTransferred(_curRequest, index);
                        }

                        if (_sendCancelTransfer)
                        {
                            SendCancelSongTransfer();
                            _curRequest = null;
                            return;
                        }
                    }

                    ++index;
                    if (_curRequest == null || _cancelTransfer)
                    {
                        return;
                    }

                    // Stops once every index has been processed. Otherwise the next packet must be
                    // another SONG_TRANSFER_EVENT, and it is read here because ListenThread is
                    // blocked inside this call.
                    if (index == _curRequest.song.Files.Count)
                    {
                        Log("All files successfully transferred");
                        break;
                    }

                    // Blank files are skipped without consuming a packet, but a header is still
                    // read here for each index until the last.
                    _curPacketLen = ReadInt();
                    _curPacketEvent = ReadInt();
                    // Any other id means the file sequence has broken. Buffered bytes are drained
                    // and the request is dropped.
                    if (_curPacketEvent != SocketConnector.SONG_TRANSFER_EVENT)
                    {
                        MessageAndLog("Error copying file for previewing. This feature may not be available for the current song", "Error Copying File");
                        while (_inStream.DataAvailable && _inStream.ReadByte() >= 0) ;
                        _curRequest = null;
                        return;
                    }
                }
            }
            catch (System.Exception)
            {
                MessageAndLog("Error copying files for previewing. This feature may not be available for the current song", "Error Copying Files");
                while (_inStream.DataAvailable && _inStream.ReadByte() >= 0) ;
            }
            finally
            {
                // Cleared even on failure, so a later CancelRequest writes its cancel straight
                // away instead of deferring it.
                _receivingFiles = false;
            }
            // Reached after the last file or after a caught error; in both cases the request is
            // finished.
            _curRequest = null;
        }

        /// <summary>
        /// Receives a library backup stream and hands every byte to the handler through
        /// OnBackupProgress, in the order it was read. The layout is: a total unit count, a
        /// version, version-dependent key/blob sections, one unnamed blob, then one record per song
        /// with its files. OnBackupTransferred runs in finally only if no path cleared returnValue.
        /// </summary>
        public void HandleBackupTransfer()
        {
            bool returnValue = true;
            try
            {
                long len = 0;
                long totalLen = 0;
                long songId = 0;
                long bytesRead = 0;
                long totalAudioLen = 0;
                int version = 0;

                // 4 MiB scratch buffer passed to ReadBytesFully for every blob; its contents are
                // overwritten on each read.
                byte[] fileBuf = new byte[1024 * 1024 * 4];

                Log("Request received to backup the library and transfer to tablet");

                // totalLen counts progress units, not bytes: one for the unnamed blob after the
                // header sections, plus one per song record, as the bytesRead increments below
                // show.
                totalLen = ReadLong();

                // The eight bytes of totalLen are not forwarded to the handler. Every field from
                // the version onward is, through OnBackupProgress(0, _receiveBuf, 0, n) called
                // right after each read, while the raw bytes are still in _receiveBuf.
                version = ReadInt();

                // Only the four BackupDialog version codes listed are accepted. Any other code
                // drains the buffered bytes and reports failure, unless the user has cancelled.
                if (version != BackupDialog.BACKUP_VERSION_3_CODE && version != BackupDialog.BACKUP_VERSION_4_CODE && version != BackupDialog.BACKUP_VERSION_5_CODE && version != BackupDialog.BACKUP_VERSION_6_CODE)
                {
                    returnValue = false;
                    if (!_backupCancelled)
                    {
                        _handler.OnBackupFailed();
                    }

                    while (_inStream.DataAvailable && _inStream.ReadByte() >= 0) ;

                    Log("Backup version code is " + version + " which is not supported by this version of MobileSheets");
                    return;
                }

                // bytes read for int version
                _handler.OnBackupProgress(0, _receiveBuf, 0, 4);

                // Version codes at or above BACKUP_VERSION_4_CODE add an int count of preferences.
                // Each preference is a key string, then a long length followed by that many value
                // bytes.
                if (version >= BackupDialog.BACKUP_VERSION_4_CODE)
                {
                    int preferences = ReadInt();

                    // bytes read for preferences
                    _handler.OnBackupProgress(0, _receiveBuf, 0, 4);

                    byte[] lenData = null;
                    for (int i = 0; i < preferences; i++)
                    {
                        string key = ReadString();
                        // ReadString left the key bytes in _receiveBuf. BitConverter gives the
                        // 2-byte length low byte first, and the swap makes it big-endian, so
                        // length 5 becomes {0x00, 0x05} before the key bytes are forwarded.
                        lenData = BitConverter.GetBytes((short)key.Length);
                        byte temp = lenData[1];
                        lenData[1] = lenData[0];
                        lenData[0] = temp;
                        _handler.OnBackupProgress(0, lenData, 0, 2);
                        _handler.OnBackupProgress(0, _receiveBuf, 0, key.Length);
                        
                        len = ReadLong();
                        // A length equal to CANCEL_BACKUP (-999) means the tablet stopped.
                        // Returning with returnValue false makes finally skip OnBackupTransferred.
                        if (len == SocketConnector.CANCEL_BACKUP)
                        {
                            returnValue = false;
                            Log("Backup cancelled");
                            
                            return;
                        }

                        _handler.OnBackupProgress(0, _receiveBuf, 0, 8);
                        // ReadBytesFully forwards the value bytes to the handler, chunk by chunk.
                        ReadBytesFully(len, fileBuf);
                    }
                }

                // Versions at or above BACKUP_VERSION_5_CODE add one more length-prefixed blob.
                if (version >= BackupDialog.BACKUP_VERSION_5_CODE)
                {
                    len = ReadLong();
                    if (len == SocketConnector.CANCEL_BACKUP)
                    {
                        returnValue = false;
                        Log("Backup cancelled");

                        return;
                    }

                    _handler.OnBackupProgress(0, _receiveBuf, 0, 8);
                    ReadBytesFully(len, fileBuf);
                }

                // Versions at or above BACKUP_VERSION_6_CODE add two more length-prefixed blobs,
                // then a count of key/blob pairs laid out like the preferences above.
                if (version >= BackupDialog.BACKUP_VERSION_6_CODE)
                {
                    // Num Pages Swiped
                    len = ReadLong();
                    if (len == SocketConnector.CANCEL_BACKUP)
                    {
                        returnValue = false;
                        Log("Backup cancelled");

                        return;
                    }

                    _handler.OnBackupProgress(0, _receiveBuf, 0, 8);
                    ReadBytesFully(len, fileBuf);

                    // Time in app
                    len = ReadLong();
                    if (len == SocketConnector.CANCEL_BACKUP)
                    {
                        returnValue = false;
                        Log("Backup cancelled");

                        return;
                    }

                    _handler.OnBackupProgress(0, _receiveBuf, 0, 8);
                    ReadBytesFully(len, fileBuf);

                    // The analytics count is forwarded as its 4 raw bytes, like the preference
                    // count.
                    int analyticsSize = ReadInt();
                    _handler.OnBackupProgress(0, _receiveBuf, 0, 4);
                    for (int i = 0; i < analyticsSize; i++)
                    {
                        string key = ReadString();
                        byte[] lenData = BitConverter.GetBytes((short)key.Length);
                        byte temp = lenData[1];
                        lenData[1] = lenData[0];
                        lenData[0] = temp;
                        _handler.OnBackupProgress(0, lenData, 0, 2);
                        _handler.OnBackupProgress(0, _receiveBuf, 0, key.Length);

                        len = ReadLong();
                        if (len == SocketConnector.CANCEL_BACKUP)
                        {
                            returnValue = false;
                            Log("Backup cancelled");

                            return;
                        }

                        _handler.OnBackupProgress(0, _receiveBuf, 0, 8);
                        ReadBytesFully(len, fileBuf);
                    }
                }

                len = ReadLong();
                if (len == SocketConnector.CANCEL_BACKUP)
                {
                    returnValue = false;
                    Log("Backup cancelled");
                    
                    return;
                }

                _handler.OnBackupProgress(0, _receiveBuf, 0, 8);
                // Announces the next blob to the handler with no path or title and its size in
                // KiB, so 5,242,880 bytes gives 5120.
                _handler.OnBackupNewFile(null, null, (int)len / 1024);
                ReadBytesFully(len, fileBuf);

                // That blob is the first progress unit, so with totalLen 11 the progress reads
                // 1/11, about 9%.
                bytesRead++;
                _handler.OnBackupProgress((double)bytesRead / (double)totalLen);

                // Asked once, before any song. The answer decides whether audio bodies are read in
                // the song loop.
                bool backupAudioFiles = _handler.OnBackupNeedAudio();
                    
                // then begin reading songs
                while (bytesRead < totalLen)
                {
                    // Each record starts with a long marker. -2 marks a song with nothing to send
                    // and counts one unit with no further reads; otherwise it must equal
                    // BackupDialog.MAGIC_KEY.
                    totalAudioLen = ReadLong();
                    if (totalAudioLen == -2)
                    {
                        // -2 = no files for this song
                        bytesRead++;
                        Log("Song found that does not contain any images for some reason");
                        continue;
                    }

                    _handler.OnBackupProgress(0, _receiveBuf, 0, 8);

                    // A song id of -2 also closes the record at once and counts one unit.
                    songId = ReadLong();
                    if (songId == -2)
                    {
                        // -2 = no files for this song
                        bytesRead++;
                        continue;
                    }

                    if (songId == SocketConnector.CANCEL_BACKUP)
                    {
                        returnValue = false;
                        Log("Backup cancelled");
                        
                        return;
                    }

                    Song song = null;
                    // The id is looked up in the local library mapping. The local song's file
                    // lists then decide how many file lengths follow, so both sides must agree on
                    // each song's files.
                    _handler.Owner.LDM.SongMapping.TryGetValue((int)songId, out song);

                    // A wrong marker or an unknown song makes the rest of the stream unparseable.
                    // Failure is reported unless the user cancelled, buffered bytes are drained,
                    // and the method stops.
                    if (totalAudioLen != BackupDialog.MAGIC_KEY || song == null)
                    {
                        returnValue = false;

                        if (!_backupCancelled)
                        {
                            Log("Backup failed - could not find key indicating start of song or song is null - song id " + songId);
                            _handler.OnBackupFailed();
                        }

                        while (_inStream.DataAvailable && _inStream.ReadByte() >= 0) ;
                        
                        return;
                    }

                    // Forwards the song id's raw bytes; the marker's bytes were forwarded before
                    // the id was read.
                    _handler.OnBackupProgress(0, _receiveBuf, 0, 8);

                    // Initializes the song through the library manager before its file lists drive
                    // the reads below.
                    MobileSheetsCommonApp.Instance.Ldm.InitializeSong(song, false);
                    if (_enableLogging)
                    {
                        Log("Processing song: " + song.Title + " which has " + song.Files.Count + " files and " + song.AudioFiles.Count + " audio tracks");
                    }
                    // read image files
                    for (int i = 0; i < song.Files.Count; i++)
                    {
                        // Blank files have no entry in the stream. Every other file sends a long
                        // length, and its bytes follow only when that length is positive.
                        if (song.Files[i].IsBlank)
                        {
                            continue;
                        }

                        len = ReadLong();
                        if (len == SocketConnector.CANCEL_BACKUP)
                        {
                            returnValue = false;
                            Log("Backup cancelled");
                            return;
                        }
                        if (_enableLogging)
                        {
                            Log("Reading " + len + " bytes for file: " + song.Files[i].AndroidPath);
                        }
                        _handler.OnBackupProgress(0, _receiveBuf, 0, 8);

                        // A zero-length file reaches the handler only as its eight length bytes,
                        // with no OnBackupNewFile call.
                        if (len > 0)
                        {
                            _handler.OnBackupNewFile(song.Files[i].Path, song.Title, (int)len / 1024);
                            ReadBytesFully(len, fileBuf);
                        }
                    }

                    // read audio files
                    if (song.AudioFiles.Count > 0)
                    {
                        // Every audio track sends a long length. When audio is not being backed
                        // up, only that length is read and forwarded, so this code expects no
                        // bytes after it.
                        for (int i = 0; i < song.AudioFiles.Count; i++)
                        {
                            len = ReadLong();
                            if (len == SocketConnector.CANCEL_BACKUP)
                            {
                                returnValue = false;
                                Log("Backup cancelled");
                                return;
                            }
                            if (backupAudioFiles)
                            {
                                if (_enableLogging)
                                {
                                    Log("Reading " + len + " bytes for file: " + song.AudioFiles[i].AndroidPath);
                                }
                                _handler.OnBackupProgress(0, _receiveBuf, 0, 8);

                                if (len > 0)
                                {
                                    _handler.OnBackupNewFile(song.AudioFiles[i].Path, song.Title, (int)len / 1024);
                                    ReadBytesFully(len, fileBuf);
                                }
                            }
                            else
                            {
                                // Forwards the length just as in the audio case, but without
                                // OnBackupNewFile and without reading a body.
                                _handler.OnBackupProgress(0, _receiveBuf, 0, 8);
                            }
                        }
                    }
                    if (_enableLogging)
                    {
                        Log("Successfully read all data for song " + song.Title);
                    }
                    // The song record is done, which adds one progress unit; with 10 songs and
                    // totalLen 11 the last one reaches 11/11.
                    bytesRead++;
                    _handler.OnBackupProgress((double)bytesRead / (double)totalLen);
                }

                // A cancel that came in while this loop was reading turns a stream read to the end
                // into a reported failure.
                if (_backupCancelled)
                {
                    returnValue = false;
                    Log("Backup cancelled");
                    _handler.OnBackupFailed();
                }
            }
            catch (System.Exception exc)
            {
                // Any exception, including EndOfStreamException from a closed connection, ends the
                // backup with failure and drains the buffered bytes.
                returnValue = false;
                if (_enableLogging)
                {
                    Log("Exception encountered during backup: \r\n" + exc.ToString() + "\r\n\r\nStack Trace:\r\n\r\n" + exc.StackTrace);
                }
                
                if (!_backupCancelled)
                {
                    _handler.OnBackupFailed();
                }

                while (_inStream.DataAvailable && _inStream.ReadByte() >= 0) ;
                return;
            }
            finally
            {
                // Only a path that never cleared returnValue reaches the success callback; every
                // early return and failure sets it to false first.
                if (returnValue)
                {
                    _handler.OnBackupTransferred();
                }
            }
        }

        /// <summary>
        /// Sends STAMP_FILE with the file's bare name and its bytes after a 4-byte length. The
        /// locking and failure handling match SendSongUpdate, and the progress display has two
        /// steps: reading and sending.
        /// </summary>
        public void SendStampFile(string filePath)
        {
            int totalSteps = 2;
            TaskProgress taskProgress = new TaskProgress("Sending stamp file", totalSteps, _handler.Owner);

            _sem.WaitOne();
            _isSending = true;

            int progressSteps = 0;
            byte[] buffer = null;

            try
            {
                string filename = System.IO.Path.GetFileName(filePath);

                taskProgress.DisplayedText = "Reading data from file " + filename;
                taskProgress.Progress++;
                taskProgress.UpdateOwner();
                try
                {
                    System.IO.FileStream infile = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    
                    buffer = new byte[infile.Length];
                    infile.Read(buffer, 0, (int)infile.Length);
                    infile.Close();
                    progressSteps++;
                }
                catch (System.Exception)
                {
                    MessageAndLog("Error opening file: " + filePath + ". File will not be sent.", "Error Opening File");
                    SafeSemRelease();
                    taskProgress.IsFinished = true;
                    _isSending = false;
                    return;
                }

                WriteInt(SocketConnector.STAMP_FILE);

                Log("Sent file " + filePath);
                
                taskProgress.DisplayedText = "Sending file " + filePath;
                taskProgress.UpdateOwner();

                // Only the file name goes to the tablet; the directory part of filePath is dropped
                // by Path.GetFileName above.
                WriteString(filename);

                if (buffer != null)
                {
                    WriteBytes(buffer, true);
                }
                else
                {
                    // Shouldn't happen, but just in case
                    WriteInt(0);
                }

                taskProgress.Progress++;
                taskProgress.UpdateOwner();
                Flush();

            }
            catch (System.Exception exc)
            {
                Log(exc.ToString());
                ReportConnectionLost(exc.ToString());
                taskProgress.IsFinished = true;
                _isSending = false;
                return;
            }
            finally
            {
                _bytesToSend = 0;
            }

            SafeSemRelease();
            _isSending = false;
        }

        /// <summary>
        /// Reads exactly len bytes in buffer-sized chunks and passes each piece to OnBackupProgress
        /// together with the KiB still to come; the bytes are kept only until the next chunk. For
        /// len 10240 and a first read of 4096, the first argument is (10240 - 4096) / 1024 = 6. A
        /// read of 0 throws EndOfStreamException.
        /// </summary>
        public void ReadBytesFully(long len, byte[] fileBuf)
        {
            int fileLen = 0;
            int bytesRead = 0;
            int read = 0, count = 0;

            while (fileLen < len)
            {
                read = 0;
                count = 0;
                // The chunk is the smaller of the bytes left and fileBuf's length, so with a 4 MiB
                // buffer a 5 MiB blob is read as 4 MiB, then 1 MiB.
                bytesRead = len - fileLen > fileBuf.Length ? fileBuf.Length : (int)(len - fileLen);
                while (count < bytesRead && (read = _inStream.Read(fileBuf, count, bytesRead - count)) >= 0)
                {
                    if (read > 0)
                    {
                        count += read;
                        int percent = ((int)len - (fileLen + count)) / 1024;
                        _handler.OnBackupProgress(percent, fileBuf, count - read, read);
                    }
                    else
                    {
                        throw new System.IO.EndOfStreamException();
                    }
                }

                if (count > 0)
                {
                    fileLen += count;
                }
            }
        }

        /// <summary>
        /// Decodes the packed version: 30810 gives 30810 / 10000 = 3, then 810 / 100 = 8, then 810
        /// - 800 = 10, logged as 3.8.10. The version is stored, and _versionReceived stops
        /// SendRequests' polling, before the package name is checked against a fixed set of
        /// accepted identifiers.
        /// </summary>
        public void HandleVersionResponse()
        {
            _ver = ReadInt();
            int ver = _ver;
            int major = ver / 10000;
            int num = ver - major * 10000;
            int minor = num / 100;
            int revision = num - minor * 100;
            Log("Received tablet version: " + major + "." + minor + "." + revision);
            _versionReceived = true;

            string packageName = ReadString();

            if (packageName == null || (!packageName.Equals("com.cynonix.mobilesheetspro") && !packageName.Equals("com.cynonix.mobilesheetsfree")
                && !packageName.Equals("com.cynonix.mobilesheetsprobeta") && !packageName.Equals("com.cynonix.mobilesheetspro.gapps")
                && !packageName.Equals("MobileSheetsPro.MobileSheets") && !packageName.Equals("com.cynonix.mobilesheetsios")))
            {
                MessageAndLog("You appear to be connecting to an outdated version of MobileSheets or the original MobileSheets. Either update MS Pro, or if you are using the original MobileSheets, download the old companion app here: http://www.cynonix.com/mobilesheets/MobileSheetsCompanion.msi", "Incompatible Version Detected");
                Disconnect();
            }

            // _isIOS is set by comparing with one of the accepted identifiers. This line runs even
            // after a rejected name has triggered Disconnect.
            _isIOS = packageName.Equals("com.cynonix.mobilesheetsios");
        }

        /// <summary>
        /// Tries the current database path. After each failure it switches
        /// DatabaseManager.DatabaseFileName to a numbered name and tries again: first the original
        /// name, then suffixes 1 to 4. After the fifth failure it returns null, leaving the name
        /// set to suffix 5.
        /// </summary>
        FileStream CreateDatabaseFile()
        {
            int index;
            const int attempts = 5;
            FileStream db;

            for (index = 0; index < attempts; index++)
            {
                try
                {
                    db = new System.IO.FileStream(DatabaseManager.GetDatabasePath(), System.IO.FileMode.Create);
                }
                catch (System.Exception)
                {
                    DatabaseManager.DatabaseFileName = "mobilesheets_" + (index + 1) + ".db";
                    continue;
                }

                return db;
            }

            return null;
        }

        /// <summary>
        /// Writes the packet body (_curPacketLen - 4 bytes) to a new database file in chunks of up
        /// to 65535 bytes through _receiveBuf. It closes the file, copies it beside itself with a
        /// _backup suffix (copy failures are ignored), then calls OnDatabaseCopied. If the file
        /// cannot be created or the transfer fails, the connection is dropped.
        /// </summary>
        public void HandleDatabaseReply()
        {
            Log("Processing database reply");
            FileStream db = CreateDatabaseFile();

            // With no file to write to, the body cannot be consumed, so the connection is dropped
            // instead of misreading it as later packets.
            if (db == null) {
                MessageAndLog("Unable to create database file to transfer from PC. Disconnecting...", "Database Creation Error");
                Disconnect();
                return;
            }

            try
            {
                int fileLen = 0;
                int bytesRead = 0, read= 0, count = 0;
                int tempBufferLen = _curPacketLen - 4;

                while (fileLen < tempBufferLen)
                {
                    read = 0;
                    count = 0;
                    bytesRead = tempBufferLen - fileLen > _receiveBuf.Length ? _receiveBuf.Length : tempBufferLen - fileLen;
                    while (count < bytesRead && (read = _inStream.Read(_receiveBuf, count, bytesRead - count)) >= 0) {
                        count += read;
                    }
                    if (count > 0) {
                        db.Write(_receiveBuf, 0, count);
                        fileLen += count;
                    }
                }

                db.Close();
                Log("Database successfully received, making backup at " + DatabaseManager.GetDatabasePath() + "_backup");
                try
                {
                    // The copy overwrites any earlier _backup file.
                    System.IO.File.Copy(DatabaseManager.GetDatabasePath(), DatabaseManager.GetDatabasePath() + "_backup", true);
                }
                catch (System.Exception)
                {
                }

                _handler.OnDatabaseCopied();
            }
            catch (System.Exception)
            {
                MessageAndLog("Unable to successfully transfer database from tablet. Disconnecting...", "Database transfer failure");
                Disconnect();
            }
        }

        /// <summary>
        /// Reads into _receiveBuf, so a single call can take at most 65535 bytes.
        /// </summary>
        public void ReadBytes(int bytesToRead)
        {
            ReadBytes(_receiveBuf, bytesToRead);
        }

        /// <summary>
        /// Blocks until exactly bytesToRead bytes sit in buffer from index 0. A read of 0 bytes
        /// means the connection closed and becomes EndOfStreamException, which ListenThread treats
        /// as a disconnect.
        /// </summary>
        public void ReadBytes(byte[] buffer, int bytesToRead)
        {
            int bytesRead = 0;
            int read = 0;
            while (bytesRead < bytesToRead)
            {
                read = _inStream.Read(buffer, bytesRead, bytesToRead - bytesRead);
                if (read > 0)
                {
                    bytesRead += read;
                }
                else
                {
                    throw new System.IO.EndOfStreamException();
                }
            }  
        }

        /// <summary>
        /// Cancels the active song request, resets connection and packet state, closes both socket
        /// references, stops the connect and USB request threads, and finally tells the handler.
        /// Each close is wrapped in a try, so a socket that is already closed does not stop the
        /// rest of the teardown.
        /// </summary>
        public void HandleDisconnect()
        {
            Log("SocketConnector::HandleDisconnect called, closing all connections");
            if (_curRequest != null)
            {
                // Cancelling first lets any CANCEL_SONG_TRANSFER message be written while the send
                // socket is still open.
                CancelRequest();
            }
            _synced = false;
            Connecting = false;
            _curPacketLen = 0;
            _curPacketEvent = -1;
            _curRequest = null;
            // _inStream is only dropped here; the socket it wraps is shut down and closed below.
            _inStream = null;
            if (_activeReceiveSocket != null)
            {
                try
                {
                    _activeReceiveSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                    _activeReceiveSocket.Close();
                }
                catch (System.Exception)
                {
                }

                _activeReceiveSocket = null;
            }
            // After ConnectThread this is usually the same object as the receive socket just
            // closed, so the exception from closing it again is ignored.
            if (_sendingSocket != null)
            {
                try
                {
                    _sendingSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                    _sendingSocket.Close();
                }
                catch (System.Exception)
                {
                }
                _sendingSocket = null;
            }

            try
            {
                if (_connectThread != null && _connectThread.IsAlive)
                {
                    _connectThread.Abort();
                }
            }
            catch (System.Exception)
            {
            }

            try
            {
                if (_sendRequestThread != null && _sendRequestThread.IsAlive)
                {
                    // _synced is already false, which ends SendRequests' loop, so it gets up to 1
                    // s to exit before being aborted.
                    _sendRequestThread.Join(1000);
                    if (_sendRequestThread.IsAlive)
                    {
                        _sendRequestThread.Abort();
                    }
                }
            }
            catch (System.Exception)
            {
            }

            _connectThread = null;
            
            // Called on whichever thread started the teardown, for example the listen thread or
            // the heartbeat thread.
            _handler.OnDisconnect();
        }

        /// <summary>
        /// USB-only loop on its own thread. It waits for an adb device, then sends
        /// REQUEST_TABLET_VERSION every 500 ms until the reply sets _versionReceived or the
        /// connection drops. The first failed send asks the user: OK disconnects and calls
        /// OnConnectionLost, Cancel only disconnects. Any exception ends the thread quietly.
        /// </summary>
        private void SendRequests()
        {
            try
            {
                WaitForUsbDevice();
                while (_synced && !_versionReceived)
                {
                    // With reportProblem false, every call sends again even if a request already
                    // went out, and a failure only releases _sem without reporting.
                    if (!SendRequestForVersion(false))
                    {
                        MessageBoxResult result = MessageBoxResult.None;
                        // The dialog runs on the owner's dispatcher, and Invoke blocks this thread
                        // until the user answers.
                        _handler.Owner.Dispatcher.Invoke((Action)(()=>
                        {
                            result = System.Windows.MessageBox.Show("The tablet must first be waiting for a USB connection with USB debugging enabled. Press OK to attempt to connect. For help on connecting with USB, click on Help->How To Connect with USB.", "Initiate Connection", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                        }));
                        if (result == MessageBoxResult.OK)
                        {
                            // In USB mode the handler's OnConnectionLost starts the connection again.
                            _sendRequestThread = null;
                            Disconnect();
                            _handler.OnConnectionLost();   
                        }
                        else
                        {
                            _sendRequestThread = null;
                            Disconnect();
                        }
                        return;
                    }

                    Thread.Sleep(500);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Loop for one UDP listener. Datagrams are parsed only while not connected: bytes 0-3 are
        /// the length, 4-7 the event id and 8-11 a connection id, all big-endian. Bytes from index
        /// 14 up to the length are UTF-8 text passed, with the sender's endpoint, to OnTabletInfo.
        /// Receive errors, including the one caused by CloseBroadcast closing the socket, are
        /// swallowed, and the loop re-checks PortClosing.
        /// </summary>
        public void OnBroadcast(object parameter )
        {
            BroadcastInfo curInfo = parameter as BroadcastInfo;
            UdpClient socket = curInfo.Socket;

            while (!curInfo.PortClosing)
            {
                try
                {
                    // Receive blocks until a datagram arrives and writes the sender into
                    // curInfo.EndPoint, which is then passed to OnTabletInfo.
                    byte[] data = socket.Receive(ref curInfo.EndPoint);

                    if (data.Length != 0 && !_synced)
                    {
                        byte[] buffer = GetBytes(data, 4, 0);
                        _curBroadcastLen = BitConverter.ToInt32(buffer, 0);
                        buffer = GetBytes(data, 4, 4);
                        _curBroadcastEvent = BitConverter.ToInt32(buffer, 0);
                        // Only CONNECTION_REQUEST_EVENT is accepted, and only with a length that
                        // covers the 14 header bytes and fits the datagram. A length of 30 in a
                        // 30-byte datagram gives 16 text bytes starting at index 14.
                        if (_curBroadcastEvent == CONNECTION_REQUEST_EVENT && _curBroadcastLen >= 10 + 4 && _curBroadcastLen <= data.Length)
                        {
                            buffer = GetBytes(data, 4, 8);
                            int connectionId = BitConverter.ToInt32(buffer, 0);
                            byte[] encoded = new byte[_curBroadcastLen - 10 - 4];
                            Array.Copy(data, 10 + 4, encoded, 0, _curBroadcastLen - 10 - 4);
                            
                            _handler.OnTabletInfo(connectionId, Encoding.UTF8.GetString(encoded), curInfo.EndPoint);
                            _curBroadcastLen = 0;
                            _curBroadcastEvent = -1;
                        }
                    }
                }
                catch (System.Exception)
                {
                }
            }

            // Tells CloseBroadcast's wait loop that this thread has finished.
            if (curInfo.PortClosing)
            {
                curInfo.PortClosing = false;
                curInfo.PortClosed = true;
            }
        }

        public bool IsConnected { get { return _synced; } }

        /// <summary>
        /// Copies len bytes starting at offset in reverse order, turning big-endian wire bytes into
        /// BitConverter's order on a little-endian host. {0,0,1,2} with len 4 and offset 0 becomes
        /// {2,1,0,0}, which ToInt32 reads as 258.
        /// </summary>
        public static byte[] GetBytes(byte[] buf, int len, int offset)
        {
            byte[] retVal = new byte[len];

            for (int c = 0; c < len; c++)
            {
                retVal[len - 1 - c] = buf[c + offset];
            }

            return retVal;
        }

        /// <summary>
        /// Reads a string with a 2-byte length, like ReadString(), and stores it in the entry under
        /// the given category. A zero length stores an empty string.
        /// </summary>
        protected void ReadString(MusicLibraryEntry entry, MusicLibraryEntry.EntryCategory category)
        {
            ReadBytes(2);
            int toRead = BitConverter.ToInt16(GetBytes(_receiveBuf, 2, 0), 0);

            if (toRead == 0)
            {
                entry.SetCategory(category, "");
                return;
            }

            byte[] tempBuffer = new byte[toRead];

            ReadBytes(toRead);
            Buffer.BlockCopy(_receiveBuf, 0, tempBuffer, 0, toRead);
            
            entry.SetCategory(category, Encoding.UTF8.GetString(tempBuffer));
        }

        /// <summary>
        /// Abandons the active song request. If no files are being received, CANCEL_SONG_TRANSFER
        /// goes out at once; otherwise _sendCancelTransfer hands the sending to HandleSongTransfer.
        /// _cancelTransfer stays true until CANCEL_ACKNOWLEDGED arrives. With no active request,
        /// only _cancelAcked is reset.
        /// </summary>
        public void CancelRequest()
        {
            Log("Cancelling request");
            _cancelAcked = false;
            if (_curRequest != null)
            {
                _cancelTransfer = true;
                _curRequest = null;

                if (!_receivingFiles)
                {
                    SendCancelSongTransfer();
                }
                else
                {
                    _sendCancelTransfer = true;
                }
            }
        }

        /// <summary>
        /// Clears the pending flag first, then writes the bare 4-byte id straight to the socket
        /// while holding _sem. On failure, ReportConnectionLost releases the semaphore.
        /// </summary>
        private void SendCancelSongTransfer()
        {
            _sendCancelTransfer = false;

            _sem.WaitOne();
            try
            {
                SendInt(SocketConnector.CANCEL_SONG_TRANSFER);
                SafeSemRelease();
            }
            catch (System.Exception exc)
            {
                ReportConnectionLost(exc.ToString());
            }
        }

        /// <summary>
        /// Removes every request for a song. If it is the active one, the request is cancelled and
        /// the method waits in 100 ms steps for the acknowledgment to clear _cancelTransfer. It
        /// then rebuilds _requests without that song's entries, keeping the others in order. A lost
        /// connection ends the wait early.
        /// </summary>
        public void FreeRequest(Song song)
        {
            if (_curRequest != null && _curRequest.song == song)
            {
                CancelRequest();
                if (!_synced)
                {
                    return;
                }

                int counter = 0;
                // After more than 100 polls, about 10 s, with no files being received, the wait
                // gives up and disconnects.
                while (_cancelTransfer)
                {
                    System.Threading.Thread.Sleep(100);
                    if (!_synced)
                    {
                        return;
                    }
                    
                    ++counter;
                    // Something might be majorly wrong, in which case we'll never see the cancel acknowledged packet.
                    // Lock the user up for a few seconds, and then attempt to reset the app
                    if (counter > 100 && !_receivingFiles)
                    {
                        MessageAndLog("Unusual connection problems encountered. Disconnecting...", "Connection Problems");
                        Disconnect();
                        return;
                    }
                }
                _curRequest = null;
            }
            
            _sem.WaitOne();
            List<ConnectionRequest> newRequests = new List<ConnectionRequest>();
            while (_requests.Count > 0) {
                newRequests.Add(_requests.Dequeue());
            }
            // The index steps back after RemoveAt, so the element that shifted into slot c is
            // checked as well.
            for (int c = 0; c < newRequests.Count; c++) {
                if (newRequests[c].song == song) {
                    newRequests.RemoveAt(c);
                    c--;
                }
            }
            foreach (ConnectionRequest req in newRequests) {
                _requests.Enqueue(req);
            }

            SafeSemRelease();
        }

        /// <summary>
        /// Sends REQUEST_TABLET_VERSION as a bare 4-byte id. With reportProblem true (the default),
        /// a call after one successful send returns true without sending, and a failure is reported
        /// as a lost connection. With reportProblem false, every call sends.
        /// </summary>
        public bool SendRequestForVersion(bool reportProblem=true)
        {
            if (reportProblem && _sentRequestForVersion)
            {
                return true;
            }

            Log("Sending request for version");

            _sem.WaitOne();
            try
            {
                SendInt(SocketConnector.REQUEST_TABLET_VERSION);
                _sentRequestForVersion = true;
                SafeSemRelease();

                Log("Request for version sent");
                return true;
            }
            catch (System.Exception exc)
            {
                if (reportProblem)
                {
                    ReportConnectionLost(exc.ToString());
                }
                else
                {
                    SafeSemRelease();
                }

                return false;
            }
        }

        /// <summary>
        /// Sends a bare REQUEST_MUSIC_LIBRARY id; HandleMusicLibraryResponse parses the reply.
        /// </summary>
        public void RequestMusicLibrary()
        {
            Log("Requesting music library");

            _sem.WaitOne();
            try
            {
                SendInt(SocketConnector.REQUEST_MUSIC_LIBRARY);
                SafeSemRelease();

                Log("Request for music library sent");
            }
            catch (System.Exception exc)
            {
                ReportConnectionLost(exc.ToString());
                return;
            }
        }

        /// <summary>
        /// Sends START_BACKUP followed by two 0/1 flags. HandleBackupTransfer parses the stream
        /// that comes back.
        /// </summary>
        public void RequestBackup(bool backupAudio, bool backupSettings)
        {
            Log("Requesting backup");

            _sem.WaitOne();
            try
            {
                WriteInt(SocketConnector.START_BACKUP);
                WriteInt(backupAudio ? 1 : 0);
                WriteInt(backupSettings ? 1 : 0);
                Flush();
                
                SafeSemRelease();

                Log("Request for backup sent");
            }
            catch (System.Exception exc)
            {
                ReportConnectionLost(exc.ToString());
                return;
            }
            finally
            {
                _bytesToSend = 0;
            }
        }

        /// <summary>
        /// The request is queued before REQUEST_SONG_EVENT and the song id are written, so
        /// HandleSongTransfer can pair the reply with it in order. If the write fails, the entry
        /// stays in the queue.
        /// </summary>
        public void RequestSong(ConnectionRequest req)
        {
            Log("Requesting song: " + req.song.Title);

            _sem.WaitOne();
            try
            {
                _requests.Enqueue(req);
                WriteInt(SocketConnector.REQUEST_SONG_EVENT);
                WriteInt(req.song.Id);
                Flush();

                SafeSemRelease();

                Log("Request for song sent");
            }
            catch (System.Exception exc)
            {
                ReportConnectionLost(exc.ToString());
                return;
            }
            finally
            {
                _bytesToSend = 0;
            }
        }

        /// <summary>
        /// Runs MySendSong on a new thread, with the three arguments packed in an object array in
        /// the order MySendSong unpacks them.
        /// </summary>
        public void SendSong(Song song, bool sendDatabase, List<string> filesToDelete)
        {
            object[] args = new object[] { song, sendDatabase, filesToDelete };
            Thread thr = new Thread(this.MySendSong);
            thr.Start(args);
        }

        /// <summary>
        /// Lets callers hold the send gate around a sequence of their own. Unlock goes through
        /// SafeSemRelease, so an extra Unlock is ignored.
        /// </summary>
        public void Lock()
        {
            try
            {
                _sem.WaitOne();
            }
            catch (System.Exception)
            {
            }
        }

        public void Unlock()
        {
            try
            {
                SafeSemRelease();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// If asked, first sends the cached SQL changes; that step takes and releases _sem on its
        /// own. It then takes _sem, reads every local (non-tablet) file of the song into memory,
        /// and only after all reads succeed writes TRANSFER_SONG_FILES: the number of loaded files,
        /// then each file's tablet path and bytes. Afterwards every file is marked as coming from
        /// the tablet and complete.
        /// </summary>
        public void MySendSong(object args) 
        {
            object[] myParams = (object[])args;

            Song song = (Song)myParams[0];
            
            List<SongFile> nonTabletFiles = new List<SongFile>();
            foreach (SongFile file in song.Files)
            {
                if (!file.IsFromTablet)
                {
                    nonTabletFiles.Add(file);
                }
            }

            bool sendDatabase = (bool)myParams[1];
            // Two progress steps per local file plus one for the database, so 3 local files with
            // sendDatabase give 7.
            int totalSongProgressSteps = nonTabletFiles.Count * 2 + (sendDatabase ? 1 : 0);
            TaskProgress taskProgress = new TaskProgress("Sending database changes", totalSongProgressSteps, _handler.Owner);

            if (sendDatabase)
            {
                // This runs on a worker thread, so SendCachedCommands sends the commands inline
                // and finishes before _sem is taken below.
                SendCachedCommands(taskProgress, false);
            }

            _sem.WaitOne();

            List<string> filesToDelete = (List<string>)myParams[2];

            Log("Sending song: " + song.Title);
            _isSending = true;
            int totalSongsLoaded = 0;
            try
            {
                List<byte[]> fileBuffers = new List<byte[]>();

                for (int c = 0; c < song.Files.Count; c++)
                {
                    SongFile file = song.Files[c];

                    taskProgress.DisplayedText = "Reading data from file " + (c + 1);
                    taskProgress.Progress++;
                    taskProgress.UpdateOwner();

                    if (!file.IsFromTablet)
                    {
                        try
                        {
                            System.IO.FileStream infile = new System.IO.FileStream(file.LocalPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                            
                            byte[] _infileBuffer = new byte[infile.Length];
                            infile.Read(_infileBuffer, 0, (int)infile.Length);
                            infile.Close();
                            fileBuffers.Add(_infileBuffer);
                            totalSongsLoaded++;
                        }
                        catch (System.Exception)
                        {
                            MessageAndLog("Error opening file: " + file.LocalPath + ". Changes will not be sent.", "Error Opening File");
                            SafeSemRelease();
                            taskProgress.IsFinished = true;
                            _isSending = false;
                            return;
                        }
                    }
                    else
                    {
                        // A null placeholder keeps fileBuffers indexed like song.Files, so the
                        // send loop can skip tablet files by index.
                        fileBuffers.Add(null);
                    }
                }

                // The count is totalSongsLoaded, the number of local files read, which is exactly
                // how many path-and-bytes pairs follow.
                WriteInt(SocketConnector.TRANSFER_SONG_FILES);
                WriteInt(totalSongsLoaded);

                if (_enableLogging)
                {
                    Log("Sent file (1 of " + song.Files.Count + ") for " + song.Title);
                }
                taskProgress.DisplayedText = "Sending file (1 of " + song.Files.Count + ") for " + song.Title;
                taskProgress.UpdateOwner();

                for (int c = 0; c < song.Files.Count; c++)
                {
                    byte[] toSend = fileBuffers[c];
                    if (toSend == null)
                    {
                        taskProgress.Progress++;
                        taskProgress.DisplayedText = "Sending file (" + (c + 1) + " of " + song.Files.Count + ") for " + song.Title;
                        taskProgress.UpdateOwner();
                        continue;
                    }
                    WriteString(song.Files[c].AndroidPath);
                    WriteBytes(toSend, true);

                    taskProgress.Progress++;
                    taskProgress.DisplayedText = "Sending file (" + (c + 1) + " of " + song.Files.Count + ") for " + song.Title;
                    taskProgress.UpdateOwner();

                    if (_enableLogging)
                    {
                        Log("Sent file (" + (c + 1) + " of " + song.Files.Count + ") for " + song.Title);
                    }
                }

                Flush();

                // Reached only after a successful flush; a failed send returns before these flags
                // change.
                foreach (SongFile file in song.Files) {
                    file.IsFromTablet = true;
                    file.TransferComplete = true;
                }
            }
            catch (System.Exception exc)
            {
                Log(exc.ToString());
                ReportConnectionLost(exc.ToString());
                taskProgress.IsFinished = true;
                _isSending = false;
                return;
            }
            finally
            {
                _bytesToSend = 0;
                // The files in filesToDelete are removed even when sending failed; errors on
                // individual deletes are ignored.
                if (filesToDelete != null && filesToDelete.Count > 0)
                {
                    foreach (string path in filesToDelete)
                    {
                        try
                        {
                            System.IO.File.Delete(path);
                        }
                        catch (System.Exception) { }
                    }
                }
            }

            SafeSemRelease();
            _isSending = false;
        }

        /// <summary>
        /// Sends SEND_TRACKS_EVENT, tempId, the number of local tracks and type, then each local
        /// track's name and bytes. Each track is read through a temporary copy, which is deleted
        /// afterwards. Returns false if a track file is missing or a write fails, true otherwise.
        /// </summary>
        public bool SendTracks(Song song, int tempId, int type, string directory)
        {
            _sem.WaitOne();
            Log("Sending tracks");
            _isSending = true;

            TaskProgress taskProgress = null;
            try
            {
                WriteInt(SocketConnector.SEND_TRACKS_EVENT);

                int numFiles = 0;
                foreach (AudioFile track in song.AudioFiles)
                {
                    // Only tracks not already on the tablet are counted, and the loop below sends
                    // the same set, so the count matches the entries sent.
                    if (!track.IsFromTablet)
                        ++numFiles;
                }

                WriteInt(tempId);
                WriteInt(numFiles);
                WriteInt(type);

                foreach (AudioFile track in song.AudioFiles)
                {
                    if (!track.IsFromTablet)
                    {
                        string filePath = track.LocalPath;
                        if (taskProgress == null)
                        {
                            taskProgress = new TaskProgress("Sending track " + filePath, numFiles, _handler.Owner);
                        }
                        else
                        {
                            taskProgress.DisplayedText = "Sending track " + filePath;
                            taskProgress.UpdateOwner();
                        }

                        // Read from a copy in the user's temp directory
                        string tempPath = Path.GetTempPath() + Path.GetRandomFileName();
                        // If the source is missing, File.Copy throws FileNotFoundException, which
                        // the first catch below turns into its own message.
                        System.IO.File.Copy(filePath, tempPath);
                        System.IO.FileStream infile = new System.IO.FileStream(tempPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                        byte[] buffer = new byte[infile.Length];
                        infile.Read(buffer, 0, (int)infile.Length);
                        infile.Close();
                        try
                        {
                            System.IO.File.Delete(tempPath);
                        }
                        catch (Exception) { }
                        string sendFileName = CommonUtils.GetFileName(filePath);
                        // A folder is added only when subdirectories are enabled, type is non-zero
                        // and a directory is given. Directory "Live", file "a.mp3" and delimiter
                        // "/" send "Live/a.mp3".
                        if (StorageConfig.CreateSubdirectories && type != 0 && directory.Length > 0)
                        {
                            sendFileName = directory + TabletConfig.PathDelimiter + sendFileName;
                        }
                        WriteString(sendFileName);
                        WriteBytes(buffer, true);
                    }
                }
                Flush();
                if (taskProgress != null)
                    ++taskProgress.Progress;
            }
            catch (System.IO.FileNotFoundException)
            {
                SafeSemRelease();
                // The message box is shown on whichever thread called SendTracks.
                MessageBox.Show("Unable to open audio track to send to tablet", "Unable to Open Audio Track", MessageBoxButton.OK, MessageBoxImage.Warning);
                _isSending = false;
                return false;
            }
            catch (System.Exception exc)
            {
                ReportConnectionLost(exc.ToString());
                if (taskProgress != null)
                    taskProgress.IsFinished = true;
                _isSending = false;
                return false;
            }
            finally
            {
                _bytesToSend = 0;
            }

            if (taskProgress != null)
            {
                taskProgress.DisplayedText = "Audio Track Sent";
                ++taskProgress.Progress;
                taskProgress.IsFinished = true;
                taskProgress.UpdateOwner();
            }
            SafeSemRelease();
            _isSending = false;
            return true;
        }

        /// <summary>
        /// Called off the UI thread, it sends the commands synchronously. Called on the UI thread,
        /// it moves the work to a new thread and returns before sending has finished.
        /// </summary>
        public void SendCachedCommands(TaskProgress progress, bool lastAction)
        {
            if (WindowManager.ApplicationWindow.Dispatcher.Thread != Thread.CurrentThread)
            {
                InternalSendCommands(progress, lastAction);
                return;
            }
            Thread thr = new Thread(() =>  InternalSendCommands(progress, lastAction));
            thr.Start();
        }

        /// <summary>
        /// Writes the number of values, then for each key its name, a type tag and the value in
        /// that tag's encoding. A null value is sent as an empty string under the string tag.
        /// </summary>
        protected void WriteCachedCommandValues(CachedSqlCommand cmd)
        {
            WriteInt(cmd.Keys.Count);
            for (int i = 0; i < cmd.Keys.Count; i++) 
            {
                WriteString(cmd.Keys[i]);

                object val = cmd.Values[i];
                if (val is int)
                {
                    WriteInt(SocketConnector.SQL_TYPE_INT);
                    WriteInt((int)val);
                }
                else if (val is long)
                {
                    WriteInt(SocketConnector.SQL_TYPE_LONG);
                    WriteLong((long)val);
                }
                else if (val is double)
                {
                    WriteInt(SocketConnector.SQL_TYPE_DOUBLE);
                    WriteDouble((double)val);
                }
                else if (val is bool)
                {
                    WriteInt(SocketConnector.SQL_TYPE_BOOL);
                    WriteInt((bool)val ? 1 : 0);
                }
                else if (val is string)
                {
                    WriteInt(SocketConnector.SQL_TYPE_STRING);
                    WriteString((string)val);
                }
                else if (val is byte)
                {
                    WriteInt(SocketConnector.SQL_TYPE_BYTE);
                    WriteInt((byte)val);
                }
                else if (val is byte[])
                {
                    WriteInt(SocketConnector.SQL_TYPE_BYTES);
                    // The bytes go after a 4-byte length, and a large array may bypass _sendBuf as
                    // WriteBytes describes.
                    WriteBytes((byte[])val, true);
                }
                else if (val is float)
                {
                    WriteInt(SocketConnector.SQL_TYPE_FLOAT);
                    WriteFloat((float)val);
                }
                else if (val is short)
                {
                    WriteInt(SocketConnector.SQL_TYPE_SHORT);
                    WriteInt((short)val);
                }
                else if (val == null)
                {
                    // We shouldn't really have any null values in a single cmd, but if we do, just write an empty string & not worry about it
                    WriteInt(SocketConnector.SQL_TYPE_STRING);
                    WriteString("");
                }
            }
        }

        /// <summary>
        /// Sends all cached SQL commands in one SQL_COMMANDS message and clears the cache only
        /// after the flush succeeds. Each command carries its type and table. INSERT adds its
        /// values and inserted id; UPDATE adds its values. Every non-insert adds a where flag,
        /// followed when it is 1 by the clause and its arguments. If nothing is cached, only the
        /// progress display advances.
        /// </summary>
        protected void InternalSendCommands(TaskProgress progress, bool lastAction)
        {
            if (!MobileSheetsCommonApp.Instance.Ldm.HasCachedCommands)
            {
                if (progress != null)
                {
                    progress.DisplayedText = "";
                    progress.Progress++;
                    if (lastAction)
                    {
                        progress.IsFinished = lastAction;
                        progress.UpdateOwner();
                    }
                }
                return;
            }
            _sem.WaitOne();
            Log("Sending database changes");
            _isSending = true;
            List<CachedSqlCommand> cmds = MobileSheetsCommonApp.Instance.Ldm.GetDatabase().CachedCommands;

            // Holding the list's lock for the whole write stops code that also locks cmds from
            // changing it between sending and Clear.
            lock (cmds)
            {
                try
                {
                    if (progress != null)
                    {
                        progress.DisplayedText = "Sending database changes";
                        progress.UpdateOwner();
                    }

                    WriteInt(SocketConnector.SQL_COMMANDS);
                    WriteInt(cmds.Count);
                    foreach (CachedSqlCommand cmd in cmds)
                    {
                        WriteInt((int)cmd.CommandType);
                        WriteString(cmd.Table);
                        if (cmd.CommandType == CachedSqlCommand.SqlType.INSERT)
                        {
                            WriteCachedCommandValues(cmd);
                            WriteLong(cmd.InsertedId);
                        }
                        else
                        {
                            if (cmd.CommandType == CachedSqlCommand.SqlType.UPDATE)
                            {
                                WriteCachedCommandValues(cmd);
                            }
                            if (string.IsNullOrEmpty(cmd.Where))
                            {
                                WriteInt(0);
                            }
                            else
                            {
                                WriteInt(1);
                                WriteString(cmd.Where);
                                WriteInt(cmd.WhereArgs.Count);
                                foreach (string whereArg in cmd.WhereArgs)
                                {
                                    WriteString(whereArg);
                                }
                            }
                        }
                    }
                    Flush();
                    // Cleared only after Flush returns, so a failed send keeps the commands for a
                    // later attempt.
                    cmds.Clear();
                    Log("Successfully sent database changes to tablet");
                }
                catch (System.Exception exc)
                {
                    ReportConnectionLost(exc.ToString());
                    if (progress != null & lastAction)
                    {
                        progress.IsFinished = true;
                    }
                    _isSending = false;
                    return;
                }
                finally
                {
                    _bytesToSend = 0;
                }
            }

            if (progress != null)
            {
                progress.DisplayedText = "Database Changes Sent";
                progress.Progress++;
                if (lastAction)
                {
                    progress.IsFinished = lastAction;
                    progress.UpdateOwner();
                }
            }

            SafeSemRelease();
            _isSending = false;
        }

        /// <summary>
        /// Sends DELETE_ALL_SONG_FILES with the song id. Failures are shown and logged but not
        /// treated as a lost connection.
        /// </summary>
        public void SendDeleteSongFiles(int songId)
        {
            _sem.WaitOne();
            Log("Sending delete song files for song id: " + songId);
            try
            {
                WriteInt(SocketConnector.DELETE_ALL_SONG_FILES);
                WriteInt(songId);
                Flush();
            }
            catch (System.Exception exc)
            {
                MessageAndLog("Unable to send delete song files command to tablet", "Unable to Open Database");
                Log(exc.ToString());
            }
            finally
            {
                _bytesToSend = 0;
            }
            SafeSemRelease();
        }

        /// <summary>
        /// Does nothing for a null or empty list. It sends DELETE_SONG_FILES with the count and
        /// paths. An ObjectDisposedException, from a closed socket, is handled as a lost
        /// connection; other errors only show a message.
        /// </summary>
        public void SendDeleteSongFiles(List<string> paths)
        {
            if (paths == null || paths.Count == 0)
            {
                return;
            }

            _sem.WaitOne();
            Log("Sending delete songs message");

            try
            {
                WriteInt(SocketConnector.DELETE_SONG_FILES);
                WriteInt(paths.Count);
                foreach (string path in paths)
                {
                    WriteString(path);
                }
                Flush();
            }
            catch (System.IO.FileNotFoundException exc)
            {
                MessageAndLog("Unable to open file to send to tablet", "Unable to Open Database");
                Log(exc.ToString());
            }
            catch (System.ObjectDisposedException exc)
            {
                ReportConnectionLost(exc.ToString());
                _isSending = false;
                return;
            }
            catch (System.Exception exc)
            {
                MessageAndLog("Unable to send delete song files command to tablet", "Unable to Open Database");
                Log(exc.ToString());
            }
            finally
            {
                _bytesToSend = 0;
            }
            SafeSemRelease();
        }

        /// <summary>
        /// Sends a bare REQUEST_ADDITIONAL_INFO id; HandleAdditionalInfo parses the reply.
        /// </summary>
        protected void RequestAdditionalInfo()
        {
            _sem.WaitOne();
            Log("Sending request for additional information");
            try
            {
                SendInt(SocketConnector.REQUEST_ADDITIONAL_INFO);
                SafeSemRelease();
            }
            catch (System.Exception exc)
            {
                ReportConnectionLost(exc.ToString());
            }
            finally
            {
                _bytesToSend = 0;
            }
        }

        /// <summary>
        /// Reads whether a backup exists (1 means yes) and a product string. A product ending in
        /// "(Windows)" marks a non-Android tablet and switches TabletConfig.PathDelimiter to a
        /// backslash, which the trailing-delimiter stripping and SendTracks' folder prefix rely on.
        /// </summary>
        protected void HandleAdditionalInfo()
        {
            int backupExists = ReadInt();
            string product = ReadString();

            TabletConfig.IsAndroidTablet = !product.EndsWith("(Windows)");
            TabletConfig.PathDelimiter = TabletConfig.IsAndroidTablet ? "/" : "\\";

            _handler.OnSettingsReported(backupExists == 1, product);
        }

        /// <summary>
        /// Answers REQUEST_PC_VERSION with this side's packed version 30200, which is 3.2.0 under
        /// the major*10000 + minor*100 + revision rule.
        /// </summary>
        public void SendMyVersion()
        {
            _sem.WaitOne();
            Log("Sending my version which is: " + 30200);

            try
            {
                if (_enableLogging)
                {
                    _logger.Log("SocketConnector::Sending my version, which is " + 30200);
                }
                WriteInt(SocketConnector.REQUEST_PC_VERSION);
                WriteInt(30200);
                Flush();
                
                SafeSemRelease();
            }
            catch (System.Exception exc)
            {
                ReportConnectionLost(exc.ToString());
                return;
            }
            finally
            {
                _bytesToSend = 0;
            }
        }

        /// <summary>
        /// Releasing a semaphore already at its maximum of 1 throws SemaphoreFullException, which
        /// is swallowed, so paths that might release twice do not throw.
        /// </summary>
        protected void SafeSemRelease() 
        {
            try
            {
                _sem.Release();
            }
            catch (System.Threading.SemaphoreFullException)
            {
            }
        }

        /// <summary>
        /// Always releases _sem first, so callers in a catch block must not release it themselves.
        /// Only while connected does it show the error, disconnect and notify the handler; failures
        /// after the connection has dropped stay silent.
        /// </summary>
        protected void ReportConnectionLost(string exception)
        {
            SafeSemRelease();
            if (_synced)
            {
                MessageAndLog("Error encountered while sending data to tablet:\r\n\r\n" + exception + ".\r\n\r\nReconnect the tablet and try again.", "Error While Sending");
                Disconnect();
                _handler.OnConnectionLost();
            }
        }

        /// <summary>
        /// Creates a TCP socket with Nagle's algorithm off and connects to ep's address on the
        /// given port, retrying 500 ms apart and updating the owner's progress text after each
        /// failure. On success, the same socket becomes the receive socket and ListenThread starts.
        /// The connection is then marked synced and the version is requested, directly in Wi-Fi
        /// mode or through SendRequests in USB mode.
        /// </summary>
        public void ConnectThread(object arg)
        {
            _sentRequestForVersion = false;
            _versionReceived = false;
            object[] args = (object[])arg;
            System.Net.IPEndPoint ep = (System.Net.IPEndPoint)args[0];
            int port = (int)args[1];

            try
            {
                _sendingSocket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, ProtocolType.Tcp);
                _sendingSocket.ExclusiveAddressUse = false;
                _sendingSocket.NoDelay = true; // disable Nagle's algorithm
                _sendingSocket.Ttl = 32;
            }
            catch (System.Exception)
            {
                MessageAndLog("Failed to create socket for connection","Failed to create socket");
                return;
            }

            const int MOBILESHEETS_CONNECT_RETRIES = 6;
            // The constant is 6, but the c > 3 check returns after the failure with c == 4, so at
            // most five connects are attempted (c = 0 to 4).
            for (int c = 0; c < MOBILESHEETS_CONNECT_RETRIES; c++)
            {
                try
                {
                    _sendingSocket.Connect(ep.Address, port);
                    // From here on _activeReceiveSocket and _sendingSocket are the same object:
                    // ListenThread reads from it while the senders write to it.
                    _activeReceiveSocket = _sendingSocket;
                    
                    _recvThread = new Thread(this.ListenThread);
                    _recvThread.Start();
                    break;
                }
                catch (System.Exception)
                {
                }

                if (c > 3 && Connecting)
                {
                    if (Settings._syncMode == Settings.ConnectionType.Wifi)
                    {
                        MessageAndLog("Unable to connect to tablet. Please try again." + 
                        " If you cannot connect, you may have a firewall issue." +
                            " First, ensure that MobileSheetsCompanion is not blocked by Windows Firewall." +
                            " If you have an anti-virus program running, either disable the firewall or make sure ports 8888, 16568 and 16569 are not blocked." +
                            " Also try rebooting your router. You can also manually connect under the file menu." +
                            (!TabletConfig.IsAndroidTablet ? " Also note that the companion app cannot connect to MobileSheets if it is running on the same machine due to networking restrictions put in place by Microsoft." : ""), "Connection to Tablet Failed");
                    }
                    else
                    {
                        MessageAndLog("Unable to connect to tablet. Please try again. You need to enable USB debugging on your tablet, and download a driver on your PC to connect over USB. For help on connecting with USB, click on Help->How to Connect with USB.", "USB Connection to Tablet Failed");
                    }
                    Disconnect();
                    return;
                }
                else if (!Connecting)
                {
                    return;
                }

                _handler.Owner.SetProgressText("Error Connecting, Retry #" + (c + 1) + "...");
                System.Threading.Thread.Sleep(500);
            }
            
            // Reached only after a successful connect, because every failing path above returns.
            _synced = true;
            if (Settings._syncMode == Settings.ConnectionType.USB)
            {
                _sendRequestThread = new Thread(this.SendRequests);
                _sendRequestThread.Start();
            }
            else
            {
                SendRequestForVersion();
            }
        }

        /// <summary>
        /// Automatic, non-manual connect on the configured send port.
        /// </summary>
        public void ConnectTo(System.Net.IPEndPoint endPoint)
        {
            _manualConnection = false;
            ConnectTo(endPoint, _sendPort);
        }

        /// <summary>
        /// Ignored while a connect is already in progress. Otherwise it starts ConnectThread with
        /// the endpoint and port packed as object[], in the order ConnectThread casts them.
        /// </summary>
        public void ConnectTo(System.Net.IPEndPoint endPoint, int port)
        {
            if (Connecting)
            {
                return;
            }

            Connecting = true;
            _connectThread = new Thread(this.ConnectThread);
            object[] args = new object[2];
            args[0] = endPoint;
            args[1] = port;
            _connectThread.Start(args);
            
        }

        protected string GetMyIP()
        {
            IPAddress[] ips = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress ip in ips)
            {
                if (IPAddress.IsLoopback(ip))
                    continue;
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    string broadcast = ip.ToString();
                    broadcast = broadcast.Substring(0, broadcast.LastIndexOf('.') + 1) + "255";
                    return broadcast;
                }
            }
            return "127.0.0.1";
        }

        /// <summary>
        /// Sets _backupCancelled so that HandleBackupTransfer's error paths skip OnBackupFailed,
        /// sends CANCEL_BACKUP straight to the socket while holding _sem, and resets the packet
        /// header state.
        /// </summary>
        public void CancelBackup()
        {
            _backupCancelled = true;
            _sem.WaitOne();
            try
            {
                SendInt(SocketConnector.CANCEL_BACKUP);
                SafeSemRelease();
            }
            catch (System.Exception exc)
            {
                ReportConnectionLost(exc.ToString());
            }
            _curPacketEvent = -1;
            _curPacketLen = 0;
        }

        /// <summary>
        /// Orderly disconnect. While synced, it cancels the active request and sends
        /// DISCONNECT_EVENT after waiting at most 2 s for _sem; the send happens even if that wait
        /// timed out. It then stops the connect thread and runs HandleDisconnect.
        /// </summary>
        public void Disconnect()
        {
            if (_synced)
            {
                if (_curRequest != null)
                {
                    CancelRequest();
                }

                try
                {
                    _sem.WaitOne(2000);
                }
                catch (System.Exception) { }

                try
                {
                    SendInt(SocketConnector.DISCONNECT_EVENT);
                }
                catch (System.Exception)
                {
                }
                
                try
                {
                    SafeSemRelease();
                }
                catch (System.Threading.SemaphoreFullException)
                {
                }
            }

            try
            {
                if (_connectThread != null && _connectThread.IsAlive)
                {
                    _connectThread.Abort();
                }
            }
            catch
            {
            }
            
            HandleDisconnect();
        }

        /// <summary>
        /// Reads one byte; any value above zero is true. ReadByte returns -1 at the end of the
        /// stream, which reads as false instead of throwing.
        /// </summary>
        protected bool ReadBool()
        {
            return _inStream.ReadByte() > 0 ? true : false;
        }

        /// <summary>
        /// Reads four wire bytes reversed by GetBytes, so 00 00 01 00 reads as 256.
        /// </summary>
        protected int ReadInt()
        {
            ReadBytes(4);

            return BitConverter.ToInt32(GetBytes(_receiveBuf, 4, 0), 0);
        }

        /// <summary>
        /// Reads an 8-byte big-endian long, reversed the same way as ReadInt.
        /// </summary>
        protected long ReadLong()
        {
            ReadBytes(8);
            return BitConverter.ToInt64(GetBytes(_receiveBuf, 8, 0), 0);
        }

        /// <summary>
        /// Reads an IEEE 754 double sent as 8 big-endian bytes.
        /// </summary>
        protected double ReadDouble()
        {
            ReadBytes(8);

            return BitConverter.ToDouble(GetBytes(_receiveBuf, 8, 0), 0);
        }

        /// <summary>
        /// Reads a 2-byte big-endian signed length, then that many UTF-8 bytes through _receiveBuf.
        /// A length of zero or below gives an empty string and reads nothing more. Incoming strings
        /// use this 2-byte length, while WriteString sends a 4-byte one.
        /// </summary>
        protected string ReadString()
        {
            ReadBytes(2);
            int toRead = BitConverter.ToInt16(GetBytes(_receiveBuf,2,0),0);
            string str = "";

            if (toRead > 0)
            {
                byte[] tempBuffer = new byte[toRead];
                ReadBytes(toRead);
                Buffer.BlockCopy(_receiveBuf, 0, tempBuffer, 0, toRead);

                str = Encoding.UTF8.GetString(tempBuffer);
            }
            return str;
        }

        /// <summary>
        /// Appends 4 big-endian bytes to _sendBuf. Nothing reaches the socket until Flush, so each
        /// message must end with a Flush call.
        /// </summary>
        protected void WriteInt(int value)
        {
            // The check flushes whenever the new bytes would reach the end: with 10,485,756 bytes
            // buffered, 4 more reach 10,485,760, so the buffer is sent first.
            if (4 + _bytesToSend >= _sendBuf.Length)
                Flush();
            byte[] buffer = BitConverter.GetBytes(value);
            Array.Reverse(buffer);

            Array.Copy(buffer, 0, _sendBuf, _bytesToSend, buffer.Length);
            _bytesToSend += buffer.Length;
        }

        /// <summary>
        /// Same layout as WriteInt for a 4-byte IEEE 754 float.
        /// </summary>
        protected void WriteFloat(float value)
        {
            if (4 + _bytesToSend >= _sendBuf.Length)
                Flush();
            byte[] buffer = BitConverter.GetBytes(value);
            Array.Reverse(buffer);

            Array.Copy(buffer, 0, _sendBuf, _bytesToSend, buffer.Length);
            _bytesToSend += buffer.Length;
        }

        /// <summary>
        /// Appends 8 big-endian bytes, flushing first if they would reach the end of the buffer.
        /// </summary>
        protected void WriteLong(long value)
        {
            if (8 + _bytesToSend >= _sendBuf.Length)
                Flush();
            byte[] buffer = BitConverter.GetBytes(value);
            Array.Reverse(buffer);

            Array.Copy(buffer, 0, _sendBuf, _bytesToSend, buffer.Length);
            _bytesToSend += buffer.Length;
        }

        /// <summary>
        /// Same as WriteLong, for an 8-byte IEEE 754 double.
        /// </summary>
        protected void WriteDouble(double value)
        {
            if (8 + _bytesToSend >= _sendBuf.Length)
                Flush();
            byte[] buffer = BitConverter.GetBytes(value);
            Array.Reverse(buffer);

            Array.Copy(buffer, 0, _sendBuf, _bytesToSend, buffer.Length);
            _bytesToSend += buffer.Length;
        }

        /// <summary>
        /// Writes 4 bytes straight to the socket, bypassing _sendBuf. Anything still buffered would
        /// reach the tablet after these bytes, so WriteBytes flushes right before calling it.
        /// </summary>
        protected void SendInt(int value)
        {
            byte[] buffer = BitConverter.GetBytes(value);
            Array.Reverse(buffer);
            _sendingSocket.Send(buffer, buffer.Length, SocketFlags.None);
        }

        /// <summary>
        /// Sends a 4-byte big-endian byte count, then the UTF-8 bytes. If both do not fit after
        /// what is already buffered, the buffer is flushed first. A string at least as long as
        /// _sendBuf (10 MiB) goes straight to the socket after its length.
        /// </summary>
        protected void WriteString(string value)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(value);
            byte[] lenData = BitConverter.GetBytes(buffer.Length);
            
            if (lenData.Length + buffer.Length + _bytesToSend >= _sendBuf.Length)
                Flush();

            Array.Reverse(lenData);

            if (buffer.Length >= _sendBuf.Length)
            {
                _sendingSocket.Send(lenData, lenData.Length, SocketFlags.None);
                _sendingSocket.Send(buffer, buffer.Length, SocketFlags.None);
            }
            else
            {
                
                Array.Copy(lenData, 0, _sendBuf, _bytesToSend, lenData.Length);
                _bytesToSend += lenData.Length;

                Array.Copy(buffer, 0, _sendBuf, _bytesToSend, buffer.Length);
                _bytesToSend += buffer.Length;
            }
        }

        /// <summary>
        /// An array smaller than the buffer minus 4 is appended, with an optional 4-byte length,
        /// after a flush if needed. A larger one flushes the buffer and goes directly to the
        /// socket, length first, leaving _bytesToSend at 0. A 20 MiB file takes the direct path; a
        /// 1 MiB file is buffered.
        /// </summary>
        protected void WriteBytes(byte[] bytes, bool sendLength)
        {
            if (bytes.Length + 4 < _sendBuf.Length)
            {
                if (bytes.Length + _bytesToSend + 4 >= _sendBuf.Length)
                {
                    Flush();
                }

                if (sendLength)
                {
                    WriteInt(bytes.Length);
                }

                Array.Copy(bytes, 0, _sendBuf, _bytesToSend, bytes.Length);
                _bytesToSend += bytes.Length;
            }
            else
            {
                // Big file case. Send what we have so far, and then send the file. After this we should be at 0 bytes to send.
                Flush();

                if (sendLength)
                {
                    SendInt(bytes.Length);
                }
                
                _sendingSocket.Send(bytes, bytes.Length, SocketFlags.None);
            }
        }

        /// <summary>
        /// Sends all buffered bytes in one Send call and empties the buffer. With nothing buffered,
        /// it does nothing.
        /// </summary>
        protected void Flush()
        {
            if (_bytesToSend > 0)
            {
                _sendingSocket.Send(_sendBuf, _bytesToSend, SocketFlags.None);
                _bytesToSend = 0;
            }
        }

        /// <summary>
        /// Runs tools\adb.exe from the executing assembly's folder with "forward tcp:6100
        /// tcp:7100", so connections to local port 6100 (USB_PORT) reach port 7100 on the device,
        /// and waits for adb to exit. A failure to start shows a warning instead of throwing.
        /// </summary>
        public static void LaunchAdb()
        {
            string location = Assembly.GetExecutingAssembly().Location;
            location = Path.GetDirectoryName(location);

            try
            {

                Process p = new Process()
                {
                    StartInfo =
                    {
                        FileName = location + "\\tools\\adb.exe",
                        Arguments = "forward tcp:6100 tcp:7100",
                        WindowStyle = ProcessWindowStyle.Minimized
                    }
                };
                p.Start();
                p.WaitForExit();
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to launch adb.exe, which is required for USB connections. You may have to run MobileSheets with administrator privileges.", "Unable to Launch adb.exe", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Removes every adb port forward. adb is started without waiting for it and without a
        /// catch.
        /// </summary>
        public static void CloseAdb()
        {
            string location = Assembly.GetExecutingAssembly().Location;
            location = Path.GetDirectoryName(location);

            Process.Start(location + "\\tools\\adb.exe", "forward --remove-all");
        }

        /// <summary>
        /// Runs "adb devices" and counts non-empty output lines. adb prints a header line before
        /// the device list, so more than one line means at least one device. Any failure counts as
        /// no device.
        /// </summary>
        private bool AdbFindDevice()
        {
            try
            {
                string location = Assembly.GetExecutingAssembly().Location;
                location = Path.GetDirectoryName(location);

                Process p = new Process();
                p.StartInfo.Arguments = "devices";
                p.StartInfo.FileName = location + "\\tools\\adb.exe";
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.Start();

                p.WaitForExit();

                string line = null;
                int numDevices = 0;
                do
                {
                    line = p.StandardOutput.ReadLine();
                    if (!String.IsNullOrEmpty(line))
                    {
                        ++numDevices;
                    }
                } while (line != null);

                return numDevices > 1;

            }
            catch (System.Exception) { }

            return false;
        }

        /// <summary>
        /// Returns true once adb lists a device. Until then it shows a blocking OK/Cancel dialog on
        /// the application dispatcher and checks again after OK. Cancel clears _sendRequestThread,
        /// disconnects if connected, and returns false.
        /// </summary>
        private bool WaitForUsbDevice()
        {
            bool foundDevice = AdbFindDevice();
            while (!foundDevice)
            {
                // Popup a dialog before sending the request for version so that we can check as soon as the 
                // user presses OK from our popup and not wait until the companion times out

                MessageBoxResult result = MessageBoxResult.None;
                Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    result = MessageBox.Show("Cannot find any devices connected over USB. Ensure that USB debugging is enabled on the device,  you have installed the necessary drivers on your PC, and click ok to try again. For help on connecting with USB, click on Help->How To Connect with USB.", "Initiate Connection", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                }));
                if (result == MessageBoxResult.OK)
                {
                    foundDevice = AdbFindDevice();
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    // Cleared for the same reason as in SendRequests: this may be running on that
                    // thread, and HandleDisconnect would otherwise join or abort it.
                    _sendRequestThread = null;
                    if (_synced)
                    {
                        Disconnect();
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turning it on creates a Logger that writes to a file named after the current date in the
        /// roaming application data folder. Turning it off closes the logger and drops it. Errors
        /// are shown in a message box instead of being thrown.
        /// </summary>
        public bool EnableLogging
        {
            get
            {
                return _enableLogging;
            }
            set
            {
                try
                {
                    _enableLogging = value;
                    if (_enableLogging && _logger == null)
                    {
                        _logger = new Logger(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + string.Format("\\MobileSheetsProCompanion\\log_{0:yyyy-MM-dd}.txt", DateTime.Now));
                    }
                    else if (!_enableLogging && _logger != null)
                    {
                        _logger.Close();
                        _logger = null;
                    }
                }
                catch (System.Exception exc)
                {
                    MessageBox.Show("Error initializing logger: " + exc.ToString());
                }
            }
        }

        /// <summary>
        /// Writes only while logging is enabled; otherwise the message is dropped.
        /// </summary>
        public void Log(string msg)
        {
            if (_enableLogging)
            {
                _logger.Log(msg);
            }
        }

        /// <summary>
        /// Logs the text, then shows a modal warning box on the calling thread. That blocks the
        /// caller, including ListenThread when a handler calls this, until the user dismisses it.
        /// </summary>
        public void MessageAndLog(string msg, string caption)
        {
            Log(msg);
            MessageBox.Show(msg, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
