using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GallaLin;

/// <summary>
/// Puts a secret on the Windows clipboard as Unicode text, marked so that clipboard history,
/// cloud clipboard sync and clipboard monitors leave it out.
/// </summary>
internal static class NativeSecretClipboard
{
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint format, nint data);
    [DllImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string format);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint handle);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint handle);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint handle);
    private const uint UnicodeText = 13, Moveable = 0x0002;

    /// <summary>
    /// Throws when the clipboard stays held by another program or refuses the data, so the caller
    /// records no copy of its own.
    /// </summary>
    internal static void Set(string value)
    {
        // Another program may hold the clipboard for a moment: ten tries, 10 ms apart.
        for (int attempt = 1; !OpenClipboard(0); attempt++)
        {
            if (attempt == 10) throw new Win32Exception();
            Thread.Sleep(10);
        }
        // The UTF-16 copy, with its terminating zero, is wiped once the clipboard has its own.
        var text = new byte[(value.Length + 1) * 2];
        try
        {
            if (!EmptyClipboard()) throw new Win32Exception();
            Encoding.Unicode.GetBytes(value, 0, value.Length, text, 0);
            Put(UnicodeText, text);
            // Windows leaves content with these formats out of monitors, history (Win+V) and cloud
            // sync; the last two say so with a zero DWORD.
            Put(RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing"), new byte[4]);
            Put(RegisterClipboardFormat("CanIncludeInClipboardHistory"), new byte[4]);
            Put(RegisterClipboardFormat("CanUploadToCloudClipboard"), new byte[4]);
        }
        finally
        {
            Array.Clear(text);
            CloseClipboard();
        }
    }

    /// <summary>
    /// Once SetClipboardData takes the memory the clipboard owns it; a refused block is freed here.
    /// </summary>
    private static void Put(uint format, byte[] data)
    {
        var handle = GlobalAlloc(Moveable, (nuint)data.Length);
        if (handle == 0) throw new Win32Exception();
        var pointer = GlobalLock(handle);
        if (pointer == 0) { GlobalFree(handle); throw new Win32Exception(); }
        try { Marshal.Copy(data, 0, pointer, data.Length); }
        finally { GlobalUnlock(handle); }
        if (SetClipboardData(format, handle) == 0) { GlobalFree(handle); throw new Win32Exception(); }
    }
}
