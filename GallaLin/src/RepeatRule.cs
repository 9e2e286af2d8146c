/*
 * Repeat settings record whose Child and ChildStamp default to null.
 */
namespace GallaLin;

public sealed record RepeatRule( string Kind, int Interval, int AnchorDay, long? Child = null, long? ChildStamp = null );
