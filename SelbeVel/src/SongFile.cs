/*
 * Describes one song's document file: its remote and local paths, size, modification time in
 * milliseconds since the Unix epoch, page order, password, display settings and a document id that
 * starts at PDF_NOT_INITIALIZED. Reads of Path return the local copy, while writes to Path and to
 * AndroidPath both go to the inherited _path field. Exists combines the transfer flags with a
 * check of the local file on disk. The copy constructor builds a new page order from the source's
 * and clones any display settings.
 */
using System;
using System.IO;
using System.Globalization;
using System.Threading;

namespace SelbeVel
{
	public class SongFile : FilePath
	{
		public const int PDF_NOT_INITIALIZED = -3;
		public const int PDF_NO_OPEN_SLOTS = -2;
		public const int PDF_FAILED_TO_LOAD = -1;

		protected int _id = -1;
		protected long _fileSize;
		protected long _lastModified;
		protected CustomPageOrder _pageOrder;
		protected int _documentId = PDF_NOT_INITIALIZED;
		protected string _password = "";
		protected TextDisplaySettings _displaySettings;
		/// <summary>
		/// Starts true, so a new file counts as absent in Exists until TransferComplete is set or
		/// this flag is cleared.
		/// </summary>
		protected bool _fromTablet = true;
		protected string _localPath = "";
		protected bool _transferComplete = false;
		public int NumOfSourceFilePages { get; set; }
		public int Hash { get; set; }

		/// <summary>
		/// Leaves file size and modification time at 0.
		/// </summary>
		public SongFile(string path, int source, int fileType, string pages, int numSourceFilePages, int hash) : this(path, source, fileType, pages, 0, 0, numSourceFilePages, hash)
		{
		}

		protected SongFile() { }

		public SongFile(string path, int source, int fileType , string pages , long fileSize, long lastModified, int numSourceFilePages, int hash) : base( path , source, fileType )
		{
			_fileSize = fileSize;
			_pageOrder = new CustomPageOrder( pages );
			_lastModified = lastModified;
			NumOfSourceFilePages = numSourceFilePages;
			Hash = hash;
		}

		public SongFile(SongFile file)
		{
			// The next line overwrites _path again, because Path returns the source's LocalPath
			// while AndroidPath returns its _path; the net result is the source's _path.
			_path = file.Path;
			AndroidPath = file.AndroidPath;
			_source = file.Source;
			_type = file.FileType;
			_fileSize = file._fileSize;
			_pageOrder = new CustomPageOrder( file._pageOrder );
			_lastModified = file._lastModified;
			_password = file.Password;
			_id = file.Id;
			if (file._displaySettings != null)
			{
				_displaySettings = file._displaySettings.Clone();
			}

			_documentId = file.DocumentId;
			_localPath = file._localPath;
			_fromTablet = file._fromTablet;
			_transferComplete = file._transferComplete;
			NumOfSourceFilePages = file.NumOfSourceFilePages;
			Hash = file.Hash;
		}

		public void SetFileType(int fileType)
		{
			_type = fileType;
		}

		public int GetPage( int index )
		{
			return _pageOrder.GetPage( index );
		}

		public int NumPages
		{
			get { return _pageOrder.PageCount; }
		}

		public CustomPageOrder PageOrder
		{
			get { return _pageOrder;}
		}

		public void SetPageOrder( string pageOrder )
		{
			_pageOrder.SetPageOrder(pageOrder);
		}

		public long FileSize
		{
			get { return _fileSize; }
			set { _fileSize = value; }
		}

		/// <summary>
		/// Any difference counts as a change, so an older timestamp also returns true.
		/// </summary>
		public bool HasChanged(long modifiedDate)
		{
			return _lastModified != modifiedDate;
		}

		public long LastModified
		{
			get { return _lastModified; }
			set { _lastModified = value; }
		}

		public int DocumentId
		{
			get { return _documentId; }
			set { _documentId = value; }
		}

		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		public TextDisplaySettings TextDisplaySettings
		{
			get { return _displaySettings; }
			set { _displaySettings = value; }
		}

		public int Id
		{
			get { return _id; }
			set { _id = value; }
		}

		private static DateTime _origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public void ApplyTextDisplaySettings(TextDisplaySettings settings, bool includeRtl)
		{
			if (_displaySettings == null)
			{
				// Created lazily, so a file with no settings of its own gets one only when shared
				// settings are first applied.
				_displaySettings = new TextDisplaySettings(-1);
			}

			_displaySettings.SetSharedSettings(settings, includeRtl);
		}

		public bool IsCroppable
		{
			get { return this._type == 1 || this._type == 0; }
		}

		public bool IsFromTablet
		{
			get { return _fromTablet; }
			set { _fromTablet = value; }
		}

		public string LocalPath
		{
			get { return _localPath; }
			set { _localPath = value; }
		}

		public bool TransferComplete
		{
			get { return _transferComplete; }
			set { _transferComplete = value; }
		}

		/// <summary>
		/// The getter reads LocalPath but the setter writes _path, so setting Path and reading it
		/// back gives the local path, not the value that was set.
		/// </summary>
		public override string Path
		{
			get => LocalPath;
			set => _path = value;
		}

		public string AndroidPath
		{
			get => _path;
			set => _path = value;
		}

		/// <summary>
		/// A file from the tablet must also have finished transferring; for any other file only the
		/// presence of the local file matters.
		/// </summary>
		public bool Exists => (!IsFromTablet || TransferComplete) && System.IO.File.Exists(LocalPath);

		public string LastModifiedStr
		{
			get
			{
				CultureInfo culture = Thread.CurrentThread.CurrentCulture;
				// _lastModified is read as milliseconds after the Unix epoch in UTC and shown in
				// local time, so 1500 gives the epoch plus 1.5 seconds; it is formatted with the
				// current culture's short date and short time patterns.
				DateTime date = _origin.AddTicks(TimeSpan.TicksPerMillisecond * _lastModified).ToLocalTime();
				return date.ToString(culture.DateTimeFormat.ShortDatePattern + " " + culture.DateTimeFormat.ShortTimePattern);
			}
		}
    }
}
