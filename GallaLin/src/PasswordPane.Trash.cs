/*
 * Moves the selected account, or every account sharing its site key, to the trash after
 * confirmation, and lists unexpired trash items for restoring in a popup menu. Both paths bail out
 * when the vault is busy or locking.
 */
using System.Windows;
using System.Windows.Controls;

namespace GallaLin;

public partial class PasswordPane : UserControl
{
    private async void DeleteSelection(bool site)
    {
        var id = selectedId;
        var current = epoch;
        await SaveAsync(true);
        // The save is awaited, so edits still unsaved, another running operation, or a changed
        // epoch or selection make the captured account stale.
        if (dirty || busy || locking || epoch != current || selectedId != id) return;
        var account = snapshot?.Entries.FirstOrDefault(item => item.Id == id);
        if (account is null) return;
        var sameSite = snapshot!.Entries.Count(item => item.DomainKey == account.DomainKey);
        var question = site
            ? $"Переместить сайт «{account.DisplaySite}» и все его аккаунты ({sameSite}) в корзину на 7 дней?"
            : $"Переместить аккаунт «{account.DisplayLogin}» сайта «{account.DisplaySite}» в корзину на 7 дней?";
        if (MessageBox.Show(Window.GetWindow(this)!, question,
                "Пароли", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // The modal dialog lets other events run, so these checks repeat before deleting.
        if (epoch != current || selectedId != id) return;
        await DeleteSelectionAsync(account, site);
    }

    private async void Trash_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || !vault.IsOpen || busy || locking) return;
        // Expired items trigger a refresh only while nothing is unsaved.
        if (snapshot?.Trash.Any(item => item.ExpiresUtc <= DateTime.UtcNow) == true && !dirty)
        {
            await RefreshTrashAsync();
        }
        if (!vault.IsOpen || locking) return;
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = "Записи хранятся 7 дней", IsEnabled = false });
        // Expiry is checked again, so stale items stay hidden even without a refresh.
        var items = snapshot?.Trash.Where(item => item.ExpiresUtc > DateTime.UtcNow).ToArray() ?? [];
        if (items.Length == 0)
            menu.Items.Add(new MenuItem { Header = "Корзина пуста", IsEnabled = false });
        foreach (var item in items)
            Add(menu, $"Восстановить «{item.Site}» ({item.Accounts}) · до {item.ExpiresUtc.ToLocalTime():dd.MM HH:mm}",
                () => RestoreTrash(item.Id));
        // Closes any previously open menu before the shared field takes the new one.
        siteContextMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        siteContextMenu = menu;
        Show(menu, button);
    }
}
