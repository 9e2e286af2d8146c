/*
 * Holds the per-window state shared by MainWindow's partial files: mode flags, the note and task
 * being edited, cached note list data and reveal progress. It also declares the native Win32 and
 * DWM functions those files call. The foreground, active-window and thread-input imports are what
 * the checklist interaction test uses to bring this window forward before sending real mouse
 * input. That test also sets exiting before closing the window.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace GallaLin;

public partial class MainWindow
{
    private ContextMenu dragCategoryMenu;
    private NoteEditor noteSource;
    private NoteEditor notePreview;
    private TaskEditor taskEditor;
    private Grid taskView;
    private readonly Store store;
    private readonly IWindowServices background;
    private bool uiReady;
    private bool hasRevealed;
    private int renderedFrames;
    private EventHandler revealFrameProbe;
    private readonly bool restoreInitialSelection;
    private bool noteSelectionLoaded;
    private bool taskSelectionLoaded;
    private bool notesMode;
    private bool loading;
    private bool exiting;
    private bool noteDirty;
    private bool refreshing;
    private long? categoryId;
    private Note note;
    private List<NoteSummary> noteListCache;
    private long? cachedNoteCategory;
    private (long, long) cachedNoteStamp;
    private long? undoId;
    private IHotkey hotkey;
    private bool favoriteNotes;
    private bool cachedFavoriteNotes;
    private Popup iconPopup;
    private PasswordPane passwordPane;
    private bool passwordsMode;
    private bool restoreHiddenPasswords;
    private bool hideWhenVaultIdle;
    private StartupPlacement? startupPlacement;
    private bool startupCovered;
    private TaskItem editingTask;
    private bool taskLoading;
    private bool taskDirty;
    private bool refreshingTasks;
    private bool taskReminderEdited;
    private bool utilitiesMode;
    private bool restoreHiddenUtilities;
    private UtilitiesPane utilitiesPane;
    private int requestedBackdrop;

    /// <summary>
    /// Sequential layout in left, right, top, bottom order matches the DWM MARGINS structure
    /// DwmExtendFrameIntoClientArea expects, so the field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FrameMargins(int left, int right, int top, int bottom)
    {
        public int Left = left;
        public int Right = right;
        public int Top = top;
        public int Bottom = bottom;
    }

    /// <summary>
    /// Copies a window's image into a device context; this name and PrintWindowForPreview both bind
    /// to the same native function.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PrintWindow")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll", EntryPoint = "SetActiveWindow")]
    private static extern IntPtr SetActiveWindow(IntPtr hwnd);
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindow();
    /// <summary>
    /// Returns the id of the thread that created the window; the process id comes back through the
    /// out parameter.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint GetCurrentThreadId();
    /// <summary>
    /// Joins or separates the input state of two threads; each attach should be matched by a
    /// detach, as the test does in its finally block.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
    private static extern bool AttachThreadInput(uint from, uint to, bool attach);
    /// <summary>
    /// Raw clipboard reads follow a fixed order: open, get the handle for a format, lock it to read
    /// the memory, unlock, then close; the handle stays owned by the clipboard.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "OpenClipboard")]
    private static extern bool OpenCodeClipboard(IntPtr owner);
    [DllImport("user32.dll", EntryPoint = "CloseClipboard")]
    private static extern bool CloseCodeClipboard();
    [DllImport("user32.dll", EntryPoint = "GetClipboardData")]
    private static extern IntPtr GetCodeClipboard(uint format);
    [DllImport("kernel32.dll", EntryPoint = "GlobalLock")]
    private static extern IntPtr LockCodeClipboard(IntPtr handle);
    [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
    private static extern bool UnlockCodeClipboard(IntPtr handle);
    [DllImport("user32.dll", EntryPoint = "PrintWindow")]
    private static extern bool PrintWindowForPreview(IntPtr handle, IntPtr dc, uint flags);

    /// <summary>
    /// Both DWM calls return an HRESULT, zero on success; attribute values go by reference together
    /// with their byte size.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr handle, ref FrameMargins margins);
}
