/*
 * Lets the user pick text or Markdown files, turns each readable file into a Note in the given
 * category, and imports the checked ones into the store. Choose runs the file picker, both from
 * the button and as soon as the dialog loads, and keeps the chosen paths. ReadFiles then rebuilds
 * the list from those paths. Each readable file gets a checkbox row paired with its Note in
 * `valid`, and each failing file gets a red error row. Toggling the encoding box re-runs ReadFiles
 * on the same paths, and the import action reads the checkbox states only when it is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace GallaLin;

internal sealed class TxtImportDialog : FormDialog
{
    private readonly Store store;
    private readonly long category;
    private readonly CheckBox legacy;
    private readonly TextBox preview;
    private readonly StackPanel fileRows = new();
    /// <summary>
    /// The last picked paths are kept so the encoding toggle can decode the same selection again
    /// without reopening the picker; the array is empty until the first confirmed pick.
    /// </summary>
    private string[] paths = [];
    /// <summary>
    /// Holds only the files that were read without an exception, so error rows can never be
    /// imported.
    /// </summary>
    private readonly List<(CheckBox Selected, Note Note)> valid = new();

    public TxtImportDialog(Window owner, Store store, long category) : base(owner, "Импорт TXT", 620)
    {
        this.store = store;
        this.category = category;
        Button choose = new() { Content = "Выбрать TXT-файлы…", Padding = new Thickness(9) };
        choose.Click += (_, _) => Choose();
        Fields.Children.Add(choose);
        legacy = Field("Кодировка файлов без BOM", new CheckBox { Content = "Windows-1251 (старые TXT)", IsChecked = false });
        // Every click rebuilds all rows from scratch, so any file the user had unchecked comes
        // back checked.
        legacy.Click += (_, _) => ReadFiles();
        Fields.Children.Add(new ScrollViewer
        {
            Content = fileRows,
            MaxHeight = 140,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        preview = Field("Предпросмотр выбранного файла", new TextBox
        {
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            Height = 180,
            TextWrapping = TextWrapping.NoWrap,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            AcceptsReturn = true
        });
        Action("Отмена", Close, false);
        Action("Импортировать выбранные", () =>
        {
            List<Note> imported = valid.Where(x => x.Selected.IsChecked == true).Select(x => x.Note).ToList();
            // With nothing checked the action throws before touching the store, so DialogResult
            // stays unset and the dialog remains open.
            if (imported.Count == 0) throw new ArgumentException("Выберите хотя бы один корректный файл.");
            store.ImportNotes(imported);
            DialogResult = true;
        }, false);
        Finish();
        EscapeClose();
        // Opening the picker on load means cancelling it straight away leaves an empty list, and
        // the user can reopen it with the button.
        Loaded += (_, _) => Choose();
    }

    private void Choose()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Импорт TXT",
            Filter = "Текст и Markdown (*.txt;*.md)|*.txt;*.md",
            Multiselect = true
        };
        // A cancelled picker keeps the previous paths and rows unchanged.
        if (dialog.ShowDialog(this) != true) return;
        paths = dialog.FileNames;
        ReadFiles();
    }

    private void ReadFiles()
    {
        // All three are cleared first, so each call shows only the current paths decoded with the
        // current encoding choice.
        valid.Clear();
        fileRows.Children.Clear();
        preview.Clear();
        foreach (string path in paths)
        {
            try
            {
                string text = TxtFiles.Read(path, legacy.IsChecked == true);
                string title = System.IO.Path.GetFileNameWithoutExtension(path);
                // Long file names are cut to their first 200 characters; a 250-character name
                // keeps characters 0–199.
                if (title.Length > 200) title = title[..200];
                Note note = new() { Title = title, Text = text, CategoryId = category };
                CheckBox selected = new()
                {
                    Content = System.IO.Path.GetFileName(path) + " · " + new System.IO.FileInfo(path).Length + " байт",
                    IsChecked = true,
                    Margin = new Thickness(0, 5, 0, 5)
                };
                // Each handler captures this iteration's `text`, so focusing, hovering or clicking
                // a row previews that row's own file.
                selected.GotKeyboardFocus += (_, _) => preview.Text = text;
                selected.MouseEnter += (_, _) => preview.Text = text;
                selected.Click += (_, _) => preview.Text = text;
                fileRows.Children.Add(selected);
                valid.Add((selected, note));
                // The first readable file is previewed automatically.
                if (valid.Count == 1) preview.Text = text;
            }
            catch (Exception exception)
            {
                fileRows.Children.Add(new TextBlock
                {
                    Text = System.IO.Path.GetFileName(path) + ": " + (exception is System.Text.DecoderFallbackException ? "Неверная кодировка. Попробуйте Windows-1251." : exception.Message),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brushes.Firebrick,
                    Margin = new Thickness(0, 5, 0, 5)
                });
            }
        }
    }
}
