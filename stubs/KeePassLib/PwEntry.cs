// Stand-in for KeePassLib, which no registry here serves: only what GallaLin calls, written from its callers.
using System.Text;
using KeePassLib.Collections;

namespace KeePassLib;

public sealed class PwEntry
{
    /// <summary>
    /// Times are kept to whole seconds, as the file stores them, so a saved tree equals the one
    /// read back.
    /// </summary>
    internal static DateTime Now
    {
        get { var ticks = DateTime.UtcNow.Ticks; return new(ticks - ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc); }
    }

    public PwEntry(bool createNewUuid, bool setTimes)
    {
        Uuid = createNewUuid ? PwUuid.New() : PwUuid.Zero;
        if (setTimes) LastModificationTime = LastAccessTime = Now;
    }

    public PwUuid Uuid { get; internal set; }
    /// <summary>
    /// Null until the entry is added to a group, and for history versions.
    /// </summary>
    public PwGroup ParentGroup { get; internal set; } = null!;
    public ProtectedStringDictionary Strings { get; private set; } = new();
    public StringDictionaryEx CustomData { get; private set; } = new();
    public DateTime LastModificationTime { get; internal set; }
    internal DateTime LastAccessTime { get; set; }
    public PwObjectList<PwEntry> History { get; private set; } = new();

    public void Touch(bool modified)
    {
        LastAccessTime = Now;
        if (modified) LastModificationTime = LastAccessTime;
    }

    /// <summary>
    /// Adds a copy of the entry as it is now, without its own history, as the newest version.
    /// </summary>
    public void CreateBackup(PwDatabase database) => History.Add(Clone(false));

    /// <summary>
    /// Drops the oldest versions until the history is within the database's item and byte limits.
    /// </summary>
    public void MaintainBackups(PwDatabase database)
    {
        if (database.HistoryMaxItems >= 0)
            while (History.UCount > database.HistoryMaxItems) History.RemoveAt(0);
        if (database.HistoryMaxSize >= 0)
            while (History.UCount > 0 && History.Sum(version => version.Size) > database.HistoryMaxSize) History.RemoveAt(0);
    }

    internal long Size => Strings.Items.Sum(pair => Encoding.UTF8.GetByteCount(pair.Key) + pair.Value.Length)
        + CustomData.Items.Sum(pair => Encoding.UTF8.GetByteCount(pair.Key) + Encoding.UTF8.GetByteCount(pair.Value));

    internal PwEntry CloneDeep() => Clone(true);

    private PwEntry Clone(bool history)
    {
        var clone = new PwEntry(false, false)
        {
            Uuid = Uuid, Strings = Strings.Clone(), CustomData = CustomData.Clone(),
            LastModificationTime = LastModificationTime, LastAccessTime = LastAccessTime,
        };
        if (history) foreach (var version in History) clone.History.Add(version.Clone(false));
        return clone;
    }

    internal bool EqualsEntry(PwEntry entry, PwCompareOptions options)
    {
        if (!Uuid.Equals(entry.Uuid) || !Strings.Same(entry.Strings) || !CustomData.Same(entry.CustomData)
            || LastModificationTime != entry.LastModificationTime) return false;
        if (!options.HasFlag(PwCompareOptions.IgnoreLastAccess) && LastAccessTime != entry.LastAccessTime) return false;
        if (!options.HasFlag(PwCompareOptions.IgnoreParentGroup) && ParentGroup?.Uuid.ToHexString() != entry.ParentGroup?.Uuid.ToHexString()) return false;
        return History.UCount == entry.History.UCount && History.Zip(entry.History).All(pair => pair.First.EqualsEntry(pair.Second, options));
    }
}
