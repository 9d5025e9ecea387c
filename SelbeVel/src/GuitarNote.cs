namespace SelbeVel
{
    /// <summary>
    /// A note played on one fret of one string; the default constructor leaves both at 0.
    /// </summary>
    public class GuitarNote
    {
        /// <summary>
        /// Create a blank representation of a note.
        /// </summary>
        public GuitarNote()
        {
        }

        /// <summary>
        /// Create a note with details
        /// </summary>
        /// <param name="fret">The fret on which the note will be played</param>
        /// <param name="guitarString">The string on which the node will be played</param>
        public GuitarNote(int fret, int guitarString)
        {
            _fret = fret;
            _guitarString = guitarString;
        }

        public int Fret
        {
            get { return _fret; }
            set { _fret = value; }
        }

        public int GuitarString
        {
            get { return _guitarString; }
            set { _guitarString = value; }
        }

        private int _fret;
        private int _guitarString;
    }
}
