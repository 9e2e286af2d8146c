/*
 * Copies a string to the clipboard and clears it 20 seconds later, but only if nothing has changed
 * the clipboard since. Ownership is tracked by the Win32 clipboard sequence number read right
 * after the copy, and 0 means nothing is owned. Each new copy restarts the timer, and the host
 * process can be sent the owned number.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace GallaLin;
/// <summary>
/// Очищает буфер обмена только той нашей копии. Если другая
/// программа или пользователь уже положили свое значение, наш
/// таймер мягко прекращает работу.
/// </summary>
internal sealed class SecretClipboard
{
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    internal uint OwnedSequence => sequence;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(20) };
    private readonly bool notifyHost;
    private uint sequence;
    internal SecretClipboard(bool notifyHost = false)
    {
        this.notifyHost = notifyHost;
        timer.Tick += (_, _) => ClearOwned();
    }
    internal bool Copy(string value)
    {
        if (value.Length == 0) return false;
        NativeSecretClipboard.Set(value);
        sequence = GetClipboardSequenceNumber();
        timer.Stop();
        timer.Interval = TimeSpan.FromSeconds(20);
        timer.Start();
        if (notifyHost) _ = NotifyHost(sequence);
        return true;
    }
    private static async Task NotifyHost(uint value)
    {
        try { await Ipc.Send("Host", "clipboard-lease", value.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        catch { }
    }
    internal void ClearOwned()
    {
        timer.Stop();
        if (sequence == 0) return;
        // A different number means another copy replaced ours, so it is forgotten and left alone.
        // If clearing throws because the clipboard is busy, the timer retries every second, and
        // Copy restores the 20-second interval.
        if (GetClipboardSequenceNumber() != sequence) { sequence = 0; return; }
        try { Clipboard.Clear(); sequence = 0; }
        catch (ExternalException) { timer.Interval = TimeSpan.FromSeconds(1); timer.Start(); }
    }
}
