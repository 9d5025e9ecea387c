/*
 * Describes a file by its path, its source (internal storage or SD card) and its content type,
 * with true/false checks over both. A path's type is derived from its extension through a
 * case-insensitive table that is built on first use and shared by every instance. The public
 * constructors and SetPath turn a null path into an empty string, so Name receives "" rather than
 * null. A deletion flag can also be set on each instance.
 */
using System.Collections.Generic;

namespace SelbeVel
{
    //This class represents a file which can live on the tablet (internal) or an external SD card. It stores the type of file as well.
    public class FilePath
    {
        /// <summary>
        /// -1 marks an unknown source. IsInvalid checks for it, and it is the default for instances
        /// built through the protected parameterless constructor.
        /// </summary>
        public const int FILE_SOURCE_INVALID = -1;
        public const int FILE_SOURCE_INTERNAL = 0;
        public const int FILE_SOURCE_SD = 1;

        /// <summary>
        /// Type codes are stored as plain ints. FILE_TYPE_INVALID is the default and is what
        /// DetermineFileType returns for an unmapped extension.
        /// </summary>
        public const int FILE_TYPE_INVALID = -1;
        public const int FILE_TYPE_IMAGE = 0;
        public const int FILE_TYPE_PDF = 1;
        public const int FILE_TYPE_TEXT = 2;
        public const int FILE_TYPE_CHORD_PRO = 3;
        public const int FILE_TYPE_BLANK = 5; // Setlist only.
        public const int FILE_TYPE_AUDIO = 6;
        public const int FILE_TYPE_FREEHAND = 7;
        public const int FILE_TYPE_TIFF = 8;
        public const int FILE_TYPE_OPENSONG = 9;

        protected string _path;
        protected int _source = FILE_SOURCE_INVALID;
        protected int _type = FILE_TYPE_INVALID;
        protected bool _flaggedForDeletion;

        private static Dictionary<string, int> _fileTypeMap;

        protected FilePath() { }

        public FilePath(string path, int source, int fileType)
        {
            _path = path;
            _source = source;
            _type = fileType;

            if (_path == null)
                _path = "";
        }

        /// <summary>
        /// Copies the path, source and type only. The deletion flag is not copied, so the new
        /// instance starts unflagged.
        /// </summary>
        public FilePath(FilePath path)
        {
            _path = path._path;
            _source = path._source;
            _type = path._type;

            if (_path == null)
                _path = "";
        }

        public static int DetermineFileType(string path)
        {
            int fileType = FILE_TYPE_INVALID;
            string extension = CommonUtils.GetExtension(path);

            // An empty extension is treated as invalid without consulting the map.
            if (extension.Length == 0)
                return fileType;

            // On a miss, TryGetValue sets fileType to 0, which equals FILE_TYPE_IMAGE. The final
            // return therefore uses FILE_TYPE_INVALID explicitly rather than fileType.
            if (FileTypeMap.TryGetValue(extension, out fileType))
                return fileType;

            return FILE_TYPE_INVALID;
        }

        public int Source
        { get { return _source; } }

        public int FileType
        { get { return _type; } }

        public bool IsInternal
        { get { return _source == FILE_SOURCE_INTERNAL; } }

        public bool IsSd
        { get { return _source == FILE_SOURCE_SD; } }

        /// <summary>
        /// Only the source is tested, so a FilePath with a valid source but an invalid type is not
        /// reported as invalid.
        /// </summary>
        public bool IsInvalid
        { get { return _source == FILE_SOURCE_INVALID; } }

        public bool IsBlank
        { get { return _type == FILE_TYPE_BLANK; } }

        public bool IsPdf
        { get { return _type == FILE_TYPE_PDF; } }

        public bool IsImage
        { get { return _type == FILE_TYPE_IMAGE; } }

        public bool IsText
        { get { return _type == FILE_TYPE_TEXT; } }

        public bool IsChordPro
        { get { return _type == FILE_TYPE_CHORD_PRO; } }

        /// <summary>
        /// Text-based means plain text and ChordPro only; OpenSong and freehand types are not
        /// included.
        /// </summary>
        public bool IsTextBased
        { get { return IsText || IsChordPro; } }

        /// <summary>
        /// Unlike the constructors and SetPath, this setter stores the value exactly as given,
        /// including null.
        /// </summary>
        public virtual string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public void SetPath(string path, int source, int fileType)
        {
            _path = path;
            _source = source;
            _type = fileType;

            if (_path == null)
                _path = "";
        }

        public string Name // File name only.
        {
            get
            {
                // Blank entries report an empty name whatever path is stored.
                if (!IsBlank)
                    return CommonUtils.GetFileName(_path);
                return "";
            }
        }

        public bool FlaggedForDeletion
        {
            get { return _flaggedForDeletion; }
            set { _flaggedForDeletion = value; }
        }

        private static Dictionary<string, int> FileTypeMap
        {
            get
            {
                if (_fileTypeMap == null)
                {
                    // Keys are extensions without a leading dot, compared with OrdinalIgnoreCase,
                    // so "PDF" and "pdf" both map to FILE_TYPE_PDF.
                    _fileTypeMap = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

                    //PDFs
                    _fileTypeMap["pdf"] = FILE_TYPE_PDF;

                    //Images
                    _fileTypeMap["png"] = FILE_TYPE_IMAGE;
                    _fileTypeMap["jpg"] = FILE_TYPE_IMAGE;
                    _fileTypeMap["jpeg"] = FILE_TYPE_IMAGE;
                    _fileTypeMap["gif"] = FILE_TYPE_IMAGE;
                    _fileTypeMap["bmp"] = FILE_TYPE_IMAGE;
                    _fileTypeMap["webp"] = FILE_TYPE_IMAGE; //"image/webp"

                    //Text
                    _fileTypeMap["txt"] = FILE_TYPE_TEXT;

                    //ChordPro
                    _fileTypeMap["cho"] = FILE_TYPE_CHORD_PRO;
                    _fileTypeMap["crd"] = FILE_TYPE_CHORD_PRO;
                    _fileTypeMap["chordpro"] = FILE_TYPE_CHORD_PRO;
                    _fileTypeMap["chopro"] = FILE_TYPE_CHORD_PRO;
                    _fileTypeMap["pro"] = FILE_TYPE_CHORD_PRO;

                    //Audio and Video
                    _fileTypeMap["mp3"] = FILE_TYPE_AUDIO;
                    // Video containers such as mp4 and mkv share FILE_TYPE_AUDIO with the audio
                    // formats.
                    _fileTypeMap["mp4"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["m4a"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["aac"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["flac"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["ogg"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["mkv"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["3gp"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["ts"] = FILE_TYPE_AUDIO;

                    //Ringtones
                    _fileTypeMap["mid"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["xmf"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["mxmf"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["rtttl"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["rtx"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["ota"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["imy"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["wav"] = FILE_TYPE_AUDIO;
                    _fileTypeMap["mkv"] = FILE_TYPE_AUDIO;

                    //Freehand 
                    _fileTypeMap["fh"] = FILE_TYPE_FREEHAND;

                    //OpenSong
                    _fileTypeMap["bin"] = FILE_TYPE_OPENSONG;

                    //TIFF
                    _fileTypeMap["tif"] = FILE_TYPE_TIFF;
                    _fileTypeMap["tiff"] = FILE_TYPE_TIFF;
                }

                return _fileTypeMap;
            }
        }
    }
}
