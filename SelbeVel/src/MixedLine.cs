/*
 * Holds one line as positioned words, some of them chord words, and draws, shifts and measures
 * them as a group.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace SelbeVel
{
	public class MixedLine : TextLine
	{
		private List<ChordWord> _chords;
		private readonly List<TextWord> _words;

		/// <summary>
		/// Copies the list, so later changes to the caller's list do not affect the line; the word
		/// objects themselves are shared.
		/// </summary>
		public MixedLine (List<TextWord> words) { _words = new List<TextWord> (words); }

		public MixedLine (string word, float x, float y, Paint paint)
		{
			_words = new List<TextWord> ();
			_words.Add (new TextWord (word, x, y, paint));
		}

		public void Render (Canvas canvas, DocumentSettings settings)
		{
			for (int i = 0, ni = _words.Count; i < ni; ++i) {
				_words[i].Render (canvas);
			}
		}

		#region Properties
		public List<ChordWord> Chords {
			get {
				// Built once on first access and cached, so words added to Words afterwards never
				// appear here.
				if (_chords == null) {
					_chords = new List<ChordWord> ();
					foreach (TextWord word in _words) {
						if (word is ChordWord) {
							_chords.Add ((ChordWord)word);
						}
					}
				}
				return _chords;
			}
		}

		public float RtlOffset { get; set; }

		public void OffsetLine (float dx, float dy = 0)
		{
			for (int i = 0, ni = _words.Count; i < ni; ++i) {
				_words[i].Offset (dx, dy);
			}
		}

		public List<TextWord> Words { get { return _words; } }

		#endregion


		public float GetWidth ()
		{
			int nWords = _words.Count;
			if (nWords == 0) {
				return 0;
			}
			TextWord lastChordWord = _words[nWords - 1];
			// Spans from the first word's left edge to the last word's right edge: first at 10,
			// last at 50 and 20 wide gives 60.
			return lastChordWord.X - _words[0].X + lastChordWord.GetWidth ();
		}

	}
}
