/*
 * Parses JSON text strictly and writes it back indented or on one line, returning a result record
 * rather than throwing for limits and syntax errors. Blank or oversized input is rejected before
 * parsing, and the token is checked between the parse and write stages. Output goes into a
 * MemoryStream subclass that throws a private exception before exceeding 8 MiB, which becomes a
 * failure result. Syntax errors are converted from the reader's line number and byte position into
 * a character offset in the original string.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace GallaLin;

/// <summary>
/// Output is null on failure and in validate-only mode; Detail carries the exception message only
/// for syntax errors.
/// </summary>
internal sealed record JsonUtilityResult(
    bool Success, string? Output, string Message,
    int ErrorOffset = -1, string? Detail = null);

internal static class JsonUtility
{
    /// <summary>
    /// 2,097,152 characters; the pane also uses it to bound file size.
    /// </summary>
    internal const int MaximumCharacters = 2 * 1024 * 1024;

    internal static JsonUtilityResult Process(string text, bool compact, int indent,
        CancellationToken cancellation = default, bool validateOnly = false)
    {
        if (text.Length > MaximumCharacters)
            return new(false, null, "Максимальный размер — 2 млн символов.");
        if (string.IsNullOrWhiteSpace(text))
            return new(false, null, "Вставьте JSON или откройте файл.");
        // Cancellation is checked only between stages; the parse and write calls themselves run to
        // completion.
        cancellation.ThrowIfCancellationRequested();
        // Comments and trailing commas are syntax errors, and nesting deeper than 128 levels
        // throws JsonException, handled below like any other syntax error.
        try
        {
            using JsonDocument document = JsonDocument.Parse(text,
                new JsonDocumentOptions
                {
                    MaxDepth = 128,
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow
                });
            cancellation.ThrowIfCancellationRequested();
            if (validateOnly) return new(true, null, "Корректный JSON");
            using OutputBuffer output = new();
            // The writer is disposed, and so flushed, before the buffer is read; any indent other
            // than 4 is written as 2.
            using (Utf8JsonWriter writer = new(output, new JsonWriterOptions
            {
                Indented = !compact,
                IndentSize = indent == 4 ? 4 : 2,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                MaxDepth = 128
            }))
                document.WriteTo(writer);
            cancellation.ThrowIfCancellationRequested();
            // GetBuffer can return an array longer than the data, so decoding is bounded by
            // Length.
            return new(true,
                Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length),
                "Корректный JSON");
        }
        catch (OutputTooLarge)
        {
            return new(false, null, "Форматированный JSON слишком большой. Попробуйте «Сжать».");
        }
        catch (JsonException ex)
        {
            // LineNumber is zero-based, so the loop skips that many '\n' characters to find the
            // start of the failing line.
            int target = (int)(ex.LineNumber ?? 0);
            int start = 0;
            for (int line = 0; line < target; line++)
            {
                int next = text.IndexOf('\n', start);
                if (next < 0) break;
                start = next + 1;
            }
            int end = text.IndexOf('\n', start);
            if (end < 0) end = text.Length;
            byte[] bytes = Encoding.UTF8.GetBytes(text.AsSpan(start, end - start).ToString());
            // BytePositionInLine counts UTF-8 bytes; for the line ["я", ?] a byte position of 7
            // decodes to 6 characters, giving column 7 in the message and offset start + 6.
            int encodedOffset = (int)Math.Min(ex.BytePositionInLine ?? 0, bytes.Length);
            int column = Encoding.UTF8.GetCharCount(bytes, 0, encodedOffset);
            return new(false, null,
                $"Ошибка JSON · строка {target + 1}, столбец {column + 1}",
                Math.Min(text.Length, start + column), ex.Message);
        }
    }

    /// <summary>
    /// Thrown only by OutputBuffer to abort WriteTo once the size limit would be passed.
    /// </summary>
    private sealed class OutputTooLarge : Exception;

    private sealed class OutputBuffer : MemoryStream
    {
        private const int MaximumBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Runs before every write overload, so the stream never grows beyond 8,388,608 bytes.
        /// </summary>
        private void Check(int length)
        {
            if (Length + length > MaximumBytes) throw new OutputTooLarge();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Check(count); base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Check(buffer.Length); base.Write(buffer);
        }

        public override void WriteByte(byte value)
        {
            Check(1); base.WriteByte(value);
        }
    }
}
