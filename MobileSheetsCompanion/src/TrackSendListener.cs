using System.Collections.Generic;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Told the tablet paths of the audio tracks it asked ConnectionHandler.SendTracks to send,
    /// in the order of the song's audio files that were not yet on the tablet.
    /// </summary>
    public interface TrackSendListener
    {
        void OnTrackPaths(List<string> paths);
    }
}
