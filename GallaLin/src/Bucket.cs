namespace GallaLin;

/// <summary>
/// A task list or a note category. Count is the open tasks or the notes outside the trash.
/// </summary>
public sealed record Bucket(long Id, string Name, string Color, bool System, bool Archived, int Position, long Count);
