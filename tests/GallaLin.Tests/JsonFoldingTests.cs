/*
 * Checks the fold ranges JsonFolding.Build finds in JSON text, its depth limit and cancellation.
 */
using GallaLin;

namespace GallaLin.Tests;

public class JsonFoldingTests
{
    /// <summary><paramref name="expected"/> holds (start, end) offset pairs, in order.</summary>
    [Theory]
    [InlineData("{\n\"a\": [\n1\n]\n}", new[] { 1, 13, 8, 11 })]
    [InlineData("{\"a\": [1]}", new int[0])]
    [InlineData("[\"]\\\"[\",\n1]", new[] { 1, 10 })]
    [InlineData("[\n}\n{\n}", new[] { 5, 6 })]
    [InlineData("[\r1]", new[] { 1, 3 })]
    public void FoldsMultiLineBlocksBetweenTheirBrackets(string text, int[] expected)
    {
        // Each fold starts just after an opening bracket and ends at its closing bracket, as (1,
        // 13) and (8, 11) in the first case. Brackets inside strings are skipped, a mismatched
        // closer folds nothing, and a lone carriage return counts as a line break.
        var foldings = JsonFolding.Build(text);
        Assert.Equal(expected, foldings.SelectMany(f => new[] { f.StartOffset, f.EndOffset }));
        Assert.All(foldings, f => Assert.Equal(" … ", f.Name));
    }

    [Fact]
    public void NestingPast128EndsTheScanButKeepsEarlierFolds() =>
        Assert.Equal([(1, 2)], JsonFolding.Build("[\n]" + new string('[', 129) + "\n" + new string(']', 129))
            .Select(f => (f.StartOffset, f.EndOffset)));

    [Fact]
    public void CancelledTokenStopsTheScan() =>
        Assert.ThrowsAny<OperationCanceledException>(() => JsonFolding.Build("[\n]", new CancellationToken(true)));
}
