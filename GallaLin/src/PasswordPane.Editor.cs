/*
 * Turns vault entries into site cards grouped by domain, loads one entry into the edit fields, and
 * writes drafts back through the vault, replacing the snapshot with what each save returns. The
 * loadingFields flag is raised while code fills controls, so the selection and text-change
 * handlers skip their work instead of opening entries or marking the editor dirty. Edits raise
 * editRevision and restart the autosave timer; SaveAsync and SaveEditorAsync then write until the
 * revision stops moving. Async paths capture epoch and historySession before awaiting and drop
 * their results if either changed, such as when another entry was loaded meanwhile.
 */
using GallaLin.Passwords;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GallaLin;

public partial class PasswordPane : UserControl
{
    void UpdateRows()
    {
        // Raised so that assigning Folders.SelectedItem and Rows.SelectedItem below does not run
        // FolderSelected or Selected and trigger a folder switch or entry open.
        loadingFields = true;
        try
        {
            AllPasswordsNavigation.Tag = selectedGroup.Length == 0 && !favoriteSites ? "active" : "";
            FavoritePasswordsNavigation.Tag = favoriteSites ? "active" : "";
            Folders.SelectedItem = snapshot?.Groups.FirstOrDefault(group => group.Id == selectedGroup);
            // Keeps entries of the selected group (all when empty), groups them by DomainKey, and
            // orders cards by lowest SiteOrder, then by newest Modified. A card passes if
            // favorites mode is off or one account is a favorite, and if any account's Site, Login
            // or, for a blank Site, Title contains the query. With an empty query Contains is
            // true, so every card passes. With a null snapshot, sites is null.
            var sites = snapshot?.Entries
                .Where(row => selectedGroup.Length == 0 || row.GroupId == selectedGroup)
                .GroupBy(row => row.DomainKey)
                .OrderBy(group => group.Min(row => row.SiteOrder))
                .ThenByDescending(group => group.Max(row => row.Modified))
                .Select(group => new VaultSiteCard(group.Key, group.ToArray()))
                .Where(site => (!favoriteSites || site.Accounts.Any(row => row.Favorite))
                    && site.Accounts.Any(row => new[] { row.Site, row.Login, row.Site.Length == 0 ? row.Title : "" }
                        .Any(value => value.Contains(query, StringComparison.OrdinalIgnoreCase))))
                .ToArray();
            Rows.ItemsSource = sites;
            // Reselects the card holding the open entry, so rebuilding the list keeps the
            // highlight on the entry being edited.
            Rows.SelectedItem = sites?.FirstOrDefault(site => site.Accounts.Any(row => row.Id == selectedId));
            UpdateAccounts();
            GroupHeading.Text = favoriteSites
                ? "Избранное"
                : snapshot?.Groups.FirstOrDefault(group => group.Id == selectedGroup)?.Name ?? "Все пароли";
        }
        finally
        {
            loadingFields = false;
        }
        AttachAccountEditor();
    }

    /// <summary>
    /// Closing is refused while a run is marked busy or a lock is in progress.
    /// </summary>
    internal bool CanClose() => !busy && !locking;

    private async void Selected(object s, SelectionChangedEventArgs e)
    {
        // Opens the card's first account only when the card does not already contain the open
        // entry, so reselecting the current card does nothing.
        if (!loadingFields && Rows.SelectedItem is VaultSiteCard site
            && !site.Accounts.Any(row => row.Id == selectedId))
            await OpenEntryAsync(site.Accounts[0].Id, false);
    }

    void UpdateAccounts()
    {
        // For a new entry whose Id is not in the snapshot, the domain comes from the typed Site
        // text, so accounts of that site are still listed.
        var key = snapshot?.Entries.FirstOrDefault(row => row.Id == selectedId)?.DomainKey
            ?? VaultRow.Domain(Site.Text);
        VaultRow[] rows = snapshot?.Entries.Where(row => row.DomainKey == key).ToArray() ?? [];
        // The rows are rebuilt only when the set or order of ids changed; otherwise existing row
        // objects keep their identity and only logins are refreshed.
        if (!accountRows.Select(row => row.Id).SequenceEqual(rows.Select(row => row.Id)))
        {
            // Detaches AccountDetails from its host before the rows are replaced, unless it sits
            // in NewAccountHost while an unsaved entry is being kept there.
            if (AccountDetails.Parent is ContentControl host && (!keepNewEditorHost || host != NewAccountHost))
                host.Content = null;
            accountRows.Clear();
            foreach (var row in rows)
                accountRows.Add(new VaultAccountRow(row.Id, row.Login));
        }
        else
        {
            // The id sequences matched, so both collections have the same length and indexing is
            // in range.
            for (var i = 0; i < rows.Length; i++)
                accountRows[i].Update(rows[i].Login);
        }
        Accounts.ItemsSource = accountRows;
        Accounts.SelectedValue = selectedId;
        // While unsaved, the row shows the typed login rather than the stored one.
        if (dirty)
            accountRows.FirstOrDefault(row => row.Id == selectedId)?.Update(Login.Text);
    }

    async void AccountSelected(object s, SelectionChangedEventArgs e)
    {
        if (!loadingFields && Accounts.SelectedItem is VaultAccountRow account && account.Id != selectedId)
            await OpenEntryAsync(account.Id, true);
    }

    void AddAccountClick(object s, RoutedEventArgs e) => AddAccount();

    void LoadFields(VaultEntry entry, bool expand = true)
    {
        accountExpanded = expand;
        // An empty Id marks an entry not yet saved.
        keepNewEditorHost = entry.Id.Length == 0;
        autosave.Stop();
        // A new session id makes any in-flight save for the previous entry see a mismatch and
        // discard its result.
        historySession = Guid.NewGuid().ToString("N");
        HideSecret();
        loadingFields = true;
        try
        {
            selectedId = entry.Id;
            legacyTitle = entry.Title;
            editingGroupId = entry.GroupId;
            Site.Text = entry.Site;
            Login.Text = entry.Login;
            Memo.Text = entry.Notes;
            UpdateAccounts();
            // The password is copied into an unmanaged buffer, read into the PasswordBox, then
            // zeroed and freed in finally even if the assignment throws.
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(entry.Password);
            try
            {
                Secret.Password = Marshal.PtrToStringUni(pointer) ?? "";
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
            Editor.IsEnabled = true;
            Site.IsEnabled = true;
            dirty = false;
            SaveButton.IsEnabled = false;
            DetailsPanel.Visibility = Visibility.Visible;
            EmptyDetails.Visibility = Visibility.Collapsed;
        }
        finally
        {
            loadingFields = false;
        }
        AttachAccountEditor();
    }

    internal void NewPassword() => NewEntry(this, new RoutedEventArgs());

    async void NewEntry(object s, RoutedEventArgs e)
    {
        // Pending edits are flushed first; if the save failed and left the editor dirty, or the
        // vault state changed, no new entry is started.
        await SaveAsync(true);
        if (!vault.IsOpen || dirty || busy || locking)
            return;
        using var entry = new VaultEntry
        {
            GroupId = selectedGroup.Length > 0 ? selectedGroup : snapshot.RootGroupId,
        };
        LoadFields(entry, true);
        Rows.SelectedItem = null;
        // Marks the blank entry as an edit so the save button is enabled and autosave will create
        // it.
        MarkDirty();
        Site.Focus();
    }

    /// <summary>
    /// The title keeps the entry's existing title; failing that it uses the trimmed site, or a
    /// placeholder when the site is blank. SecurePassword returns a fresh copy, which the using in
    /// SaveEditorAsync disposes.
    /// </summary>
    VaultEntry Draft() => new()
    {
        HistorySession = historySession,
        Id = selectedId,
        Title = legacyTitle.Length > 0 ? legacyTitle
            : string.IsNullOrWhiteSpace(Site.Text) ? "Новый аккаунт" : Site.Text.Trim(),
        Site = Site.Text.Trim(),
        Login = Login.Text,
        Notes = Memo.Text,
        GroupId = editingGroupId,
        Password = Secret.SecurePassword,
    };

    internal Task SaveAsync(bool flush = true)
    {
        autosave.Stop();
        // Records that the caller wants writing to continue until no edits remain; a running save
        // checks this flag in its loop.
        if (flush)
            flushSaveRequested = true;
        // While a save is running, callers share its task instead of starting a second write.
        if (!saveTask.IsCompleted)
            return saveTask;
        if (!dirty || busy || locking || !vault.IsOpen)
        {
            flushSaveRequested = false;
            return Task.CompletedTask;
        }
        return saveTask = SaveEditorAsync();
    }

    /// <summary>
    /// Each pass notes editRevision before writing. Example: a write starts at revision 5 and the
    /// user types during the await, making it 6. dirty stays true, and with a flush requested the
    /// loop writes again.
    /// </summary>
    async Task SaveEditorAsync()
    {
        long attemptedRevision = editRevision;
        var writeSucceeded = false;
        await RunAsync(async () =>
        {
            do
            {
                using var draft = Draft();
                var current = epoch;
                attemptedRevision = editRevision;
                writeSucceeded = false;
                var saved = await vault.SaveAsync(draft);
                // If the vault epoch changed or another entry was loaded during the write, the
                // result is ignored and the loop stops.
                if (current != epoch || historySession != draft.HistorySession)
                    break;
                writeSucceeded = true;
                snapshot = saved;
                selectedId = saved.SavedEntryId;
                dirty = editRevision != attemptedRevision;
                UpdateLists();
                SaveStatus.Text = dirty ? "Сохранение…" : "Сохранено";
            } while (dirty && flushSaveRequested && !locking && !disposed && vault.IsOpen);
        }, true);
        flushSaveRequested = false;
        // Autosave restarts only if edits remain and either the last write succeeded or newer
        // edits arrived; a failed write with no later edits is not retried by the timer.
        if (dirty && (writeSucceeded || editRevision != attemptedRevision)
            && !locking && !disposed && vault.IsOpen)
            autosave.Start();
    }

    async void SaveClick(object s, RoutedEventArgs e) => await SaveAsync(true);

    void MarkDirty()
    {
        if (loadingFields || !vault.IsOpen || locking)
            return;
        // Each edit bumps the revision and restarts the timer, so autosave fires only after a
        // pause following the last change.
        editRevision++;
        dirty = true;
        SaveButton.IsEnabled = true;
        SaveStatus.Text = "Ожидает автосохранения…";
        autosave.Stop();
        autosave.Start();
    }

    void Dirty(object s, TextChangedEventArgs e)
    {
        MarkDirty();
        // Login edits update the account list row immediately.
        if (!loadingFields && s == Login)
            accountRows.FirstOrDefault(row => row.Id == selectedId)?.Update(Login.Text);
    }

    void PasswordDirty(object s, RoutedEventArgs e)
    {
        // Any visible revealed copy is hidden, since it would no longer match the changed
        // password.
        HideSecret();
        MarkDirty();
    }

    void AllClick(object s, RoutedEventArgs e) => SelectVaultFolder("", false);

    void FolderSelected(object s, SelectionChangedEventArgs e)
    {
        if (!loadingFields && Folders.SelectedItem is VaultGroup group)
            SelectVaultFolder(group.Id, false);
    }

    async void SelectVaultFolder(string id, bool favorites = false)
    {
        // The request counter lets only the latest folder click act after the save await. An early
        // return for the current folder still bumps it, cancelling an earlier pending switch.
        var request = ++folderRequest;
        var current = epoch;
        if (selectedGroup == id && favoriteSites == favorites)
            return;
        await SaveAsync(true);
        if (request != folderRequest || current != epoch || locking || !vault.IsOpen)
            return;
        // If unsaved edits or a busy run remain, the folder is not switched; UpdateRows puts the
        // list and folder highlight back to the current folder.
        if (dirty || busy)
        {
            UpdateRows();
            return;
        }
        ClearEditor();
        favoriteSites = favorites;
        selectedGroup = id;
        UpdateRows();
    }

    void ChooseFolder(object s, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        Add(menu, "Все пароли", () => SelectVaultFolder("", false));
        Add(menu, "Избранное", () => FavoriteSitesClick(this, new RoutedEventArgs()));
        // foreach gives each closure its own group variable, so every menu item opens its own
        // folder.
        foreach (var group in snapshot?.Groups ?? [])
            Add(menu, group.Name, () => SelectVaultFolder(group.Id, false));
        Add(menu, "Новая папка…", () => NewFolder(s, e));
        Show(menu, (Button)s);
    }

    void NewFolder(object s, RoutedEventArgs e)
    {
        if (busy || locking || !vault.IsOpen)
            return;
        var dialog = new VaultOptionsDialog(Window.GetWindow(this), "Новая папка", false, "", "Название папки");
        secretDialog = dialog;
        if (dialog.ShowDialog() == true)
        {
            // The name is read before ClearSecrets runs below; RunAsync is not awaited, so the
            // dialog is cleared while the folder is still being created.
            var name = dialog.Value;
            RunAsync(async () =>
            {
                var current = epoch;
                var updated = await vault.AddGroupAsync(name);
                if (current != epoch || !vault.IsOpen)
                    return;
                snapshot = updated;
                UpdateLists();
                SaveStatus.Text = "Папка создана";
            }, false);
        }
        dialog.ClearSecrets();
        secretDialog = null;
    }

    void CopyPassword(object s, RoutedEventArgs e)
    {
        if (!vault.IsOpen || !Editor.IsEnabled)
            return;
        // Feedback and status are shown only if the clipboard service reports a new owned copy,
        // so a failed copy gives no confirmation.
        var sequence = clipboard.OwnedSequence;
        clipboard.Copy(Secret.Password);
        if (sequence == clipboard.OwnedSequence)
            return;
        if (s is Button button)
            ShowCopyFeedback(button);
        SaveStatus.Text = "Пароль скопирован · очистка через 20 секунд";
    }

    void BindClipboard(TextBox text, RoutedCommand command, bool cut)
    {
        // e.Handled is always set, so the TextBox's built-in copy and cut never run and copies go
        // only through the clipboard service. Cut is refused on read-only boxes.
        text.CommandBindings.Add(new CommandBinding(command, (_, e) =>
        {
            if (vault.IsOpen && text.SelectionLength > 0 && (!cut || !text.IsReadOnly))
            {
                clipboard.Copy(text.SelectedText);
                if (cut)
                    text.SelectedText = "";
            }
            e.Handled = true;
        }, (_, e) =>
        {
            e.CanExecute = vault.IsOpen && text.SelectionLength > 0 && (!cut || !text.IsReadOnly);
            e.Handled = true;
        }));
    }

    void CopyLogin(object s, RoutedEventArgs e)
    {
        if (!vault.IsOpen)
            return;
        var sequence = clipboard.OwnedSequence;
        clipboard.Copy(Login.Text);
        if (sequence != clipboard.OwnedSequence && s is Button button)
            ShowCopyFeedback(button);
    }

    internal static Uri? WebsiteUri(string value)
    {
        value = value.Trim();
        if (!value.Contains("://", StringComparison.Ordinal) && !value.Contains(':'))
            value = "https://" + value;
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http"
            && uri.Host.Length > 0 && uri.UserInfo.Length == 0 ? uri : null;
    }

    void OpenSite(object s, RoutedEventArgs e)
    {
        if (!vault.IsOpen)
            return;
        var uri = WebsiteUri(Site.Text);
        if (uri is null)
        {
            SaveStatus.Text = "Укажите адрес сайта http:// или https://";
            return;
        }
        try
        {
            // Shell execution hands the URL to the system's default handler; any failure is
            // reported in the status line.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            SaveStatus.Text = "Не удалось открыть браузер.";
        }
    }

    void RevealSecret(object s, RoutedEventArgs e)
    {
        if (!vault.IsOpen || !Editor.IsEnabled)
            return;
        // The button toggles: a second press hides the revealed password.
        if (Revealed.Visibility == Visibility.Visible)
        {
            HideSecret();
            return;
        }
        Revealed.Text = Secret.Password;
        Secret.Visibility = Visibility.Collapsed;
        Revealed.Visibility = Visibility.Visible;
        Revealed.Focus();
        revealTimer.Start();
    }

    void SecretBlur(object s, KeyboardFocusChangedEventArgs e)
    {
        // Focus moving between the revealed box, the password box and the reveal button keeps the
        // password shown, so clicking the button reaches its toggle.
        if (e.NewFocus != Revealed && e.NewFocus != Secret && e.NewFocus != RevealButton)
            HideSecret();
    }

    internal void HideSecret()
    {
        revealTimer.Stop();
        // Clearing the text drops the plain copy of the password from the visible box.
        Revealed.Clear();
        Revealed.Visibility = Visibility.Collapsed;
        Secret.Visibility = Visibility.Visible;
    }

    async void Generate(object s, RoutedEventArgs e)
    {
        var current = epoch;
        var session = historySession;
        bool replacing;
        // The SecurePassword copy is disposed right after its length is read.
        using (var password = Secret.SecurePassword)
            replacing = password.Length != 0;
        if (replacing)
        {
            if (MessageBox.Show(Window.GetWindow(this),
                    "Новый пароль заменит текущий пароль этого аккаунта. Продолжить?", "Заменить пароль",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            // The modal box yields to other events, so the editor state is checked again before
            // continuing.
            if (current != epoch || session != historySession || locking || !vault.IsOpen)
                return;
            // The current password is saved before being replaced; if the save leaves edits
            // pending, generation is abandoned.
            await SaveAsync(true);
            if (dirty)
                return;
        }
        if (current != epoch || session != historySession || busy || locking || !vault.IsOpen || !Editor.IsEnabled)
            return;
        if (replacing)
            historySession = Guid.NewGuid().ToString("N");
        Secret.Password = PasswordGenerator.Generate(PasswordGenerator.Load(GeneratorPath));
    }

    void More(object s, RoutedEventArgs e) => Show(SiteActionsMenu(), (Button)s);

    void FavoriteSitesClick(object s, RoutedEventArgs e) => SelectVaultFolder("", true);

    ContextMenu SiteActionsMenu()
    {
        var menu = new ContextMenu();
        // Favoriting needs a saved entry, so the item is offered only when an entry is open.
        if (selectedId.Length > 0)
        {
            var favorite = snapshot?.Entries.FirstOrDefault(entry => entry.Id == selectedId)?.Favorite == true;
            Add(menu, favorite ? "Убрать сайт из избранного" : "Сайт в избранное", ToggleSiteFavorite);
        }
        if (Site.Text.Trim().Length > 0)
            Add(menu, "Добавить аккаунт этого сайта", AddAccount);
        if (selectedId.Length > 0)
            Add(menu, "Удалить сайт и все его аккаунты…", () => DeleteSelection(true));
        return menu;
    }

    ContextMenu EntryMenu()
    {
        var menu = new ContextMenu();
        if (selectedId.Length > 0)
        {
            Add(menu, "История паролей этого аккаунта…", ShowHistory);
            Add(menu, "Удалить этот аккаунт…", () => DeleteSelection(false));
        }
        return menu;
    }

    async void AddAccount()
    {
        await SaveAsync(true);
        if (dirty || busy || locking || !vault.IsOpen)
            return;
        using var entry = new VaultEntry
        {
            Site = Site.Text,
            GroupId = editingGroupId.Length > 0 ? editingGroupId : snapshot.RootGroupId,
        };
        LoadFields(entry, true);
        Rows.SelectedItem = null;
        MarkDirty();
        Login.Focus();
    }

    void VaultSettings(object s, RoutedEventArgs e) => Show(SettingsMenu(), (Button)s);

    ContextMenu SettingsMenu()
    {
        var menu = new ContextMenu();
        Add(menu, "Настроить PIN…", () => PinSettings());
        // Runs immediately through RunAsync, with no confirmation step.
        Add(menu, "Отключить PIN", () => RunAsync(async () =>
        {
            await vault.DisablePinAsync();
            SaveStatus.Text = "PIN отключён";
        }, false));
        Add(menu, "Сменить мастер-пароль…", ChangeMaster);
        Add(menu, "Резервная копия / экспорт KDBX…", Backup);
        Add(menu, "Параметры генератора…",
            () => new GeneratorSettingsDialog(Window.GetWindow(this), GeneratorPath).ShowDialog());
        Add(menu, "Общие настройки приложения…", () => AppSettingsRequested?.Invoke(this, EventArgs.Empty));
        return menu;
    }

    static void Add(ContextMenu menu, string text, Action action)
    {
        var item = new MenuItem { Header = text };
        // The action runs directly on click; the menu item keeps no other state.
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    static void Show(ContextMenu menu, Button anchor)
    {
        // Anchoring the menu to the clicked button positions it there when it opens.
        menu.PlacementTarget = anchor;
        menu.IsOpen = true;
    }
}
