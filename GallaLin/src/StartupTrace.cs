
namespace GallaLin;

/// <summary>
/// Opt-in startup timing trace, enabled by an environment variable that names the target file.
/// </summary>
internal static class StartupTrace
{
    /// <summary>
    /// Read once on first use, so changing the variable later in the process has no effect.
    /// </summary>
    static readonly string? Target = Environment.GetEnvironmentVariable( "GALLALIN_STARTUP_TRACE" );
    static readonly List<string> Lines = [];

    internal static void Mark( string name )
    {
        if( string.IsNullOrEmpty( Target ) )
            return;
        // Each line is Unix milliseconds, process id and mark name, separated by tabs.
        Lines.Add( $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds():D}\t{Environment.ProcessId}\t{name}\n" );
        // Only these marks flush the buffered lines to the file; the others stay in memory until then.
        if( name is not ( "ui-preloaded" or "ui-content-rendered" or "host-start-ui" or "loading-shown" or
            "loading-first-paint" or "loading-handoff" ) )
            return;
        try
        {
            // On a write failure the lines are kept and retried at the next flushing mark.
            File.AppendAllText( Target, string.Concat( Lines ) );
            Lines.Clear();
        }
        catch
        {
        }
    }
}
