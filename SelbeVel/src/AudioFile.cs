/*
 * Holds one audio track's file details and playback settings: start and end positions, A/B loop
 * points, volume, pitch shift and tempo. The first two constructors differ only in whether loop
 * points are given, and the third copies another instance. The PitchShift and TempoSpeed setters
 * clamp their input. The constructors write the fields directly, so values passed to them are
 * stored unclamped. Exists reports whether the local copy can be used, which for tablet files also
 * requires a finished transfer.
 */
using System.IO;

namespace SelbeVel
{
   public class AudioFile : FilePath
   {
      /// <summary>
      /// Leaves APos and BPos at -1 and ABLoopEnabled false.
      /// </summary>
      public AudioFile(int id, string title, string path, int source, long fileSize, long lastModified,
                       int startPos, int endPos, int fullDuration, float volume, string artist, 
                       int pitchShift, float tempoSpeed, int hash)
         : base(path, source, 6)
      {
         _id = id;
         _title = title;
         _startPos = startPos;
         _endPos = endPos;
         _fullDuration = fullDuration;
         _volume = volume;
         _fileSize = fileSize;
         _lastModified = lastModified;
         _artist = artist;
         _pitchShift = pitchShift;
         _tempoSpeed = tempoSpeed;
         Hash = hash;
      }

      public AudioFile(int id, string title, string path, int source, long fileSize, long lastModified,
                       int startPos, int endPos, int aPos, int bPos, bool abEnabled, int fullDuration,
                       float volume, string artist, int pitchShift, float tempoSpeed, int hash)
         : base(path, source, 6)
      {
         _id = id;
         _title = title;
         _startPos = startPos;
         _endPos = endPos;
         _fullDuration = fullDuration;
         _aPos = aPos;
         _bPos = bPos;
         _abLoopEnabled = abEnabled;
         _volume = volume;
         _fileSize = fileSize;
         _lastModified = lastModified;
         _artist = artist;
         _pitchShift = pitchShift;
         _tempoSpeed = tempoSpeed;
         Hash = hash;
      }

      /// <summary>
      /// Also copies the tablet flag, transfer state and local path, which the other constructors
      /// leave at their defaults.
      /// </summary>
      public AudioFile(AudioFile file)
         : base(file)
      {
         _id = file._id;
         _title = file._title;
         _startPos = file._startPos;
         _endPos = file._endPos;
         _aPos = file._aPos;
         _bPos = file._bPos;
         _abLoopEnabled = file._abLoopEnabled;
         _fullDuration = file._fullDuration;
         _volume = file._volume;
         _fileSize = file._fileSize;
         _lastModified = file._lastModified;
         _artist = file._artist;
         _pitchShift = file.PitchShift;
         _tempoSpeed = file.TempoSpeed;
         _fromTablet = file._fromTablet;
         _transferComplete = file._transferComplete;
         _localPath = file._localPath;
      }

      public int Hash { get; set; } = 0;

      #region Properties

      public int Id
      {
         get { return _id; }
         set { _id = value; }
      }

      public string Title
      {
         get { return _title; }
         set { _title = value; }
      }

      public int StartPos
      {
         get { return _startPos; }
         set { _startPos = value; }
      }

      public int EndPos
      {
         get { return _endPos; }
         set { _endPos = value; }
      }

      /// <summary>
      /// Length of the selected span: StartPos 1000 and EndPos 61000 give 60000. The result is
      /// negative if EndPos is below StartPos.
      /// </summary>
      public int Duration { get { return _endPos - _startPos; } }

      public int FullDuration
      {
         get { return _fullDuration; }
         set { _fullDuration = value; }
      }

      public int APos
      {
         get { return _aPos; }
         set { _aPos = value; }
      }

      public int BPos
      {
         get { return _bPos; }
         set { _bPos = value; }
      }

      public bool ABLoopEnabled
      {
         get { return _abLoopEnabled; }
         set { _abLoopEnabled = value; }
      }

      public string Artist
      {
         get { return _artist; }
         set { _artist = value; }
      }

      public float Volume
      {
         get { return _volume; }
         set { _volume = value; }
      }

      public long FileSize
      {
         get { return _fileSize; }
         set { _fileSize = value; }
      }

      /// <summary>
      /// Any difference counts as a change, including an older date.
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

      public int PitchShift
      {
         get { return _pitchShift; }
         set
         {
            // Limits the value to -12..12: 15 becomes 12 and -20 becomes -12.
            if (value < -12)
               value = -12;
            else if (value > 12)
               value = 12;

            _pitchShift = value;
         }
      }

      public float TempoSpeed
      {
         get { return _tempoSpeed; }
         set
         {
            // Zero or negative becomes 0.01 and anything above 3 becomes 3, so 3.5 becomes 3 while
            // 1.5 is kept.
            if (value <= 0.0)
               value = 0.01f;
            else if (value > 3.0)
               value = 3.0f;

            _tempoSpeed = value;
         }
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

      public override string Path
      {
         get { return _localPath; }
         set { _path = value; }
      }

      public string AndroidPath
      {
         get { return _path; }
         set { _path = value; }
      }

      public bool Exists
      {
         // A file not from the tablet only needs to exist at the local path; a tablet file must
         // also have TransferComplete set.
         get { return (IsFromTablet == false || TransferComplete == true) && System.IO.File.Exists(_localPath) == true; }
      }

      #endregion

      #region Protected data

      protected int _id = -1;
      protected string _title;
      protected int _startPos;
      protected int _endPos;
      protected int _fullDuration;
      protected int _aPos = -1;
      protected int _bPos = -1;
      protected bool _abLoopEnabled;
      protected float _volume = 1;
      protected long _fileSize;
      protected long _lastModified;
      protected string _artist = "";
      private int _pitchShift;
      private float _tempoSpeed;
      /// <summary>
      /// Defaults to true and no constructor takes it as a parameter. New files therefore count as
      /// tablet files, which makes Exists depend on TransferComplete, until IsFromTablet is set.
      /// </summary>
      protected bool _fromTablet = true;
      protected bool _transferComplete;
      /// <summary>
      /// Starts empty; Path returns this value.
      /// </summary>
      protected string _localPath = "";

      #endregion
   }

}
