/*
 * Wraps a single SQLite connection in a mobile-style database API. OpenOrCreateDatabase opens the
 * file first. Query, Insert, Update and Delete then assemble SQL text from their pieces and bind
 * values to ? placeholders in the order the parameters are added. When CacheCommands is set, each
 * insert, update or delete is also recorded in the shared CachedCommands list under a lock.
 * Transactions are one level deep and are tracked by _lastTransaction and _transactionSuccessful.
 * Most methods swallow exceptions and report failure through a return value such as false, null,
 * -1, 0 or an empty Cursor.
 */
namespace SelbeVel
{
    using System;
    using System.IO;

    using System.Text;
    using System.Data.SQLite;
    using System.Data.Common;
using System.Data;
    using System.Collections.Generic;

    public class SQLiteDatabase
    {
        /// <summary>
        /// The one connection every command runs on; it stays null until OpenOrCreateDatabase gets
        /// as far as creating it.
        /// </summary>
        protected SQLiteConnection _conn;

        /// <summary>
        /// The currently open transaction, or null when there is none; a non-null value also makes
        /// BeginTransaction ignore further calls.
        /// </summary>
        protected SQLiteTransaction _lastTransaction;
        /// <summary>
        /// Set by SetTransactionSuccessful and read by EndTransaction to choose between commit and
        /// rollback; reset after each EndTransaction.
        /// </summary>
        protected bool _transactionSuccessful;

        /// <summary>
        /// When true, Insert, Update and Delete each append a CachedSqlCommand describing the
        /// change to CachedCommands.
        /// </summary>
        public bool CacheCommands { get; set; }


        /// <summary>
        /// Written under lock(CachedCommands), so any other code touching the list needs the same
        /// lock to stay consistent with concurrent writes.
        /// </summary>
        public List<CachedSqlCommand> CachedCommands { get; set; } = new List<CachedSqlCommand>();

        public SQLiteDatabase()
        {

        }
        public bool IsOpen
        {
            get
            {
                // A connection object that exists but is closed or broken reports false.
                return _conn != null && _conn.State == ConnectionState.Open;
            }
        }

        public void Close()
        {
            _conn.Close();
        }
        /// <summary>
        /// Copies the live main database into a new connection on backupPath using SQLite's online
        /// backup; returns false if no connection exists yet or any step throws.
        /// </summary>
        public bool Backup(string backupPath)
        {
            if (_conn == null)
            {
                return false;
            }
            try
            {
                var backupDB = new SQLiteConnection("Data Source=" + backupPath);
                backupDB.Open();
                // A page count of -1 copies every page in a single step.
                _conn.BackupDatabase(backupDB, "main", "main", -1, null, -1);
                backupDB.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns true when the connection opened, and false on any exception.
        /// </summary>
        public bool OpenOrCreateDatabase(string path, int version, bool isNook)
        {
            // Existence is checked before CreateFile, because afterwards the file always exists;
            // the flag decides whether the version gets stamped.
            bool runCreateSql = !System.IO.File.Exists(path);
            try
            {
                if (runCreateSql)
                {
                    SQLiteConnection.CreateFile(path);
                    
                }
                _conn = new SQLiteConnection("Data Source=" + path);
                _conn.Open();
                if (isNook)
                {
                    AddNookPragma();
                }
                if (runCreateSql)
                {
                    new SQLiteCommand("PRAGMA user_version=" + version.ToString(), _conn).ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public void AddNookPragma()
        {
            try
            {
                // Asks SQLite to checkpoint the write-ahead log whenever it reaches one page; any
                // failure is ignored.
                new SQLiteCommand("PRAGMA wal_autocheckpoint=1", _conn).ExecuteNonQuery();
                return;
            }
            catch (Exception)
            {
                return;
            }
        }
        public int GetVersion()
        {
            try
            {
                return (int)(Int64)new SQLiteCommand("PRAGMA user_version", _conn).ExecuteScalar();
            }
            catch (SQLiteException)
            {
            }
            return 0;

        }

        /// <summary>
        /// Errors are swallowed, so the caller cannot tell whether the statement ran.
        /// </summary>
        public void ExecSQL(string sql)
        {
            try
            {
                new SQLiteCommand(sql, _conn).ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null both when the statement fails and when it yields no row.
        /// </summary>
        public object ExecuteScalar(String sql)
        {
            try
            {
                return new SQLiteCommand(sql, _conn).ExecuteScalar();
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Builds a SELECT from the given clauses, pasted verbatim and skipped when null. For
        /// example, columns {"id","name"}, tables "books", selection "id=?" and orderBy "name" give
        /// "SELECT id,name FROM books WHERE id=? ORDER BY name". The result is never null: on
        /// failure a Cursor wrapping null comes back.
        /// </summary>
        public Cursor Query(string tables, string[] columns, string selection, string[] selectionArgs,
            string groupBy, string having, string orderBy, string limit = null)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("SELECT ");
                if (columns != null && columns.Length > 0)
                {
                    bool first = true;
                    foreach (string col in columns)
                    {
                        if (!first)
                        {
                            sb.Append(',');
                        }
                        first = false;
                        sb.Append(col);
                    }
                }
                else
                {
                    // An empty or null column array selects all columns.
                    sb.Append("* ");
                }
                sb.Append(" FROM ");
                sb.Append(tables);
                if (selection != null)
                {
                    sb.Append(" WHERE ");
                    sb.Append(selection);
                }
                if (groupBy != null)
                {
                    sb.Append(" GROUP BY ");
                    sb.Append(groupBy);
                }
                if (having != null)
                {
                    sb.Append(" HAVING ");
                    sb.Append(having);
                }
                if (orderBy != null)
                {
                    sb.Append(" ORDER BY ");
                    sb.Append(orderBy);
                }
                if (limit != null)
                {
                    sb.Append(" LIMIT ");
                    sb.Append(limit);
                }
                var selectCommand = new SQLiteCommand(sb.ToString(), _conn);
                if (selectionArgs != null)
                {
                    for (var i = 0; i < selectionArgs.Length; i++)
                    {
                        // Each selectionArgs entry fills the next ? in the built text, by
                        // position.
                        selectCommand.Parameters.AddWithValue("param " + i.ToString(), selectionArgs[i]);
                    }
                }
                var reader = selectCommand.ExecuteReader();
                if (reader != null)
                {
                    return new Cursor(reader);
                }
            }
            catch (Exception)
            {
            }
            return new Cursor(null);
        }


        /// <summary>
        /// The column list comes from values.RowsToString, and one ? is emitted per values.Count;
        /// the parameters come from enumerating values.Table, so all three must yield the columns
        /// in the same order. For example, two values give "VALUES (?,?)". Returns the new rowid,
        /// or -1 on any error.
        /// </summary>
        public long Insert(string table, string nullColumnHack, ContentValues values)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("INSERT INTO ");
                sb.Append(table);

                sb.Append('(');
                sb.Append(values.RowsToString());
                sb.Append(')');

                sb.Append(" VALUES (");
                for (var i = 0; i < values.Count; i++)
                {
                    sb.Append(i > 0 ? ",?" : "?");
                }
                sb.Append(')');

                CachedSqlCommand cachedCommand = null;
                if (CacheCommands)
                {
                    cachedCommand = new CachedSqlCommand(CachedSqlCommand.SqlType.Insert);
                    cachedCommand.Table = table;
                }
                var insertCommand = new SQLiteCommand(sb.ToString(), _conn);
                var i2 = 0;
                foreach (KeyValuePair<string, object> val in values.Table)
                {
                    if (CacheCommands)
                    {
                        cachedCommand.Keys.Add(val.Key);
                        cachedCommand.Values.Add(val.Value);
                    }
                    insertCommand.Parameters.AddWithValue("param" + i2.ToString(), val.Value);
                    i2++;
                }
                insertCommand.ExecuteNonQuery();
                // Rowid of the row just inserted on this connection.
                var id = _conn.LastInsertRowId;
                if (CacheCommands)
                {
                    cachedCommand.InsertedId = id;
                    // The cache entry is added only after the insert has executed, so it carries
                    // the real rowid.
                    lock (CachedCommands)
                    {
                        CachedCommands.Add(cachedCommand);
                    }
                    return cachedCommand.InsertedId;
                }
                return id;
            }
            catch (Exception)
            {
            }
            return -1;
        }
        /// <summary>
        /// Builds "UPDATE table SET a=?,b=? WHERE ..." and binds the values first, then whereArgs,
        /// matching placeholder order. For example, keys title and author with where "id=?" and
        /// args {"7"} bind title, author, "7". Returns rows changed, or -1 on error.
        /// </summary>
        public int Update(string table, ContentValues values, string whereClause, string[] whereArgs)
        {
            try
            {
                var sb = new StringBuilder(120);
                sb.Append("UPDATE ");
                sb.Append(table);
                sb.Append(" SET ");
                int i = 0;
                foreach (string colName in values.KeySet())
                {
                    sb.Append((i > 0) ? "," : "");
                    sb.Append(colName);
                    sb.Append("=?");
                    i++;
                }
                // A null or empty whereClause updates every row of the table.
                if (!string.IsNullOrEmpty(whereClause))
                {
                    sb.Append(" WHERE ");
                    sb.Append(whereClause);
                }

                CachedSqlCommand cachedCommand = null;
                if (CacheCommands)
                {
                    cachedCommand = new CachedSqlCommand(CachedSqlCommand.SqlType.Update);
                    cachedCommand.Table = table;
                    cachedCommand.Where = whereClause;
                    // Where-args are kept only when there is a where clause to apply them to.
                    if (!string.IsNullOrEmpty(whereClause) && whereArgs != null && whereArgs.Length > 0)
                    {
                        cachedCommand.WhereArgs.AddRange(whereArgs);
                    }
                    lock (CachedCommands)
                    {
                        CachedCommands.Add(cachedCommand);
                    }
                }

                var updateCommand = new SQLiteCommand(sb.ToString(), _conn);
                i = 1;
                foreach (KeyValuePair<string, object> val in values.Table)
                {
                    if (CacheCommands)
                    {
                        cachedCommand.Keys.Add(val.Key);
                        cachedCommand.Values.Add(val.Value);
                    }
                    updateCommand.Parameters.AddWithValue("param" + i.ToString(), val.Value);
                    i++;
                }
                if (whereArgs != null)
                {
                    for (int i2 = 0; i2 < whereArgs.Length; i2++)
                    {
                        updateCommand.Parameters.AddWithValue("param" + i.ToString(), whereArgs[i2]);
                        i++;
                    }
                }
                var j = updateCommand.ExecuteNonQuery();
                return j;
            }
            catch (Exception)
            {
            }
            return -1;
        }

        /// <summary>
        /// Deletes the rows matching whereClause, or every row when it is null or empty. Returns
        /// the count removed; an error also returns 0, which looks the same as no match.
        /// </summary>
        public int Delete(string table, string whereClause, string[] whereArgs)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("DELETE FROM ");
                sb.Append(table);
                if (!string.IsNullOrEmpty(whereClause))
                {
                    sb.Append(" WHERE ");
                    sb.Append(whereClause);
                }
                CachedSqlCommand cachedCommand = null;
                if (CacheCommands)
                {
                    cachedCommand = new CachedSqlCommand(CachedSqlCommand.SqlType.Delete);
                    cachedCommand.Table = table;
                    cachedCommand.Where = whereClause;
                    if (!string.IsNullOrEmpty(whereClause) && whereArgs != null && whereArgs.Length > 0)
                    {
                        cachedCommand.WhereArgs.AddRange(whereArgs);
                    }
                    lock (CachedCommands)
                    {
                        CachedCommands.Add(cachedCommand);
                    }
                }

                var deleteCommand = new SQLiteCommand(sb.ToString(), _conn);
                if (whereArgs != null)
                {
                    for (var i = 0; i < whereArgs.Length; i++)
                    {
                        deleteCommand.Parameters.AddWithValue("param" + i.ToString(), whereArgs[i]);
                    }
                }

                var j = deleteCommand.ExecuteNonQuery();
                return j;
            }
            catch (Exception)
            {
            }
            return 0;
        }
        /// <summary>
        /// Only one transaction is open at a time; a nested Begin is ignored, so the inner caller's
        /// EndTransaction commits or rolls back all the outer work too.
        /// </summary>
        public void BeginTransaction()
        {
            if (_lastTransaction != null)
            {
                return;
            }
            _lastTransaction = _conn.BeginTransaction();
        }
        public bool InTransaction()
        {
            return _lastTransaction != null;
        }
        /// <summary>
        /// Ignored without an open transaction, so the flag cannot carry into a later transaction.
        /// </summary>
        public void SetTransactionSuccessful()
        {
            if (_lastTransaction == null)
            {
                return;
            }
            _transactionSuccessful = true;

        }
        /// <summary>
        /// Commits only if SetTransactionSuccessful was called since Begin, and otherwise rolls
        /// back. Both fields are cleared so the next Begin starts fresh.
        /// </summary>
        public void EndTransaction()
        {
            if (_lastTransaction != null)
            {
                if (_transactionSuccessful)
                {
                    _lastTransaction.Commit();
                }
                else
                {
                    _lastTransaction.Rollback();
                }
                _lastTransaction = null;
                _transactionSuccessful = false;
            }
        }
    }
}
