using System;

namespace SelbeVel
{
    /// <summary>
    /// Small helper class for to store song notes.
    /// </summary>
    public class SongNotes
    {
        #region Constructor

        /// <summary>
        /// Notes start empty so Length checks in Equals never see null.
        /// </summary>
        public SongNotes()
        {
            _notes = "";
        }

        public SongNotes(int id, int songId, string notes, bool showOnLoad, int displayTime,
                         int textSize, int textAlignment)
        {
            _id = id;
            _songId = songId;
            _notes = notes;
            _showOnLoad = showOnLoad;
            _displayTime = displayTime;
            _textSize = textSize;
            _textAlignment = textAlignment;
            // A null note text is stored as an empty string.
            if (_notes == null) _notes = "";
        }
        #endregion

        #region Clone
        /// <summary>
        /// Shallow copy clone.
        /// </summary>
        /// <returns>The cloned duplicate object.</returns>
        public SongNotes Clone()
        {
            return new SongNotes(_id, _songId, _notes, _showOnLoad, _displayTime, _textSize, _textAlignment);
        }

        /// <summary>
        /// Two empty notes count as equal whatever their other settings; a null argument is equal
        /// only when this note is empty.
        /// </summary>
        public bool Equals(SongNotes notes)
        {
            if (notes == null || notes.Notes.Length == 0)
            {
                if (Notes.Length == 0) return true;
            }

            // Id and song id are not compared, so the same note on different songs counts as
            // equal.
            return (notes != null && _notes.Equals(notes.Notes) && _showOnLoad == notes.ShowOnLoad &&
                    _displayTime == notes.DisplayTime && _textAlignment == notes.TextAlignment &&
                    _textSize == notes.TextSize);
        }
        #endregion

        #region Properties

        public int Id { get { return _id; } set { _id = value; } }

        public int SongId { get { return _songId; } set { _songId = value; } }

        public string Notes { get { return _notes; } set { _notes = value; } }

        public bool ShowOnLoad { get { return _showOnLoad; } set { _showOnLoad = value; } }

        public int DisplayTime {  get { return _displayTime; } set { _displayTime = value; } }

        public int TextSize { get { return _textSize; } set { _textSize = value; } }

        public int TextAlignment { get { return _textAlignment; } set { _textAlignment = value; } }

        public const int DISPLAY_TIME_TAP = 0;

        protected string _notes;    // The song notes.
        protected bool _showOnLoad; // Show the notes when the song loads
        /// <summary>
        /// Zero means the note stays until tapped.
        /// </summary>
        protected int _displayTime; // Display time of notes on disk, time in seconds. 0 = till tap, 1 = 1-20 seconds, 2 = 21-40 seconds, 3 = > 40 seconds, 4 = song duration.

        protected int _id = -1;         // Database Id, when obtained.
        protected int _songId = -1;     // Song Id to which this a note.

        /// <summary>
        /// Text size and alignment start from the current display configuration values.
        /// </summary>
        protected int _textSize = DisplayConfig.SongNotesTextSize;
        protected int _textAlignment = DisplayConfig.SongNotesTextAlignment;

        #endregion
    }
}
