/*
 * Holds one conversion's outcome; ErrorOffset -1 means no error position.
 */
namespace GallaLin;

internal sealed record TextTransformResult(bool Success, string Output, string Message, int ErrorOffset = -1);
