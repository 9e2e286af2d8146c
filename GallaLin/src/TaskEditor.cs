/*
 * Shows plain text in a WPF rich text editor, where lines starting with a checklist prefix become
 * paragraphs led by an inline CheckBox and web addresses get underlined. The Text setter builds a
 * new FlowDocument from the string. Edits, pastes and checkbox clicks all lead to Snapshot, which
 * writes the paragraphs back into source and turns each checkbox into a "- [x] " or "- [ ] "
 * prefix, then rescans links. The rebuilding flag makes OnTextChanged ignore changes the code
 * makes itself. Link ranges in Links are drawn by the TaskLinkLines adorner and opened with
 * Ctrl+click, and Enter inside a checklist item is intercepted to continue or end the list.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace GallaLin;

public sealed partial class TaskEditor : RichTextBox
{
    private static readonly Regex TaskUrls = new(
        @"(?:https?://|www\.)[^\s<>""']+",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);

    /// <summary>
    /// True while the editor restyles or replaces its own document, so OnTextChanged skips Snapshot
    /// on content that is only half built.
    /// </summary>
    private bool rebuilding;
    /// <summary>
    /// Serialised text returned by Text; only Snapshot assigns it.
    /// </summary>
    private string source = "";
    private AdornerLayer? linkLayer;
    private TaskLinkLines? linkLines;
    /// <summary>
    /// Link ranges from the latest Snapshot, cleared and rebuilt each time; read by the adorner,
    /// TryOpenLink and OnMouseMove.
    /// </summary>
    internal readonly List<TaskLink> Links = [];

    /// <summary>
    /// By default the absolute URI is handed to the shell; the property is settable so callers can
    /// replace the action.
    /// </summary>
    internal Action<Uri> OpenLink { get; set; } = uri =>
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });

    /// <summary>
    /// Raised after a checkbox click has restyled its paragraph and updated source.
    /// </summary>
    public event EventHandler? ChecklistToggled;

    public TaskEditor()
    {
        SetResourceReference(CaretBrushProperty, "Ink");
        FontFamily = UiTheme.NoteFont;
        FontSize = UiTheme.NoteFontSize;
        FontWeight = FontWeights.Normal;
        FontStyle = FontStyles.Normal;
        Foreground = UiTheme.EditorInk;
        IsDocumentEnabled = true;
        BorderThickness = new Thickness(0);
        AcceptsTab = true;
        Background = Brushes.Transparent;
        Document = NewDocument();
        SetupLinks();

        // Cancels the built-in paste and inserts only the Unicode text, then turns pasted lines
        // that start with a checklist prefix into checkbox paragraphs. If the clipboard has no
        // Unicode text, the paste is cancelled and nothing is inserted. BeginChange/EndChange
        // group the insert and the conversion as one change.
        DataObject.AddPastingHandler(this, (_, e) =>
        {
            if (IsReadOnly) return;
            // Paste must not preserve markdown or formatting from other apps.
            e.CancelCommand();
            if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text) return;
            BeginChange();
            try
            {
                Selection.Text = text;
                ConvertPlainMarkers();
            }
            finally { EndChange(); }
        });
    }

    private static FlowDocument NewDocument() => new()
    {
        PagePadding = new Thickness(0),
        FontFamily = UiTheme.NoteFont,
        FontSize = UiTheme.NoteFontSize,
        FontWeight = FontWeights.Normal,
        FontStyle = FontStyles.Normal,
        Foreground = UiTheme.EditorInk,
        LineHeight = UiTheme.NoteLineHeight,
        LineStackingStrategy = LineStackingStrategy.MaxHeight
    };

    public string Text
    {
        get => source;
        set
        {
            // Any newline form (\r\n, \r or \n) splits the value, and each piece becomes one
            // zero-margin paragraph. For example, "- [x] milk" yields a ticked checkbox and a
            // struck-through Run "milk". Undo is turned off so loading is not an undoable step,
            // and the previous setting comes back in finally.
            rebuilding = true;
            var undoEnabled = IsUndoEnabled;
            IsUndoEnabled = false;
            try
            {
                var doc = NewDocument();
                foreach (var line in Regex.Split(value, @"\r\n|\r|\n"))
                {
                    var p = new Paragraph { Margin = new Thickness(0) };
                    if (ChecklistProgress.Marker(line, out var done))
                    {
                        p.Inlines.Add(CreateMarker(done));
                        // Drops six characters, the length of the prefixes Snapshot writes back.
                        p.Inlines.Add(new Run(line[6..]));
                        StyleChecklistParagraph(p, done);
                    }
                    else p.Inlines.Add(new Run(line));
                    doc.Blocks.Add(p);
                }

                Document = doc;
            }
            finally
            {
                rebuilding = false;
                IsUndoEnabled = undoEnabled;
                // Rebuilds source from the new document, so Text afterwards returns the normalised
                // form with "\r\n" between lines.
                Snapshot();
            }
            // Calls the base handler directly, skipping this class's override, so listeners get
            // exactly one change and Snapshot does not run twice.
            base.OnTextChanged(new TextChangedEventArgs(TextChangedEvent, UndoAction.None));
        }
    }

    /// <summary>
    /// A done item is turned grey and every Run, including Runs nested in Spans, is struck through.
    /// Undone items go back to the editor foreground with no decoration. Paragraph-level
    /// decorations are cleared so that only text runs carry the line, not the checkbox container.
    /// </summary>
    private void StyleChecklistParagraph(Paragraph paragraph, bool done)
    {
        paragraph.Foreground = done ? Brushes.SlateGray : Foreground;
        paragraph.TextDecorations = null;
        void TextOnly(InlineCollection inlines)
        {
            foreach (Inline inline in inlines)
            {
                if (inline is Run run) run.TextDecorations = done ? TextDecorations.Strikethrough : null;
                else if (inline is Span span) TextOnly(span.Inlines);
            }
        }
        TextOnly(paragraph.Inlines);
    }

    private InlineUIContainer CreateMarker(bool done)
    {
        // Focusable is false so the caret stays in the text; the enabled state follows IsReadOnly
        // at the moment the box is created.
        var box = new CheckBox
        {
            IsChecked = done,
            Focusable = false,
            IsEnabled = !IsReadOnly,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        if (TryFindResource("InlineTaskCheck") is Style checkStyle) box.Style = checkStyle;
        // Restyling happens only while the box still sits in a paragraph. A detached box still
        // refreshes source and raises the events.
        box.Click += (_, _) =>
        {
            if (box.Parent is InlineUIContainer { Parent: Paragraph paragraph })
            {
                rebuilding = true;
                try { StyleChecklistParagraph(paragraph, box.IsChecked == true); }
                finally { rebuilding = false; }
            }
            Snapshot();
            base.OnTextChanged(new TextChangedEventArgs(TextChangedEvent, UndoAction.None));
            ChecklistToggled?.Invoke(this, EventArgs.Empty);
        };
        return new InlineUIContainer(box) { BaselineAlignment = BaselineAlignment.Center };
    }

    /// <summary>
    /// Returns the first top-level inline that hosts a CheckBox, or null; checkboxes nested inside
    /// Spans are not found.
    /// </summary>
    private static InlineUIContainer? Marker(Paragraph paragraph) =>
        paragraph.Inlines.OfType<InlineUIContainer>()
            .FirstOrDefault(inline => inline.Child is CheckBox);

    /// <summary>
    /// Paragraphs are joined with "\r\n", other block types are skipped, and a LineBreak inside a
    /// paragraph also becomes "\r\n". A ticked paragraph "milk" followed by a plain "eggs" gives "-
    /// [x] milk\r\neggs". Each checkbox also gets its paragraph's trimmed text as its automation
    /// name, so assistive tools can announce the item.
    /// </summary>
    private void Snapshot()
    {
        if (Document is null) return;
        var text = new StringBuilder();
        void Read(InlineCollection inlines)
        {
            foreach (Inline item in inlines)
                if (item is Run run) text.Append(run.Text);
                else if (item is Span span) Read(span.Inlines);
                else if (item is LineBreak) text.Append("\r\n");
                else if (item is InlineUIContainer { Child: CheckBox box })
                    text.Append(box.IsChecked == true ? "- [x] " : "- [ ] ");
        }
        var first = true;
        foreach (Block block in Document.Blocks)
            if (block is Paragraph p)
            {
                if (!first) text.Append("\r\n");
                first = false;
                Read(p.Inlines);
                if (Marker(p)?.Child is CheckBox box)
                    AutomationProperties.SetName(box, new TextRange(p.ContentStart, p.ContentEnd).Text.Trim());
            }
        source = text.ToString();
        RefreshLinks();
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        // Changes made during a rebuild are already followed by an explicit Snapshot.
        if (rebuilding) return;
        Snapshot();
        base.OnTextChanged(e);
    }

    /// <summary>
    /// Converts only paragraphs that have no checkbox yet and whose first inline is a Run starting
    /// with a prefix. A prefix inside a Span, or after other inlines, stays plain text.
    /// </summary>
    private void ConvertPlainMarkers()
    {
        foreach (Block block in Document.Blocks)
        {
            if (block is not Paragraph paragraph || Marker(paragraph) is not null) continue;
            if (paragraph.Inlines.FirstInline is not Run run || !ChecklistProgress.Marker(run.Text, out var done)) continue;
            run.Text = run.Text[6..];
            paragraph.Inlines.InsertBefore(run, CreateMarker(done));
            // A pasted ticked item is greyed and struck through like one loaded or clicked.
            StyleChecklistParagraph(paragraph, done);
        }
    }

    /// <summary>
    /// If there is text before the caret, or the paragraph already has a checkbox, the paragraph is
    /// split first so the new box starts a fresh line, and text after the caret moves with it.
    /// </summary>
    public void InsertChecklist()
    {
        if (IsReadOnly) return;
        Focus();
        BeginChange();
        try
        {
            var paragraph = CaretPosition.Paragraph;
            if (paragraph is null)
            {
                paragraph = new Paragraph { Margin = new Thickness(0) };
                Document.Blocks.Add(paragraph);
                CaretPosition = paragraph.ContentStart;
            }
            if (new TextRange(paragraph.ContentStart, CaretPosition).Text.Length > 0 || Marker(paragraph) is not null)
                EditingCommands.EnterParagraphBreak.Execute(null, this);
            // After the split the caret is in the new paragraph, which may have inherited grey or
            // struck-through styling from a done item.
            paragraph = CaretPosition.Paragraph!;
            paragraph.Margin = new Thickness(0);
            paragraph.Foreground = Foreground;
            paragraph.TextDecorations = null;
            var marker = CreateMarker(false);
            // An empty paragraph gets an empty Run so InsertBefore has an anchor.
            paragraph.Inlines.InsertBefore(paragraph.Inlines.FirstInline ?? AddEmpty(paragraph), marker);
            CaretPosition = marker.ElementEnd;
        }
        finally
        {
            EndChange();
        }
    }

    private static Inline AddEmpty(Paragraph p)
    {
        var run = new Run("");
        p.Inlines.Add(run);
        return run;
    }

    /// <summary>
    /// Returns false when the caret is not in a checklist paragraph, so ordinary Enter handling
    /// runs. An item that is empty or only whitespace loses its checkbox, which ends the list.
    /// Otherwise the paragraph is split, and the new one gets an unchecked box unless the split
    /// already carried a checkbox into it.
    /// </summary>
    internal bool ChecklistEnter()
    {
        if (CaretPosition.Paragraph is not { } paragraph || Marker(paragraph) is not { } marker) return false;
        BeginChange();
        try
        {
            if (new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Trim().Length == 0)
            {
                paragraph.Inlines.Remove(marker);
                paragraph.Foreground = Foreground;
                paragraph.TextDecorations = null;
                CaretPosition = paragraph.ContentStart;
            }
            else
            {
                EditingCommands.EnterParagraphBreak.Execute(null, this);
                var next = CaretPosition.Paragraph!;
                next.Margin = new Thickness(0);
                next.Foreground = Foreground;
                next.TextDecorations = null;
                if (Marker(next) is null)
                {
                    var insertedMarker = CreateMarker(false);
                    next.Inlines.InsertBefore(next.Inlines.FirstInline ?? AddEmpty(next), insertedMarker);
                    CaretPosition = insertedMarker.ElementEnd;
                }
            }
        }
        finally
        {
            EndChange();
        }
        return true;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Only a bare Enter is intercepted; Enter with modifiers keeps the default behaviour.
        if (!IsReadOnly && e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && ChecklistEnter())
        {
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// The adorner exists only while the editor is loaded and visible. Scrolling and resizing just
    /// repaint it, because link positions are TextPointers resolved at render time.
    /// </summary>
    private void SetupLinks()
    {
        Loaded += (_, _) => UpdateLinkLines();
        Unloaded += (_, _) => RemoveLinkLines();
        IsVisibleChanged += (_, _) => UpdateLinkLines();
        AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => linkLines?.InvalidateVisual()));
        SizeChanged += (_, _) => linkLines?.InvalidateVisual();
    }

    private void RefreshLinks()
    {
        Links.Clear();
        foreach (var paragraph in Document.Blocks.OfType<Paragraph>())
        {
            var segments = new List<(int Offset, string Text, TextPointer Start)>();
            var offset = 0;
            var pointer = paragraph.ContentStart;
            while (pointer is not null && pointer.CompareTo(paragraph.ContentEnd) < 0)
            {
                if (pointer.GetPointerContext(LogicalDirection.Forward) is TextPointerContext.Text)
                {
                    var text = pointer.GetTextInRun(LogicalDirection.Forward);
                    segments.Add((offset, text, pointer));
                    offset += text.Length;
                    pointer = pointer.GetPositionAtOffset(text.Length);
                }
                else pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
            }
            var plain = string.Concat(segments.Select(s => s.Text));
            foreach (Match match in TaskUrls.Matches(plain))
            {
                var value = match.Value.TrimEnd('.', ',', ';', ':', '!', '?');
                while (value.EndsWith(')') && value.Count(c => c == ')') > value.Count(c => c == '(')) value = value[..^1];
                if (!Uri.TryCreate(value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + value : value, UriKind.Absolute, out var uri)
                    || uri.Scheme is not ("http" or "https") || uri.Host.Length is 0) continue;
                var first = segments.Last(s => s.Offset <= match.Index);
                var endOffset = match.Index + value.Length;
                var last = segments.Last(s => s.Offset < endOffset);
                Links.Add(new(
                    first.Start.GetPositionAtOffset(match.Index - first.Offset),
                    last.Start.GetPositionAtOffset(endOffset - last.Offset),
                    uri));
            }
        }
        // Creates or removes the adorner as Links turns non-empty or empty.
        UpdateLinkLines();
        linkLines?.InvalidateVisual();
    }

    private void RemoveLinkLines()
    {
        if (linkLines is not null) linkLayer?.Remove(linkLines);
        linkLayer = null;
        linkLines = null;
    }

    /// <summary>
    /// Keeps the existing adorner if there is one. If no adorner layer is found, nothing is drawn
    /// until a later call.
    /// </summary>
    private void UpdateLinkLines()
    {
        if (!IsVisible || !IsLoaded || Links.Count is 0)
        {
            RemoveLinkLines();
            return;
        }
        if (linkLines is not null) return;
        linkLayer = AdornerLayer.GetAdornerLayer(this);
        if (linkLayer is null) return;
        linkLines = new(this) { IsHitTestVisible = false };
        linkLayer.Add(linkLines);
    }

    internal bool TryOpenLink(TextPointer position, ModifierKeys modifiers)
    {
        if (modifiers is not ModifierKeys.Control) return false;
        // Start is inclusive and end exclusive; the first matching link wins.
        var link = Links.FirstOrDefault(l => position.CompareTo(l.Start) >= 0 && position.CompareTo(l.End) < 0);
        if (link is null) return false;
        OpenLink(link.Uri);
        return true;
    }

    /// <summary>
    /// An exception while opening a link shows a message box and consumes the click instead of
    /// reaching the input pipeline.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var point = GetPositionFromPoint(e.GetPosition(this), false);
        if (point is not null && Keyboard.Modifiers is ModifierKeys.Control)
        {
            // Vendor exceptions must not escape the input pipeline.
            try
            {
                if (TryOpenLink(point, Keyboard.Modifiers))
                {
                    e.Handled = true;
                    return;
                }
            }
            catch
            {
                MessageBox.Show("Не удалось открыть ссылку.", "Под рукой");
                e.Handled = true;
                return;
            }
        }
        base.OnPreviewMouseLeftButtonDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var point = GetPositionFromPoint(e.GetPosition(this), false);
        var link = point is null ? null : Links.FirstOrDefault(l => point.CompareTo(l.Start) >= 0 && point.CompareTo(l.End) < 0);
        // The hand cursor appears only with Ctrl held over a link, but the tooltip shows over a
        // link with or without Ctrl.
        Cursor = link is not null && Keyboard.Modifiers is ModifierKeys.Control ? Cursors.Hand : Cursors.IBeam;
        ToolTip = link is null ? null : $"Ctrl + клик — открыть\n{link.Uri.AbsoluteUri}";
        base.OnMouseMove(e);
    }

    internal sealed record TaskLink(TextPointer Start, TextPointer End, Uri Uri);

    private sealed partial class TaskLinkLines : Adorner
    {
        private TaskEditor editor = null!;
        public TaskLinkLines(TaskEditor editor) : base(editor) => this.editor = editor;
        /// <summary>
        /// Draws a 1-pixel underline one pixel above the bottom of each visual line that a link
        /// occupies, clipped to the editor's render size. Links whose two ends are both measurable
        /// and both above or below the viewport are skipped.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            if (!editor.IsVisible) return;
            dc.PushClip(new RectangleGeometry(new Rect(editor.RenderSize)));
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x09, 0x66, 0xfa)), 1);
            void Draw(Rect rect) => dc.DrawLine(pen,
                new Point(rect.Left, rect.Bottom - 1), new Point(rect.Right, rect.Bottom - 1));

            // A budget of 12000 insertion-position steps is shared by all links in one render.
            // Once it runs out, the remaining links are not underlined in that pass.
            const int checkBudget = 12000;
            var checks = checkBudget;
            foreach (var link in editor.Links)
            {
                var start = link.Start.GetCharacterRect(LogicalDirection.Forward);
                var end = link.End.GetCharacterRect(LogicalDirection.Backward);
                if (!start.IsEmpty && !end.IsEmpty && start.Bottom < 0 && end.Bottom < 0) continue;
                if (!start.IsEmpty && !end.IsEmpty && start.Top > editor.ActualHeight && end.Top > editor.ActualHeight) continue;
                var band = Rect.Empty;
                // Draw only insertion positions from glyph boxes that are part
                // of this link. Never ask a RichTextBox collection view for
                // TextPointers while rendering.
                for (var p = link.Start; p is not null && p.CompareTo(link.End) < 0 && checks-- > 0; p = p.GetNextInsertionPosition(LogicalDirection.Forward))
                {
                    var rect = p.GetCharacterRect(LogicalDirection.Forward);
                    if (rect.IsEmpty) continue;
                    // A character whose top differs by more than 2 pixels starts a new visual
                    // line, so the band collected so far is drawn and reset.
                    if (!band.IsEmpty && Math.Abs(band.Top - rect.Top) > 2)
                    {
                        Draw(band);
                        band = Rect.Empty;
                    }
                    band.Union(rect);
                    var next = p.GetNextInsertionPosition(LogicalDirection.Forward);
                    if (next is not null)
                    {
                        // The backward rect of the next position marks the trailing edge of the
                        // current glyph, so the band covers the full width of the last character
                        // on the line.
                        var nextRect = next.GetCharacterRect(LogicalDirection.Backward);
                        if (!nextRect.IsEmpty && Math.Abs(rect.Top - nextRect.Top) < 2) band.Union(nextRect);
                    }
                }
                if (!band.IsEmpty) Draw(band);
            }
            dc.Pop();
        }
    }
}
