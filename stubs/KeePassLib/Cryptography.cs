// Stand-in for KeePassLib, which no registry here serves: only what GallaLin calls, written from its callers.
using Konscious.Security.Cryptography;

namespace KeePassLib.Cryptography.Cipher
{
    /// <summary>
    /// AES-256; the file body is sealed with AES-GCM.
    /// </summary>
    public static class StandardAesEngine
    {
        public static readonly PwUuid AesUuid = new(Convert.FromHexString("3DA1A425DB03C5FC63BBBD528DB8C53F"));
    }
}

namespace KeePassLib.Cryptography.KeyDerivation
{
    public enum Argon2Type { ID }

    /// <summary>
    /// Argon2id is the only type. Memory is in bytes.
    /// </summary>
    public sealed class Argon2Kdf
    {
        public const string ParamIterations = "Iterations";
        public const string ParamMemory = "Memory";
        internal const string ParamParallelism = "Parallelism";
        internal static readonly PwUuid Argon2idUuid = new(Convert.FromHexString("EE89E8643BC361DC9B89E3F84B29423D"));

        /// <summary>
        /// The type argument is ignored, because only Argon2id exists here; KeePassLib also
        /// supports Argon2d, with its own UUID.
        /// </summary>
        public Argon2Kdf(Argon2Type type) { }
        public PwUuid Uuid => Argon2idUuid;

        public KdfParameters GetDefaultParameters()
        {
            var parameters = new KdfParameters(Uuid);
            parameters.SetUInt64(ParamIterations, 2);
            parameters.SetUInt64(ParamMemory, 64UL * 1024 * 1024);
            parameters.SetUInt64(ParamParallelism, 2);
            return parameters;
        }

        internal static byte[] Transform(byte[] key, byte[] salt, KdfParameters parameters)
        {
            using var argon = new Argon2id(key)
            {
                Salt = salt,
                Iterations = checked((int)parameters.GetUInt64(ParamIterations, 0)),
                MemorySize = checked((int)(parameters.GetUInt64(ParamMemory, 0) / 1024)),
                DegreeOfParallelism = checked((int)parameters.GetUInt64(ParamParallelism, 0)),
            };
            return argon.GetBytes(32);
        }
    }

    public sealed class KdfParameters
    {
        private readonly SortedDictionary<string, ulong> values = new(StringComparer.Ordinal);
        internal KdfParameters(PwUuid kdfUuid) => KdfUuid = kdfUuid;
        public PwUuid KdfUuid { get; }
        public void SetUInt64(string key, ulong value) => values[key] = value;
        public ulong GetUInt64(string key, ulong defaultValue) => values.GetValueOrDefault(key, defaultValue);
        internal IReadOnlyCollection<KeyValuePair<string, ulong>> Values => values;
    }
}
