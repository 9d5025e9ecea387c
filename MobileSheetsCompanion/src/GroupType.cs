using SelbeVel;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// The group kinds as SongManager hands them to LibraryDataManager.FindOrCreateGroups; each
    /// value is the matching SongGroup.GROUP_TYPE_* constant.
    /// </summary>
    public enum GroupType
    {
        SETLIST = SongGroup.GROUP_TYPE_SETLISTS,
        COLLECTION = SongGroup.GROUP_TYPE_COLLECTIONS,
        ARTIST = SongGroup.GROUP_TYPE_ARTISTS,
        ALBUM = SongGroup.GROUP_TYPE_ALBUMS,
        GENRE = SongGroup.GROUP_TYPE_GENRES,
        KEY = SongGroup.GROUP_TYPE_KEYS,
        SOURCE_TYPE = SongGroup.GROUP_TYPE_SOURCE_TYPES,
        CUSTOM_GROUP = SongGroup.GROUP_TYPE_CUSTOM_GROUPS,
        COMPOSER = SongGroup.GROUP_TYPE_COMPOSERS,
        SIGNATURE = SongGroup.GROUP_TYPE_SIGNATURES,
        YEAR = SongGroup.GROUP_TYPE_YEARS
    }
}
