/*
 * Checks for, downloads and installs signed application updates. Prepare fetches a release
 * manifest, verifies its RSA signature in Parse, compares its version with the running assembly,
 * and streams any newer installer through Download into a temporary file. That file is renamed
 * into place only once VerifyInstaller matches its size and SHA-256. The accepted manifest is
 * cached for ReadCached. StartAfterExit then hands the installer to a PowerShell helper, which
 * waits for this process to exit, re-checks the hash, runs the installer silently and relaunches
 * the app.
 */
using System.Diagnostics;

namespace GallaLin
{
    internal static class AppUpdate
    {
        /// <summary>
        /// Built only from signature-verified payload bytes; Sha256 is 64 hex characters and Size
        /// is the exact installer length in bytes.
        /// </summary>
        internal sealed record Release(string Version, string Sha256, long Size, string Notes);
        /// <summary>
        /// Payload is base64 JSON for a Release, and Signature is a base64 RSA signature over
        /// exactly those decoded bytes.
        /// </summary>
        private sealed record Envelope(string Payload, string Signature);
        internal static readonly Version Current = new(typeof(AppUpdate).Assembly.GetName().Version!.ToString(3));
        private const string PublicKey = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAsd2S8HF/8RjaWqdVVh8dMe0CQMgoZfGlHVsagEkiIDBK5onOFwvFLuGmG1L4rpU1+czayxBbdd7rkz0Qu6Abh2oaeZ+ikrORLQqG3tEdOHdN20gvdz+oSpGAvTApPP+A6O84Z2Mk3D5pRnEGWO8jlBgFhV3whAopz5CQlr/q2T39U4OEwKT4mSofLnQXnojXRgiIi4kCvDcMJyQ3bO6qr/6gp7bESkY1iGCRfrnUWkC5Emnouo/jZ0WWTPBdOqdAj8m8qTRZQZWkB0RdXCLWKYEDq+lzkiDLPJTTduibjWLdz4gORrdpdIeBvLaposENZ8MAgJtGd5WBXmZMMoDIz4J3i6h8s8/bI7sTBX0p58+ILhAeovGpR8Dbz2XC4/OzaBVc+sxv1lgosxCf4pSML6nD1vFFN4qHxtBi85VZod9CHjzR7VpXO08PGOhtQH/wIx86ZtZqbT7hrhtJubi/VvMt1sO1gRAYdDPlpn7w8jjfOJXwTWpp4hAjD4RyfHBBAgMBAAE=";
        private const string BaseUrl = "https://downloads.example/apps/gallalin/updates/";
        /// <summary>
        /// 128 KiB cap, applied both to downloaded and to cached manifests.
        /// </summary>
        private const int ManifestLimit = 131072;
        private const long InstallerLimit = 200L * 1024 * 1024;
        /// <summary>
        /// Without automatic redirects, a 3xx answer fails EnsureSuccessStatusCode in Download. The
        /// timeout is infinite because Prepare enforces its own overall deadline through the token.
        /// </summary>
        private static readonly System.Net.Http.HttpClient Http = new(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };

        /// <summary>
        /// Throws on any size, format, signature or field problem rather than returning null, so
        /// callers either get a fully checked Release or an exception.
        /// </summary>
        internal static Release Parse(byte[] bytes)
        {
            if (bytes.Length > ManifestLimit)
                throw new InvalidDataException();
            var envelope = System.Text.Json.JsonSerializer.Deserialize<Envelope>(bytes) ?? throw new InvalidDataException();
            var payload = Convert.FromBase64String(envelope.Payload);
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // Signature is checked before the payload is parsed as a Release, so unsigned data
            // never reaches the field checks or callers.
            if (!rsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1))
                throw new InvalidDataException("Подпись обновления не совпадает.");
            var release = System.Text.Json.JsonSerializer.Deserialize<Release>(payload) ?? throw new InvalidDataException();
            if (!Version.TryParse(release.Version, out var parsed) || parsed.Build < 0 || parsed.Revision >= 0 || parsed.ToString(3) != release.Version || release.Size <= 0 || release.Size > InstallerLimit || release.Sha256?.Length != 64 || Convert.FromHexString(release.Sha256).Length != 32 || release.Notes == null || release.Notes.Length > 16000)
                throw new InvalidDataException();
            return release;
        }

        internal static string ManifestPath(string folder) => Path.Combine(folder, "update-release.json");
        /// <summary>
        /// Any failure, including missing, oversized or badly signed files, yields null instead of
        /// an exception.
        /// </summary>
        internal static Release? ReadCached(string folder)
        {
            try
            {
                var info = new FileInfo(ManifestPath(folder));
                if (!info.Exists || info.Length > ManifestLimit)
                    return null;
                return Parse(File.ReadAllBytes(info.FullName));
            }
            catch
            {
                return null;
            }
        }

        internal static string InstallerName(Release release) => "GallaLin-" + release.Version + "-Setup-x64.exe";
        internal static string InstallerPath(string folder, Release release) => Path.Combine(folder, "updates", InstallerName(release));
        /// <summary>
        /// Size is compared before hashing, so a truncated or wrong file is rejected without
        /// reading it. FixedTimeEquals compares two 32-byte digests.
        /// </summary>
        internal static async System.Threading.Tasks.Task<bool> VerifyInstaller(string path, Release release, System.Threading.CancellationToken token)
        {
            if (!File.Exists(path) || new FileInfo(path).Length != release.Size)
                return false;
            await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
            var hash = await System.Security.Cryptography.SHA256.HashDataAsync(input, token);
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(release.Sha256));
        }

        /// <summary>
        /// Returns the release only when it is newer and its installer is verified on disk. An
        /// equal version still refreshes the cached manifest, while an older one returns before
        /// caching.
        /// </summary>
        internal static async System.Threading.Tasks.Task<Release?> Prepare(string folder, System.Threading.CancellationToken token)
        {
            using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);
            // Caps the whole manifest plus installer transfer at 15 minutes, since the shared
            // HttpClient itself never times out.
            timeout.CancelAfter(TimeSpan.FromMinutes(15));
            token = timeout.Token;
            using var manifest = new MemoryStream();
            await Download("release.json", manifest, ManifestLimit, token);
            var bytes = manifest.ToArray();
            var release = Parse(bytes);
            var version = Version.Parse(release.Version);
            if (version < Current)
                return null;
            if (version > Current)
            {
                var path = InstallerPath(folder, release);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // A previously downloaded, still-valid installer is reused instead of fetched
                // again.
                if (!await VerifyInstaller(path, release, token))
                {
                    var temp = path + ".part";
                    try
                    {
                        await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true))
                            await Download(InstallerName(release), output, release.Size, token);
                        if (!await VerifyInstaller(temp, release, token))
                            throw new InvalidDataException("Контрольная сумма установщика не совпадает.");
                        File.Move(temp, path, true);
                    }
                    finally
                    {
                        // Runs after success too. By then the Move has already consumed the temp
                        // file, and File.Delete ignores a missing file, so only failed or partial
                        // downloads are removed here.
                        File.Delete(temp);
                    }
                }
            }
            var cached = ManifestPath(folder);
            // Written beside the target and then moved over it, so ReadCached never sees a
            // half-written manifest.
            await File.WriteAllBytesAsync(cached + ".part", bytes, token);
            File.Move(cached + ".part", cached, true);
            return version > Current ? release : null;
        }

        private static async System.Threading.Tasks.Task Download(string name, Stream output, long limit, System.Threading.CancellationToken token)
        {
            // Headers-only completion lets the body be streamed and counted instead of buffered
            // whole.
            using var response = await Http.GetAsync(BaseUrl + name, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length makes this comparison false, so the loop's running total is
            // what always enforces the limit.
            if (response.Content.Headers.ContentLength > limit)
                throw new InvalidDataException();
            await using var input = await response.Content.ReadAsStreamAsync(token);
            var buffer = new byte[64 * 1024];
            long total = 0;
            for (; ; )
            {
                var read = await input.ReadAsync(buffer, token);
                if (read == 0)
                    break;
                total += read;
                // Stops as soon as the body exceeds the limit. With a 131072 limit, a read that
                // brings the total to 131073 throws before those bytes are written.
                if (total > limit)
                    throw new InvalidDataException();
                await output.WriteAsync(buffer.AsMemory(0, read), token);
            }
        }

        internal static ProcessStartInfo Installer(string path, string folder)
        {
            // With shell execute off, ArgumentList items are quoted individually. /DIR points at
            // the running executable's folder, so the installer updates the current installation.
            var result = new ProcessStartInfo(path) { UseShellExecute = false };
            foreach (var arg in new[]
            {
                "/VERYSILENT",
                "/SUPPRESSMSGBOXES",
                "/NORESTART",
                "/NOCLOSEAPPLICATIONS",
                "/GALLALINUPDATE=1",
                "/DIR=" + Path.GetDirectoryName(Environment.ProcessPath),
                "/LOG=" + Path.Combine(folder, "update-install.log")
            })
                result.ArgumentList.Add(arg);
            return result;
        }

        internal static void StartAfterExit(string path, string folder, string sha256)
        {
            var installer = Installer(path, folder);
            var helper = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Waits up to 30 seconds for this process to exit and gives up otherwise. It keeps the
            // installer open with read-only sharing while hashing and running it, so the file
            // cannot be rewritten in between. PowerShell's -ne compares case-insensitively, so the
            // manifest's hex case does not matter. Any non-zero or failed result goes into the
            // error file, and the app is relaunched either way.
            const string script = """
$ErrorActionPreference = 'Stop'
$hostProcess = Get-Process -Id ([int]$env:GALLALIN_UPDATE_PID) -ErrorAction SilentlyContinue
if ($hostProcess -and !$hostProcess.WaitForExit(30000)) { exit 1 }
$installer = [Diagnostics.ProcessStartInfo]::new($env:GALLALIN_UPDATE_INSTALLER)
$installer.UseShellExecute = $false
$installer.Arguments = $env:GALLALIN_UPDATE_ARGUMENTS
try {
    $stream = [IO.File]::Open($installer.FileName, 'Open', 'Read', 'Read')
    try {
        if ((Get-FileHash -InputStream $stream -Algorithm SHA256).Hash -ne $env:GALLALIN_UPDATE_SHA) { throw 'Installer hash mismatch' }
        $process = [Diagnostics.Process]::Start($installer)
        $process.WaitForExit()
        $result = $process.ExitCode
    } finally { $stream.Dispose() }
} catch { $result = 1 }
if ($result -ne 0) { [IO.File]::WriteAllText($env:GALLALIN_UPDATE_ERROR, [string]$result) }
$app = [Diagnostics.ProcessStartInfo]::new($env:GALLALIN_UPDATE_APP)
$app.UseShellExecute = $false
$app.Arguments = '--data-dir "' + $env:GALLALIN_UPDATE_FOLDER.TrimEnd('\') + '"'
[void][Diagnostics.Process]::Start($app)
""";
            foreach (var arg in new[]
            {
                "-NoProfile",
                "-NonInteractive",
                "-EncodedCommand",
                Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script))
            })
                helper.ArgumentList.Add(arg);
            // Values reach the script through environment variables, so paths never have to be
            // escaped inside the script text.
            helper.Environment["GALLALIN_UPDATE_PID"] = Environment.ProcessId.ToString();
            helper.Environment["GALLALIN_UPDATE_INSTALLER"] = path;
            helper.Environment["GALLALIN_UPDATE_SHA"] = sha256;
            // Trailing backslashes are trimmed because a backslash before the closing quote would
            // be read as escaping it.
            helper.Environment["GALLALIN_UPDATE_ARGUMENTS"] = string.Join(" ", installer.ArgumentList.Select(static arg => '"' + arg.TrimEnd('\\') + '"'));
            helper.Environment["GALLALIN_UPDATE_ERROR"] = Path.Combine(folder, "update-error");
            helper.Environment["GALLALIN_UPDATE_APP"] = Environment.ProcessPath!;
            helper.Environment["GALLALIN_UPDATE_FOLDER"] = folder;
            // Disposing releases only the handle; the helper keeps running after this process
            // exits.
            using var process = Process.Start(helper) ?? throw new IOException("Не удалось запустить установщик.");
        }
    }
}
