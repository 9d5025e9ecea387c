/*
 * Holds one song's metronome options in plain fields behind get/set properties. Two constructors
 * set up the tempo list differently. Clone makes a field-by-field copy with a tempo list of its
 * own. CopyDisplaySettings lets one instance take the playback options of another while keeping
 * its rhythm and tempos.
 */
using System.Collections.Generic;

namespace SelbeVel
{
    /// <summary>
    /// Time signature, tempo list and auto-start/turn flags for one song's metronome.
    /// </summary>
    public class MetronomeSettings
    {
        /// <summary>
        /// Defaults to -1 and changes only through the id constructor or the Id setter.
        /// </summary>
        protected long _id = -1;
        protected int _sig1 = 2;
        protected int _sig2;
        protected int _subDiv;
        protected int _soundFx;
        protected bool _accentFirst;
        protected bool _autoStart;
        protected bool _countIn;
        protected int _measureCount = 1;
        protected List<int> _tempos = new List<int>();
        protected bool _autoTurn;

        public MetronomeSettings() 
        {
            // The parameterless constructor seeds one tempo of 10; the id constructor leaves the
            // list empty.
            _tempos.Add(10);
        }

        public MetronomeSettings(long id)
        {
            _id = id;
        }

        public MetronomeSettings Clone()
        {
            // Going through the id constructor means no tempo of 10 is seeded, so the copy's tempo
            // list ends up exactly equal to the source's.
            MetronomeSettings settings = new MetronomeSettings(_id);
            settings._sig1 = _sig1;
            settings._sig2 = _sig2;
            settings._subDiv = _subDiv;
            settings._soundFx = _soundFx;
            settings._accentFirst = _accentFirst;
            settings._autoStart = _autoStart;
            settings._countIn = _countIn;
            settings._measureCount = _measureCount;
            // A new list, so adding a tempo to the copy leaves the source's list as it was.
            // ACopiedMetronomeChangesItsOwnTemposOnly checks this.
            settings._tempos = new List<int>(_tempos);
            settings._autoTurn = _autoTurn;
            return settings;
        }

        /// <summary>
        /// Copies only the start, count-in, measure-count and auto-turn options; signature,
        /// subdivision, sound and tempos stay as they are.
        /// </summary>
        public void CopyDisplaySettings(MetronomeSettings settings)
        {
            // Reads through the other instance's properties, so a subclass that overrides nothing
            // sees the same values as its fields.
            _autoStart = settings.AutoStart;
            _countIn = settings.CountIn;
            _measureCount = settings.MeasureCount;
            _autoTurn = settings.AutoTurn;
        }

        public long Id { get { return _id; } set { _id = value; } }
        public int Sig1 { get { return _sig1; } set { _sig1 = value; } }
        public int Sig2 { get { return _sig2; } set { _sig2 = value; } }
        public int SubDiv { get { return _subDiv; } set { _subDiv = value; } }
        public int SoundFx { get { return _soundFx; } set { _soundFx = value; } }
        public bool AccentFirst { get { return _accentFirst; } set { _accentFirst = value; } }
        public bool AutoStart { get { return _autoStart; } set { _autoStart = value; } }
        public bool CountIn { get { return _countIn; } set { _countIn = value; } }
        public int MeasureCount { get { return _measureCount; } set { _measureCount = value; } }
        /// <summary>
        /// The setter keeps the caller's list itself, so later changes to that list show up here.
        /// </summary>
        public List<int> Tempos { get { return _tempos; } set { _tempos = value; } }
        public bool AutoTurn { get { return _autoTurn; } set { _autoTurn = value; } }
    }
}
