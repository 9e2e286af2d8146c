/*
 * Carries one-line requests and replies over named pipes named by endpoint, the current user's SID
 * and an optional test suffix. PipeEndpoint serves one client at a time on a background loop until
 * Dispose cancels it.
 */
using System.IO.Pipes;
using System.Security.Principal;

namespace GallaLin;

/// <summary>User SID scoping keeps pipes local to the current Windows account.</summary>
internal static class Ipc
{
    /// <summary>
    /// A 32-hex-digit GALLALIN_TEST_SCOPE adds ".test-" plus that id to every pipe name; any other
    /// value adds nothing.
    /// </summary>
    internal static readonly string TestScope = Guid.TryParseExact(Environment.GetEnvironmentVariable("GALLALIN_TEST_SCOPE"), "N", out var scope) ? ".test-" + scope.ToString("N") : "";

    public static string Name(string endpoint) => $"GallaLin.{endpoint}.{WindowsIdentity.GetCurrent().User!.Value}{TestScope}";

    public static async Task<string> Send(string endpoint, string command, string argument = "")
    {
        using var pipe = new NamedPipeClientStream(".", Name(endpoint), PipeDirection.InOut, PipeOptions.Asynchronous);
        // Throws TimeoutException if no server accepts within three seconds.
        await pipe.ConnectAsync(3000).ConfigureAwait(false);
        using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await writer.WriteLineAsync(command + "\t" + argument).ConfigureAwait(false);
        // A reply taking over five seconds throws TimeoutException; a pipe closed without a reply
        // yields an empty string.
        return await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false) ?? "";
    }
}

/// <summary>A small line protocol. Each request is authorized by the pipe ACL requiring the same user SID.</summary>
internal sealed class PipeEndpoint : IDisposable
{
    private readonly CancellationTokenSource stop = new();

    public PipeEndpoint(string name, Func<string, string, Task<string>> callback) => Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // One instance per name, so another client waits until this connection is disposed
                // and the loop creates a new server.
                using var pipe = new NamedPipeServerStream(Ipc.Name(name), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
                using var reader = new StreamReader(pipe, leaveOpen: true);
                using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                var line = await reader.ReadLineAsync(stop.Token).ConfigureAwait(false) ?? "";
                var split = line.IndexOf('\t');
                // Splits at the first tab only, so the argument may itself contain tabs; no tab
                // means an empty argument.
                string command = split < 0 ? line : line[..split], argument = split < 0 ? "" : line[(split + 1)..];
                string answer;
                try { answer = await callback(command, argument).ConfigureAwait(false); }
                catch { answer = "error"; }
                await writer.WriteLineAsync(answer).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (IOException) { }
        }
    });

    /// <summary>
    /// Cancelling ends the wait or read in progress, and the resulting OperationCanceledException
    /// breaks the loop.
    /// </summary>
    public void Dispose() => stop.Cancel();
}
