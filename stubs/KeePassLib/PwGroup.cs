// Stand-in for KeePassLib, which no registry here serves: only what GallaLin calls, written from its callers.
using KeePassLib.Collections;

namespace KeePassLib;

public sealed class PwGroup
{
    public PwGroup(bool createNewUuid, bool setTimes, string name, PwIcon icon)
    {
        Uuid = createNewUuid ? PwUuid.New() : PwUuid.Zero;
        // Only the two times this stub keeps are set here. KeePassLib's constructor also sets the
        // creation time and the time the group's location last changed.
        if (setTimes) LastModificationTime = LastAccessTime = PwEntry.Now;
        Name = name;
        Icon = icon;
    }

    public PwUuid Uuid { get; internal set; }
    public string Name { get; set; }
    internal PwIcon Icon { get; set; }
    public PwGroup? ParentGroup { get; private set; }
    public StringDictionaryEx CustomData { get; private set; } = new();
    public bool? EnableSearching { get; set; }
    public bool? EnableAutoType { get; set; }
    internal DateTime LastModificationTime { get; set; }
    internal DateTime LastAccessTime { get; set; }
    public PwObjectList<PwGroup> Groups { get; } = new();
    public PwObjectList<PwEntry> Entries { get; } = new();

    /// <summary>
    /// The names from the top down to this group; includeTop false leaves out the top group's name,
    /// unless this is the top group.
    /// </summary>
    public string GetFullPath(string separator, bool includeTop)
    {
        var names = new List<string> { Name };
        for (var group = ParentGroup; group is not null && (includeTop || group.ParentGroup is not null); group = group.ParentGroup)
            names.Insert(0, group.Name);
        return string.Join(separator, names);
    }

    /// <summary>
    /// This group's entries first, then each subgroup's in order.
    /// </summary>
    public PwObjectList<PwEntry> GetEntries(bool recursive)
    {
        var list = new PwObjectList<PwEntry>();
        foreach (var entry in Entries) list.Add(entry);
        if (recursive) foreach (var group in Groups) foreach (var entry in group.GetEntries(true)) list.Add(entry);
        return list;
    }

    public PwObjectList<PwGroup> GetGroups(bool recursive)
    {
        var list = new PwObjectList<PwGroup>();
        foreach (var group in Groups)
        {
            list.Add(group);
            if (recursive) foreach (var child in group.GetGroups(true)) list.Add(child);
        }
        return list;
    }

    public void AddGroup(PwGroup group, bool takeOwnership)
    {
        Groups.Add(group);
        if (takeOwnership) group.ParentGroup = this;
    }

    public void AddEntry(PwEntry entry, bool takeOwnership)
    {
        Entries.Add(entry);
        if (takeOwnership) entry.ParentGroup = this;
    }

    /// <summary>
    /// Only this group is touched here. KeePassLib's Touch(bool) also raises the usage count and
    /// touches every parent group up to the root.
    /// </summary>
    public void Touch(bool modified)
    {
        LastAccessTime = PwEntry.Now;
        if (modified) LastModificationTime = LastAccessTime;
    }

    /// <summary>
    /// Copies the whole subtree with the same uuids; the copies' parent links point into the copy.
    /// </summary>
    public PwGroup CloneDeep()
    {
        // The copy's own ParentGroup stays null in this stub. KeePassLib's CloneDeep gives the
        // copy the same parent as the source group.
        var clone = new PwGroup(false, false, Name, Icon)
        {
            Uuid = Uuid, CustomData = CustomData.Clone(), EnableSearching = EnableSearching, EnableAutoType = EnableAutoType,
            LastModificationTime = LastModificationTime, LastAccessTime = LastAccessTime,
        };
        foreach (var group in Groups) clone.AddGroup(group.CloneDeep(), true);
        foreach (var entry in Entries) clone.AddEntry(entry.CloneDeep(), true);
        return clone;
    }

    public bool EqualsGroup(PwGroup group, PwCompareOptions options, MemProtCmpMode mode)
    {
        if (!Uuid.Equals(group.Uuid) || Name != group.Name || Icon != group.Icon || !CustomData.Same(group.CustomData)
            || EnableSearching != group.EnableSearching || EnableAutoType != group.EnableAutoType
            || LastModificationTime != group.LastModificationTime) return false;
        if (!options.HasFlag(PwCompareOptions.IgnoreLastAccess) && LastAccessTime != group.LastAccessTime) return false;
        if (!options.HasFlag(PwCompareOptions.IgnoreParentGroup) && ParentGroup?.Uuid.ToHexString() != group.ParentGroup?.Uuid.ToHexString()) return false;
        return Groups.UCount == group.Groups.UCount && Groups.Zip(group.Groups).All(pair => pair.First.EqualsGroup(pair.Second, options, mode))
            && Entries.UCount == group.Entries.UCount && Entries.Zip(group.Entries).All(pair => pair.First.EqualsEntry(pair.Second, options));
    }
}
