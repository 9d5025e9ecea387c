using System.Collections.Generic;

namespace SelbeVel
{
    /// <summary>
    /// One database write recorded by SQLiteDatabase while CacheCommands is on, so it can be
    /// replayed on the tablet (SocketConnector sends the cached list over the socket).
    /// Inserts carry Keys/Values and the row id they produced; updates carry Keys/Values and a
    /// WHERE clause; deletes carry only the WHERE clause.
    /// </summary>
    public class CachedSqlCommand
    {
        /// <summary>
        /// The kind of write. The number is sent over the socket as an int, so the values must
        /// not change. The upper-case names are aliases used by the companion app.
        /// </summary>
        public enum SqlType
        {
            Insert = 0,
            Update = 1,
            Delete = 2,

            INSERT = Insert,
            UPDATE = Update
        }

        public CachedSqlCommand(SqlType type)
        {
            CommandType = type;
        }

        public SqlType CommandType { get; private set; }

        public string Table { get; set; }

        /// <summary>
        /// Column names, parallel to Values.
        /// </summary>
        public List<string> Keys { get; } = new List<string>();

        /// <summary>
        /// Column values, parallel to Keys.
        /// </summary>
        public List<object> Values { get; } = new List<object>();

        /// <summary>
        /// The row id an insert produced; -1 for other commands or before the insert ran.
        /// </summary>
        public long InsertedId { get; set; } = -1;

        /// <summary>
        /// The WHERE clause without the keyword, with ? placeholders; null or empty for none.
        /// </summary>
        public string Where { get; set; }

        /// <summary>
        /// The values bound to the ? placeholders of Where, in order.
        /// </summary>
        public List<string> WhereArgs { get; } = new List<string>();
    }
}
