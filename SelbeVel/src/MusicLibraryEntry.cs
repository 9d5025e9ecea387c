/*
 * Stores the title, album, artist and file path of one music library item and lets callers read or
 * write any of them by an EntryCategory value, so code can work on a field chosen at run time.
 */
namespace SelbeVel
{
    public class MusicLibraryEntry
    {
        public enum EntryCategory { Title, Album, Artist, FilePath };

        public string Title { get; set; }
        public string Album { get; set; }
        public string Artist { get; set; }
        public string FilePath { get; set; }

        public MusicLibraryEntry()
        {
        }

        public MusicLibraryEntry(string title, string album, string artist, string filePath)
        {
            Title = title;
            Album = album;
            Artist = artist;
            FilePath = filePath;
        }

        /// <summary>
        /// Returns null for an EntryCategory value outside the four named ones.
        /// </summary>
        public string GetCategory(EntryCategory category)
        {
            switch (category)
            {
                case EntryCategory.Title:
                    return Title;
                case EntryCategory.Album:
                    return Album;
                case EntryCategory.Artist:
                    return Artist;
                case EntryCategory.FilePath:
                    return FilePath;
            }

            return null;
        }

        /// <summary>
        /// A value outside the four named categories is ignored.
        /// </summary>
        public void SetCategory(EntryCategory category, string val)
        {
            switch (category)
            {
                case EntryCategory.Title:
                    Title = val;
                    break;
                case EntryCategory.Album:
                    Album = val;
                    break;
                case EntryCategory.Artist:
                    Artist = val;
                    break;
                case EntryCategory.FilePath:
                    FilePath = val;
                    break;
            }
        }
    }
}
