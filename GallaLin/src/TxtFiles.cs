namespace GallaLin;

/// <summary>
/// Plain-text import and export of notes. Text is kept exactly, line breaks included; files are
/// written as UTF-8 without a byte order mark.
/// </summary>
internal static class TxtFiles
{
    private const int MaxBytes = 1024 * 1024;

    /// <summary>
    /// A byte order mark picks UTF-8 or UTF-16. Without one the file is strict UTF-8, or Windows-1251
    /// when legacyCp1251 is set; bytes that are not valid UTF-8 throw DecoderFallbackException.
    /// </summary>
    public static string Read(string path, bool legacyCp1251 = false)
    {
        if (new FileInfo(path).Length > MaxBytes) throw new InvalidDataException("Файл больше 1 МиБ.");
        var bytes = File.ReadAllBytes(path);
        Encoding encoding;
        var skip = 0;
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) { encoding = new UTF8Encoding(false, true); skip = 3; }
        else if (bytes is [0xFF, 0xFE, ..]) { encoding = new UnicodeEncoding(false, false, true); skip = 2; }
        else if (bytes is [0xFE, 0xFF, ..]) { encoding = new UnicodeEncoding(true, false, true); skip = 2; }
        else if (legacyCp1251) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); encoding = Encoding.GetEncoding(1251); }
        else encoding = new UTF8Encoding(false, true);
        return encoding.GetString(bytes, skip, bytes.Length - skip);
    }

    public static void Export(string path, string text) => File.WriteAllText(path, text, new UTF8Encoding(false));

    /// <summary>
    /// A file name from a note title: characters Windows forbids become '_', and an empty result
    /// becomes «Заметка».
    /// </summary>
    public static string SafeName(string title)
    {
        var name = new string(title.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (name.Length > 100) name = name[..100].TrimEnd();
        return name.Length == 0 ? "Заметка" : name;
    }
}
