using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using GallaLin.Passwords;

namespace GallaLin;

/// <summary>
/// Lists the saved versions of an account's password, newest first. A version's password is read
/// from the vault only when it is shown or copied, and only while allowed() holds.
/// </summary>
internal sealed class VaultHistoryDialog : FormDialog
{
    private readonly List<TextBlock> secrets = new();
    private readonly Func<int, Task<SecureString>> readPassword;
    private readonly Func<bool> allowed;

    internal VaultHistoryDialog(Window? owner, IReadOnlyList<VaultHistoryItem> history, Func<int, Task<SecureString>> readPassword, Action<string> copy, Func<bool> allowed)
        : base(owner!, "История паролей", 480)
    {
        this.readPassword = readPassword;
        this.allowed = allowed;
        if (history.Count == 0) Label("У этого аккаунта ещё нет прежних паролей.");
        foreach (var item in history)
        {
            Label("Версия от " + item.Modified.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            var secret = new TextBlock { FontFamily = UiTheme.CodeFont, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new(0, 6, 0, 0) };
            var show = new Button { Content = "Показать", Padding = new(10, 4, 10, 4), Margin = new(0, 0, 6, 0) };
            var copyButton = new Button { Content = "Копировать", Padding = new(10, 4, 10, 4) };
            show.Click += async (_, _) =>
            {
                if (await ReadAsync(item.Index) is not { } text) return;
                secret.Text = text;
                secret.Visibility = Visibility.Visible;
            };
            copyButton.Click += async (_, _) =>
            {
                if (await ReadAsync(item.Index) is { } text) copy(text);
            };
            secrets.Add(secret);
            Fields.Children.Add(new WrapPanel { Children = { show, copyButton } });
            Fields.Children.Add(secret);
        }
        Action("Закрыть", Close, true);
        Finish();
        EscapeClose();
    }

    /// <summary>
    /// A read that finishes after the vault locked is dropped; vault errors become the dialog's
    /// error text.
    /// </summary>
    private async Task<string?> ReadAsync(int index)
    {
        Error.Text = "";
        if (!allowed()) return null;
        try
        {
            using var secret = await readPassword(index);
            if (!allowed()) return null;
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(secret);
            try { return Marshal.PtrToStringUni(pointer) ?? ""; }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(pointer); }
        }
        catch (VaultException error)
        {
            Error.Text = error.Message;
            return null;
        }
    }

    /// <summary>
    /// Hides and empties every shown password.
    /// </summary>
    internal void ClearSecrets()
    {
        foreach (var secret in secrets)
        {
            secret.Text = "";
            secret.Visibility = Visibility.Collapsed;
        }
    }
}
