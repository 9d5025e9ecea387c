/*
 * Orders songs in a "natural" way, so numbers inside text compare by value rather than character
 * by character. Compare picks the title, Custom or Custom2 text, then repeatedly cuts both strings
 * into chunks of digits or non-digits with GetChunk. Digit chunks are compared numerically, and
 * other chunks are compared with the installed UI culture's collation. The numbersFirst and
 * ascending settings decide which way mixed chunks and each result go.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SelbeVel
{
	public class NumericComparison : IComparer<Sortable>, IComparer<ListItemObject>
	{
		public const int COMPARE_BY_TITLE		= 0;
		public const int COMPARE_BY_CUSTOM		= 1;
		public const int COMPARE_BY_CUSTOM2		= 2;

		int _compareBy = COMPARE_BY_TITLE;
		CompareInfo _collator;
		bool _numbersFirst = true, _ascending = true;

		public NumericComparison (int compareBy, bool numbersFirst, bool ascending) {
			_collator = CultureInfo.InstalledUICulture.CompareInfo;
			this._compareBy = compareBy;
			this._numbersFirst = numbersFirst;
			this._ascending = ascending;
		}

		private string GetChunk (string s, int slength, int marker) {
			StringBuilder chunk = new StringBuilder ();
			// A digit chunk has its leading zeros dropped: "007b" gives "7", and "000" gives "0",
			// so the returned length can be shorter than the run it read. A non-digit chunk runs
			// until the next digit, so "abc12" gives "abc".
			char c = s [marker];
			marker++;

			bool skip_zeros = true;
			if (char.IsDigit (c)) {
				// a leading zero is skipped unless it is the last character
				if (marker >= slength || c != '0') {
					chunk.Append (c);
					skip_zeros = false;
				}

				while (marker < slength) {
					c = s [marker];
					if (!char.IsDigit (c))
						break;
					if (!skip_zeros || c != '0') {
						skip_zeros = false; // first non zero
						chunk.Append (c);
					}
					marker++;
				}

				if (chunk.Length == 0) // empty or nothing but zeros
					chunk.Append ('0');
			} else {
				chunk.Append (c);
				for (; marker < slength; marker++) {
					c = s [marker];
					if (char.IsDigit (c))
						break;
					chunk.Append (c);
				}
			}
			return chunk.ToString ();
		}

		public static int ParseInt (string s) {
			int num = 0;
			// Digits are accumulated as negative values (48 minus the char code) and then flipped
			// by the sign. For "42" this gives -4, then -42, then multiplied by -1 it is 42. With
			// a leading '-' the sign stays 1, so the result is negative.
			int sign = -1;
			int len = s.Length;
			char ch = s [0];
			if (ch == '-')
				sign = 1;
			else
				num = (48 - (int)ch);
			int i = 1;
			while (i < len)
				num = (num * 10) + (48 - (int)(s [i++]));
			return sign * num;
		}

		public int Compare (Sortable sort1, Sortable sort2) {
			// Nulls sort after any non-null value, whatever the direction.
			if (sort1 == null)
				return 1;
			if (sort2 == null)
				return -1;
			// Both arguments must actually be Song instances, or the cast throws.
			Song song1 = (Song)sort1;
			Song song2 = (Song)sort2;

			string s1, s2;
			switch (_compareBy) {
			case COMPARE_BY_CUSTOM:
				s1 = song1.Custom;
				s2 = song2.Custom;
				break;
			case COMPARE_BY_CUSTOM2:
				s1 = song1.Custom2;
				s2 = song2.Custom2;
				break;
			case COMPARE_BY_TITLE:
			default:
				s1 = song1.GetSortableValue();
				s2 = song2.GetSortableValue();
				break;
			}

			int thisMarker = 0, thatMarker = 0;

			int s1Length = s1.Length;
			int s2Length = s2.Length;
			if (s1Length == 0 && s2Length == 0)
				return 0;

			int repeatVal = this._ascending ? 1 : -1;
			while (thisMarker < s1Length && thatMarker < s2Length) {
				string thisChunk = this.GetChunk (s1, s1Length, thisMarker);
				int thisLength = thisChunk.Length;
				thisMarker += thisLength;

				string thatChunk = this.GetChunk (s2, s2Length, thatMarker);
				int thatLength = thatChunk.Length;
				thatMarker += thatLength;

				if (thisLength == 0 && thatLength == 0)
					continue;

				int compResult;

				bool thisIsDigit = (thisLength > 0 && char.IsDigit (thisChunk [0])),
					thatIsDigit = (thatLength > 0 && char.IsDigit (thatChunk [0]));

				if (thisIsDigit && thatIsDigit) {
					compResult = ParseInt (thisChunk) - ParseInt (thatChunk);
				} else {
					// When only one chunk is numeric and numbersFirst is set, the numeric side
					// comes first in ascending order and last in descending order.
					if (this._numbersFirst && thisIsDigit)
						return (-1) * repeatVal;
					if (this._numbersFirst && thatIsDigit)
						return (1) * repeatVal;

					compResult = _collator.Compare (thisChunk, thatChunk);
				}

				if (compResult != 0) {
					return compResult * repeatVal;
				}
			}

			// An empty string sorts after a non-empty one in either direction; when the compared
			// chunks are equal, the shorter string comes first when ascending.
			if (s1Length > 0 && s2Length == 0)
				return -1;
			if (s2Length > 0 && s1Length == 0)
				return 1;
			return (s1Length - s2Length) * repeatVal;
		}

		public int Compare (ListItemObject sort1, ListItemObject sort2) {
			// ListItemObject is ordered by its Data.
			return this.Compare (sort1.Data, sort2.Data);
		}
	}
}
