/*
 * Two diagnostic routines drive the real window through scripted steps and assert outcomes with
 * local Check helpers that throw on the first failure. They write screenshots and JSON results
 * into an output folder. CaptureRichFormatting covers list formatting and continuation, Markdown
 * table rendering and preview table layout, measured through character rectangles and raw pixels.
 * It then seeds tasks, snaps the reminders view and renders a toast sketch.
 * RunNoteSwitchDiagnostics checks that summary cards keep their hash identity, that switching
 * notes saves dirty text and replaces the preview, and that typed search text is centred. Both
 * change window size, section, stored data and editor state, and they touch WPF controls, so they
 * run on the UI thread.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Size = System.Windows.Size;
using Typeface = System.Windows.Media.Typeface;

namespace GallaLin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each step relies on the editor state left by the previous one, so reordering changes the
    /// expected texts. Files are created directly in output, which must already exist. The awaited
    /// delays let layout and rendering finish before screenshots and measurements.
    /// </summary>
    private async Task CaptureRichFormatting(string output)
    {
        // Names of passed checks in order; they reach the results file only when every check
        // passes.
        var checks = new List<string>();
        // Records a passed check; the first failure throws, so no results file follows a failed
        // run.
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException("Rich formatting check failed: " + name);
            checks.Add(name);
        }
        // Brings the window to the front without focus marks and copies its pixels from the screen
        // into output as name.png.
        async Task Snap(string name)
        {
            // Turning Topmost off and on again raises the window even if it was already topmost.
            // Clearing keyboard focus hides the caret and focus visuals. The 500 ms wait gives the
            // screen time to repaint before the copy.
            UpdateLayout();
            Topmost = false;
            Topmost = true;
            Activate();
            System.Windows.Input.Keyboard.ClearFocus();
            await Task.Delay(500);
            var dpi = VisualTreeHelper.GetDpi(this);
            var origin = PointToScreen(new Point());
            // The size is in device pixels, WPF units times the DPI scale: 1320 wide at a scale of
            // 1.5 gives 1980 pixels. CopyFromScreen takes whatever is on screen at that spot, so
            // an overlapping window would be captured too.
            using var shot = new System.Drawing.Bitmap((int)(ActualWidth * dpi.DpiScaleX), (int)(ActualHeight * dpi.DpiScaleY));
            using (var graphics = System.Drawing.Graphics.FromImage(shot))
                graphics.CopyFromScreen((int)origin.X, (int)origin.Y, 0, 0, shot.Size);
            shot.Save(Path.Combine(output, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        // The vertical middle of a cell's text, from the top of its first character to the bottom
        // of its last, in the coordinates of the table's editor.
        double TextMiddle(TableCell cell)
        {
            // The cast throws if a cell's first block is not a Paragraph. When the text wraps, the
            // first and last characters sit on different lines, so the midpoint spans every line.
            var paragraph = (Paragraph)cell.Blocks.FirstBlock;
            var first = paragraph.ContentStart.GetCharacterRect(LogicalDirection.Forward);
            var last = paragraph.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
            return (first.Top + last.Bottom) / 2;
        }
        // The glyph from this lookup is reused at the end to report the resolved font file.
        var typeface = new Typeface(UiTheme.NoteFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        Check(
            typeface.TryGetGlyphTypeface(out var glyph)
            && glyph.CharacterToGlyphMap.ContainsKey('\u042F'),
            "embedded Source Code Pro resolves with Cyrillic");
        // A fixed size makes screenshots and table wrapping repeatable; the centring checks below
        // need the long demo cell to wrap at this width.
        Width = 1320;
        Height = 850;
        SwitchSection(true);
        SelectCategory(null);
        NewNote();
        // Format acts on the selection, so every call is preceded by select-all. Traced: numbered
        // adds "1. ", "2. ", "3. "; bullet then swaps those for "- "; a second bullet removes the
        // markers.
        NoteText.Text = "Первый\r\nВторой\r\nТретий";
        NoteText.Select(0, NoteText.Text.Length);
        NoteText.Format("numbered");
        Check(NoteText.Text == "1. Первый\r\n2. Второй\r\n3. Третий",
            "numbered button numbers the selected lines");
        NoteText.Select(0, NoteText.Text.Length);
        NoteText.Format("bullet");
        Check(NoteText.Text == "- Первый\r\n- Второй\r\n- Третий",
            "bullet button converts a numbered list");
        NoteText.Select(0, NoteText.Text.Length);
        NoteText.Format("bullet");
        Check(NoteText.Text == "Первый\r\nВторой\r\nТретий", "second bullet action removes list markers");
        NoteText.Text = "7. Седьмой";
        // ContinueMarkdownList works at the caret and returns true when it handled Enter. From "7.
        // Седьмой" it appends "8. "; called again on that empty item it removes the marker and
        // keeps the line break.
        NoteText.CaretIndex = NoteText.Text.Length;
        Check(NoteText.ContinueMarkdownList() && NoteText.Text == "7. Седьмой\r\n8. ", "Enter continues numbering");
        Check(NoteText.ContinueMarkdownList() && NoteText.Text == "7. Седьмой\r\n", "Enter on empty item ends the list");
        NoteText.Text = "- Пункт";
        NoteText.CaretIndex = NoteText.Text.Length;
        Check(NoteText.ContinueMarkdownList() && NoteText.Text == "- Пункт\r\n- ", "Enter continues bullet list");
        // The caret sits after an unclosed fence, so the list-like line is code and the call must
        // return false.
        NoteText.Text = "```\r\n1. literal";
        NoteText.CaretIndex = NoteText.Text.Length;
        Check(!NoteText.ContinueMarkdownList(), "list continuation never changes fenced code");
        // Clearing the text first leaves the inserted table as the only Markdown. With arguments
        // (3, 2), the later checks expect 3 columns and 3 rows: one header plus two body rows.
        NoteText.Text = "";
        NoteText.InsertMarkdownTable(3, 2);
        var tableView = NoteFormatting.Render(NoteText.Text, false);
        Check(tableView.Styles.Count(style => style.Table != null) == 1
                && tableView.Styles.Single(style => style.Table != null).Table!.Rows.Count == 3,
            "table insertion creates a header and requested body rows");
        // Each rendered table gets one frame in TableFrames. A frame's Child is a RichTextBox
        // whose first block is the Table.
        SetMarkdownMode(true);
        UpdateLayout();
        Check(NotePreview.TableFrames.Count == 1 && NotePreview.Text == tableView.Text,
            "WPF table preserves all rendered plain text");
        var plainTable = (Table)((RichTextBox)NotePreview.TableFrames[0].Child).Document.Blocks.FirstBlock;
        Check(plainTable.Columns.Count == 3 && plainTable.RowGroups[0].Rows.Count == 3,
            "preview has native table cells and rows");
        Check(NoteFormatting.Render("```\r\n| A | B |\r\n| --- | --- |\r\n```", false).Styles.All(s => s.Table == null),
            "fenced code never becomes a table");
        // Rows[0] is the header, so Rows[1][0] is the first body cell. Its "a\|b" must unescape to
        // "a|b", and the pipe inside the code span must not add a column.
        var escaped = NoteFormatting.Render(
            "| A | B |\r\n| --- | :---: |\r\n| a\\|b | `x|y` |", false);
        Check(escaped.Styles.Single(style => style.Table != null).Table!.Rows[1][0] == "a|b",
            "escaped pipes do not split table cells");
        Check(NoteFormatting.RenderInline("# label").Text == "# label",
            "table cells retain literal heading-like content");
        // Both editors must report the note font at size 15, so text lines up between source and
        // preview.
        Check(NoteText.FontFamily.Source == UiTheme.NoteFont.Source
            && NotePreview.FontFamily.Source == UiTheme.NoteFont.Source
            && NoteText.FontSize == 15 && NotePreview.FontSize == 15,
            "editor and preview use identical Source Code Pro 15");
        // The demo is edited in source mode. Saving and refreshing stores it and lists it before
        // the editor screenshot.
        ShowMarkdownSource();
        var demo = "## Подготовка\r\n\r\n- Сохранить резервную копию\r\n"
            + "- Проверить конфигурацию\r\n\r\n1. Обновить приложение\r\n"
            + "2. Проверить результат\r\n\r\n"
            + "| Задача | Статус |\r\n| --- | --- |\r\n"
            + "| Резервная копия | Готово |\r\n"
            + "| Проверить восстановление резервной копии на отдельной тестовой базе | В работе |\r\n"
            + "| Проверка уведомлений | Сегодня |";
        NoteTitle.Text = "План запуска";
        NoteText.Text = demo;
        SaveCurrentNote();
        RefreshNotes();
        await Snap("notes-source-code-pro-editor");
        // Switching to preview must not rewrite NoteText.
        SetMarkdownMode(true);
        Check(NoteText.Text == demo, "preview leaves Markdown source unchanged");
        await Snap("notes-source-code-pro-preview");
        var table = (RichTextBox)NotePreview.TableFrames[0].Child;
        var tableDocument = (Table)table.Document.Blocks.FirstBlock;
        // Index 0 is the header row, so index 2 is the demo row with the long task text in its
        // first cell and the short status in its second.
        var wrappedRow = tableDocument.RowGroups[0].Rows[2];
        // Row 2 is the first body row whose second cell wraps; the short cell must get extra top
        // padding (more than 10 above its neighbour) while TextMiddle stays equal for both cells
        // within 0.1.
        Check(wrappedRow.Cells[1].Padding.Top > wrappedRow.Cells[0].Padding.Top + 10
            && Math.Abs(TextMiddle(wrappedRow.Cells[0]) - TextMiddle(wrappedRow.Cells[1])) < 0.1,
            "short cell is vertically centered beside wrapped content");
        // Narrowing the window reflows the table. Layout is forced at once and again at
        // ApplicationIdle so queued work runs, and a short delay follows. The same wrappedRow
        // cells are then measured again.
        Width = 1100;
        UpdateLayout();
        await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.ApplicationIdle);
        await Task.Delay(80);
        Check(Math.Abs(TextMiddle(wrappedRow.Cells[0]) - TextMiddle(wrappedRow.Cells[1])) < .1,
            "vertical centering follows table width changes");
        // Restoring 1320 makes the pixel measurements match the earlier preview screenshot.
        Width = 1320;
        UpdateLayout();
        await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.ApplicationIdle);
        await Task.Delay(80);
        var border = NotePreview.TableFrames[0];
        // Ceiling lets the bitmap cover fractional sizes, and 96 DPI maps one pixel to one WPF
        // unit. White is drawn first so transparent parts of the frame come out opaque. The frame
        // is then painted through a VisualBrush stretched over the same rectangle.
        var tableWidth = (int)Math.Ceiling(border.ActualWidth);
        var tableHeight = (int)Math.Ceiling(border.ActualHeight);
        var tableBitmap = new RenderTargetBitmap(
            tableWidth,
            tableHeight,
            96, 96, PixelFormats.Pbgra32);
        var tableVisual = new DrawingVisual();
        using (var drawing = tableVisual.RenderOpen())
        {
            var area = new Rect(0, 0, border.ActualWidth, border.ActualHeight);
            drawing.DrawRectangle(Brushes.White, null, area);
            drawing.DrawRectangle(new VisualBrush(border) { Stretch = Stretch.Fill }, null, area);
        }
        tableBitmap.Render(tableVisual);
        // Pbgra32 stores 4 bytes per pixel in blue, green, red, alpha order, with a stride of
        // width times 4. Pixel (x, y) starts at (y * width + x) * 4; for x = 3, y = 10 at width
        // 600 that is 24012.
        var pixels = new byte[tableWidth * tableHeight * 4];
        tableBitmap.CopyPixels(pixels, tableWidth * 4, 0);
        // HeaderFilledAt is a local function declared after this use, which C# allows. It samples
        // x = 3 and x = width - 4 over y = 3 to 24. It passes if any sampled pixel is nearly
        // opaque with red, green and blue each under its bound.
        Check(HeaderFilledAt(3) && HeaderFilledAt(tableWidth - 4), "header background reaches both outer edges");
        bool HeaderFilledAt(int x) => Enumerable.Range(3, 22).Any(y => {
            int o = (y * tableWidth + x) * 4;
            return pixels[o + 3] > 240 && pixels[o + 2] < 140
                && pixels[o + 1] < 150 && pixels[o] < 170;
        });
        // Estimates where the header row ends: the top of the first body row's text, minus that
        // cell's top padding, plus one, rounded.
        var secondHeaderBounds = ((Paragraph)tableDocument.RowGroups[0].Rows[1].Cells[0].Blocks.FirstBlock)
            .ContentStart.GetCharacterRect(LogicalDirection.Forward);
        var firstBaseline = (int)Math.Round(secondHeaderBounds.Top
            - tableDocument.RowGroups[0].Rows[1].Cells[0].Padding.Top + 1);
        // top starts at that edge so Math.Min can lower it, and bottom starts at 0 so a scan with
        // no match fails the check.
        int top = firstBaseline, bottom = 0;
        // Scans rows from y = 2 to just above the edge, across the left half inside 12-pixel
        // margins, and stops at the first qualifying pixel in each row. This makes top the first
        // matching row and bottom the last.
        for (int y = 2; y < firstBaseline - 1; y++) for (int x = 12; x < tableWidth / 2 - 12; x++)
        {
            int o = (y * tableWidth + x) * 4;
            if (pixels[o + 3] > 240 && pixels[o + 2] < 140 && pixels[o + 1] < 150 && pixels[o] < 170)
            {
                top = Math.Min(top, y);
                bottom = y;
                break;
            }
        }
        // Compares the gap above with the gap below. For an edge of 40, top 9 and bottom 30, the
        // gaps are 8 and 9, within the allowed 2.
        Check(bottom > 0 && Math.Abs((top - 1) - (firstBaseline - 1 - bottom)) <= 2,
            "header visible glyphs have equal optical top and bottom insets");
        // Saves the cropped table image. The JSON then lists, per row and per cell, the top and
        // bottom padding and the text extents, with null where no character rectangle exists.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(tableBitmap));
        using (var file = File.Create(Path.Combine(output, "notes-table-centered-detail.png"))) encoder.Save(file);
        File.WriteAllText(Path.Combine(output, "table-layout.json"), JsonSerializer.Serialize(
            tableDocument.RowGroups[0].Rows.Select(row => row.Cells.Select(cell =>
            {
                var paragraph = (Paragraph)cell.Blocks.FirstBlock;
                var first = paragraph.ContentStart.GetCharacterRect(LogicalDirection.Forward);
                var last = paragraph.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
                return new
                {
                    Ascent = cell.Padding.Top,
                    Descent = cell.Padding.Bottom,
                    FirstTop = first.IsEmpty ? (double?)null : first.Top,
                    LastBottom = last.IsEmpty ? (double?)null : last.Bottom
                };
            }).ToArray()).ToArray()));
        // The demo note's id is read before leaving the section, and the stored text is then
        // compared with the demo unchanged.
        var noteId = note!.Id;
        SwitchSection(false);
        Check(store.GetNote(noteId, false)?.Text == demo, "switching sections saves lists and tables without changes");
        // Seeds three tasks due today: two in list 2 with reminders, one in list 1. The first
        // task's id from SaveTask is kept so it can be opened.
        var backupTask = new TaskItem
        {
            Title = "Проверить резервные копии", ListId = 2, Due = Dates.Today,
            Reminder = Dates.Now + 3600,
            Description = "Перед обновлением приложения:\r\n\r\n"
                + "- [x] Создать резервную копию\r\n- [ ] Проверить восстановление\r\n"
                + "- [ ] Убедиться, что уведомления приходят\r\n\r\n"
                + "Файлы: https://example.com/backups"
        };
        backupTask.Id = store.SaveTask(backupTask);
        store.SaveTask(new TaskItem
        {
            Title = "Оплатить сервер", ListId = 2, Due = Dates.Today,
            Reminder = Dates.Now + 7200
        });
        store.SaveTask(new TaskItem
        {
            Title = "Подготовить план на завтра", ListId = 1,
            Due = Dates.Today
        });
        // Loading the backup task puts its Markdown description into TaskText before the font
        // check and the screenshot.
        SelectView("today", 1);
        LoadTask(backupTask.Id);
        RefreshTasks(false);
        Check(TaskText.Document.FontFamily.Source == UiTheme.NoteFont.Source
            && TaskText.Document.FontSize == 15,
            "reminder description uses Source Code Pro 15");
        await Snap("reminders-source-code-pro");
        CaptureWindowsToastIllustration(output);
        // The results file is written last, so it exists only after all checks passed and every
        // image was saved.
        File.WriteAllText(Path.Combine(output, "rich-formatting-results.json"),
            JsonSerializer.Serialize(new
            {
                customTypefaceWebUi = true,
                resolvedFont = glyph.FontUri.ToString(),
                webPreviewFontPx = 15,
                checks,
                windowsNativeNotification = "System-controlled; custom font is not part of the toast payload"
            }, new JsonSerializerOptions { WriteIndented = true }));
    }
    /// <summary>
    /// Builds an off-screen WPF mock of a notification card and saves it as a PNG 460 units wide.
    /// The card never enters a window, so Measure with unbounded height and Arrange at the desired
    /// size give it a real ActualHeight before rendering.
    /// </summary>
    private static void CaptureWindowsToastIllustration(string output)
    {
        var font = new FontFamily("Segoe UI");
        // Shared factory so every label uses the same font, ink colour and wrapping.
        TextBlock Label(string text, double size, FontWeight weight) => new()
        {
            Text = text, FontFamily = font, FontSize = size,
            FontWeight = weight, Foreground = UiTheme.EditorInk,
            TextWrapping = TextWrapping.Wrap
        };
        var card = new StackPanel { Width = 460, Background = new SolidColorBrush(Color.FromRgb(239, 242, 247)) };
        var heading = Label("Системное уведомление Windows · схема", 16, FontWeights.SemiBold);
        heading.Margin = new Thickness(18, 14, 18, 0);
        card.Children.Add(heading);
        var hint = Label("Шрифт и оформление задаёт Windows", 12, FontWeights.Normal);
        hint.Margin = new Thickness(18, 4, 18, 14);
        card.Children.Add(hint);
        var toast = new StackPanel();
        var app = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        app.Children.Add(new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/GallaLin;component/Assets/Branding/app-32.png")),
            Width = 21, Height = 21,
            Margin = new Thickness(0, 0, 8, 0)
        });
        var appName = Label("Под рукой", 12, FontWeights.Normal);
        appName.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        app.Children.Add(appName);
        toast.Children.Add(app);
        var title = Label("Проверить резервные копии", 16, FontWeights.SemiBold);
        title.Margin = new Thickness(0, 15, 0, 5);
        toast.Children.Add(title);
        toast.Children.Add(Label("Личное", 13, FontWeights.Normal));
        // Two uniform columns give the buttons equal widths; their inner 5-unit margins leave 10
        // between them.
        var actions = new UniformGrid { Columns = 2, Margin = new Thickness(0, 18, 0, 0) };
        actions.Children.Add(new System.Windows.Controls.Button
        {
            Content = "Готово", FontFamily = font, FontSize = 12,
            Margin = new Thickness(0, 0, 5, 0), Padding = new Thickness(8, 5, 8, 5)
        });
        actions.Children.Add(new System.Windows.Controls.Button
        {
            Content = "Через 15 минут", FontFamily = font, FontSize = 12,
            Margin = new Thickness(5, 0, 0, 0), Padding = new Thickness(8, 5, 8, 5)
        });
        toast.Children.Add(actions);
        card.Children.Add(new Border
        {
            Child = toast, Background = Brushes.White, CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20), BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(217, 223, 232)),
            Margin = new Thickness(18, 0, 18, 18)
        });
        card.Measure(new Size(460, double.PositiveInfinity));
        card.Arrange(new Rect(card.DesiredSize));
        card.UpdateLayout();
        var image = new RenderTargetBitmap(460, (int)Math.Ceiling(card.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        image.Render(card);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var file = File.Create(Path.Combine(output, "windows-toast-illustration.png"));
        encoder.Save(file);
    }
    /// <summary>
    /// Returns the number of passed checks, or throws at the first failure. Writes a search-box
    /// image and the JSON list of check names into output.
    /// </summary>
    private int RunNoteSwitchDiagnostics(string output)
    {
        var checks = new List<string>();
        // Records a passed check; the first failure throws.
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException("Note switch check failed: " + name);
            checks.Add(name);
        }
        // Selects the note's row as a click would, which saves the outgoing note and loads this
        // one, and lets layout settle. Single throws when the row is not listed.
        void Open(Note target)
        {
            NoteRows.SelectedItem = NoteRows.Items.OfType<NoteSummary>().Single(item => item.Id == target.Id);
            Settle();
        }
        // A card's hash must not change while its shown title and icon change, because the HashSet
        // and list selection find items by hash. The empty PropertyChanged handler makes the card
        // behave as if it were bound.
        var summary = new NoteSummary(-1, "До", 1, "Текст", Dates.Now, "note");
        var rememberedCards = new HashSet<NoteSummary> { summary };
        var identity = summary.GetHashCode();
        summary.PropertyChanged += (_, _) => { };
        summary.ShowTitle("После", null);
        summary.ShowIcon("server");
        Check(summary.GetHashCode() == identity && rememberedCards.Contains(summary),
            "live card binding preserves selection identity");
        // Flushes the current note and clears the category and search filters so all three new
        // notes appear as rows.
        SwitchSection(true);
        FlushNote();
        categoryId = null;
        NoteSearch.Text = "";
        var first = new Note { Title = "Первая заметка", Text = "Текст первой заметки", CategoryId = 1 };
        store.SaveNote(first);
        var second = new Note { Title = "Вторая заметка", Text = "Совсем другой текст", CategoryId = 1 };
        store.SaveNote(second);
        var empty = new Note { Title = "Пустая заметка", Text = "", CategoryId = 1 };
        store.SaveNote(empty);
        // Starting in source mode, opening and refreshing populate the list. The switch sequence
        // then passes through the empty note.
        ShowMarkdownSource();
        LoadNote(first.Id);
        RefreshNotes();
        Settle();
        Open(second);
        Open(first);
        Open(empty);
        Open(second);
        // Calls the toggle handler directly, with the window as sender, to enter preview; from
        // here each open must replace the preview text.
        ToggleMarkdownPreview(this, new RoutedEventArgs());
        Open(first);
        Check(new TextRange(NotePreview.Document.ContentStart, NotePreview.Document.ContentEnd).Text
            .Contains(first.Text), "preview changes with selection");
        Open(second);
        Check(NotePreview.Text.Contains(second.Text) && !NotePreview.Text.Contains(first.Text),
            "preview does not retain previous note");
        // Replaces the whole text through the selection, without waiting for autosave. The
        // expected text is read back from the editor, and opening another note must store it.
        ShowMarkdownSource();
        NoteText.Select(0, NoteText.Text.Length);
        NoteText.Selection.Text = "Изменения до автосохранения";
        second.Text = NoteText.Text;
        Open(first);
        Check(store.GetNote(second.Id, false).Text == second.Text, "switch saves outgoing dirty text");
        Open(second);
        // At each width, the centre of the first typed character must be within 1.5 of half the
        // box height. For example, a height of 32 gives 16, and a glyph at Y 7 with height 18 is
        // centred at 16.
        foreach (var width in new double[] { 720, 1100 })
        {
            Width = width;
            NoteSearch.Text = "По";
            UpdateLayout();
            Settle();
            var glyph = NoteSearch.GetRectFromCharacterIndex(0);
            Check(!glyph.IsEmpty && Math.Abs(glyph.Y + glyph.Height / 2
                - NoteSearch.ActualHeight / 2) <= 1.5,
                "search typed text vertically centered at width " + width);
        }
        // Renders the search header at its actual size, truncated to whole pixels. Afterwards the
        // search is cleared and the list refreshed so no filter is left behind.
        var searchImage = new RenderTargetBitmap(
            (int)HeaderSearch.ActualWidth, (int)HeaderSearch.ActualHeight,
            96, 96, PixelFormats.Pbgra32);
        searchImage.Render(HeaderSearch);
        var searchEncoder = new PngBitmapEncoder();
        searchEncoder.Frames.Add(BitmapFrame.Create(searchImage));
        using (var searchStream = File.Create(Path.Combine(output, "search-input-preview.png")))
            searchEncoder.Save(searchStream);
        NoteSearch.Text = "";
        RefreshNotes();
        File.WriteAllText(Path.Combine(output, "note-switch-results.json"),
            JsonSerializer.Serialize(checks, new JsonSerializerOptions { WriteIndented = true }));
        return checks.Count;
    }
}
