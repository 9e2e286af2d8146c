// Stand-in for KeePassLib, which no registry here serves: only what GallaLin calls, written from its callers.
using KeePassLib.Collections;
using KeePassLib.Cryptography.Cipher;
using KeePassLib.Cryptography.KeyDerivation;
using KeePassLib.Interfaces;
using KeePassLib.Keys;
using KeePassLib.Serialization;

namespace KeePassLib;

public enum PwIcon { Folder, TrashBin }

[Flags]
public enum PwCompareOptions { IgnoreParentGroup = 1, IgnoreLastAccess = 2 }

/// <summary>
/// None leaves the protection flags of strings out of comparisons.
/// </summary>
public enum MemProtCmpMode { None }

public sealed class PwUuid
{
    internal static readonly PwUuid Zero = new(new byte[16]);
    internal PwUuid(byte[] bytes) => Bytes = bytes;
    internal byte[] Bytes { get; }
    internal static PwUuid New() => new(Guid.NewGuid().ToByteArray());
    public string ToHexString() => Convert.ToHexString(Bytes);
    public bool Equals(PwUuid? other) => other is not null && Bytes.AsSpan().SequenceEqual(other.Bytes);
}

public sealed class PwDeletedObject(PwUuid uuid, DateTime deletionTime)
{
    internal PwUuid Uuid => uuid;
    internal DateTime DeletionTime => deletionTime;
}

public sealed class MemoryProtectionConfig
{
    public bool ProtectTitle { get; set; }
    public bool ProtectUserName { get; set; }
    public bool ProtectUrl { get; set; }
    public bool ProtectPassword { get; set; }
    public bool ProtectNotes { get; set; }
}

/// <summary>
/// One database kept in one file. New, Open and Close replace the tree, the deleted objects and the
/// key; the settings stay until a file is opened.
/// </summary>
public sealed class PwDatabase
{
    private IOConnectionInfo? connection;
    public PwGroup RootGroup { get; set; } = new(true, true, "", PwIcon.Folder);
    public string Name { get; set; } = "";
    public PwUuid DataCipherUuid { get; set; } = StandardAesEngine.AesUuid;
    public KdfParameters KdfParameters { get; set; } = new Argon2Kdf(Argon2Type.ID).GetDefaultParameters();
    /// <summary>
    /// A negative limit means no limit.
    /// </summary>
    public int HistoryMaxItems { get; set; } = -1;
    public long HistoryMaxSize { get; set; } = -1;
    public PwUuid RecycleBinUuid { get; set; } = PwUuid.Zero;
    public PwObjectList<PwDeletedObject> DeletedObjects { get; private set; } = new();
    public CompositeKey MasterKey { get; set; } = new();
    public MemoryProtectionConfig MemoryProtection { get; internal set; } = new();
    public bool Modified { get; set; }

    public void New(IOConnectionInfo connection, CompositeKey key)
    {
        Close();
        this.connection = connection;
        MasterKey = key;
        RootGroup = new(true, true, Path.GetFileNameWithoutExtension(connection.Path), PwIcon.Folder);
    }

    /// <summary>
    /// Throws when the key is wrong or the file was changed, before anything is replaced.
    /// </summary>
    public void Open(IOConnectionInfo connection, CompositeKey key, IStatusLogger? logger)
    {
        Close();
        using (var stream = File.OpenRead(connection.Path)) new KdbxFile(this).Load(stream, key);
        this.connection = connection;
        MasterKey = key;
    }

    public void Save(IStatusLogger? logger)
    {
        using (var stream = File.Create(connection!.Path)) new KdbxFile(this).Save(stream, RootGroup, KdbxFormat.Default, logger);
        Modified = false;
    }

    public void Close()
    {
        connection = null;
        RootGroup = new(true, true, "", PwIcon.Folder);
        DeletedObjects = new();
        RecycleBinUuid = PwUuid.Zero;
        MasterKey = new();
        Modified = false;
    }
}
