using GallaLin;

namespace GallaLin.Tests;

/// <summary>
/// Rules under the main window's jobs that hold without WPF: the note list's cache key and the
/// vault's grace period on hide.
/// </summary>
public sealed class WindowRulesTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("gallalin-window-").FullName;
    private readonly Store store;

    public WindowRulesTests() => store = new Store(folder);

    public void Dispose()
    {
        store.Dispose();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void TheNoteListIsReloadedAfterAWriteFromThisOrAnotherConnection()
    {
        var unchanged = store.ChangeStamp;
        Assert.Equal(unchanged, store.ChangeStamp);
        store.SaveNote(new Note { Title = "Здесь", CategoryId = 1 });
        var local = store.ChangeStamp;
        Assert.NotEqual(unchanged, local);
        using (var other = new Store(folder)) other.SaveNote(new Note { Title = "Там", CategoryId = 1 });
        Assert.NotEqual(local, store.ChangeStamp);
    }

    [Theory]
    [InlineData("900", 900)]
    [InlineData("120", 0)]
    [InlineData("час", 0)]
    public void OnlyAListedGracePeriodTakesEffect(string stored, int seconds)
    {
        store.Set("passwords.hideGraceSeconds", stored);
        Assert.Equal(seconds, PinGracePeriod.Read(store));
    }
}
