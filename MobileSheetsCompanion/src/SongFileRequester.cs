using SelbeVel;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Told when a file of a song requested through ConnectionHandler.TransferSong has arrived;
    /// index is the file's position in the song.
    /// </summary>
    public interface SongFileRequester
    {
        void OnFileTransferred(Song song, int index);
    }
}
