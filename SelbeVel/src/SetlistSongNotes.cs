namespace SelbeVel
{
    /// <summary>
    /// Small helper class for to store song notes, derive it from SongNotes.
    /// </summary>
    public class SetlistSongNotes : SongNotes
    {
        #region Constructor

        /// <summary>
        /// Song notes that also record the setlist they belong to.
        /// </summary>
        public SetlistSongNotes() { }

        public SetlistSongNotes(int id, int songId, int setlistId, string notes, bool showOnLoad,
                                int displayTime, int textSize, int textAlignment) :
                            base(id, songId, notes, showOnLoad, displayTime, textSize, textAlignment)
        {
            _setlistId = setlistId;
        }
        #endregion

        #region Clone
        /// <summary>
        /// Deep copy clone, properties that are complex types get cloned also.
        /// </summary>
        /// <returns>The cloned duplicate object.</returns>
        public new SetlistSongNotes Clone()
        {
            // All fields, including the setlist id, are copied into a new object.
            return new SetlistSongNotes(_id, _songId, _setlistId, _notes, _showOnLoad, _displayTime, _textSize, _textAlignment);
        }

        /// <summary>
        /// Delegates to the base comparison, so two notes that differ only in setlist id count as
        /// equal.
        /// </summary>
        public bool Equals(SetlistSongNotes? notes)
        {
            return base.Equals(notes);
        }
        #endregion

        #region Properties

        public int SetlistId { get { return _setlistId; } set { _setlistId = value; } }

        private int _setlistId;     // Setlist Id corresponding to this song note

        #endregion
    }
}
