/*
 * Abstract base for one kind of song group: subclasses name the type and label, expose its groups,
 * create and delete groups, and mark songs as colored; reordering is allowed unless a subclass
 * overrides AllowReorder.
 */
using SelbeVel;
using System.Collections.Generic;

namespace MobileSheetsCompanion;

public abstract class GroupDataManager
{
    public abstract string GroupType { get; }
    public abstract string GroupLabel { get; }
    public abstract int GroupId { get; }

    public abstract IEnumerable<SongGroup> Groups { get; }

    public abstract void SetIsColored(Song song, bool isColored);

    public virtual bool AllowReorder {  get { return true; } }

    public abstract SongGroup CreateNewGroup(string name);

    public abstract void DeleteGroup(SongGroup group);

}
