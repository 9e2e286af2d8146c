/*
 * Keeps a four-digit PIN unlock for a database in a per-user file named by a hash of the database
 * path. The database's single user key is wrapped by DPAPI under PIN-derived entropy, and that
 * result, with a format version and an attempt count, is wrapped again under path-bound entropy
 * and written atomically by Store. Read raises and saves the attempt count before it tries the
 * PIN, and disables the PIN at five. Confirm writes the state back with the count at zero and the
 * version unchanged.
 */
using KeePassLib.Keys;
using System.Security.Cryptography;
using System.Text;

namespace GallaLin.Passwords;

internal sealed class PinStore
{
    private readonly string directory;
    public PinStore(string directory) => this.directory = directory;
    /// <summary>
    /// Hashes a fixed label, the full path in upper case and a purpose, so each purpose yields an
    /// independent 32-byte value that is bound to the path regardless of case.
    /// </summary>
    private byte[] Entropy(string path, string purpose)
    {
        var value = Encoding.UTF8.GetBytes("GallaLin PIN v1\0" + Path.GetFullPath(path).ToUpperInvariant() + "\0" + purpose);
        return SHA256.HashData(value);
    }
    /// <summary>
    /// The entropy that protects the token under a PIN. There are only 10,000 PINs, so from
    /// version 2 the PIN is stretched through PBKDF2 (600,000 rounds of SHA-256) and each offline
    /// guess costs as much as an unlock; version 1 files, written before, keep the plain hash until
    /// their PIN is entered right once.
    /// </summary>
    private byte[] PinEntropy(string path, string pin, int version) => version == 1 ? Entropy(path, "pin:" + pin)
        : Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), Entropy(path, "pin"), 600_000, HashAlgorithmName.SHA256, 32);
    /// <summary>
    /// The name is 64 hex characters plus ".pin", so the path itself never appears in the
    /// directory.
    /// </summary>
    private string FileName(string path) => Path.Combine(directory, Convert.ToHexString(Entropy(path, "name")) + ".pin");
    internal bool Enabled(string path) => File.Exists(FileName(path));
    internal void Disable(string path)
    {
        if (Enabled(path)) File.Delete(FileName(path));
    }
    /// <summary>
    /// Writes to a uniquely named temp file with CreateNew, flushes it to disk and then replaces or
    /// moves it, so the destination is never left half-written. The finally block clears the plain
    /// buffers and removes a leftover temp file if a step failed. The caller keeps ownership of
    /// token and clears it.
    /// </summary>
    private void Store(string path, byte[] token, int attempts, int version)
    {
        Directory.CreateDirectory(directory);
        var raw = new byte[8 + token.Length];
        byte[]? protectedState = null;
        var destination = FileName(path);
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Layout is a 4-byte format version (2, or 1 for a token under the plain PIN hash), a
            // 4-byte attempt count, then the PIN-protected token.
            BitConverter.TryWriteBytes(raw.AsSpan(0, 4), version);
            BitConverter.TryWriteBytes(raw.AsSpan(4, 4), attempts);
            token.CopyTo(raw, 8);
            protectedState = ProtectedData.Protect(raw, Entropy(path, "state"), DataProtectionScope.CurrentUser);
            using (var handle = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                handle.Write(protectedState);
                handle.Flush(true);
            }
            if (File.Exists(destination)) File.Replace(temp, destination, null);
            else File.Move(temp, destination);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            if (protectedState != null) CryptographicOperations.ZeroMemory(protectedState);
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    /// <summary>
    /// Accepts only exactly four ASCII digits, which gives 10,000 possible PINs.
    /// </summary>
    internal static bool Valid(string pin) => pin.Length == 4 && pin.All(c => c >= '0' && c <= '9');
    internal void Enable(string path, string pin, CompositeKey key)
    {
        if (!Valid(pin)) throw new VaultException("PIN должен состоять из четырёх цифр.");
        // The token is the raw data of the only user key, so databases with a key file or several
        // keys are rejected.
        if (key.UserKeyCount != 1) throw new VaultException("Для PIN нужна база с одним мастер-паролем.");
        var token = key.UserKeys.Single().KeyData.ReadData();
        byte[]? protectedToken = null;
        try
        {
            protectedToken = ProtectedData.Protect(token, PinEntropy(path, pin, 2), DataProtectionScope.CurrentUser);
            // A new PIN always starts at version 2 with zero failed attempts.
            Store(path, protectedToken, 0, 2);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(token);
            if (protectedToken != null) CryptographicOperations.ZeroMemory(protectedToken);
        }
    }
    internal CompositeKey Read(string path, string pin)
    {
        if (!Valid(pin)) throw new VaultException("Введите четыре цифры PIN.");
        byte[]? stateRaw = null;
        byte[]? token = null;
        byte[]? protectedToken = null;
        try
        {
            if (!Enabled(path)) throw new VaultException("PIN отключён. Введите мастер-пароль.");
            var info = new FileInfo(FileName(path));
            // Files over 16 KiB are rejected before they are read, and this surfaces as the
            // profile message from the outer catch.
            if (info.Length > 16 * 1024) throw new CryptographicException();
            stateRaw = ProtectedData.Unprotect(File.ReadAllBytes(FileName(path)), Entropy(path, "state"), DataProtectionScope.CurrentUser);
            // At least 9 bytes are required: an 8-byte header plus a non-empty token.
            if (stateRaw.Length < 9 || BitConverter.ToInt32(stateRaw) is not (1 or 2)) throw new CryptographicException();
            var version = BitConverter.ToInt32(stateRaw);
            var attempts = BitConverter.ToInt32(stateRaw, 4);
            // A count outside 0..4 can only mean the limit was reached or the state is damaged, so
            // the file is deleted.
            if (attempts < 0 || attempts >= 5)
            {
                Disable(path);
                throw new VaultException("PIN отключён после пяти попыток. Введите мастер-пароль.");
            }
            protectedToken = stateRaw[8..];
            // The raised count is saved before the PIN is checked, so a guess still counts if the
            // process stops mid-check. For example, stored 3 is written as 4; a wrong PIN then
            // reports 4 - 3 = 1 attempt left, and at stored 4 a wrong PIN disables the PIN.
            Store(path, protectedToken, attempts + 1, version);
            try
            {
                token = ProtectedData.Unprotect(protectedToken, PinEntropy(path, pin, version), DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                if (attempts + 1 >= 5)
                {
                    Disable(path);
                    throw new VaultException("Пять неверных попыток. PIN отключён.");
                }
                throw new VaultException("Неверный PIN. Осталось попыток: " + (4 - attempts) + ".");
            }
            // A wrong PIN has already become a VaultException here. Remaining
            // CryptographicExceptions, from the outer unprotect, the format checks or this length
            // check, all map to the profile message below.
            if (token.Length != 32) throw new CryptographicException();
            // A version 1 token moves under the stretched PIN once its PIN is known to be right.
            if (version == 1)
            {
                var stretched = ProtectedData.Protect(token, PinEntropy(path, pin, 2), DataProtectionScope.CurrentUser);
                // The migration keeps the raised count, so only Confirm resets it.
                try { Store(path, stretched, attempts + 1, 2); }
                finally { CryptographicOperations.ZeroMemory(stretched); }
            }
            var result = new CompositeKey();
            result.AddUserKey(new KcpCustomKey("Windows PIN", token, false));
            return result;
        }
        catch (CryptographicException)
        {
            throw new VaultException("PIN недоступен в этом профиле Windows. Введите мастер-пароль.");
        }
        finally
        {
            if (stateRaw != null) CryptographicOperations.ZeroMemory(stateRaw);
            if (token != null) CryptographicOperations.ZeroMemory(token);
            if (protectedToken != null) CryptographicOperations.ZeroMemory(protectedToken);
        }
    }
    internal void Confirm(string path)
    {
        // No size or format checks run here, and the count is reset to zero without checking a
        // PIN.
        var raw = ProtectedData.Unprotect(File.ReadAllBytes(FileName(path)), Entropy(path, "state"), DataProtectionScope.CurrentUser);
        byte[] token = raw[8..];
        try { Store(path, token, 0, BitConverter.ToInt32(raw)); }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(token);
        }
    }
}
