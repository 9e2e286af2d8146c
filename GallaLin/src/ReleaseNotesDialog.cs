/*
 * Shows release notes for the running version. They come from the cached release when its version
 * equals the current one, and otherwise from a text file beside the executable. A second section
 * is added when the cache holds a newer version.
 */
using System.Windows;
using System.Windows.Controls;

namespace GallaLin;
internal sealed class ReleaseNotesDialog : FormDialog
{
    public ReleaseNotesDialog(Window owner, string folder) : base(owner, "Что нового", 560)
    {
        AppUpdate.Release? release = AppUpdate.ReadCached(folder);
        string notes = release is not null && Version.Parse(release.Version) == AppUpdate.Current ? release.Notes : LocalNotes();
        Label($"Версия {AppUpdate.Current}");
        Fields.Children.Add(new TextBlock { Text = notes, TextWrapping = TextWrapping.Wrap });
        if (release is not null && Version.Parse(release.Version) > AppUpdate.Current)
        {
            Label("Доступна версия " + release.Version);
            Fields.Children.Add(new TextBlock { Text = release.Notes, TextWrapping = TextWrapping.Wrap });
        }
        Action("Закрыть", Close, true);
        Finish(); EscapeClose();
    }
    private static string LocalNotes()
    {
        // A missing file throws an IOException subtype and falls back to the fixed text; other
        // exceptions, such as denied access, propagate.
        try { return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-notes.txt")); }
        catch (IOException) { return "Описание этой версии появится после проверки обновлений."; }
    }
}
