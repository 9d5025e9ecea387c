/*
 * Adds ChordPro-specific state on top of DocumentSettings: extra paints with their line heights,
 * font sizes, chorus and tab flags, and lists gathered for subtitles, albums, time signatures,
 * tempos, chorus lines and named properties. Clear empties those lists and the base metadata so
 * one instance can serve the next song, while paints, font sizes, flags, CustomChords and
 * Structure keep their values.
 */
using System.Collections.Generic;

namespace SelbeVel
{
	public class ChordProSettings : DocumentSettings
	{
		public string Footer { get; set; }
		public string CopyRight { get; set; }

		public Paint FixedWidthPaint { get; set; }
		public float FixedWidthLineHeight { get; set; }
		public Paint BoldLyricsPaint { get; set; }
		public float BoldLyricsLineHeight { get; set; }
		public Paint ItalicLyricsPaint { get; set; }
		public float ItalicLyricsLineHeight { get; set; }
		public Paint ChorusPaint { get; set; }
		public float ChorusLineHeight { get; set; }
		public Paint PartHeaderPaint { get; set; }
		public float PartHeaderLineHeight { get; set; }

		public int CurrentLyricsFontSize { get; set; }
		public int CurrentLyricsFontFamily { get; set; }
		public int CurrentChordsFontSize { get; set; }
		public int CurrentChorusFontSize { get; set; }
		public int CurrentTabFontSize { get; set; }

		public List<string> Subtitles { get; set; } = new List<string>();
		public List<string> CustomChords { get; set; } = new List<string>();
		public bool InChorus { get; set; }
		public bool InTab { get; set; }
		public bool ChorusDefined { get; set; }

		public string ChorusString { get; set; } = "Chorus";
		public string Tab { get; set; } = "    ";
		/// <summary>
		/// The list instance cannot be replaced from outside, so callers add to it and Clear
		/// empties it in place; any reference taken earlier sees it emptied too.
		/// </summary>
		public List<string> ChorusLines { get; private set; } = new List<string>();

		public Dictionary<string, List<string>> AdditionalProperties { get; private set; } =
				new Dictionary<string, List<string>>();

		public List<string> Albums { get; private set; } = new List<string>();
		public List<string> TimeSigs { get; private set; } = new List<string>();

		public int Capo { get; set; } = -1;
		public string Structure { get; set; }
		public List<int> Tempos { get; private set; } = new List<int>();
		public int Duration { get; set; } = -1;

		public override void Clear()
		{
			base.Clear();
			Subtitles.Clear();
			Albums.Clear();
			TimeSigs.Clear();
			Tempos.Clear();
			AdditionalProperties.Clear();
			// Both go back to the same -1 they start with.
			Duration = -1;
			Capo = -1;
			ChorusLines.Clear();
		}
	}
}
