/*
 * Drives the password vault pane. On the unlock screen the user picks or creates a KDBX file and
 * enters a master password or a PIN; the file is opened through VaultService, and the returned
 * snapshot then fills the folder and account lists. Vault operations run through RunAsync, whose
 * busy flag lets only one run at a time and which shows any failure on the status line of
 * whichever screen is current. After each await an operation compares the epoch it captured at the
 * start, and drops stale results if it changed. Actions that need clean data call SaveAsync(true)
 * first and stop if anything is still dirty, busy, locking or closed. Timers, session events and
 * power events lock the vault on inactivity, on screen lock and on suspend.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using GallaLin.Passwords;

namespace GallaLin;

public partial class PasswordPane : UserControl, IComponentConnector, IStyleConnector
{
    /// <summary>
    /// Path of the chosen KDBX; empty means no file is chosen. It is read from the profile file at
    /// construction and written back there after each successful unlock.
    /// </summary>
    string @file = "";
    /// <summary>
    /// Ticks every second into CheckVaultIdle, which handles both the hide grace period and the
    /// inactivity lock.
    /// </summary>
    readonly DispatcherTimer idle = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DispatcherTimer revealTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// The tick stops the timer before saving, so one start gives at most one autosave, about 900
    /// ms later.
    /// </summary>
    readonly DispatcherTimer autosave = new() { Interval = TimeSpan.FromMilliseconds(900) };
    /// <summary>
    /// These start as completed tasks, so awaiting them before any save or lock has run returns at
    /// once.
    /// </summary>
    Task saveTask = Task.CompletedTask, lockTask = Task.CompletedTask;
    /// <summary>
    /// query is the search text used by UpdateRows. An empty selectedGroup makes FolderMenu create
    /// new folders at the top level. Unlock resets both.
    /// </summary>
    string query = "", selectedId = "", selectedGroup = "", historySession = "", legacyTitle = "", editingGroupId = "";
    /// <summary>
    /// Keys are held weakly, so an entry never keeps a removed button alive.
    /// </summary>
    readonly ConditionalWeakTable<Button, CopyFeedbackState> copyFeedback = [];
    private readonly ObservableCollection<VaultAccountRow> accountRows = new();
    bool accountExpanded = true;
    private Guid dragScope = Guid.NewGuid();

    internal bool IsUnlocked => vault.IsOpen;
    internal bool IsBusy => busy || locking;
    /// <summary>
    /// Set by Unlock: time spent inside vault.OpenAsync only.
    /// </summary>
    internal double LastUnlockDatabaseMilliseconds { get; private set; }
    /// <summary>
    /// Set by Unlock: time spent applying the opened snapshot to the screen, after the database
    /// call.
    /// </summary>
    internal double LastUnlockUiMilliseconds { get; private set; }
    /// <summary>
    /// PrepareHideAsync returns this after it locks the vault.
    /// </summary>
    internal bool LastLockSaved { get; private set; } = true;
    internal event EventHandler? Locked;
    internal event EventHandler? BecameIdle;
    internal event EventHandler? AppSettingsRequested;

    /// <summary>
    /// hasBackgroundHost is only passed on to SecretClipboard. The PIN data lives under
    /// dataDirectory/passwords/pin, and the last-used file name is stored next to it.
    /// </summary>
    internal PasswordPane(string dataDirectory, bool hasBackgroundHost = false)
    {
        InitializeComponent();
        SetupPinKeypad();
        SetupAccordion();
        clipboard = new SecretClipboard(hasBackgroundHost);
        Site.IsEnabled = false;
        profile = Path.Combine(dataDirectory, "passwords", "last-vault.txt");
        vault = new VaultService(Path.Combine(dataDirectory, "passwords", "pin"));
        // A missing or unreadable profile leaves file empty, so the unlock screen asks for a
        // database instead of failing construction.
        try
        {
            if (File.Exists(profile))
            {
                file = File.ReadAllText(profile);
            }
        }
        catch
        {
        }

        // Because of the short circuit, HasPin is never called with an empty path; an empty path
        // simply gives password mode.
        pinMode = file.Length > 0 && vault.HasPin(file);
        UpdateUnlock();

        idle.Tick += (_, _) => CheckVaultIdle();
        revealTimer.Tick += (_, _) => HideSecret();
        autosave.Tick += async (_, _) =>
        {
            autosave.Stop();
            await SaveAsync(false);
        };
        SetupDragScopes();
        SetupSiteContextMenu();
        SetupFolderAndAccountActions();
        // Preview events catch every click and key in the pane, even those a child control later
        // handles.
        PreviewMouseDown += (_, _) => Activity();
        PreviewKeyDown += (_, _) => Activity();
        // Copy and Cut on these four boxes go through BindClipboard; the last argument is true
        // only for Cut.
        foreach (TextBox box in new[] { Site, Login, Memo, Revealed })
        {
            BindClipboard(box, ApplicationCommands.Copy, false);
            BindClipboard(box, ApplicationCommands.Cut, true);
        }
        // Showing the pane resumes it from a hide grace period. Hiding it conceals any revealed
        // secret at once.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                ResumeVault();
            }
            else
            {
                HideSecret();
            }
        };
        // Workstation events cover session-based screen locks even when no
        // window can observe the user's mouse or keyboard.
        Microsoft.Win32.SystemEvents.SessionSwitch += SessionChanged;
        // Suspend also locks the vault, through the same dispatcher route as a session lock.
        Microsoft.Win32.SystemEvents.PowerModeChanged += PowerChanged;
        // Example: at 900 px wide the folder column collapses to 0, rows get 215 and the compact
        // settings button shows. At 1200 px the widths are 224 and 275 and the button is
        // collapsed.
        SizeChanged += (_, _) =>
        {
            FoldersWidth.Width = new GridLength(ActualWidth < 950 ? 0 : 224);
            RowsWidth.Width = new GridLength(ActualWidth < 950 ? 215 : 275);
            CompactSettings.Visibility = ActualWidth < 950 ? Visibility.Visible : Visibility.Collapsed;
        };
        SizeChanged += (_, _) => AdaptUnlockCard();
    }

    /// <summary>
    /// Below 600 px of height the card tightens its padding and margins, shrinks the heading from
    /// 23 to 20 and hides the symbol and subtitle.
    /// </summary>
    void AdaptUnlockCard()
    {
        bool compact = ActualHeight < 600;
        UnlockCard.Padding = compact ? new Thickness(24, 16, 24, 16) : new Thickness(30);
        UnlockSymbol.Visibility = UnlockSubtitle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        UnlockHeading.Margin = compact ? new Thickness(0, 0, 0, 6) : new Thickness(0, 18, 0, 8);
        UnlockHeading.FontSize = compact ? 20 : 23;
        FileLabel.Margin = compact ? new Thickness(0, 8, 0, 6) : new Thickness(0, 20, 0, 8);
    }

    /// <summary>
    /// Records a timestamp only while the pane is visible and the vault is open. CheckVaultIdle
    /// measures inactivity from this value.
    /// </summary>
    void Activity()
    {
        if (IsVisible && vault.IsOpen)
        {
            lastActivity = Environment.TickCount64;
            // Смена фокуса с окна Пароли (например, на браузер) — не бездействие.
            // Скрытое окно (закрытие в трей) таймер бездействия не сбрасывает,
            // иначе хранилище никогда не заблокируется при свернутом в трей приложении.
        }
    }

    /// <summary>
    /// Lock, logoff and either kind of disconnect all lock the vault; other session reasons, such
    /// as unlock, are ignored. The lock is queued on the pane's dispatcher and not run inside the
    /// handler.
    /// </summary>
    void SessionChanged(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        if (e.Reason is
            Microsoft.Win32.SessionSwitchReason.SessionLock or
            Microsoft.Win32.SessionSwitchReason.SessionLogoff or
            Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect or
            Microsoft.Win32.SessionSwitchReason.RemoteDisconnect)
        {
            _ = Dispatcher.BeginInvoke(LockVaultAsync);
        }
    }

    void PowerChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
        {
            _ = Dispatcher.BeginInvoke(LockVaultAsync);
        }
    }
    /// <summary>
    /// Leaves PIN mode when the file is empty or no longer has a PIN. In the label PIN mode wins
    /// over create mode. The field takes at most 4 characters for a PIN and 1024 for a password.
    /// The PIN toggle appears only for an existing file that has a PIN.
    /// </summary>
    void UpdateUnlock()
    {
        if (pinMode && (string.IsNullOrEmpty(file) || !vault.HasPin(file)))
        {
            pinMode = false;
            Master.Clear();
        }
        FileLabel.Text = file.Length == 0
            ? "Выберите существующую базу или создайте новую"
            : Path.GetFileName(file);
        CredentialLabel.Text = pinMode ? "PIN · четыре цифры" : create ? "Новая мастер-фраза · минимум 8 символов" : "Мастер-пароль";
        Master.MaxLength = pinMode ? 4 : 1024;
        ConfirmPanel.Visibility = create ? Visibility.Visible : Visibility.Collapsed;
        PinModeButton.Visibility = !create && file.Length > 0 && vault.HasPin(file) ? Visibility.Visible : Visibility.Collapsed;
        PinModeButton.Content = pinMode ? "Войти по мастер-паролю" : "Войти по PIN";
        UnlockButton.Content = create ? "Создать хранилище" : "Разблокировать";
        PinKeypad.Visibility = pinMode ? Visibility.Visible : Visibility.Collapsed;
        UnlockButton.Visibility = pinMode ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetName(Master, pinMode ? "PIN" : "Мастер-пароль");
    }

    /// <summary>
    /// Cancelling keeps the current file and mode. A chosen file starts in PIN mode exactly when a
    /// PIN is stored for it.
    /// </summary>
    void PickExisting(object s, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Хранилище KeePass (*.kdbx)|*.kdbx", Title = "Открыть базу, в том числе из Сейфа" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        file = dialog.FileName; create = false; pinMode = vault.HasPin(file);
        Master.Clear(); MasterConfirm.Clear(); UnlockError.Text = "";
        UpdateUnlock(); Master.Focus();
    }

    /// <summary>
    /// An existing file name is refused with a message, and file and create stay unchanged, so a
    /// new vault never overwrites an existing database.
    /// </summary>
    void PickNew(object s, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Хранилище KeePass (*.kdbx)|*.kdbx",
            DefaultExt = ".kdbx",
            FileName = "Пароли.kdbx",
            Title = "Создать зашифрованное хранилище"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        if (File.Exists(dialog.FileName))
        {
            UnlockError.Text = "Выберите имя нового файла: существующая база не будет заменена.";
            return;
        }
        file = dialog.FileName; create = true; pinMode = false;
        Master.Clear(); MasterConfirm.Clear(); UnlockError.Text = "";
        UpdateUnlock(); Master.Focus();
    }

    void TogglePin(object s, RoutedEventArgs e)
    {
        pinMode = !pinMode; Master.Clear(); UnlockError.Text = "";
        UpdateUnlock(); Master.Focus();
    }

    /// <summary>
    /// Enter in the credential box runs the same path as the unlock button.
    /// </summary>
    void MasterKey(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Unlock(s, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A new vault needs at least 8 characters and a matching confirmation. For example, "abc12345"
    /// typed twice passes, while a 7-character phrase fails. In PIN mode the digits are also taken
    /// as plain text.
    /// </summary>
    async void Unlock(object s, RoutedEventArgs e)
    {
        if (busy || locking)
        {
            return;
        }
        if (file.Length == 0)
        {
            UnlockError.Text = "Сначала выберите или создайте KDBX.";
            return;
        }
        if (create && (Master.SecurePassword.Length < 8 || Master.Password != MasterConfirm.Password))
        {
            UnlockError.Text = "Мастер-фразы должны совпадать и содержать минимум 8 символов.";
            return;
        }
        var master = Master.SecurePassword;
        string? pin = pinMode ? Master.Password : null;
        // Both boxes are cleared before the long await, so the credential no longer sits in the
        // controls while the file opens.
        Master.Clear(); MasterConfirm.Clear();
        try
        {
            await RunAsync(async () =>
            {
                // If epoch changes while OpenAsync runs, the opened snapshot is discarded and the
                // screen is left untouched.
                int current = epoch;
                long databaseStart = Stopwatch.GetTimestamp();
                var opened = await vault.OpenAsync(file, master, pin, create);
                LastUnlockDatabaseMilliseconds = Stopwatch.GetElapsedTime(databaseStart).TotalMilliseconds;
                long uiStart = Stopwatch.GetTimestamp();
                if (current != epoch)
                {
                    return;
                }
                create = false; pinMode = false; snapshot = opened; query = ""; selectedGroup = "";
                // A failed profile write is ignored, so the unlock still completes; only the
                // remembered file is lost.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(profile)!);
                    File.WriteAllText(profile, file);
                }
                catch { }
                UnlockScreen.Visibility = Visibility.Collapsed;
                Workspace.Visibility = Visibility.Visible;
                UpdateLists();
                Activity();
                idle.Start();
                LastUnlockUiMilliseconds = Stopwatch.GetElapsedTime(uiStart).TotalMilliseconds;
            });
            // Restores the unlock captions that RunAsync replaced with the opening text, also when
            // locking is under way and RunAsync skips its own refresh.
            if (!vault.IsOpen)
            {
                UpdateUnlock();
            }
        }
        finally
        {
            // Disposed in every case, including when RunAsync returned without running the action
            // because it was busy or disposed.
            master.Dispose();
        }
    }

    /// <summary>
    /// Returns without running anything while another run is active or the pane is disposed. With
    /// keepEditorEnabled the workspace stays usable and the status reads as saving. A
    /// VaultException shows its own message; any other exception shows a generic file-access
    /// message. Both go to the save status when the vault is open, or else to the unlock error
    /// line.
    /// </summary>
    async Task RunAsync(Func<Task> action, bool keepEditorEnabled = false)
    {
        if (busy || disposed)
        {
            return;
        }
        busy = true;
        if (!keepEditorEnabled)
        {
            Workspace.IsEnabled = false;
        }
        UnlockScreen.IsEnabled = false;
        if (!vault.IsOpen)
        {
            UnlockButton.Content = "Открытие…";
        }
        UnlockError.Text = "";
        SaveStatus.Text = keepEditorEnabled ? "Сохранение…" : "Выполняется…";
        try
        {
            await action();
        }
        catch (VaultException error)
        {
            if (vault.IsOpen)
            {
                SaveStatus.Text = error.Message;
            }
            else
            {
                UnlockError.Text = error.Message;
            }
        }
        catch
        {
            if (vault.IsOpen)
            {
                SaveStatus.Text = "Операция не выполнена. Проверьте доступ к файлу и свободное место.";
            }
            else
            {
                UnlockError.Text = "Операция не выполнена. Проверьте доступ к файлу и свободное место.";
            }
        }
        finally
        {
            // The finally block re-enables the screens, allows Save only for dirty data in an open
            // vault, and raises BecameIdle after every run that started.
            busy = false;
            Workspace.IsEnabled = true;
            UnlockScreen.IsEnabled = !locking;
            SaveButton.IsEnabled = dirty && vault.IsOpen;
            if (!vault.IsOpen && !locking)
            {
                UpdateUnlock();
            }
            BecameIdle?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Ignored while locked, so a query typed then is not kept for the next unlock.
    /// </summary>
    internal void Search(string value)
    {
        if (!vault.IsOpen)
        {
            return;
        }
        query = value;
        UpdateRows();
    }

    void UpdateLists()
    {
        // loadingFields is true only while the folder source is replaced, and it is reset even if
        // that assignment throws; UpdateRows runs afterwards with the flag cleared.
        loadingFields = true;
        try
        {
            Folders.ItemsSource = snapshot?.Groups;
        }
        finally
        {
            loadingFields = false;
        }
        UpdateRows();
    }

    /// <summary>
    /// A double-click on a folder renames it. Right-button presses on folder and account items are
    /// marked handled, and the menu opens on release instead. The folder menu is skipped while
    /// busy, locking or closed.
    /// </summary>
    void SetupFolderAndAccountActions()
    {
        Folders.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount != 2 || ItemsControl.ContainerFromElement(Folders, e.OriginalSource as DependencyObject) is not ListBoxItem { Content: VaultGroup group })
            {
                return;
            }
            e.Handled = true;
            RenameFolder(group);
        };
        Folders.PreviewMouseRightButtonDown += (_, e) =>
        {
            if (ItemsControl.ContainerFromElement(Folders, e.OriginalSource as DependencyObject) is ListBoxItem)
            {
                e.Handled = true;
            }
        };
        Folders.PreviewMouseRightButtonUp += (_, e) =>
        {
            if (busy || locking || !vault.IsOpen ||
                ItemsControl.ContainerFromElement(Folders, e.OriginalSource as DependencyObject) is not ListBoxItem { Content: VaultGroup group })
            {
                return;
            }
            e.Handled = true;
            OpenAtPointer(FolderMenu(group));
        };
        Accounts.PreviewMouseRightButtonDown += (_, e) =>
        {
            if (AccountFromHeader(e.OriginalSource as DependencyObject) is not null)
            {
                e.Handled = true;
            }
        };
        Accounts.PreviewMouseRightButtonUp += async (_, e) =>
        {
            if (AccountFromHeader(e.OriginalSource as DependencyObject) is not { } account)
            {
                return;
            }
            e.Handled = true;
            await OpenAccountMenuAsync(account.Id);
        };
    }

    /// <summary>
    /// Returns null when the click came from inside a text box or password box within the item, so
    /// clicks in editing fields do not count as account clicks. The walk uses visual parents for
    /// Visuals and logical parents otherwise, and stops at the Accounts list.
    /// </summary>
    VaultAccountRow? AccountFromHeader(DependencyObject? source)
    {
        if (source is null || ItemsControl.ContainerFromElement(Accounts, source) is not ListBoxItem { Content: VaultAccountRow account } item)
        {
            return null;
        }
        for (DependencyObject? parent = source; parent is not null && !ReferenceEquals(parent, Accounts);
            parent = parent is Visual ? VisualTreeHelper.GetParent(parent) : LogicalTreeHelper.GetParent(parent))
        {
            if (parent is TextBoxBase or PasswordBox)
            {
                return null;
            }
        }
        return account;
    }

    /// <summary>
    /// Any previous menu is closed first. The new one is kept in siteContextMenu so
    /// CloseSecretDialogs can close it on lock.
    /// </summary>
    void OpenAtPointer(ContextMenu menu)
    {
        siteContextMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        menu.Placement = PlacementMode.MousePoint;
        menu.PlacementTarget = null;
        siteContextMenu = menu;
        menu.IsOpen = true;
    }

    ContextMenu FolderMenu(VaultGroup group)
    {
        var menu = new ContextMenu();
        Add(menu, "Открыть папку", () => SelectVaultFolder(group.Id));
        Add(menu, "Переименовать папку…", () => RenameFolder(group));
        // The new folder goes under the clicked folder only when some folder is selected and the
        // clicked one is not the root. For example, right-clicking the root gives "", which is the
        // top level.
        Add(menu, "Новая папка…", async () =>
        {
            await SaveAsync(true);
            if (!dirty && !busy && !locking && vault.IsOpen)
            {
                await NewGroupAsync(selectedGroup.Length > 0 && group.Id != snapshot?.RootGroupId ? group.Id : "");
            }
        });
        return menu;
    }

    /// <summary>
    /// The root, or a folder that is not selected, is selected first. Pending edits are then saved,
    /// and renaming stops unless the state is clean. The value is read before ClearSecrets and
    /// secretDialog is reset, and a lock during the dialog ends the flow.
    /// </summary>
    async void RenameFolder(VaultGroup group)
    {
        if (group.Id == snapshot?.RootGroupId || group.Id != selectedGroup)
        {
            SelectVaultFolder(group.Id);
        }
        await SaveAsync(true);
        if (dirty || busy || locking || !vault.IsOpen)
        {
            return;
        }
        var dialog = new VaultOptionsDialog(Window.GetWindow(this), "Переименовать папку", false, group.LeafName);
        secretDialog = dialog;
        bool confirmed = dialog.ShowDialog() == true;
        string name = dialog.Value;
        dialog.ClearSecrets();
        secretDialog = null;
        if (!confirmed || !vault.IsOpen || locking)
        {
            return;
        }
        await RunAsync(async () =>
        {
            int current = epoch;
            var result = await vault.RenameGroupAsync(group.Id, name);
            if (current != epoch || !vault.IsOpen)
            {
                return;
            }
            snapshot = result;
            UpdateLists();
            SaveStatus.Text = "Папка переименована";
        });
    }

    /// <summary>
    /// An empty parent id creates the folder at the top level. As in RenameFolder, the dialog is
    /// kept in secretDialog while shown so a lock can close it, and the vault is checked again
    /// after it.
    /// </summary>
    async Task NewGroupAsync(string parentId)
    {
        var dialog = new VaultOptionsDialog(Window.GetWindow(this), "Новая папка", false, "", "Название папки");
        secretDialog = dialog;
        bool confirmed = dialog.ShowDialog() == true;
        string name = dialog.Value;
        dialog.ClearSecrets();
        secretDialog = null;
        if (!confirmed || !vault.IsOpen || locking)
        {
            return;
        }
        await RunAsync(async () =>
        {
            int current = epoch;
            var result = await vault.AddGroupAsync(name, parentId);
            if (current != epoch || !vault.IsOpen)
            {
                return;
            }
            snapshot = result;
            UpdateLists();
            SaveStatus.Text = "Папка создана";
        });
    }

    /// <summary>
    /// Renames without a dialog, using the same save-first check and epoch guard as RenameFolder.
    /// </summary>
    async Task RenameFolderAsync(string id, string name)
    {
        await SaveAsync(true);
        if (dirty || busy || locking || !vault.IsOpen)
        {
            return;
        }
        await RunAsync(async () =>
        {
            int current = epoch;
            var result = await vault.RenameGroupAsync(id, name);
            if (current != epoch || !vault.IsOpen)
            {
                return;
            }
            snapshot = result;
            UpdateLists();
            SaveStatus.Text = "Папка переименована";
        });
    }

    /// <summary>
    /// Makes sure one of the site's accounts is open, using its first account if none is selected.
    /// The new name is trimmed into the Site field and written by an ordinary save of the open
    /// entry.
    /// </summary>
    async void RenameSite(VaultSiteCard site)
    {
        if (busy || locking || !vault.IsOpen)
        {
            return;
        }
        if (!site.Accounts.Any(a => a.Id == selectedId))
        {
            await OpenEntryAsync(site.Accounts[0].Id, true);
        }
        await SaveAsync(true);
        if (dirty || busy || locking || !vault.IsOpen)
        {
            return;
        }
        var dialog = new VaultOptionsDialog(Window.GetWindow(this), "Переименовать сайт", false, Site.Text, "Название или адрес сайта");
        secretDialog = dialog;
        bool confirmed = dialog.ShowDialog() == true;
        string name = dialog.Value;
        dialog.ClearSecrets();
        secretDialog = null;
        if (confirmed && vault.IsOpen && !locking)
        {
            Site.Text = name.Trim();
            await SaveAsync(true);
        }
    }

    /// <summary>
    /// Opening a different account brings it into the editor; for the same account, pending edits
    /// are saved. The menu opens only if the state is clean and the selection still matches id.
    /// </summary>
    async Task OpenAccountMenuAsync(string id)
    {
        if (busy || locking || !vault.IsOpen)
        {
            return;
        }
        if (id != selectedId)
        {
            await OpenEntryAsync(id, true);
        }
        else
        {
            await SaveAsync(true);
        }
        if (!dirty && !busy && !locking && vault.IsOpen && selectedId == id)
        {
            OpenAtPointer(EntryMenu());
        }
    }

    /// <summary>
    /// A zero or unknown grace period locks at once and reports whether that lock saved. Otherwise
    /// the method returns false if the save left anything unsettled. -1 means no expiry; 30 gives
    /// now + 30000 ms.
    /// </summary>
    internal async Task<bool> PrepareHideAsync(int seconds)
    {
        if (seconds == 0 || !PinGracePeriod.Options.Any(o => o.Seconds == seconds))
        {
            await LockVaultAsync();
            return LastLockSaved;
        }
        if (!vault.IsOpen)
        {
            return true;
        }
        await SaveAsync(true);
        if (dirty || busy || locking || !vault.IsOpen)
        {
            return false;
        }
        HideSecret();
        CloseSecretDialogs();
        ClearCopyFeedback();
        // Only clipboard content owned by this pane is cleared before hiding.
        clipboard.ClearOwned();
        hideGraceUntil = seconds == -1 ? long.MaxValue : Environment.TickCount64 + seconds * 1000L;
        idle.Start();
        return true;
    }

    /// <summary>
    /// While a hide grace period is set, only its deadline counts and the inactivity check is
    /// skipped. 300_000 ms means five minutes without Activity. Trash refresh runs only when it is
    /// due, at least one item has expired, and nothing is dirty, busy or locking.
    /// </summary>
    void CheckVaultIdle()
    {
        long now = Environment.TickCount64;
        if (hideGraceUntil != 0)
        {
            if (now >= hideGraceUntil)
            {
                LockVaultAsync();
            }
            return;
        }
        if (now - lastActivity >= 300_000)
        {
            LockVaultAsync();
            return;
        }
        if (now >= nextTrashCleanup && snapshot?.Trash.Any(item => item.ExpiresUtc <= DateTime.UtcNow) == true && !dirty &&
            !busy && !locking)
        {
            RefreshTrashAsync();
        }
    }

    /// <summary>
    /// If the grace period has already passed, the vault locks. Otherwise the grace deadline is
    /// cleared and the return counts as fresh activity, so the five-minute count starts again.
    /// </summary>
    void ResumeVault()
    {
        if (!vault.IsOpen || hideGraceUntil == 0)
        {
            return;
        }
        if (Environment.TickCount64 >= hideGraceUntil)
        {
            LockVaultAsync();
            return;
        }
        hideGraceUntil = 0;
        Activity();
    }

    /// <summary>
    /// Each known dialog type has its secrets cleared before Close, so closing never leaves entered
    /// values in a dialog object.
    /// </summary>
    void CloseSecretDialogs()
    {
        siteContextMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        siteContextMenu = null;
        if (secretDialog is VaultOptionsDialog options)
        {
            options.ClearSecrets();
        }
        if (secretDialog is VaultMasterDialog master)
        {
            master.ClearSecrets();
        }
        if (secretDialog is VaultHistoryDialog history)
        {
            history.ClearSecrets();
        }
        secretDialog?.Close();
        secretDialog = null;
    }

    /// <summary>
    /// Stored in the same passwords folder as the profile file.
    /// </summary>
    string GeneratorPath => Path.Combine(Path.GetDirectoryName(profile)!, "generator.json");
}
