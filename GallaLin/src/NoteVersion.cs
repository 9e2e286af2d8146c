/*
 * A saved note snapshot, labelled by local save time and title.
 */
namespace GallaLin;

public sealed record NoteVersion( long Id, string Title, string Text, long Saved )
{
    public string Label => DateTimeOffset.FromUnixTimeSeconds( Saved ).LocalDateTime.ToString( "dd.MM.yyyy HH:mm:ss" )
        + " · " + Title;
}
