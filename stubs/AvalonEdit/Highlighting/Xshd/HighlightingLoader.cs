// Stands in for ICSharpCode.AvalonEdit, which no registry here serves: only the members GallaLin
// calls. Reads the xshd elements Color, RuleSet, Rule and Keywords; anything else is refused.
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd;

public static class HighlightingLoader
{
    static readonly XNamespace Schema = "http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008";

    /// <summary>
    /// The resolver is ignored in this stub, whereas AvalonEdit uses it to resolve references to
    /// other highlighting definitions.
    /// </summary>
    public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
    {
        var root = XDocument.Load(reader).Root;
        if (root?.Name != Schema + "SyntaxDefinition")
            throw new XmlException("Not an xshd syntax definition.");
        var colors = root.Elements(Schema + "Color").Select(ReadColor).ToDictionary(c => c.Name);
        var rules = new List<HighlightingRule>();
        foreach (var element in root.Elements(Schema + "RuleSet").Elements())
        {
            var name = (string?)element.Attribute("color") ?? "";
            if (!colors.TryGetValue(name, out var color))
                throw new XmlException($"xshd: unknown color \"{name}\".");
            var pattern = element.Name.LocalName switch
            {
                "Rule" => element.Value.Trim(),
                "Keywords" => @"\b(?:" + string.Join("|", element.Elements(Schema + "Word").Select(w => Regex.Escape(w.Value))) + @")\b",
                var other => throw new NotSupportedException($"xshd: the stand-in does not read <{other}>.")
            };
            rules.Add(new HighlightingRule(new Regex(pattern, RegexOptions.CultureInvariant), color));
        }
        return new HighlightingDefinition((string?)root.Attribute("name") ?? "", colors, rules);
    }

    static HighlightingColor ReadColor(XElement element)
    {
        Brush? Brush(string attribute) => (string?)element.Attribute(attribute) is { } value
            ? (Brush)((Brush)new BrushConverter().ConvertFromInvariantString(value)!).GetAsFrozen() : null;
        T? Read<T>(string attribute, TypeConverter converter) where T : struct =>
            (string?)element.Attribute(attribute) is { } value ? (T)converter.ConvertFromInvariantString(value)! : null;
        return new HighlightingColor((string?)element.Attribute("name") ?? "", Brush("foreground"), Brush("background"),
            Read<FontWeight>("fontWeight", new FontWeightConverter()), Read<FontStyle>("fontStyle", new FontStyleConverter()));
    }
}
