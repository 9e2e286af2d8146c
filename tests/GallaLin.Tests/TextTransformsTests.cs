/*
 * Tests TextTransforms.Apply for two kinds of transform: URL percent-encoding and conversion
 * between JSON and PHP's serialized format. Every case goes through one of the two helpers below,
 * which fix the kind and pass a token that is never cancelled; the reverse flag selects decoding
 * or unserializing. Failures are checked through Success and ErrorOffset rather than exceptions,
 * and only a cancelled token is expected to throw.
 */
using System.Text.Json.Nodes;

namespace GallaLin.Tests;

public class TextTransformsTests
{
    /// <summary>
    /// form picks form-style encoding, where a space is written as '+'; reverse true decodes
    /// instead of encoding.
    /// </summary>
    private static TextTransformResult Url(string input, bool reverse, bool form) =>
        TextTransforms.Apply(TextTransformKind.Url, input, reverse, form, default);

    /// <summary>
    /// The form flag is always true here because only the URL cases vary it.
    /// </summary>
    private static TextTransformResult Php(string input, bool reverse) =>
        TextTransforms.Apply(TextTransformKind.Php, input, reverse, true, default);

    /// <summary>
    /// Form mode writes a space as '+' and escapes '~', raw mode writes %20 and keeps '~', and both
    /// escape ! * ( ). Text is encoded as UTF-8 bytes: two per Cyrillic letter and four for the
    /// emoji.
    /// </summary>
    [Theory]
    [InlineData("a b+~!*()", true, "a+b%2B%7E%21%2A%28%29")]
    [InlineData("a b+~!*()", false, "a%20b%2B~%21%2A%28%29")]
    [InlineData("Пр 🐈", false, "%D0%9F%D1%80%20%F0%9F%90%88")]
    public void UrlEncodeFollowsPhp(string input, bool form, string expected) =>
        Assert.Equal(expected, Url(input, false, form).Output);

    /// <summary>
    /// '+' turns into a space only in form mode, while %2B always gives '+'; lowercase hex is
    /// accepted, and %00 yields a NUL character.
    /// </summary>
    [Theory]
    [InlineData("+%2B", true, " +")]
    [InlineData("+%2B", false, "++")]
    [InlineData("%d0%bf%00", false, "п\0")]
    public void UrlDecodeFollowsMode(string input, bool form, string expected) =>
        Assert.Equal(expected, Url(input, true, form).Output);

    /// <summary>
    /// The text mixes CR LF, a surrogate pair and URL-reserved characters, so encoding and then
    /// decoding must give back every one of them.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UrlRoundTrips(bool form)
    {
        const string text = "Привет, мир! 🐈 + /?x=1&y=2\r\n";
        Assert.Equal(text, Url(Url(text, false, form).Output, true, form).Output);
    }

    /// <summary>
    /// The expected offset is the character index of the '%' that starts the bad escape. In "п%D0x"
    /// it is 1, not the byte index 2, and %D0 fails because the next byte is not a UTF-8
    /// continuation.
    /// </summary>
    [Theory]
    [InlineData("%", 0)]
    [InlineData("x%GG", 1)]
    [InlineData("ok%FF", 2)]
    [InlineData("п%D0x", 1)]
    public void UrlDecodeRejectsBadPercentOrUtf8(string input, int offset)
    {
        // Both modes must report the same offset.
        foreach (bool form in new[] { true, false })
        {
            TextTransformResult result = Url(input, true, form);
            Assert.False(result.Success);
            Assert.Equal(offset, result.ErrorOffset);
        }
    }

    /// <summary>
    /// The s: length counts UTF-8 bytes, 6 letters × 2 = 12. Object keys that are canonical
    /// integers become i: keys, while "01" stays a string. Integral doubles print with no fraction,
    /// and 1e25 switches to exponent form.
    /// </summary>
    [Theory]
    [InlineData("\"Привет\"", "s:12:\"Привет\";")]
    [InlineData("[null,true,false]", "a:3:{i:0;N;i:1;b:1;i:2;b:0;}")]
    [InlineData("{\"0\":\"a\",\"2\":1,\"01\":1,\"-1\":1}", "a:4:{i:0;s:1:\"a\";i:2;i:1;s:2:\"01\";i:1;i:-1;i:1;}")]
    [InlineData("-9223372036854775808", "i:-9223372036854775808;")]
    [InlineData("1.0", "d:1;")]
    [InlineData("-0.5", "d:-0.5;")]
    [InlineData("1e15", "d:1000000000000000;")]
    [InlineData("1e25", "d:1.0E+25;")]
    public void SerializeWritesPhp(string json, string php) => Assert.Equal(php, Php(json, false).Output);

    /// <summary>
    /// d:1 comes back as 1.0 so it stays a double. Keys i:0 and s:"1" count as 0 and 1, so they
    /// form a JSON list written with two-space indentation and \n.
    /// </summary>
    [Theory]
    [InlineData("d:1;", "1.0")]
    [InlineData("d:-2.5E+30;", "-2.5E+30")]
    [InlineData("i:-9223372036854775808;", "-9223372036854775808")]
    [InlineData("a:0:{}", "[]")]
    [InlineData("a:2:{i:0;s:0:\"\";s:1:\"1\";b:0;}", "[\n  \"\",\n  false\n]")]
    public void UnserializeWritesJson(string php, string json) => Assert.Equal(json, Php(php, true).Output);

    [Theory]
    [InlineData("null")]
    [InlineData("true")]
    [InlineData("1.0")]
    [InlineData("[1,\"тест\",null]")]
    [InlineData("{\"ok\":true,\"items\":[1,2]}")]
    [InlineData("{\"0\":\"zero\",\"2\":\"two\",\"01\":\"padded\"}")]
    public void PhpRoundTrips(string json)
    {
        TextTransformResult serialized = Php(json, false);
        TextTransformResult restored = Php(serialized.Output, true);
        Assert.True(serialized.Success && restored.Success);
        // The comparison is structural, so key order and whitespace don't matter; the restored
        // text is shown if it fails.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(json), JsonNode.Parse(restored.Output)), restored.Output);
    }

    /// <summary>
    /// Values out of the long or double range and duplicate keys have no position and give -1; in
    /// "[1,x]" the offset is 3, where the x stands.
    /// </summary>
    [Theory]
    [InlineData("9223372036854775808", -1)]
    [InlineData("1e400", -1)]
    [InlineData("{\"a\":1,\"a\":2}", -1)]
    [InlineData("[1,x]", 3)]
    public void SerializeRejects(string json, int offset)
    {
        TextTransformResult result = Php(json, false);
        Assert.False(result.Success);
        Assert.Equal(offset, result.ErrorOffset);
    }

    /// <summary>
    /// Examples: s:6 fails at 0 because the string takes 12 bytes, and "a:2:{i:0;i:1;}" fails at
    /// 13, the '}' where a second pair was due. In the last case s:"1" collides with i:1 at index
    /// 13.
    /// </summary>
    [Theory]
    [InlineData("s:6:\"Привет\";", 0)]
    [InlineData("a:2:{i:0;i:1;}", 13)]
    [InlineData("a:1:{i:0;i:1;i:1;i:2;}", 13)]
    [InlineData("N;garbage", 2)]
    [InlineData("b:2;", 0)]
    [InlineData("i:9223372036854775808;", 0)]
    [InlineData("O:3:\"Foo\":0:{}", 0)]
    [InlineData("d:NAN;", 0)]
    [InlineData("a:1:{d:1;i:1;}", 5)]
    [InlineData("a:2:{s:1:\"x\";i:1;s:1:\"x\";i:2;}", 17)]
    [InlineData("a:2:{i:1;i:1;s:1:\"1\";i:2;}", 13)]
    public void UnserializeRejects(string php, int offset)
    {
        TextTransformResult result = Php(php, true);
        Assert.False(result.Success);
        Assert.Equal(offset, result.ErrorOffset);
    }

    [Fact]
    public void PhpNestingIsBounded()
    {
        // 129 nested arrays fail. Slicing off one 9-character "a:1:{i:0;" and one '}' leaves 128
        // levels, which must succeed.
        string deep = string.Concat(Enumerable.Repeat("a:1:{i:0;", 129)) + "N;" + new string('}', 129);
        Assert.False(Php(deep, true).Success);
        Assert.True(Php(deep[9..^1], true).Success);
    }

    /// <summary>
    /// 2097152 is 2 × 1024 × 1024 characters; one character more is refused.
    /// </summary>
    [Theory]
    [InlineData(2097152, true)]
    [InlineData(2097153, false)]
    public void InputSizeIsBounded(int length, bool success) =>
        Assert.Equal(success, Url(new string('x', length), false, true).Success);

    /// <summary>
    /// A token that is already cancelled throws instead of returning a failed result.
    /// </summary>
    [Fact]
    public void CancelledTokenThrows() =>
        Assert.ThrowsAny<OperationCanceledException>(() => TextTransforms.Apply(TextTransformKind.Php, "1", false, true, new CancellationToken(true)));
}
