/*
 * Declares the pane's state fields and adds helpers for copying, the account accordion, the glass
 * preview and clipboard reads. A copy button briefly shows a green check that reverts after two
 * seconds, unless a newer copy on the same button has restarted the timer. Account copies are
 * numbered so that only the latest request reaches the clipboard. The one AccountDetails editor is
 * moved between NewAccountHost and the inline host of the selected row. A demo vault can be seeded
 * for the preview surfaces, and the raw Win32 clipboard helpers read text or a registered format's
 * first 32-bit value.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GallaLin.Passwords;

namespace GallaLin;

public partial class PasswordPane : UserControl
{
    /// <summary>
    /// Increments on each account copy; an older request that finishes later is not copied.
    /// </summary>
    private int accountCopyRequest;
    /// <summary>
    /// The point on Rows where the pending site press began.
    /// </summary>
    private Point dragStart;
    /// <summary>
    /// The site card that was pressed; null when no site drag is pending.
    /// </summary>
    private VaultSiteCard? dragSite;
    private ContextMenu? folderDropMenu;
    private long hideGraceUntil;
    private readonly VaultService vault;
    private readonly string profile;
    private bool favoriteSites;
    private readonly SecretClipboard clipboard;
    /// <summary>
    /// The latest vault state returned by vault calls; the lists are drawn from it and drag
    /// handlers look up groups and entries in it.
    /// </summary>
    private VaultSnapshot snapshot;
    private bool create;
    private bool pinMode;
    private bool loadingFields;
    private bool dirty;
    private bool busy;
    private bool disposed;
    private bool locking;
    /// <summary>
    /// Compared with transfers and after awaits; a mismatch means results from an earlier session
    /// are discarded.
    /// </summary>
    private int epoch;
    private long editRevision;
    private bool keepNewEditorHost;
    private bool flushSaveRequested;
    private long lastActivity;
    private Window? secretDialog;
    private int folderRequest;
    private long nextTrashCleanup;
    private ContextMenu? siteContextMenu;

    /// <summary>
    /// Frozen, so the single static brush can be shared by every copy button.
    /// </summary>
    static readonly Brush CopiedColor = CreateCopiedColor();

    static Brush CreateCopiedColor()
    {
        var brush = new SolidColorBrush(Color.FromRgb(31, 139, 85));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Works only while the vault is open and not locking, and only on buttons whose content is an
    /// Icon.
    /// </summary>
    void ShowCopyFeedback(Button button)
    {
        if (!locking && vault.IsOpen && button.Content is Icon icon)
        {
            // The original kind and foreground are stored on the first click only, so repeated
            // clicks still restore the real icon.
            var state = copyFeedback.GetValue(button, _ => new(icon.Kind, icon.Foreground!));
            int revision = ++state.Revision;
            icon.SetCurrentValue(Icon.KindProperty, "check");
            icon.SetCurrentValue(Icon.ForegroundProperty, CopiedColor);
            // A weak reference lets the button be collected during the two-second wait.
            _ = RestoreCopyFeedbackAsync(new(button), revision);
        }
    }

    async Task RestoreCopyFeedbackAsync(WeakReference<Button> reference, int revision)
    {
        await Task.Delay(2000);
        // Restores only if the button still exists, still has state, and no later click raised the
        // revision. With clicks at 0 s (revision 1) and 1.5 s (revision 2), the first timer stops
        // at 2 s and the second restores at 3.5 s.
        if (!reference.TryGetTarget(out var button) || !copyFeedback.TryGetValue(button, out var state) || state.Revision != revision) return;
        RestoreCopyIcon(button, state);
        copyFeedback.Remove(button);
    }

    static void RestoreCopyIcon(Button button, CopyFeedbackState state)
    {
        if (button.Content is not Icon icon) return;
        icon.SetCurrentValue(Icon.KindProperty, state.Kind);
        icon.SetCurrentValue(Icon.ForegroundProperty, state.Foreground);
    }

    /// <summary>
    /// Restores every pending icon at once without waiting for its timer.
    /// </summary>
    void ClearCopyFeedback()
    {
        foreach (var entry in copyFeedback)
            RestoreCopyIcon(entry.Key, entry.Value);
        copyFeedback.Clear();
    }

    internal FrameworkElement GlassPreviewPicker() => GroupButton;
    internal (FrameworkElement List, FrameworkElement Editor, FrameworkElement ListHeader, FrameworkElement EditorHeader) GlassPreviewSurfaces()
        => (VaultListSurface, VaultEditorSurface, VaultListHeader, VaultEditorHeader);

    /// <summary>
    /// Creates a demo vault in the output folder, adds two groups and three entries in the first
    /// group (two logins on one site, one on another), then opens one account in the editor.
    /// </summary>
    internal async Task SeedGlassPreview(string output)
    {
        this.file = Path.Combine(output, "demo-passwords.kdbx");
        using var master = new System.Security.SecureString();
        foreach (char c in "demo-preview-only-2026")
            master.AppendChar(c);
        master.MakeReadOnly();
        // Each vault call returns a new snapshot, which is kept so later lookups see the added
        // groups and entries.
        snapshot = await vault.OpenAsync(file, master, null, true);
        snapshot = await vault.AddGroupAsync("Личное");
        snapshot = await vault.AddGroupAsync("Работа");
        var group = snapshot.Groups.First(g => g.Name == "Личное").Id;
        foreach (var (site, login) in new[]
        {
            ("gmail.com", "alex@example.com"), ("gmail.com", "work@example.com"), ("github.com", "alex-demo")
        })
        {
            // The entry is disposed when each loop iteration ends, after it has been saved.
            using var entry = new VaultEntry { Site = site, Title = site, Login = login, GroupId = group, Notes = "Демонстрационная запись. Данные вымышлены.", Password = new System.Security.SecureString() };
            foreach (char c in "demo-secret-only")
                entry.Password.AppendChar(c);
            entry.Password.MakeReadOnly();
            snapshot = await vault.SaveAsync(entry);
        }
        // Clears the search, folder and selection so every row is shown.
        query = ""; selectedGroup = ""; selectedId = "";
        UnlockScreen.Visibility = Visibility.Collapsed; Workspace.Visibility = Visibility.Visible;
        UpdateLists(); Activity(); idle.Start();
        await OpenEntryAsync(snapshot.Entries.First(e => e.Login == "alex@example.com").Id, true);
        UpdateRows(); HideSecret();
    }

    async void CopyAccountLogin(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is Button { DataContext: VaultAccountRow row } button && await CopyAccountFieldAsync(row.Id, false))
            ShowCopyFeedback(button);
    }

    async void CopyAccountPassword(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is Button { DataContext: VaultAccountRow row } button && await CopyAccountFieldAsync(row.Id, true))
            ShowCopyFeedback(button);
    }

    /// <summary>
    /// The request number is taken before the await; if another copy starts meanwhile, this one
    /// returns false without touching the clipboard.
    /// </summary>
    async Task<bool> CopyAccountAsync(string id, bool password)
    {
        int request = ++accountCopyRequest;
        string text = await vault.GetEntryTextAsync(id, password ? VaultEntryText.Password : VaultEntryText.Login);
        return request == accountCopyRequest && clipboard.Copy(text);
    }

    void SetupAccordion()
    {
        Accounts.ItemsSource = accountRows;
        // Once the containers are generated the editor is reattached; this is skipped while fields
        // are loading.
        Accounts.ItemContainerGenerator.StatusChanged += (_, _) =>
        {
            if (!loadingFields && Accounts.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
                AttachAccountEditor();
        };
    }

    /// <summary>
    /// Chooses the host for the single AccountDetails element: the selected row's inline editor, or
    /// NewAccountHost when nothing is selected or keepNewEditorHost is set.
    /// </summary>
    void AttachAccountEditor()
    {
        ContentControl host = NewAccountHost;
        if (selectedId.Length > 0 && !keepNewEditorHost)
        {
            var row = accountRows.FirstOrDefault(row => row.Id == selectedId);
            if (row is null || Accounts.ItemContainerGenerator.ContainerFromItem(row) is not ListBoxItem item) return;
            // The template is applied first so FindName can find its parts.
            item.ApplyTemplate();
            if (item.Template.FindName("InlineEditor", item) is not ContentControl selected) return;
            host = selected;
        }
        // A WPF element can have only one logical parent, so it is detached from the previous host
        // before it is assigned.
        if (!ReferenceEquals(AccountDetails.Parent, host))
        {
            if (AccountDetails.Parent is ContentControl previous)
            {
                previous.Content = null;
                previous.Visibility = Visibility.Collapsed;
            }
            host.Content = AccountDetails;
        }
        host.Visibility = selectedId.Length == 0 || accountExpanded ? Visibility.Visible : Visibility.Collapsed;
        // The chevron points down (0°) only on the selected row while it is expanded; otherwise it
        // is rotated -90°.
        foreach (var row in accountRows)
            if (Accounts.ItemContainerGenerator.ContainerFromItem(row) is ListBoxItem item && item.Template.FindName("AccountChevron", item) is FrameworkElement chevron)
                chevron.RenderTransform = new System.Windows.Media.RotateTransform(row.Id == selectedId && accountExpanded ? 0 : -90);
    }

    void AccountHeaderClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: VaultAccountRow row }) return;
        // Clicking another row only selects it; clicking the selected row toggles expansion.
        if (row.Id != selectedId) { Accounts.SelectedValue = row.Id; return; }
        keepNewEditorHost = false; accountExpanded = !accountExpanded; HideSecret(); AttachAccountEditor();
    }

    void ClearAccounts()
    {
        if (AccountDetails.Parent is ContentControl host) host.Content = null;
        // The editor is detached from its host before being returned to NewAccountHost.
        accountRows.Clear(); Accounts.ItemsSource = null; NewAccountHost.Content = AccountDetails;
    }

    [DllImport("user32.dll", EntryPoint = "OpenClipboard")]
    static extern bool TestOpenClipboard(nint owner);
    [DllImport("user32.dll", EntryPoint = "CloseClipboard")]
    static extern bool TestCloseClipboard();
    [DllImport("user32.dll", EntryPoint = "GetClipboardData")]
    static extern nint TestGetClipboardData(uint format);
    [DllImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", CharSet = CharSet.Unicode)]
    static extern uint TestRegisterClipboardFormat(string format);
    [DllImport("user32.dll", EntryPoint = "IsClipboardFormatAvailable")]
    static extern bool TestIsClipboardFormatAvailable(uint format);
    [DllImport("kernel32.dll", EntryPoint = "GlobalLock")]
    static extern nint TestGlobalLock(nint handle);
    [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
    static extern bool TestGlobalUnlock(nint handle);

    /// <summary>
    /// Tries up to 10 times, 10 ms apart, then throws.
    /// </summary>
    static bool OpenTestClipboard()
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (TestOpenClipboard(nint.Zero)) return true;
            Thread.Sleep(10);
        }
        throw new InvalidOperationException("Clipboard busy during isolated test");
    }

    /// <summary>
    /// Reads the data of format 13 as a UTF-16 string; returns an empty string when the lock fails.
    /// </summary>
    static string ReadTestClipboardText()
    {
        OpenTestClipboard();
        try
        {
            nint handle = TestGetClipboardData(13);
            nint pointer = TestGlobalLock(handle); if (pointer == 0) return "";
            try { return Marshal.PtrToStringUni(pointer) ?? ""; }
            finally { TestGlobalUnlock(handle); }
        }
        finally { TestCloseClipboard(); }
    }

    /// <summary>
    /// True only when the named format is present and its first 32-bit value is zero; missing data
    /// gives false.
    /// </summary>
    static bool TestClipboardZeroFlag(string name)
    {
        OpenTestClipboard();
        try
        {
            nint handle = TestGetClipboardData(TestRegisterClipboardFormat(name));
            if (handle == 0) return false;
            nint pointer = TestGlobalLock(handle);
            if (pointer == 0) return false;
            try { return Marshal.ReadInt32(pointer) == 0; }
            finally { TestGlobalUnlock(handle); }
        }
        finally { TestCloseClipboard(); }
    }

    /// <summary>
    /// Registering a name returns the same id each time, so the lookup works by name.
    /// </summary>
    static bool TestClipboardHasFormat(string name) => TestIsClipboardFormatAvailable(TestRegisterClipboardFormat(name));
}
