/*
 * Drives JsonUtility.Process through formatting, compacting, strict-JSON rejection and error
 * positions, plus its size, depth and cancellation limits.
 */
using GallaLin;

namespace GallaLin.Tests;

public class JsonUtilityTests
{
    /// <summary>
    /// An indent of 3 comes out as 2. Compacting keeps non-ASCII text, the angle bracket and each
    /// number's exact spelling, even a 30-digit integer.
    /// </summary>
    [Theory]
    [InlineData("{\"x\":1}", false, 2, "{\n  \"x\": 1\n}")]
    [InlineData("{\"x\":[1]}", false, 4, "{\n    \"x\": [\n        1\n    ]\n}")]
    [InlineData("{\"x\":1}", false, 3, "{\n  \"x\": 1\n}")]
    [InlineData(" { \"x\" : [ 1, 2 ] } ", true, 2, "{\"x\":[1,2]}")]
    [InlineData("{\"текст\" : \"Привет <b>\", \"n\" : 1.2300e+42, \"big\" : 123456789012345678901234567890}", true, 2,
        "{\"текст\":\"Привет <b>\",\"n\":1.2300e+42,\"big\":123456789012345678901234567890}")]
    public void FormatsAndCompacts(string text, bool compact, int indent, string expected)
    {
        var result = JsonUtility.Process(text, compact, indent);
        Assert.True(result.Success);
        // Line endings are normalised, so the expected strings match whatever newline Process
        // emits.
        Assert.Equal(expected, result.Output!.ReplaceLineEndings("\n"));
    }

    [Theory]
    [InlineData("  \n ")]
    [InlineData("{\"x\":1,}")]
    [InlineData("// comment\n{}")]
    [InlineData("{}{}")]
    public void RejectsWhatIsNotStrictJson(string text)
    {
        var result = JsonUtility.Process(text, false, 2);
        Assert.False(result.Success);
        Assert.Null(result.Output);
    }

    /// <summary>
    /// The position is a 1-based line and column counted in characters. In the third case the CRLF
    /// pairs count as one break each, so the question mark at index 5 of the third line is column
    /// 6.
    /// </summary>
    [Theory]
    [InlineData("{\"имя\": 1, ?}", "строка 1, столбец 12")]
    [InlineData("{\n  \"a\": 1,\n  ?\n}", "строка 3, столбец 3")]
    [InlineData("{\r\n\"ключ\": 1,\r\n\"б\": ?}", "строка 3, столбец 6")]
    public void ErrorOffsetIsTheCharacterIndexOfTheFault(string text, string position)
    {
        var result = JsonUtility.Process(text, false, 2);
        Assert.False(result.Success);
        Assert.Equal(text.IndexOf('?'), result.ErrorOffset);
        Assert.EndsWith(position, result.Message);
        Assert.NotNull(result.Detail);
    }

    [Fact]
    public void ErrorAtEndOfInputPointsAtTheEnd()
    {
        var result = JsonUtility.Process("{\"a\": [1, 2", false, 2);
        Assert.Equal("{\"a\": [1, 2".Length, result.ErrorOffset);
    }

    [Fact]
    public void InputSizeIsCappedAtTwoMillionCharacters()
    {
        // The quotes make atCap exactly MaximumCharacters long and a valid string. One extra space
        // goes over the cap and yields offset -1, meaning no position.
        var atCap = "\"" + new string('a', JsonUtility.MaximumCharacters - 2) + "\"";
        Assert.True(JsonUtility.Process(atCap, true, 2).Success);
        var over = JsonUtility.Process(atCap + " ", true, 2);
        Assert.False(over.Success);
        Assert.Equal(-1, over.ErrorOffset);
    }

    [Theory]
    [InlineData(128, true)]
    [InlineData(129, false)]
    public void NestingDepthIsCappedAt128(int depth, bool success) =>
        Assert.Equal(success, JsonUtility.Process(new string('[', depth) + "0" + new string(']', depth), false, 2).Success);

    [Fact]
    public void OversizedFormattedOutputFailsWhileCompactAndValidateSucceed()
    {
        // Compacted, this is about 80,000 characters. Formatted with indent 4, each of the 40,000
        // zeros sits on its own line after 256 spaces, over ten million characters, so only
        // formatting fails. validateOnly succeeds without producing any output.
        var wide = new string('[', 64) + string.Join(',', Enumerable.Repeat("0", 40000)) + new string(']', 64);
        var formatted = JsonUtility.Process(wide, false, 4);
        Assert.False(formatted.Success);
        Assert.Contains("Сжать", formatted.Message);
        Assert.True(JsonUtility.Process(wide, true, 2).Success);
        var validated = JsonUtility.Process(wide, false, 4, default, validateOnly: true);
        Assert.True(validated.Success);
        Assert.Null(validated.Output);
    }

    [Fact]
    public void CancelledTokenStopsProcessing() =>
        Assert.ThrowsAny<OperationCanceledException>(() => JsonUtility.Process("{}", false, 2, new CancellationToken(true)));
}
