// Stand-in for KeePassLib, which no registry here serves: only what GallaLin calls, written from its callers.
using System.Text;

namespace KeePassLib.Security;

/// <summary>
/// Holds its own copy of the UTF-8 bytes; IsProtected is a flag kept with the value in the file.
/// </summary>
public sealed class ProtectedString
{
    private readonly byte[] data;
    public ProtectedString(bool protect, string value) : this(protect, Encoding.UTF8.GetBytes(value)) { }
    public ProtectedString(bool protect, byte[] utf8)
    {
        IsProtected = protect;
        data = (byte[])utf8.Clone();
    }
    public bool IsProtected { get; }
    public byte[] ReadUtf8() => (byte[])data.Clone();
    internal int Length => data.Length;
    internal string ReadString() => Encoding.UTF8.GetString(data);
    internal bool Same(ProtectedString other) => data.AsSpan().SequenceEqual(other.data);
}

public sealed class ProtectedBinary
{
    private readonly byte[] data;
    internal ProtectedBinary(byte[] data) => this.data = (byte[])data.Clone();
    public byte[] ReadData() => (byte[])data.Clone();
}
