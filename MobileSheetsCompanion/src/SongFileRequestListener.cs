using System;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// One-way interface for receiving notification when a song file has finished transferred.
    /// </summary>
    public class SongFileRequestListener : SongFileRequester
    {
        /// <summary>
        /// Adapts a delegate to SongFileRequester. A null action is accepted, and notifications
        /// then do nothing.
        /// </summary>
        private Action<SelbeVel.Song, int> _onFileTransferred;

        /// <summary>
        /// Constructor. Accepts an onFileTransfer action for when the file is finished transferring.
        /// </summary>
        /// <param name="onFileTransferred"></param>
        public SongFileRequestListener(Action<SelbeVel.Song, int> onFileTransferred)
        {
            _onFileTransferred = onFileTransferred;
        }

        /// <summary>
        /// Calls the listener with the song and index the file transfered.
        /// </summary>
        /// <param name="song"></param>
        /// <param name="index"></param>
        public void OnFileTransferred(SelbeVel.Song song, int index)
        {
            if (_onFileTransferred != null)
            {
                _onFileTransferred(song, index);
            }
        }
    }
}
