/*
 * Turns a page-order string of 1-based pages and ranges, such as "1-3,5", into a list of 0-based
 * pages, here 0,1,2,4, and can turn that list back into text. SetPageOrder builds the list and the
 * validity flag, and IsValidPageOrder checks a string without keeping anything. RebuildString
 * regenerates the text after SetPage edits. GetPage maps a position in the order to its page.
 * GetInstance and GetInstanceIndex translate between a position and which repeat of its page it
 * is, since a page may appear more than once.
 */
using System;
using System.Collections.Generic;

namespace SelbeVel
{
   public class CustomPageOrder
   {
      public CustomPageOrder(string pages)
      {
         SetPageOrder(pages);
      }

      /// <summary>
      /// Shares the immutable order string and copies the page list, so SetPage on the copy leaves
      /// the source intact.
      /// </summary>
      public CustomPageOrder(CustomPageOrder order)
      {
         _order = order._order;
         _pages = new List<int>(order._pages);
         _isValid = order._isValid;
      }

      public void SetPageOrder(string pages)
      {
         // An empty string keeps the previous list, text and flag. Coming from the string
         // constructor, that leaves an empty list, a null order and IsValid false.
         if (pages.Length == 0)
         {
            return;
         }

         _pages.Clear(); ;
         _isValid = false;
         try
         {
            _order = pages;
            // The splits drop empty pieces, so "1,,2" gives pages 0 and 1, and both "5-" and "-5"
            // become the single page 5, stored as 4.
            string[] ranges = pages.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string range in ranges)
            {
               string[] subRange = range.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
               // With more than two numbers, as in "1-2-3", only the first two are used.
               if (subRange.Length > 1)
               {
                  try
                  {
                     int start = int.Parse(subRange[0].Trim()) - 1;
                     int end = int.Parse(subRange[1].Trim()) - 1;
                     // A range that reaches page 0 or below marks the order invalid and stops,
                     // leaving the pages added so far in the list.
                     if (start < 0 || end < 0)
                     {
                        _isValid = false;
                        return;
                     }

                     if (start == end)
                     {
                        _pages.Add(start);
                     }
                     else
                     {
                        // Reversed ranges still add pages in ascending order: "3-1" adds 0, 1 and
                        // 2.
                        int low = Math.Min(start, end);
                        int max = Math.Max(start, end);
                        for (int i = low; i <= max; i++)
                        {
                           _pages.Add(i);
                        }
                     }
                  }

                  catch (Exception)
                  {
                     _isValid = false;
                     return;
                  }
               }
               else
               {
                  // Parse failures here, such as "a" or a number beyond int range, mark the order
                  // invalid.
                  try
                  {
                     int page = int.Parse(subRange[0].Trim()) - 1;
                     _pages.Add(page);
                  }

                  catch (Exception)
                  {
                     _isValid = false;
                     return;
                  }
               }
            }

            // Reached only when every piece parsed; _order is already set by this point, which
            // RebuildString needs for its buffer size.
            _isValid = true;
         }

         catch (Exception)
         {
         }
      }

      /// <summary>
      /// Validator method
      /// </summary>
      /// <param name="pages"></param>
      /// <returns></returns>
      public static bool IsValidPageOrder(string pages)
      {
         // Rejects any page below 1, whether single or part of a range, so "2-0" gives false.
         if (pages.Length == 0)
         {
            return false;
         }

         try
         {
            string[] ranges = pages.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string range in ranges)
            {
               string[] subRange = range.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
               if (subRange.Length > 1)
               {
                  try
                  {
                     int start = int.Parse(subRange[0].Trim()) - 1;
                     if (start < 0)
                     {
                        return false;
                     }

                     int end = int.Parse(subRange[1].Trim()) - 1;
                     if (end < 0)
                     {
                        return false;
                     }
                  }

                  catch (Exception)
                  {
                     return false;
                  }
               }
               else
               {
                  try
                  {
                     int page = int.Parse(subRange[0].Trim()) - 1;
                     if (page < 0)
                     {
                        return false;
                     }
                  }

                  catch (Exception)
                  {
                     return false;
                  }
               }
            }
         }

         catch (Exception)
         {
            return false;
         }

         return true;
      }

      public int PageCount { get { return _pages.Count; } }

      public int this[int index]
      {
         get { return GetPage(index); }
      }

      /// <summary>
      /// Returns the mapped page at the given index.  Index is 0-based, page returned is 0-based
      /// </summary>
      /// <param name="index"></param>
      /// <returns></returns>
      public int GetPage(int index)
      {
         if (index < 0 || index >= _pages.Count)
         {
            return -1;
         }
         return _pages[index];
      }

      /// <summary>
      /// Sets the page at the given index<br></br>
      /// If rebuildstring is true, this will also rebuild the string so ToString will return a new valid page order
      /// </summary>
      /// <param name="index"></param>
      /// <param name="page"></param>
      /// <param name="rebuildstring"></param>
      /// <returns></returns>
      public bool SetPage(int index, int page, bool rebuildstring)
      {
         // The page is expected to be 0-based, so a negative value is rejected.
         if (index < 0 || index >= _pages.Count || page < 0)
         {
            return false;
         }

         _pages[index] = page;           // page is 0-based
         // With rebuildstring false the result is true; otherwise it is RebuildString's result,
         // which is false when the order is invalid.
         return rebuildstring == false || RebuildString();
      }

      public bool RebuildString()
      {
         if (_isValid == false)
         {
            return false;
         }

         // Trace for pages 0,1,2,4: writes "1", adds a dash at page 1, adds nothing at page 2,
         // then at page 4 closes the range with "3" and adds ",5", giving "1-3,5".
         System.Text.StringBuilder sb = new System.Text.StringBuilder(_order.Length);
         bool rangeadded = false;

         for (int i = 0; i < _pages.Count; i++)
         {
            if (i == 0)
            {
               sb.Append(_pages[i] + 1);
            }
            else
            {
               int page = _pages[i];
               int lastPage = _pages[i - 1];
               // Only ascending steps of one join a range, so pages 2,1,0 rebuild as "3,2,1" and
               // repeated pages stay separate entries.
               if (page - lastPage == 1)
               {
                  // sequence
                  if (rangeadded == false)
                  {
                     sb.Append("-");
                     rangeadded = true;
                  }
                  // A run that reaches the end of the list is closed here, because no later gap
                  // would close it.
                  if (i + 1 == _pages.Count)
                  {
                     // last one in the list
                     sb.Append(page + 1);
                  }
               }
               else
               {
                  // not sequence
                  if (rangeadded == true)
                  {
                     sb.Append(lastPage + 1);
                     rangeadded = false;
                  }

                  sb.Append(",");
                  sb.Append(page + 1);
               }
            }
         }

         _order = sb.ToString();
         return true;
      }

      public bool IsValid
      {
         get { return _isValid; }
      }

      public override string ToString()
      {
         return _order;
      }

      public bool Contains(int page)
      {
         return _pages.Contains(page);
      }

      /// <summary>
      /// Appends to results without clearing it; the indexes found are 0-based positions in the
      /// order.
      /// </summary>
      public void FindMappedIndexes(int page, List<int> results)
      {
         for (int i = 0; i < _pages.Count; i++)
         {
            if (_pages[i] == page)
            {
               results.Add(i);
            }
         }
      }

      public string Order
      {
         get { return _order; }
      }

      public void TrimList()
      {
         _pages.TrimExcess();
      }

      public int GetInstance(int page)
      {
         // The argument is a position in the order. The result is how many times that position's
         // page occurs from position 0 up to it, so for order 0,1,0,2 position 2 maps to page 0
         // and gives 2.
         int mapped = GetPage(page);
         if (mapped < 0)
         {
            return -1;
         }

         int count = 0;
         for (int i = 0; i <= page; i++)
         {
            if (_pages[i] == mapped)
            {
               count++;
            }
         }

         return count;
      }

      public int GetInstanceIndex(int actualPage, int count)
      {
         // Inverse of GetInstance: for order 0,1,0,2, page 0 with count 2 returns position 2, and
         // a count above the number of occurrences returns -1.
         if (actualPage < 0 || count <= 0)
         {
            return -1;
         }

         int total = 0;
         for (int i = 0; i < _pages.Count; i++)
         {
            if (_pages[i] == actualPage)
            {
               total++;
               if (total == count)
               {
                  return i;
               }
            }
         }

         return -1;
      }

      #region Data

      private bool _isValid;
      private string _order;

      private List<int> _pages = new List<int>();

      #endregion

   }

}
