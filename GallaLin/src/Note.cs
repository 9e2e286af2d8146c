using System.ComponentModel;

namespace GallaLin;

public sealed class Note
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public long CategoryId { get; set; }
    public string Text { get; set; } = "";
    public long Created { get; set; }
    public long Updated { get; set; }
}

/// <summary>
/// A note's card in the list. It stays the same object while its title, time and icon change, so
/// the list keeps its selection.
/// </summary>
public sealed class NoteSummary(long id, string title, long categoryId, string preview, long updated, string icon) : INotifyPropertyChanged
{
    public long Id { get; } = id;
    public string Title { get; private set; } = title;
    public long CategoryId { get; } = categoryId;
    public string Preview { get; private set; } = preview;
    public long Updated { get; private set; } = updated;
    public string Icon { get; private set; } = icon;
    /// <summary>
    /// The title, else the first line of the text; a stored «Без названия» counts as no title.
    /// </summary>
    public string DisplayTitle => !string.IsNullOrWhiteSpace(Title) && Title != "Без названия" ? Title.Trim()
        : Preview.Split('\r', '\n')[0].Trim() is { Length: > 0 } line ? line : "Без названия";
    public event PropertyChangedEventHandler? PropertyChanged;

    public void ShowTitle(string title, string? text)
    {
        Title = title;
        if (text is not null) Preview = text.Length > 200 ? text[..200] : text;
        Changed(nameof(Title), nameof(Preview), nameof(DisplayTitle));
    }
    public void ShowSaved(long updated) { Updated = updated; Changed(nameof(Updated)); }
    public void ShowIcon(string key) { Icon = key; Changed(nameof(Icon)); }
    private void Changed(params string[] names) { foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
}
