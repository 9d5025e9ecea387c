namespace SelbeVel
{
    /// <summary>
    /// The kinds of song group. Each value equals the SongGroup.GROUP_ID_* constant of that kind,
    /// which is what SongGroup.GroupId returns.
    /// </summary>
    public enum SongGroupIds
    {
        SetlistId = 0,
        CollectionId = 1,
        ArtistId = 2,
        AlbumId = 3,
        GenreId = 4,
        KeyId = 5,
        SourceTypeId = 6,
        CustomGroupId = 7,
        ComposerId = 8,
        SignatureId = 9,
        YearId = 10
    }
}
