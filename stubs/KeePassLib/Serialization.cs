// Stand-in for KeePassLib, which no registry here serves: only what GallaLin calls, written from its callers.
using System.Security.Cryptography;
using System.Text;
using KeePassLib.Collections;
using KeePassLib.Cryptography.Cipher;
using KeePassLib.Cryptography.KeyDerivation;
using KeePassLib.Interfaces;
using KeePassLib.Keys;
using KeePassLib.Security;

namespace KeePassLib.Serialization;

public sealed class IOConnectionInfo
{
    private IOConnectionInfo(string path) => Path = path;
    internal string Path { get; }
    public static IOConnectionInfo FromPath(string path) => new(path);
}

/// <summary>
/// KeePassLib's KdbxFormat also has a PlainXml member for unencrypted XML; only Default exists
/// here.
/// </summary>
public enum KdbxFormat { Default }

/// <summary>
/// The file starts like KDBX 4: two signatures and version 0x00040000, little-endian. The rest is
/// this stand-in's own: the cipher and KDF uuids, the KDF parameters, a 32-byte salt and a 12-byte
/// nonce, then the SHA-256 of those header bytes, then the body sealed with AES-256-GCM (the header
/// is its associated data) and the 16-byte tag. The key is Argon2id of the composite key's hash
/// with the stored salt and parameters; a new salt and nonce are drawn on every save.
/// </summary>
public sealed class KdbxFile(PwDatabase database)
{
    private const uint Signature1 = 0x9AA2D903, Signature2 = 0xB54BFB67, FileVersion = 0x00040000;

    /// <summary>
    /// The format and logger arguments are ignored: this stub always writes its own sealed layout
    /// and reports no progress. KeePassLib writes plain XML for KdbxFormat.PlainXml and reports
    /// progress through the logger.
    /// </summary>
    public void Save(Stream stream, PwGroup group, KdbxFormat format, IStatusLogger? logger)
    {
        var salt = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var header = new MemoryStream();
        using (var writer = new BinaryWriter(header, Encoding.UTF8, true))
        {
            writer.Write(Signature1); writer.Write(Signature2); writer.Write(FileVersion);
            writer.Write(database.DataCipherUuid.Bytes);
            writer.Write(database.KdfParameters.KdfUuid.Bytes);
            writer.Write(database.KdfParameters.Values.Count);
            foreach (var (key, value) in database.KdfParameters.Values) { writer.Write(key); writer.Write(value); }
            writer.Write(salt); writer.Write(nonce);
        }
        var headerBytes = header.ToArray();
        var body = new MemoryStream();
        using (var writer = new BinaryWriter(body, Encoding.UTF8, true)) WriteDatabase(writer, group);
        var plain = body.ToArray();
        var sealedBody = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(Argon2Kdf.Transform(database.MasterKey.Hash(), salt, database.KdfParameters), tag.Length))
            aes.Encrypt(nonce, plain, sealedBody, tag, headerBytes);
        CryptographicOperations.ZeroMemory(plain);
        stream.Write(headerBytes);
        stream.Write(SHA256.HashData(headerBytes));
        stream.Write(sealedBody);
        stream.Write(tag);
    }

    /// <summary>
    /// Throws on a foreign or changed file and on a wrong key; the database is filled only after
    /// the body was authenticated.
    /// </summary>
    internal void Load(Stream stream, CompositeKey key)
    {
        var data = new MemoryStream();
        stream.CopyTo(data);
        var bytes = data.ToArray();
        using var reader = new BinaryReader(new MemoryStream(bytes));
        if (reader.ReadUInt32() != Signature1 || reader.ReadUInt32() != Signature2 || reader.ReadUInt32() != FileVersion)
            throw new InvalidDataException("Not a database file of this version.");
        var cipher = new PwUuid(reader.ReadBytes(16));
        var kdf = new KdfParameters(new PwUuid(reader.ReadBytes(16)));
        for (int count = reader.ReadInt32(); count > 0; count--) kdf.SetUInt64(reader.ReadString(), reader.ReadUInt64());
        var salt = reader.ReadBytes(32);
        var nonce = reader.ReadBytes(12);
        var header = bytes[..(int)reader.BaseStream.Position];
        // The header hash stops a changed header before it can steer the KDF.
        if (!SHA256.HashData(header).AsSpan().SequenceEqual(reader.ReadBytes(32)))
            throw new InvalidDataException("The header is damaged.");
        // Anything but AES with Argon2id is refused here. KeePassLib also opens files that use
        // ChaCha20, the AES-KDF or Argon2d.
        if (!cipher.Equals(StandardAesEngine.AesUuid) || !kdf.KdfUuid.Equals(Argon2Kdf.Argon2idUuid))
            throw new NotSupportedException("Unknown cipher or key derivation.");
        var start = (int)reader.BaseStream.Position;
        if (bytes.Length < start + 16) throw new InvalidDataException("The file is cut short.");
        var plain = new byte[bytes.Length - start - 16];
        using (var aes = new AesGcm(Argon2Kdf.Transform(key.Hash(), salt, kdf), 16))
            aes.Decrypt(nonce, bytes.AsSpan(start, plain.Length), bytes.AsSpan(bytes.Length - 16), plain, header);
        database.DataCipherUuid = cipher;
        database.KdfParameters = kdf;
        using var body = new BinaryReader(new MemoryStream(plain));
        ReadDatabase(body);
        CryptographicOperations.ZeroMemory(plain);
    }

    /// <summary>
    /// Only these database settings are kept, plus a few fields per group and entry through the
    /// Write overloads. KeePassLib's format also keeps items such as group notes, expiry times,
    /// custom icons and entry attachments.
    /// </summary>
    private void WriteDatabase(BinaryWriter writer, PwGroup group)
    {
        writer.Write(database.Name);
        writer.Write(database.HistoryMaxItems);
        writer.Write(database.HistoryMaxSize);
        writer.Write(database.RecycleBinUuid.Bytes);
        var protection = database.MemoryProtection;
        foreach (var flag in new[] { protection.ProtectTitle, protection.ProtectUserName, protection.ProtectUrl, protection.ProtectPassword, protection.ProtectNotes })
            writer.Write(flag);
        writer.Write(database.DeletedObjects.UCount);
        foreach (var deleted in database.DeletedObjects) { writer.Write(deleted.Uuid.Bytes); Write(writer, deleted.DeletionTime); }
        Write(writer, group);
    }

    private void ReadDatabase(BinaryReader reader)
    {
        database.Name = reader.ReadString();
        database.HistoryMaxItems = reader.ReadInt32();
        database.HistoryMaxSize = reader.ReadInt64();
        database.RecycleBinUuid = new(reader.ReadBytes(16));
        database.MemoryProtection = new()
        {
            ProtectTitle = reader.ReadBoolean(), ProtectUserName = reader.ReadBoolean(), ProtectUrl = reader.ReadBoolean(),
            ProtectPassword = reader.ReadBoolean(), ProtectNotes = reader.ReadBoolean(),
        };
        for (uint count = reader.ReadUInt32(); count > 0; count--)
            database.DeletedObjects.Add(new(new(reader.ReadBytes(16)), ReadTime(reader)));
        database.RootGroup = ReadGroup(reader);
    }

    private static void Write(BinaryWriter writer, PwGroup group)
    {
        writer.Write(group.Uuid.Bytes);
        writer.Write(group.Name);
        writer.Write((int)group.Icon);
        Write(writer, group.EnableSearching);
        Write(writer, group.EnableAutoType);
        Write(writer, group.LastModificationTime);
        Write(writer, group.LastAccessTime);
        Write(writer, group.CustomData);
        writer.Write(group.Entries.UCount);
        foreach (var entry in group.Entries) Write(writer, entry);
        writer.Write(group.Groups.UCount);
        foreach (var child in group.Groups) Write(writer, child);
    }

    private static PwGroup ReadGroup(BinaryReader reader)
    {
        var group = new PwGroup(false, false, "", PwIcon.Folder)
        {
            Uuid = new(reader.ReadBytes(16)), Name = reader.ReadString(), Icon = (PwIcon)reader.ReadInt32(),
            EnableSearching = ReadFlag(reader), EnableAutoType = ReadFlag(reader),
            LastModificationTime = ReadTime(reader), LastAccessTime = ReadTime(reader),
        };
        Read(reader, group.CustomData);
        for (uint count = reader.ReadUInt32(); count > 0; count--) group.AddEntry(ReadEntry(reader), true);
        for (uint count = reader.ReadUInt32(); count > 0; count--) group.AddGroup(ReadGroup(reader), true);
        return group;
    }

    private static void Write(BinaryWriter writer, PwEntry entry)
    {
        writer.Write(entry.Uuid.Bytes);
        Write(writer, entry.LastModificationTime);
        Write(writer, entry.LastAccessTime);
        writer.Write(entry.Strings.Items.Count);
        foreach (var (key, value) in entry.Strings.Items)
        {
            var utf8 = value.ReadUtf8();
            writer.Write(key); writer.Write(value.IsProtected); writer.Write(utf8.Length); writer.Write(utf8);
            CryptographicOperations.ZeroMemory(utf8);
        }
        Write(writer, entry.CustomData);
        writer.Write(entry.History.UCount);
        foreach (var version in entry.History) Write(writer, version);
    }

    private static PwEntry ReadEntry(BinaryReader reader)
    {
        var entry = new PwEntry(false, false) { Uuid = new(reader.ReadBytes(16)), LastModificationTime = ReadTime(reader), LastAccessTime = ReadTime(reader) };
        for (int count = reader.ReadInt32(); count > 0; count--)
        {
            var key = reader.ReadString();
            var protect = reader.ReadBoolean();
            entry.Strings.Set(key, new ProtectedString(protect, reader.ReadBytes(reader.ReadInt32())));
        }
        Read(reader, entry.CustomData);
        for (uint count = reader.ReadUInt32(); count > 0; count--) entry.History.Add(ReadEntry(reader));
        return entry;
    }

    private static void Write(BinaryWriter writer, StringDictionaryEx data)
    {
        writer.Write(data.Items.Count);
        foreach (var (key, value) in data.Items) { writer.Write(key); writer.Write(value); }
    }

    private static void Read(BinaryReader reader, StringDictionaryEx data)
    {
        for (int count = reader.ReadInt32(); count > 0; count--) data.Set(reader.ReadString(), reader.ReadString());
    }

    private static void Write(BinaryWriter writer, DateTime time) => writer.Write(time.Ticks / TimeSpan.TicksPerSecond);
    private static DateTime ReadTime(BinaryReader reader) => new(reader.ReadInt64() * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    private static void Write(BinaryWriter writer, bool? flag) => writer.Write((sbyte)(flag is null ? -1 : flag.Value ? 1 : 0));
    private static bool? ReadFlag(BinaryReader reader) => reader.ReadSByte() switch { -1 => null, var value => value == 1 };
}
