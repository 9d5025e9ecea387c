using System.Collections.Generic;
using System.Text;

namespace SelbeVel
{
   /// <summary>
   /// This class is used to store a set of column values.
   /// </summary>
   public class ContentValues
   {
      /// <summary>
      /// Column name to value map. Putting a column that already exists overwrites its value rather
      /// than adding a duplicate.
      /// </summary>
      private Dictionary<string, object> _values = new Dictionary<string, object>(8); //set initial dictionary size to avoid constant resizing

      /// <summary>
      /// Adds a value to the set.
      /// </summary>
      /// <param name="row">The name of the row to insert into.</param>
      /// <param name="value">The associated value.</param>
      public void Put(string row, object value)
      {
         _values[row] = value;
      }

      /// <summary>
      /// Removes all values from the set.
      /// </summary>
      public void Clear()
      {
         _values.Clear();
      }

      /// <summary>
      /// Column names joined by commas in dictionary enumeration order, for example "Title,Id". An
      /// empty set gives an empty string.
      /// </summary>
      public string RowsToString()
      {
         StringBuilder sb = new StringBuilder();
         int i = 0;

         foreach (string row in _values.Keys)
         {
            if (i > 0)
            {
               sb.Append(',');
            }

            sb.Append(row);
            i++;
         }

         return sb.ToString();
      }

      /// <summary>
      /// Returns a set of all of the keys.
      /// </summary>
      /// <returns></returns>
      public Dictionary<string, object>.KeyCollection KeySet()
      {
         return _values.Keys;
      }

      public Dictionary<string, object>.ValueCollection Values()
      {
         return _values.Values;
      }

      /// <summary>
      /// The live dictionary is exposed, so changes made through it affect this instance directly.
      /// </summary>
      public Dictionary<string, object> Table { get { return _values; } }

      /// <summary>
      /// Returns the number of values.
      /// </summary>
      /// <returns>the number of values</returns>
      public int Count { get { return _values.Count; } }
   }

}
