using GallaLin.Passwords;

namespace GallaLin;

/// <summary>
/// Ranks a vault row against a search query, ignoring case.
/// </summary>
internal static class VaultSearchPolicy
{
    /// <summary>
    /// A lower value is a better match and null is no match: the site's key or address starting
    /// with the query ranks first, then the address containing it, then the login, then the title.
    /// </summary>
    internal static IComparable? Relevance(VaultRow row, string query)
    {
        if (row.DomainKey.StartsWith(query, StringComparison.OrdinalIgnoreCase) || row.Site.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 0;
        if (row.Site.Contains(query, StringComparison.OrdinalIgnoreCase)) return 1;
        if (row.Login.Contains(query, StringComparison.OrdinalIgnoreCase)) return 2;
        if (row.Title.Contains(query, StringComparison.OrdinalIgnoreCase)) return 3;
        return null;
    }
}
