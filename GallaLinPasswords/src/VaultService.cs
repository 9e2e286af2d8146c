/*
 * Wraps one KeePass database file in an async API that opens, edits, reorders, trashes and saves
 * entries and folders. Most public calls go through Work, which runs the delegate on the thread
 * pool under a one-slot semaphore. Work refuses the call if LockAsync ran after the call was
 * queued. Edits go through Change, which snapshots the tree, applies the edit and calls SaveCore.
 * SaveCore writes an encrypted staging file, reopens it to verify it, confirms the on-disk file
 * still matches the hash recorded at open or last save, and then replaces the file while keeping
 * timestamped backups. Display order, favourites and trash state live in entry and group custom
 * data or strings, and each successful edit returns a fresh VaultSnapshot.
 */
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using KeePassLib;
using KeePassLib.Collections;
using KeePassLib.Keys;
using KeePassLib.Security;
using KeePassLib.Serialization;

namespace GallaLin.Passwords;

/// <summary>
/// The local state directory is used only to build the PinStore that keeps PIN-wrapped keys per
/// database path.
/// </summary>
public sealed class VaultService(string localStateDirectory)
{
    /// <summary>
    /// DisplayOrder holds a group's or entry's position as an invariant digit string;
    /// SiteDisplayOrder holds the position of the site an entry belongs to.
    /// </summary>
    private const string DisplayOrder = "GallaLin.DisplayOrder";
    private const string SiteDisplayOrder = "GallaLin.SiteDisplayOrder";
    /// <summary>
    /// A group whose TrashMarker is "1" is this service's trash. TrashBatch ties together entries
    /// deleted in one call, TrashExpires holds the UTC deadline in ticks, and TrashOrigin holds the
    /// hex uuid of the group the entry came from.
    /// </summary>
    private const string TrashMarker = "GallaLin.Trash";
    private const string TrashBatch = "GallaLin.TrashBatch";
    private const string TrashExpires = "GallaLin.TrashExpires";
    private const string TrashOrigin = "GallaLin.TrashOrigin";
    private readonly PinStore pins = new(localStateDirectory);
    /// <summary>
    /// One slot, so at most one Work delegate or lock close touches the database at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    private PwDatabase? database;
    private FileStream? writer;
    private string path = "";
    /// <summary>
    /// SHA-256 of the database file as of open or the last save. Null means the file has not been
    /// written yet, which makes CheckUnchanged require the file to be absent.
    /// </summary>
    private byte[]? digest;
    /// <summary>
    /// Incremented by LockAsync; Work compares it before and after running so that work queued
    /// before a lock is rejected.
    /// </summary>
    private int generation;
    /// <summary>
    /// Volatile because IsOpen and LockAsync use it outside the semaphore.
    /// </summary>
    private volatile bool open;
    /// <summary>
    /// Maps entry id to the HistorySession of the draft that last saved it, so repeated saves in
    /// one session produce a single history backup.
    /// </summary>
    private readonly Dictionary<string, string> historySessions = new();

    public bool HasPin(string file) => pins.Enabled(file);
    public bool IsOpen => open;

    /// <summary>
    /// Builds a password-only composite key from the UTF-8 bytes of the secret, and zeroes that
    /// byte copy even if key construction throws.
    /// </summary>
    private static CompositeKey Key(SecureString secret)
    {
        var bytes = SecretBytes.Utf8(secret);
        try { var k = new CompositeKey(); k.AddUserKey(new KcpPassword(bytes, false)); return k; }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    private Task<T> Work<T>(Func<T> action, bool requireOpen = true)
    {
        // The generation is read when the call is made, not when the task starts, so a lock issued
        // while this call waits on the semaphore still cancels it.
        var epoch = Volatile.Read(ref generation);
        return Task.Run(async () =>
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // requireOpen is false only for OpenAsync, which runs before the vault is marked
                // open.
                if (epoch != Volatile.Read(ref generation) || requireOpen && !open)
                    throw new VaultException("Хранилище заблокировано.");
                T result;
                // A VaultException keeps its message; any other exception is replaced by the
                // generic failure message, and its type and details are dropped.
                try { result = action(); }
                catch (VaultException) { throw; }
                catch { throw new VaultException("Не удалось выполнить операцию с хранилищем. Проверьте пароль, доступ к файлу и свободное место."); }
                // If a lock happened while the action ran, the result is discarded (disposed when
                // it is IDisposable, such as a SecureString) and the database is closed before the
                // lock's own close runs.
                if (epoch != Volatile.Read(ref generation)) { if (result is IDisposable disposable) disposable.Dispose(); CloseCore(); throw new VaultException("Хранилище заблокировано."); }
                return result;
            }
            finally { gate.Release(); }
        });
    }

    /// <summary>
    /// Runs with requireOpen false and always starts by closing any database that is already
    /// loaded. Any failure closes again before rethrowing, so a failed open leaves nothing held.
    /// </summary>
    public Task<VaultSnapshot> OpenAsync(string file, SecureString master, string? pin = null, bool create = false) => Work(() =>
    {
        CloseCore();
        path = Path.GetFullPath(file);
        try
        {
            // Windows FileShare.None is also the cross-process writer lock. It
            // does not block another program from deleting or replacing the
            // display path; SaveCore detects that replacement below.
            writer = new FileStream(path + ".seif-lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            database = new PwDatabase();
            if (create)
            {
                // The SecureString length counts characters, so eight characters pass regardless
                // of their byte length.
                if (master.Length < 8) throw new VaultException("Мастер-фраза должна содержать минимум 8 символов.");
                if (File.Exists(path)) throw new VaultException("Файл уже существует. Выберите другое имя.");
                database.New(IOConnectionInfo.FromPath(path), Key(master));
                database.Name = "Пароли";
                database.RootGroup.Name = "Мои пароли";
                database.DataCipherUuid = KeePassLib.Cryptography.Cipher.StandardAesEngine.AesUuid;
                // Uses Argon2id with its default parameters, except that iterations are set to 3.
                database.KdfParameters = new KeePassLib.Cryptography.KeyDerivation.Argon2Kdf(KeePassLib.Cryptography.KeyDerivation.Argon2Type.ID).GetDefaultParameters();
                database.KdfParameters.SetUInt64(KeePassLib.Cryptography.KeyDerivation.Argon2Kdf.ParamIterations, 3);
                // Entry history is capped at 20 versions and 10 × 1024 × 1024 = 10,485,760 bytes.
                database.HistoryMaxItems = 20; database.HistoryMaxSize = 10L * 1024 * 1024;
                ProtectStandardFields();
                // CloseCore left the digest null, so this first save requires the path to still be
                // absent and moves the staging file into place.
                SaveCore();
            }
            else
            {
                // The file is hashed before it is decrypted, so CheckUnchanged can detect a
                // replacement that happens during the read.
                digest = Hash(path);
                CompositeKey key = pin is null ? Key(master) : pins.Read(path, pin);
                try { database.Open(IOConnectionInfo.FromPath(path), key, null); }
                catch { if (pin is not null) pins.Disable(path); throw new VaultException(pin is null ? "Неверный мастер-пароль или неподдерживаемая база. Файл не изменён." : "Ключ PIN больше не подходит. Введите мастер-пароль."); }
                ProtectStandardFields();
                CheckUnchanged();
                // The PIN is confirmed only after the file has opened and its hash still matches.
                if (pin is not null) pins.Confirm(path);
            }
            // Opening also purges expired trash, which saves the file. If that save fails for I/O,
            // permission or vault reasons, Change rolls back the purge and the open still succeeds
            // with an unpurged snapshot.
            VaultSnapshot snapshot; try { snapshot = PurgeExpiredTrash(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException) { snapshot = SnapshotCore(); }
            // Set last, after every step above has succeeded.
            open = true;
            return snapshot;
        }
        catch { CloseCore(); throw; }
    }, false);

    /// <summary>
    /// Bumping the generation and clearing open happen synchronously, so queued Work calls fail at
    /// once. The semaphore wait is requested before the close task is scheduled.
    /// </summary>
    public Task LockAsync()
    {
        Interlocked.Increment(ref generation);
        open = false;
        var reserve = gate.WaitAsync();
        return Task.Run(async () => { await reserve.ConfigureAwait(false); try { CloseCore(); } finally { gate.Release(); } });
    }

    /// <summary>
    /// Clears all per-file state. The digest is zeroed before it is dropped, and the path is reset
    /// so later calls cannot reuse it.
    /// </summary>
    private void CloseCore()
    {
        historySessions.Clear();
        open = false;
        // Release the cross-process database lock as soon as the user locks.
        database?.Close(); database = null;
        writer?.Dispose(); writer = null;
        if (digest is not null) CryptographicOperations.ZeroMemory(digest);
        digest = null;
        path = "";
    }

    private bool Trash(PwEntry entry) => IsTrashGroup(entry.ParentGroup);
    /// <summary>
    /// Walks from the group up through its ancestors. Anything under the KeePass recycle bin or
    /// under a group marked with TrashMarker counts as trash.
    /// </summary>
    private bool IsTrashGroup(PwGroup? group)
    {
        for (; group is not null; group = group.ParentGroup)
            if (group.Uuid.Equals(database!.RecycleBinUuid) || group.CustomData.Get(TrashMarker) == "1") return true;
        return false;
    }

    /// <summary>
    /// Live rows sort by DisplayOrder. OrderBy is stable, so entries with equal or absent order
    /// keep their tree order. Trash shows one item per batch, using the first entry's site, the
    /// entry count and the deadline, newest deadline first.
    /// </summary>
    private VaultSnapshot SnapshotCore()
    {
        var db = database!;
        var groups = OrderedGroups()
            .Select(g => new VaultGroup(g.Uuid.ToHexString(), g.GetFullPath(" / ", false)) { LeafName = g.Name })
            .ToArray();
        var rows = db.RootGroup.GetEntries(true)
            .Where(e => !Trash(e))
            .OrderBy(e => ReadOrder(e.CustomData))
            .Select(Row)
            .ToArray();
        var trash = TrashEntries()
            .GroupBy(e => e.CustomData.Get(TrashBatch)!)
            .Select(batch => new VaultTrashItem(batch.Key, Row(batch.First()).DisplaySite, batch.Count(), TrashDeadline(batch.First())))
            .OrderByDescending(item => item.ExpiresUtc)
            .ToArray();
        return new(groups, rows) { RootGroupId = db.RootGroup.Uuid.ToHexString(), Trash = trash };
    }

    /// <summary>
    /// The favourite flag is read from a protected string field rather than from custom data.
    /// </summary>
    private static VaultRow Row(PwEntry entry) => new(
        entry.Uuid.ToHexString(),
        entry.Strings.ReadSafe("Title"),
        entry.Strings.ReadSafe("URL"),
        entry.Strings.ReadSafe("UserName"),
        entry.ParentGroup.Uuid.ToHexString(),
        entry.LastModificationTime,
        entry.Strings.ReadSafe("GallaLin.Favorite") == "1"
    ) { SiteOrder = ReadOrder(entry.CustomData, SiteDisplayOrder) };
    /// <summary>
    /// NumberStyles.None accepts only plain digits. For example "12" gives 12, while "-1", " 3",
    /// "+2", an overflow or an absent key all give int.MaxValue, which sorts last.
    /// </summary>
    private static int ReadOrder(StringDictionaryEx data, string key = DisplayOrder)
        => int.TryParse(data.Get(key), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : int.MaxValue;

    /// <summary>
    /// The root group comes first in the source sequence. Because the sort is stable, it stays
    /// ahead of other groups that have no order.
    /// </summary>
    private IEnumerable<PwGroup> OrderedGroups()
    {
        var db = database!;
        return new[] { db.RootGroup }.Concat(db.RootGroup.GetGroups(true))
            .Where(group => !IsTrashGroup(group))
            .OrderBy(g => ReadOrder(g.CustomData));
    }

    /// <summary>
    /// Moves source next to target and renumbers the list. With items A,B,C,D, moving A (0) after C
    /// (2) gives index 2+1-1=2, so the result is B,C,A,D. Moving D (3) before B (1) gives index 1,
    /// so the result is A,D,B,C.
    /// </summary>
    private VaultSnapshot Reorder<T>(List<T> items, string source, string target, bool after, Func<T, KeePassLib.PwUuid> uuid, Func<T, StringDictionaryEx> data)
    {
        int from = items.FindIndex(item => uuid(item).ToHexString() == source);
        int destination = items.FindIndex(item => uuid(item).ToHexString() == target);
        if (from < 0 || destination < 0 || from == destination) throw new VaultException("Объекты для сортировки не найдены.");
        int index = destination + (after ? 1 : 0) - (from < destination ? 1 : 0);
        // Moving A before B gives index 1+0-1=0, which is its current position, so nothing is
        // saved.
        if (from == index) return SnapshotCore();
        var moved = items[from];
        items.RemoveAt(from);
        items.Insert(index, moved);
        // Every item is renumbered 0..n-1, so previously unordered items receive explicit
        // positions too.
        return Change(() => { for (int i = 0; i < items.Count; i++) data(items[i]).Set(DisplayOrder, i.ToString(CultureInfo.InvariantCulture)); });
    }

    /// <summary>
    /// The list includes the root group, so the root can serve as a source or target.
    /// </summary>
    public Task<VaultSnapshot> ReorderGroupsAsync(string source, string target, bool after) => Work(() =>
        Reorder(OrderedGroups().ToList(), source, target, after, group => group.Uuid, group => group.CustomData));

    /// <summary>
    /// Only live entries with the same site key as the moved entry are renumbered. A target from a
    /// different site is therefore reported as not found.
    /// </summary>
    public Task<VaultSnapshot> ReorderAccountsAsync(string source, string target, bool after) => Work(() =>
    {
        var moved = Find(source);
        var domain = Domain(moved);
        var accounts = database!.RootGroup.GetEntries(true)
            .Where(e => !Trash(e) && Domain(e) == domain)
            .OrderBy(e => ReadOrder(e.CustomData)).ToList();
        return Reorder(accounts, source, target, after, e => e.Uuid, e => e.CustomData);
    });

    /// <summary>
    /// Sites are groups of live entries keyed by DomainKey. They are ordered by the smallest
    /// SiteDisplayOrder among their entries, then by their most recent modification.
    /// </summary>
    public Task<VaultSnapshot> ReorderSitesAsync(string source, string target, bool after) => Work(() =>
    {
        var sites = database!.RootGroup.GetEntries(true)
            .Where(e => !Trash(e))
            .OrderBy(e => ReadOrder(e.CustomData))
            .GroupBy(e => Row(e).DomainKey)
            .OrderBy(group => group.Min(e => ReadOrder(e.CustomData, SiteDisplayOrder)))
            .ThenByDescending(group => group.Max(e => e.LastModificationTime))
            .ToList();
        int from = sites.FindIndex(group => group.Key == source);
        int destination = sites.FindIndex(group => group.Key == target);
        if (from < 0 || destination < 0 || from == destination) throw new VaultException("Сайты для сортировки не найдены.");
        int index = destination + (after ? 1 : 0) - (from < destination ? 1 : 0);
        if (from == index) return SnapshotCore();
        var moved = sites[from];
        sites.RemoveAt(from);
        sites.Insert(index, moved);
        return Change(() =>
        {
            // Every entry of the site at position i gets SiteDisplayOrder i, so a whole site moves
            // as one unit.
            for (int i = 0; i < sites.Count; i++)
                foreach (var entry in sites[i]) entry.CustomData.Set(SiteDisplayOrder, i.ToString(CultureInfo.InvariantCulture));
        });
    });

    /// <summary>
    /// Sets the flag on every live entry of the site. If no entry matches, Change still saves the
    /// unchanged database.
    /// </summary>
    public Task<VaultSnapshot> SetSiteFavoriteAsync(string domain, bool favorite) => Work(() => Change(() =>
    {
        var ids = SnapshotCore().Entries.Where(e => e.DomainKey == domain).Select(e => e.Id).ToArray();
        foreach (var id in ids) { var entry = Find(id); entry.Strings.Set("GallaLin.Favorite", new ProtectedString(true, favorite ? "1" : "0")); entry.Touch(true); }
    }));

    public Task<VaultSnapshot> ListAsync() => Work(SnapshotCore);
    /// <summary>
    /// The UTF-8 copy of the password is zeroed once it has been copied into the SecureString.
    /// </summary>
    public Task<SecureString> ReadPasswordAsync(string id) => Work(() => { var bytes = Find(id).Strings.GetSafe("Password").ReadUtf8(); try { return SecretBytes.Secure(bytes); } finally { CryptographicOperations.ZeroMemory(bytes); } });
    /// <summary>
    /// A linear scan over all entries; entries in any trash are treated as absent.
    /// </summary>
    private PwEntry Find(string id) => database!.RootGroup.GetEntries(true).FirstOrDefault(e => e.Uuid.ToHexString() == id && !Trash(e))
        ?? throw new VaultException("Запись не найдена.");
    /// <summary>
    /// Only Password maps to the password field; every other field value reads UserName.
    /// </summary>
    public Task<string> GetEntryTextAsync(string id, VaultEntryText field) => Work(() => Find(id).Strings.ReadSafe(field == VaultEntryText.Password ? "Password" : "UserName"));
    public Task<VaultEntry> ReadAsync(string id) => Work(() => { var e = Find(id); var bytes = e.Strings.GetSafe("Password").ReadUtf8(); try { return new VaultEntry { Id = id, Title = e.Strings.ReadSafe("Title"), Site = e.Strings.ReadSafe("URL"), Login = e.Strings.ReadSafe("UserName"), Notes = e.Strings.ReadSafe("Notes"), GroupId = e.ParentGroup.Uuid.ToHexString(), Password = SecretBytes.Secure(bytes) }; } finally { CryptographicOperations.ZeroMemory(bytes); } });
    public Task<VaultSnapshot> SaveAsync(VaultEntry draft) => Work(() => SaveDraft(draft));
    /// <summary>
    /// An empty Id creates a new entry. Changing the site of an existing entry renames the site on
    /// all of its sibling accounts inside the same Change, so a later failure rolls all of them
    /// back.
    /// </summary>
    private VaultSnapshot SaveDraft(VaultEntry draft)
    {
        var savedId = "";
        var renamedIds = new List<string>();
        var snapshot = Change(() =>
        {
            var db = database!;
            var group = new[] { db.RootGroup }.Concat(db.RootGroup.GetGroups(true))
                .FirstOrDefault(g => g.Uuid.ToHexString() == draft.GroupId)
                ?? throw new VaultException("Выберите папку.");
            var entry = draft.Id.Length == 0 ? new PwEntry(true, true) : Find(draft.Id);
            if (draft.Id.Length > 0 && entry.Strings.ReadSafe("URL") != draft.Site)
            {
                var oldSite = entry.Strings.ReadSafe("URL");
                // Clearing a site that had a value is refused, because the entry would fall out of
                // its site group.
                if (!string.IsNullOrWhiteSpace(oldSite) && string.IsNullOrWhiteSpace(draft.Site)) throw new VaultException("Укажите название или адрес сайта. Прежнее имя сохранено.");
                // An entry without a URL forms its own site, keyed "entry:" plus its id.
                var oldDomain = string.IsNullOrWhiteSpace(oldSite) ? "entry:" + draft.Id : VaultRow.Domain(oldSite); var newDomain = VaultRow.Domain(draft.Site);
                var rows = SnapshotCore().Entries;
                // Renaming onto a key that another site already uses is refused rather than
                // merging the two sites.
                if (rows.Any(e => e.DomainKey != oldDomain && e.DomainKey == newDomain)) throw new VaultException("Сайт с таким адресом уже существует. Переименование остановлено, аккаунты не объединены.");
                // All other accounts under the same visual site move together;
                // restoring an older site edit must not split this group.
                foreach (var other in rows.Where(e => e.DomainKey == oldDomain && e.Id != draft.Id))
                {
                    var sibling = Find(other.Id);
                    // A sibling gets a history backup unless it was already saved earlier in the
                    // same history session.
                    if (draft.HistorySession.Length == 0 || !historySessions.TryGetValue(other.Id, out var siblingSession) || siblingSession != draft.HistorySession)
                        sibling.CreateBackup(db);
                    sibling.Strings.Set("URL", new ProtectedString(true, draft.Site));
                    sibling.Touch(true);
                    sibling.MaintainBackups(db);
                    renamedIds.Add(other.Id);
                }
            }
            // When the same history session saved this entry before, no new backup is made, so
            // repeated edits in one session leave one prior version.
            var keepSession = draft.HistorySession.Length > 0 && historySessions.TryGetValue(draft.Id, out var session) && session == draft.HistorySession;
            if (draft.Id.Length > 0 && !keepSession) entry.CreateBackup(db);
            // A new entry joins its site's favourite state and the site's smallest SiteOrder. For
            // example, siblings with orders 2 and int.MaxValue give 2; with no siblings the order
            // stays unset.
            if (draft.Id.Length == 0)
            {
                var siteRows = SnapshotCore().Entries.Where(e => e.DomainKey == VaultRow.Domain(draft.Site)).ToArray();
                if (siteRows.Any(e => e.Favorite)) entry.Strings.Set("GallaLin.Favorite", new ProtectedString(true, "1"));
                var siteOrder = siteRows.Select(e => e.SiteOrder).DefaultIfEmpty(int.MaxValue).Min();
                if (siteOrder != int.MaxValue) entry.CustomData.Set(SiteDisplayOrder, siteOrder.ToString(CultureInfo.InvariantCulture));
            }
            foreach (var (key, value) in new[] { ("Title", draft.Title), ("URL", draft.Site), ("UserName", draft.Login), ("Notes", draft.Notes) })
                entry.Strings.Set(key, new ProtectedString(true, value));
            var bytes = SecretBytes.Utf8(draft.Password);
            try { entry.Strings.Set("Password", new ProtectedString(true, bytes)); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            // The entry is detached from its old parent before being attached to the chosen
            // folder; a new entry has no parent yet.
            if (!ReferenceEquals(entry.ParentGroup, group))
            {
                entry.ParentGroup?.Entries.Remove(entry);
                group.AddEntry(entry, true);
            }
            entry.Touch(true);
            // Trims history to the database's item and size limits after Touch has updated the
            // modification time.
            entry.MaintainBackups(db);
            savedId = entry.Uuid.ToHexString();
        });
        // Sessions are recorded only after Change has returned, so a failed save leaves no session
        // behind.
        if (draft.HistorySession.Length > 0) historySessions[savedId] = draft.HistorySession;
        if (draft.HistorySession.Length > 0) foreach (var id in renamedIds) historySessions[id] = draft.HistorySession;
        return snapshot with { SavedEntryId = savedId };
    }

    /// <summary>
    /// Newest first, but each item keeps its original position in History. With three versions the
    /// indexes read 2,1,0, which is what ReadHistoryPasswordAsync expects.
    /// </summary>
    public Task<IReadOnlyList<VaultHistoryItem>> HistoryAsync(string id) => Work<IReadOnlyList<VaultHistoryItem>>(() => Find(id).History.Select((entry, index) => new VaultHistoryItem(index, entry.LastModificationTime)).Reverse().ToArray());
    public Task<SecureString> ReadHistoryPasswordAsync(string id, int index) => Work(() => {
        var history = Find(id).History; if (index < 0 || index >= history.UCount) throw new VaultException("Версия не найдена.");
        var bytes = history.GetAt((uint)index).Strings.GetSafe("Password").ReadUtf8(); try { return SecretBytes.Secure(bytes); } finally { CryptographicOperations.ZeroMemory(bytes); }
    });

    /// <summary>
    /// Saves the draft, if any, and always closes. If the normal save fails, the draft is saved as
    /// a new file beside the database and that path is returned. An empty string means no recovery
    /// file was written.
    /// </summary>
    public Task<string> SaveAndLockAsync(VaultEntry? draft) => Work(() =>
    {
        try
        {
            if (draft is null) return "";
            try { SaveDraft(draft); return ""; }
            catch
            {
                // Change has already rolled back the failed edit, so SaveDraft below reapplies it
                // from scratch.
                path += ".recovery-" + Guid.NewGuid().ToString("N") + ".kdbx";
                if (digest is not null) CryptographicOperations.ZeroMemory(digest);
                // A null digest makes SaveCore treat the recovery path as a new file: it must not
                // exist yet and is created by a move.
                digest = null;
                SaveDraft(draft);
                // The return value is taken before the finally block runs CloseCore and clears
                // path, so the caller receives the recovery path.
                return path;
            }
        }
        finally { CloseCore(); }
    });

    /// <summary>
    /// Deep-clones the tree and remembers the deleted-object count. On any failure in the edit,
    /// save or snapshot, the clone is restored and deletion records added since then are removed,
    /// so partial edits do not stay in memory.
    /// </summary>
    private VaultSnapshot Change(Action mutate)
    {
        var db = database!;
        var before = db.RootGroup.CloneDeep();
        var deleted = db.DeletedObjects.UCount;
        try { mutate(); SaveCore(); return SnapshotCore(); }
        catch { db.RootGroup = before; while (db.DeletedObjects.UCount > deleted) db.DeletedObjects.RemoveAt(db.DeletedObjects.UCount - 1); throw; }
    }

    /// <summary>
    /// An empty parent id adds the folder at the top level; otherwise it goes inside that folder,
    /// which must be a live one (not in the trash).
    /// </summary>
    public Task<VaultSnapshot> AddGroupAsync(string name, string parentId = "") => Work(() => Change(() =>
    {
        var db = database!;
        if (string.IsNullOrWhiteSpace(name)) throw new VaultException("Введите название папки.");
        var parent = parentId.Length == 0 ? db.RootGroup : OrderedGroups().FirstOrDefault(g => g.Uuid.ToHexString() == parentId) ?? throw new VaultException("Папка не найдена.");
        parent.AddGroup(new PwGroup(true, true, name.Trim(), KeePassLib.PwIcon.Folder), true);
    }));
    /// <summary>
    /// The 256-character limit applies to the trimmed name. The lookup includes groups in the
    /// trash, unlike AddGroupAsync.
    /// </summary>
    public Task<VaultSnapshot> RenameGroupAsync(string id, string name) => Work(() => Change(() =>
    {
        var db = database!;
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 256) throw new VaultException("Введите название папки длиной до 256 символов.");
        var group = new[] { db.RootGroup }.Concat(db.RootGroup.GetGroups(true)).FirstOrDefault(g => g.Uuid.ToHexString() == id) ?? throw new VaultException("Папка не найдена.");
        group.Name = name.Trim(); group.Touch(true);
    }));

    /// <summary>
    /// Lists only entries whose direct parent is a marked trash group and that carry a batch id;
    /// entries in the KeePass recycle bin are hidden elsewhere but are not listed here.
    /// </summary>
    private IEnumerable<PwEntry> TrashEntries()
        => database!.RootGroup.GetEntries(true).Where(entry => entry.ParentGroup.CustomData.Get(TrashMarker) == "1" && !string.IsNullOrEmpty(entry.CustomData.Get(TrashBatch)));
    /// <summary>
    /// A missing, non-digit or too-large value gives DateTime.MaxValue, so such entries never
    /// expire and always remain restorable.
    /// </summary>
    private static DateTime TrashDeadline(PwEntry entry)
        => long.TryParse(entry.CustomData.Get(TrashExpires), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks) && ticks <= DateTime.MaxValue.Ticks
            ? new(ticks, DateTimeKind.Utc) : DateTime.MaxValue;
    /// <summary>
    /// The trash group is looked up only among the root's direct children and is created there on
    /// first use, excluded from search and auto-type.
    /// </summary>
    private VaultSnapshot SendToTrash(PwEntry[] entries)
    {
        if (entries.Length == 0) throw new VaultException("Запись не найдена.");
        return Change(() =>
        {
            var db = database!;
            var root = db.RootGroup;
            var trash = root.Groups.FirstOrDefault(group => group.CustomData.Get(TrashMarker) == "1");
            if (trash is null)
            {
                trash = new PwGroup(true, true, "Корзина — Под рукой", KeePassLib.PwIcon.TrashBin);
                trash.CustomData.Set(TrashMarker, "1"); trash.EnableSearching = false; trash.EnableAutoType = false;
                root.AddGroup(trash, true);
            }
            var batch = Guid.NewGuid().ToString("N");
            // All entries of one call share a batch id and a deadline seven days from now, stored
            // as UTC ticks.
            var expires = DateTime.UtcNow.AddDays(7).Ticks.ToString(CultureInfo.InvariantCulture);
            foreach (var entry in entries)
            {
                entry.CustomData.Set(TrashBatch, batch);
                entry.CustomData.Set(TrashExpires, expires);
                // The origin is recorded before the entry is detached from its parent.
                entry.CustomData.Set(TrashOrigin, entry.ParentGroup.Uuid.ToHexString());
                entry.ParentGroup.Entries.Remove(entry);
                trash.AddEntry(entry, true);
            }
        });
    }
    public Task<VaultSnapshot> DeleteAsync(string id) => Work(() => SendToTrash(new[] { Find(id) }));
    /// <summary>
    /// If no live entry has this site key, SendToTrash reports the entry as not found.
    /// </summary>
    public Task<VaultSnapshot> DeleteSiteAsync(string domain) => Work(() => SendToTrash(database!.RootGroup.GetEntries(true).Where(e => !Trash(e) && Row(e).DomainKey == domain).ToArray()));

    public Task<VaultSnapshot> RestoreTrashAsync(string batch) => Work(() =>
    {
        // Only entries of the batch whose deadline has not passed can be restored.
        var entries = TrashEntries().Where(entry => entry.CustomData.Get(TrashBatch) == batch && TrashDeadline(entry) > DateTime.UtcNow).ToArray();
        if (entries.Length == 0) throw new VaultException("Срок восстановления истёк или запись уже восстановлена.");
        return Change(() =>
        {
            var groups = OrderedGroups().ToDictionary(group => group.Uuid.ToHexString());
            foreach (var entry in entries)
            {
                // Falls back to the root when the origin folder no longer exists or is itself in
                // the trash, because OrderedGroups excludes trash groups.
                var destination = groups.GetValueOrDefault(entry.CustomData.Get(TrashOrigin) ?? "") ?? database!.RootGroup;
                entry.ParentGroup.Entries.Remove(entry);
                destination.AddEntry(entry, true);
                // Removing the trash keys makes the entry an ordinary live entry again.
                entry.CustomData.Remove(TrashBatch); entry.CustomData.Remove(TrashExpires); entry.CustomData.Remove(TrashOrigin);
            }
        });
    });
    /// <summary>
    /// Expired trash entries are removed from the tree and recorded as deleted objects stamped with
    /// the purge time. When nothing has expired, no save happens.
    /// </summary>
    private VaultSnapshot PurgeExpiredTrash()
    {
        var now = DateTime.UtcNow;
        var expired = TrashEntries().Where(entry => TrashDeadline(entry) <= now).ToArray();
        if (expired.Length == 0) return SnapshotCore();
        return Change(() =>
        {
            foreach (var entry in expired) { entry.ParentGroup.Entries.Remove(entry); database!.DeletedObjects.Add(new KeePassLib.PwDeletedObject(entry.Uuid, now)); }
        });
    }
    public Task<VaultSnapshot> PurgeTrashAsync() => Work(PurgeExpiredTrash);

    /// <summary>
    /// Duplicate ids collapse to one. An unknown or trashed id makes Find throw, which rolls back
    /// the whole move. Only entries that actually change folder are touched.
    /// </summary>
    public Task<VaultSnapshot> MoveEntriesAsync(IReadOnlyList<string> ids, string groupId) => Work(() => Change(() =>
    {
        var destination = new[] { database!.RootGroup }.Concat(database.RootGroup.GetGroups(true)).FirstOrDefault(g => g.Uuid.ToHexString() == groupId) ?? throw new VaultException("Папка не найдена.");
        var entries = ids.Distinct().Select(Find).ToArray();
        if (entries.Length == 0 || entries.Any(Trash)) throw new VaultException("Аккаунты не найдены.");
        foreach (var entry in entries)
            if (!ReferenceEquals(entry.ParentGroup, destination))
            {
                entry.ParentGroup.Entries.Remove(entry);
                destination.AddEntry(entry, true);
                entry.Touch(true);
            }
    }));

    /// <summary>
    /// Hands the current in-memory master key to PinStore under this file's path.
    /// </summary>
    public Task EnablePinAsync(string pin) => Work(() => { pins.Enable(path, pin, database!.MasterKey); return true; });
    public Task DisablePinAsync() => Work(() => { pins.Disable(path); return true; });
    /// <summary>
    /// The old master password is checked by opening the file on disk with it; a wrong password
    /// surfaces through Work as the generic failure.
    /// </summary>
    public Task ChangeMasterAsync(SecureString oldMaster, SecureString newMaster) => Work(() =>
    {
        if (newMaster.Length < 8) throw new VaultException("Мастер-фраза должна содержать минимум 8 символов.");
        var probe = new PwDatabase();
        try { probe.Open(IOConnectionInfo.FromPath(path), Key(oldMaster), null); }
        finally { probe.Close(); }
        var old = database!.MasterKey;
        // The PIN is disabled before the key changes. If the save then fails, the old key is
        // restored in memory but the PIN stays disabled.
        pins.Disable(path);
        try { database.MasterKey = Key(newMaster); SaveCore(); }
        catch { database.MasterKey = old; throw; }
        return true;
    });
    /// <summary>
    /// Hashes the full contents of the file with SHA-256.
    /// </summary>
    private static byte[] Hash(string file) { using var read = File.OpenRead(file); return SHA256.HashData(read); }
    /// <summary>
    /// Turns on in-memory protection for the title, user name, URL, password and notes; called
    /// after every create and open.
    /// </summary>
    private void ProtectStandardFields()
    {
        var protection = database!.MemoryProtection;
        protection.ProtectTitle = protection.ProtectUserName = protection.ProtectUrl = protection.ProtectPassword = protection.ProtectNotes = true;
    }
    /// <summary>
    /// With no digest the file must not exist. Otherwise it must exist and hash to the digest,
    /// compared in fixed time.
    /// </summary>
    private void CheckUnchanged()
    {
        if (digest is null ? File.Exists(path) : !File.Exists(path) || !CryptographicOperations.FixedTimeEquals(digest, Hash(path)))
            throw new VaultException("Файл изменён другой программой. Сохранение остановлено. Заблокируйте и откройте базу заново.");
    }
    /// <summary>
    /// Entries without a URL get a per-entry key, so each one forms its own site.
    /// </summary>
    internal static string Domain(PwEntry e) { var site = e.Strings.ReadSafe("URL"); return string.IsNullOrWhiteSpace(site) ? "entry:" + e.Uuid.ToHexString() : VaultRow.Domain(site); }
    private void SaveCore()
    {
        // Another local writer can replace the checked path before this save.
        // Entire-file replacement, never a partial database edit.
        CheckUnchanged();
        // The staging file sits beside the target and has a unique name, so both the move and the
        // replace work within one directory.
        var staging = path + "." + Guid.NewGuid().ToString("N") + ".encrypted.tmp";
        try
        {
            // CreateNew fails instead of overwriting if the staging name already exists.
            using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                new KdbxFile(database!).Save(output, database!.RootGroup, KdbxFormat.Default, null);
            // The file is reopened only to flush it, asking the OS to write its buffers through to
            // disk before verification.
            using (var flush = new FileStream(staging, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                flush.Flush(true);
            // Open with the current live key to validate before replacing.
            var probe = new PwDatabase();
            try
            {
                // The staged file must decrypt with the live key and match the in-memory tree,
                // ignoring parent links and last-access times.
                probe.Open(IOConnectionInfo.FromPath(staging), database!.MasterKey, null);
                if (!database.RootGroup.EqualsGroup(probe.RootGroup, KeePassLib.PwCompareOptions.IgnoreParentGroup | KeePassLib.PwCompareOptions.IgnoreLastAccess, KeePassLib.MemProtCmpMode.None))
                    throw new VaultException("Проверка сохранения не прошла. Исходный файл не изменён.");
            }
            finally { probe.Close(); }
            var newDigest = Hash(staging);
            // When a file already exists, it is held open across the second check and the replace.
            // Its sharing mode refuses other handles that want write access but still allows
            // File.Replace to swap it.
            using var display = digest is null ? null : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            CheckUnchanged();
            if (digest is null) File.Move(staging, path);
            else
            {
                var backupDirectory = path + ".backups";
                Directory.CreateDirectory(backupDirectory);
                // Backup names use a UTC timestamp in yyyyMMdd-HHmmss-fffffff form, so sorting by
                // name also sorts by time.
                File.Replace(staging, path, Path.Combine(backupDirectory, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".kdbx"), true);
            }
            if (digest is not null) CryptographicOperations.ZeroMemory(digest);
            // The staged file's hash becomes the new digest, because that file is now the one at
            // the path.
            digest = newDigest; database.Modified = false;
            try
            {
                // Keeps the 20 newest backups by name and deletes the rest.
                if (Directory.Exists(path + ".backups"))
                    foreach (var backup in Directory.GetFiles(path + ".backups", "*.kdbx").OrderByDescending(x => x).Skip(20))
                        File.Delete(backup);
            }
            catch { /* Old-backup cleanup must not make a verified save fail. */ }
        }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }
    /// <summary>
    /// Copies only when the file still matches the digest, refuses to overwrite the destination,
    /// and checks that the copy hashes to the same digest.
    /// </summary>
    public Task BackupAsync(string destination) => Work(() => { CheckUnchanged(); File.Copy(path, destination, false); if (!CryptographicOperations.FixedTimeEquals(digest!, Hash(destination))) throw new VaultException("Не удалось проверить копию."); return true; });
}
