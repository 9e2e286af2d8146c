/*
 * Converts a small Markdown dialect into plain display text plus style spans that index into that
 * text. Render walks the source line by line, handling fenced code, pipe tables, headings, bullet
 * and task items, quotes and paragraph joining. It passes each line's remaining text to the
 * depth-limited inline parser, which turns links, emphasis, strike and code markers into nested
 * styles. That parser gathers plain runs, which Flush sends to the bare-address linker. Every
 * piece ends in AddText, which appends to the shared StringBuilder and records a span when the
 * piece carries formatting.
 */
using System.Text.RegularExpressions;

namespace GallaLin;

/// <summary>
/// Rows holds the header row first; Alignments holds one of "left", "center" or "right" per column.
/// </summary>
public sealed record NoteTable(IReadOnlyList<string[]> Rows, IReadOnlyList<string> Alignments);
/// <summary>
/// Start and Length index into the rendered text. Heading is 1 for a single '#' and 2 for deeper
/// levels, CodeBlock numbers fenced blocks from 1, and Url is an absolute http or https address.
/// </summary>
public sealed record NoteStyle(int Start, int Length, bool Bold = false, bool Italic = false, bool Underline = false, int Heading = 0, bool Code = false, bool Strike = false, string? Url = null, int CodeBlock = 0, NoteTable? Table = null);
internal sealed record MarkdownView(string Text, IReadOnlyList<NoteStyle> Styles);

internal static class NoteFormatting
{
    /// <summary>
    /// Skips all block handling, so '#', list markers and fences stay literal; table cells are
    /// rendered through it.
    /// </summary>
    internal static MarkdownView RenderInline(string source) => Render(source, true);
    internal static MarkdownView Render(string source, bool inlineOnly = false)
    {
        var output = new StringBuilder();
        var styles = new List<NoteStyle>();
        if (inlineOnly) { AddInline(source, new NoteStyle(0, 0), 0, ref output, ref styles); return new(output.ToString(), styles); }
        int codeBlockId = 0;
        bool fenced = false;
        string fence = "";
        bool first = true;
        var lines = source.Replace("\r\n", "\n").Split('\n');
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var raw = lines[lineIndex];
            var line = raw;
            var trimmed = line.TrimStart();
            // The first three characters pick the marker, so a block opened with ``` closes only
            // at ```, and a ~~~ line inside it is rendered as code.
            if (trimmed.StartsWith("```") || trimmed.StartsWith("~~~"))
            {
                var marker = trimmed[..3];
                // Fence lines produce no output; each opening takes a new block id, so adjacent
                // blocks stay distinguishable.
                if (!fenced) { fenced = true; codeBlockId++; fence = marker; continue; }
                if (fence == marker) { fenced = false; continue; }
            }
            if (!fenced && TryTable(lines, lineIndex, out var table, out int consumed))
            {
                if (!first) output.Append("\r\n");
                first = false;
                int tableStart = output.Length;
                // Rows are joined by \r\n and cells by tabs; only each cell's inline text is kept,
                // so emphasis or links in cells record no spans.
                output.Append(string.Join("\r\n", table.Rows.Select(row => string.Join("\t", row.Select(cell => RenderInline(cell).Text)))));
                // One span covers the whole table and carries the parsed rows and alignments for
                // the consumer to lay out.
                styles.Add(new(tableStart, output.Length - tableStart, Table: table));
                // Skips the alignment and body rows; the loop increment supplies the last step.
                lineIndex += consumed - 1;
                continue;
            }
            if (!first) output.Append("\r\n");
            first = false;
            var style = new NoteStyle(0, 0);
            // Code lines skip all markup; an empty one still records a zero-length span, so the
            // block keeps its blank lines.
            if (fenced) AddText(line, style with { Code = true, CodeBlock = codeBlockId }, ref output, ref styles);
            else
            {
                var heading = Regex.Match(line, @"^(#{1,6})\s+(.*)$", RegexOptions.NonBacktracking);
                // "# T" gives Heading 1; "## T" through "###### T" all give Heading 2, both bold.
                if (heading.Success) { line = heading.Groups[2].Value; style = style with { Bold = true, Heading = heading.Groups[1].Length == 1 ? 1 : 2 }; }
                else
                {
                    var item = Regex.Match(line, @"^(\s*)[-+*]\s+(.*)$", RegexOptions.NonBacktracking);
                    // Indentation is kept before the marker: "- [ ] a" renders "☐ a", "- [x] a" or
                    // "- [X] a" renders "☑ a", anything else "• a". The marker is added with the
                    // plain style, so it records no span.
                    if (item.Success) { string body = item.Groups[2].Value, marker = body.StartsWith("[ ] ") ? "☐ " : body.StartsWith("[x] ", StringComparison.OrdinalIgnoreCase) ? "☑ " : "• "; if (marker != "• ") body = body[4..]; AddText(item.Groups[1].Value + marker, style, ref output, ref styles); line = body; }
                    // Checked after the list item, so "- > q" gives a bullet and then a quote bar;
                    // the bar is plain and the quoted text italic.
                    if (line.StartsWith("> ")) { AddText("│ ", style, ref output, ref styles); line = line[2..]; style = style with { Italic = true }; }
                }
                // A line that is no block start begins a paragraph, and later lines join it until
                // a blank line, block start or table header. Emphasis can thus span lines: "a **b"
                // then "c**" renders "b\r\nc" bold.
                if (!string.IsNullOrWhiteSpace(raw) && !BlockStart.IsMatch(raw))
                {
                    int end = lineIndex + 1;
                    while (end < lines.Length && !string.IsNullOrWhiteSpace(lines[end]) && !BlockStart.IsMatch(lines[end]) && !TryTable(lines, end, out _, out _)) end++;
                    if (end > lineIndex + 1) { line = string.Join("\r\n", lines, lineIndex, end - lineIndex); lineIndex = end - 1; }
                }
                AddInline(line, style, 0, ref output, ref styles);
            }
        }
        return new(output.ToString(), styles);
    }
    /// <summary>
    /// Splits a row into trimmed cells. "\|" becomes '|' and backtick spans don't split, so "|
    /// `a|b` | c \| d |" yields "`a|b`" and "c | d".
    /// </summary>
    private static string[] TableCells(string source)
    {
        var trimmed = source.Trim();
        if (trimmed.StartsWith('|')) trimmed = trimmed[1..];
        if (trimmed.EndsWith('|') && (trimmed.Length < 2 || trimmed[^2] != '\\')) trimmed = trimmed[..^1];
        var cells = new List<string>();
        var current = new StringBuilder();
        bool code = false;
        for (int i = 0; i < trimmed.Length; i++)
        {
            if (trimmed[i] == '\\' && i + 1 < trimmed.Length && trimmed[i + 1] == '|') { current.Append('|'); i++; continue; }
            if (trimmed[i] == '`') code = !code;
            if (trimmed[i] == '|' && !code) { cells.Add(current.ToString().Trim()); current.Clear(); continue; }
            current.Append(trimmed[i]);
        }
        cells.Add(current.ToString().Trim());
        return cells.ToArray();
    }
    /// <summary>
    /// A table needs a header line with '|' and 2 to 32 cells, then an alignment row of equal count
    /// whose cells are three or more dashes with optional colons.
    /// </summary>
    private static bool TryTable(string[] lines, int start, out NoteTable? table, out int consumed)
    {
        table = null; consumed = 0;
        if (start + 1 >= lines.Length || !lines[start].Contains('|')) return false;
        var header = TableCells(lines[start]); var alignment = TableCells(lines[start + 1]);
        if (header.Length < 2 || header.Length > 32 || alignment.Length != header.Length || alignment.Any(c => !Regex.IsMatch(c, @"^:?-{3,}:?$", RegexOptions.NonBacktracking))) return false;
        var rows = new List<string[]> { header }; consumed = 2;
        for (int i = start + 2; i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]) && lines[i].Contains('|'); i++)
        {
            var row = TableCells(lines[i]);
            // Body rows continue while lines are non-blank and contain '|'; a row with another
            // cell count ends the table and is rendered normally.
            if (row.Length != header.Length) break;
            rows.Add(row); consumed++;
        }
        // ":---:" maps to center, "---:" to right, "---" or ":---" to left.
        table = new NoteTable(rows, alignment.Select(c => c.StartsWith(':') && c.EndsWith(':') ? "center" : c.EndsWith(':') ? "right" : "left").ToArray());
        return true;
    }
    private static readonly Regex Urls = new(@"(?:https?://|www\.)[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    /// <summary>
    /// Heading, quote, fence, bullet or numbered-item starts; these end a paragraph. Numbered items
    /// get no marker of their own.
    /// </summary>
    private static readonly Regex BlockStart = new(@"^(?:#{1,6}\s|> |\s*(?:```|~~~|[-+*]\s|\d+[.)]\s))", RegexOptions.NonBacktracking);
    private static void AddText(string value, NoteStyle style, ref StringBuilder output, ref List<NoteStyle> styles)
    {
        // An empty piece records a zero-length span only inside a fenced block, marking its blank
        // line.
        if (value.Length == 0) { if (style.CodeBlock > 0) styles.Add(style with { Start = output.Length, Length = 0 }); return; }
        int start = output.Length; output.Append(value);
        if (style.Bold || style.Italic || style.Underline || style.Heading != 0 || style.Code || style.Strike || style.Url is not null) styles.Add(style with { Start = start, Length = value.Length });
    }
    /// <summary>
    /// Text already styled as link or code is appended as is, so addresses in link labels or code
    /// spans are not linked twice.
    /// </summary>
    private static void AddInline(string value, NoteStyle style, ref StringBuilder output, ref List<NoteStyle> styles)
    {
        if (style.Url is not null || style.Code) { AddText(value, style, ref output, ref styles); return; }
        int last = 0;
        foreach (Match match in Urls.Matches(value))
        {
            var target = match.Value.TrimEnd('.', ',', ';', ':', '!', '?');
            while (target.EndsWith(')') && target.Count(c => c == ')') > target.Count(c => c == '(')) target = target[..^1];
            if (target.Length > 4096 || !Uri.TryCreate(target.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + target : target, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) continue;
            AddText(value[last..match.Index], style, ref output, ref styles);
            AddText(target, style with { Underline = true, Url = uri.AbsoluteUri }, ref output, ref styles);
            // last skips only the kept target, so trimmed punctuation goes out with the next plain
            // run.
            last = match.Index + target.Length;
        }
        AddText(value[last..], style, ref output, ref styles);
    }
    /// <summary>
    /// Nested markers inherit the outer style, so "**a _b_**" gives bold "a " and bold-italic "b".
    /// Plain characters gather in pending until a styled construct or the end forces a Flush.
    /// </summary>
    private static void AddInline(string value, NoteStyle style, int depth, ref StringBuilder output, ref List<NoteStyle> styles)
    {
        // Past eight nesting levels the rest is taken literally, markers included; only bare
        // addresses are linked.
        if (depth > 8) { AddInline(value, style, ref output, ref styles); return; }
        var pending = new StringBuilder();
        // Keyed by start index so the scan copies a whole address on reaching it, keeping '_' or
        // '*' inside it from opening emphasis.
        var tokens = Urls.Matches(value).ToDictionary(m => m.Index);
        int linkSeparator = -2, linkTargetEnd = -1, linkLabelStop = -1; Uri? linkTarget = null;
        for (int i = 0; i < value.Length;)
        {
            if (tokens.TryGetValue(i, out var token)) { pending.Append(token.Value); i += token.Length; continue; }
            if (value[i] == '\\' && i + 1 < value.Length && @"`*_[]()#~\".Contains(value[i + 1])) { pending.Append(value[i + 1]); i += 2; continue; }
            if (value[i] is '[')
            {
                // The "](" and ")" search is cached and only redone once i has passed the cached
                // "](", so many '[' before one link do not each rescan the rest of the line. -2
                // means nothing has been searched yet. The label ends at its first ']', so only a '['
                // after the last ']' before "](" opens the link; a bracketed word before it stays
                // text.
                if (linkSeparator == -2 || linkSeparator >= 0 && linkSeparator < i)
                {
                    linkSeparator = value.IndexOf("](", i, StringComparison.Ordinal);
                    linkTargetEnd = linkSeparator < 0 ? -1 : value.IndexOf(')', linkSeparator + 2);
                    linkLabelStop = linkSeparator < 0 ? -1 : value.LastIndexOf(']', linkSeparator - 1);
                    linkTarget = null;
                    // The target runs to the first ')' after "](" and must be absolute http or
                    // https of at most 4096 characters; otherwise the '[' stays text.
                    if (linkTargetEnd > linkSeparator && linkTargetEnd - linkSeparator <= 4098 && Uri.TryCreate(value[(linkSeparator + 2)..linkTargetEnd], UriKind.Absolute, out var parsed) && parsed.Scheme is "http" or "https") linkTarget = parsed;
                }
                int separator = linkSeparator, targetEnd = linkTargetEnd;
                if (separator > i && targetEnd > separator && linkTarget is not null && linkLabelStop < i)
                {
                    Flush(ref pending, style, ref output, ref styles);
                    // The label is parsed one level deeper with the link style, so emphasis in it
                    // still applies.
                    AddInline(value[(i + 1)..separator], style with { Underline = true, Url = linkTarget.AbsoluteUri }, depth + 1, ref output, ref styles);
                    i = targetEnd + 1; continue;
                }
            }
            // Double markers are tried first, so "**" means bold rather than two italics; a lone
            // '~' never opens.
            string? delimiter = value.AsSpan(i).StartsWith("**") ? "**" : value.AsSpan(i).StartsWith("__") ? "__" : value.AsSpan(i).StartsWith("~~") ? "~~" : value[i] is '*' or '_' or '`' ? value[i].ToString() : null;
            if (delimiter is not null)
            {
                int close = value.IndexOf(delimiter, i + delimiter.Length, StringComparison.Ordinal);
                // A marker inside a bare address does not close; the search goes on after it.
                while (close >= 0 && tokens.Values.FirstOrDefault(match => match.Index < close && close < match.Index + match.Length) is { } address)
                    close = value.IndexOf(delimiter, address.Index + address.Length, StringComparison.Ordinal);
                // Needs at least one character before the close; otherwise only the current
                // character is kept as text and the next pass retries from the following one.
                if (close > i + delimiter.Length)
                {
                    Flush(ref pending, style, ref output, ref styles);
                    var inner = value[(i + delimiter.Length)..close];
                    var contentStyle = delimiter is "**" or "__" ? style with { Bold = true } : delimiter == "~~" ? style with { Strike = true } : delimiter == "`" ? style with { Code = true } : style with { Italic = true };
                    // Backtick content skips inline parsing; its Code flag makes the linker append
                    // it literally, escapes included.
                    if (delimiter == "`") AddInline(inner, contentStyle, ref output, ref styles); else AddInline(inner, contentStyle, depth + 1, ref output, ref styles);
                    i = close + delimiter.Length;
                    continue;
                }
            }
            pending.Append(value[i++]);
        }
        Flush(ref pending, style, ref output, ref styles);
    }
    /// <summary>
    /// Sends pending plain text through the address linker with the current style, then empties it
    /// for the next run.
    /// </summary>
    private static void Flush(ref StringBuilder pending, NoteStyle style, ref StringBuilder output, ref List<NoteStyle> styles)
    { AddInline(pending.ToString(), style, ref output, ref styles); pending.Clear(); }
}
