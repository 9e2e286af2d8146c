// Stand-in for KeePassLib, which no registry here serves: only what GallaLin calls, written from its callers.
using System.Security.Cryptography;
using System.Text;
using KeePassLib.Security;

namespace KeePassLib.Keys;

public interface IUserKey
{
    ProtectedBinary KeyData { get; }
}

/// <summary>
/// The key data is the SHA-256 of the password's UTF-8 bytes.
/// </summary>
public sealed class KcpPassword : IUserKey
{
    public KcpPassword(byte[] utf8, bool secureDesktop) => KeyData = new(SHA256.HashData(utf8));
    public KcpPassword(string password) : this(Encoding.UTF8.GetBytes(password), false) { }
    public ProtectedBinary KeyData { get; }
}

public sealed class KcpCustomKey : IUserKey
{
    public KcpCustomKey(string name, byte[] data, bool performHash) => KeyData = new(performHash ? SHA256.HashData(data) : data);
    public ProtectedBinary KeyData { get; }
}

public sealed class CompositeKey
{
    private readonly List<IUserKey> keys = [];
    public void AddUserKey(IUserKey key) => keys.Add(key);
    public uint UserKeyCount => (uint)keys.Count;
    public IEnumerable<IUserKey> UserKeys => keys;

    /// <summary>
    /// SHA-256 over the user keys' data in the order they were added; the KDF turns it into the
    /// file key.
    /// </summary>
    internal byte[] Hash()
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var key in keys) hash.AppendData(key.KeyData.ReadData());
        return hash.GetHashAndReset();
    }
}
