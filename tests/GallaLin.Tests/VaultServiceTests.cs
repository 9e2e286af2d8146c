/*
 * Tests VaultService against real .kdbx files read and written with KeePassLib. The tests cover
 * creating and opening with the master phrase, saving and reading accounts, edit history, folders,
 * ordering, favourites, a trash with expiry, master change, backups, and the guards against
 * overwriting a changed file or a vault that is already open. Each test shares the same state: the
 * temporary folder, the file path, one service instance, and the root group id that
 * OpenFixtureAsync fills in. Dispose locks before removing the folder. Failures are checked by the
 * exact user-facing message of VaultException.
 */
using System.Net;
using System.Security;
using GallaLin.Passwords;
using KeePassLib;
using KeePassLib.Cryptography.KeyDerivation;
using KeePassLib.Keys;
using KeePassLib.Serialization;

namespace GallaLin.Tests;

/// <summary>
/// Each test works on its own vault in a temporary folder, through VaultService as PasswordPane
/// calls it.
/// </summary>
public sealed class VaultServiceTests : IDisposable
{
    /// <summary>
    /// Long enough to pass the eight-character minimum that creation enforces.
    /// </summary>
    private const string Master = "correct horse battery";
    /// <summary>
    /// Every call must throw exactly this message after LockAsync.
    /// </summary>
    private const string Locked = "Хранилище заблокировано.";
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("gallalin-vault-").FullName;
    private readonly string file;
    private readonly VaultService vault;
    /// <summary>
    /// Stays empty until OpenFixtureAsync sets it; AddAsync uses it as the default folder.
    /// </summary>
    private string root = "";

    public VaultServiceTests()
    {
        file = Path.Combine(folder, "vault.kdbx");
        // The second service in the open-twice test is given this same pin path.
        vault = new VaultService(Path.Combine(folder, "pin"));
    }

    public void Dispose()
    {
        // Locking first means the service no longer holds the vault when the folder and its files
        // are deleted.
        vault.LockAsync().GetAwaiter().GetResult();
        Directory.Delete(folder, true);
    }

    private static SecureString Secret(string text)
    {
        // Characters are appended one by one and the string is then made read-only, the form
        // VaultService receives.
        var value = new SecureString();
        foreach (var c in text) value.AppendChar(c);
        value.MakeReadOnly();
        return value;
    }

    /// <summary>
    /// NetworkCredential turns a SecureString back into plain text so it can be compared.
    /// </summary>
    private static string Text(SecureString secret) => new NetworkCredential("", secret).Password;

    /// <summary>
    /// VaultService keeps the KDF parameters of the file it opens; this vault is made through the
    /// library with a light Argon2 setting, as VaultDiagnostics makes its fixture, so the tests
    /// stay quick. Creating a vault through VaultService is tested once.
    /// </summary>
    private async Task<VaultSnapshot> OpenFixtureAsync()
    {
        var database = new PwDatabase();
        var key = new CompositeKey();
        key.AddUserKey(new KcpPassword(Master));
        database.New(IOConnectionInfo.FromPath(file), key);
        database.RootGroup.Name = "Мои пароли";
        // 1024 * 1024 is one MiB of Argon2 memory, with a single iteration.
        database.KdfParameters.SetUInt64(Argon2Kdf.ParamMemory, 1024 * 1024);
        database.KdfParameters.SetUInt64(Argon2Kdf.ParamIterations, 1);
        database.Save(null);
        // The file is closed before VaultService opens it.
        database.Close();
        var snapshot = await vault.OpenAsync(file, Secret(Master));
        root = snapshot.RootGroupId;
        return snapshot;
    }

    private async Task<VaultSnapshot> ReopenAsync()
    {
        // Locking before opening again makes later asserts read what reached the file, not what is
        // held in memory.
        await vault.LockAsync();
        return await vault.OpenAsync(file, Secret(Master));
    }

    private async Task<VaultSnapshot> AddAsync(string site, string login, string password, string group = "")
    {
        // The draft holds a SecureString, so it is disposed after saving; an empty group argument
        // falls back to the root folder.
        using var draft = new VaultEntry { Title = site, Site = site, Login = login, GroupId = group.Length > 0 ? group : root, Password = Secret(password) };
        return await vault.SaveAsync(draft);
    }

    private async Task<string> AddFolderAsync(string name)
        => (await vault.AddGroupAsync(name)).Groups.Single(group => group.Name == name).Id;

    [Fact]
    public async Task Create_makes_a_vault_and_refuses_a_short_master_or_an_existing_file()
    {
        // Seven characters, one short of the minimum; the fourth argument asks for creation, and a
        // refusal must leave no file behind.
        var error = await Assert.ThrowsAsync<VaultException>(() => vault.OpenAsync(file, Secret("1234567"), null, true));
        Assert.Equal("Мастер-фраза должна содержать минимум 8 символов.", error.Message);
        Assert.False(File.Exists(file));
        var created = await vault.OpenAsync(file, Secret(Master), null, true);
        Assert.Equal("Мои пароли", Assert.Single(created.Groups).Name);
        // The root id must survive a lock and reopen.
        Assert.Equal(created.RootGroupId, (await ReopenAsync()).RootGroupId);
        await vault.LockAsync();
        // Creation over a file that already exists is refused.
        error = await Assert.ThrowsAsync<VaultException>(() => vault.OpenAsync(file, Secret(Master), null, true));
        Assert.Equal("Файл уже существует. Выберите другое имя.", error.Message);
    }

    [Fact]
    public async Task Open_takes_the_right_master_and_refuses_a_wrong_one()
    {
        await OpenFixtureAsync();
        await vault.LockAsync();
        var error = await Assert.ThrowsAsync<VaultException>(() => vault.OpenAsync(file, Secret("wrong master phrase")));
        Assert.Equal("Неверный мастер-пароль или неподдерживаемая база. Файл не изменён.", error.Message);
        // A failed open leaves the service closed.
        Assert.False(vault.IsOpen);
        var snapshot = await vault.OpenAsync(file, Secret(Master));
        Assert.True(vault.IsOpen);
        Assert.Equal(snapshot.RootGroupId, Assert.Single(snapshot.Groups).Id);
    }

    [Fact]
    public async Task A_saved_account_reads_back_its_fields_and_password()
    {
        await OpenFixtureAsync();
        using var draft = new VaultEntry { Title = "Почта", Site = "https://mail.example.com/", Login = "alex", Notes = "one\r\ntwo", GroupId = root, Password = Secret("p@ss wörd") };
        var saved = await vault.SaveAsync(draft);
        // SavedEntryId names the entry that was just written.
        Assert.Equal(Assert.Single(saved.Entries).Id, saved.SavedEntryId);
        await ReopenAsync();
        using var read = await vault.ReadAsync(saved.SavedEntryId);
        // Notes keep CR LF exactly, and the folder is still root after reopening.
        Assert.Equal(("Почта", "https://mail.example.com/", "alex", "one\r\ntwo", root), (read.Title, read.Site, read.Login, read.Notes, read.GroupId));
        Assert.Equal("p@ss wörd", Text(read.Password));
        Assert.Equal("p@ss wörd", Text(await vault.ReadPasswordAsync(saved.SavedEntryId)));
    }

    [Fact]
    public async Task Edits_in_one_session_leave_one_history_version_with_the_old_password()
    {
        await OpenFixtureAsync();
        var id = (await AddAsync("mail.example.com", "alex", "first")).SavedEntryId;
        // Both edits carry the same HistorySession, so the expected history is one version holding
        // "first", the password from before the session, not "second".
        foreach (var password in new[] { "second", "third" })
        {
            using var edit = await vault.ReadAsync(id);
            edit.HistorySession = "editor";
            edit.Password = Secret(password);
            await vault.SaveAsync(edit);
        }
        await ReopenAsync();
        var version = Assert.Single(await vault.HistoryAsync(id));
        Assert.Equal("first", Text(await vault.ReadHistoryPasswordAsync(id, version.Index)));
        Assert.Equal("third", Text(await vault.ReadPasswordAsync(id)));
    }

    [Fact]
    public async Task Snapshot_lists_rows_by_site_and_folders()
    {
        await OpenFixtureAsync();
        var work = await AddFolderAsync("Работа");
        // The site is kept with scheme, path and case, but both rows must share the DomainKey
        // "mail.example.com", even across folders.
        await AddAsync("https://Mail.Example.com/login", "alex", "1");
        await AddAsync("mail.example.com", "bob", "2", work);
        var snapshot = await AddAsync("", "nobody", "3");
        Assert.Equal(["Мои пароли", "Работа"], snapshot.Groups.Select(group => group.Name));
        Assert.Equal(3, snapshot.Entries.Count);
        Assert.All(snapshot.Entries.Where(row => row.Login != "nobody"), row => Assert.Equal("mail.example.com", row.DomainKey));
        var lone = snapshot.Entries.Single(row => row.Login == "nobody");
        // An account with no site is keyed by its own id, so it never groups with others.
        Assert.Equal("entry:" + lone.Id, lone.DomainKey);
        Assert.Equal(work, snapshot.Entries.Single(row => row.Login == "bob").GroupId);
    }

    [Fact]
    public async Task A_folder_is_added_and_renamed()
    {
        await OpenFixtureAsync();
        var id = await AddFolderAsync("Работа");
        await vault.RenameGroupAsync(id, "Дом");
        var group = (await ReopenAsync()).Groups.Single(group => group.Id == id);
        Assert.Equal(("Дом", "Дом"), (group.Name, group.LeafName));
        Assert.Equal("Введите название папки.", (await Assert.ThrowsAsync<VaultException>(() => vault.AddGroupAsync(" "))).Message);
        // The folder menu's «Новая папка…» adds a folder inside the one clicked.
        await vault.AddGroupAsync("Проекты", id);
        var inner = (await ReopenAsync()).Groups.Single(group => group.LeafName == "Проекты");
        Assert.Equal("Дом / Проекты", inner.Name);
        Assert.Equal("Папка не найдена.", (await Assert.ThrowsAsync<VaultException>(() => vault.AddGroupAsync("A", "missing"))).Message);
    }

    [Fact]
    public async Task Folders_sites_and_accounts_keep_their_new_order()
    {
        await OpenFixtureAsync();
        var first = await AddFolderAsync("A");
        var second = await AddFolderAsync("B");
        // The result below shows that false places the first id before the second: second ends up
        // ahead of first.
        await vault.ReorderGroupsAsync(second, first, false);
        var one = (await AddAsync("one.example", "x", "1")).SavedEntryId;
        var two = (await AddAsync("one.example", "y", "2")).SavedEntryId;
        await AddAsync("other.example", "z", "3");
        // Unordered sites sort newest first, so the first move may already be in place; the second
        // always moves and leaves one.example first.
        await vault.ReorderSitesAsync("one.example", "other.example", true);
        await vault.ReorderSitesAsync("one.example", "other.example", false);
        // True places the first id after the second, so the order becomes two, one.
        await vault.ReorderAccountsAsync(one, two, true);
        var snapshot = await ReopenAsync();
        Assert.Equal([root, second, first], snapshot.Groups.Select(group => group.Id));
        // Ordering by DomainKey lists the two one.example rows first, and both share site position
        // 0, while other.example gets 1.
        Assert.Equal([0, 0, 1], snapshot.Entries.OrderBy(row => row.DomainKey).Select(row => row.SiteOrder));
        Assert.Equal([two, one], snapshot.Entries.Where(row => row.DomainKey == "one.example").Select(row => row.Id));
    }

    [Fact]
    public async Task Accounts_move_to_a_folder()
    {
        await OpenFixtureAsync();
        var work = await AddFolderAsync("Работа");
        await AddAsync("one.example", "x", "1");
        var ids = (await AddAsync("other.example", "y", "2")).Entries.Select(row => row.Id).ToArray();
        // A list with one unknown id throws, and the check after it shows that nothing moved, not
        // even the valid id.
        await Assert.ThrowsAsync<VaultException>(() => vault.MoveEntriesAsync([ids[0], "missing"], work));
        // ListAsync reads the open session without reopening.
        Assert.All((await vault.ListAsync()).Entries, row => Assert.Equal(root, row.GroupId));
        await vault.MoveEntriesAsync(ids, work);
        Assert.All((await ReopenAsync()).Entries, row => Assert.Equal(work, row.GroupId));
    }

    [Fact]
    public async Task A_site_is_made_favourite_with_all_its_accounts()
    {
        await OpenFixtureAsync();
        await AddAsync("one.example", "x", "1");
        await AddAsync("other.example", "y", "2");
        await vault.SetSiteFavoriteAsync("one.example", true);
        // A new account on a favourite site joins it as a favourite.
        var snapshot = await AddAsync("one.example", "z", "3");
        // Only the two one.example accounts are favourites; unsetting the site clears both.
        Assert.Equal(["one.example", "one.example"], snapshot.Entries.Where(row => row.Favorite).Select(row => row.DomainKey));
        Assert.DoesNotContain((await vault.SetSiteFavoriteAsync("one.example", false)).Entries, row => row.Favorite);
    }

    [Fact]
    public async Task Deleted_accounts_and_sites_go_to_the_trash_and_come_back()
    {
        await OpenFixtureAsync();
        var work = await AddFolderAsync("Работа");
        var lone = (await AddAsync("one.example", "x", "1", work)).SavedEntryId;
        await AddAsync("other.example", "y", "2");
        await AddAsync("other.example", "z", "3");
        await vault.DeleteAsync(lone);
        var deleted = await vault.DeleteSiteAsync("other.example");
        Assert.Empty(deleted.Entries);
        // The emptied folder is kept; only accounts go to the trash.
        Assert.Equal(2, deleted.Groups.Count);
        // The trash groups by site with an account count, and the deletion made last is listed
        // first.
        Assert.Equal([("other.example", 2), ("one.example", 1)], deleted.Trash.Select(item => (item.Site, item.Accounts)));
        // Expiry must fall within the last minute before seven days from now.
        Assert.All(deleted.Trash, item => Assert.InRange(item.ExpiresUtc, DateTime.UtcNow.AddDays(7).AddMinutes(-1), DateTime.UtcNow.AddDays(7)));
        // A trashed account can't be read.
        await Assert.ThrowsAsync<VaultException>(() => vault.ReadAsync(lone));
        foreach (var item in deleted.Trash) await vault.RestoreTrashAsync(item.Id);
        var restored = await ReopenAsync();
        Assert.Empty(restored.Trash);
        Assert.Equal(3, restored.Entries.Count);
        // Restoring puts the account back in the folder it was deleted from.
        Assert.Equal(work, restored.Entries.Single(row => row.Id == lone).GroupId);
    }

    [Fact]
    public async Task Expired_trash_is_purged_and_fresh_trash_is_kept()
    {
        await OpenFixtureAsync();
        var expired = (await AddAsync("one.example", "x", "1")).SavedEntryId;
        await AddAsync("other.example", "y", "2");
        await vault.DeleteAsync(expired);
        await vault.DeleteSiteAsync("other.example");
        // Purging right away keeps both items because neither has expired.
        var trash = (await vault.PurgeTrashAsync()).Trash;
        Assert.Equal(2, trash.Count);
        // The file is edited outside the service below, so the service must let go of it first.
        await vault.LockAsync();
        // Seven days passing is played by moving one deadline into the past in the file.
        var database = new PwDatabase();
        var key = new CompositeKey();
        key.AddUserKey(new KcpPassword(Master));
        database.Open(IOConnectionInfo.FromPath(file), key, null);
        database.RootGroup.GetEntries(true).Single(entry => entry.Uuid.ToHexString() == expired).CustomData.Set("GallaLin.TrashExpires", "1");
        database.Save(null);
        database.Close();
        // Opening purges the edited item, so only other.example is left, and restoring the purged
        // id gives the expired message.
        var opened = await vault.OpenAsync(file, Secret(Master));
        Assert.Equal("other.example", Assert.Single(opened.Trash).Site);
        var error = await Assert.ThrowsAsync<VaultException>(() => vault.RestoreTrashAsync(trash.Single(item => item.Site == "one.example").Id));
        Assert.Equal("Срок восстановления истёк или запись уже восстановлена.", error.Message);
    }

    [Fact]
    public async Task The_master_changes_only_with_the_right_old_one()
    {
        await OpenFixtureAsync();
        // A wrong old master is refused. After the change, only the new phrase opens the file.
        await Assert.ThrowsAsync<VaultException>(() => vault.ChangeMasterAsync(Secret("wrong master phrase"), Secret("new master phrase")));
        await vault.ChangeMasterAsync(Secret(Master), Secret("new master phrase"));
        await vault.LockAsync();
        await Assert.ThrowsAsync<VaultException>(() => vault.OpenAsync(file, Secret(Master)));
        await vault.OpenAsync(file, Secret("new master phrase"));
        Assert.True(vault.IsOpen);
    }

    [Fact]
    public async Task Backup_copies_the_file_and_never_overwrites()
    {
        await OpenFixtureAsync();
        await AddAsync("one.example", "x", "1");
        var copy = Path.Combine(folder, "copy.kdbx");
        await vault.BackupAsync(copy);
        // The backup must be a byte-for-byte copy of the vault file.
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
        // A second backup to the same path throws instead of overwriting.
        await Assert.ThrowsAsync<VaultException>(() => vault.BackupAsync(copy));
    }

    [Fact]
    public async Task A_file_changed_by_another_program_is_not_saved_over()
    {
        await OpenFixtureAsync();
        // Appending a byte makes the file differ from what the service opened.
        File.AppendAllText(file, "x");
        var error = await Assert.ThrowsAsync<VaultException>(() => AddAsync("one.example", "x", "1"));
        Assert.Equal("Файл изменён другой программой. Сохранение остановлено. Заблокируйте и откройте базу заново.", error.Message);
        // The refused save left the file as the other program wrote it.
        Assert.Equal((byte)'x', File.ReadAllBytes(file)[^1]);
        // The session did not keep the failed entry either.
        Assert.Empty((await vault.ListAsync()).Entries);
    }

    [Fact]
    public async Task A_second_service_cannot_open_a_vault_that_is_open()
    {
        await OpenFixtureAsync();
        var other = new VaultService(Path.Combine(folder, "pin"));
        // The second service is refused while the first holds the file, and succeeds once the
        // first has locked.
        await Assert.ThrowsAsync<VaultException>(() => other.OpenAsync(file, Secret(Master)));
        Assert.False(other.IsOpen);
        await vault.LockAsync();
        await other.OpenAsync(file, Secret(Master));
        Assert.True(other.IsOpen);
        await other.LockAsync();
    }

    [Fact]
    public async Task After_a_lock_every_call_answers_locked()
    {
        await OpenFixtureAsync();
        var id = (await AddAsync("one.example", "x", "1")).SavedEntryId;
        await vault.LockAsync();
        // The draft's content doesn't matter, since every call must fail on the lock before using
        // its arguments, including the empty trash id and history index 0.
        using var draft = new VaultEntry { Id = id, GroupId = root };
        var calls = new Func<Task>[]
        {
            () => vault.ListAsync(), () => vault.ReadAsync(id), () => vault.ReadPasswordAsync(id), () => vault.SaveAsync(draft),
            () => vault.HistoryAsync(id), () => vault.ReadHistoryPasswordAsync(id, 0), () => vault.AddGroupAsync("A"),
            () => vault.RenameGroupAsync(root, "A"), () => vault.ReorderGroupsAsync(root, root, true),
            () => vault.ReorderSitesAsync("one.example", "one.example", true), () => vault.ReorderAccountsAsync(id, id, true),
            () => vault.MoveEntriesAsync([id], root), () => vault.SetSiteFavoriteAsync("one.example", true),
            () => vault.DeleteAsync(id), () => vault.DeleteSiteAsync("one.example"), () => vault.RestoreTrashAsync(""),
            () => vault.PurgeTrashAsync(), () => vault.EnablePinAsync("1234"), () => vault.DisablePinAsync(),
            () => vault.ChangeMasterAsync(Secret(Master), Secret("new master phrase")),
            () => vault.BackupAsync(Path.Combine(folder, "copy.kdbx")), () => vault.SaveAndLockAsync(draft),
        };
        foreach (var call in calls) Assert.Equal(Locked, (await Assert.ThrowsAsync<VaultException>(call)).Message);
    }

    [Fact]
    public async Task SaveAndLock_saves_the_draft_or_writes_a_recovery_copy()
    {
        await OpenFixtureAsync();
        using (var draft = new VaultEntry { Site = "one.example", Login = "x", GroupId = root, Password = Secret("1") })
            Assert.Equal("", await vault.SaveAndLockAsync(draft));
        Assert.False(vault.IsOpen);
        Assert.Equal("x", Assert.Single((await vault.OpenAsync(file, Secret(Master))).Entries).Login);
        // A file changed meanwhile is left as it is; the draft goes to a recovery copy beside it.
        File.AppendAllText(file, "x");
        var changed = File.ReadAllBytes(file);
        using (var draft = new VaultEntry { Site = "other.example", Login = "y", GroupId = root, Password = Secret("2") })
        {
            // The returned path names the recovery copy. The changed file stays byte for byte, and
            // the copy opens with the same master, holding the earlier account and the draft.
            var recovery = await vault.SaveAndLockAsync(draft);
            Assert.False(vault.IsOpen);
            Assert.Equal(changed, File.ReadAllBytes(file));
            Assert.Equal(["x", "y"], (await vault.OpenAsync(recovery, Secret(Master))).Entries.Select(row => row.Login).Order());
        }
    }
}
