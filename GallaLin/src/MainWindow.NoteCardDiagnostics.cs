/*
 * Self-checks for how note cards show their titles and lay out. The first method tests the title
 * fallback rules, saves a note and reads it back through the store, checks row height and
 * centering at two window widths, and then writes a PNG snapshot and a JSON list of the passed
 * checks. The second method builds its own Application, Store and window under the output folder,
 * runs the controls diagnostics and turns any exception into failure.txt with exit code 1.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace GallaLin;

public partial class MainWindow
{
    private int RunNoteCardDiagnostics(string output)
    {
        var checks = new List<string>();
        // Assert throws on the first failure, so checks only ever holds PASS entries and the JSON
        // file is written only when every check passed.
        void Assert(bool condition, string name) => checks.Add(condition ? "PASS: " + name : throw new InvalidOperationException("FAIL: " + name));
        // Every argument except title and text is fixed, so each assertion below varies only those
        // two inputs.
        static NoteSummary Summary(string title, string text) => new(-1, title, 1, text, GallaLin.Dates.Now, "note");
        Assert(Summary("Название", "Текст\nПродолжение").DisplayTitle == "Название", "explicit title wins over body");
        Assert(Summary("", "Первая\r\nВторая").DisplayTitle == "Первая", "CRLF first line fallback");
        Assert(Summary("  ", "Первая\nВторая").DisplayTitle == "Первая", "LF first line fallback");
        Assert(Summary("Без названия", "Первая\rВторая").DisplayTitle == "Первая", "legacy placeholder and CR first line fallback");
        // A leading newline leaves the first line empty, and the placeholder must win over the
        // non-empty second line.
        Assert(Summary("", "\nВторая").DisplayTitle == "Без названия", "empty first line does not borrow following lines");
        Assert(Summary("", "").DisplayTitle == "Без названия", "empty note has readable fallback");
        var persisted = new Note { Title = "", Text = "Первая строка\r\nВторая строка", CategoryId = 1 };
        store.SaveNote(persisted);
        try
        {
            var fromDatabase = store.Notes(null, "").First(note => note.Id == persisted.Id);
            // The finally block deletes the saved note even if this assertion throws, so the store
            // is not left with a test note.
            Assert(fromDatabase.DisplayTitle == "Первая строка", "SQLite summary preserves first line after save");
        }
        finally { store.DeleteNote(persisted.Id); }

        // List source, selection and width are restored in the finally block, so the window
        // returns to its prior state on success or failure.
        var previousItems = NoteRows.ItemsSource; var previousSelection = NoteRows.SelectedItem; var originalWidth = Width; refreshing = true;
        try
        {
            // First throws unless the store already holds a note with this exact title.
            var selectedSummary = store.Notes(null, "").First(note => note.Title == "Нижняя тестовая заметка");
            var summaries = new[]
            {
                Summary("План работы", "Текст, который не выводится"),
                new NoteSummary(-2, "", 1, "Первая строка без заголовка\nСкрытая вторая строка", GallaLin.Dates.Now, "note"),
                selectedSummary
            };
            NoteRows.ItemsSource = summaries; NoteRows.SelectedItem = selectedSummary;
            foreach (var width in new[] { 720d, 1100d })
            {
                // UpdateLayout forces measure and arrange, so ActualHeight, positions and item
                // containers reflect the new width before they are read.
                Width = width; UpdateLayout();
                for (int i = 0; i < summaries.Length; i++)
                {
                    var row = (ListBoxItem)NoteRows.ItemContainerGenerator.ContainerFromIndex(i);
                    var elements = Descendants<FrameworkElement>(row).ToArray();
                    Assert(Math.Abs(row.ActualHeight - 52) < .1,
                        "compact 52 DIP row at width " + width);
                    Assert(elements.OfType<TextBlock>().Count() == 2,
                        "only title and timestamp are rendered at width " + width);
                    foreach (var name in new[] { "CardIcon", "CardTitle", "CardDate" })
                    {
                        var item = elements.Single(element => element.Name == name);
                        // The element's left-middle point is mapped into row coordinates; with a
                        // 52 DIP row its center must fall within 1 DIP of 26.
                        var center = item.TranslatePoint(new Point(0, item.ActualHeight / 2), row).Y;
                        Assert(Math.Abs(center - row.ActualHeight / 2) <= 1,
                            name + " vertically centered at width " + width);
                    }
                }
            }
            Width = originalWidth; UpdateLayout();
            // At 96 DPI one pixel equals one DIP, so the bitmap matches the window's truncated
            // actual size.
            var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(Path.Combine(output, "note-cards-preview.png")); encoder.Save(file);
        }
        finally { Width = originalWidth; NoteRows.ItemsSource = previousItems; NoteRows.SelectedItem = previousSelection; refreshing = false; }
        File.WriteAllText(Path.Combine(output, "note-card-results.json"), JsonSerializer.Serialize(checks, new JsonSerializerOptions { WriteIndented = true }));
        return checks.Count;
    }

    internal static int RunNoteControlsTest(string output, bool styleOnly = false, bool testClipboard = true)
    {
        Directory.CreateDirectory(output);
        // OnExplicitShutdown keeps the application alive when the window closes; the finally block
        // shuts it down explicitly.
        var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        using var store = new Store(Path.Combine(output, "data"));
        var window = new MainWindow(store, null, null, true);
        window.Reveal();
        // Returns 0 on success and 1 on any exception, with the full exception text saved to
        // failure.txt.
        try { window.RunNoteControlsDiagnostics(output, styleOnly, testClipboard); return 0; }
        catch (Exception ex) { File.WriteAllText(Path.Combine(output, "failure.txt"), ex.ToString()); return 1; }
        finally { window.exiting = true; window.Close(); application.Shutdown(); }
    }
}
