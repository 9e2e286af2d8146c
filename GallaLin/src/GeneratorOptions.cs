/*
 * Immutable generator settings with defaults: length 24, four character-class switches,
 * ambiguous-character exclusion, and a 10-word phrase mode.
 */
namespace GallaLin;

internal sealed record GeneratorOptions(int Length = 24, bool Upper = true, bool Lower = true, bool Digits = true, bool Symbols = true, bool ExcludeAmbiguous = true, bool Phrase = false, int Words = 10);
