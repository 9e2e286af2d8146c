/*
 * Covers three things for the main window: the note context menu, the icon picker, and navigation
 * between the notes and tasks sections. It also holds self-test runs that render the note views to
 * files. Every navigation method first calls FlushNote and FlushTask and stops if either returns
 * false; only then does it switch section, load the item and refresh lists. RunNoteRenderingTest
 * builds an application with explicit shutdown, a Store inside the output folder and a window,
 * then runs either the startup checks or the note rendering checks. Each check run throws on its
 * first failed check, and the outcome lands in result.txt. CaptureNoteFontOptions renders the note
 * editor and preview in three fonts from a folder and writes PNG captures plus a JSON summary.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;
using RichTextBox = System.Windows.Controls.RichTextBox;

namespace GallaLin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Needs GALLALIN_FONT_DIRECTORY to be set and throws at once otherwise. For each font it
    /// verifies the face really loaded, then captures the editor, then the preview, then a
    /// side-by-side sheet. A font that fails its checks stops the run, so the files of earlier
    /// fonts stay but no JSON is written.
    /// </summary>
    private async Task CaptureNoteFontOptions(string output)
    {
        var directory = Environment.GetEnvironmentVariable("GALLALIN_FONT_DIRECTORY")
            ?? throw new Exception("Font preview directory missing");
        // The trailing separator is trimmed and one "/" appended so the URI names a folder;
        // without it, the relative "./#Name" reference would resolve against the parent directory.
        var baseUri = new Uri(Path.GetFullPath(directory).TrimEnd('\\', '/') + "/");
        // Each pair is a family name looked up inside the folder and a short key used in file
        // names, e.g. "plex" gives font-plex-editor.png, font-plex-preview.png and
        // font-plex-comparison.png.
        var options = new[]
        {
            ("Source Code Pro", "sourcecode"), ("JetBrains Mono", "jetbrains"), ("IBM Plex Mono", "plex")
        };
        // Collects one anonymous record per font; serialized once after the loop.
        var evidence = new List<object>();
        // The note body as it is on screen once layout is idle, drawn over white at 96 DPI, so one
        // pixel is one device-independent unit when the captures are placed side by side.
        async Task<BitmapSource> RenderSurface()
        {
            await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.ApplicationIdle);
            var area = new Rect(0, 0, NoteBodyFrame.ActualWidth, NoteBodyFrame.ActualHeight);
            var surface = new RenderTargetBitmap((int)Math.Ceiling(area.Width), (int)Math.Ceiling(area.Height), 96, 96, PixelFormats.Pbgra32);
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                context.DrawRectangle(Brushes.White, null, area);
                context.DrawRectangle(new VisualBrush(NoteBodyFrame) { Stretch = Stretch.Fill }, null, area);
            }
            surface.Render(drawing);
            surface.Freeze();
            return surface;
        }
        // Saves a capture into output as name.png.
        void Attach(BitmapSource image, string name)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = File.Create(Path.Combine(output, name + ".png"));
            encoder.Save(stream);
        }
        // Draws a caption in the interface font at x, y.
        void Text(string text, double x, double y, double size, FontWeight weight, DrawingContext context) =>
            context.DrawText(new FormattedText(text, System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), FlowDirection.LeftToRight,
                new Typeface(UiTheme.BodyFont, FontStyles.Normal, weight, FontStretches.Normal), size, UiTheme.EditorInk,
                VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x, y));
        // Fixed window size and a fresh wrapped note keep the captures of every font at the same
        // geometry and comparable.
        Width = 1320; Height = 800;
        SwitchSection(true);
        NewNote();
        NoteTitle.Text = "Настройка сервера";
        WrapNote.IsChecked = true;
        ApplyNoteWrapping();
        // One-based index shown in each comparison caption, 1 to 3.
        var number = 0;
        foreach (var (name, key) in options)
        {
            number++;
            // The "./#Name" form asks WPF for the family with that name among the font files in
            // the baseUri folder.
            var family = new FontFamily(baseUri, "./#" + name);
            // WPF quietly substitutes another font when a family can't be found. The code
            // therefore treats as a fallback any of these: no glyph typeface, no glyph for code
            // point 0x42F or 0x451, or a font file that lies outside the folder. Any of them
            // throws rather than capturing the wrong font.
            if (!new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
                .TryGetGlyphTypeface(out var glyph)
                || !glyph.CharacterToGlyphMap.ContainsKey(0x42F)
                || !glyph.CharacterToGlyphMap.ContainsKey(0x451)
                || !glyph.FontUri.LocalPath.StartsWith(Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase))
                throw new Exception("Font variant fell back instead of loading: " + name);
            // A monospaced face gives 'i' and 'W' the same advance width; any difference above
            // 0.0001 means a proportional font and throws.
            if (Math.Abs(glyph.AdvanceWidths[glyph.CharacterToGlyphMap['i']]
                         - glyph.AdvanceWidths[glyph.CharacterToGlyphMap['W']]) > 0.0001)
                throw new Exception("Not monospace: " + name);
            // Editor size and line height are set per iteration so each capture uses the font
            // under test at 15 px on a 24 px line.
            NoteText.FontFamily = family; NoteText.FontSize = 15; NoteText.DocumentLineHeight = 24;
            // The sample mixes headings, a fenced shell block, a link and a plain line, so both
            // views show body text and code in the same capture.
            NoteText.Text =
                "## Настройка сервера\r\n\r\n" +
                "Проверьте конфигурацию перед перезапуском.\r\n" +
                "Сохраните копию файлов и убедитесь, что всё работает.\r\n\r\n" +
                "## Команды\r\n\r\n" +
                "```sh\r\nsudo nginx -t\r\nsudo systemctl reload nginx\r\n```\r\n\r\n" +
                "Ссылка: https://example.com/docs\r\n\r\n" +
                "Готово: 03.11.2026, 10:30 — без лишней спешки.";
            // The note is saved and put into source mode before the left capture, so the editor,
            // not the preview, is on screen.
            SaveCurrentNote(); SetMarkdownMode(false);
            var left = await RenderSurface();
            Attach(left, "font-" + key + "-editor");
            // The preview font is set before switching to Markdown mode so the rendered preview is
            // built with it.
            NotePreview.FontFamily = family; NotePreview.FontSize = 15; NotePreview.DocumentLineHeight = 24;
            SetMarkdownMode(true);
            // Code blocks sit in their own RichTextBox inside each Border and don't inherit the
            // preview font, so each one and its document are set separately; a frame whose child
            // is not a RichTextBox would make the cast throw.
            foreach (Border frame in NotePreview.CodeBlockFrames)
            {
                var box = (RichTextBox)frame.Child;
                box.FontFamily = family; box.FontSize = 15;
                box.Document.FontFamily = family; box.Document.FontSize = 15; box.Document.LineHeight = 24;
            }
            var right = await RenderSurface();
            Attach(right, "font-" + key + "-preview");
            // Widths: 18 left margin, 18 gap and 18 right margin make the extra 54 (18 + 36). E.g.
            // captures 600 and 620 wide give 1274. Height adds 68 for the caption band and 18
            // below.
            var width = left.PixelWidth + right.PixelWidth + 18 + 36;
            var height = Math.Max(left.PixelHeight, right.PixelHeight) + 68 + 18;
            var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            var canvas = new DrawingVisual();
            using (var draw = canvas.RenderOpen())
            {
                draw.DrawRectangle(new SolidColorBrush(Color.FromRgb(242, 245, 249)), null, new Rect(0, 0, width, height));
                // The title sits at y 12 and the two labels at y 41, all above the images drawn
                // from y 68. The second label is placed at the right image's x.
                Text(number + ". " + name + " · 15 px · Regular", 18, 12, 19, FontWeights.Medium, draw);
                Text("Редактор", 18, 41, 13, FontWeights.Normal, draw);
                Text("Просмотр — тот же шрифт и размер", 18 + left.PixelWidth + 18, 41, 13, FontWeights.Normal, draw);
                draw.DrawImage(left, new Rect(18, 68, left.PixelWidth, left.PixelHeight));
                draw.DrawImage(right, new Rect(18 + left.PixelWidth + 18, 68, right.PixelWidth, right.PixelHeight));
            }
            target.Render(canvas);
            Attach(target, "font-" + key + "-comparison");
            // Checked on every font so a layout change caused by the font would stop the run.
            if (NoteModeSegment.HorizontalAlignment != HorizontalAlignment.Left)
                throw new Exception("Mode switch is not aligned left");
            // "same" compares the editor and preview family source and size. "monospace" can be a
            // constant true because a proportional face has already thrown above.
            evidence.Add(new
            {
                font = name, size = 15,
                same = NoteText.FontFamily.Source == NotePreview.FontFamily.Source
                       && NoteText.FontSize == NotePreview.FontSize,
                source = glyph.FontUri.ToString(), monospace = true
            });
        }
        // Written only after all three fonts pass.
        File.WriteAllText(Path.Combine(output, "font-options.json"),
            JsonSerializer.Serialize(new { lazyMetadata = true, options = evidence },
                new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// A new menu is built on each call, so the favorite label, category check marks and linked
    /// tasks reflect the state at opening. With atMouse it opens at the pointer and has no target;
    /// otherwise it opens below NoteMoreButton.
    /// </summary>
    private ContextMenu CreateNoteMenu(bool atMouse = false)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = atMouse ? null : NoteMoreButton,
            Placement = atMouse ? System.Windows.Controls.Primitives.PlacementMode.MousePoint
                : System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        var category = new MenuItem { Header = "Категория" };
        // Every bucket becomes a checkable item; the one matching NoteCategory's selected value,
        // when that value is a long, starts checked.
        foreach (var bucket in store.Buckets(true))
        {
            var item = new MenuItem
            {
                Header = bucket.Name,
                IsCheckable = true,
                IsChecked = NoteCategory.SelectedValue is long selected && selected == bucket.Id
            };
            // The category change is saved first, and the note list and navigation are rebuilt
            // only when SaveCurrentNote reports success.
            item.Click += (_, _) => Run(() =>
            {
                NoteCategory.SelectedValue = bucket.Id;
                if (SaveCurrentNote())
                {
                    RefreshNotes();
                    BuildNavigation();
                }
            });
            category.Items.Add(item);
        }
        // Note-specific items (favorite, history, linked tasks) only appear while a note is open;
        // the rest of the menu is always built.
        if (note is not null)
        {
            // The id is copied so the handlers act on the note the menu was built for, even if
            // another note is opened before a click.
            var id = note.Id;
            AddMenu(menu, store.IsFavorite("note", id) ? "Убрать из избранного" : "В избранное",
                () => { store.SetFavorite("note", id, !store.IsFavorite("note", id)); RefreshNotes(); });
            AddMenu(menu, "История заметки…", () =>
            {
                // Pending edits are flushed first; if that fails the dialog isn't shown. The note
                // is reloaded only when the dialog returns true.
                if (!FlushNote()) return;
                if (new NoteHistoryDialog(this, store, id).ShowDialog() == true)
                {
                    LoadNote(id);
                    RefreshNotes();
                }
            });
            // One item per task linked to this note; each opens that task in the tasks section.
            foreach (var task in store.LinkedTasks(id))
                AddMenu(menu, "Открыть задачу: " + task.Title, () => NavigateTask(task.Id));
        }
        AddMenu(menu, "Корзина заметок…", OpenNoteTrash);
        menu.Items.Add(category);
        menu.Items.Add(new Separator());
        // The import handler is called as if raised by the window, with a fresh RoutedEventArgs.
        AddMenu(menu, "Импорт TXT / MD", () => ImportTxt(this, new RoutedEventArgs()));
        AddMenu(menu, "Экспорт TXT / MD", ExportCurrentNote);
        menu.Items.Add(new Separator());
        AddMenu(menu, "Переименовать", () => { NoteTitle.Focus(); NoteTitle.SelectAll(); });
        // Built by hand, not with AddMenu, so it can carry the red foreground.
        var delete = new MenuItem { Header = "Удалить заметку…", Foreground = new SolidColorBrush(Color.FromRgb(203, 68, 93)) };
        delete.Click += (_, _) => Run(DeleteCurrentNote);
        menu.Items.Add(delete);
        return menu;
    }

    /// <summary>
    /// Shows favorites across all categories. The category filter, list cache and search box are
    /// cleared first, so the refreshed list is not narrowed by an earlier filter.
    /// </summary>
    private void SelectFavoriteNotes()
    {
        if (!FlushNote() || !FlushTask()) return;
        favoriteNotes = true; categoryId = null; noteListCache = null; NoteSearch.Clear();
        RefreshNotes();
        BuildNavigation();
    }

    /// <summary>
    /// Both editors are flushed before the modal trash dialog. Lists and navigation are rebuilt
    /// after it closes, whatever the dialog returned.
    /// </summary>
    private void OpenNoteTrash()
    {
        if (!FlushNote() || !FlushTask()) return;
        new NoteTrashDialog(this, store).ShowDialog();
        RefreshNotes(); BuildNavigation();
    }

    /// <summary>
    /// The task is flushed before the note, and any false result (including a refused section
    /// switch) leaves the view as it was. The category filter is cleared so the target note is in
    /// the list.
    /// </summary>
    private void NavigateNote(long id)
    {
        if (!FlushTask() || !FlushNote() || !SwitchSection(true)) return;
        SelectCategory(null); LoadNote(id); RefreshNotes();
    }

    /// <summary>
    /// Mirror of NavigateNote: the view is set to "all" so the opened task is listed whatever view
    /// was active.
    /// </summary>
    private void NavigateTask(long id)
    {
        if (!FlushNote() || !FlushTask() || !SwitchSection(false)) return;
        SelectView("all"); OpenTask(id); RefreshTasks();
    }

    /// <summary>
    /// Acts as a toggle: a click while the popup is open only closes it. Otherwise it builds a new
    /// six-by-six grid of icon buttons, highlighting the current icon. Because StaysOpen is false,
    /// a click elsewhere also closes it.
    /// </summary>
    private void ChooseNoteIcon(object sender, RoutedEventArgs e)
    {
        if (note is null) return;
        if (iconPopup?.IsOpen == true) { iconPopup.IsOpen = false; return; }
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 6, Columns = 6 };
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = NoteIconButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false, AllowsTransparency = true
        };
        foreach (var spec in NoteIcons.All)
        {
            var glyph = new NoteGlyph { Key = spec.Key, Width = 26, Height = 26 };
            var button = new Button
            {
                Width = 38, Height = 38, MinHeight = 0, Margin = new Thickness(2), Padding = new Thickness(6),
                ToolTip = spec.Name, Style = (Style)FindResource("QuietButton"),
                Background = HeaderNoteIcon.Key == spec.Key ? (Brush)FindResource("GlassSelection") : Brushes.Transparent,
                Content = glyph
            };
            AutomationProperties.SetName(button, spec.Name);
            // Picking an icon stores it and closes the popup in one step.
            button.Click += (_, _) => Run(() => { SetCurrentNoteIcon(spec.Key); popup.IsOpen = false; });
            grid.Children.Add(button);
        }
        popup.Child = new Border
        {
            Background = Brushes.White, BorderBrush = (Brush)FindResource("Line"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7), Margin = new Thickness(0, 4, 0, 0), Child = grid
        };
        // Kept so the next click on the icon button can find and close this popup.
        iconPopup = popup;
        popup.IsOpen = true;
    }

    /// <summary>
    /// Normalizes the key through NoteIcons.Get before storing it under "note.icon." plus the note
    /// id. The header and any list row for this note are updated in place, with no list rebuild.
    /// </summary>
    private void SetCurrentNoteIcon(string key)
    {
        if (note is null) return;
        key = NoteIcons.Get(key).Key;
        store.Set("note.icon." + note.Id, key);
        HeaderNoteIcon.Key = key;
        foreach (NoteSummary summary in NoteRows.Items)
            if (summary.Id == note.Id) summary.ShowIcon(key);
    }

    /// <summary>
    /// Returns 0 on pass and 1 on any exception; either way result.txt holds the outcome. With
    /// explicit shutdown mode, closing windows does not end the application before Shutdown is
    /// called.
    /// </summary>
    internal static int RunNoteRenderingTest(string output, bool startup = false)
    {
        Directory.CreateDirectory(output);
        var application = new Application
        {
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown
        };
        // The store lives in output/data and is disposed when the method returns, after the
        // finally block has closed the window.
        using var store = new Store(Path.Combine(output, "data"));
        var window = new MainWindow(store, null, null, true);
        window.Reveal();
        try
        {
            var count = startup ? window.RunStartupDiagnostics(output)
                : window.RunNoteRenderingDiagnostics(output);
            File.WriteAllText(Path.Combine(output, "result.txt"), "PASS " + count);
            return 0;
        }
        catch (Exception error)
        {
            File.WriteAllText(Path.Combine(output, "result.txt"), error.ToString());
            return 1;
        }
        finally
        {
            // Runs whether the checks passed or threw, so the window is closed and the application
            // shut down in both cases.
            window.exiting = true;
            window.Close();
            application.Shutdown();
        }
    }

    /// <summary>
    /// Startup self-check on the window that RunNoteRenderingTest has just revealed: its first
    /// frame is drawn inside the work area, only the notes section is built, and hiding saves the
    /// section and geometry that a preloaded window opens with next time. Writes
    /// startup-results.json and startup-preloaded.png and returns the number of checks; the first
    /// failure throws.
    /// </summary>
    private int RunStartupDiagnostics(string output)
    {
        // Check names in pass order; timings are in milliseconds.
        var checks = new List<string>();
        var timings = new Dictionary<string, double>();
        void Check(bool condition, string name)
        {
            if (!condition) throw new Exception("FAIL " + name);
            checks.Add("PASS " + name);
        }
        // Renders frames until the window has raised ContentRendered, for at most five seconds,
        // and returns how long that took.
        double FirstFrame(MainWindow window)
        {
            // Stops at the first rendered frame or after 5000 ms. A timeout is not an error here;
            // the following check fails instead.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (window.renderedFrames == 0 && clock.ElapsedMilliseconds < 5000) window.WaitForRender();
            return clock.Elapsed.TotalMilliseconds;
        }
        timings["first_frame_wait_ms"] = FirstFrame(this);
        Check(uiReady && IsVisible && renderedFrames > 0, "revealed window draws its first frame");
        // WorkingArea is in device pixels and the window position in device-independent units, so
        // the area is divided by the DPI scale, with 1 unit of slack. E.g. at scale 1.5, a right
        // edge at 2880 pixels is 1920 units.
        var area = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        Check(Left >= area.Left / dpi.DpiScaleX - 1 && Top >= area.Top / dpi.DpiScaleY - 1
              && Left + ActualWidth <= area.Right / dpi.DpiScaleX + 1 && Top + ActualHeight <= area.Bottom / dpi.DpiScaleY + 1,
            "window opens inside the work area of its screen");
        Check(notesMode && !passwordsMode && !utilitiesMode && NotePane.Visibility == Visibility.Visible,
            "a new profile opens in the notes section");
        Check(taskView == null && passwordPane == null && utilitiesPane == null,
            "sections that are not shown are not built at startup");
        // Geometry taken before hiding, to compare with what the next window restores.
        var saved = (Width: ActualWidth, Height: ActualHeight, Left, Top);
        HideSafely();
        Check(!IsVisible && store.Setting("ui.hiddenSection", "") == "notes", "hiding remembers the open section");
        // A second window on the same store stands in for the next start of the program.
        var next = new MainWindow(store, null, null, true);
        try
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            next.PrepareHiddenUi();
            timings["preload_ms"] = clock.Elapsed.TotalMilliseconds;
            Check(next.uiReady && !next.IsVisible && next.ActualWidth > 0, "a preloaded window is laid out while still hidden");
            Check(Math.Abs(next.Width - saved.Width) < 1 && Math.Abs(next.Height - saved.Height) < 1
                  && Math.Abs(next.Left - saved.Left) < 1 && Math.Abs(next.Top - saved.Top) < 1,
                "the next start restores the saved size and place");
            clock.Restart();
            next.Reveal();
            // Reveal time plus the wait for the first frame.
            timings["preloaded_reveal_ms"] = clock.Elapsed.TotalMilliseconds + FirstFrame(next);
            Check(next.IsVisible && next.renderedFrames > 0 && next.notesMode,
                "the preloaded window shows its first frame in the saved section");
            // Rendered straight from the window with no white backing, unlike the captures in the
            // rendering checks.
            var shot = new RenderTargetBitmap((int)Math.Ceiling(next.ActualWidth), (int)Math.Ceiling(next.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            shot.Render(next);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(shot));
            using var stream = File.Create(Path.Combine(output, "startup-preloaded.png"));
            encoder.Save(stream);
        }
        finally
        {
            // The second window is torn down even when a check in the try block throws.
            next.exiting = true;
            next.DisposeBackground();
            next.Close();
        }
        // The first window was hidden by HideSafely and is shown again before the results are
        // written.
        Reveal();
        File.WriteAllText(Path.Combine(output, "startup-results.json"),
            JsonSerializer.Serialize(new { checks, timings }, new JsonSerializerOptions { WriteIndented = true }));
        return checks.Count;
    }

    /// <summary>
    /// Drives one note through source and preview, wrapping off and on, and repeated section
    /// switches. It checks link detection, horizontal scroll range, link overlays and Ctrl-click
    /// opening, and saves PNGs along the way. Throws on the first failure; otherwise writes the
    /// passed names as JSON and returns their count.
    /// </summary>
    private int RunNoteRenderingDiagnostics(string output)
    {
        var checks = new List<string>();
        // The caret is placed at offset 1 and at end, and the line starts found there are
        // compared. Equal starts mean the text between them sits on one visual line; a null start
        // gives false.
        bool SingleLine(NoteEditor editor, int end)
        {
            editor.Select(1, 0);
            var a = editor.Selection.Start.GetLineStartPosition(0);
            editor.Select(end, 0);
            var b = editor.Selection.Start.GetLineStartPosition(0);
            return a is not null && b is not null && a.CompareTo(b) == 0;
        }
        void Check(bool condition, string name)
        {
            if (!condition) throw new Exception("FAIL " + name);
            checks.Add("PASS " + name);
        }
        // Saves the window as it is now into output as name.png, drawn over white.
        void RenderFrame(string name)
        {
            var area = new Rect(0, 0, ActualWidth, ActualHeight);
            var frame = new RenderTargetBitmap((int)Math.Ceiling(area.Width), (int)Math.Ceiling(area.Height), 96, 96, PixelFormats.Pbgra32);
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                context.DrawRectangle(Brushes.White, null, area);
                context.DrawRectangle(new VisualBrush(this) { Stretch = Stretch.Fill }, null, area);
            }
            frame.Render(drawing);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame));
            using var stream = File.Create(Path.Combine(output, name + ".png"));
            encoder.Save(stream);
        }
        // Starts in the notes section, in source view, on a new note, at a fixed size so scroll
        // widths are comparable between runs.
        SwitchSection(true);
        ShowMarkdownSource();
        NewNote();
        Width = 1100; Height = 740;
        const string content =
            "# Оплата заказа от магазина (Доплата за наш счет, Накинуть на баланс)\r\n" +
            "https://shop.example/a/?action=pay_order&id_request=596797\r\n\r\n" +
            "# Оплата заказа без комиссии\r\n" +
            "https://shop.example/a/?action=pay_order&id_request=596797\r\n\r\n" +
            "https://shop.example/a/?action=change_shop&id_request=1";
        // Wrapping is switched off and its handler called directly, so the no-wrap layout is in
        // place before the first render.
        NoteTitle.Text = "Проверка ссылок"; NoteText.Text = content; WrapNote.IsChecked = false; WrapChanged(this, new RoutedEventArgs());
        WaitForRender();
        // The content holds three URLs; the first must be detected with its whole query,
        // underscores included.
        Check(NoteText.Links.Count == 3 &&
              NoteText.Links[0].Uri.AbsoluteUri == "https://shop.example/a/?action=pay_order&id_request=596797",
              "source detects full query including underscores");
        Check(NoteText.Document.PageWidth < 2000, "source document width follows text instead of fixed 100000");
        var sourceScroll = FindScroll(NoteText);
        Check(sourceScroll.ScrollableWidth > 0 && sourceScroll.ScrollableWidth < 1500,
            "horizontal scroll range proportional to actual long lines");
        // The end offset is the index of the first "\r" minus one, the last character of the first
        // heading line.
        Check(SingleLine(NoteText, content.IndexOf('\r') - 1),
            "source heading does not wrap: page=" + NoteText.Document.PageWidth
            + " extent=" + sourceScroll.ExtentWidth + " actual=" + NoteText.ActualWidth);
        Check(NoteText.HasLinkAdorner, "visible source owns link overlay");
        RenderFrame("note-links-source-nowrap");
        // Switches to the Markdown preview; the following checks repeat the link and wrapping
        // tests there.
        ToggleMarkdownPreview(this, new RoutedEventArgs());
        WaitForRender();
        Check(NotePreview.Text.Contains("https://shop.example/a/?action=pay_order&id_request=596797"),
            "Markdown preserves complete literal URL");
        Check(NotePreview.Links.Count == 3 &&
              NotePreview.Links[0].Uri.AbsoluteUri == "https://shop.example/a/?action=pay_order&id_request=596797",
            "preview recognizes whole URL with unchanged query");
        Check(NotePreview.OverlayLinkCount == 0, "native preview underlines never receive second overlay underline");
        Check(!NoteText.HasLinkAdorner, "switching to preview removes hidden source overlay");
        Check(NotePreview.TextWrapping == TextWrapping.NoWrap
            && SingleLine(NotePreview, "Оплата заказа от магазина (Доплата за наш счет, Накинуть на баланс)".Length - 1),
            "Markdown obeys disabled wrapping");
        Check(FindScroll(NotePreview).ScrollableWidth > 0 && NotePreview.Document.PageWidth < 3000,
            "Markdown offers bounded horizontal scrolling");
        // OpenLink is swapped for a recorder so a successful click only stores the URI; the
        // original is restored in finally.
        Uri? opened = null;
        var oldOpen = NotePreview.OpenLink;
        NotePreview.OpenLink = uri => opened = uri;
        try
        {
            var link = NotePreview.Links[0];
            // A plain click on the first character must not open the link, while Ctrl on its last
            // character must open the full URL.
            Check(!NotePreview.TryOpenLink(link.Start, ModifierKeys.None),
                "normal click does not open URL");
            Check(NotePreview.TryOpenLink(link.Start + link.Length - 1, ModifierKeys.Control)
                && opened!.AbsoluteUri == "https://shop.example/a/?action=pay_order&id_request=596797",
                "Ctrl click at end opens complete query");
        }
        finally { NotePreview.OpenLink = oldOpen; }
        RenderFrame("note-links-preview-nowrap");
        // Turning wrapping on must make the same heading span more than one line and remove
        // horizontal overflow.
        WrapNote.IsChecked = true; WrapChanged(this, new RoutedEventArgs());
        WaitForRender();
        Check(!SingleLine(NotePreview, "Оплата заказа от магазина (Доплата за наш счет, Накинуть на баланс)".Length - 1),
            "enabled wrapping returns in Markdown");
        Check(FindScroll(NotePreview).ScrollableWidth < 1,
            "wrapped Markdown has no horizontal overflow");
        RenderFrame("note-links-preview-wrap");
        // Five round trips to the task section check that overlays are removed each time and do
        // not build up.
        for (var i = 0; i < 5; i++)
        {
            SwitchSection(false);
            WaitForRender();
            Check(!NoteText.HasLinkAdorner && !NotePreview.HasLinkAdorner,
                "task section has no note overlays " + i);
            SwitchSection(true);
            WaitForRender();
        }
        // A short line in source view checks that no horizontal range remains from the long
        // content, and that the source gets its overlay back.
        ShowMarkdownSource(); NoteText.Text = "https://example.com/short";
        WrapNote.IsChecked = false; WrapChanged(this, new RoutedEventArgs());
        WaitForRender();
        Check(FindScroll(NoteText).ScrollableWidth < 1,
            "short source line produces no horizontal scrollbar");
        Check(NoteText.HasLinkAdorner && !NotePreview.HasLinkAdorner,
            "returning to source recreates exactly its own overlay");
        SwitchSection(false);
        WaitForRender();
        RenderFrame("task-section-without-link-artifacts");
        // The note ends wrapped and saved, so the profile is left in the wrapped state.
        SwitchSection(true);
        WrapNote.IsChecked = true; WrapChanged(this, new RoutedEventArgs());
        SaveCurrentNote();
        File.WriteAllText(Path.Combine(output, "note-rendering-checks.json"), JsonSerializer.Serialize(checks));
        return checks.Count;
    }
}
