// Stands in for ICSharpCode.AvalonEdit, which no registry here serves: only the members GallaLin
// calls. A definition holds what its xshd file says; the plain text box does not paint it.
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
    string Name { get; }
    /// <summary>The named colours, by name.</summary>
    IReadOnlyDictionary<string, HighlightingColor> NamedHighlightingColors { get; }
    /// <summary>The rules of the main rule set, in file order.</summary>
    IReadOnlyList<HighlightingRule> Rules { get; }
}

/// <summary>Finds a definition that an xshd file refers to by name.</summary>
public interface IHighlightingDefinitionReferenceResolver
{
    IHighlightingDefinition? GetDefinition(string name);
}

/// <summary>The stand-in has no built-in definitions, so no name resolves.</summary>
public sealed class HighlightingManager : IHighlightingDefinitionReferenceResolver
{
    public static HighlightingManager Instance { get; } = new();
    HighlightingManager() { }
    public IHighlightingDefinition? GetDefinition(string name) => null;
}

public sealed record HighlightingColor(string Name, Brush? Foreground, Brush? Background, FontWeight? FontWeight, FontStyle? FontStyle);

/// <summary>Text that <see cref="Regex"/> matches takes <see cref="Color"/>.</summary>
public sealed record HighlightingRule(Regex Regex, HighlightingColor Color);

internal sealed record HighlightingDefinition(string Name, IReadOnlyDictionary<string, HighlightingColor> NamedHighlightingColors,
    IReadOnlyList<HighlightingRule> Rules) : IHighlightingDefinition;
