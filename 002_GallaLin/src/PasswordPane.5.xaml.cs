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

        var row = snapshot?.Entries.FirstOrDefault(item => item.Id == activeId);
        if (row is not null) await RunAsync(() => OpenAsync(row), false);
    }
}
