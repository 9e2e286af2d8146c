using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GallaLin;

/// <summary>
/// The host's cover, shown where the window will appear while the UI process starts. Through
/// StartupCover the UI attaches its window (0x8041), reports its first frame (0x8042) or its
/// failure (0x8043); on the first frame the cover hands the foreground to the window and closes.
/// Closed any other way before Stop, it cancels the start.
/// </summary>
internal sealed class LoadingWindow : Form {
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
    private readonly bool showContent;
    private readonly float scale;
    private readonly Action cancel;
    private readonly System.Windows.Forms.Timer animation = new() { Interval = 30 };
    private int process;
    private int frames;
    private bool stopped;

    public LoadingWindow(StartupPlacement placement, bool showContent, bool topmost, Action cancel) {
        this.showContent = showContent;
        this.cancel = cancel;
        scale = (float)placement.Scale;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        Bounds = placement.Bounds;
        TopMost = topmost;
        ShowInTaskbar = false;
        Text = "Под рукой";
        BackColor = Color.White;
        DoubleBuffered = true;
        animation.Tick += (_, _) => { AnimationTicks++; Invalidate(); };
        animation.Start();
    }

    public bool ReadyReceived { get; private set; }
    /// <summary>The UI window's bounds when it attached, and when its first frame was ready.</summary>
    public Rectangle? ContentBefore { get; private set; }
    public Rectangle? ContentAfter { get; private set; }
    /// <summary>How many frames the cover had painted when the window attached, and when it was ready.</summary>
    public int? CoverFrame { get; private set; }
    public int? ContentFrame { get; private set; }
    public int AnimationTicks { get; private set; }

    /// <summary>The UI process may then bring its window to the front itself.</summary>
    public void ExpectProcess(int id) {
        process = id;
        AllowSetForegroundWindow(id);
    }

    public void Stop() {
        stopped = true;
        if (!IsDisposed) Close();
    }

    protected override void WndProc(ref Message m) {
        switch (m.Msg) {
            case 0x8041:
                ContentBefore = StartupCover.Bounds(m.WParam);
                CoverFrame = frames;
                return;
            case 0x8042:
                ReadyReceived = true;
                ContentAfter = StartupCover.Bounds(m.WParam);
                ContentFrame = frames;
                SetForegroundWindow(m.WParam);
                Stop();
                return;
            case 0x8043:
                // wParam carries the failing process id; a late message from an older UI is ignored.
                if (m.WParam == process) Stop();
                return;
        }
        base.WndProc(ref m);
    }

    protected override void OnPaint(PaintEventArgs e) {
        frames++;
        if (showContent) {
            // The window's empty frame: the sidebar and a few rows where the list will be.
            using var sidebar = new SolidBrush(Color.FromArgb(0xF3, 0xF5, 0xF8));
            using var row = new SolidBrush(Color.FromArgb(0xDD, 0xE2, 0xEA));
            e.Graphics.FillRectangle(sidebar, 0, 0, 220 * scale, Height);
            for (int index = 0; index < 6; index++)
                e.Graphics.FillRectangle(row, 248 * scale, (72 + index * 44) * scale, Math.Max(0, Width - 296 * scale) * (index % 2 == 0 ? 1 : 0.6f), 14 * scale);
        }
        // A short accent bar runs along the top edge while the window is on its way.
        using var accent = new SolidBrush(Color.FromArgb(0x2F, 0x6F, 0xED));
        float bar = Width / 4f;
        e.Graphics.FillRectangle(accent, AnimationTicks * 12 * scale % (Width + bar) - bar, 0, bar, 3 * scale);
        base.OnPaint(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
        animation.Dispose();
        if (!stopped) cancel();
        base.OnFormClosed(e);
    }
}
