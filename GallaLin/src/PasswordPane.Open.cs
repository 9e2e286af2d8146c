using System.Windows.Controls;
using GallaLin.Passwords;

namespace GallaLin;

public partial class PasswordPane : UserControl
{
    async void ActivateAsync()
    {
        // Saving first may mark the pane dirty, locking or busy, so the state is checked only
        // after it.
        await SaveAsync(true);
        if (dirty || locking || busy || !vault.IsOpen) return;

        var row = snapshot?.Entries.FirstOrDefault(item => item.Id == selectedId);
        if (row is not null) await RunAsync(() => OpenAsync(row), false);
    }

    /// <summary>
    /// Opens an account in the editor the way ActivateAsync reopens the current one: the open
    /// entry is saved first, and edits that could not be saved keep it open.
    /// </summary>
    async Task OpenEntryAsync(string id, bool expand)
    {
        await SaveAsync(true);
        if (dirty || locking || busy || !vault.IsOpen) return;

        var row = snapshot?.Entries.FirstOrDefault(item => item.Id == id);
        if (row is not null) await RunAsync(() => OpenAsync(row, expand), false);
    }

    /// <summary>
    /// Runs inside RunAsync. LoadSelectedAsync reads the entry named by selectedId, so the id is
    /// set first and put back if the read fails, leaving the editor's fields and id matched.
    /// </summary>
    async Task OpenAsync(VaultRow row, bool expand = true)
    {
        var previous = selectedId;
        selectedId = row.Id;
        try { await LoadSelectedAsync(expand); }
        catch { if (selectedId == row.Id) selectedId = previous; throw; }
    }
}
