/*
 * Provides one GroupDataManager subclass for each kind of song grouping: collections, albums,
 * artists, composers, years, signatures, keys, a configurable custom group, source types, genres
 * and setlists. Each class only maps the shared base members onto its kind: its names, a fixed id,
 * its group list, its add and delete calls on the library manager, and its own IsColoredFor flag
 * on Song. None holds fields, and every call reads MobileSheetsCommonApp.Instance.Ldm afresh.
 * Callers such as the group view model work through the base type alone.
 */
using SelbeVel;
using System;
using System.Collections.Generic;
using System.Windows;


namespace MobileSheetsCompanion
{
    /// <summary>
    /// Collection kind; the managers below follow the same pattern, each with its own list, calls
    /// and flag.
    /// </summary>
    public class CollectionDataManager : GroupDataManager
    {
        /// <summary>
        /// Lower-case kind name; the drop handler splices it into errors such as Error adding song
        /// "Intro" to collection.
        /// </summary>
        public override string GroupType
        {
            get
            {
                return "collection";
            }
        }

        /// <summary>
        /// Capitalised counterpart of GroupType for the same kind.
        /// </summary>
        public override string GroupLabel
        {
            get
            {
                return "Collection";
            }
        }

        /// <summary>
        /// Fixed id of this kind; across the eleven managers the ids run 0 through 10, each used
        /// once, in an order unrelated to their declaration here.
        /// </summary>
        public override int GroupId
        {
            get
            {
                return 1;
            }
        }

        public override IEnumerable<SongGroup> Groups
        {
            get
            {
                return MobileSheetsCommonApp.Instance.Ldm.Collections;
            }
        }

        /// <summary>
        /// Returns whatever the library manager's add call returns for the name, without checking
        /// it.
        /// </summary>
        public override SongGroup CreateNewGroup(string name)
        {
            return MobileSheetsCommonApp.Instance.Ldm.AddCollection(name);
        }

        public override void DeleteGroup(SongGroup group)
        {
            // The explicit cast throws InvalidCastException for a group of another kind, so hand
            // each manager only groups from its own Groups list; a null group passes the cast
            // unchanged.
            MobileSheetsCommonApp.Instance.Ldm.DeleteCollection((SelbeVel.Collection)group);
        }

        /// <summary>
        /// Sets only the collection flag and leaves the song's flags for other kinds as they were;
        /// the drop handler calls it with true for each song it accepts into the current group.
        /// </summary>
        public override void SetIsColored(SelbeVel.Song song, bool isColored)
        {
            song.IsColoredForCollection = isColored;
        }
    }

    /// <summary>
    /// Album kind; its id is 3, while artist, declared next, has 2.
    /// </summary>
    public class AlbumDataManager : GroupDataManager
    {
        public override string GroupType
        {
            get
            {
                return "album";
            }
        }

        public override string GroupLabel
        {
            get
            {
                return "Album";
            }
        }

        public override int GroupId
        {
            get
            {
                return 3;
            }
        }

        public override IEnumerable<SongGroup> Groups
        {
            get
            {
                return MobileSheetsCommonApp.Instance.Ldm.Albums;
            }
        }

        public override SongGroup CreateNewGroup(string name)
        {
            // Albums are created through AddNewAlbum, whereas collections and setlists use
            // AddCollection and AddSetlist, so the name of the add call varies by kind.
            return MobileSheetsCommonApp.Instance.Ldm.AddNewAlbum(name);
        }

        public override void DeleteGroup(SongGroup group)
        {
            MobileSheetsCommonApp.Instance.Ldm.DeleteAlbum((SelbeVel.Album)group);
        }

        public override void SetIsColored(SelbeVel.Song song, bool isColored)
        {
            // Dropping a song into an album sets IsColoredForAlbum to true and nothing else on the
            // song.
            song.IsColoredForAlbum = isColored;
        }
    }

    public class ArtistDataManager : GroupDataManager
    {
        public override string GroupType
        {
            get
            {
                return "artist";
            }
        }

        public override string GroupLabel
        {
            get
            {
                return "Artist";
            }
        }

        public override int GroupId
        {
            get
            {
                return 2;
            }
        }

        public override IEnumerable<SongGroup> Groups
        {
            get
            {
                return MobileSheetsCommonApp.Instance.Ldm.Artists;
            }
        }

        public override SongGroup CreateNewGroup(string name)
        {
            // The name goes to AddNewArtist as given; nothing here trims it or checks it for
            // empty, so an empty name reaches the library manager unchanged.
            return MobileSheetsCommonApp.Instance.Ldm.AddNewArtist(name);
        }

        public override void DeleteGroup(SongGroup group)
        {
            // Casts to Artist; a group taken from another manager's list, such as an album, fails
            // here with InvalidCastException.
            MobileSheetsCommonApp.Instance.Ldm.DeleteArtist((Artist)group);
        }

        public override void SetIsColored(SelbeVel.Song song, bool isColored)
        {
            song.IsColoredForArtist = isColored;
        }
    }

    public class ComposerDataManager : GroupDataManager
    {
        public override string GroupType
        {
            get
            {
                return "composer";
            }
        }

        public override string GroupLabel
        {
            get
            {
                return "Composer";
            }
        }

        public override int GroupId
        {
            get
            {
                return 8;
            }
        }

        public override IEnumerable<SongGroup> Groups
        {
            get
            {
                return MobileSheetsCommonApp.Instance.Ldm.Composers;
            }
        }

        public override SongGroup CreateNewGroup(string name)
        {
            return MobileSheetsCommonApp.Instance.Ldm.AddNewComposer(name);
        }

        public override void DeleteGroup(SongGroup group)
        {
            MobileSheetsCommonApp.Instance.Ldm.DeleteComposer((Composer)group);
        }

        /// <summary>
        /// Also accepts false, which clears the composer flag; the group drop handler passes only
        /// true.
        /// </summary>
        public override void SetIsColored(SelbeVel.Song song, bool isColored)
        {
            song.IsColoredForComposer = isColored;
        }
    }

    /// <summary>
    /// Year kind; years are groups with a text name like the rest, so CreateNewGroup("1999") hands
    /// the string to AddNewYear unchanged.
    /// </summary>
    public class YearDataManager : GroupDataManager
    {
        public override string GroupType
        {
            get
            {
                return "year";
            }
        }

        public override string GroupLabel
        {
            get
            {
                return "Year";
            }
        }

        public override int GroupId
        {
            get
            {
                // Id 10 is the highest of the eleven ids.
                return 10;
            }
        }

        public override IEnumerable<SongGroup> Groups
        {
            get
            {
                return MobileSheetsCommonApp.Instance.Ldm.Years;
            }
        }

        public override SongGroup CreateNewGroup(string name)
        {
            return MobileSheetsCommonApp.Instance.Ldm.AddNewYear(name);
        }

        public override void DeleteGroup(SongGroup group)
        {
            MobileSheetsCommonApp.Instance.Ldm.DeleteYear((Year)group);
        }

        public override void SetIsColored(SelbeVel.Song song, bool isColored)
        {
            song.IsColoredForYear = isColored;
        }
    }

    public class SignatureDataManager : GroupDataManager
    {
        public override string GroupType
        {
            get
            {
                return "signature";
            }
        }

        public override string GroupLabel
        {
            get
            {
                return "Signature";
            }
        }

        public override int GroupId
        {
            get
            {
                return 9;
            }
        }

        public override IEnumerable<SongGroup> Groups
        {
            get
            {
                return MobileSheetsCommonApp.Instance.Ldm.Signatures;
            }
        }

        public override SongGroup CreateNewGroup(string name)
        {
            return MobileSheetsCommonApp.Instance.Ldm.AddNewSignature(name);
        }

        public override void DeleteGroup(SongGroup group)
        {
            // The group must be a SelbeVel.Signature; null is passed through to DeleteSignature as
            // is.
            MobileSheetsCommonApp.Instance.Ldm.DeleteSignature((SelbeVel.Signature)group);
        }

        public override void SetIsColored(SelbeVel.Song song, bool isColored)
        {
            song.IsColoredForSignature = isColored;
        }
    }

    public class KeyDataManager : GroupDataManager
    {
        public override string GroupType
        {
            get
            {
                return "key";
            }
        }

        public override string GroupLabel
        {
            get
            {
                return "Key";
            }
        }

        public override int GroupId
        {
            get
            {
                return 5;
            }
        }

        public override IEnumerable<SongGroup> Groups
        {
            get
            {
                return MobileSheetsCommonApp.Instance.Ldm.Keys;
            }
        }

        public override SongGroup CreateNewGroup(string name)
        {
            return MobileSheetsCommonApp.Instance.Ldm.AddNewKey(name);
        }

        public override void DeleteGroup(SongGroup group)
        {
            MobileSheetsCommonApp.Instance.Ldm.DeleteKey((SelbeVel.Key)group);
        }

        public override void SetIsColored(SelbeVel.Song song, bool isColored)
        {
            // Marks the song with IsColoredForKey; because each kind owns a separate flag, one
            // song can stay marked for several kinds at once.
            song.IsColoredForKey = isColored;
        }
    }

    /// <summary>
    /// The only manager whose names come from configuration rather than literals; its id, list and
    /// calls are fixed like the others.
    /// </summary>
    public class CustomGroupDataManager : GroupDataManager
    {
        public override string GroupType
        {
            get
            {
                // Re-derived from LibraryConfig.CustomGroupName on each read and lower-cased with
                // the current culture, so messages follow the configured name; e.g. a name of
                // Medley gives medley. A null name throws here, while GroupLabel would return
                // null.
                return LibraryConfig.CustomGroupName.ToLower();
            }
        }

        public override string GroupLabel
        {
            get
            {
                // Returns the configured name exactly as set.
                return LibraryConfig.CustomGroupName;
            }
        }

        public override int GroupId
        {
            get
            {
                return 7;
            }
        }

        public override IEnumerable<SongGroup> Groups
        {
            get
            {
                return MobileSheetsCommonApp.Instance.Ldm.CustomGroups;
            }
        }

        public override SongGroup CreateNewGroup(string name)
        {
            return MobileSheetsCommonApp.Instance.Ldm.AddNewCustomGroup(name);
        }

        public override void DeleteGroup(SongGroup group)
        {
            MobileSheetsCommonApp.Instance.Ldm.DeleteCustomGroup((CustomGroup)group);
        }

        public override void SetIsColored(SelbeVel.Song song, bool isColored)
        {
            song.IsColoredForCustomGroup = isColored;
        }
    }

    /// <summary>
    /// Source kind with id 6; its GroupType is source, not the class's SourceType wording, and that
    /// shorter word is what error messages show.
    /// </summary>
    public class SourceTypeDataManager : GroupDataManager
    {
        public override string GroupType
        {
            get
            {
                return "source";
            }
        }

        public override string GroupLabel
        {
            get
            {
                return "Source";
            }
        }

        public override int GroupId
        {
            get
            {
                return 6;
            }
        }

        public override IEnumerable<SongGroup> Groups
        {
            get
            {
                return MobileSheetsCommonApp.Instance.Ldm.SourceTypes;
            }
        }

        public override SongGroup CreateNewGroup(string name)
        {
            return MobileSheetsCommonApp.Instance.Ldm.AddNewSourceType(name);
        }

        public override void DeleteGroup(SongGroup group)
        {
            MobileSheetsCommonApp.Instance.Ldm.DeleteSourceType((SourceType)group);
        }

        public override void SetIsColored(SelbeVel.Song song, bool isColored)
        {
            song.IsColoredForSourceType = isColored;
        }
    }

    public class GenreDataManager : GroupDataManager
    {
        public override string GroupType
        {
            get
            {
                return "genre";
            }
        }

        public override string GroupLabel
        {
            get
            {
                return "Genre";
            }
        }

        public override int GroupId
        {
            get
            {
                return 4;
            }
        }

        public override IEnumerable<SongGroup> Groups
        {
            get
            {
                return MobileSheetsCommonApp.Instance.Ldm.Genres;
            }
        }

        public override SongGroup CreateNewGroup(string name)
        {
            // AddNewGenre receives the name unchanged, and its result is returned as the new
            // group.
            return MobileSheetsCommonApp.Instance.Ldm.AddNewGenre(name);
        }

        public override void DeleteGroup(SongGroup group)
        {
            MobileSheetsCommonApp.Instance.Ldm.DeleteGenre((Genre)group);
        }

        public override void SetIsColored(SelbeVel.Song song, bool isColored)
        {
            song.IsColoredForGenre = isColored;
        }
    }

    /// <summary>
    /// Setlist kind, with 0 as the lowest id; it works through the shared base type like the other
    /// kinds.
    /// </summary>
    public class SetlistDataManager : GroupDataManager
    {
        public override string GroupType
        {
            get
            {
                return "setlist";
            }
        }

        public override string GroupLabel
        {
            get
            {
                return "Setlist";
            }
        }

        public override int GroupId
        {
            get
            {
                return 0;
            }
        }

        public override IEnumerable<SongGroup> Groups
        {
            get
            {
                return MobileSheetsCommonApp.Instance.Ldm.Setlists;
            }
        }

        public override SongGroup CreateNewGroup(string name)
        {
            // Setlists are created with AddSetlist, the same naming as collections rather than the
            // AddNew form.
            return MobileSheetsCommonApp.Instance.Ldm.AddSetlist(name);
        }

        public override void DeleteGroup(SongGroup group)
        {
            // Casts to Setlist, the type AddToSetlistDlg reads back from its list entries.
            MobileSheetsCommonApp.Instance.Ldm.DeleteSetlist((Setlist)group);
        }

        public override void SetIsColored(SelbeVel.Song song, bool isColored)
        {
            song.IsColoredForSetlist = isColored;
        }
    }
}
