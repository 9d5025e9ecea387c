namespace SelbeVel
{
    /// <summary>
    /// The kinds of song group. Each value equals the SongGroup.GROUP_ID_* constant of that kind,
    /// which is what SongGroup.GroupId returns.
    /// </summary>
    public enum SongGroupIds
    {
        ArtistId = 2
    }
}
