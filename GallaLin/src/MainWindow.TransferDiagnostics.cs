/*
 * Self-checks for the main window's drag-and-drop transfers and editor typography, run against the
 * live window and its store. Each check either throws InvalidOperationException carrying the
 * check's name or appends that name to a list that is written as JSON into the output folder.
 * RunTransferDiagnostics raises synthetic drag events on navigation controls found by Target and
 * then checks the stored task and note records. Real cursor input through NativeDrag runs only
 * with --test-mouse. AuditEditorTypography compares font settings and rendered pixels of the note
 * source, preview and task editors, and saves PNG snapshots. Both methods change the current
 * section, selection, note and store contents as they go, so later steps rely on earlier ones.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CheckBox = System.Windows.Controls.CheckBox;
using Path = System.IO.Path;

namespace GallaLin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the number of checks that passed. The first failure throws, so transfer-results.json
    /// is written only when every check passes, which is why its ok flag is a constant true.
    /// </summary>
    private int RunTransferDiagnostics(string output)
    {
        // DragEventArgs has no public constructor, so it is created through reflection with
        // NonPublic flags. The argument array must match that constructor's order: data, key
        // states, allowed effects, target, position. The args are returned so the caller can read
        // the Effects that the target's handler set.
        DragEventArgs Drag(Control target, object row, RoutedEvent routedEvent)
        {
            // RowTransfer payloads travel under their own type format. Any other object becomes
            // plain Unicode text, which is how a foreign drop is simulated.
            IDataObject data = row is RowTransfer transfer
                ? new DataObject(typeof(RowTransfer), transfer)
                : new DataObject(DataFormats.UnicodeText, row);
            var args = (DragEventArgs)Activator.CreateInstance(typeof(DragEventArgs),
                                                               BindingFlags.NonPublic | BindingFlags.Instance,
                                                               null,
                                                               new object[] { data, DragDropKeyStates.LeftMouseButton, DragDropEffects.Move, target, new Point(10, 10) },
                                                               null);
            // RaiseEvent needs RoutedEvent set beforehand, so the same helper can fire DragOver,
            // DragLeave or Drop.
            args.RoutedEvent = routedEvent;
            target.RaiseEvent(args);
            return args;
        }

        var checks = new List<string>();

        // A failed condition throws before the name is recorded, so checks only ever holds passed
        // expectations.
        void Expect(bool condition, string check)
        {
            if (!condition) throw new InvalidOperationException(check);
            checks.Add(check);
        }

        // The returned id is the destination list for every task move below and is later archived
        // and restored.
        long list = store.SaveBucket(false, null, "Проверка переноса", "#35AF63");
        SwitchSection(false);
        SelectView("all", 1);
        UpdateLayout();
        // Target throws when the list is not shown in navigation, so the section switch, view
        // selection and layout pass must come first.
        ContextMenu listMenu = Target(false, list).ContextMenu;
        Expect(listMenu is not null && AutomationProperties.GetName((MenuItem)listMenu.Items[0]) == "Переименовать…",
               "list context menu offers rename");
        string dialogError = null;
        // The handler is queued before the menu click so that it runs at idle priority while the
        // rename dialog is open. A Save failure is captured instead of thrown so that the dialog
        // still closes and the failure shows up in the check after the click.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            var dialog = OwnedWindows.Cast<Window>().First(window => AutomationProperties.GetName(window) == "Переименование");
            ((TextBox)dialog.FindName("DialogValue")).Text = "Переименованный раздел";
            try { ((Button)dialog.FindName("DialogSave")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); }
            catch (Exception error) { dialogError = error.ToString(); }
            finally { dialog.Close(); }
        }));
        ((MenuItem)listMenu.Items[0]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Expect(dialogError is null && store.Buckets(false, false).Single(bucket => bucket.Id == list).Name == "Переименованный раздел",
               "rename dialog saves new list name");

        // Description, due date and reminder are set to non-default values so that the move check
        // can prove they survive a move.
        var task = new TaskItem
        {
            Title = "Перетащить задачу",
            Description = "Сохранить описание",
            ListId = 1,
            Due = Dates.Today,
            Reminder = Dates.Now + 3600
        };
        task.Id = store.SaveTask(task);
        RefreshTasks(false);
        BuildNavigation();
        Control source = Target(false, list);
        // The unhighlighted background is kept to detect the highlight on drag-over and its
        // removal on drag-leave.
        Brush inactive = source.Background;
        // Third argument is the task's current bucket: 1 for the first move, list when moving it
        // back.
        var transfer = new RowTransfer(false, task.Id, 1, "", false);
        Expect(Drag(source, transfer, DragDrop.DragOverEvent).Effects == DragDropEffects.Move &&
               source.Background != inactive, "valid task drag highlights destination");
        Drag(source, transfer, DragDrop.DragLeaveEvent);
        Expect(source.Background == inactive, "drag leave removes highlight");
        // A text payload dropped on the list must report None and leave the task in bucket 1.
        Expect(Drag(source, "foreign text", DragDrop.DropEvent).Effects == DragDropEffects.None &&
               store.Task(task.Id).ListId == 1, "foreign drop rejected");
        // A payload whose first flag is true (a note) must not land in a task list.
        Expect(Drag(source, new RowTransfer(true, task.Id, 1, "", false), DragDrop.DropEvent).Effects == DragDropEffects.None,
               "note cannot drop into task list");
        Expect(Drag(source, transfer, DragDrop.DropEvent).Effects == DragDropEffects.Move,
               "routed task drop commits move");
        TaskItem moved = store.Task(task.Id);
        Expect(moved.ListId == list && moved.Description == task.Description && moved.Due == task.Due &&
               moved.Reminder == task.Reminder && moved.Completed == task.Completed, "task move preserves all other fields");
        // Moving back to bucket 1 exercises the reverse path and sets up the direct store calls
        // below.
        Expect(Drag(Target(false, 1), new RowTransfer(false, task.Id, list, "", false), DragDrop.DropEvent).Effects == DragDropEffects.Move,
               "task can return to inbox");
        // From here on, store methods are called directly with no UI. long.MaxValue serves as an
        // id that cannot exist.
        store.Complete(task.Id, true);
        Expect(store.MoveTask(task.Id, list) && store.Task(task.Id).IsDone, "completed task stays completed after move");
        Expect(!store.MoveTask(task.Id, long.MaxValue), "missing task destination rejected");
        // The task now sits in list, so archiving list blocks moving it out. The first task of
        // bucket 1 is then used to show that an archived list also refuses incoming tasks.
        store.Archive(list, true);
        Expect(!store.MoveTask(task.Id, 1), "archived source cannot move");
        Expect(!store.MoveTask(store.Tasks("all", 1, "", false, null).First().Id, list), "archived destination cannot receive tasks");
        // Unarchiving restores list for the native drag below, which targets it again.
        store.Archive(list, false);

        long category = store.SaveBucket(true, null, "Перенос заметок", "#377DF2");
        SwitchSection(true);
        SelectCategory(1);
        // The new note gets unsaved title and text plus a selection. The CRLF and tab check that
        // the text is saved exactly, and the selection (start 4, length 7) must survive the move.
        NewNote();
        long noteId = note.Id;
        NoteTitle.Text = "Сохранить при переносе";
        NoteText.Text = "Новый несохранённый текст\r\n\tточные отступы";
        NoteText.Select(4, 7);
        int selectionStart = NoteText.SelectionStart, selectionLength = NoteText.SelectionLength;
        BuildNavigation();
        source = Target(true, category);
        Expect(source.ContextMenu is not null &&
               AutomationProperties.GetName((MenuItem)source.ContextMenu.Items[0]) == "Переименовать…",
               "category context menu offers rename");
        // Dropping the note currently being edited must save the pending editor text before it
        // moves.
        Expect(Drag(source, new RowTransfer(true, noteId, 1, "", false), DragDrop.DropEvent).Effects == DragDropEffects.Move,
               "routed note drop flushes pending editor text");
        Note movedNote = store.GetNote(noteId, false);
        // noteDirty must be false afterwards, showing that the flush cleared the pending-edit
        // state.
        Expect(movedNote.CategoryId == category && movedNote.Text == NoteText.Text && movedNote.Title == NoteTitle.Text && !noteDirty,
               "note content saved before move");
        Expect(NoteText.SelectionStart == selectionStart && NoteText.SelectionLength == selectionLength &&
               (long)NoteCategory.SelectedValue == category, "moving current note retains selection and updates category");
        Expect(!NoteRows.Items.OfType<NoteSummary>().Any(row => row.Id == noteId), "moved note leaves filtered source list");
        Expect(!store.MoveNote(noteId, long.MaxValue), "missing note destination rejected");
        // The note returns to bucket 1, so the next drop onto bucket 1 is a same-category drop and
        // must report None.
        Expect(Drag(Target(true, 1), new RowTransfer(true, noteId, category, "", false), DragDrop.DropEvent).Effects == DragDropEffects.Move,
               "note can return to uncategorized");
        Expect(Drag(Target(true, 1), new RowTransfer(true, noteId, 1, "", false), DragDrop.DropEvent).Effects == DragDropEffects.None,
               "same category drop is a no-op");
        // Bucket 1 offers no context menu, so it cannot be renamed.
        Expect(Target(true, 1).ContextMenu is null, "system category keeps protected name");

        // Real mouse input moves the user's cursor, so it only runs when
        // explicitly requested with --test-mouse.
        if (Environment.GetCommandLineArgs().Contains("--test-mouse"))
        {
            // After the category filter is cleared, ScrollIntoView plus a layout pass gives the
            // note row a generated container. ContainerFromItem returns null for an item with no
            // container.
            SelectCategory(null);
            UpdateLayout();
            NoteRows.ScrollIntoView(NoteRows.Items.OfType<NoteSummary>().Single(row => row.Id == noteId));
            UpdateLayout();
            var noteRow = (ListBoxItem)NoteRows.ItemContainerGenerator.ContainerFromItem(
                NoteRows.Items.OfType<NoteSummary>().Single(row => row.Id == noteId));
            // The press lands 30 by 20 units inside the note row. The drag ends at the centre of
            // the category target.
            NativeDrag(noteRow, new Point(30, 20), Target(true, category));
            Expect(store.GetNote(noteId, false).CategoryId == category, "native mouse drag moves note into category");

            SwitchSection(false);
            SelectView("all", 1);
            var nativeTask = new TaskItem { Title = "Перенос мышью", ListId = 1, Due = Dates.Today };
            nativeTask.Id = store.SaveTask(nativeTask);
            RefreshTasks(false);
            BuildNavigation();
            UpdateLayout();
            TaskItem queued = TaskRows.Items.OfType<TaskItem>().Single(item => item.Id == nativeTask.Id);
            TaskRows.ScrollIntoView(queued);
            UpdateLayout();
            var taskRow = (ListBoxItem)TaskRows.ItemContainerGenerator.ContainerFromItem(queued);
            // The offset 110 by 25 aims the press at the task title. OwnedWindows.Count being zero
            // shows that the press and release opened no card window.
            NativeDrag(taskRow, new Point(110, 25), Target(false, list));
            Expect(store.Task(nativeTask.Id).ListId == list && OwnedWindows.Count == 0,
                   "native mouse drag from task title moves without opening card");
        }

        // Reached only after every check has passed.
        File.WriteAllText(Path.Combine(output, "transfer-results.json"),
                          JsonSerializer.Serialize(new { ok = true, checks }, new JsonSerializerOptions { WriteIndented = true }));
        return checks.Count;
    }

    /// <summary>
    /// The navigation control that stands for a category or list: EnableBucketDrop tags each one
    /// with its BucketTarget. Throws when no such control is shown.
    /// </summary>
    private Control Target(bool category, long id)
    {
        var tag = new BucketTarget(category, id);
        // The tag is compared with a freshly built key, so the match depends on BucketTarget
        // comparing equal by its fields. First throws when nothing matches.
        return Descendants<Control>(Navigation).First(control => Equals(control.Tag, tag));
    }

    /// <summary>
    /// Drives a real left-button drag on an 80 ms timer inside a nested dispatcher frame. Step 0
    /// moves the cursor to the source point and presses the button. Steps 1 to 8 move it in a
    /// straight line toward the target; step 4, for example, is halfway with f = 0.5. Step 9
    /// releases the button, steps 10 to 12 leave time for drop handling, and step 13 ends the
    /// frame.
    /// </summary>
    private void NativeDrag(FrameworkElement source, Point offset, Control target)
    {
        // These are the Win32 mouse_event flags for the left button going down and up.
        const uint LeftDown = 0x0002, LeftUp = 0x0004;
        IntPtr testWindow = new WindowInteropHelper(this).Handle;
        // Windows may silently refuse SetForegroundWindow when the operator has
        // already focused another app. The original cursor position is
        // restored afterwards.
        Activate();
        DragInput.SetForegroundWindow(testWindow);
        // If another window keeps the foreground, the synthesized input would go to that app, so
        // the test stops instead.
        if (DragInput.GetForegroundWindow() != testWindow) throw new Exception("Cannot focus isolated drag test window");
        DragInput.GetCursorPos(out DragInput.NativePoint original);
        // Both points are screen coordinates in physical pixels, which SetCursorPos expects. The
        // end point is the centre of the target.
        Point from = source.PointToScreen(offset), to = target.PointToScreen(new Point(target.ActualWidth / 2, target.ActualHeight / 2));
        int step = 0;
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        timer.Tick += (_, _) =>
        {
            if (step == 0) { DragInput.SetCursorPos((int)from.X, (int)from.Y); DragInput.mouse_event(LeftDown, 0, 0, 0, UIntPtr.Zero); }
            else if (step <= 8) { double f = step / 8.0; DragInput.SetCursorPos((int)(from.X + (to.X - from.X) * f), (int)(from.Y + (to.Y - from.Y) * f)); }
            else if (step == 9) DragInput.mouse_event(LeftUp, 0, 0, 0, UIntPtr.Zero);
            else if (step == 13) { timer.Stop(); frame.Continue = false; }
            step++;
        };
        // PushFrame keeps the message loop running until the timer clears frame.Continue, so the
        // window still handles the drag while the call waits. The finally block releases the
        // button again and puts the cursor back, even if a step throws.
        try { timer.Start(); Dispatcher.PushFrame(frame); }
        finally { timer.Stop(); DragInput.mouse_event(LeftUp, 0, 0, 0, UIntPtr.Zero); DragInput.SetCursorPos(original.X, original.Y); }
    }

    /// <summary>
    /// Either writes editor-typography.json or throws at the first failed check. Note, task and
    /// password panes are visited in turn, and each leaves the window in the state it set.
    /// </summary>
    private async Task AuditEditorTypography(string output)
    {
        var checks = new List<string>();

        void Expect(bool condition, string check)
        {
            if (!condition) throw new InvalidOperationException(check);
            checks.Add(check);
        }

        // The note body role: the note font at 15 px, regular and upright, and a glyph typeface whose
        // narrow and wide letters really have one advance width.
        bool IsMonospace(Control control) =>
            control.FontFamily.Source == UiTheme.NoteFont.Source && control.FontSize == 15 &&
            control.FontWeight == FontWeights.Normal && control.FontStyle == FontStyles.Normal &&
            new Typeface(control.FontFamily, control.FontStyle, control.FontWeight, control.FontStretch).TryGetGlyphTypeface(out GlyphTypeface face) &&
            Math.Abs(face.AdvanceWidths[face.CharacterToGlyphMap['i']] - face.AdvanceWidths[face.CharacterToGlyphMap['W']]) < 0.0001;

        // Renders the surface once layout is idle, over white and at its own DPI, requires dark text
        // ink somewhere in it and saves it as name.png.
        async Task ConfirmRenderedSurface(FrameworkElement surface, string name)
        {
            // The layout pass runs at idle priority, so pending layout and rendering work is done
            // before the surface is measured.
            await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.ApplicationIdle);
            var dpi = VisualTreeHelper.GetDpi(surface);
            // The size is converted to physical pixels; for example, 400 units at a scale of 1.5
            // gives 600 pixels.
            int width = (int)Math.Ceiling(surface.ActualWidth * dpi.DpiScaleX);
            int height = (int)Math.Ceiling(surface.ActualHeight * dpi.DpiScaleY);
            Expect(width > 0 && height > 0, name + " surface is laid out");
            // White is painted first so that transparent areas do not count as dark. The
            // VisualBrush is filled into a rectangle the surface's own size, so it is not
            // rescaled.
            var bitmap = new RenderTargetBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            var drawing = new DrawingVisual();
            using (DrawingContext dc = drawing.RenderOpen())
            {
                var area = new Rect(0, 0, surface.ActualWidth, surface.ActualHeight);
                dc.DrawRectangle(Brushes.White, null, area);
                dc.DrawRectangle(new VisualBrush(surface) { Stretch = Stretch.Fill }, null, area);
            }
            bitmap.Render(drawing);
            // Pbgra32 uses four bytes per pixel in blue, green, red, alpha order, so the row
            // stride is width * 4.
            byte[] pixels = new byte[width * height * 4];
            bitmap.CopyPixels(pixels, width * 4, 0);
            bool ink = false;
            for (int i = 0; i < pixels.Length && !ink; i += 4)
                ink = pixels[i + 2] < 130 && pixels[i + 1] < 140 && pixels[i] < 155;
            Expect(ink, name + " renders visible text");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(Path.Combine(output, name + ".png"));
            encoder.Save(file);
        }

        var fontFace = new Typeface(UiTheme.NoteFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        // The font must resolve to an actual glyph typeface, and its narrow 'i' and wide 'W' must
        // have advance widths equal within 0.0001.
        Expect(fontFace.TryGetGlyphTypeface(out GlyphTypeface glyphTypeface), "code resolves to a real monospace font");
        Expect(Math.Abs(glyphTypeface.AdvanceWidths[glyphTypeface.CharacterToGlyphMap['i']] -
                        glyphTypeface.AdvanceWidths[glyphTypeface.CharacterToGlyphMap['W']]) < 0.0001,
               "code glyph advances are actually monospace");

        NewNote();
        NoteTitle.Text = "Настройка сервера";
        // The sample body contains headings, inline code, bold inline code and a fenced block, so
        // the preview produces both inline and block code frames.
        NoteText.Text = "## Логи\r\n\r\n`sudo tail -20 /var/log/nginx/example.com-error.log`\r\n" +
                        "`sudo tail -20 /var/log/nginx/example.com-access.log`\r\n\r\n" +
                        "## Копия\r\n\r\n**`rsync -av --ignore-existing ./upload/ ./archive/`**\r\n\r\n" +
                        "Перезагрузить конфигурацию без остановки сервера:\r\n\r\n```sh\r\nsudo nginx -t\r\nsudo systemctl reload nginx\r\n```";
        // Saving first keeps the mode switches below from rendering unsaved text.
        SaveCurrentNote();
        NoteEditor source = NoteText;
        SetMarkdownMode(false);
        // The source view must use the note body font settings with a line height of 24.
        Expect(IsMonospace(source) && source.Document.FontWeight == FontWeights.Normal && source.Document.LineHeight == 24,
               "MD source uses the same regular monospace role");
        await ConfirmRenderedSurface(NoteEditorSurface, "typography-source");

        SetMarkdownMode(true);
        UpdateLayout();
        Expect(NotePreview.Document.FontFamily.Source == UiTheme.NoteFont.Source &&
               NotePreview.Document.FontSize == 15 &&
               NotePreview.Document.FontWeight == FontWeights.Normal,
               "preview body is explicit Source Code Pro Regular");
        // Each inline code frame's child is cast to TextBox; any other child type throws.
        foreach (Border frame in NotePreview.InlineCodeFrames) Expect(IsMonospace((TextBox)frame.Child), "all single-line commands use the same regular monospace font");
        foreach (Border frame in NotePreview.CodeBlockFrames)
        {
            var block = (RichTextBox)frame.Child;
            Expect(IsMonospace(block) && block.Document.FontWeight == FontWeights.Normal && block.Document.FontStyle == FontStyles.Normal,
                   "multiline command and its document cannot inherit bold or italic");
            foreach (Run run in block.Document.Blocks.OfType<Paragraph>().SelectMany(p => p.Inlines.OfType<Run>()))
                Expect(run.FontWeight == FontWeights.Normal, "each fenced run is actually regular");
        }
        // The first inline frame sets the reference left edge. First throws if the preview has no
        // inline code, which the sample text supplies.
        double edge = NotePreview.InlineCodeFrames.First().TranslatePoint(new Point(), NotePreview).X;
        Expect(NotePreview.InlineCodeFrames.All(frame => Math.Abs(frame.TranslatePoint(new Point(), NotePreview).X - edge) < 0.5) &&
               NotePreview.CodeBlockFrames.All(frame => Math.Abs(frame.TranslatePoint(new Point(), NotePreview).X - edge) < 0.5),
               "single and multiline commands share one left edge");
        await ConfirmRenderedSurface(NoteEditorSurface, "typography-preview");
        var inkInsets = new List<object>();
        // Each frame is captured without a white backing, so the alpha test below finds only
        // opaque ink.
        foreach (Border frame in NotePreview.InlineCodeFrames.Concat<Border>(NotePreview.CodeBlockFrames))
        {
            var dpi = VisualTreeHelper.GetDpi(frame);
            int width = (int)Math.Ceiling(frame.ActualWidth * dpi.DpiScaleX);
            int height = (int)Math.Ceiling(frame.ActualHeight * dpi.DpiScaleY);
            var bitmap = new RenderTargetBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            var drawing = new DrawingVisual();
            using (DrawingContext dc = drawing.RenderOpen())
                dc.DrawRectangle(new VisualBrush(frame) { Stretch = Stretch.Fill }, null,
                                 new Rect(0, 0, frame.ActualWidth, frame.ActualHeight));
            bitmap.Render(drawing);
            byte[] pixels = new byte[width * height * 4];
            bitmap.CopyPixels(pixels, width * 4, 0);
            int interiorTop = height, interiorBottom = -1;
            // Rows are scanned while skipping 3 pixels at the top and bottom and 5 at the sides.
            // The break leaves only the inner loop, so interiorTop keeps the first row with ink
            // and interiorBottom the last. For example, with height 30 and ink on rows 9 to 20,
            // the insets are 9 - 1 = 8 and 30 - 2 - 20 = 8.
            for (int y = 3; y < height - 3; y++) for (int x = 5; x < width - 5; x++)
            {
                int i = (y * width + x) * 4;
                if (pixels[i + 3] > 240 && pixels[i + 2] < 130 && pixels[i + 1] < 140 && pixels[i] < 155)
                {
                    interiorTop = Math.Min(interiorTop, y);
                    interiorBottom = y;
                    break;
                }
            }
            int topInset = interiorTop - 1, bottomInset = height - 2 - interiorBottom;
            // When no ink is found, interiorBottom stays -1 and is below interiorTop, so the check
            // fails instead of comparing meaningless insets.
            Expect(interiorBottom >= interiorTop && Math.Abs(topInset - bottomInset) <= 2,
                   "rendered code ink is vertically centered within two physical pixels");
            // The insets are recorded with the vertical DPI so results can be compared across
            // display scales.
            inkInsets.Add(new { topInset, bottomInset, dpi = dpi.PixelsPerInchY });
        }
        File.WriteAllText(Path.Combine(output, "code-ink-insets.json"), JsonSerializer.Serialize(inkInsets,
            new JsonSerializerOptions { WriteIndented = true }));

        SwitchSection(false);
        SelectView("all", 1);
        var task = new TaskItem { Title = "Проверить оформление", ListId = 1, Description = "Обычный текст редактора\r\n- [x] Единый шрифт\r\n- [ ] Проверить отступы" };
        task.Id = store.SaveTask(task);
        // The task is loaded into the editor before the list refresh so that TaskText holds its
        // document.
        LoadTask(task.Id);
        RefreshTasks(false);
        Expect(TaskText.Document.FontFamily.Source == UiTheme.NoteFont.Source &&
               TaskText.Document.FontSize == 15 &&
               TaskText.Document.FontWeight == FontWeights.Normal &&
               TaskText.Document.LineHeight == 24,
               "task document explicitly matches the note body role");
        // This picks the first paragraph whose inline checkbox is checked, which comes from the
        // ticked checklist line. First throws if no such paragraph exists.
        Paragraph taskParagraph = TaskText.Document.Blocks.OfType<Paragraph>().First(p =>
            p.Inlines.OfType<InlineUIContainer>().Any(c => c.Child is CheckBox { IsChecked: true }));
        // The paragraph itself must have no decorations, while each of its runs must be struck
        // through, so only the text is crossed out.
        Expect(taskParagraph.TextDecorations is null && taskParagraph.Inlines.OfType<Run>().All(r =>
            r.TextDecorations == TextDecorations.Strikethrough),
               "completion strikes only checklist text and never the checkbox");
        Expect(TaskText.Padding == NotePreview.Padding, "task and note editor page insets match");
        // The task editor surface is looked up by name inside the pane returned by EnsureTaskPane.
        await ConfirmRenderedSurface((FrameworkElement)EnsureTaskPane().FindName("TaskEditorSurface"), "typography-task");

        ShowPasswords(this, new RoutedEventArgs());
        // The password pane's check names are appended to this audit's list and are reported in
        // the same file.
        checks.AddRange(passwordPane.AuditTypographyFields());
        File.WriteAllText(Path.Combine(output, "editor-typography.json"), JsonSerializer.Serialize(new
        {
            ok = true,
            monospaceSource = glyphTypeface.FontUri.ToString(),
            commandSize = 15.0, bodyWeight = 400, bodySize = 15.0, checks
        }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
