/*
 * Records one recent-items entry pointing either to a song or to a setlist, with Type telling
 * which reference was filled.
 */
using System;

namespace SelbeVel
{
    public class RecentEntry
    {
        /// <summary>
        /// Each constructor sets the matching type and leaves the other reference null.
        /// </summary>
        public static int RECENT_TYPE_SONG = 0;
        public static int RECENT_TYPE_SETLIST = 1;

        public int _id;
        public Song _song;
        public Setlist _setlist;
        public int _type = RECENT_TYPE_SONG;

        public RecentEntry(int id, Song song)
        {
            _id = id;
            _song = song;
            _type = RECENT_TYPE_SONG;
        }

        public RecentEntry(int id, Setlist setlist)
        {
            _id = id;
            _setlist = setlist;
            _type = RECENT_TYPE_SETLIST;
        }

        public int Id { set { _id = value; } get { return _id; } }
        public Song Song { set { _song = value; } get { return _song; } }
        public Setlist Setlist { set { _setlist = value; } get { return _setlist; } }
        public int Type { set { _type = value; } get { return _type; } }
    }
}
