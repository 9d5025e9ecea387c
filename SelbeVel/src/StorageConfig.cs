/*
 * Holds file storage preferences in static fields shared by all callers, with properties that read
 * or write them directly. HandleChanges reloads each field from a PreferenceDocument and uses a
 * default for missing keys. The exception is ExternalStorage, which HandleChanges never touches,
 * so that value changes only through its setter.
 */
using Utility;

namespace SelbeVel
{
    /// <summary>
    /// This class is for pulling app preferences.
    /// </summary>
    public class StorageConfig
    {
        public const int FILE_LOCATION_INTERNAL = 0;
        public const int FILE_LOCATION_SD = 1;
        public const int FILE_LOCATION_REMOVABLE = 2;

        protected static bool _manageFiles = true;
        protected static bool _copiedDb = false;
        protected static bool _exposeDb = false;
        protected static bool _deleteOriginalsAfterCopy = false;
        protected static bool _createSubdirectories = true;
        protected static bool _copyAudioFiles = false;
        /// <summary>
        /// Starts as an empty string and keeps its value across HandleChanges calls.
        /// </summary>
        protected static string _externalStorage = "";
        protected static string _storageDir = "";
        

        /// <summary>
        /// Every call overwrites the seven loaded fields, so values set through the properties last
        /// only until the next reload. A missing storage_dir key leaves StorageDir as an empty
        /// string.
        /// </summary>
        public static void HandleChanges(PreferenceDocument prefs)
        {
            _manageFiles = prefs.GetBoolean("manage_files", true);
            _storageDir = prefs.GetString("storage_dir", "");
            _exposeDb = prefs.GetBoolean("expose_database", false);
            _copiedDb = prefs.GetBoolean("copied_db_internally", false);
            _deleteOriginalsAfterCopy = prefs.GetBoolean("delete_after_copy", false);
            _createSubdirectories = prefs.GetBoolean("create_subdirs", true);
            _copyAudioFiles = prefs.GetBoolean("copy_audio_files", false);
        }

        public static string StorageDir
        {
            get { return _storageDir; }
            set { _storageDir = value; }
        }

        /// <summary>
        /// Property values are stored without validation and hold until HandleChanges reads prefs
        /// again.
        /// </summary>
        public static bool ManageFiles
        {
            get { return _manageFiles; }
            set { _manageFiles = value; }
        }

        public static bool CopiedDb
        {
            get { return _copiedDb; }
            set { _copiedDb = value; }
        }

        public static bool ExposeDb
        {
            get { return _exposeDb; }
            set { _exposeDb = value; }
        }

        public static bool DeleteOriginalsAfterCopy
        {
            get { return _deleteOriginalsAfterCopy; }
            set { _deleteOriginalsAfterCopy = value; }
        }

        public static bool CreateSubdirectories
        {
            get { return _createSubdirectories; }
            set { _createSubdirectories = value; }
        }

        public static bool CopyAudioFiles
        {
            get { return _copyAudioFiles; }
            set { _copyAudioFiles = value; }
        }

        public static string ExternalStorage
        {
            get { return _externalStorage; }
            set { _externalStorage = value; }
        }
    }
}
