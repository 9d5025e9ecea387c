using System.ComponentModel;

namespace SelbeVel
{
    /// <summary>
    /// A named page of a song (a row of the Bookmarks table). PageNum is 0-based and is what the
    /// database stores; PageNum1 is the 1-based page shown to the user.
    /// </summary>
    public class Bookmark : SortableBase, INotifyPropertyChanged
    {
        private int _id;
        private int _songId = -1;
        private Song _parentSong;
        private string _name;
        private int _pageNum;
        private bool _showInLibrary;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// showInLibrary is the stored 0/1 value; parentSong may be null, in which case SongId
        /// stays -1 until it is set.
        /// </summary>
        public Bookmark(int id, string name, int pageNum, int showInLibrary, Song parentSong)
        {
            _id = id;
            _name = name ?? "";
            _pageNum = pageNum;
            _showInLibrary = showInLibrary != 0;
            ParentSong = parentSong;
        }

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Id of the song the bookmark belongs to. Setting ParentSong to a song also sets it.
        /// </summary>
        public int SongId
        {
            get { return _songId; }
            set { _songId = value; }
        }

        public Song ParentSong
        {
            get { return _parentSong; }
            set
            {
                _parentSong = value;
                if (value != null)
                {
                    _songId = value.Id;
                }
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                value = value ?? "";
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// 0-based page of the song.
        /// </summary>
        public int PageNum
        {
            get { return _pageNum; }
            set
            {
                if (_pageNum != value)
                {
                    _pageNum = value;
                    OnPropertyChanged("PageNum");
                    OnPropertyChanged("PageNum1");
                }
            }
        }

        /// <summary>
        /// 1-based page, for display: PageNum + 1. Setting it sets PageNum to value - 1.
        /// </summary>
        public int PageNum1
        {
            get { return _pageNum + 1; }
            set { PageNum = value - 1; }
        }

        public bool ShowInLibrary
        {
            get { return _showInLibrary; }
            set { _showInLibrary = value; }
        }

        /// <summary>
        /// Milliseconds since 1970 UTC. Column DateCreated.
        /// </summary>
        public long CreationDate { get; set; }

        /// <summary>
        /// Milliseconds since 1970 UTC.
        /// </summary>
        public long LastModified { get; set; }

        /// <summary>
        /// A copy with the same id, values and parent song.
        /// </summary>
        public Bookmark Clone()
        {
            Bookmark copy = new Bookmark(_id, _name, _pageNum, _showInLibrary ? 1 : 0, _parentSong);
            copy._songId = _songId;
            copy.CreationDate = CreationDate;
            copy.LastModified = LastModified;
            copy.SetSortableValue(GetSortableValue());
            copy._lastNonSortableValue = _lastNonSortableValue;
            return copy;
        }

        /// <summary>
        /// Bookmarks are sorted by name.
        /// </summary>
        public override string GetNonSortableValue()
        {
            return _name;
        }

        public override string ToString()
        {
            return _name;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
