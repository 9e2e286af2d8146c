/*
 * Exercises the app's logic through its static entry points: Markdown rendering to styled text,
 * text-file import and export, update manifest and installer checks, saved window placement, the
 * diagnostics run and the password generator. The field initialiser gives each test a fresh
 * temporary folder, because xUnit builds one instance per test. Dispose removes that folder with
 * everything written into it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GallaLin;

namespace GallaLin.Tests;

/// <summary>
/// The logic without UI under notes, startup and updates.
/// </summary>
public sealed class CoreTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("gallalin-core-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void MarkdownRendersHeadingsChecklistsEmphasisLinksAndCode()
    {
        // Render drops the markup and returns plain text with style ranges given as offsets into
        // that text. Checklist items become ballot-box characters, only the link label stays, and
        // text inside a code fence is kept as written, asterisks included.
        var view = NoteFormatting.Render("# План\r\n- [ ] Купить\r\n- [x] Готово\r\n**жирный** и [сайт](https://notes.example)\r\n```\r\n**как есть**\r\n```");
        Assert.Equal("План\r\n☐ Купить\r\n☑ Готово\r\nжирный и сайт\r\n**как есть**", view.Text);
        Assert.Contains(view.Styles, s => s.Heading == 1 && view.Text.Substring(s.Start, s.Length) == "План");
        Assert.Contains(view.Styles, s => s.Bold && s.Heading == 0 && view.Text.Substring(s.Start, s.Length) == "жирный");
        // The expected address ends in a slash that the source lacks, so the style holds a
        // normalised address rather than the raw text.
        Assert.Contains(view.Styles, s => s.Url == "https://notes.example/" && view.Text.Substring(s.Start, s.Length) == "сайт");
        Assert.Contains(view.Styles, s => s.CodeBlock == 1 && view.Text.Substring(s.Start, s.Length) == "**как есть**");
    }

    [Fact]
    public void MarkdownLinkTakesOnlyItsOwnLabelAndWholeAddress()
    {
        // Brackets not followed by an address stay literal. The underscores in my_file and in the
        // bare address start no italics, and the bare address is linked as a whole, its last
        // segment included.
        var view = NoteFormatting.Render("[заметка] и [сайт](https://notes.example)\r\nmy_file: https://notes.example/a_b");
        Assert.Equal("[заметка] и сайт\r\nmy_file: https://notes.example/a_b", view.Text);
        Assert.Equal(["сайт", "https://notes.example/a_b"], view.Styles.Where(s => s.Url != null).Select(s => view.Text.Substring(s.Start, s.Length)));
        Assert.DoesNotContain(view.Styles, s => s.Italic);
    }

    [Fact]
    public void MarkdownRendersTables()
    {
        // The separator row disappears and cells are joined by tabs. Rows counts the header row
        // too, and the colons in the separator row give left and right alignment.
        var view = NoteFormatting.Render("| A | B |\n|:---|---:|\n| 1 | **2** |\nтекст");
        Assert.Equal("A\tB\r\n1\t2\r\nтекст", view.Text);
        var table = view.Styles[0].Table!;
        Assert.Equal((2, "left", "right"), (table.Rows.Count, table.Alignments[0], table.Alignments[1]));
    }

    [Fact]
    public void TxtFilesReadEveryEncodingAndExportWithoutBom()
    {
        var path = Path.Combine(folder, "note.txt");
        // Leading spaces, a tab, quotes, backslashes and Cyrillic must round-trip unchanged. A
        // space as the first byte shows that Export writes no byte order mark.
        const string text = "  nginx -t\r\n\tpath=\"C:\\cfg\"\r\nПривет\r\n";
        TxtFiles.Export(path, text);
        Assert.Equal(text, TxtFiles.Read(path));
        Assert.Equal((byte)' ', File.ReadAllBytes(path)[0]);
        foreach (var encoding in new Encoding[] { new UTF8Encoding(true), new UnicodeEncoding(false, true), new UnicodeEncoding(true, true) })
        {
            File.WriteAllText(path, text, encoding);
            Assert.Equal(text, TxtFiles.Read(path));
        }
        // The provider must be registered before GetEncoding(1251) works on .NET. Bytes in that
        // code page are not valid UTF-8, so Read throws by default; passing true lets it decode
        // the file back to the same text.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        File.WriteAllText(path, "Команды", Encoding.GetEncoding(1251));
        Assert.Throws<DecoderFallbackException>(() => TxtFiles.Read(path));
        Assert.Equal("Команды", TxtFiles.Read(path, true));
        // A file one byte over 1 MiB is refused, whatever its content.
        File.WriteAllBytes(path, new byte[1024 * 1024 + 1]);
        Assert.Throws<InvalidDataException>(() => TxtFiles.Read(path));
    }

    /// <summary>
    /// Characters a file name cannot hold become underscores. A title of only dots and spaces falls
    /// back to the default name.
    /// </summary>
    [Theory]
    [InlineData("План: a/b?", "План_ a_b_")]
    [InlineData(" ... ", "Заметка")]
    public void TxtFilesMakeSafeNames(string title, string expected) => Assert.Equal(expected, TxtFiles.SafeName(title));

    [Fact]
    public void UpdateManifestWithAForeignSignatureIsRefused()
    {
        // The payload is signed with a freshly made RSA key, not the one the app checks against.
        // Parse must refuse it even though the manifest itself is well formed.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new AppUpdate.Release("2.0.0", new string('a', 64), 10, ""));
        using var rsa = RSA.Create(3072);
        var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature) });
        var error = Assert.Throws<InvalidDataException>(() => AppUpdate.Parse(manifest));
        Assert.Equal("Подпись обновления не совпадает.", error.Message);
        // A manifest of 131073 zero bytes, one past 128 KiB, is refused as well.
        Assert.Throws<InvalidDataException>(() => AppUpdate.Parse(new byte[131073]));
    }

    [Fact]
    public async Task InstallerIsVerifiedBySizeAndHash()
    {
        var path = Path.Combine(folder, "setup.exe");
        var bytes = Encoding.UTF8.GetBytes("installer body");
        File.WriteAllBytes(path, bytes);
        // Convert.ToHexString gives upper-case hex of the SHA-256. Flipping one bit below must
        // make the same release fail.
        var release = new AppUpdate.Release("2.0.0", Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length, "");
        Assert.True(await AppUpdate.VerifyInstaller(path, release, default));
        bytes[0] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.False(await AppUpdate.VerifyInstaller(path, release, default));
        Assert.False(await AppUpdate.VerifyInstaller(path, release with { Size = bytes.Length + 1 }, default));
    }

    /// <summary>
    /// Each value is five comma-separated numbers. A negative field is accepted, but a zero third
    /// field, a NaN or a missing field makes Parse return null. Anything that parses must serialise
    /// back to the identical string.
    /// </summary>
    [Theory]
    [InlineData("10,-20,1100,740,1.5", true)]
    [InlineData("10,20,0,740,1", false)]
    [InlineData("10,20,1100,740,NaN", false)]
    [InlineData("10,20,1100,740", false)]
    public void StartupPlacementParsesOnlyItsOwnFormat(string value, bool valid)
    {
        var placement = StartupPlacement.Parse(value);
        Assert.Equal(valid, placement is not null);
        if (placement is { } parsed) Assert.Equal(value, parsed.Serialize());
    }

    [Fact]
    public void ProductivityDiagnosticsPassOnAFreshFolder()
    {
        // Run returns 0 and writes productivity-results.json into the folder it is given.
        Assert.Equal(0, ProductivityDiagnostics.Run(folder));
        Assert.Contains("\"ok\": true", File.ReadAllText(Path.Combine(folder, "productivity-results.json")));
    }

    [Fact]
    public void GeneratorHonoursItsOptions()
    {
        // Twelve characters are drawn from lower-case letters and digits, with look-alikes
        // removed. The test expects a digit on every run, so each enabled class is guaranteed to
        // appear.
        var options = new GeneratorOptions(12, Upper: false, Lower: true, Digits: true, Symbols: false, ExcludeAmbiguous: true);
        var password = PasswordGenerator.Generate(options);
        Assert.Equal(12, password.Length);
        Assert.All(password, c => Assert.True(char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c)));
        Assert.Contains(password, char.IsAsciiDigit);
        Assert.DoesNotContain(password, c => "0O1Il|".Contains(c));
        // Phrase mode joins the words with hyphens. Having no character class, or a length of 7,
        // is refused.
        Assert.Equal(7, PasswordGenerator.Generate(options with { Phrase = true, Words = 7 }).Split('-').Length);
        Assert.Throws<ArgumentException>(() => PasswordGenerator.Generate(options with { Lower = false, Digits = false }));
        Assert.Throws<ArgumentException>(() => PasswordGenerator.Validate(options with { Length = 7 }));
        // Save creates the missing passwords folder. Load replaces a stored length of 3 with 24.
        var path = Path.Combine(folder, "passwords", "generator.json");
        PasswordGenerator.Save(path, options);
        Assert.Equal(options, PasswordGenerator.Load(path));
        File.WriteAllText(path, "{\"Length\":3}");
        Assert.Equal(24, PasswordGenerator.Load(path).Length);
    }
}
