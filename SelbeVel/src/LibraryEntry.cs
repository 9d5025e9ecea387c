/*
 * Holds one library entry's display name, its file and a WPF Visibility flag, with Active starting
 * as Collapsed.
 */
using System.Windows;

namespace SelbeVel
{
    public class LibraryEntry
    {
        #region Properties

        /// <summary>
        /// Returns the field as it is, which stays null until a value is set.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Assigns whenever the field is still null or the new value differs; an equal
                // value leaves the field untouched, so the outcome matches a plain assignment.
                if (_name == null || !_name.Equals(value))
                {
                    _name = value;
                }
            }
        }

        public string File
        {
            get
            {
                return _file;
            }
            set
            {
                if (_file == null || !_file.Equals(value))
                {
                    _file = value;
                }
            }
        }

        public Visibility Active
        {
            get
            {
                return _active;
            }
            set
            {
                if (!_active.Equals(value))
                {
                    _active = value;
                }
            }
        }
        Visibility _active = Visibility.Collapsed;
        string? _name;
        string? _file;
        #endregion
    }
}
