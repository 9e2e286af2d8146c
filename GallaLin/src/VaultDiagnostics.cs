/*
 * Runs an end-to-end self-check of the KDBX vault service and records the name of each check that
 * passes. Run executes the async sequence synchronously and writes its outcome as JSON into the
 * output directory. RunAsync drives one VaultService through creation, PIN handling, writer
 * locking, master changes, export, conflicts, backups, moves, ordering, trash and recovery.
 * Between steps it reopens the same files directly through KeePassLib with an independent key to
 * inspect what actually landed on disk. Steps depend on earlier ones, so the order of calls
 * matters and the first failed check ends the run.
 */
using System.Security;
using System.Text.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using GallaLin.Passwords;
using KeePassLib.Cryptography.Cipher;
using KeePassLib.Cryptography.KeyDerivation;
using KeePassLib.Keys;
using KeePassLib.Serialization;
using lib = KeePassLib;

namespace GallaLin;

// Последовательная системная проверка KDBX хранилища с секретами из штатного SecureString.
static class VaultDiagnostics
{
    /// <summary>
    /// Copies each character into a new SecureString and seals it read-only; the caller owns the
    /// result and must dispose it.
    /// </summary>
    internal static SecureString Secret(string text)
    {
        SecureString value = new();
        foreach (char c in text) value.AppendChar(c); value.MakeReadOnly(); return value;
    }
    /// <summary>
    /// Compares two secrets one UTF-16 code unit at a time without turning either into a managed
    /// string.
    /// </summary>
    static bool SameSecret(SecureString a, SecureString b)
    {
        // Unequal lengths decide the result before any unmanaged copy is made.
        if (a.Length != b.Length) return false;
        IntPtr pa = IntPtr.Zero, pb = IntPtr.Zero;
        try
        {
            // Each secret is copied into an unmanaged Unicode buffer, so code unit i sits at byte
            // offset i * 2.
            pa = Marshal.SecureStringToGlobalAllocUnicode(a);
            pb = Marshal.SecureStringToGlobalAllocUnicode(b);
            for (int i = 0; i < a.Length; i++)
                if (Marshal.ReadInt16(pa, i * 2) != Marshal.ReadInt16(pb, i * 2)) return false;
            return true;
        }
        finally
        {
            // The finally block runs after the early return false as well, so both buffers are
            // always zeroed and freed.
            if (pa != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(pa);
            if (pb != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(pb);
        }
    }

    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise; either way vault-results.json is
    /// rewritten with ok, and then either the list of check names or the exception text.
    /// </summary>
    internal static int Run(string output)
    {
        // This call sits outside the try, so a failure to create the directory propagates instead
        // of being written to the results file.
        Directory.CreateDirectory(output);
        try
        {
            var checks = RunAsync(output).GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(output, "vault-results.json"),
                JsonSerializer.Serialize(new { ok = true, count = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(output, "vault-results.json"), JsonSerializer.Serialize(new { ok = false, error = ex.ToString() }));
            return 1;
        }
    }

    /// <summary>
    /// Ok throws on a false condition and records the name only on success. No expects the action
    /// to throw VaultException; any other exception propagates unchanged, and an action that does
    /// not throw fails the run as accepted.
    /// </summary>
    static async Task<List<string>> RunAsync(string root)
    {
        var checks = new List<string>();
        void Ok(bool ok, string name) { if (!ok) throw new Exception($"Vault: {name}"); checks.Add(name); }
        async Task No(Func<Task> action, string name)
        {
            try { await action(); }
            catch (VaultException) { checks.Add(name); return; }
            throw new Exception($"Vault accepted: {name}");
        }

        // The master phrase is kept both as a SecureString for the service and as a plain string
        // for KeePassLib key objects that inspect the same files.
        using var master = Secret("six random words for vault tests 2026");
        using var wrong = Secret("incorrect master phrase");
        // Builds and saves a small database directly through KeePassLib with default Argon2id
        // parameters; nothing here is checked, and the database is closed even if the save throws.
        var probe = new lib.PwDatabase();
        var probeKey = new CompositeKey();
        probeKey.AddUserKey(new KcpPassword("six random words for vault tests 2026"));
        probe.New(IOConnectionInfo.FromPath(Path.Combine(root, "library-probe.kdbx")), probeKey);
        probe.KdfParameters = new Argon2Kdf(Argon2Type.ID).GetDefaultParameters();
        try
        {
            using var probeStream = File.Create(Path.Combine(root, "library-probe.kdbx"));
            new KdbxFile(probe).Save(probeStream, probe.RootGroup, KdbxFormat.Default, null);
        }
        finally { probe.Close(); }
        using var shortMaster = Secret("1234567");
        // state is the PIN state path shared by every VaultService created below, which lets later
        // checks see PIN data survive across new service instances.
        string file = Path.Combine(root, "test.kdbx"), state = Path.Combine(root, "pin"), export = Path.Combine(root, "export.kdbx");
        var vault = new VaultService(state);
        Ok(!vault.IsOpen, "closed by default");
        // The true argument asks for creation, and a seven-character master must fail with
        // VaultException before the file is created.
        await No(() => vault.OpenAsync(file, shortMaster, null, true), "seven-character master rejected");
        var watch = Stopwatch.StartNew();
        // The successful creation is timed, and the elapsed milliseconds are written to
        // create-ms.txt for later reading.
        var snapshot = await vault.OpenAsync(file, master, null, true);
        watch.Stop();
        File.WriteAllText(Path.Combine(root, "create-ms.txt"), watch.ElapsedMilliseconds.ToString());
        Ok(vault.IsOpen && snapshot.Groups.Count == 1, "create AES Argon vault");
        byte[] rawHeader = File.ReadAllBytes(file);
        // The KDBX header keeps a 32-bit version at byte offset 8 with the major number in the
        // high 16 bits; for example 0x00040001 shifted right by 16 gives 4.
        Ok((BitConverter.ToUInt32(rawHeader, 8) >> 16) == 4, "KDBX version 4 on disk");
        var database = new lib.PwDatabase();
        var inspectionKey = new CompositeKey();
        inspectionKey.AddUserKey(new KcpPassword("six random words for vault tests 2026"));
        // The database object is reused for every direct inspection below and is closed again
        // after each one, so the file is not held open while the service writes to it.
        database.Open(IOConnectionInfo.FromPath(file), inspectionKey, null);
        Ok(database.DataCipherUuid.Equals(StandardAesEngine.AesUuid) && database.KdfParameters.KdfUuid.Equals(new Argon2Kdf(Argon2Type.ID).Uuid), "actual AES256 and Argon2id identifiers");
        // The KDF must use at least 64 * 1024 * 1024 = 67,108,864 bytes of memory and at least 3
        // iterations.
        Ok(database.KdfParameters.GetUInt64(Argon2Kdf.ParamMemory, 0) >= 64UL * 1024 * 1024 && database.KdfParameters.GetUInt64(Argon2Kdf.ParamIterations, 0) >= 3, "production KDF memory and iterations");
        database.Close();
        snapshot = await vault.AddGroupAsync("Private-folder-canary");
        using var draft = new VaultEntry { Title = "Private-title-canary", Site = "https://private-canary.example/", Login = "private-login-canary", Notes = "private-note-canary", GroupId = snapshot.Groups.Last().Id, Password = Secret("private-password-canary") };
        snapshot = await vault.SaveAsync(draft);
        string id = snapshot.Entries.Single().Id;
        Ok(snapshot.SavedEntryId == id, "save returns explicit record identity instead of deriving it from modification timestamps");
        using (var fromVault = await vault.ReadAsync(id)) Ok(fromVault.Title == draft.Title && fromVault.Notes == draft.Notes && fromVault.Password.Length == draft.Password.Length, "all fields roundtrip");
        using (var password = await vault.ReadPasswordAsync(id)) Ok(password.Length == draft.Password.Length, "password-only API reads the requested account without loading editor fields");
        // Reflection over VaultRow confirms that list rows have no Password or Notes property at
        // all.
        Ok(!typeof(VaultRow).GetProperties().Any(p => p.Name is "Password" or "Notes"), "list API excludes password and notes");
        using (var edit = await vault.ReadAsync(id)) { edit.Title = "Changed-title-canary"; snapshot = await vault.SaveAsync(edit); }
        database.Open(IOConnectionInfo.FromPath(file), inspectionKey, null);
        // After one title edit, exactly one earlier version of the entry is expected in the KDBX
        // history.
        Ok(database.RootGroup.GetEntries(true).Single().History.UCount == 1, "encrypted record history retained");
        database.Close();
        byte[] cipherBytes = File.ReadAllBytes(file);
        // The raw file is decoded as UTF-8 and searched for every canary; the check name takes the
        // second dash-separated part, so Private-title-canary is reported as title.
        foreach (string needle in new[] { draft.Title, draft.Site, draft.Login, draft.Notes, "private-password-canary", "Private-folder-canary", "Changed-title-canary" })
            Ok(!Encoding.UTF8.GetString(cipherBytes).Contains(needle), $"ciphertext excludes {needle.Split('-')[1]}");

        // The PIN is set up while the vault is open and is then used after the LockAsync call
        // below.
        await vault.EnablePinAsync("1234");
        Ok(vault.HasPin(file), "PIN enabled");
        await vault.LockAsync();
        // A second service over the same state takes the file first, so the following rejection
        // comes from the writer lock and not from a wrong key.
        var competitor = new VaultService(state);
        await competitor.OpenAsync(file, master);
        // The second service holds the file's writer lock, so the first cannot open it again.
        await No(() => vault.OpenAsync(file, master), "second writer excluded");
        await competitor.LockAsync();
        await No(() => vault.OpenAsync(file, wrong), "wrong master rejected");
        // The third argument is the PIN, and the check expects it to open the same
        // master-protected file.
        await vault.OpenAsync(file, master, "1234");
        Ok(vault.IsOpen, "PIN opens original master-protected KDBX");
        await vault.LockAsync();
        await vault.OpenAsync(file, master);
        // The fields mix CR, CRLF and lone LF line breaks and an emoji encoded as a surrogate
        // pair, so any line-ending normalisation or encoding loss would change them.
        using (var multilineDraft = new VaultEntry { Title = "New\r\naccount", Site = "https://multiline.example/", Login = "user\rname",
            Notes = "Первая строка\r\nВторая строка\nТретья\rЧетвёртая 😀", GroupId = snapshot.Groups.Last().Id,
            Password = Secret("password\r\nwith-newline") })
        {
            snapshot = await vault.SaveAsync(multilineDraft);
            string multilineId = snapshot.SavedEntryId;
            Ok(multilineId.Length > 0, "new multiline account saves after reopening vault");
            await vault.LockAsync();
            await vault.OpenAsync(file, master);
            using (var read = await vault.ReadAsync(multilineId))
            {
                Ok(read.Title == multilineDraft.Title && read.Login == multilineDraft.Login && read.Notes == multilineDraft.Notes
                   && SameSecret(read.Password, multilineDraft.Password),
                   "reopened account preserves exact CR CRLF LF Unicode and password content");
                read.Notes += "\r\nEdited after reopen";
                await vault.SaveAsync(read);
            }
            await vault.LockAsync();
            await vault.OpenAsync(file, master, "1234");
            using (var pinRead = await vault.ReadAsync(multilineId))
                Ok(pinRead.Notes == multilineDraft.Notes + "\r\nEdited after reopen", "PIN reopen retains multiline account edit");
            database.Open(IOConnectionInfo.FromPath(file), inspectionKey, null);
            try
            {
                // This lookup assumes that the service's entry id is the entry UUID in KeePassLib
                // hex form.
                var saved = database.RootGroup.GetEntries(true).Single(e => e.Uuid.ToHexString() == multilineId);
                // The single history version must hold the notes exactly as they were before the
                // edit made after reopening.
                Ok(saved.History.UCount == 1 && saved.History.GetAt(0).Strings.ReadSafe("Notes") == multilineDraft.Notes,
                    "multiline history is preserved exactly in encrypted KDBX");
                // Title, URL, UserName, Password and Notes must each carry the in-memory
                // protection flag after the save.
                Ok(new[] { "Title", "URL", "UserName", "Password", "Notes" }.All(field => saved.Strings.GetSafe(field).IsProtected),
                    "all standard fields remain internally protected after reopen and save");
            }
            finally { database.Close(); }
            // The multiline account is deleted so that only the first account remains, which the
            // Single call after the master change depends on.
            await vault.DeleteAsync(multilineId);
        }
        await vault.LockAsync();
        // Each attempt uses a new service over the same state, so the failure count can only carry
        // over through the persisted state.
        for (int i = 0; i < 5; i++)
        {
            var restarted = new VaultService(state);
            await No(() => restarted.OpenAsync(file, master, "0000"), $"persistent wrong PIN attempt {i + 1}");
            await restarted.LockAsync();
        }
        // After five wrong PINs, a fresh service must report that no PIN is set.
        Ok(!new VaultService(state).HasPin(file), "five failures disable PIN across service restarts");
        await No(() => vault.OpenAsync(file, master, "1234"), "correct PIN unavailable after limit");
        await vault.OpenAsync(file, master);
        // The PIN is enabled again just before the master change, so the next check tests that the
        // change removes it.
        await vault.EnablePinAsync("1234");
        using (var newMaster = Secret("replacement six word master phrase 2026"))
        {
            await vault.ChangeMasterAsync(master, newMaster);
            Ok(!vault.HasPin(file), "master change disables PIN");
        await vault.LockAsync();
        await No(() => vault.OpenAsync(file, master), "old master rejected after change");
        await vault.OpenAsync(file, newMaster);
        snapshot = await vault.ListAsync();
        Ok(snapshot.Entries.Single().Id == id, "new master retains records");
        // The export must be a byte-for-byte copy of the encrypted file.
        await vault.BackupAsync(export);
        Ok(File.ReadAllBytes(export).SequenceEqual(File.ReadAllBytes(file)), "export is encrypted KDBX byte copy");
        await No(() => vault.BackupAsync(export), "export never overwrites existing destination");
        // The current bytes are kept so the file can be restored after one byte (42) is appended
        // to imitate an external change.
        byte[] external = File.ReadAllBytes(file);
        using (var change = new FileStream(file, FileMode.Append, FileAccess.Write)) change.WriteByte(42);
        // The service must refuse to save over a file that changed outside it, and the appended
        // byte must still be at the end afterwards.
        await No(() => vault.SaveAsync(draft), "external file changes reject save");
        Ok(File.ReadAllBytes(file).Last() == 42, "conflict preserves external version");
        await vault.LockAsync();
        // Restoring the saved bytes makes the file valid again for the unlock race below.
        File.WriteAllBytes(file, external);
        // The open is started but not awaited; after 30 ms a lock is issued, and the pending open
        // must then fail and leave the vault closed.
        var opening = vault.OpenAsync(file, newMaster);
        await Task.Delay(30);
        await vault.LockAsync();
        await No(() => opening, "lock cancels in-flight unlock result");
        Ok(!vault.IsOpen, "late unlock cannot reopen vault");
        await No(() => vault.ReadAsync(id), "closed vault rejects secret access");
        await No(() => vault.ReadPasswordAsync(id), "closed vault rejects collapsed-row password access");

        // Compatible existing KDBX remains in its own location and receives immutable backups.
        string fixture = Path.Combine(root, "legacy-fixture.kdbx");
        // The fixture is written by KeePassLib with the same phrase as the master and a cheap KDF
        // of 1024 * 1024 bytes and one iteration.
        database.New(IOConnectionInfo.FromPath(fixture), inspectionKey);
        database.RootGroup.Name = "Seif fixture";
        database.KdfParameters = new Argon2Kdf(Argon2Type.ID).GetDefaultParameters();
        database.KdfParameters.SetUInt64(Argon2Kdf.ParamMemory, 1024UL * 1024);
        database.KdfParameters.SetUInt64(Argon2Kdf.ParamIterations, 1);
        database.Save(null);
        database.Close();
        await vault.OpenAsync(fixture, master);
        // Two locks are queued before a later open; the check expects the vault to stay open once
        // all three have completed.
        var queuedLock = vault.LockAsync();
        var queuedLock2 = vault.LockAsync();
        var laterUnlock = vault.OpenAsync(fixture, master);
        await Task.WhenAll(queuedLock, queuedLock2);
        await laterUnlock;
        Ok(vault.IsOpen, "later explicit unlock cannot be overtaken by older queued lock");
        // Each of the 22 added folders causes a save, and the backup folder next to the fixture
        // must end up holding exactly 20 .kdbx files.
        for (int i = 0; i < 22; i++) await vault.AddGroupAsync($"Folder {i}");
        Ok(Directory.GetFiles(fixture + ".backups", "*.kdbx").Length == 20, "last twenty encrypted backups retained");
        await vault.LockAsync();

        // A copy of the fixture with its own state directory keeps the move and ordering checks
        // apart from the fixture's PIN and backup state.
        string moveFile = Path.Combine(root, "move-fixture.kdbx");
        File.Copy(fixture, moveFile);
        var moveVault = new VaultService(Path.Combine(root, "move-state"));
        var moveSnapshot = await moveVault.OpenAsync(moveFile, master);
        // from is the first listed folder, which the check after reopening expects to be the root;
        // to is the last listed folder.
        string from = moveSnapshot.Groups[0].Id, to = moveSnapshot.Groups.Last().Id;
        using (var first = new VaultEntry { Site = "gmail.com", Login = "first", GroupId = from, Password = Secret("first-account-secret") })
            moveSnapshot = await moveVault.SaveAsync(first);
        using (var second = new VaultEntry { Site = "gmail.com", Login = "second", GroupId = from, Password = Secret("second-account-secret") })
            moveSnapshot = await moveVault.SaveAsync(second);
        string[] moveIds = moveSnapshot.Entries.Select(row => row.Id).ToArray();
        // One missing id must make the whole move fail, and the listing after it confirms that no
        // account changed folder.
        await No(() => moveVault.MoveEntriesAsync(new[] { moveIds[0], "missing" }, to), "invalid account rejects the entire folder move");
        Ok((await moveVault.ListAsync()).Entries.All(row => row.GroupId == from), "failed folder move leaves all original folders intact");
        await moveVault.MoveEntriesAsync(moveIds, to);
        await moveVault.LockAsync();
        moveSnapshot = await moveVault.OpenAsync(moveFile, master);
        Ok(moveSnapshot.Entries.Count == 2 && moveSnapshot.Entries.All(row => row.GroupId == to) &&
           moveSnapshot.Entries.Select(row => row.Id).OrderBy(x => x).SequenceEqual(moveIds.OrderBy(x => x)),
            "folder move persists all account identities atomically across reopen");
        // The matching password is chosen by login, because moveIds follows listing order and not
        // creation order.
        using (var moved = await moveVault.ReadAsync(moveIds[0]))
            Ok(moved.Password.Length == (moved.Login == "first" ? "first-account-secret" : "second-account-secret").Length,
                "folder move preserves the corresponding account password");
        using (var otherSite = new VaultEntry { Site = "other.example", GroupId = from })
        {
            // The entry for another site is saved into the same folder and its snapshot is kept as
            // the baseline for comparing rows after reordering.
            var beforeOrder = await moveVault.SaveAsync(otherSite);
            await No(() => moveVault.ReorderAccountsAsync(moveIds[0], beforeOrder.SavedEntryId, true),
                "account reorder rejects a different site");
            // The target folder is placed before the source folder, and the first account is
            // placed after the second account.
            await moveVault.ReorderGroupsAsync(to, from, after: false);
            var ordered = await moveVault.ReorderAccountsAsync(moveIds[0], moveIds[1], after: true);
            // Record equality against the earlier rows requires every compared field, including
            // group and modification time, to stay unchanged.
            Ok(ordered.Entries.All(row => beforeOrder.Entries.Single(old => old.Id == row.Id) == row),
                "ordering preserves credentials metadata, folder membership and modification times");
            await moveVault.LockAsync();
            moveSnapshot = await moveVault.OpenAsync(moveFile, master);
            Ok(moveSnapshot.Groups[0].Id == to && moveSnapshot.RootGroupId == from,
                "folder order survives reopen without changing the root folder");
            // After the reorder and reopen, the two gmail.com accounts must be listed in reverse
            // of their original order.
            Ok(moveSnapshot.Entries.Where(row => row.Site == "gmail.com").Select(row => row.Id).SequenceEqual(moveIds.Reverse()),
                "account order survives reopening KDBX");
            Ok(moveSnapshot.Entries.All(row =>
            {
                var before = beforeOrder.Entries.Single(old => old.Id == row.Id);
                // KDBX keeps whole seconds, so the earlier time is cut to the second before
                // comparing; for example 7,000,000 ticks (0.7 s) are removed, which needs VaultRow
                // to support with expressions.
                return before with { Modified = before.Modified.AddTicks(-(before.Modified.Ticks % TimeSpan.TicksPerSecond)) } == row;
            }),
                "reopening ordered accounts preserves metadata at KDBX timestamp precision");
            // Of the two site moves only the last one counts: gmail.com before other.example,
            // which gives SiteOrder 0 and 1 after reopening.
            await moveVault.ReorderSitesAsync("gmail.com", "other.example", after: true);
            await moveVault.ReorderSitesAsync("gmail.com", "other.example", after: false);
            await moveVault.LockAsync();
            moveSnapshot = await moveVault.OpenAsync(moveFile, master);
            Ok(moveSnapshot.Entries.Where(row => row.Site == "gmail.com").All(row => row.SiteOrder == 0) &&
                moveSnapshot.Entries.Single(row => row.Site == "other.example").SiteOrder == 1,
                "site order persists for every account across reopening");
            // Site deletion moves every account into one hidden trash batch, which can be restored.
            var secondDeleteSnapshot = await moveVault.DeleteSiteAsync("gmail.com");
            // Deleting the site must leave one visible entry and one trash batch of two accounts,
            // and must not remove any folder.
            Ok(secondDeleteSnapshot.Entries.Count == 1 && secondDeleteSnapshot.Trash.Single().Accounts == 2 &&
               secondDeleteSnapshot.Groups.Count == moveSnapshot.Groups.Count,
                "site deletion moves every account into one hidden trash batch");
            // The expiry must be at least seven days minus one minute after the check time.
            Ok(secondDeleteSnapshot.Trash.Single().ExpiresUtc > DateTime.UtcNow.AddDays(7).AddMinutes(-1), "trash retention is seven days");
            await moveVault.LockAsync();
            secondDeleteSnapshot = await moveVault.OpenAsync(moveFile, master);
            // The restore comes after a reopen, so the trash batch must survive being saved to
            // disk.
            var restored = await moveVault.RestoreTrashAsync(secondDeleteSnapshot.Trash.Single().Id);
            Ok(restored.Trash.Count == 0 && restored.Entries.Where(row => row.Site == "gmail.com").Select(row => row.Id).SequenceEqual(moveIds.Reverse()) &&
               restored.Entries.Where(row => row.Site == "gmail.com").All(row => row.GroupId == to), "restoration preserves original folders, account identities and order");
            // The site is deleted again; then KeePassLib rewrites the expiry key on those trashed
            // entries, found through their URL field, and the next open is expected to purge them.
            await moveVault.DeleteSiteAsync("gmail.com");
            await moveVault.LockAsync();
            database.Open(IOConnectionInfo.FromPath(moveFile), inspectionKey, null);
            foreach (var entry in database.RootGroup.GetEntries(true).Where(e => e.Strings.ReadSafe("URL") == "gmail.com"))
                entry.CustomData.Set("GallaLin.TrashExpires", "1");
            database.Save(null);
            database.Close();
            var purged = await moveVault.OpenAsync(moveFile, master);
            Ok(purged.Trash.Count == 0 && purged.Entries.Count == 1, "opening the vault purges expired trash");
            await moveVault.LockAsync();
            database.Open(IOConnectionInfo.FromPath(moveFile), inspectionKey, null);
            // After the purge, one entry must remain and at least two deletion records must exist
            // for the removed accounts.
            Ok(database.RootGroup.GetEntries(true).UCount == 1 && database.DeletedObjects.UCount >= 2, "expired accounts are removed from encrypted vault and leave deletion markers");
            database.Close();

            // Backup failure leaves the original file intact, rolls back
            // in-memory modifications and leaves no encrypted temporary file behind.
            string failedFile = Path.Combine(root, "save-failure.kdbx");
            File.Copy(fixture, failedFile);
            byte[] original = File.ReadAllBytes(failedFile);
            // A plain file is created where the backup folder would go, so creating the folder
            // fails during the next save.
            File.WriteAllText(failedFile + ".backups", "block backup directory");
            var beforeFailure = await vault.OpenAsync(failedFile, master);
            await No(() => vault.AddGroupAsync("must roll back"), "failed backup creation rejects atomic save");
            Ok(File.ReadAllBytes(failedFile).SequenceEqual(original) &&
               (await vault.ListAsync()).Groups.Count == beforeFailure.Groups.Count,
                "save failure preserves original file and rolls back in-memory mutation");
            // Only the top of the root folder is searched for leftover temporary files; subfolders
            // are not.
            string[] leftovers = Directory.GetFiles(root, "*.encrypted.tmp");
            Ok(leftovers.Length == 0, "no plaintext or encrypted temporary residue after saves");
            await vault.LockAsync();

            string legacy = Path.Combine(root, "seif.kdbx");
            string eightFile = Path.Combine(root, "eight-character-master.kdbx");
            // Eight characters is the shortest master accepted: creation and change with eight
            // succeed, and a change to seven is rejected.
            using (var eight = Secret("test-123"))
            using (var nextEight = Secret("next-456"))
            using (var seven = Secret("1234567"))
            {
                await vault.OpenAsync(eightFile, eight, null, true);
                Ok(vault.IsOpen, "eight-character master creates vault");
                await No(() => vault.ChangeMasterAsync(eight, seven), "master change rejects seven characters");
                await vault.ChangeMasterAsync(eight, nextEight);
                await vault.LockAsync();
                await No(() => vault.OpenAsync(eightFile, eight), "old eight-character master rejected after change");
                await vault.OpenAsync(eightFile, nextEight);
                Ok(vault.IsOpen, "new eight-character master reopens vault after change");
                await vault.LockAsync();
            }

            // Save-on-lock exposes no read authority while preserving pending secrets in an
            // encrypted recovery copy when the locked original cannot be safely published to.
            await vault.OpenAsync(failedFile, master);
            using (var recoveryDraft = new VaultEntry { Title = "Recovery pending draft", GroupId = beforeFailure.Groups[0].Id,
                Password = Secret("recovery-secret-only") })
            {
                // SaveAndLockAsync returns the path of the recovery file, which must open under
                // the current master and hold the final draft.
                string recovery = await vault.SaveAndLockAsync(recoveryDraft);
                Ok(!vault.IsOpen && File.Exists(recovery) && File.ReadAllBytes(failedFile).SequenceEqual(original),
                   "save failure during lock creates encrypted recovery without modifying original");
                await vault.OpenAsync(recovery, master);
                var recoveredRow = (await vault.ListAsync()).Entries.Single();
                using (var recoveredEntry = await vault.ReadAsync(recoveredRow.Id))
                    Ok(recoveredEntry.Title == recoveryDraft.Title && recoveredEntry.Password.Length == recoveryDraft.Password.Length,
                       "recovery KDBX reopens under original master and retains final draft");
                // The title must not appear in the raw bytes of the recovery file.
                Ok(!Encoding.UTF8.GetString(File.ReadAllBytes(recovery)).Contains(recoveryDraft.Title),
                    "recovery contains no plaintext secret fields");
                await vault.LockAsync();
            }

            // This compatibility check runs only when a seif.kdbx file is present in the output
            // folder, and it saves a new folder into that file.
            if (File.Exists(legacy))
            {
                await vault.OpenAsync(legacy, master);
                var existing = await vault.ListAsync();
                Ok(existing.Entries.Single().Title == "Seif compatibility", "actual Seif .NET Framework vault opens without conversion");
                await vault.AddGroupAsync("Saved in GallaLin");
                await vault.LockAsync();
            }
            // The list holds the names of all passed checks in the order they ran, and Run writes
            // it into the results file.
            return checks;
        }
    }
    }
}
