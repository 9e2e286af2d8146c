namespace GallaLin;

public readonly record struct ChecklistProgress( int Done, int Total )
{
    /// <summary>
    /// Half rounds up, so 1 of 8 is 12.5 and shows 13; no items gives 0.
    /// </summary>
    public int Percent => Total == 0 ? 0 : ( int )Math.Round( Done * 100.0 / Total, MidpointRounding.AwayFromZero );
    public string Label => Total == 0 ? "" : $"{Done}/{Total} · {Percent}%";

    /// <summary>
    /// Only the first six characters count: dash, space, bracket, space or X in either case,
    /// bracket, space.
    /// </summary>
    public static bool Marker( ReadOnlySpan<char> line, out bool done )
    {
        done = line.Length >= 6 && line[3] is 'X' or 'x';
        return line.Length >= 6 && line[0] == '-' && line[1] == ' ' && line[2] == '[' &&
            line[3] is ' ' or 'X' or 'x' && line[4] == ']' && line[5] == ' ';
    }

    /// <summary>
    /// Counts Markdown's actual marker contract: a marker at the start of a line is a checkbox, but the
    /// same text inside a paragraph is prose. CRLF and CR remain one line, just like the Markdown renderer.
    /// </summary>
    public static ChecklistProgress Count( string text )
    {
        var done = 0;
        var total = 0;
        var remaining = text.AsSpan();
        while( !remaining.IsEmpty )
        {
            var breakAt = remaining.IndexOfAny( ['\r', '\n'] );
            var line = breakAt < 0 ? remaining : remaining[..breakAt];
            if( Marker( line, out var checkedItem ) )
            {
                total++;
                if( checkedItem ) done++;
            }
            if( breakAt < 0 )
                break;
            remaining = remaining[( breakAt + 1 )..];
            // Consumes the LF of a CRLF pair so that it doesn't produce an extra empty line.
            if( !remaining.IsEmpty && line.Length < text.Length && remaining[0] == '\n' )
                remaining = remaining[1..];
        }
        return new( done, total );
    }

    /// <summary>
    /// Reads a Done/Total pair; negative counts, Done above Total or bad input give zero progress.
    /// </summary>
    public static ChecklistProgress Parse( string value )
    {
        var pair = value.Split( '/' );
        return pair.Length == 2 && int.TryParse( pair[0], out var done ) && int.TryParse( pair[1], out var total ) &&
            done >= 0 && total >= done ? new( done, total ) : default;
    }
}
