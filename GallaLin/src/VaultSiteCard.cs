using GallaLin.Passwords;

namespace GallaLin;

/// <summary>
/// One site in the password list: its site key (VaultRow.DomainKey) and the accounts that share
/// it, in list order.
/// </summary>
internal sealed record VaultSiteCard(string Key, VaultRow[] Accounts)
{
    /// <summary>
    /// Drop marks of a site drag over this card; the drag code resets them when the pointer
    /// leaves, while the insertion hint draws the mark.
    /// </summary>
    public bool DropBefore { get; set; }
    public bool DropAfter { get; set; }
}
