/*
 * Converts text both ways for two kinds: URL percent encoding, and JSON against PHP's serialize
 * format. Apply is the only entry point: it caps the input size, picks the direction, and turns
 * every TransformError into a failed result with a message and, when known, the character offset.
 * JSON → PHP validates with JsonUtility, parses with JsonDocument and walks the tree with
 * WritePhp. PHP → JSON parses with the recursive ReadPhp into null, bool, long, double, string or
 * a list of key/value pairs, and WriteJson renders that tree. The token is checked in every loop
 * and recursion step; a cancel escapes as OperationCanceledException, which neither catch block
 * takes.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace GallaLin;

/// <summary>
/// Url selects percent encoding and decoding; Php selects conversion between JSON and PHP
/// serialize.
/// </summary>
internal enum TextTransformKind { Url, Php }

/// <summary>
/// URL encoding as PHP's urlencode (form) and rawurlencode, and PHP serialize ↔ JSON. Forward
/// encodes or serializes; reverse decodes or unserializes. Form matters only for URL.
/// </summary>
internal static class TextTransforms
{
    /// <summary>
    /// Limits nesting for both parsers: the JsonDocument MaxDepth, and the array depth in ReadPhp,
    /// so very deep input stops with an error instead of recursing without bound.
    /// </summary>
    private const int MaximumDepth = 128;

    /// <summary>
    /// Returns a result rather than throwing for bad input: success flag, output text, status
    /// message and, for located errors, the zero-based offset. The form flag is read only on the
    /// URL path.
    /// </summary>
    internal static TextTransformResult Apply(TextTransformKind kind, string input, bool reverse, bool form,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The same size limit JsonUtility applies, checked before any work so that oversized input
        // fails at once.
        if (input.Length > JsonUtility.MaximumCharacters)
            return new(false, "", "Максимум — 2 млн символов.");
        try
        {
            if (kind == TextTransformKind.Url)
                return reverse
                    ? new(true, UrlDecode(input, form, token), "URL декодирован")
                    : new(true, UrlEncode(input, form, token), "URL закодирован");
            if (reverse) return new(true, PhpToJson(input, token), "PHP serialized → JSON");
            // JsonUtility reports JSON syntax errors with their offset in the input.
            JsonUtilityResult json = JsonUtility.Process(input, true, 2, token, validateOnly: true);
            if (!json.Success) return new(false, "", json.Message, json.ErrorOffset);
            using JsonDocument document = JsonDocument.Parse(input, new JsonDocumentOptions { MaxDepth = MaximumDepth });
            StringBuilder output = new();
            WritePhp(output, document.RootElement, token);
            return new(true, output.ToString(), "JSON → PHP serialized");
        }
        catch (TransformError error)
        {
            // The stored offset is zero-based, and the message shows it one-based: offset 4 is
            // reported as "символ 5". The raw offset still goes into the result.
            return new(false, "", error.Offset < 0 ? error.Message : $"{error.Message} · символ {error.Offset + 1}",
                error.Offset);
        }
        catch (InvalidOperationException)
        {
            // JsonElement refuses to read an escaped lone surrogate such as "\ud800".
            return new(false, "", "JSON содержит одиночный суррогат UTF-16");
        }
    }

    /// <summary>
    /// Used only inside this class to abort a transform; Apply catches it. An offset of -1 means
    /// the error has no position in the input.
    /// </summary>
    private sealed class TransformError(string message, int offset = -1) : Exception(message)
    {
        internal int Offset { get; } = offset;
    }

    /// <summary>
    /// Letters, digits and -_. stay; raw mode also keeps ~. Form mode gives a space as +.
    /// </summary>
    private static string UrlEncode(string input, bool form, CancellationToken token)
    {
        StringBuilder output = new(input.Length);
        // Four bytes is the longest UTF-8 encoding of one Unicode scalar, so one buffer serves
        // every rune.
        Span<byte> bytes = stackalloc byte[4];
        int at = 0;
        while (at < input.Length)
        {
            token.ThrowIfCancellationRequested();
            // Reading whole runes keeps a surrogate pair together; a lone surrogate throws with
            // its offset instead of being encoded as a replacement character.
            Rune rune = ReadRune(input, at);
            // Examples: "é" (U+00E9) becomes "%C3%A9"; a space becomes "+" in form mode and "%20"
            // in raw mode; "~" is kept in raw mode and becomes "%7E" in form mode.
            if (rune.IsAscii && (char.IsAsciiLetterOrDigit((char)rune.Value) || rune.Value is '-' or '_' or '.'
                || (!form && rune.Value == '~')))
                output.Append((char)rune.Value);
            else if (form && rune.Value == ' ')
                output.Append('+');
            else
                foreach (byte value in bytes[..rune.EncodeToUtf8(bytes)])
                    output.Append('%').Append(value.ToString("X2", CultureInfo.InvariantCulture));
            // Advances by one char, or by two for a surrogate pair.
            at += rune.Utf16SequenceLength;
        }
        return output.ToString();
    }

    /// <summary>
    /// Every %XX must be complete and the bytes must be UTF-8. Each byte remembers the index of
    /// its source, so an error points to the percent sequence that starts the bad bytes.
    /// </summary>
    private static string UrlDecode(string input, bool form, CancellationToken token)
    {
        // Three bytes per input char is an upper bound: a %XX gives one byte for three chars, a
        // BMP char at most three bytes, and a surrogate pair four bytes for two chars. The source
        // array runs parallel to the bytes and holds each byte's input index.
        byte[] bytes = new byte[input.Length * 3];
        int[] source = new int[bytes.Length];
        int count = 0;
        int at = 0;
        while (at < input.Length)
        {
            token.ThrowIfCancellationRequested();
            if (input[at] == '%')
            {
                // Needs two characters after the percent sign, so "%4" at the end of the input
                // fails. AllowHexSpecifier takes upper or lower case digits and no sign or spaces,
                // and the parsed byte is written straight into the buffer.
                if (at + 2 >= input.Length || !byte.TryParse(input.AsSpan(at + 1, 2), NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out bytes[count]))
                    throw new TransformError("Неверная %-последовательность", at);
                // A percent byte points back to its '%', which is what an error reports.
                source[count++] = at;
                at += 3;
                continue;
            }
            // '+' is a space only in form mode; raw mode keeps it as a literal plus. Plain
            // characters are re-encoded to UTF-8 so that mixed input such as "a%C3%A9" decodes as
            // one byte stream.
            Rune rune = form && input[at] == '+' ? new Rune(' ') : ReadRune(input, at);
            int length = rune.EncodeToUtf8(bytes.AsSpan(count));
            // Every byte of a multi-byte character points to that character's index.
            source.AsSpan(count, length).Fill(at);
            count += length;
            at += rune.Utf16SequenceLength;
        }
        // A UTF-8 byte never yields more than one UTF-16 char, so count chars is enough room.
        char[] chars = new char[count];
        // The false argument turns off replacement, so the first invalid or incomplete sequence
        // stops decoding; read is then the index of that sequence's first byte. For example, a
        // lone "%C3" is incomplete, and the error points at its '%'.
        if (Utf8.ToUtf16(bytes.AsSpan(0, count), chars, out int read, out int written, false) != OperationStatus.Done)
            throw new TransformError("Декодированные байты не являются UTF-8", source[read]);
        return new string(chars, 0, written);
    }

    /// <summary>
    /// Decodes the one scalar at the given index. It is shared by encoding, decoding and PHP string
    /// length counting, so a lone surrogate is reported the same way everywhere.
    /// </summary>
    private static Rune ReadRune(string text, int at)
    {
        if (Rune.DecodeFromUtf16(text.AsSpan(at), out Rune rune, out _) != OperationStatus.Done)
            throw new TransformError("Одиночный суррогатный символ UTF-16", at);
        return rune;
    }

    /// <summary>
    /// JSON objects become PHP arrays. Keys that PHP would store as integers ("2", but not "01")
    /// are written as i:, as PHP's json_decode and serialize do.
    /// </summary>
    private static void WritePhp(StringBuilder output, JsonElement element, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        switch (element.ValueKind)
        {
            case JsonValueKind.Null:
                output.Append("N;");
                break;
            case JsonValueKind.True:
            case JsonValueKind.False:
                output.Append(element.GetBoolean() ? "b:1;" : "b:0;");
                break;
            case JsonValueKind.String:
                string text = element.GetString()!;
                // PHP's length counts UTF-8 bytes, not chars: "é" is written as s:2:"é";. The text
                // is not escaped, because the reader finds the end from the length rather than
                // from the quote.
                output.Append(CultureInfo.InvariantCulture, $"s:{Encoding.UTF8.GetByteCount(text)}:\"{text}\";");
                break;
            case JsonValueKind.Number:
                // A number with a fraction or exponent is a PHP float. An integer must fit in int64,
                // and is never rounded to a float.
                if (element.GetRawText().AsSpan().IndexOfAny('.', 'e', 'E') >= 0)
                {
                    // Values outside the finite double range, such as 1e400, are refused rather
                    // than written as INF.
                    if (!element.TryGetDouble(out double real) || !double.IsFinite(real))
                        throw new TransformError("Число вне диапазона PHP float: " + element.GetRawText());
                    output.Append("d:").Append(PhpFloat(real)).Append(';');
                }
                else if (element.TryGetInt64(out long integer))
                    output.Append(CultureInfo.InvariantCulture, $"i:{integer};");
                else
                    throw new TransformError("Целое число вне диапазона PHP int (64 бита): " + element.GetRawText());
                break;
            case JsonValueKind.Array:
                // A JSON array gets consecutive integer keys: [true,null] becomes
                // a:2:{i:0;b:1;i:1;N;}.
                output.Append(CultureInfo.InvariantCulture, $"a:{element.GetArrayLength()}:{{");
                int index = 0;
                foreach (JsonElement item in element.EnumerateArray())
                {
                    output.Append(CultureInfo.InvariantCulture, $"i:{index++};");
                    WritePhp(output, item, token);
                }
                output.Append('}');
                break;
            // Only objects reach this branch, because a parsed document holds no Undefined
            // elements. Properties are enumerated once for the header count and again for the
            // body.
            default:
                output.Append(CultureInfo.InvariantCulture, $"a:{element.EnumerateObject().Count()}:{{");
                // JsonDocument keeps repeated property names, but a PHP array cannot hold the same
                // key twice, so a repeat is an error and never silently overwrites.
                HashSet<string> keys = new(StringComparer.Ordinal);
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    if (!keys.Add(property.Name))
                        throw new TransformError("Повторяющийся ключ JSON: " + property.Name);
                    // A key becomes i: only when it reads back unchanged: "2" gives i:2 and "-3"
                    // gives i:-3, while "01", "+5" and "-0" fail the round-trip and stay strings.
                    // A key beyond the long range fails TryParse and also stays a string.
                    if (long.TryParse(property.Name, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long key)
                        && key.ToString(CultureInfo.InvariantCulture) == property.Name)
                        output.Append(CultureInfo.InvariantCulture, $"i:{key};");
                    else
                        output.Append(CultureInfo.InvariantCulture,
                            $"s:{Encoding.UTF8.GetByteCount(property.Name)}:\"{property.Name}\";");
                    WritePhp(output, property.Value, token);
                }
                output.Append('}');
                break;
        }
    }

    /// <summary>
    /// The shortest round-trip digits, laid out as PHP's serialize does: 1, 0.5, 1.0E+25, 1.0E-5.
    /// </summary>
    private static string PhpFloat(double value)
    {
        // Works on the absolute value and adds the sign at the end, so -0.0 gives "-0".
        string text = Math.Abs(value).ToString("R", CultureInfo.InvariantCulture);
        // The "R" text is either plain digits with an optional point or a mantissa followed by E
        // and a signed exponent, for example "1E-05".
        int e = text.IndexOf('E');
        string mantissa = e < 0 ? text : text[..e];
        int point = mantissa.IndexOf('.');
        string digits = mantissa.Replace(".", "");
        // decimals is the position of the decimal point after the first significant digit.
        int decimals = (point < 0 ? mantissa.Length : point)
            + (e < 0 ? 0 : int.Parse(text[(e + 1)..], CultureInfo.InvariantCulture));
        // Leading zeros move the point left: for "0.001" the digits are "0001" and decimals starts
        // at 1, then drops by 3 to -2.
        decimals -= digits.Length - digits.TrimStart('0').Length;
        // Once trimmed, digits holds only significant digits: "100" becomes "1" with decimals 3,
        // and the last branch below adds back "00".
        digits = digits.Trim('0');
        // Zero trims to nothing, and this case makes it print as "0".
        if (digits.Length == 0) { digits = "0"; decimals = 1; }
        // Exponent form is used outside -3..17. For 1e25, decimals is 26, giving "1.0E+25". For
        // 1e-5, "1E-05" gives decimals -4, giving "1.0E-5". For 0.001, decimals is -2, giving
        // "0.001". For 123.45, decimals is 3, giving "123.45".
        string body = decimals < -3 || decimals > 17
            ? $"{digits[0]}.{(digits.Length > 1 ? digits[1..] : "0")}E{(decimals > 0 ? "+" : "-")}{Math.Abs(decimals - 1)}"
            : decimals <= 0 ? "0." + new string('0', -decimals) + digits
            : digits.Length <= decimals ? digits + new string('0', decimals - digits.Length)
            : digits[..decimals] + "." + digits[decimals..];
        return (double.IsNegative(value) ? "-" : "") + body;
    }

    private static string PhpToJson(string input, CancellationToken token)
    {
        int at = 0;
        object? value = ReadPhp(input, ref at, 0, token);
        while (at < input.Length && char.IsWhiteSpace(input[at])) at++;
        if (at < input.Length) throw new TransformError("Лишние данные после значения PHP", at);
        using MemoryStream output = new();
        using (Utf8JsonWriter writer = new(output, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }))
            WriteJson(writer, value);
        // GetBuffer avoids a copy; only the first Length bytes are valid.
        return Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
    }

    /// <summary>
    /// Reads N; b: i: d: s: a: and nothing else. A PHP array is a list of key/value pairs whose
    /// keys are already JSON property names, so a repeated key is found here.
    /// </summary>
    private static object? ReadPhp(string text, ref int at, int depth, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        int start = at;
        // The '\0' marks the end of the input and falls through to the invalid-data error.
        char type = at < text.Length ? text[at] : '\0';
        if (type is 'O' or 'C' or 'R' or 'r' or 'S' or 'E')
            throw new TransformError("PHP-объекты, ссылки и бинарные строки не поддерживаются", start);
        // An 'N' not followed by ';' is not in the accepted letters below, so it also gives the
        // invalid-data error.
        if (type == 'N' && Skip(text, ref at, "N;")) return null;
        if (type is not ('b' or 'i' or 'd' or 's' or 'a') || !Skip(text, ref at, type + ":"))
            throw new TransformError("Неверные данные PHP serialized", start);
        if (type == 's')
        {
            // The length counts UTF-8 bytes. The loop walks whole runes until it has that many, so
            // s:2:"é"; reads one char, and a length that splits a character overshoots and fails
            // the check below. Quotes inside the string are content, because only the length
            // decides where it ends.
            int length = ReadCount(text, ref at, ':');
            if (!Skip(text, ref at, "\"")) throw new TransformError("Неверные данные PHP serialized", at);
            int from = at;
            long bytes = 0;
            while (bytes < length && at < text.Length)
            {
                Rune rune = ReadRune(text, at);
                bytes += rune.Utf8SequenceLength;
                at += rune.Utf16SequenceLength;
            }
            if (bytes != length || !Skip(text, ref at, "\";"))
                throw new TransformError("Длина строки PHP не совпадает с числом байтов UTF-8", start);
            // Drops the closing quote and semicolon that Skip has just passed.
            return text[from..(at - 2)];
        }
        if (type == 'a')
        {
            // Depth grows by one per key and per value, so the limit counts nested arrays.
            if (depth >= MaximumDepth) throw new TransformError("Слишком глубокая вложенность массивов", start);
            int count = ReadCount(text, ref at, ':');
            if (!Skip(text, ref at, "{")) throw new TransformError("Неверные данные PHP serialized", at);
            List<KeyValuePair<string, object?>> items = [];
            HashSet<string> keys = new(StringComparer.Ordinal);
            for (int index = 0; index < count; index++)
            {
                int keyAt = at;
                // A '}' here means the array has fewer items than its header claims, and it gets
                // its own message.
                if (at >= text.Length || text[at] is not ('i' or 's'))
                    throw new TransformError(at < text.Length && text[at] == '}'
                        ? "Число элементов массива PHP не совпадает с заголовком"
                        : "Ключ массива PHP должен быть int или string", keyAt);
                object? key = ReadPhp(text, ref at, depth + 1, token);
                // An integer key is turned into its decimal text, so i:5 and s:1:"5" give the same
                // name "5" and count as a repeat.
                string name = key is long number ? number.ToString(CultureInfo.InvariantCulture) : (string)key!;
                if (!keys.Add(name)) throw new TransformError("Повторяющийся ключ массива PHP: " + name, keyAt);
                items.Add(new(name, ReadPhp(text, ref at, depth + 1, token)));
            }
            // A missing '}' after count items means the array holds more items than its header.
            if (!Skip(text, ref at, "}"))
                throw new TransformError("Число элементов массива PHP не совпадает с заголовком", at);
            return items;
        }
        // The scalars b, i and d end at the next ';'; anything between the colon and it is the
        // value.
        int end = text.IndexOf(';', at);
        if (end < 0) throw new TransformError("Неверные данные PHP serialized", text.Length);
        ReadOnlySpan<char> value = text.AsSpan(at, end - at);
        at = end + 1;
        // The pattern binds to value, so this reads: the type is 'b' and the value is "0" or "1".
        if (type == 'b' && value is "0" or "1") return value is "1";
        if (type == 'i' && long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long integer))
            return integer;
        // Accepts a sign, a point and an exponent such as 1.0E+25, but no whitespace or group
        // separators. Non-finite results are refused, because JSON has no NAN or INF.
        if (type == 'd' && double.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint
            | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out double real) && double.IsFinite(real))
            return real;
        throw new TransformError(type == 'd' ? "Число PHP float неверно или не конечно (NAN, INF)"
            : type == 'i' ? "Целое число PHP неверно или вне диапазона 64 бит" : "Значение bool PHP должно быть 0 или 1", start);
    }

    /// <summary>
    /// Ordinal prefix test; the position moves only when the text matches.
    /// </summary>
    private static bool Skip(string text, ref int at, string expected)
    {
        if (!text.AsSpan(at).StartsWith(expected, StringComparison.Ordinal)) return false;
        at += expected.Length;
        return true;
    }

    /// <summary>
    /// NumberStyles.None allows only digits, so a negative, signed, spaced or empty count, or one
    /// beyond int, is refused. The position moves past the end character.
    /// </summary>
    private static int ReadCount(string text, ref int at, char end)
    {
        int stop = text.IndexOf(end, at);
        if (stop < 0 || !int.TryParse(text.AsSpan(at, stop - at), NumberStyles.None, CultureInfo.InvariantCulture, out int count))
            throw new TransformError("Неверная длина в PHP serialized", at);
        at = stop + 1;
        return count;
    }

    /// <summary>
    /// A PHP array with keys 0, 1, 2… in order is a JSON list, any other one a JSON object; an
    /// empty one is []. A float keeps a fraction or exponent, so d:1; gives 1.0.
    /// </summary>
    private static void WriteJson(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                break;
            case bool flag:
                writer.WriteBooleanValue(flag);
                break;
            case long integer:
                writer.WriteNumberValue(integer);
                break;
            case double real:
                // "R" prints 1.0 as "1", so ".0" is added to keep it a float in the JSON; "1E+25"
                // already has an E and stays as it is.
                string digits = real.ToString("R", CultureInfo.InvariantCulture);
                writer.WriteRawValue(digits.AsSpan().IndexOfAny('.', 'E') < 0 ? digits + ".0" : digits);
                break;
            case string text:
                writer.WriteStringValue(text);
                break;
            default:
                // Only key/value lists remain after the cases above.
                List<KeyValuePair<string, object?>> items = (List<KeyValuePair<string, object?>>)value;
                bool list = true;
                // Keys "0", "1", "2" in that order give a JSON array; keys 0 then 2 give
                // {"0":…,"2":…}. An empty list leaves list true, so it becomes [].
                for (int index = 0; index < items.Count && list; index++)
                    list = items[index].Key == index.ToString(CultureInfo.InvariantCulture);
                if (list) writer.WriteStartArray(); else writer.WriteStartObject();
                foreach (KeyValuePair<string, object?> item in items)
                {
                    if (!list) writer.WritePropertyName(item.Key);
                    WriteJson(writer, item.Value);
                }
                if (list) writer.WriteEndArray(); else writer.WriteEndObject();
                break;
        }
    }
}
