/*
 * Sits between the main window and a SocketConnector. Requests from the UI are forwarded to the
 * connector, which receives this handler when it is built. The connector calls the On* methods,
 * which pass events back to the MainWindow. A song download carries a ConnectionRequest, so a
 * finished transfer can be routed to the requester that asked for it. Track sends are matched to
 * their listener through a temporary id kept in a dictionary. The handler keeps no connection
 * state of its own: IsConnected, Connecting and IsSending all read the connector.
 */
using SelbeVel;
using System.Collections.Generic;
using System.Net;

namespace MobileSheetsCompanion;

/// <summary>
/// Pairs a requested song with the requester to notify; OnFileTransferred uses both fields to route
/// the result.
/// </summary>
public class ConnectionRequest
{
    public Song song;
    public SongFileRequester owner;

    public ConnectionRequest()
    {
    }

    public ConnectionRequest(Song s, SongFileRequester o)
    {
        song = s;
        owner = o;
    }
}

public class ConnectionHandler
{
    public ConnectionHandler(MainWindow owner, int broadcastPort, int sendPort, int recvPort)
    {
        //Udp + Tcp connector for this session
        _connector = new SocketConnector(this, broadcastPort, sendPort, recvPort);
        _owner = owner;
    }

    public void OnTabletInfo(int isPaid, string name, IPEndPoint endPoint)
    {
        _owner.OnTabletFound(isPaid, name, endPoint);
    }

    public void ConnectToTablet(IPEndPoint ep)
    {
        _connector.ConnectTo(ep);
    }

    public void ManualConnect(IPEndPoint ep)
    {
        _connector.ManualConnection(ep);
    }

    public void OnDatabaseCopied()
    {
        _owner.OnDatabaseCopied();
    }

    public bool IsConnected
    {
        get
        {
            return _connector.IsConnected;
        }
    }

    public bool Connecting
    {
        get
        {
            return _connector.Connecting;
        }
    }

    public bool IsSending
    {
        get
        {
            return _connector.IsSending;
        }
    }

    public void Disconnect()
    {
        _connector.Disconnect();
    }
    
    public SocketConnector Connector
    {
        get { return _connector; }
    }

    /// <summary>
    /// Hands the finished file to the requester stored in the request, together with its song;
    /// index is passed through unchanged.
    /// </summary>
    public void OnFileTransferred(ConnectionRequest request, int index)
    {
        request.owner.OnFileTransferred(request.song, index);
    }

    /// <summary>
    /// Request a song from tablet
    /// </summary>
    /// <param name="song"></param>
    /// <param name="owner"></param>
    public void TransferSong(Song song, SongFileRequester owner)
    {
        // A new ConnectionRequest is built for each call, so the same song requested by two owners
        // yields two separate requests.
        _connector.RequestSong(new ConnectionRequest(song, owner));
    }

    public void FreeRequest(Song song)
    {
        _connector.FreeRequest(song);
    }

    public void SendSong(Song song, List<string> filesToDelete)
    {
        _connector.SendSong(song, true, filesToDelete);
    }

    /// <summary>
    /// Cached commands are flushed first behind a progress window, then each song is sent. The
    /// connection is checked again before every song, so a disconnect part way through skips the
    /// remaining songs without an error.
    /// </summary>
    public void SendSongs(List<Song> songs, List<string> filesToDelete)
    {
        //First send any cached commands, useful if on standard
        TaskProgress progress = new TaskProgress("Sending changes", 1, _owner, true);
        // Passes false for the second argument, while the public SendCachedCommands below passes
        // true.
        _connector.SendCachedCommands(progress, false);

        if (!_connector.IsConnected) //Cancelled
            return;

        //Send/Add it into cached commands for enhanced
        foreach (var song in songs)
        {
            if (_connector.IsConnected)
            {
                // Same values as SendSong except that the flag is false, packed into an object
                // array.
                _connector.MySendSong(new object[] { song, false, filesToDelete });
            }
        }
    }

    public void SendCachedCommands(TaskProgress progress)
    {
        _connector.SendCachedCommands(progress, true);
    }

    /// <summary>
    /// Send file updates to tablet
    /// </summary>
    /// <param name="filePath"></param>
    public void SendStampFile(string filePath)
    {
        _connector.SendStampFile(filePath);
    }

    public void DeleteFiles(List<string> paths)
    {
        _connector.SendDeleteSongFiles(paths);
    }

    public void DeleteSongFiles(int songId)
    {
        _connector.SendDeleteSongFiles(songId);
    }

    public void OnBackupTransferred()
    {
        _owner.OnBackupTransferred();
    }

    #region Backup

    public void OnBackupNewFile(string path, string title, int totalBytes)
    {
        _owner.OnBackupNewFile(path, title, totalBytes);
    }

    public void OnBackupProgress(int kbRemaining, byte[] buf, int offset, int len)
    {
        _owner.OnBackupProgress(kbRemaining, buf, offset, len);
    }

    public void OnBackupProgress(double percent)
    {
        _owner.OnBackupProgress(percent);
    }

    public bool OnBackupNeedAudio()
    {
        return _owner.OnBackupNeedAudio();
    }

    public void OnConnectionLost()
    {
        _owner.OnConnectionLost();
    }

    #endregion

    public void CancelBackup()
    {
        _connector.CancelBackup();
    }

    /// <summary>
    /// The bool comes straight from the connector; the existence answer itself is passed to
    /// onResponse.
    /// </summary>
    public bool CheckIfFileExists(string androidPath, System.Action<bool> onResponse)
    {
        return _connector.CheckIfFileExists(androidPath, onResponse);
    }

    public bool CheckIfFilesExists(List<string> androidPaths, System.Action<List<bool>> onResponse)
    {
        return _connector.CheckIfFilesExists(androidPaths, onResponse);
    }

    public bool GetHashForFile(string path, int seed, System.Action<int> onResponse)
    {
        return _connector.GetHashForFile(path, seed, onResponse);
    }

    public void SendSongUpdate(string inputPath, string outputPath, List<Song> songs)
    {
        _connector.SendSongUpdate(inputPath, outputPath, songs);
    }

    public void OnDisconnect()
    {
        _owner.OnDisconnect();
    }

    public void RequestMusicLibrary()
    {
        _connector.RequestMusicLibrary();
    }

    public void OnMusicLibraryTransferred(System.Collections.Generic.List<MusicLibraryEntry> libraryList)
    {
        _owner.OnMusicLibraryTransferred(libraryList);
    }

    public MainWindow Owner
    {
        get
        {
            return _owner;
        }
    }

    public void OnSettingsReported(bool isPaid, string tabletName)
    {
        _owner.OnSettingsReported(isPaid, tabletName);
    }

    public bool SendTracks(Song song, int tempId, int type, string directory, TrackSendListener requester)
    {
        // The listener is stored before the request goes out, so an OnTrackPaths reply for tempId
        // can find it. A listener already waiting under the same tempId is overwritten.
        _waitingListeners[tempId] = requester;
        return _connector.SendTracks(song, tempId, type, directory);
    }

    public void GetPageCountForFile(string filePath, string password, System.Action<int> onResponse)
    {
        _connector.GetPageCountForFile(filePath, password, onResponse);
    }

    public void OnTrackPaths(int tempId, List<string> paths)
    {
        // A reply whose tempId has no waiting listener is ignored. A matched listener is called
        // once and then removed, so a repeated reply for the same id does nothing.
        if (_waitingListeners.TryGetValue(tempId, out var req))
        {
            req.OnTrackPaths(paths);
            _waitingListeners.Remove(tempId);
        }
    }

    public void RequestBackup(bool backupAudio, bool backupSettings)
    {
        _connector.RequestBackup(backupAudio, backupSettings);
    }

    public void OnBackupFailed()
    {
        _owner.OnBackupFailed();
    }

    public void EnableLogging(bool enable)
    {
        _connector.EnableLogging = enable;
    }

    /// <summary>
    /// Assigned only in the constructor, so every forwarded call and query goes to the same
    /// connector.
    /// </summary>
    private SocketConnector _connector;
    private MainWindow _owner;

    /// <summary>
    /// Track sending listeners + type
    /// </summary>
    private Dictionary<int, TrackSendListener> _waitingListeners = new Dictionary<int, TrackSendListener>();
}
