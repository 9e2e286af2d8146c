/*
 * Copies a vault account's login or password to the clipboard, drives the pane through scripted
 * self-checks, and handles the mouse and drag-and-drop gestures that move sites into folders and
 * reorder sites and folders. Small scope classes hold the state that handlers and polled
 * conditions need. They read and write the pane's shared fields: busy, locking, epoch, snapshot,
 * dragScope, dragSite, dragStart and folderDropMenu. Every drag carries a transfer object stamped
 * with the pane's dragScope and epoch, and the pane's AcceptTransfer or AcceptOrder decides
 * whether a drop is honoured. The diagnostics show that a transfer stamped with an older epoch is
 * refused. The diagnostics poll with WaitUntilAsync between steps because saves, moves and locks
 * finish asynchronously.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GallaLin.Passwords;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;

namespace GallaLin;

public partial class PasswordPane : UserControl
{
    /// <summary>
    /// Returns true only when the clipboard's owned sequence changed during the call. For the
    /// account open in the editor, it copies what the Login and Secret fields hold now, including
    /// unsaved edits. For any other account, it copies the row's login or the password read from
    /// the vault.
    /// </summary>
    private async Task<bool> CopyAccountFieldAsync(string id, bool password)
    {
        // No copy is attempted while the vault is closed, another operation is running, a lock is
        // under way or the pane is disposed.
        if (!vault.IsOpen || busy || locking || disposed)
            return false;
        // snapshot may be null, and an id missing from it also yields false.
        VaultRow? row = snapshot?.Entries.FirstOrDefault(r => r.Id == id);
        if (row is null)
            return false;

        // These three values let a copy that waited on the vault notice that the world moved on.
        // Example: two quick copies take request numbers 5 and 6. When the first one's password
        // read completes, accountCopyRequest is already 6, so the first returns false and only the
        // second reaches the clipboard.
        int requestEpoch = epoch;
        int request = ++accountCopyRequest;
        uint sequence = clipboard.OwnedSequence;
        Activity();
        HideSecret();
        try
        {
            if (!password)
            {
                clipboard.Copy(id == selectedId ? Login.Text : row.Login);
            }
            else if (id == selectedId)
            {
                clipboard.Copy(Secret.Password);
            }
            else
            {
                using SecureString secret = await vault.ReadPasswordAsync(id);
                // This check runs after the await because the vault may have been locked or
                // reopened in the meantime, a newer copy request may have started, or something
                // else may have written the secret clipboard. In any of those cases the stale
                // password is dropped instead of overwriting the newer state.
                if (requestEpoch != epoch || request != accountCopyRequest || sequence != clipboard.OwnedSequence
                    || !vault.IsOpen || locking || disposed)
                    return false;
                // The unmanaged Unicode copy exists only for the Copy call and is zeroed and freed
                // in the finally block, even if Copy throws.
                IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(secret);
                try
                {
                    clipboard.Copy(Marshal.PtrToStringUni(text) ?? "");
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(text);
                }
            }

            // If Copy left the owned sequence unchanged, nothing new reached the clipboard, so no
            // success status is shown.
            if (clipboard.OwnedSequence == sequence)
                return false;
            SaveStatus.Text = (password ? "Пароль" : "Логин") + " скопирован · очистка через 20 секунд";
            return true;
        }
        catch
        {
            // The failure text is shown only if the same vault session is still open and not
            // locking, so an error caused by a lock does not surface on the unlock screen.
            if (requestEpoch == epoch && vault.IsOpen && !locking)
                SaveStatus.Text = "Не удалось скопировать. Повторите попытку.";
            return false;
        }
    }

    private sealed partial class SelfTestScope
    {
        /// <summary>
        /// Builds a DragEventArgs through its non-public constructor, since the type has no public
        /// one, and raises it on folderItem. The drag reports the left button held, Move allowed
        /// and a point 10,10 inside the item. A VaultSiteTransfer is stored under its own type
        /// format, and anything else as Unicode text, so both accepted and foreign payloads can be
        /// tested. The args are returned so the caller can read the Effects the handlers chose.
        /// </summary>
        internal DragEventArgs RaiseFolderDrag(object payload, RoutedEvent routedEvent)
        {
            IDataObject data = payload is VaultSiteTransfer transfer
                ? new DataObject(typeof(VaultSiteTransfer), transfer)
                : new DataObject(DataFormats.UnicodeText, payload);
            var args = (DragEventArgs)Activator.CreateInstance(
                typeof(DragEventArgs),
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new object[] { data, DragDropKeyStates.LeftMouseButton, DragDropEffects.Move, folderItem, new Point(10, 10) },
                null)!;
            // The routed event chooses which handlers run, DragOver or Drop. The same payload is
            // reused for both.
            args.RoutedEvent = routedEvent;
            folderItem.RaiseEvent(args);
            return args;
        }

        internal bool AllRowsInDestination()
        {
            // The method-group delegate is created on first use and cached in rowInDestination.
            // Requiring !busy keeps the poll from reading a snapshot while the move is still being
            // written.
            return !pane.busy && pane.snapshot.Entries.All(rowInDestination ??= RowInDestination);
        }

        internal bool RowInDestination(VaultRow row)
        {
            return row.GroupId == destination.Id;
        }

        internal bool IsDestination(VaultGroup g)
        {
            return g.Id == destination.Id;
        }

        internal bool FolderRowIsTall(object item)
        {
            // The cast assumes the container has been generated and measured, which is why the
            // callers run UpdateLayout first. A height of 42 or more is what the checks treat as a
            // full-height folder row.
            return ((ListBoxItem)pane.Folders.ItemContainerGenerator.ContainerFromItem(item)).ActualHeight >= 42;
        }

        internal bool SiteHasTemporaryAccount(VaultSiteCard s)
        {
            // The predicate delegate is cached in isTemporaryAccount on first use, the same way as
            // rowInDestination.
            return s.Accounts.Any(isTemporaryAccount ??= IsTemporaryAccount);
        }

        internal bool IsTemporaryAccount(VaultRow account)
        {
            return account.Id == temporaryId;
        }

        internal bool HistoryDialogOpen()
        {
            return pane.secretDialog is VaultHistoryDialog;
        }

        internal bool HistorySecretVisible()
        {
            return historySecret.Visibility == Visibility.Visible;
        }

        internal bool Idle()
        {
            return !pane.busy;
        }

        /// <summary>
        /// Handler for a Copy command binding added to the pane itself. Any hit means a copy left
        /// the field instead of being handled by the field's own binding.
        /// </summary>
        internal void CountCopy(object sender, ExecutedRoutedEventArgs e)
        {
            copyHits++;
        }

        internal void PressPinKey(string key)
        {
            // Keypad buttons are found by their string Tag, such as "1" or "⌫". Single throws if
            // no button or more than one carries the tag, which fails the run. The click is raised
            // directly, so no mouse input is involved.
            pane.PinKeypad.Children.Cast<Button>()
                .Single(b => (string)b.Tag == key)
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        internal async Task ReopenWithMasterAsync()
        {
            // Fills in the test master phrase, invokes the Unlock handler directly and waits for
            // the pane to go idle before checking that the vault opened.
            pane.Master.Password = "test-123";
            pane.Unlock(pane, new RoutedEventArgs());
            await PasswordPane.WaitUntilAsync(() => !pane.busy);
            check(pane.vault.IsOpen, "master reopens locked vault");
        }

        internal bool VaultLocked()
        {
            // Locked means the vault is closed and the lock sequence has also finished, so a step
            // does not continue mid-lock.
            return !pane.vault.IsOpen && !pane.locking;
        }

        internal bool NotLocking()
        {
            return !pane.locking;
        }

        internal bool IdleAndHidden()
        {
            // Used after hiding the window: the pane must be idle and no longer visible.
            return !pane.busy && !pane.IsVisible;
        }
    }

    /// <summary>
    /// The state RunDiagnostics shares with its checks: the pane under test, the check recorder,
    /// the folder a site is moved to and the folder row it is dropped on, the second account of a
    /// site, the element showing a revealed password, and how often a copy escaped to the pane.
    /// </summary>
    private sealed partial class SelfTestScope
    {
        public PasswordPane pane;

        /// <summary>
        /// Cached predicate delegates, filled on first use by AllRowsInDestination and
        /// SiteHasTemporaryAccount.
        /// </summary>
        public Func<VaultRow, bool>? rowInDestination;

        public Func<VaultRow, bool>? isTemporaryAccount;

        public Action<bool, string> check;

        public VaultGroup destination;

        public FrameworkElement folderItem;

        public string temporaryId = "";

        public UIElement historySecret;

        /// <summary>
        /// Stays 0 as long as every copy is handled by the field; CountCopy raises it.
        /// </summary>
        public int copyHits;
    }

    /// <summary>
    /// Self-check of the vault pane in its window. It creates a vault under output with the test
    /// master password and drives the pane as a user would: typing and saving accounts, copying
    /// through the secret clipboard, dragging a site onto a folder, reordering folders and sites,
    /// the trash, the password history, the PIN keypad and its five-try limit, and locking by
    /// hand, by a session lock, by suspend and by hiding. The first failed check throws; the
    /// passed checks are returned.
    /// </summary>
    internal async Task<List<string>> RunDiagnostics(string output)
    {
        var checks = new List<string>();
        var test = new SelfTestScope { pane = this };
        // The first failed check throws with its name, so no later step runs against a pane left
        // in an unexpected state.
        test.check = (passed, name) =>
        {
            if (!passed) throw new InvalidOperationException("Password UI check failed: " + name);
            checks.Add(name);
        };
        Directory.CreateDirectory(output);
        // A fresh file name per run, with a Guid in "N" form (32 hex digits), keeps repeated runs
        // in the same output folder from colliding.
        file = Path.Combine(output, "ui-" + Guid.NewGuid().ToString("N") + ".kdbx");
        // These settings put the unlock card into new-vault mode before it is refreshed and the
        // test phrase is entered in both boxes.
        create = true;
        pinMode = false;
        UpdateUnlock();
        Master.Password = "test-123";
        MasterConfirm.Password = "test-123";
        // The ready scope completes on the first rendered frame in which the pane is idle, the
        // vault is open and the workspace is visible. The Rendering handler is removed in finally
        // even when the 30-second WaitAsync throws a TimeoutException.
        var ready = new SelfTestReadyScope { test = test, readyFrame = new TaskCompletionSource() };
        CompositionTarget.Rendering += ready.OnRendering;
        try
        {
            Unlock(this, new RoutedEventArgs());
            await ready.readyFrame.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally { CompositionTarget.Rendering -= ready.OnRendering; }
        test.check(File.Exists(file) && UnlockScreen.Visibility == Visibility.Collapsed, "a new vault is created and its workspace drawn");
        // An empty SecurePassword in both boxes shows that the unlock card discarded the phrases
        // after creating the vault.
        test.check(Master.SecurePassword.Length == 0 && MasterConfirm.SecurePassword.Length == 0, "the master phrases are cleared from the unlock card");

        await RunAsync(async () =>
        {
            snapshot = await vault.AddGroupAsync("Личное");
            snapshot = await vault.AddGroupAsync("Работа");
            UpdateLists();
        });
        await WaitUntilAsync(test.Idle);
        UpdateLayout();
        // After two folders are added, the check expects three rows in the folder list.
        test.check(Folders.Items.Count == 3 && Folders.Items.Cast<object>().All(test.FolderRowIsTall), "new folders are listed at full row height");

        NewPassword();
        await WaitUntilAsync(test.Idle);
        // A draft has no selected id yet and is already marked dirty.
        test.check(DetailsPanel.Visibility == Visibility.Visible && selectedId.Length == 0 && dirty, "a new account opens as an unsaved draft");
        Site.Text = "example.com";
        Login.Text = "alex@example.com";
        Secret.Password = "first-secret-1";
        await SaveAsync(true);
        VaultRow? first = snapshot.Entries.FirstOrDefault(row => row.Login == "alex@example.com");
        test.check(!dirty && first is not null && selectedId == first.Id, "saving writes the account and keeps it open");
        // The stored secret is read back from the vault and compared as plain text, so any change
        // to the value on the way in would fail here.
        using (SecureString stored = await vault.ReadPasswordAsync(first!.Id))
            test.check(Plain(stored) == "first-secret-1", "the password is stored exactly as typed");

        AddAccount();
        await WaitUntilAsync(test.Idle);
        Login.Text = "temp@example.com";
        Secret.Password = "temp-secret";
        await SaveAsync(true);
        test.temporaryId = selectedId;
        // The second account keeps the same site, so the list must still show exactly one card,
        // and that card must contain the new account.
        test.check(test.temporaryId.Length > 0 && test.temporaryId != first.Id && Rows.Items.Count == 1
            && Rows.Items.Cast<VaultSiteCard>().Any(test.SiteHasTemporaryAccount), "a second account of the site joins its card");

        // A copy that escaped the field's own binding would reach this binding on the pane.
        var copyCommand = new CommandBinding(ApplicationCommands.Copy, test.CountCopy);
        // The binding is removed in finally so the counting handler never stays on the pane after
        // this step.
        CommandBindings.Add(copyCommand);
        try
        {
            Login.Focus();
            Login.SelectAll();
            // With all of Login selected, Copy is executed on the field as a keyboard shortcut
            // would trigger it. The clipboard must then hold the login while copyHits stays 0.
            ApplicationCommands.Copy.Execute(null, Login);
            test.check(ReadTestClipboardText() == "temp@example.com" && test.copyHits == 0, "copying a field goes through the secret clipboard only");
            // These are the Windows clipboard formats that keep content out of clipboard history,
            // cloud clipboard sync and clipboard monitors. The first two must be present with a
            // zero value, and the third must be present.
            test.check(TestClipboardZeroFlag("CanIncludeInClipboardHistory") && TestClipboardZeroFlag("CanUploadToCloudClipboard")
                && TestClipboardHasFormat("ExcludeClipboardContentFromMonitorProcessing"),
                "a copied secret is kept out of clipboard history, cloud sync and clipboard monitors");
        }
        finally { CommandBindings.Remove(copyCommand); }

        test.destination = snapshot.Groups.First(group => group.LeafName == "Работа");
        VaultSiteCard site = Rows.Items.Cast<VaultSiteCard>().Single();
        UpdateLayout();
        // UpdateLayout runs first so the destination folder's container exists and can be found.
        test.folderItem = (FrameworkElement)Folders.ItemContainerGenerator.ContainerFromItem(Folders.Items.Cast<VaultGroup>().First(test.IsDestination));
        // The site key dropped as plain Unicode text must be refused, and no row may have moved
        // into the folder.
        test.check(test.RaiseFolderDrag(site.Key, DragDrop.DropEvent).Effects == DragDropEffects.None
            && !snapshot.Entries.Any(test.RowInDestination), "plain text dropped on a folder is refused");
        // A transfer stamped with the previous epoch stands for a drag started before the vault
        // was reopened, and it must be refused.
        test.check(test.RaiseFolderDrag(new VaultSiteTransfer(dragScope, epoch - 1, site.Key), DragDrop.DropEvent).Effects == DragDropEffects.None,
            "a site dragged before the vault was reopened is refused");
        var transfer = new VaultSiteTransfer(dragScope, epoch, site.Key);
        test.check(test.RaiseFolderDrag(transfer, DragDrop.DragOverEvent).Effects == DragDropEffects.Move, "a folder accepts a site dragged over it");
        test.RaiseFolderDrag(transfer, DragDrop.DropEvent);
        // The drop starts an asynchronous move, so the step waits until every row reports the
        // destination folder and the pane is idle.
        await WaitUntilAsync(test.AllRowsInDestination);
        test.check(editingGroupId == test.destination.Id, "the open account follows its site into the folder");
        SelectVaultFolder(test.destination.Id, false);
        await WaitUntilAsync(test.Idle);
        test.check(Folders.SelectedItem is VaultGroup opened && test.IsDestination(opened) && Rows.Items.Count == 1,
            "opening the folder shows the moved site");
        SelectVaultFolder("", false);
        await WaitUntilAsync(test.Idle);

        var move = new SelfTestMoveScope { test = test, destinationId = test.destination.Id };
        // With after set to false, the destination folder is placed before the current first
        // folder. The poll then waits until it heads the snapshot's group list.
        await ReorderVaultAsync(new VaultOrderTransfer(dragScope, epoch, true, test.destination.Id), snapshot.Groups[0].Id, false);
        await WaitUntilAsync(move.FolderMovedToTop);
        test.check(test.IsDestination(Folders.Items.Cast<VaultGroup>().First()), "a folder dropped before the first one takes its place");

        NewPassword();
        await WaitUntilAsync(test.Idle);
        Site.Text = "github.com";
        Login.Text = "alex-demo";
        Secret.Password = "second-secret";
        await SaveAsync(true);
        // siteSource is the older card, the one not keyed by github.com's domain.
        move.siteSource = Rows.Items.Cast<VaultSiteCard>().First(card => card.Key != VaultRow.Domain("github.com"));
        test.check(Rows.Items.Count == 2 && ((VaultSiteCard)Rows.Items[0]).Key != move.siteSource.Key, "the newest site is listed first");
        // The older card is dropped before the newest one, which is at index 0. The poll waits
        // until it is at index 0.
        await ReorderSiteAsync(new VaultSiteTransfer(dragScope, epoch, move.siteSource.Key), ((VaultSiteCard)Rows.Items[0]).Key, false);
        await WaitUntilAsync(move.SiteMovedToTop);
        test.check(Rows.Items.Count == 2, "a site dropped before the first one takes its place");

        await OpenEntryAsync(test.temporaryId, true);
        // The trash must hold exactly one entry afterwards, and the site card must no longer list
        // the deleted account.
        await DeleteSelectionAsync(snapshot.Entries.First(test.IsTemporaryAccount), false);
        test.check(!snapshot.Entries.Any(test.IsTemporaryAccount) && !Rows.Items.Cast<VaultSiteCard>().Any(test.SiteHasTemporaryAccount)
            && snapshot.Trash.Count == 1, "a deleted account leaves its site card for the trash");

        await OpenEntryAsync(first.Id, true);
        Secret.Password = "first-secret-2";
        await SaveAsync(true);
        test.check((await vault.HistoryAsync(first.Id)).Count >= 1, "a changed password keeps the old one in its history");
        test.historySecret = Revealed;
        // Revealed is the element that shows the password once it is revealed. The check compares
        // its text with the password just saved.
        RevealSecret(RevealButton, new RoutedEventArgs());
        test.check(test.HistorySecretVisible() && Revealed.Text == "first-secret-2", "reveal shows the current password");
        // The history load is started but not awaited, so the lock can be made while the dialog is
        // open. The task is awaited afterwards so it finishes before the run goes on.
        Task history = LoadHistoryAsync();
        await WaitUntilAsync(test.HistoryDialogOpen);
        await LockVaultAsync();
        await history;
        await WaitUntilAsync(test.VaultLocked);
        test.check(!test.HistoryDialogOpen() && !test.HistorySecretVisible() && Revealed.Text.Length == 0,
            "locking closes the history dialog and hides the revealed password");
        // After the lock, the login copied earlier must no longer be on the clipboard.
        test.check(ReadTestClipboardText() != "temp@example.com", "locking takes the copied secret off the clipboard");

        await test.ReopenWithMasterAsync();
        await RunAsync(() => vault.EnablePinAsync("2468"));
        await WaitUntilAsync(test.Idle);
        test.check(vault.HasPin(file), "a PIN can be set for the vault");
        await LockVaultAsync();
        await WaitUntilAsync(test.VaultLocked);
        test.check(pinMode && PinKeypad.Visibility == Visibility.Visible, "a vault with a PIN offers the keypad when locked");
        // Master doubles as the PIN field. One digit followed by backspace must leave it empty.
        test.PressPinKey("1");
        test.PressPinKey("⌫");
        test.check(Master.SecurePassword.Length == 0, "the keypad's backspace removes the last digit");
        // No confirm key is pressed, so the fourth digit alone must start the unlock.
        foreach (string key in new[] { "2", "4", "6", "8" }) test.PressPinKey(key);
        await WaitUntilAsync(test.Idle);
        test.check(vault.IsOpen, "four keypad digits unlock the vault");
        await LockVaultAsync();
        await WaitUntilAsync(test.VaultLocked);
        int attempts = 0;
        // Wrong PINs are entered until pin mode ends, for at most five tries. Example: if pin mode
        // ended after the third try, attempts would be 3 and the check below would fail. The PIN
        // must survive exactly four failures.
        while (pinMode && attempts < 5)
        {
            attempts++;
            foreach (string key in new[] { "0", "0", "0", "0" }) test.PressPinKey(key);
            await WaitUntilAsync(test.Idle);
            test.check(!vault.IsOpen, "wrong PIN " + attempts + " is refused");
        }
        test.check(attempts == 5 && !pinMode && !vault.HasPin(file) && PinKeypad.Visibility != Visibility.Visible,
            "the fifth wrong PIN turns the PIN off and asks for the master password");
        await test.ReopenWithMasterAsync();

        await OpenEntryAsync(first.Id, true);
        Memo.Text = "Черновик перед блокировкой";
        // Both calls are made before either is awaited, so they must return the same Task
        // instance.
        Task firstLock = LockVaultAsync(), secondLock = LockVaultAsync();
        test.check(ReferenceEquals(firstLock, secondLock), "lock requests made together share one lock");
        await firstLock;
        await WaitUntilAsync(test.NotLocking);
        // LastLockSaved reports that the lock wrote the draft before closing. The note is then
        // read back after reopening.
        test.check(LastLockSaved && !vault.IsOpen, "locking with an unsaved draft saves it first");
        await test.ReopenWithMasterAsync();
        using (VaultEntry entry = await vault.ReadAsync(first.Id))
            test.check(entry.Notes == "Черновик перед блокировкой", "the draft saved by the lock is in the vault");

        // The session and power handlers are called directly with constructed event arguments, so
        // no real session lock or suspend is needed.
        SessionChanged(this, new Microsoft.Win32.SessionSwitchEventArgs(Microsoft.Win32.SessionSwitchReason.SessionLock));
        await WaitUntilAsync(test.VaultLocked);
        test.check(UnlockScreen.Visibility == Visibility.Visible, "locking the Windows session locks the vault");
        await test.ReopenWithMasterAsync();
        PowerChanged(this, new Microsoft.Win32.PowerModeChangedEventArgs(Microsoft.Win32.PowerModes.Suspend));
        await WaitUntilAsync(test.VaultLocked);
        test.check(snapshot is null, "suspending the computer locks the vault");

        await test.ReopenWithMasterAsync();
        // A nonzero grace period must leave the vault open and set hideGraceUntil. ResumeVault
        // then has to reset it to 0 without closing the vault.
        test.check(await PrepareHideAsync(300) && vault.IsOpen && hideGraceUntil > 0, "hiding with a grace period keeps the vault open");
        ResumeVault();
        test.check(vault.IsOpen && hideGraceUntil == 0, "coming back within the grace period needs no PIN");
        // With a grace period of 0, the vault must be closed by the time PrepareHideAsync returns.
        test.check(await PrepareHideAsync(0) && !vault.IsOpen, "hiding without a grace period locks at once");
        await WaitUntilAsync(test.NotLocking);

        await test.ReopenWithMasterAsync();
        var window = (MainWindow)Window.GetWindow(this);
        // The window is hidden through its test hook and restored with Reveal at the end, so the
        // window is shown again before the checks are returned.
        window.HideForTest();
        await WaitUntilAsync(test.IdleAndHidden);
        test.check(!vault.IsOpen && UnlockScreen.Visibility == Visibility.Visible, "hiding the window locks the vault");
        window.Reveal();
        return checks;
    }

    /// <summary>
    /// Typing self-check: every character goes through WPF text input into its field, the way the
    /// keyboard delivers it. It creates a vault under output from a typed master phrase and Enter,
    /// types an account with Cyrillic letters and symbols, checks that autosave stores exactly what
    /// was typed, that the fields stay editable and keep what is typed while a save runs, and that
    /// the PIN field takes digits only and unlocks at the fourth. The first failure throws; the
    /// passed checks are returned.
    /// </summary>
    internal async Task<List<string>> RunTypingDiagnostics(string output)
    {
        var checks = new List<string>();
        // Same contract as the check recorder in RunDiagnostics: the first failure throws with its
        // name, and passed names are collected in order.
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException("Typing check failed: " + name);
            checks.Add(name);
        }
        // Focuses the field and sends each character as its own text input.
        void Type(UIElement target, string text)
        {
            target.Focus();
            foreach (char character in text)
                TextCompositionManager.StartComposition(new TextComposition(InputManager.Current, target, character.ToString()));
        }
        // A key press: the preview event first, then the bubbling one unless the preview was
        // handled.
        void Press(UIElement target, Key key)
        {
            // Key events need a presentation source, and the pane's own source is used. The
            // bubbling KeyDown is skipped when a preview handler consumed the key, as real input
            // routing does.
            PresentationSource source = PresentationSource.FromVisual(this);
            var preview = new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            target.RaiseEvent(preview);
            if (!preview.Handled)
                target.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key) { RoutedEvent = Keyboard.KeyDownEvent });
        }
        Directory.CreateDirectory(output);
        file = Path.Combine(output, "typing-" + Guid.NewGuid().ToString("N") + ".kdbx");
        create = true;
        pinMode = false;
        UpdateUnlock();
        UpdateLayout();
        Type(Master, "test-123");
        Type(MasterConfirm, "test-123");
        Check(Master.Password == "test-123" && MasterConfirm.Password == "test-123", "the master phrase is typed into the unlock card");
        // Enter in the master box must create and open the vault with no button click.
        Press(Master, Key.Enter);
        await WaitUntilAsync(() => vault.IsOpen && !busy);
        Check(Master.SecurePassword.Length == 0 && Workspace.Visibility == Visibility.Visible, "Enter creates and opens the vault");

        NewPassword();
        await WaitUntilAsync(() => !busy && DetailsPanel.Visibility == Visibility.Visible);
        // The password mixes Cyrillic, the № sign, a space, both quote marks and angle brackets,
        // so any escaping or dropped character would change what is stored.
        const string site = "typing.example", login = "пользователь@typing.example", password = "Pa$$w0rd-Ёж_№1 \"'<>";
        Type(Site, site);
        Type(Login, login);
        Type(Secret, password);
        Check(Site.Text == site && Login.Text == login && Secret.Password == password, "every typed character lands in its field");
        Check(dirty && SaveButton.IsEnabled, "typing marks the account unsaved");
        // No save is called here; the wait passes only once the autosave has cleared dirty.
        await WaitUntilAsync(() => !dirty && !busy);
        VaultRow? saved = snapshot.Entries.FirstOrDefault(row => row.Login == login);
        Check(saved is not null && saved.Site == site, "autosave stores the typed site and login");
        using (SecureString stored = await vault.ReadPasswordAsync(saved!.Id))
            Check(Plain(stored) == password, "autosave stores the typed password exactly");

        Type(Memo, "первая строка");
        // The save is started without awaiting it, so the check can confirm that the editor stays
        // enabled while busy is true. More text is then typed mid-save.
        Task saving = SaveAsync(true);
        Check(busy && Editor.IsEnabled && Memo.IsEnabled, "the fields stay editable while a save runs");
        Type(Memo, " и вторая");
        await saving;
        // A second wait for a clean, idle state is needed because the text typed during the first
        // save is written by a later save.
        await WaitUntilAsync(() => !dirty && !busy);
        using (VaultEntry entry = await vault.ReadAsync(saved.Id))
            Check(entry.Notes == "первая строка и вторая" && Memo.Text == entry.Notes, "text typed during a save is saved too");

        await RunAsync(() => vault.EnablePinAsync("1357"));
        await LockVaultAsync();
        Check(pinMode && !vault.IsOpen, "the locked vault asks for its PIN");
        // "1x3" must leave "13": the letter is dropped and the digits are kept in order.
        Type(Master, "1x3");
        Check(Master.Password == "13", "the PIN field ignores letters");
        Type(Master, "57");
        await WaitUntilAsync(() => vault.IsOpen && !busy);
        Check(Master.SecurePassword.Length == 0, "typing the fourth PIN digit unlocks the vault");
        return checks;
    }

    /// <summary>
    /// Typography audit of the vault fields for AuditEditorTypography: every field is regular and
    /// upright, the editor fields share one size, and a revealed password keeps the typeface of the
    /// hidden one. The first failure throws; the passed checks are returned.
    /// </summary>
    internal IEnumerable<string> AuditTypographyFields()
    {
        var checks = new List<string>();
        void Expect(bool condition, string check)
        {
            if (!condition) throw new InvalidOperationException(check);
            checks.Add(check);
        }
        // All seven fields must be regular and upright, including the two master phrase boxes on
        // the unlock card.
        Control[] fields = [Site, Login, Memo, Revealed, Secret, Master, MasterConfirm];
        Expect(fields.All(field => field.FontWeight == FontWeights.Normal && field.FontStyle == FontStyles.Normal),
            "vault fields use regular upright text");
        // Only the five editor fields must share a size. Distinct leaving one value means they are
        // all equal.
        Expect(new Control[] { Site, Login, Memo, Revealed, Secret }.Select(field => field.FontSize).Distinct().Count() == 1,
            "vault editor fields share one text size");
        // Typefaces are compared by FontFamily.Source, so two family objects naming the same fonts
        // count as equal.
        Expect(Revealed.FontFamily.Source == Secret.FontFamily.Source && Revealed.FontSize == Secret.FontSize,
            "a revealed password keeps the typeface of the hidden one");
        return checks;
    }

    /// <summary>
    /// Lets the dispatcher run until the condition holds, checking every 20 ms. A state not reached
    /// within 30 seconds throws, so a stuck step fails the run instead of hanging it.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The condition is tested before the first delay, so a state that already holds returns at
        // once.
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(30))
                throw new TimeoutException("The password pane did not reach the expected state within 30 seconds.");
            // Awaiting the delay on the UI thread lets the dispatcher run bindings, layout and
            // pending continuations between polls.
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// A secure string's text for comparing it with what was typed; the unmanaged copy is zeroed
    /// and freed.
    /// </summary>
    private static string Plain(SecureString secret)
    {
        IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(secret);
        try { return Marshal.PtrToStringUni(text) ?? ""; }
        finally { Marshal.ZeroFreeGlobalAllocUnicode(text); }
    }

    /// <summary>
    /// Polled conditions for the reorder steps. Each one waits for the pane to be idle and for the
    /// moved folder or site to be first.
    /// </summary>
    private sealed class SelfTestMoveScope
    {
        public string destinationId;
        public VaultSiteCard siteSource;
        public SelfTestScope test;

        internal bool FolderMovedToTop()
        {
            return !test.pane.busy && test.pane.snapshot.Groups[0].Id == destinationId;
        }

        internal bool SiteMovedToTop()
        {
            return !test.pane.busy && ((VaultSiteCard)test.pane.Rows.Items[0]).Key == siteSource.Key;
        }
    }

    /// <summary>
    /// Hooked to CompositionTarget.Rendering while the vault is being created. TrySetResult is used
    /// because frames keep arriving after the task has completed.
    /// </summary>
    private sealed class SelfTestReadyScope
    {
        public TaskCompletionSource readyFrame;
        public SelfTestScope test;

        internal void OnRendering(object sender, EventArgs e)
        {
            if (!test.pane.busy && test.pane.vault.IsOpen && test.pane.Workspace.IsVisible)
                readyFrame.TrySetResult();
        }
    }

    /// <summary>
    /// Handlers for site cards in the Rows list. A short press selects a card, a press and move
    /// past the system drag distance drags it, and it can be dropped before or after another card
    /// or onto a folder. siteHint draws the insertion line.
    /// </summary>
    private sealed class SiteDragScope
    {
        public MainWindow.InsertionHint siteHint;
        public PasswordPane pane;

        internal void SiteDragOver(object sender, DragEventArgs e)
        {
            HandleSiteDrag(e, false);
        }

        internal void SiteDrop(object sender, DragEventArgs e)
        {
            HandleSiteDrag(e, true);
        }

        internal void SiteDragLeave(object sender, DragEventArgs e)
        {
            siteHint.Clear();
        }

        internal void HandleSiteDrag(DragEventArgs e, bool drop)
        {
            // Data that is not a site transfer is left untouched for other handlers. From here on
            // the event is handled, and the effect stays None unless every test below passes.
            if (e.Data.GetData(typeof(VaultSiteTransfer)) is not VaultSiteTransfer transfer)
                return;
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            // The drop is refused when Move is not allowed, the pane rejects the transfer, the
            // pane is busy, the pointer is not over a card, or the card is the one being dragged.
            if (!e.AllowedEffects.HasFlag(DragDropEffects.Move) || !pane.AcceptTransfer(transfer) || pane.busy
                || ItemsControl.ContainerFromElement(pane.Rows, e.OriginalSource as DependencyObject) is not ListBoxItem item
                || item.Content is not VaultSiteCard target
                || target.Key == transfer.Domain)
            {
                siteHint.Clear();
                return;
            }

            // The lower half of the card means after. Example: on a card 40 high, a pointer at y =
            // 25 gives 25 ≥ 20, so the site goes after it.
            bool after = e.GetPosition(item).Y >= item.ActualHeight / 2;
            e.Effects = DragDropEffects.Move;
            if (!drop)
            {
                siteHint.Show(item, after);
                return;
            }
            siteHint.Clear();
            // The reorder is started without awaiting it, so the drop handler returns while the
            // move runs.
            pane.ReorderSiteAsync(transfer, target.Key, after);
        }

        internal void SiteMouseDown(object sender, MouseButtonEventArgs e)
        {
            pane.dragStart = e.GetPosition(pane.Rows);
            // Only a single click on a card arms a drag, and a double click leaves dragSite null.
            pane.dragSite = e.ClickCount == 1
                && ItemsControl.ContainerFromElement(pane.Rows, e.OriginalSource as DependencyObject) is ListBoxItem item
                && item.Content is VaultSiteCard site
                    ? site
                    : null;
            // Marking the press handled keeps the list from acting on it. SiteMouseUp makes the
            // selection instead when the button is released over the same card.
            if (pane.dragSite is not null)
                e.Handled = true;
        }

        internal void SiteMouseUp(object sender, MouseButtonEventArgs e)
        {
            VaultSiteCard? pressed = pane.dragSite;
            // dragSite is cleared before the guards, so a release always disarms a pending drag.
            pane.dragSite = null;
            if (pressed is null || pane.busy || pane.locking || !pane.vault.IsOpen)
                return;
            if (ItemsControl.ContainerFromElement(pane.Rows, e.OriginalSource as DependencyObject) is ListBoxItem item
                && item.Content is VaultSiteCard site
                && pressed.Key == site.Key)
            {
                e.Handled = true;
                item.Focus();
                pane.Rows.SelectedItem = site;
            }
        }

        internal void SiteMouseMove(object sender, MouseEventArgs e)
        {
            if (pane.dragSite is null || e.LeftButton != MouseButtonState.Pressed || pane.busy || pane.locking || !pane.vault.IsOpen)
                return;
            Point position = e.GetPosition(pane.Rows);
            // Movement smaller than the system drag distance on both axes is treated as part of a
            // click. Example: with a minimum of 4 pixels, a 3-pixel move in each direction starts
            // nothing.
            if (Math.Abs(position.X - pane.dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - pane.dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // The transfer is built before dragSite is cleared, and clearing it keeps later moves
            // from starting a second drag. Mouse capture is released because DoDragDrop runs its
            // own loop until the drop ends.
            var transfer = new VaultSiteTransfer(pane.dragScope, pane.epoch, pane.dragSite.Key);
            pane.dragSite = null;
            pane.HideSecret();
            e.Handled = true;
            Mouse.Capture(null);
            try
            {
                DragDrop.DoDragDrop(pane.Rows, new DataObject(typeof(VaultSiteTransfer), transfer), DragDropEffects.Move);
            }
            finally
            {
                // The cleanup runs whether or not the drop succeeded. It removes the insertion
                // line and closes the folder menu that GroupButtonDragOver may have opened during
                // the drag.
                siteHint.Clear();
                pane.folderDropMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
                pane.folderDropMenu = null;
            }
        }

        /// <summary>
        /// While an accepted site drag hovers the group button, this handler opens a menu with one
        /// item per folder. Each item takes drops through the pane's folder drag handlers. The
        /// button itself never accepts the drop, and an open menu is not rebuilt.
        /// </summary>
        internal void GroupButtonDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            if (!pane.AcceptTransfer(e.Data.GetData(typeof(VaultSiteTransfer)) as VaultSiteTransfer)
                || pane.folderDropMenu?.IsOpen == true)
                return;

            pane.folderDropMenu = new ContextMenu();
            foreach (VaultGroup group in pane.snapshot.Groups)
            {
                var item = new MenuItem
                {
                    Header = group.Name,
                    Tag = group,
                    AllowDrop = true
                };
                item.DragOver += pane.FolderDragOver;
                item.DragLeave += pane.FolderDragLeave;
                item.Drop += pane.FolderDrop;
                pane.folderDropMenu.Items.Add(item);
            }
            PasswordPane.Show(pane.folderDropMenu, pane.GroupButton);
        }
    }

    /// <summary>
    /// Reorder gestures for one list. folder selects between the folder list and the account list.
    /// pending holds the id of the pressed row until the drag starts, start holds the press point,
    /// and lastScroll throttles auto-scrolling during a drag.
    /// </summary>
    private sealed class OrderDragScope
    {
        public ListBox list;
        public bool folder;
        public string? pending;
        public Point start;
        public PasswordPane pane;
        public MainWindow.InsertionHint hint;
        public long lastScroll;

        internal ListBoxItem? RowFrom(DependencyObject? source)
        {
            if (source is null)
                return null;
            return ItemsControl.ContainerFromElement(list, source) as ListBoxItem;
        }

        /// <summary>
        /// A folder row is a drop target as a whole. An account row accepts drops only on the
        /// element named AccountDragHeader in its template, and yields null if the template has no
        /// such element.
        /// </summary>
        internal FrameworkElement? DropTarget(ListBoxItem row)
        {
            if (folder)
                return row;
            return row.Template.FindName("AccountDragHeader", row) as FrameworkElement;
        }

        /// <summary>
        /// Walks up from the pressed element to the row, through the visual tree or, for non-visual
        /// content, the logical tree. Text boxes, password boxes and scrollbars block a drag. A
        /// button allows one only if it is the account header in the account list. Reaching the row
        /// allows a drag only for folders. Example: pressing a folder's name text reaches the row
        /// and returns true.
        /// </summary>
        internal bool CanStartDrag(DependencyObject? source, ListBoxItem item)
        {
            for (DependencyObject? current = source;
                 current is not null && current != item;
                 current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            {
                if (current is Button button)
                    return !folder && button.Name == "AccountDragHeader";
                if (current is TextBoxBase or PasswordBox or ScrollBar)
                    return false;
            }
            return folder;
        }

        internal void ListMouseDown(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            ListBoxItem? item = RowFrom(source);
            // Only a single click on a draggable part of a row arms a drag; otherwise pending is
            // cleared.
            pending = e.ClickCount == 1 && item is not null && CanStartDrag(source, item) ? PasswordPane.RowId(item) : null;
            start = e.GetPosition(list);
        }

        internal void ListMouseUp(object sender, MouseButtonEventArgs e)
        {
            pending = null;
        }

        internal void ListMouseMove(object sender, MouseEventArgs e)
        {
            // A move without the left button held disarms the drag, which covers releases that
            // happened outside the list.
            if (pending is null || e.LeftButton != MouseButtonState.Pressed)
            {
                pending = null;
                return;
            }
            var transfer = new VaultOrderTransfer(pane.dragScope, pane.epoch, folder, pending);
            // A refused transfer keeps pending set but starts no drag.
            if (!pane.AcceptOrder(transfer, folder))
                return;
            Point position = e.GetPosition(list);
            if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            pending = null;
            e.Handled = true;
            pane.HideSecret();
            Mouse.Capture(null);
            try
            {
                DragDrop.DoDragDrop(list, new DataObject(typeof(VaultOrderTransfer), transfer), DragDropEffects.Move);
            }
            finally
            {
                hint.Clear();
            }
        }

        internal void ListDragLeave(object sender, DragEventArgs e)
        {
            hint.Clear();
        }

        internal void ListDragOver(object sender, DragEventArgs e)
        {
            HandleOrderDrag(e, false);
        }

        internal void ListDrop(object sender, DragEventArgs e)
        {
            HandleOrderDrag(e, true);
        }

        internal void HandleOrderDrag(DragEventArgs e, bool drop)
        {
            if (e.Data.GetData(typeof(VaultOrderTransfer)) is not VaultOrderTransfer transfer)
                return;
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            if (!e.AllowedEffects.HasFlag(DragDropEffects.Move) || !pane.AcceptOrder(transfer, folder))
            {
                hint.Clear();
                return;
            }

            // Auto-scrolling runs only during drag-over and at most once per ScrollIntervalTicks,
            // measured in milliseconds. The nearest ScrollViewer ancestor scrolls one line when
            // the pointer is within ScrollZone of its top or bottom edge.
            if (!drop && Environment.TickCount64 - lastScroll >= VaultDragVisuals.ScrollIntervalTicks)
            {
                for (DependencyObject? parent = VisualTreeHelper.GetParent(list); parent is not null; parent = VisualTreeHelper.GetParent(parent))
                {
                    if (parent is ScrollViewer viewer)
                    {
                        double offset = e.GetPosition(viewer).Y;
                        if (offset < VaultDragVisuals.ScrollZone)
                            viewer.LineUp();
                        else if (offset > viewer.ActualHeight - VaultDragVisuals.ScrollZone)
                            viewer.LineDown();
                        lastScroll = Environment.TickCount64;
                        break;
                    }
                }
            }

            // No drop happens when the pointer is not over a row, the row has no id, the row is
            // the one being dragged, or the row has no drop target.
            if (RowFrom(e.OriginalSource as DependencyObject) is not ListBoxItem row
                || PasswordPane.RowId(row) is not string targetId
                || targetId == transfer.Id
                || DropTarget(row) is not FrameworkElement target)
            {
                hint.Clear();
                return;
            }

            // For account rows, the pointer must be within the header's height. A pointer over the
            // rest of the row clears the hint and refuses the drop.
            double y = e.GetPosition(target).Y;
            if (y < 0 || y > target.ActualHeight)
            {
                hint.Clear();
                return;
            }
            // Example: on a target 30 high, a pointer at y = 12 is in the upper half, so the
            // dragged row goes before it.
            bool after = y >= target.ActualHeight / 2;
            e.Effects = DragDropEffects.Move;
            if (!drop)
            {
                hint.Show(target, after);
                return;
            }
            hint.Clear();
            // The reorder is started without awaiting it.
            pane.ReorderVaultAsync(transfer, targetId, after);
        }
    }

    /// <summary>
    /// Binds one folder to its menu actions. SelectFolder looks the folder up by id in the current
    /// snapshot and selects that instance, or clears the selection if the folder is gone.
    /// </summary>
    private sealed class FolderMenuScope
    {
        public PasswordPane pane;
        public VaultGroup group;

        internal void SelectFolder()
        {
            pane.Folders.SelectedItem = pane.snapshot?.Groups.FirstOrDefault(IsGroup);
        }

        internal bool IsGroup(VaultGroup g)
        {
            return g.Id == group.Id;
        }

        internal void Rename()
        {
            pane.RenameFolder(group);
        }

        internal void CreateFolder()
        {
            pane.NewFolder(pane, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Carries one folder so its id comparison can be passed as a predicate.
    /// </summary>
    private sealed class GroupMatch
    {
        public VaultGroup group;

        internal bool IsGroup(VaultGroup g)
        {
            return g.Id == group.Id;
        }
    }
}
