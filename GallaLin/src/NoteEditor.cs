/*
 * Turns Markdown note text plus a list of NoteStyle spans into a styled FlowDocument, with code
 * blocks, inline code and tables hosted in embedded read-only boxes. Snapshot walks the built
 * document back into one plain string and a segment map, so Offset and Pointer can convert between
 * string offsets and TextPointers. Edit commands work on those offsets and write through
 * Selection.Text, which returns through OnTextChanged to Snapshot. A revision counter raised by
 * Snapshot keys the cached no-wrap width and the cached drawing that an adorner paints under
 * links.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace GallaLin;

public sealed partial class NoteEditor : RichTextBox
{
    /// <summary>Отрезок текста заметки и его позиция в документе.</summary>
    private sealed record Segment(int Start, int Length, TextPointer Pointer, Run? Run, bool Code = false);

    /// <summary>
    /// Set while LoadStyled swaps the document, so OnTextChanged ignores any change events raised
    /// during the swap; LoadStyled raises a single TextChanged itself at the end.
    /// </summary>
    private bool rebuilding;
    /// <summary>
    /// Raised only by Snapshot, and only when the plain text changes or links are forced; the
    /// measured-width key and the underline cache both compare it, so an unchanged snapshot keeps
    /// their cached results valid.
    /// </summary>
    private long revision;
    /// <summary>
    /// Exists only while the editor is loaded, visible and has at least one link without its own
    /// underline; UpdateLinkAdorner creates and removes it together with underlineLayer.
    /// </summary>
    private LinkUnderline? underline;
    private AdornerLayer? underlineLayer;
    /// <summary>
    /// Key of the last no-wrap measurement: revision, font size, font family source and DPI scale;
    /// a change in any of them makes UpdateWrapping measure the text again.
    /// </summary>
    private (long, double, string, double) measuredKey;
    private double measuredWidth;
    /// <summary>
    /// Base vertical padding of table cells; CenterTableCells adds its shift to these values, and
    /// the bottom value is also the bottom padding of inline code frames.
    /// </summary>
    private const double TableTopInset = 8.5;
    private const double TableBottomInset = 5.5;

    /// <summary>
    /// Rebuilt by Snapshot in document order; each segment starts where the previous one ends, so
    /// the starts rise without gaps, which Pointer and Offset rely on when they scan from the
    /// front.
    /// </summary>
    private readonly List<Segment> segments = new();
    /// <summary>
    /// Link ranges in plain-text offsets; Snapshot fills it from the URL pattern, and LoadStyled
    /// then adds links taken from styles, replacing detected links they overlap.
    /// </summary>
    internal readonly List<Link> Links = new();
    /// <summary>
    /// The note text as last read back from the document by Snapshot; Text returns it, and every
    /// offset used by Pointer, Offset and the editing commands refers to it.
    /// </summary>
    private string plain = "";
    /// <summary>
    /// One copy button per code block and inline code span of the last LoadStyled; cleared at the
    /// start of each rebuild.
    /// </summary>
    internal readonly List<Button> CodeCopyButtons = new();
    private readonly List<CodeBlockView> codeBlocks = new();
    private readonly List<TableBlockView> tableBlocks = new();
    private readonly List<InlineCodeView> inlineCodes = new();
    private TextWrapping wrapping = TextWrapping.Wrap;
    /// <summary>
    /// By default the absolute URI is handed to the shell; the internal setter lets other code in
    /// the assembly replace this action.
    /// </summary>
    internal Action<Uri> OpenLink { get; set; } = uri =>
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    /// <summary>
    /// NaN leaves the line height automatic in WPF; the setter below and LoadStyled copy this value
    /// into each document, and ArrangePreviewBlocks puts it on empty and ordinary text paragraphs.
    /// </summary>
    private double documentLineHeight = double.NaN;

    public NoteEditor()
    {
        // SetResourceReference looks the brush up by the "Ink" key and follows later changes to
        // that resource.
        SetResourceReference(TextBoxBase.CaretBrushProperty, "Ink");
        FontFamily = UiTheme.NoteFont;
        FontSize = UiTheme.NoteFontSize;
        FontWeight = FontWeights.Normal;
        FontStyle = FontStyles.Normal;
        Foreground = UiTheme.EditorInk;
        // Lets the copy buttons and other UI elements embedded in the document take input.
        IsDocumentEnabled = true;
        AcceptsTab = true;
        BorderThickness = new Thickness(0);
        Background = Brushes.Transparent;
        Document = NewDocument("");
        // Вставка принимает только текст: разметка строится заново из Markdown.
        DataObject.AddPastingHandler(this, (_, e) =>
        {
            // The default paste is always cancelled, so pasted formatting never enters the
            // document; Unicode text is preferred, ANSI text is the fallback, and any other data
            // format is dropped.
            e.CancelCommand();
            if (e.DataObject.GetData(DataFormats.UnicodeText) is string unicode) { Selection.Text = unicode; return; }
            if (e.DataObject.GetData(DataFormats.Text) is string ansi) Selection.Text = ansi;
        });
        // UpdateLinkAdorner needs a loaded, visible editor, so it is rechecked on load and on
        // visibility changes; unloading always removes the adorner.
        Loaded += (_, _) => UpdateLinkAdorner();
        Unloaded += (_, _) => RemoveLinkAdorner();
        IsVisibleChanged += (_, _) => UpdateLinkAdorner();
        // Scrolling changes which characters are on screen; the underline cache key holds the
        // scroll offsets, so the redraw recomputes the lines.
        AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => underline?.InvalidateVisual()));
        // A new width changes the inline code frame limits and, in no-wrap mode, the minimum page
        // width.
        SizeChanged += (_, _) => { UpdateWrapping(); underline?.InvalidateVisual(); };
        // The built-in list commands are routed to the Markdown line formatter, so lists become "-
        // " or numbered text prefixes rather than WPF List blocks.
        CommandBindings.Add(new CommandBinding(EditingCommands.ToggleBullets, (_, e) => { ToggleBullets(); e.Handled = true; }));
        CommandBindings.Add(new CommandBinding(EditingCommands.ToggleNumbering, (_, e) => { Format("numbered"); e.Handled = true; }));
    }

    private static FlowDocument NewDocument(string text)
    {
        var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(0) };
        var document = new FlowDocument(paragraph) { PagePadding = new Thickness(0) };
        // An implicit Paragraph style in the document resources gives zero margin to every
        // paragraph added later as well, including those created by editing, not only the first
        // one.
        var style = new Style(typeof(Paragraph));
        style.Setters.Add(new Setter(Block.MarginProperty, new Thickness(0)));
        document.Resources.Add(typeof(Paragraph), style);
        return document;
    }

    /// <summary>
    /// The setter passes an empty style list to LoadStyled, so the text becomes plain runs and
    /// ArrangePreviewBlocks runs only if the editor is read-only.
    /// </summary>
    public string Text
    {
        get => plain;
        set => LoadStyled(value, Array.Empty<NoteStyle>());
    }

    /// <summary>
    /// Reads the caret through the segment map; the setter clamps to 0..plain.Length, so on a
    /// 10-character note any value above 10 puts the caret at the end.
    /// </summary>
    public int CaretIndex
    {
        get => Offset(CaretPosition);
        set => CaretPosition = Pointer(Math.Clamp(value, 0, plain.Length));
    }

    public int SelectionStart => Offset(Selection.Start);

    /// <summary>
    /// Held at zero so the result is never negative, even when the two ends of the selection map to
    /// offsets in the wrong order.
    /// </summary>
    public int SelectionLength => Math.Max(0, Offset(Selection.End) - SelectionStart);

    /// <summary>
    /// Both ends are clamped separately, so Select(8, 5) on a 10-character note selects offsets 8
    /// to 10.
    /// </summary>
    public void Select(int start, int length) =>
        Selection.Select(Pointer(Math.Clamp(start, 0, plain.Length)), Pointer(Math.Clamp(start + length, 0, plain.Length)));

    internal double DocumentLineHeight
    {
        get => documentLineHeight;
        // Applies to the current document at once; documents built later get the same value from
        // LoadStyled.
        set
        {
            documentLineHeight = value;
            Document.LineHeight = value;
            Document.LineStackingStrategy = LineStackingStrategy.MaxHeight;
        }
    }

    /// <summary>
    /// Setting it reapplies inline code widths, scrollbar visibility and page width in one call to
    /// UpdateWrapping.
    /// </summary>
    public TextWrapping TextWrapping
    {
        get => wrapping;
        set { wrapping = value; UpdateWrapping(); }
    }

    /// <summary>
    /// Removes the adorner from the layer it was added to and clears both fields, so
    /// UpdateLinkAdorner can attach a fresh one later.
    /// </summary>
    private void RemoveLinkAdorner()
    {
        if (underline is not null)
            underlineLayer?.Remove(underline);
        underlineLayer = null;
        underline = null;
    }

    private void UpdateLinkAdorner()
    {
        // Links with NativeUnderline already carry an underline in their runs, so the adorner is
        // needed only when some link lacks one.
        if (!IsVisible || !IsLoaded || !Links.Any(link => !link.NativeUnderline))
        {
            RemoveLinkAdorner();
            return;
        }
        // A stored layer means the adorner is already attached, so the repeated calls from load,
        // visibility and text changes add it only once.
        if (underlineLayer is not null) return;

        var layer = AdornerLayer.GetAdornerLayer(this);
        // GetAdornerLayer returns null when no adorner layer exists above the editor; the next
        // update then tries again.
        if (layer is null) return;

        underline = new LinkUnderline(this) { IsHitTestVisible = false };
        layer.Add(underline);
        underlineLayer = layer;
    }

    /// <summary>
    /// Estimates how much width embedded UI adds to a line in no-wrap mode, since the FormattedText
    /// measurement in UpdateWrapping sees only text. Each UI container on a line adds 42 for a
    /// Grid, 28 for a Button and 14 otherwise; the widest line total is kept, and at least 54 is
    /// returned when any code block exists. Inline code frames sit in a Grid, so two inline code
    /// spans on one line give 84.
    /// </summary>
    private double CodeCopyWidth()
    {
        var line = 0;
        var width = 0;
        foreach (var inline in Document.Blocks.OfType<Paragraph>()
            .SelectMany(paragraph => paragraph.Inlines.Cast<Inline>()))
        {
            // Each paragraph starts a new line count, like a line break in a Run.
            if (inline.PreviousInline is null) line = 0;
            if (inline is InlineUIContainer ui)
            {
                line += ui.Child is Grid ? 42 : ui.Child is Button ? 28 : 14; width = Math.Max(width, line);
            }
            else if (inline is Run run && run.Text.Contains('\n')) line = 0;
        }
        return Math.Max(width, codeBlocks.Count > 0 ? 54 : 0);
    }

    private void UpdateWrapping()
    {
        if (Document is null || segments is null) return;
        // Текст кода должен быть свободной строкой и при этом не увеличивать
        // ширину самой заметки внутри горизонтального скроллера.
        foreach (var code in inlineCodes)
        {
            // Only in Wrap mode may each inline code frame grow to the editor width less padding
            // and 42, but never below 40; ActualWidth 500 with no padding gives 458, and a span of
            // natural width 200 gets Width 200. In the other modes the limit is infinite and the
            // frame keeps its natural width.
            var width = wrapping == TextWrapping.Wrap && ActualWidth > 0
                ? Math.Max(40, ActualWidth - Padding.Left - Padding.Right - 42) : double.PositiveInfinity;
            code.Frame.MaxWidth = width; code.Frame.Width = Math.Min(code.NaturalWidth, width); code.Text.TextWrapping = wrapping;
        }
        // Only NoWrap shows a horizontal scrollbar when needed; Wrap and WrapWithOverflow disable
        // it.
        HorizontalScrollBarVisibility = wrapping == TextWrapping.NoWrap ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        // Any mode other than NoWrap lets the page width follow the editor again, so the
        // measurement below runs only for NoWrap.
        if (wrapping != TextWrapping.NoWrap) { Document.PageWidth = double.NaN; underline?.InvalidateVisual(); return; }
        // The DPI scale is passed to FormattedText and is part of the key, so moving to another
        // DPI measures again.
        var scale = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var key = (revision, FontSize, FontFamily.Source, scale);
        // Measuring the whole note is repeated only when the revision, font or DPI has changed, or
        // when nothing has been measured yet.
        if (measuredWidth == 0 || measuredKey != key)
        {
            // FormattedText lays out the CRLF lines of plain, so its width is that of the widest
            // line.
            var text = new FormattedText(plain, System.Globalization.CultureInfo.CurrentCulture, FlowDirection,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, Brushes.Black, null,
                TextOptions.GetTextFormattingMode(this), scale);
            // Each segment gives its run's local font family, size, weight and style to the
            // measured text, so bold or heading text measures at its real width; code and table
            // segments are measured in the note font and size.
            foreach (var item in segments)
            {
                if (item.Code && item.Length > 0) { text.SetFontFamily(UiTheme.NoteFont, item.Start, item.Length); text.SetFontSize(UiTheme.NoteFontSize, item.Start, item.Length); continue; }
                if (item.Run is not { } run || item.Length == 0) continue;
                if (run.ReadLocalValue(TextElement.FontFamilyProperty) is FontFamily font) text.SetFontFamily(font, item.Start, item.Length);
                if (run.ReadLocalValue(TextElement.FontSizeProperty) is double size) text.SetFontSize(size, item.Start, item.Length);
                if (run.ReadLocalValue(TextElement.FontWeightProperty) is FontWeight weight) text.SetFontWeight(weight, item.Start, item.Length);
                if (run.ReadLocalValue(TextElement.FontStyleProperty) is FontStyle style) text.SetFontStyle(style, item.Start, item.Length);
            }
            // Горизонтальный WPF-скроллбар дополнительно резервирует место, чтобы
            // безопасная вертикальная черта у правого края не пряталась под ним.
            measuredWidth = Math.Ceiling(text.WidthIncludingTrailingWhitespace) + 24 + CodeCopyWidth();
            measuredKey = key;
        }
        // Ширина ограничена как визуальный холст, а не как текстовый лимит.
        Document.PageWidth = Math.Min(1_000_000d, Math.Max(Math.Max(1, ActualWidth - Padding.Left - Padding.Right - 12), measuredWidth + Padding.Left + Padding.Right));
        underline?.InvalidateVisual();
    }

    /// <summary>Безопасно заменить содержимое без рекурсивного pipeline из TextChanged.</summary>
    public void LoadStyled(string text, IReadOnlyList<NoteStyle> styles)
    {

        // Undo is off so the swap itself stays out of the undo history; the previous setting comes
        // back in finally even if building throws.
        var wasUndo = IsUndoEnabled; IsUndoEnabled = false; rebuilding = true;
        try
        {
            // Snapshot recognises embedded containers only through these lists, so they must
            // describe exactly the document being built.
            CodeCopyButtons.Clear();
            codeBlocks.Clear();
            tableBlocks.Clear();
            inlineCodes.Clear();
            // A code block may be split over several styles with the same CodeBlock id; codeEnds
            // keeps the furthest end per id, the first style reached for an id emits text from its
            // start to that end, and closed makes later styles of that id skip. Styles for id 3
            // covering 10..20 and 20..35 give one block from 10 to 35.
            var closed = new HashSet<int>(); var codeEnds = styles.Where(s => s.CodeBlock > 0).GroupBy(s => s.CodeBlock).ToDictionary(g => g.Key, g => g.Max(s => s.Start + s.Length));
            // The new document takes the editor font and line height itself, because it replaces
            // the document that carried them.
            var doc = NewDocument(""); doc.FontFamily = FontFamily; doc.FontSize = FontSize; doc.Foreground = Foreground; doc.FontWeight = FontWeights.Normal; doc.FontStyle = FontStyles.Normal; doc.LineHeight = documentLineHeight; doc.LineStackingStrategy = LineStackingStrategy.MaxHeight;
            var paragraph = (Paragraph)doc.Blocks.FirstBlock; var previous = 0;
            var afterCodeBlock = false;
            // Adds the text between styles as an unformatted run. Directly after a code block or
            // table the first CRLF is dropped, because the paragraph that follows the block
            // already stands for that line break once Snapshot reads it back.
            void Plain(string value)
            {
                if (afterCodeBlock && value.StartsWith("\r\n", StringComparison.Ordinal)) value = value[2..];
                afterCodeBlock = false;
                if (value.Length > 0) paragraph.Inlines.Add(new Run(value));
            }
            foreach (var style in styles)
            {
                // Styles are taken in list order; one that starts before the end of the text
                // already emitted overlaps it and is skipped.
                if (style.Start < previous) continue;
                if (style.CodeBlock > 0 && closed.Contains(style.CodeBlock)) continue;
                if (style.Start > previous) Plain(text[previous..style.Start]);
                if (style.Table is { } table)
                {
                    // A CRLF ending the text before the table is removed, because the table is a
                    // block of its own and Snapshot adds a CRLF for every block boundary.
                    if (paragraph.Inlines.LastInline is Run lastLine && lastLine.Text.EndsWith("\r\n")) lastLine.Text = lastLine.Text[..^2];
                    // The starting paragraph is dropped when it is empty and still the only block,
                    // so a note that begins with a table has no blank line above it.
                    if (paragraph.Inlines.All(i => i is Run r && r.Text.Length == 0) && doc.Blocks.Count == 1) doc.Blocks.Remove(paragraph);
                    var grid = BuildTable(table);
                    var frame = new Border { BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromRgb(216, 224, 235)), CornerRadius = new CornerRadius(6), Child = grid };
                    RoundedFrame.SetEnabled(frame, true);
                    var tableContainer = new BlockUIContainer(frame) { Margin = new Thickness(0) };
                    doc.Blocks.Add(tableContainer);
                    // The table keeps its own Markdown slice, which Snapshot writes back into the
                    // plain text instead of reading the rendered cells.
                    tableBlocks.Add(new TableBlockView(tableContainer, frame, grid, text[style.Start..(style.Start + style.Length)]));
                    // A fresh paragraph takes the text that follows; if nothing follows, it is
                    // removed after the loop.
                    paragraph = new Paragraph { Margin = new Thickness(0) }; doc.Blocks.Add(paragraph);
                    previous = style.Start + style.Length;
                    // The flag is shared with code blocks, so Plain drops the CRLF after a table
                    // the same way.
                    afterCodeBlock = true;
                }
                else if (style.CodeBlock > 0)
                {
                    closed.Add(style.CodeBlock);
                    // FlowDocument очищает ведущие \n после UIElement. Поэтому
                    // размещённая рамка берёт весь код, а его финальные \n
                    // возвращаются редактору явным переносом и остаются в Markdown.
                    var end = codeEnds[style.CodeBlock];
                    // Runs from this style's start to the furthest end of its id, which may reach
                    // past this style's own length.
                    var code = text[style.Start..end];
                    // Same trimming and empty-paragraph removal as before a table.
                    if (paragraph.Inlines.LastInline is Run lastLine && lastLine.Text.EndsWith("\r\n")) lastLine.Text = lastLine.Text[..^2];
                    if (paragraph.Inlines.All(i => i is Run r && r.Text.Length == 0) && doc.Blocks.Count == 1) doc.Blocks.Remove(paragraph);
                    var copyButton = CreateCodeCopyButton(code);
                    copyButton.VerticalAlignment = VerticalAlignment.Top;
                    copyButton.Margin = new Thickness(0, 8, 5, 0);
                    CodeCopyButtons.Add(copyButton);
                    // The code shows in a separate read-only RichTextBox inside the document, so
                    // its text is never part of the editor's own runs; Snapshot adds the stored
                    // code string for it instead.
                    var body = new RichTextBox
                    {
                        Document = new FlowDocument(new Paragraph(new Run(code)) { Margin = new Thickness(0) })
                        {
                            PagePadding = new Thickness(0),
                            FontFamily = UiTheme.NoteFont, FontSize = UiTheme.NoteFontSize, FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal,
                            LineHeight = UiTheme.NoteLineHeight, LineStackingStrategy = LineStackingStrategy.BlockLineHeight
                        },
                        IsReadOnly = true, IsUndoEnabled = false, AcceptsReturn = true, AcceptsTab = true,
                        FontFamily = UiTheme.NoteFont, FontSize = UiTheme.NoteFontSize, FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal,
                        Foreground = new SolidColorBrush(Color.FromRgb(43, 53, 70)), Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0), Padding = new Thickness(0), Margin = new Thickness(0), MinHeight = 0,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
                    };
                    var codeFrame = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(245, 247, 250)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(227, 232, 240)),
                        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(12, 7.5, 12, 12.5), Child = body
                    };
                    // The grid puts the copy button in a fixed 28-wide column on the left and
                    // gives the framed code the rest of the width.
                    var copyRail = new Grid();
                    copyRail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                    copyRail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    copyRail.Children.Add(copyButton);
                    Grid.SetColumn(codeFrame, 1); copyRail.Children.Add(codeFrame);
                    var codeBlockContainer = new BlockUIContainer(copyRail) { Margin = new Thickness(0) };
                    // Container and view are recorded together; the view list is how Snapshot
                    // finds the code text for this container.
                    doc.Blocks.Add(codeBlockContainer); codeBlocks.Add(new CodeBlockView(codeBlockContainer, codeFrame, body, code));
                    paragraph = new Paragraph { Margin = new Thickness(0) }; doc.Blocks.Add(paragraph);
                    // previous jumps to the end of the whole block, so text covered by the other
                    // styles of this id is not emitted again.
                    previous = end;
                    afterCodeBlock = true;
                }
                else if (style.Code)
                {
                    // Inline code becomes a framed read-only TextBox inside the line, with its own
                    // copy button to the left.
                    var code = text[style.Start..(style.Start + style.Length)];
                    var copyButton = CreateCodeCopyButton(code);
                    CodeCopyButtons.Add(copyButton);
                    copyButton.VerticalAlignment = VerticalAlignment.Center;
                    var codeBox = new TextBox { Text = code,
                        IsReadOnly = true, IsUndoEnabled = false, AcceptsReturn = true, AcceptsTab = true,
                        FontFamily = UiTheme.NoteFont, FontSize = UiTheme.NoteFontSize, FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal,
                        Foreground = new SolidColorBrush(Color.FromRgb(43, 53, 70)), Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0), Padding = new Thickness(0), Margin = new Thickness(0), MinHeight = 0,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
                    };
                    codeBox.SetValue(Block.LineHeightProperty, UiTheme.NoteLineHeight);
                    codeBox.SetValue(Block.LineStackingStrategyProperty, LineStackingStrategy.BlockLineHeight);
                    var codeFrame = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(245, 247, 250)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(227, 232, 240)),
                        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(6, 0.5, 6, TableBottomInset), Margin = new Thickness(0, 2, 0, 2),
                        Child = codeBox
                    };
                    var copyRail = new Grid();
                    copyRail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                    copyRail.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    copyRail.Children.Add(copyButton);
                    Grid.SetColumn(codeFrame, 1); copyRail.Children.Add(codeFrame);
                    var container = new InlineUIContainer(copyRail) { BaselineAlignment = BaselineAlignment.Center };
                    var measured = new FormattedText(code, System.Globalization.CultureInfo.CurrentCulture, FlowDirection,
                        new Typeface(codeBox.FontFamily, codeBox.FontStyle, codeBox.FontWeight, codeBox.FontStretch), codeBox.FontSize, Brushes.Black,
                        VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    // Natural width: the code measured in the box's own font at the current DPI,
                    // rounded up, plus padding 6 and 6 and another 8, held between 24 and one
                    // million; a text measuring 83.2 gives 84 + 12 + 8 = 104. UpdateWrapping later
                    // caps the frame width at this value.
                    var width = Math.Min(1_000_000d, Math.Max(24d, Math.Ceiling(measured.WidthIncludingTrailingWhitespace) + codeFrame.Padding.Left + codeFrame.Padding.Right + 8));
                    paragraph.Inlines.Add(container);
                    // Recorded with its natural width so UpdateWrapping can size the frame and
                    // Snapshot can put the code text back in place of the container.
                    inlineCodes.Add(new InlineCodeView(container, codeFrame, codeBox, code, width));
                    previous = style.Start + style.Length;
                }
                else
                {
                    // Headings (any level above 0) are SemiBold whatever Bold says; level 1 is 26
                    // and level 2 is 22 in size, and other levels keep the editor font size.
                    var run = new Run(text[style.Start..(style.Start + style.Length)])
                    {
                        FontWeight = style.Heading == 0 ? style.Bold ? FontWeights.Bold : FontWeights.Normal : FontWeights.SemiBold,
                        FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal,
                        FontSize = style.Heading == 1 ? 26 : style.Heading == 2 ? 22 : FontSize
                    };
                    if (style.Heading > 0) run.Foreground = new SolidColorBrush(Color.FromRgb(38, 48, 65));
                    if (style.Underline) run.TextDecorations = TextDecorations.Underline;
                    // Strike is applied after Underline and replaces it, so a span with both shows
                    // only the strike-through.
                    if (style.Strike) run.TextDecorations = TextDecorations.Strikethrough;
                    if (style.Code) { run.FontFamily = UiTheme.NoteFont; run.Background = new SolidColorBrush(Color.FromRgb(239, 243, 248)); }
                    // URL text only gets the link colour here; the link range itself is registered
                    // after Snapshot.
                    if (style.Url is not null) run.Foreground = new SolidColorBrush(Color.FromRgb(9, 102, 250));
                    paragraph.Inlines.Add(run); previous = style.Start + style.Length;
                }
            }
            // Text after the last style is added plainly; when the note ends right after a code
            // block or table, the empty paragraph opened for following text is removed.
            if (previous < text.Length) Plain(text[previous..]);
            else if (afterCodeBlock) doc.Blocks.Remove(paragraph);
            // Per-line paragraphs and block spacing apply only to read-only previews or styled
            // text; plain text set through Text stays in one paragraph while editable.
            if (IsReadOnly || styles.Count > 0) ArrangePreviewBlocks(doc);
            Document = doc; UpdateWrapping();
        }
        finally { rebuilding = false; IsUndoEnabled = wasUndo; Snapshot(true); }
        // Only absolute http and https URLs from styles become links. Each first removes any
        // detected link overlapping its range, so a detected and a styled link do not both cover
        // the same text; NativeUnderline takes the style's Underline, telling the adorner to skip
        // runs that already show an underline.
        foreach (var style in styles)
            if (style.Url is not null && Uri.TryCreate(style.Url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            {
                Links.RemoveAll(link => link.Start < style.Start + style.Length && link.Start + link.Length > style.Start);
                Links.Add(new Link(style.Start, style.Length, uri, style.Underline));
            }
        UpdateWrapping(); UpdateLinkAdorner(); underline?.InvalidateVisual();
        // TextChanged is raised on the base class, bypassing this class's override, so listeners
        // get one notification for the whole reload and no second Snapshot runs.
        base.OnTextChanged(new TextChangedEventArgs(TextBoxBase.TextChangedEvent, UndoAction.None));
    }

    private void ArrangePreviewBlocks(FlowDocument document)
    {
        // Несколько строк одного Markdown-блока становятся отдельными
        // Paragraph: тогда межстрочный интервал внутри блока стабилен, а
        // величина отступа между заголовком, списком и текстом задаётся
        // отдельно и не схлопывается графической библиотекой.
        static bool Empty(Block block) => block is Paragraph p && p.Inlines.All(inline => inline is Run r && r.Text.Length == 0);
        // Each paragraph is replaced by one paragraph per CRLF-separated line. The plain text
        // stays the same because Snapshot writes a CRLF for each block boundary: a paragraph
        // "a\r\nb" becomes paragraphs "a" and "b", which read back as "a", CRLF, "b", and an empty
        // line becomes an empty paragraph.
        foreach (var paragraph in document.Blocks.OfType<Paragraph>().ToArray())
        {
            var blockPart = new Paragraph { Margin = new Thickness(0) };
            document.Blocks.InsertBefore(paragraph, blockPart);
            // Runs are copied with their current formatting set locally on the new runs; other
            // inlines, such as inline code containers, are moved rather than copied, so the
            // references held in inlineCodes stay valid.
            foreach (var inline in paragraph.Inlines.ToArray())
            {
                if (inline is Run run)
                {
                    var rowParts = run.Text.Split("\r\n");
                    for (var index = 0; index < rowParts.Length; index++)
                    {
                        if (index > 0)
                        {
                            var rowPart = new Paragraph { Margin = new Thickness(0) };
                            document.Blocks.InsertBefore(paragraph, rowPart);
                            blockPart = rowPart;
                        }
                        if (rowParts[index].Length > 0)
                            blockPart.Inlines.Add(new Run(rowParts[index])
                            {
                                FontFamily = run.FontFamily, FontSize = run.FontSize, FontWeight = run.FontWeight,
                                FontStyle = run.FontStyle, Foreground = run.Foreground, TextDecorations = run.TextDecorations
                            });
                    }
                }
                else { paragraph.Inlines.Remove(inline); blockPart.Inlines.Add(inline); }
            }
            // The original paragraph is removed once its content lives in the line paragraphs
            // inserted before it.
            document.Blocks.Remove(paragraph);
        }
        // Holds the kind of the last non-empty block, empty at the start and after a blank line,
        // and decides each block's top margin.
        var previous = "";
        foreach (var block in document.Blocks)
        {
            // A blank line resets previous, so the block after it gets no extra top margin; the
            // blank line's own height forms the gap.
            if (Empty(block))
            {
                block.LineHeight = documentLineHeight;
                block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight; previous = "";
                continue;
            }
            if (block is BlockUIContainer)
            {
                // Code blocks and tables are both BlockUIContainers and get 12 above them unless
                // they come first or follow a blank line; both then count as "block-code".
                block.Margin = new Thickness(0, previous.Length == 0 ? 0 : 12, 0, 0);
                previous = "block-code";
                continue;
            }
            if (block is not Paragraph paragraph) continue;
            // A paragraph counts as a heading when any run has size 22 or more, which matches the
            // sizes LoadStyled gives levels 1 and 2. Its line height is 1.3 times that size, so 26
            // gives 33.8, with 24 above unless first or after a blank line, and 12 below.
            var heading = paragraph.Inlines.OfType<Run>().FirstOrDefault(r => r.FontSize >= 22);
            if (heading is not null)
            {
                block.LineHeight = heading.FontSize * 1.3; block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                block.Margin = new Thickness(0, previous.Length == 0 ? 0 : 24, 0, 12);
                previous = "heading";
                continue;
            }
            // A row counts as inline code when it holds one of this editor's inline code
            // containers and only whitespace text; such rows get a fixed 32 line height and 8
            // above unless they follow the start, a blank line, a heading or another code row.
            var codeRow = paragraph.Inlines.OfType<InlineUIContainer>()
                .Any(ui => inlineCodes.Any(c => ReferenceEquals(c.Container, ui)))
                && !paragraph.Inlines.OfType<Run>().Any(r => !string.IsNullOrWhiteSpace(r.Text));
            if (codeRow)
            {
                block.LineHeight = 32; block.LineStackingStrategy = LineStackingStrategy.MaxHeight;
                block.Margin = new Thickness(0, previous is "" or "heading" or "inline-code" ? 0 : 8, 0, 0);
                previous = "inline-code";
                continue;
            }
            block.LineHeight = documentLineHeight; block.LineStackingStrategy = LineStackingStrategy.MaxHeight;
            // Ordinary text lines get no top margin at the start, after a blank line or after a
            // heading, 16 after any code and 8 after other text.
            block.Margin = new Thickness(0, previous is "" or "heading" ? 0 : previous is "inline-code" or "block-code" ? 16 : 8, 0, 0);
            previous = "text";
        }
    }

    /// <summary>
    /// Builds a copy button bound to one code string; empty code gives a disabled button. After a
    /// successful copy a two-second timer turns the check icon back into the copy icon, and
    /// unloading the button resets it at once.
    /// </summary>
    private static Button CreateCodeCopyButton(string code)
    {
        var icon = new Icon { Kind = "copy", Width = 14, Height = 14, Foreground = new SolidColorBrush(Color.FromRgb(84, 105, 133)) };
        var button = new Button
        {
            Content = icon, Width = 23, Height = 22, MinHeight = 0, MinWidth = 0, Padding = new Thickness(3),
            Margin = new Thickness(0, 0, 5, 0), IsEnabled = code.Length > 0, Cursor = Cursors.Hand,
            ToolTip = "Копировать код", Tag = code, Background = Brushes.Transparent, BorderThickness = new Thickness(0)
        };
        // Кнопке-иконке нужен явный текст для автоматизации и средств
        // чтения экрана; сама иконка в дереве автоматизации не является текстом.
        AutomationProperties.SetName(button, "Копировать код");
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        void Reset()
        {
            timer.Stop(); icon.Kind = "copy";
            icon.Foreground = new SolidColorBrush(Color.FromRgb(84, 105, 133)); button.ToolTip = "Копировать код";
        }
        timer.Tick += (_, _) => Reset();
        button.Unloaded += (_, _) => Reset();
        button.Click += (_, e) =>
        {
            // Marked handled so the click is not processed further along its route.
            e.Handled = true;
            // Clipboard.SetText throws a COMException when the clipboard cannot be opened; the
            // click then only changes the tooltip and the copy icon stays.
            try { Clipboard.SetText(code); }
            catch (System.Runtime.InteropServices.COMException) { button.ToolTip = "Буфер занят. Повторите копирование"; return; }
            icon.Kind = "check"; icon.Foreground = Brushes.SeaGreen; button.ToolTip = "Скопировано";
            // Stop before Start restarts the interval, so a second click keeps the check mark for
            // a full two seconds.
            timer.Stop(); timer.Start();
        };
        return button;
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        // During LoadStyled every change notification is dropped, including the base event;
        // LoadStyled raises one itself when done.
        if (rebuilding) return;
        // Each edit re-reads the document; Snapshot returns early without touching links or the
        // revision when the text is unchanged.
        if (!rebuilding && segments is not null && Document is not null) Snapshot();
        UpdateWrapping(); UpdateLinkAdorner();
        base.OnTextChanged(e); underline?.InvalidateVisual();
    }

    /// <summary>
    /// Walks the document blocks in order and appends their text to one string, recording a segment
    /// per piece. Runs are read as they are, inline code, code blocks and tables add their stored
    /// source text, a LineBreak adds CRLF, and each block after the first adds a CRLF for the
    /// boundary. Ranges coming from code and tables are remembered so URL detection skips them.
    /// </summary>
    private void Snapshot(bool forceLinks = false)
    {
        segments.Clear();
        var text = new System.Text.StringBuilder();
        var codeRanges = new List<(int Start, int Length)>();
        void Inlines(InlineCollection inlines)
        {
            foreach (var inline in inlines)
            {
                if (inline is Run run) { segments.Add(new(text.Length, run.Text.Length, run.ContentStart, run)); text.Append(run.Text); }
                else if (inline is InlineUIContainer codeContainer && inlineCodes.FirstOrDefault(c => ReferenceEquals(c.Container, codeContainer)) is { } codeView)
                {
                    // Inline code counts as a code range, so URLs inside backticks are not linked.
                    codeRanges.Add((text.Length, codeView.Code.Length));
                    segments.Add(new(text.Length, codeView.Code.Length, codeContainer.ContentStart, null, true));
                    text.Append(codeView.Code);
                }
                else if (inline is LineBreak lineBreak) { segments.Add(new(text.Length, 2, lineBreak.ElementStart, null)); text.Append("\r\n"); }
                else if (inline is Span span) Inlines(span.Inlines);
            }
        }
        var first = true;
        foreach (var block in Document.Blocks)
        {
            // Other block types, such as lists or sections, contribute no text and do not count as
            // the first block.
            if (block is not Paragraph and not BlockUIContainer) continue;
            // UIElement-блоки не дают WPF вернуть ведущий \n в сериализованный
            // Markdown. Размещённой кодовой рамке этот пробел нужен визуально:
            // иначе следующий абзац прилипает к нижней черте кода.
            var blankLines = first ? 0 : 1;
            // Every counted block after the first adds one CRLF; its segment points at the block
            // start and has no run, so Pointer maps every offset inside it to the start of that
            // block.
            if (blankLines > 0) { var blankLineText = string.Concat(Enumerable.Repeat("\r\n", blankLines)); segments.Add(new(text.Length, blankLineText.Length, block.ContentStart, null)); text.Append(blankLineText); }
            first = false;
            if (block is Paragraph paragraph) Inlines(paragraph.Inlines);
            else if (codeBlocks.FirstOrDefault(b => ReferenceEquals(b.Container, block)) is { } codeBlock)
            {
                codeRanges.Add((text.Length, codeBlock.Code.Length));
                segments.Add(new(text.Length, codeBlock.Code.Length, block.ContentStart, null, true));
                text.Append(codeBlock.Code);
            }
            else if (tableBlocks.FirstOrDefault(b => ReferenceEquals(b.Container, block)) is { } table)
            {
                // Таблица превращена в элемент FlowDocument, но в текст
                // всегда возвращается её неизменный Markdown-источник.
                codeRanges.Add((text.Length, table.PlainText.Length));
                segments.Add(new(text.Length, table.PlainText.Length, block.ContentStart, null, true));
                text.Append(table.PlainText);
            }
        }
        var value = text.ToString();
        // With nothing changed and no forcing, revision, plain and Links stay as they are, which
        // keeps the width and underline caches valid.
        if (!forceLinks && value == plain) return;
        revision++; plain = value; Links.Clear();
        foreach (System.Text.RegularExpressions.Match match in Urls.Matches(plain))
        {
            // Matches starting inside code or table text are not links.
            if (codeRanges.Any(range => match.Index >= range.Start && match.Index < range.Start + range.Length))
                continue;
            // Trailing sentence punctuation is dropped, then closing parentheses while they
            // outnumber opening ones, then closing brackets and braces. A match ending in "(b)),"
            // loses the comma, then one ")" because ")" appears twice against one "(", leaving
            // "(b)".
            var raw = match.Value.TrimEnd('.', ',', ';', ':', '!', '?');
            while (raw.EndsWith(')') && raw.Count(c => c == ')') > raw.Count(c => c == '(')) raw = raw[..^1];
            raw = raw.TrimEnd(']', '}');
            // Слишком длинная автоссылка не создаётся.
            if (raw.Length > 4096) continue;
            if ((!Uri.TryCreate(raw.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + raw : raw, UriKind.Absolute, out var uri)
                || uri.Scheme is not ("http" or "https") || string.IsNullOrEmpty(uri.Host))) continue;
            Links.Add(new Link(match.Index, raw.Length, uri));
        }
    }
    /// <summary>
    /// Maps a plain-text offset to a document position through the first segment whose range holds
    /// it, end included. Inside a run the position moves forward by the remaining characters; a
    /// segment without a run maps every offset in it to its start pointer; offsets past all
    /// segments give the document end. With runs "ab" and "cd" in separate paragraphs, offset 2 is
    /// the end of "ab" and offset 3 the start of the second paragraph.
    /// </summary>
    private TextPointer Pointer(int offset)
    {
        foreach (var item in segments)
            if (offset >= item.Start && offset <= item.Start + item.Length)
                return item.Run is null ? item.Pointer : item.Pointer.GetPositionAtOffset(offset - item.Start, LogicalDirection.Forward) ?? item.Pointer;
        return Document.ContentEnd;
    }

    /// <summary>
    /// Maps a document position back to a plain-text offset. Scanning in order, a position before a
    /// segment's pointer gets that segment's start, and a position inside a run gets the run start
    /// plus its clamped distance. Positions inside embedded code or tables therefore fall to the
    /// start of the next segment, which is the end of the embedded text, and a position after all
    /// segments gives plain.Length.
    /// </summary>
    private int Offset(TextPointer pointer)
    {
        foreach (var item in segments)
        {
            if (pointer.CompareTo(item.Pointer) < 0) return item.Start;
            if (item.Run is not null && pointer.CompareTo(item.Run.ContentEnd) <= 0) return item.Start + Math.Clamp(item.Pointer.GetOffsetToPosition(pointer), 0, item.Length);
        }
        return plain.Length;
    }

    /// <summary>
    /// Applies a Markdown edit by rewriting plain text through Selection.Text; "table" inserts a 2
    /// by 2 table, the line kinds rewrite whole lines, and every other kind toggles an inline
    /// marker: "**" for bold, "*" for italic and a backtick otherwise. A read-only editor is left
    /// alone.
    /// </summary>
    public void Format(string kind)
    {
        if (IsReadOnly) return;
        Focus(); if (kind == "table") { InsertMarkdownTable(2, 2); return; }
        if (kind is "h1" or "h2" or "bullet" or "numbered" or "normal")
        {
            // Списки и заголовки в Markdown — построчные свойства.
            var lineStart = SelectionStart;
            var end = lineStart + SelectionLength;
            // The range grows to whole lines: the start moves back to just after the previous
            // '\n', and a selection ending on '\n' leaves that newline out so the next line is not
            // taken. In "a\r\nb\r\nc" a selection of "b\r\n" (offset 3, length 3) stops at 5,
            // giving "b\r" from 3 to 5.
            lineStart = lineStart == 0 ? 0 : plain.LastIndexOf('\n', lineStart - 1) + 1;
            var contentEnd = SelectionLength > 0 && end > lineStart && plain[end - 1] == '\n' ? end - 1 : end;
            var stop = plain.IndexOf('\n', contentEnd);
            end = stop < 0 ? plain.Length : stop;
            var prefix = kind == "h1" ? "# " : kind == "h2" ? "## " : kind == "bullet" ? "- " : "";
            // Splitting on '\n' leaves each '\r' on its line, and joining with '\n' restores the
            // CRLF pairs.
            var lines = plain[lineStart..end].Split('\n');
            // Список и заголовок заменяют друг друга как построчные свойства.
            // Поэтому маркер нужной команды убирается всегда, иначе при первом
            // переключении на другой вид блока останется старый префикс.
            var listMarker = new System.Text.RegularExpressions.Regex(@"^([ \t]*)([-+*]|\d+[.)])[ \t]+",
                System.Text.RegularExpressions.RegexOptions.NonBacktracking);
            // When every selected line already carries the requested list marker, a bullet for
            // bullets or "number." or "number)" for numbered, the command removes the markers
            // instead of adding them.
            var removeList = kind is "bullet" or "numbered" && lines.All(l => kind == "bullet"
                ? System.Text.RegularExpressions.Regex.IsMatch(l, @"^[ \t]*[-+*][ \t]+", System.Text.RegularExpressions.RegexOptions.NonBacktracking)
                : System.Text.RegularExpressions.Regex.IsMatch(l, @"^[ \t]*\d+[.)][ \t]+", System.Text.RegularExpressions.RegexOptions.NonBacktracking));
            // Numbered lines are renumbered from 1 in selection order, whatever numbers they had.
            var number = 0;
            var replacement = string.Join("\n", lines.Select(line =>
            {
                if (kind is "bullet" or "numbered")
                {
                    var found = listMarker.Match(line);
                    // Existing indentation is kept and any bullet or number marker is replaced, so
                    // switching "  - x" to numbered gives "  1. x".
                    var indent = found.Success ? found.Groups[1].Value : System.Text.RegularExpressions.Regex.Match(line, @"^[ \t]*", System.Text.RegularExpressions.RegexOptions.NonBacktracking).Value;
                    var content = found.Success ? line[found.Length..] : line[indent.Length..];
                    return indent + (removeList ? "" : kind == "bullet" ? "- " : $"{++number}. ") + content;
                }
                // Heading and normal kinds first strip one to six leading '#' and a space, so "##
                // x" made h1 becomes "# x", and normal leaves "x".
                if (kind is "h1" or "h2" or "normal") line = System.Text.RegularExpressions.Regex.Replace(line, "^#{1,6} ", "");
                return prefix + line;
            }));
            Select(lineStart, end - lineStart); Selection.Text = replacement; CaretIndex = lineStart + replacement.Length;
            return;
        }
        var marker = kind == "bold" ? "**" : kind == "italic" ? "*" : "`";
        var start = SelectionStart;
        var length = SelectionLength;
        var selected = plain[start..(start + length)];
        // Markers just outside the selection are removed: in "a**b**c" with "b" selected (offset
        // 3, length 1), range 1..6 becomes "b", giving "abc" with the selection moved to offset 1.
        if (start >= marker.Length && start + length + marker.Length <= plain.Length
            && plain.Substring(start - marker.Length, marker.Length) == marker
            && plain.Substring(start + length, marker.Length) == marker)
        {
            Select(start - marker.Length, length + marker.Length * 2);
            Selection.Text = selected;
            Select(start - marker.Length, length);
        }
        else if (selected.StartsWith(marker, StringComparison.Ordinal) && selected.EndsWith(marker, StringComparison.Ordinal)
            && selected.Length >= marker.Length * 2)
        {
            // A selection that itself starts and ends with the marker and is at least two markers
            // long is replaced by its inner text, which stays selected.
            Selection.Text = selected[marker.Length..^marker.Length];
            Select(start, selected.Length - marker.Length * 2);
        }
        else
        {
            // Otherwise the selection is wrapped and stays on the same text, shifted right by the
            // marker length.
            Selection.Text = marker + selected + marker;
            Select(start + marker.Length, length);
        }
    }
    private void ToggleBullets()
    {
        Format("bullet");
    }
    /// <summary>Вставить Markdown-таблицу отдельным абзацем с пустыми строками вокруг.</summary>
    public void InsertMarkdownTable(int columns, int rows)
    {
        if (IsReadOnly) return;
        // Columns are held to 2..6 and rows to 1..10. The prefix brings the text before the caret
        // to a blank line: nothing at the start or after CRLF CRLF, one CRLF after a single CRLF,
        // two otherwise.
        columns = Math.Clamp(columns, 2, 6); rows = Math.Clamp(rows, 1, 10);
        var start = SelectionStart; var prefix = start == 0 || plain[..start].EndsWith("\r\n\r\n") ? "" : plain[..start].EndsWith("\r\n") ? "\r\n" : "\r\n\r\n";
        // A header row, a separator of nine dashes per column and the body rows, each built by
        // Table, which pads every cell to nine characters.
        var lines = new List<string> { Table(Enumerable.Range(1, columns).Select(i => "Столбец " + i)), Table(Enumerable.Repeat(new string('-', 9), columns)) };
        lines.AddRange(Enumerable.Range(0, rows).Select(_ => Table(Enumerable.Repeat("Текст", columns))));
        Focus(); Selection.Text = prefix + string.Join("\r\n", lines) + "\r\n\r\n";
        // Selects the first header cell text, skipping the prefix and the leading "| ".
        Select(start + prefix.Length + 2, "Столбец 1".Length);
    }
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Enter without modifiers is consumed only when ContinueMarkdownList handled it; otherwise
        // the normal line break goes through.
        if (!IsReadOnly && e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && ContinueMarkdownList())
        { e.Handled = true; return; }
        if (!IsReadOnly && Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.B or Key.I or Key.U)
        { if (e.Key != Key.U) Format(e.Key == Key.B ? "bold" : "italic"); e.Handled = true; return; }
        base.OnPreviewKeyDown(e);
    }

    internal bool ContinueMarkdownList()
    {
        if (SelectionLength != 0) return false;
        var end = SelectionStart;
        var lineStart = end == 0 ? 0 : plain.LastIndexOf('\n', end - 1) + 1;
        // Если курсор внутри кодового Markdown-блока, выглядящая как список строка
        // является содержимым кода и не должна продолжаться при переносе.
        var fence = "";
        // Fences before the caret line are paired by kind: the first ``` or ~~~ opens, and only
        // the same kind closes. An open fence means the caret line is code, so list markers there
        // are not continued.
        foreach (System.Text.RegularExpressions.Match fenceMatch in System.Text.RegularExpressions.Regex.Matches(
            plain[..lineStart], @"(?m)^[ \t]*(```|~~~)", System.Text.RegularExpressions.RegexOptions.NonBacktracking))
        {
            var current = fenceMatch.Groups[1].Value;
            if (fence.Length == 0) fence = current; else if (fence == current) fence = "";
        }
        if (fence.Length > 0) return false;
        // Only the text from the line start to the caret is matched; text after the caret ends up
        // on the new line after the inserted marker.
        var match = System.Text.RegularExpressions.Regex.Match(plain[lineStart..end],
            @"^([ \t]*)([-+*]|\d+[.)])([ \t]+)(.*)$",
            System.Text.RegularExpressions.RegexOptions.NonBacktracking);
        if (!match.Success) return false;
        // Перенос пустого пункта завершает список: строка очищается до начала маркера.
        if (string.IsNullOrWhiteSpace(match.Groups[4].Value))
        {
            // An item with nothing but whitespace after its marker ends the list: the line up to
            // the caret is deleted and no new line is added, so "- " followed by Enter leaves an
            // empty line.
            Select(lineStart, end - lineStart); Selection.Text = "";
            CaretIndex = lineStart;
            return true;
        }
        var marker = match.Groups[2].Value;
        // Numbers are incremented and keep their delimiter, so "  3) x" continues with CRLF and "
        // 4) " at the same indentation; bullets keep their character. The new marker is always
        // followed by a single space.
        if (char.IsDigit(marker[0]))
        {
            // Номер, который не разбирается или стоит на пределе int, не продолжается.
            if (!int.TryParse(marker[..^1], out var number) || number == int.MaxValue) return false;
            marker = (number + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + marker[^1];
        }
        var inserted = "\r\n" + match.Groups[1].Value + marker + " ";
        Selection.Text = inserted;
        CaretIndex = end + inserted.Length;
        return true;
    }
    /// <summary>
    /// Opens a link only on exactly Ctrl with no other modifier; index is a plain-text offset, and
    /// the first link covering it is used.
    /// </summary>
    internal bool TryOpenLink(int index, ModifierKeys modifiers)
    {
        if (modifiers != ModifierKeys.Control) return false;
        var link = Links.FirstOrDefault(l => index >= l.Start && index < l.Start + l.Length);
        if (link is null) return false;
        OpenLink(link.Uri);
        return true;
    }
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Вложенные текстовые поля получают курсор и выделение штатным образом:
        // Markdown и диапазоны редактора при этом не смешиваются.
        if (e.OriginalSource is DependencyObject source)
            for (DependencyObject? current = source; current is not null && !ReferenceEquals(current, this);
                 current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
                if (current is TextBoxBase) { base.OnPreviewMouseLeftButtonDown(e); return; }

        // Ссылка открывается только с Ctrl; без него клик остаётся обычной правкой.
        var pointer = GetPositionFromPoint(e.GetPosition(this), false);
        if (pointer is not null && Keyboard.Modifiers == ModifierKeys.Control)
        {
            try
            {
                // Offset turns the click position into a plain-text offset so it can be compared
                // with link ranges.
                if (TryOpenLink(Offset(pointer), Keyboard.Modifiers))
                {
                    e.Handled = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception from mapping or opening the link is shown in a message box and the
                // click is consumed.
                System.Windows.MessageBox.Show(
                    "Не удалось открыть ссылку.\n" + ex.Message, "Под рукой");
                e.Handled = true;
                return;
            }
        }

        base.OnPreviewMouseLeftButtonDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Without snapping, a point off the text gives null; index -1 then matches no link.
        var pointer = GetPositionFromPoint(e.GetPosition(this), false);
        var index = pointer is null ? -1 : Offset(pointer);
        var link = Links.FirstOrDefault(l => index >= l.Start && index < l.Start + l.Length);
        // The hand cursor needs Ctrl held during the move, while the tooltip with the address
        // appears over any link.
        Cursor = link is not null && Keyboard.Modifiers == ModifierKeys.Control ? Cursors.Hand : Cursors.IBeam;
        ToolTip = link is null ? null : "Ctrl + клик — открыть\n" + link.Uri.AbsoluteUri;
        base.OnMouseMove(e);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new EditorPeer(this);

    /// <summary>
    /// Builds a read-only table box from a NoteTable model. Column count follows model.Alignments;
    /// row 0 is shaded and SemiBold. Each cell's text goes through NoteFormatting.RenderInline, and
    /// its styles are laid out as in LoadStyled: gaps become plain runs and overlapping styles are
    /// skipped.
    /// </summary>
    private RichTextBox BuildTable(NoteTable model)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0), FontFamily = UiTheme.NoteFont, FontSize = UiTheme.NoteFontSize };
        foreach (var _ in model.Alignments) table.Columns.Add(new TableColumn());
        var rows = new TableRowGroup();
        table.RowGroups.Add(rows);
        for (var index = 0; index < model.Rows.Count; index++)
        {
            var row = new TableRow { Background = index == 0 ? new SolidColorBrush(Color.FromRgb(245, 247, 250)) : Brushes.White };
            rows.Rows.Add(row);
            Paragraph paragraph;
            void Append(string value, NoteStyle? style)
            {
                var run = new Run(value)
                {
                    FontFamily = UiTheme.NoteFont, FontSize = UiTheme.NoteFontSize,
                    FontWeight = style?.Code == true ? FontWeights.Normal : index == 0 || style?.Bold == true ? FontWeights.SemiBold : FontWeights.Normal,
                    FontStyle = style?.Code == true ? FontStyles.Normal : style?.Italic == true ? FontStyles.Italic : FontStyles.Normal
                };
                if (style?.Strike == true) run.TextDecorations = TextDecorations.Strikethrough;
                // http and https links become Hyperlinks that open only while Ctrl is held, so a
                // plain click in a table does not open them.
                if (style?.Url is { } url && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
                {
                    var link = new Hyperlink(run) { Foreground = new SolidColorBrush(Color.FromRgb(9, 102, 250)) };
                    link.Click += (_, _) => { if (Keyboard.Modifiers == ModifierKeys.Control) OpenLink(uri); };
                    paragraph.Inlines.Add(link);
                    return;
                }
                paragraph.Inlines.Add(run);
            }
            for (var column = 0; column < model.Rows[index].Length; column++)
            {
                paragraph = new Paragraph
                {
                    Margin = new Thickness(0), LineHeight = UiTheme.NoteLineHeight,
                    TextAlignment = model.Alignments[column] == "right" ? TextAlignment.Right
                        : model.Alignments[column] == "center" ? TextAlignment.Center : TextAlignment.Left
                };
                var view = NoteFormatting.RenderInline(model.Rows[index][column]);
                var position = 0;
                foreach (var style in view.Styles)
                {
                    if (style.Start < position) continue;
                    if (style.Start > position) Append(view.Text[position..style.Start], null);
                    Append(view.Text.Substring(style.Start, style.Length), style);
                    position = style.Start + style.Length;
                }
                if (position < view.Text.Length) Append(view.Text[position..], null);
                row.Cells.Add(new TableCell(paragraph)
                {
                    Padding = new Thickness(10, TableTopInset, 10, TableBottomInset),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(224, 230, 239)),
                    BorderThickness = new Thickness(0, 0, column == model.Rows[index].Length - 1 ? 0 : 1, index == model.Rows.Count - 1 ? 0 : 1),
                    Background = index == 0 ? new SolidColorBrush(Color.FromRgb(245, 247, 250)) : Brushes.White
                });
            }
        }
        // IsDocumentEnabled lets the cell hyperlinks take clicks inside this read-only box.
        var editor = new RichTextBox
        {
            Document = new FlowDocument(table) { PagePadding = new Thickness(0), FontFamily = UiTheme.NoteFont, FontSize = UiTheme.NoteFontSize, Foreground = UiTheme.EditorInk },
            IsReadOnly = true, IsDocumentEnabled = true, IsUndoEnabled = false,
            BorderThickness = new Thickness(0), Padding = new Thickness(0), MinHeight = 0, Margin = new Thickness(-5, 0, -5, 0),
            Background = Brushes.Transparent,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        CenterTableCells(editor, table);
        return editor;
    }

    /// <summary>Выравнивает текст ячеек одной строки таблицы по вертикали.</summary>
    private static void CenterTableCells(RichTextBox editor, Table table)
    {
        // Size at the last completed alignment; LayoutUpdated fires after every layout pass, and
        // aligning again is skipped until the box size changes.
        var lastSize = (-1d, -1d);
        // Blocks re-entry while padding changes set off new layout passes.
        var aligning = false;
        // Centres cell text vertically within each row by moving padding. Heights come from the
        // character rectangles of each cell paragraph, so padding changes do not alter the next
        // measurement. If the tallest cell in a row is 40 high and another is 20, the shift is 10
        // and that cell gets top padding 18.5 and bottom 15.5.
        void Align(object? sender, EventArgs args)
        {
            var size = (editor.ActualWidth, editor.ActualHeight);
            if (aligning || size == lastSize || editor.ActualWidth <= 0 || !editor.IsLoaded) return;
            var rows = table.RowGroups.SelectMany(g => g.Rows).Select(row => row.Cells.Select(cell =>
            {
                var paragraph = (Paragraph)cell.Blocks.FirstBlock;
                var top = paragraph.ContentStart.GetCharacterRect(LogicalDirection.Forward);
                var bottom = paragraph.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
                return (Cell: cell, Height: top.IsEmpty || bottom.IsEmpty ? double.NaN : bottom.Bottom - top.Top);
            }).ToArray()).ToArray();
            // A cell not laid out yet has an empty rectangle; the whole pass then waits for a
            // later layout update instead of centring on partial data.
            if (rows.SelectMany(row => row).Any(cell => double.IsNaN(cell.Height))) return;
            aligning = true;
            try
            {
                foreach (var row in rows)
                {
                    var tallest = row.Max(cell => cell.Height);
                    foreach (var cell in row)
                    {
                        var shift = Math.Max(0, tallest - cell.Height) / 2;
                        var padding = new Thickness(10, TableTopInset + shift, 10, TableBottomInset + shift);
                        // Padding is assigned only when it moves by more than 0.05, so a settled
                        // table does not start another layout pass.
                        if (Math.Abs(cell.Cell.Padding.Top - padding.Top) > 0.05 || Math.Abs(cell.Cell.Padding.Bottom - padding.Bottom) > 0.05)
                            cell.Cell.Padding = padding;
                    }
                }
                lastSize = size;
            }
            finally { aligning = false; }
        }
        // On each load the handler is removed before being added, so repeated loads leave one
        // subscription; the queued call resets lastSize and forces one alignment even if the size
        // matches the stored one.
        editor.Loaded += (_, _) =>
        {
            lastSize = (-1, -1);
            editor.LayoutUpdated -= Align;
            editor.LayoutUpdated += Align;
            editor.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                lastSize = (-1, -1);
                Align(editor, EventArgs.Empty);
            }));
        };
        editor.Unloaded += (_, _) => editor.LayoutUpdated -= Align;
    }

    private static readonly System.Text.RegularExpressions.Regex Urls = new(@"(?:https?://|www\.)[^\s<>""']+",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.NonBacktracking);

    /// <summary>Строка Markdown-таблицы с выровненными ячейками.</summary>
    internal static string Table(IEnumerable<string> values) =>
        "| " + string.Join(" | ", values.Select(value => value.PadRight(9))) + " |";

    /// <summary>Отдаёт Markdown-текст редактора через шаблон значения автоматизации.</summary>
    private sealed partial class EditorPeer : RichTextBoxAutomationPeer, IValueProvider
    {
        private NoteEditor owner;
        public EditorPeer(NoteEditor owner) : base(owner) => this.owner = owner;
        /// <summary>
        /// Answers the Value pattern itself so automation clients read and write the plain Markdown
        /// text; other patterns come from the RichTextBox peer.
        /// </summary>
        public override object? GetPattern(PatternInterface pattern) => pattern == PatternInterface.Value ? this : base.GetPattern(pattern);
        public bool IsReadOnly => owner.IsReadOnly;
        public string Value => owner.Text;
        /// <summary>
        /// Writing is refused with InvalidOperationException on a read-only editor; otherwise it
        /// reloads the text without styles, like the Text setter.
        /// </summary>
        public void SetValue(string value) { if (owner.IsReadOnly) throw new InvalidOperationException(); owner.Text = value; }
    }
    /// <summary>Подчёркивает ссылки в видимой части без правки FlowDocument.</summary>
    private sealed partial class LinkUnderline : Adorner
    {
        private NoteEditor editor;
        public LinkUnderline(NoteEditor editor) : base(editor) => this.editor = editor;
        private System.Windows.Media.DrawingGroup? cached;
        /// <summary>
        /// Note revision, editor size, both scroll offsets, font size and page width; a change in
        /// any of them redraws the underlines.
        /// </summary>
        private (long Revision, double Width, double Height, double Vertical, double Horizontal, double Font, double PageWidth) cacheKey;
        protected override void OnRender(DrawingContext dc)
        {
            if (!editor.IsVisible) return;
            IsHitTestVisible = false;
            var key = (editor.revision, editor.ActualWidth, editor.ActualHeight,
                editor.VerticalOffset, editor.HorizontalOffset, editor.FontSize, editor.Document.PageWidth);
            // An unchanged key replays the frozen drawing from the last render without any
            // character lookups.
            if (cached is not null && cacheKey == key) { dc.DrawDrawing(cached); return; }
            // Rendering into a frozen DrawingGroup is what lets later renders with the same key
            // replay it.
            var group = new System.Windows.Media.DrawingGroup();
            using (var drawing = group.Open()) RenderLinks(drawing);
            group.Freeze(); cached = group; cacheKey = key; dc.DrawDrawing(group);
        }
        private void RenderLinks(DrawingContext dc)
        {
            // Underlines are one-pixel lines one pixel above the bottom of the character
            // rectangles, clipped to the editor.
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(9, 102, 250)), 1);
            void Draw(Rect rect) => dc.DrawLine(pen, new Point(rect.Left, rect.Bottom - 1), new Point(rect.Right, rect.Bottom - 1));
            // At most 12,000 character lookups per render across all links; once spent, the
            // remaining characters get no underline in this pass.
            var budget = 12_000;
            dc.PushClip(new System.Windows.Media.RectangleGeometry(new Rect(editor.RenderSize)));
            // The visible offset range comes from the top-left and bottom-right points with
            // snapping on, plus one at the end so a link starting on the last visible character
            // still counts; links wholly outside it are skipped before any rectangles are
            // measured.
            var visibleStart = editor.GetPositionFromPoint(new Point(0, 0), true);
            var visibleEnd = editor.GetPositionFromPoint(new Point(Math.Max(0, editor.ActualWidth - 1), Math.Max(0, editor.ActualHeight - 1)), true);
            var min = visibleStart is null ? 0 : editor.Offset(visibleStart);
            var max = visibleEnd is null ? editor.plain.Length : editor.Offset(visibleEnd) + 1;
            // Длинная ссылка рисуется частями по строкам, а не одним широким rect.
            foreach (var link in editor.Links)
            {
                if (link.NativeUnderline || link.Start + link.Length < min || link.Start > max) continue;
                var first = editor.Pointer(link.Start).GetCharacterRect(LogicalDirection.Forward);
                var last = editor.Pointer(link.Start + link.Length - 1).GetCharacterRect(LogicalDirection.Forward);
                // A quick check on the first and last character: when both rectangles exist and
                // both lie above the top or both below the bottom, the link is off screen.
                if (!first.IsEmpty && !last.IsEmpty && ((last.Bottom < 0 && first.Bottom < 0)
                    || (first.Top > editor.ActualHeight && last.Top > editor.ActualHeight))) continue;
                var current = Rect.Empty;
                for (var index = link.Start; index < link.Start + link.Length && budget-- > 0; index++)
                {
                    var rect = editor.Pointer(index).GetCharacterRect(LogicalDirection.Forward);
                    // Empty or off-screen characters are skipped without closing the current line
                    // segment.
                    if (rect.IsEmpty || rect.Bottom < 0 || rect.Top > editor.ActualHeight) continue;
                    // Символ на другой строке завершает текущий отрезок подчёркивания.
                    if (!current.IsEmpty && Math.Abs(current.Top - rect.Top) > 2) { Draw(current); current = Rect.Empty; }
                    if (current.IsEmpty) current = rect; else current.Union(rect);
                }
                // The last line segment of each link is drawn after the loop.
                if (!current.IsEmpty) Draw(current);
            }
            dc.Pop();
        }
    }

    /// <summary>Ссылка, отнесённая к тексту Markdown-заметки.</summary>
    internal sealed record Link(int Start, int Length, Uri Uri, bool NativeUnderline = false);

    /// <summary>Контейнер, рамка и поле только для чтения кодового блока.</summary>
    private sealed record CodeBlockView(BlockUIContainer Container, Border Frame, RichTextBox Text, string Code);
    /// <summary>Таблица в документе и её исходный Markdown.</summary>
    private sealed record TableBlockView(BlockUIContainer Container, Border Frame, RichTextBox Text, string PlainText);
    /// <summary>Встроенный кодовый блок и его естественная ширина.</summary>
    private sealed record InlineCodeView(InlineUIContainer Container, Border Frame, TextBox Text, string Code, double NaturalWidth);

    /// <summary>Все отрисованные рамки табличных блоков.</summary>
    internal IReadOnlyList<Border> TableFrames => tableBlocks.Select(t => t.Frame).ToArray();

    /// <summary>Все отрисованные рамки встроенных кодовых блоков.</summary>
    internal IReadOnlyList<Border> InlineCodeFrames => inlineCodes.Select(c => c.Frame).ToArray();

    /// <summary>
    /// Frames of the embedded code blocks from the last LoadStyled; like the other frame lists,
    /// each call returns a fresh array.
    /// </summary>
    internal IReadOnlyList<Border> CodeBlockFrames => codeBlocks.Select(b => b.Frame).ToArray();

    /// <summary>
    /// True while the underline adorner is attached to a layer.
    /// </summary>
    internal bool HasLinkAdorner => underlineLayer is not null;
    /// <summary>
    /// Number of links the adorner has to draw: those without their own underline.
    /// </summary>
    internal int OverlayLinkCount => Links.Count(link => !link.NativeUnderline);
}
