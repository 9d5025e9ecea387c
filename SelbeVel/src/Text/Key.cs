using System;
using System.Collections.Generic;

namespace SelbeVel.Text
{
    /// <summary>
    /// The musical key of a text or ChordPro song (not the "Key" group of the library, which is
    /// SelbeVel.Key). KeyValue is a Chord root code (Chord.C .. Chord.B, both spellings of each
    /// black key have their own code) or -1 while the key is unknown.
    /// TotalKey packs both parts into one number for the database and the backup stream: the
    /// root code for a major key, the root code plus 17 (MINOR_OFFSET) for a minor key, -1 for
    /// unknown. That is also the index into Chord.USES_SHARPS.
    /// </summary>
    public class Key
    {
        /// <summary>
        /// The number of root codes (Chord.C .. Chord.B); minor keys are stored after them.
        /// </summary>
        public const int MINOR_OFFSET = Chord.B + 1;

        // Default spelling of each semitone (0 = C) as a tonic, for major and minor keys.
        private static readonly sbyte[] MAJOR_SPELLING = { Chord.C, Chord.D_FLAT, Chord.D, Chord.E_FLAT, Chord.E, Chord.F, Chord.F_SHARP, Chord.G, Chord.A_FLAT, Chord.A, Chord.B_FLAT, Chord.B };
        private static readonly sbyte[] MINOR_SPELLING = { Chord.C, Chord.C_SHARP, Chord.D, Chord.E_FLAT, Chord.E, Chord.F, Chord.F_SHARP, Chord.G, Chord.G_SHARP, Chord.A, Chord.B_FLAT, Chord.B };

        /// <summary>
        /// Unpacks a stored TotalKey. Anything outside 0 .. 33 (e.g. -1, or 255 read back from a
        /// byte) gives the unknown key.
        /// </summary>
        public Key(int totalKey)
        {
            if (totalKey < 0 || totalKey >= 2 * MINOR_OFFSET)
            {
                KeyValue = -1;
                IsMinor = false;
            }
            else
            {
                IsMinor = totalKey >= MINOR_OFFSET;
                KeyValue = IsMinor ? totalKey - MINOR_OFFSET : totalKey;
            }
        }

        public Key(int keyValue, bool isMinor)
        {
            KeyValue = keyValue;
            IsMinor = isMinor;
        }

        /// <summary>
        /// The key whose tonic is the chord: its root, minor when the chord is minor. A chord
        /// without a root gives the unknown key.
        /// </summary>
        public Key(Chord chord)
        {
            int root = chord == null ? -1 : chord.RootNote;
            // "B#" and similar are read one code past B; fold them back into range.
            while (root > Chord.B)
            {
                root -= MINOR_OFFSET;
            }
            KeyValue = root < 0 ? -1 : root;
            IsMinor = KeyValue >= 0 && chord.IsMinor;
        }

        public Key(Key other)
        {
            KeyValue = other.KeyValue;
            IsMinor = other.IsMinor;
        }

        public int KeyValue { get; set; }

        public bool IsMinor { get; set; }

        public bool IsKnown => KeyValue >= 0 && KeyValue <= Chord.B;

        public int TotalKey => IsKnown ? KeyValue + (IsMinor ? MINOR_OFFSET : 0) : -1;

        /// <summary>
        /// The root code of this key moved by steps semitones (negative goes down), spelled with
        /// sharps or flats. Zero steps keeps the key's own spelling; the unknown key gives -1.
        /// </summary>
        public int Transpose(int steps, bool useSharps)
        {
            if (!IsKnown)
            {
                return -1;
            }
            if (steps == 0)
            {
                return KeyValue;
            }
            int index = (Chord.INDEX_LOOKUP[KeyValue] + steps) % 12;
            if (index < 0)
            {
                index += 12;
            }
            return useSharps ? Chord.SHARP_LOOKUP[index] : Chord.FLAT_LOOKUP[index];
        }

        /// <summary>
        /// The key's name in standard letters, e.g. "G", "Bb" or "F#m"; empty for the unknown key.
        /// </summary>
        public override string ToString()
        {
            if (!IsKnown)
            {
                return "";
            }
            return Chord.GetRootNoteStr((sbyte)KeyValue, true, 0) + (IsMinor ? "m" : "");
        }

        /// <summary>
        /// Guesses the key of a song from all of its chords. Every major and minor key is scored:
        /// a chord whose root and quality belong to the key's scale counts one point (the tonic two,
        /// the fourth and fifth degrees one and a half), a root of the scale with another quality a
        /// quarter, a root outside the scale loses half a point; a song that starts or ends on the
        /// tonic chord gets two extra points for each. The best score wins, a major key over its
        /// relative minor on a tie. No chords gives C major. The tonic is spelled as the song
        /// spells it where a chord has that root, otherwise in the usual way for that key.
        /// </summary>
        public static Key FindKey(List<Chord> chords)
        {
            List<Chord> usable = new List<Chord>();
            if (chords != null)
            {
                foreach (Chord chord in chords)
                {
                    if (chord != null && chord.RootNote >= 0 && !chord.BaseChordOnly)
                    {
                        usable.Add(chord);
                    }
                }
            }
            if (usable.Count == 0)
            {
                return new Key(Chord.C, false);
            }

            double bestScore = double.MinValue;
            int bestTonic = 0;
            bool bestMinor = false;
            for (int minor = 0; minor < 2; minor++)
            {
                for (int tonic = 0; tonic < 12; tonic++)
                {
                    double score = ScoreKey(usable, tonic, minor == 1);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestTonic = tonic;
                        bestMinor = minor == 1;
                    }
                }
            }

            sbyte spelled = (bestMinor ? MINOR_SPELLING : MAJOR_SPELLING)[bestTonic];
            foreach (Chord chord in usable)
            {
                if (Semitone(chord) == bestTonic)
                {
                    spelled = Normalize(chord.RootNote);
                    break;
                }
            }
            return new Key(spelled, bestMinor);
        }

        // Chord quality used for scoring: 0 major, 1 minor, 2 diminished.
        private static int Quality(Chord chord)
        {
            if (chord.IsDiminished())
            {
                return 2;
            }
            return chord.IsMinor ? 1 : 0;
        }

        private static sbyte Normalize(sbyte root)
        {
            while (root > Chord.B)
            {
                root -= MINOR_OFFSET;
            }
            return root;
        }

        private static int Semitone(Chord chord)
        {
            return Chord.INDEX_LOOKUP[Normalize(chord.RootNote)];
        }

        private static double ScoreKey(List<Chord> chords, int tonic, bool minor)
        {
            // Scale degrees as semitones above the tonic with the triad quality on each, and the
            // weight of a match on that degree.
            int[] degrees = minor ? new[] { 0, 2, 3, 5, 7, 7, 8, 10 } : new[] { 0, 2, 4, 5, 7, 9, 11 };
            int[] qualities = minor ? new[] { 1, 2, 0, 1, 1, 0, 0, 0 } : new[] { 0, 1, 1, 0, 0, 1, 2 };
            double[] weights = minor ? new[] { 2.0, 1.0, 1.0, 1.5, 1.0, 1.5, 1.0, 1.0 } : new[] { 2.0, 1.0, 1.0, 1.5, 1.5, 1.0, 1.0 };

            double score = 0;
            foreach (Chord chord in chords)
            {
                int interval = (Semitone(chord) - tonic + 12) % 12;
                int quality = Quality(chord);
                double best = -0.5;
                for (int d = 0; d < degrees.Length; d++)
                {
                    if (degrees[d] != interval)
                    {
                        continue;
                    }
                    double value = qualities[d] == quality ? weights[d] : 0.25;
                    if (value > best)
                    {
                        best = value;
                    }
                }
                score += best;
            }

            int tonicQuality = minor ? 1 : 0;
            Chord first = chords[0];
            Chord last = chords[chords.Count - 1];
            if (Semitone(first) == tonic && Quality(first) == tonicQuality)
            {
                score += 2;
            }
            if (Semitone(last) == tonic && Quality(last) == tonicQuality)
            {
                score += 2;
            }
            // A minor key must beat its relative major outright.
            if (minor)
            {
                score -= 0.01;
            }
            return score;
        }
    }
}
