namespace SelbeVel
{
    //This class holds all db values (tables and columns) needed to insert, update, and save custom groups to the database.
    public class DbColumnList
    {
        /// <summary>
        /// The six names are passed in this order: group table, its value column, its id column,
        /// the song link table, its group id column, its song id column.
        /// </summary>
        public DbColumnList(string table, string value, string id, string songsTable, string songsGroupId, string songsId)
        {
            GROUP_TABLE = table;
            GROUP_VALUE = value;
            GROUP_ID = id;
            GROUP_SONGS_TABLE = songsTable;
            GROUP_SONGS_GROUP_ID = songsGroupId;
            GROUP_SONGS_SONG_ID = songsId;
        }

        public string GROUP_TABLE;
        public string GROUP_VALUE;
        public string GROUP_ID;
        public string GROUP_SONGS_TABLE;
        public string GROUP_SONGS_GROUP_ID;
        public string GROUP_SONGS_SONG_ID;
    }
}
