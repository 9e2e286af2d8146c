/*
 * Loads the selected account into the fields, shows its password history, toggles a site's
 * favorite flag, and builds the filtered, ordered list of site cards. Each async step records the
 * epoch before awaiting and drops its result if the epoch changed in the meantime. A favorite
 * change saves pending edits first, then runs through RunAsync, and the returned snapshot replaces
 * the pane's own before the lists refresh.
 */
using System.Windows;
using GallaLin.Passwords;

namespace GallaLin;

public partial class PasswordPane
{
    private sealed record VaultSiteTransfer(Guid Scope, int Epoch, string Domain);
    private sealed record VaultOrderTransfer(Guid Scope, int Epoch, bool Folder, string Id);

    private async Task LoadSelectedAsync(bool expand)
    {
        if (selectedId.Length == 0) return;
        var current = epoch;
        var id = selectedId;
        var entry = await vault!.ReadAsync(id);
        // The read entry is disposed on every path, including when a changed epoch discards it.
        try
        {
        if (current != epoch) return;
        LoadFields(entry, expand);
        loadingFields = true;
        // Picks the card whose accounts include the loaded id, or no card when none is listed.
        try { Rows.SelectedItem = Rows.Items.Cast<VaultSiteCard>().FirstOrDefault(card => card.Accounts.Any(row => row.Id == id)); }
        finally { loadingFields = false; }
        SaveStatus.Text = "Сохранено";
        }
        finally { entry?.Dispose(); }
    }
    private async Task LoadHistoryAsync()
    {
        if (vault is null || selectedId.Length == 0) return;
        var id = selectedId;
        var current = epoch; var history = await vault.HistoryAsync(id);
        if (current != epoch || locking || !vault.IsOpen) return;
        // The dialog's last callback lets it check that the vault is still open and not locking.
        var dialog = new VaultHistoryDialog(Window.GetWindow(this), history, index => vault.ReadHistoryPasswordAsync(id, index), text => clipboard.Copy(text), () => vault.IsOpen && !locking);
        dialog.PreviewMouseDown += (_, _) => Activity();
        dialog.PreviewKeyDown += (_, _) => Activity();
        secretDialog = dialog;
        dialog.ShowDialog();
        // ShowDialog blocks until the dialog closes, so the secrets are cleared only afterwards.
        dialog.ClearSecrets();
        secretDialog = null;
    }
    private async Task ToggleFavoriteAsync(VaultRow row)
    {
        if (vault is null) return;
        var current = epoch;
        // The site becomes a favorite only when none of its accounts is one, so one favorite
        // account makes the toggle clear the whole site.
        var snap = await vault.SetSiteFavoriteAsync(row.DomainKey, !snapshot.Entries.Any(e => e.DomainKey == row.DomainKey && e.Favorite));
        if (current != epoch || !vault.IsOpen) return;
        snapshot = snap; UpdateLists();
    }
    /// <summary>
    /// Pending edits are saved first, since RunAsync does nothing while a save holds the pane.
    /// </summary>
    private async void ToggleSiteFavorite()
    {
        await SaveAsync(true);
        // Stops if edits are still unsaved or the selected id is no longer in the snapshot.
        if (dirty || busy || locking || !vault.IsOpen || snapshot?.Entries.FirstOrDefault(e => e.Id == selectedId) is not { } row) return;
        await RunAsync(async () => { await ToggleFavoriteAsync(row); SaveStatus.Text = "Избранное сохранено"; });
    }
    /// <summary>
    /// The account menu opens only after a successful save, so the history already holds the
    /// last edit.
    /// </summary>
    private async void ShowHistory()
    {
        try { await LoadHistoryAsync(); }
        catch (VaultException error) { SaveStatus.Text = error.Message; }
    }
    // The filters VisibleSites reads; no control sets them.
    private string? selectedTag, selectedFolder;
    private object? selectedCategory;
    private static readonly object favoriteCategory = new(), recentCategory = new();
    private IReadOnlyList<VaultSiteCard> VisibleSites()
    {
        IEnumerable<VaultRow> rows = snapshot.Entries;
        if (selectedTag is { Length: > 0 }) rows = rows.Where(row => row.Tags.Contains(selectedTag, StringComparer.CurrentCultureIgnoreCase));
        var query = this.query.Trim();
        // A row with no relevance drops out. The rest sort by lower relevance, then newest, then
        // title. A search skips the folder and category filters but keeps the tag filter.
        if (query.Length > 0) rows = rows.Select(row => new { row, relevance = VaultSearchPolicy.Relevance(row, query) }).Where(candidate => candidate.relevance is not null).OrderBy(candidate => candidate.relevance).ThenByDescending(candidate => candidate.row.Modified).ThenBy(candidate => candidate.row.Title).Select(candidate => candidate.row);
        else if (selectedFolder is { Length: > 0 }) rows = rows.Where(row => row.DomainKey == selectedFolder);
        else if (ReferenceEquals(selectedCategory, favoriteCategory)) rows = rows.Where(row => row.Favorite);
        else if (ReferenceEquals(selectedCategory, recentCategory)) { var since = DateTime.UtcNow.Date.AddDays(-7); rows = rows.Where(row => row.Modified.Date >= since); }
        // A search keeps its ranking: each site card stands where its best account does. Otherwise
        // each card sorts by its lowest SiteOrder, and ties go to the most recently modified site.
        var sites = rows.GroupBy(row => row.DomainKey);
        if (query.Length == 0) sites = sites.OrderBy(group => group.Min(row => row.SiteOrder)).ThenByDescending(group => group.Max(row => row.Modified));
        return sites.Select(group => new VaultSiteCard(group.Key, group.ToArray())).ToArray();
    }
}
