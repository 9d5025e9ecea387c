/*
 * Models an on-page button of a song: its position, zoom, size, page, label and an action code,
 * carrying either a list of MIDI commands or an integer value pair and a file for other actions.
 * The two constructors split these cases, and Clone rebuilds a button for another owning song
 * through whichever one fits. Matches decides whether two buttons are equivalent by comparing the
 * shared layout fields first and then only the fields that the action uses.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SelbeVel
{
    public class SmartButton
    {
        #region Constructor
        public SmartButton() { }

        /// <summary>
        /// SmartButton constructor. All buttons created by this constructor are NON-MIDI.
        /// </summary>
        public SmartButton(int id, string label, double x, double y, int page, double zoomX, double zoomY, int action, int value,
                           int value2, string? file, int size, Song owner, int version)
        {
            Id = id;
            Label = label;
            X = x;
            Y = y;
            Page = page;
            ZoomX = zoomX;
            ZoomY = zoomY;
            Owner = owner;
            Action = action;
            Value = value;
            Value2 = value2;
            File = file;
            Size = size;
            // A null file is replaced by the empty string, so File is never null for buttons built
            // here.
            if (file == null) File = "";
            Version = version;
        }

        /// <summary>
        /// SmartButton constructor. All buttons created by this constructor are MIDI buttons.
        /// </summary>
        public SmartButton(int id, string label, double x, double y, int page, double zoomX, double zoomY, 
                           List<MidiCommand> midiCmds, int size, Song owner, int version)
        {
            // The action is fixed to MIDI; Value, Value2 and File keep their defaults of 0, 0 and
            // the empty string.
            Action = BUTTON_ACTION_MIDI;
            Label = label;
            Id = id;
            X = x;
            Y = y;
            Page = page;
            ZoomX = zoomX;
            ZoomY = zoomY;
            Owner = owner;
            MidiCmds = midiCmds;
            Size = size;
            Version = version;
        }
        #endregion

        #region Clone
        public SmartButton Clone(Song newOwner)
        {
            // MIDI commands are cloned one by one, so the copy does not share command objects with
            // the original; a MIDI button whose list is null goes to the second constructor, which
            // keeps Action but leaves MidiCmds null.
            if (MidiCmds != null && Action == BUTTON_ACTION_MIDI)
            {
                List<MidiCommand> cmds = new List<MidiCommand>(MidiCmds.Count);
                foreach (MidiCommand cmd in MidiCmds)
                {
                    cmds.Add(cmd.Clone());
                }

                return new SmartButton(Id, Label, X, Y, Page, ZoomX, ZoomY, cmds, Size, newOwner, Version);
            }

            // IsPressed, Width and Height are not passed on, so the clone starts with false and
            // zero for them.
            return new SmartButton(Id, Label, X, Y, Page, ZoomX, ZoomY, Action, Value, Value2, File, Size, newOwner, Version);
        }
        #endregion

        #region Compare
        /// <summary>
        /// Id, Page, Owner and Version are not compared, so two buttons on different pages with the
        /// same layout and action data match.
        /// </summary>
        public bool Matches(SmartButton other)
        {
            if (!Label.Equals(other.Label) || this.X != other.X || this.Y != other.Y ||
                    this.ZoomX != other.ZoomX || this.ZoomY != other.ZoomY || this.Action != other.Action ||
                    this.Size != other.Size)
            {
                return false;
            }

            int count;

            switch (Action)
            {
                case BUTTON_ACTION_MIDI:
                    // Both lists null gives true, and only one null gives false.
                    if (MidiCmds == null || other.MidiCmds == null) return MidiCmds == other.MidiCmds;
                    count = MidiCmds.Count;

                    if (count != other.MidiCmds.Count) return false;

                    for (int i = 0; i < count; i++)
                    {
                        // Commands are compared pairwise by position, so the same commands in a
                        // different order do not match.
                        if (!MidiCommand.AreEqual(MidiCmds[i], other.MidiCmds[i])) return false;
                    }
                    break;

                case BUTTON_JUMP_TO_SONG:
                    return (this.Value == other.Value && this.Value2 == other.Value2);

                case BUTTON_LOAD_FILE:
                case BUTTON_OPEN_URL:
                    // Only the results of CommonUtils.GetFileName are compared, not the full File
                    // strings.
                    return CommonUtils.GetFileName(File).Equals(CommonUtils.GetFileName(other.File));

                case BUTTON_OPEN_LOAD_AUDIO_TRACK:
                    return (CommonUtils.GetFileName(File).Equals(CommonUtils.GetFileName(other.File)) &&
                            this.Value == other.Value);
            }

            // Actions with no extra data, such as start/stop audio, match once the shared fields
            // agree; a matching MIDI list also ends here.
            return true;
        }
        #endregion

        #region Properties

        public int Id { get; set; } = -1;
        public string Label { get; set; }
        public int Page { get; set; }
        public int Action { get; set; }
        public int Value { get; set; }
        public int Value2 { get; set; }
        public List<MidiCommand>? MidiCmds { get; set; }
        public Song Owner { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double ZoomX { get; set; } = 1.0;
        public double ZoomY { get; set; } = 1.0;
        public bool IsPressed { get; set; } = false;
        public double Width { get; set; }
        public double Height { get; set; }
        public string File { get; set; } = "";
        /// <summary>
        /// Size uses the BUTTON_SIZE_ codes below, where 1 (medium) is the default.
        /// </summary>
        public int Size { get; set; } = 1;
        public int Version { get; set; } = CURRENT_VERSION;

        public const int CURRENT_VERSION = 1;

        /// <summary>
        /// These action codes are stored in Action; only the MIDI, jump-to-song, load-file,
        /// open-URL and audio-track codes change how Matches compares.
        /// </summary>
        public const int BUTTON_ACTION_MIDI = 0;
        public const int BUTTON_START_STOP_AUDIO = 1;
        public const int BUTTON_START_STOP_METRONOME = 2;
        public const int BUTTON_GO_TO_START_OF_SONG = 3;
        public const int BUTTON_GO_TO_END_OF_SONG = 4;
        public const int BUTTON_GO_TO_PREVIOUS_SONG = 5;
        public const int BUTTON_GO_TO_NEXT_SONG = 6;
        public const int BUTTON_JUMP_TO_SONG = 7;
        public const int BUTTON_RESET_NEXT_LINK_POINT = 8;
        public const int BUTTON_LOAD_FILE = 9;
        public const int BUTTON_SHOW_NOTES = 10;
        public const int BUTTON_PAUSE_RESUME_AUDIO = 11;
        public const int BUTTON_SHOW_HIDE_AUDIO_PLAYER = 12;
        public const int BUTTON_OPEN_LOAD_AUDIO_TRACK = 13;
        public const int BUTTON_OPEN_URL = 14;
        public const int BUTTON_HALF_PAGE_FORWARD = 15;
        public const int BUTTON_HALF_PAGE_BACKWARD = 16;
        public const int BUTTON_START_STOP_SCROLLING = 17;

        public const int BUTTON_SIZE_SMALLEST = -2;
        public const int BUTTON_SIZE_SMALLER = -1;
        public const int BUTTON_SIZE_SMALL = 0;
        public const int BUTTON_SIZE_MEDIUM = 1;
        public const int BUTTON_SIZE_LARGE = 2;
        public const int BUTTON_SIZE_LARGER = 3;
        public const int BUTTON_SIZE_LARGEST = 4;
        #endregion
    }
}
