/*
 * Wraps a SQLiteDataReader with typed getters. They return 0 or an empty string when the column
 * holds NULL or the cursor is closed, where the underlying reader would throw. MoveToFirst and
 * MoveToNext both just advance the reader, so MoveToFirst lands on the first row only if no row
 * has been read yet. Close and Dispose drop the reader. After that, moves return false, typed
 * getters return their defaults and GetBlob returns null.
 */
using System;
using System.IO;
using System.Data.Common;
using System.Data.SQLite;

namespace SelbeVel
{
   public class Cursor : IDisposable
   {
      public Cursor(SQLiteDataReader reader)
      {
         _reader = reader;
      }

      public void Close()
      {
         // Errors from closing are ignored and the reader is dropped anyway, so a second Close
         // does nothing more.
         try
         {
            _reader?.Close();
         }

         catch (Exception)
         {
         }

         _reader = null;
      }

      public bool MoveToFirst()
      {
         return _reader != null && _reader.Read() == true;
      }

      public bool MoveToNext()
      {
         return _reader != null && _reader.Read() == true;
      }

      public int GetInt(int index)
      {
         if (_reader == null || _reader.IsDBNull(index) == true)
         {
            return 0;
         }

         return _reader.GetInt32(index);
      }

      public float GetFloat(int index)
      {
         if (_reader == null || _reader.IsDBNull(index) == true)
         {
            return 0;
         }

         return _reader.GetFloat(index);
      }

      public double GetDouble(int index)
      {
         if (_reader == null || _reader.IsDBNull(index) == true)
         {
            return 0;
         }

         return _reader.GetDouble(index);
      }

      public string GetString(int index)
      {
         if (_reader == null || _reader.IsDBNull(index) == true)
         {
            return "";
         }
         return _reader.GetString(index);
      }

      public long GetLong(int index)
      {
         if (_reader == null || _reader.IsDBNull(index) == true)
         {
            return 0;
         }
         return _reader.GetInt64(index);
      }

      public byte[] GetBlob(int index)
      {
         if (_reader == null)
         {
            return null;
         }

         // Reads the value in 2048-byte chunks starting at offset dataIndex until GetBytes returns
         // 0. A 5000-byte value takes reads of 2048, 2048 and 904.
         byte[] readBuffer = new byte[2048];  // 2K read buffer
         long bytesRead;
         long dataIndex = 0;
         using (var stream = new MemoryStream())
         {
            while ((bytesRead = _reader.GetBytes(index, dataIndex, readBuffer, 0, readBuffer.Length)) > 0)
            {
               stream.Write(readBuffer, 0, (int)bytesRead);
               dataIndex += bytesRead;
            }

            return stream.ToArray();
         }
      }

      public int GetFieldCount()
      {
         if (_reader == null)
         {
            return 0;
         }

         return _reader.VisibleFieldCount;
      }

      public void Dispose()
      {
         Close();
      }

      private SQLiteDataReader _reader;
   }

}
