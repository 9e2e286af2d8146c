/*
 * Plain records that describe a vault for display: groups, entry rows, history and trash items,
 * and a snapshot that bundles them. VaultException carries a message meant for the user. Only
 * VaultRow has logic: a normalized domain key and display fallbacks.
 */
namespace GallaLin.Passwords;

public sealed class VaultException(string message) : Exception(message);

public sealed record VaultGroup(string Id, string Name)
{
    /// <summary>
    /// Defaults to the full Name unless it is set separately.
    /// </summary>
    public string LeafName { get; init; } = Name;
}

public sealed record VaultRow(
    string Id,
    string Title,
    string Site,
    string Login,
    string GroupId,
    DateTime Modified,
    bool Favorite = false)
{
    /// <summary>
    /// Defaults to the largest int, so any order that is assigned is smaller.
    /// </summary>
    public int SiteOrder { get; init; } = int.MaxValue;
    /// <summary>
    /// The entry's tags. The vault reads none (the program never writes tags), so rows carry an
    /// empty list.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = [];
    /// <summary>
    /// A blank site gets a per-entry key, so rows without a site are never grouped together.
    /// </summary>
    public string DomainKey => string.IsNullOrWhiteSpace(Site) ? "entry:" + Id : Domain(Site);
    public static string Domain(string site)
    {
        var value = site.Trim();
        if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Host.Length > 0
            ? uri.IdnHost.TrimEnd('.').ToLowerInvariant() + (uri.IsDefaultPort ? "" : ":" + uri.Port)
            : site.Trim().ToLowerInvariant();
    }
    /// <summary>
    /// Falls back from site to title to a fixed placeholder.
    /// </summary>
    public string DisplaySite => string.IsNullOrWhiteSpace(Site) ? string.IsNullOrWhiteSpace(Title) ? "Новый аккаунт" : Title : Site.Trim();
    public string DisplayLogin => string.IsNullOrWhiteSpace(Login) ? "Логин не указан" : Login;
}

public enum VaultEntryText { Login, Password }
public sealed record VaultHistoryItem(int Index, DateTime Modified);
public sealed record VaultTrashItem(string Id, string Site, int Accounts, DateTime ExpiresUtc);

public sealed record VaultSnapshot(
    IReadOnlyList<VaultGroup> Groups,
    IReadOnlyList<VaultRow> Entries)
{
    public string RootGroupId { get; init; } = "";
    public IReadOnlyList<VaultTrashItem> Trash { get; init; } = [];
    public string SavedEntryId { get; init; } = "";
}
