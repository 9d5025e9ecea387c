/*
 * Adapts a Song for a table view. Each column property reads straight through to the wrapped Song,
 * and the colored flags also write through. The constructor subscribes to the song's
 * PropertyChanged, and each change is raised again under the same property name, so bindings on
 * the wrapper refresh when the song changes. Dispose removes that subscription. Each instance
 * takes a new Id from a static counter, and Equals compares that Id as well as the song.
 */
using SelbeVel;
using System;
using System.ComponentModel;

namespace MobileSheetsCompanion;

public class SongWrapper : INotifyPropertyChanged, IComparable<SongWrapper>
{
    public Song Song { get; set; }
    /// <summary>
    /// Set only in the constructor from the shared counter, in creation order starting at 0.
    /// </summary>
    public int Id { get; private set; }

    /// <summary>
    /// Wrapper for song object so we can display it with TableView
    /// </summary>
    /// <param name="song"></param>
    public SongWrapper(Song song)
    {
        Song = song;
        // The song holds a reference to this wrapper through the handler until Dispose runs.
        Song.PropertyChanged += Song_PropertyChanged;
        Id = _counter++;
    }

    /// <summary>
    /// Clear any references we have to the song
    /// </summary>
    public void Dispose()
    {
        Song.PropertyChanged -= Song_PropertyChanged;
    }
   
    /// <summary>
    /// Only the name is forwarded and the sender becomes the wrapper, so bindings refresh only for
    /// the names the song raises.
    /// </summary>
    private void Song_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        //Pass the song's property change onto the table
        onPropertyChanged(e.PropertyName);
    }

    #region STRINGS

    public string Title
    {
        get { return Song.Title; }

    }

    public string ArtistsStr
    {
        get { return Song.ArtistsStr; }
    }

    public string AlbumsStr
    {
        get { return Song.AlbumsStr; }
    }

    public string GenresStr
    {
        get { return Song.GenresStr; }
    }

    public string ComposersStr
    {
        get {  return Song.ComposersStr; }
    }

    public string KeysStr
    {
        get { return Song.KeysStr; }
    }

    public string CollectionsStr
    {
        get { return Song.CollectionsStr; }
    }

    public string CustomGroupsStr
    {
        get { return Song.CustomGroupsStr; }
    }

    public string SourceTypesStr
    {
        get { return Song.SourceTypesStr; }
    }

    public string SignaturesStr
    {
        get { return Song.SignaturesStr; }
    }

    public string YearsStr
    {
        get { return Song.YearsStr; }
    }

    /// <summary>
    /// Returns an int despite its name, taken straight from the Song.
    /// </summary>
    public int DifficultyStr
    {
        get { return Song.DifficultyStr; }
    }

    public string Custom
    {
        get { return Song.Custom; }
    }

    public string Custom2
    {
        get { return Song.Custom2; }
    }

    public int Rating
    {
        get { return Song.Rating; }
    }

    public string DateCreatedStr
    {
        get { return Song.DateCreatedStr; }
    }

    public string LastModifiedStr
    {
        get { return Song.LastModifiedStr; }
    }

    public string FilesStr
    {
        get { return Song.FilesStr; }
    }

    public string FileSizesStr
    {
        get { return Song.FileSizesStr; }
    }

    public string AudioFilesStr
    {
        get { return Song.AudioFilesStr; }
    }

    public string TemposStr
    {
        get { return Song.TemposStr; }
    }

    public string DurationStr
    {
        // Computed from the song on each read rather than stored.
        get { return Song.GetDurationAsString(); }
    }

    public string HasAudioText
    {
        // A music note when the song has at least one audio file, otherwise an empty string.
        get { return Song.AudioFiles.Count > 0 ? "♪" : ""; }
    }

    public string MidiNumberStr
    {
        // Shows the song's SongId as text.
        get { return Song.SongId.ToString(); }
    }
    #endregion

    #region BOOLEANS

    /// <summary>
    /// Setters write to the Song; the wrapper raises nothing itself, so any refresh depends on the
    /// song's own PropertyChanged.
    /// </summary>
    public bool IsColoredForSetlist
    {
        get { return Song.IsColoredForSetlist; }
        set { Song.IsColoredForSetlist = value; }
    }

    public bool IsColoredForArtist
    {
        get { return Song.IsColoredForArtist; }
        set { Song.IsColoredForArtist = value; }
    }

    public bool IsColoredForAlbum
    {
        get { return Song.IsColoredForAlbum; }
        set { Song.IsColoredForAlbum = value; }
    }

    public bool IsColoredForGenre
    {
        get { return Song.IsColoredForGenre; }
        set { Song.IsColoredForGenre = value; }
    }

    public bool IsColoredForComposer
    {
        get { return Song.IsColoredForComposer; }
        set { Song.IsColoredForComposer = value; }
    }

    public bool IsColoredForSourceType
    {
        get { return Song.IsColoredForSourceType; }
        set { Song.IsColoredForSourceType = value; }
    }

    public bool IsColoredForCustomGroup
    {
        get { return Song.IsColoredForCustomGroup; }
        set { Song.IsColoredForCustomGroup = value; }
    }

    public bool IsColoredForKey
    {
        get { return Song.IsColoredForKey; }
        set { Song.IsColoredForKey = value; }
    }

    public bool IsColoredForSignature
    {
        get { return Song.IsColoredForSignature; }
        set { Song.IsColoredForSignature = value; }
    }

    public bool IsColoredForCollection
    {
        get { return Song.IsColoredForCollection; }
        set { Song.IsColoredForCollection = value; }
    }

    public bool IsColoredForYear
    {
        get { return Song.IsColoredForYear; }
        set { Song.IsColoredForYear = value; }
    }


    #endregion

    public event PropertyChangedEventHandler PropertyChanged;

    private void onPropertyChanged(string fieldName)
    {
        // Checked against null because an event with no subscribers is null.
        if (PropertyChanged != null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
        }
    }

    /// <summary>
    /// Ordering follows Song.CompareTo; other must be non-null.
    /// </summary>
    public int CompareTo(SongWrapper other)
    {
        return this.Song.CompareTo(other.Song);
    }

    public override string ToString()
    {
        return Song.ToString();
    }

    /// <summary>
    /// Wrappers are equal only when their songs are equal and their Ids match, so two wrappers
    /// built separately around one song differ. A non-wrapper argument falls back to reference
    /// equality.
    /// </summary>
    public override bool Equals(object obj)
    {
        var temp = obj as SongWrapper;
        if (temp != null)
            return this.Song.Equals(temp.Song) && this.Id == temp.Id;
        else
            return base.Equals(obj);
    }

    public override int GetHashCode()
    {
        // Uses only the song, so equal wrappers share a hash code; wrappers of the same song
        // collide but still compare unequal.
        return this.Song.GetHashCode();
    }

    /// <summary>
    /// Next Id to hand out, shared by all instances.
    /// </summary>
    private static int _counter = 0;
}
