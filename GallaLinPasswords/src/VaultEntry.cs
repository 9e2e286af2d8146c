/*
 * Keeps a vault entry's text fields next to a password held in a SecureString, and converts such
 * secrets to and from UTF-8 bytes, clearing temporary char buffers and the unmanaged copy.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace GallaLin.Passwords;

public sealed class VaultEntry : IDisposable
{
    public string HistorySession { get; set; } = "";
    public string Id { get; init; } = "";
    public string Title { get; set; } = "";
    public string Site { get; set; } = "";
    public string Login { get; set; } = "";
    public string Notes { get; set; } = "";
    public string GroupId { get; set; } = "";
    public SecureString Password { get; set; } = new();
    /// <summary>
    /// Disposes the password and blanks the editable text fields; Id is init-only, so it is left
    /// unchanged.
    /// </summary>
    public void Dispose()
    {
        Password.Dispose();
        Title = Site = Login = Notes = GroupId = "";
    }
}

internal static class SecretBytes
{
    internal static byte[] Utf8(SecureString secret)
    {
        var pointer = Marshal.SecureStringToGlobalAllocUnicode(secret);
        // Length counts UTF-16 code units, matching the Unicode buffer being copied.
        var chars = new char[secret.Length];
        try { Marshal.Copy(pointer, chars, 0, chars.Length); return Encoding.UTF8.GetBytes(chars); }
        finally { Array.Clear(chars); Marshal.ZeroFreeGlobalAllocUnicode(pointer); }
    }

    internal static SecureString Secure(byte[] utf8)
    {
        var chars = Encoding.UTF8.GetChars(utf8);
        // The returned SecureString is made read-only, so callers cannot append to it.
        try { var value = new SecureString(); foreach (var ch in chars) value.AppendChar(ch); value.MakeReadOnly(); return value; }
        finally { Array.Clear(chars); }
    }
}
