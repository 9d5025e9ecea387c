/*
 * Holds one song's auto-scroll configuration: a behavior taken from the first group of constants,
 * a speed from the second, and timing values whose defaults are given in milliseconds. Clone and
 * Set treat the two durations differently. Clone folds them into a single value, while Set copies
 * both as they are.
 */
namespace SelbeVel
{
   public class AutoScrollSettings
   {
      #region Constants

      // radio button ids for settings page
      public const int SCROLL_AND_PAUSE = 0;
      /// <summary>
      /// Behavior is compared against these values, and Clone treats SCROLL_ENTIRE_SONG on its own.
      /// </summary>
      public const int SCROLL_AND_PAUSE_AFTER_PAGE_TURN = 1;
      public const int SCROLL_CONTINUOUSLY_TO_END = 2;
      public const int SCROLL_ENTIRE_SONG = 3;

      // scroll speed constants
      public const int SCROLL_SPEED_SLOWEST = 0;
      public const int SCROLL_SPEED_SLOWER = 1;
      public const int SCROLL_SPEED_SLOW = 2;
      public const int SCROLL_SPEED_MEDIUM = 3;
      public const int SCROLL_SPEED_FAST = 4;
      public const int SCROLL_SPEED_FASTER = 5;
      public const int SCROLL_SPEED_FASTEST = 6;
      public const int SCROLL_SPEED_IMMEDIATE = 7; // for page turn behavior
      public const int SCROLL_SPEED_FIXED_DURATION = 8; // for entire duration behavior
      public const int SCROLL_SPEED_METRONOME = 9; // for scrolling on metronome beat

      #endregion

      #region Constructor

      /// <summary>
      /// Leaves every field at its declared default, including Id and SongId at -1.
      /// </summary>
      public AutoScrollSettings()
      {
      }

      public AutoScrollSettings(int id, int songId, int behavior, int pauseDuration, int speed, int fixedDuration,
                                int pagePercent, bool scrollOnLoad, int timeBeforeScroll)
      {
         _id = id;
         _songId = songId;
         _behavior = behavior;
         _pauseDuration = pauseDuration;
         _speed = speed;
         _fixedDuration = fixedDuration;
         _pagePercent = pagePercent;
         _scrollOnLoad = scrollOnLoad;
         _timeBeforeScroll = timeBeforeScroll;
         // Total duration starts equal to the fixed duration; only the TotalDuration property and
         // Set give the two different values.
         _totalDuration = fixedDuration;
      }

      #endregion

      public AutoScrollSettings Clone()
      {
         // The constructor copies this one value into both durations. For SCROLL_ENTIRE_SONG with
         // FixedDuration 1000 and TotalDuration 180000, the clone holds 180000 in both; for any
         // other behavior it holds 1000 in both.
         int duration = _behavior == SCROLL_ENTIRE_SONG ? _totalDuration : _fixedDuration;

         return new AutoScrollSettings(_id, _songId, _behavior, _pauseDuration, _speed, duration, _pagePercent,
                                        _scrollOnLoad, _timeBeforeScroll); ;
      }

      /// <summary>
      /// Unlike Clone, this copies FixedDuration and TotalDuration separately, so both keep their
      /// values.
      /// </summary>
      public void Set(AutoScrollSettings settings)
      {
         _id = settings.Id;
         _songId = settings.SongId;
         _behavior = settings.Behavior;
         _pauseDuration = settings.PauseDuration;
         _speed = settings.Speed;
         _fixedDuration = settings.FixedDuration;
         _pagePercent = settings.PagePercent;
         _scrollOnLoad = settings.ScrollOnLoad;
         _timeBeforeScroll = settings.TimeBeforeScroll;
         _totalDuration = settings.TotalDuration;
      }

      #region Properties

      public int Id
      {
         get { return _id; }
         set { _id = value; }
      }

      public int SongId
      {
         get { return _songId; }
         set { _songId = value; }
      }

      public int Behavior
      {
         get { return _behavior; }
         set { _behavior = value; }
      }

      public int TimeBeforeScroll
      {
         get { return _timeBeforeScroll; }
         set { _timeBeforeScroll = value; }
      }

      public int PauseDuration
      {
         get { return _pauseDuration; }
         set { _pauseDuration = value; }
      }

      public int Speed
      {
         get { return _speed; }
         set { _speed = value; }
      }

      public int FixedDuration
      {
         get { return _fixedDuration; }
         set { _fixedDuration = value; }
      }

      public int PagePercent
      {
         get { return _pagePercent; }
         set { _pagePercent = value; }
      }

      public bool ScrollOnLoad
      {
         get { return _scrollOnLoad; }
         set { _scrollOnLoad = value; }
      }

      public int TotalDuration
      {
         get { return _totalDuration; }
         set { _totalDuration = value; }
      }

      #endregion

      #region Data

      /// <summary>
      /// The defaults give behavior SCROLL_AND_PAUSE (0), speed SCROLL_SPEED_MEDIUM, page percent
      /// 20 and no scroll on load.
      /// </summary>
      protected int _behavior;
      protected int _pauseDuration = 8000; // 8 seconds
      protected int _speed = SCROLL_SPEED_MEDIUM;
      protected int _fixedDuration = 1000; // 1 second in milliseconds
      protected bool _scrollOnLoad;
      protected int _timeBeforeScroll = 2000; // 2 seconds in milliseconds
      protected int _pagePercent = 20;
      /// <summary>
      /// Stays 0 after the default constructor until it is set.
      /// </summary>
      protected int _totalDuration;
      protected int _id = -1;
      protected int _songId = -1;

      #endregion
   }

}
