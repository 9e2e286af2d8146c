/*
 * Holds an account id and login for display, showing placeholder text when the login is blank and
 * notifying bindings when it changes.
 */
using System.ComponentModel;

namespace GallaLin;
internal sealed class VaultAccountRow : INotifyPropertyChanged
{
    private string login;

    public VaultAccountRow(string id, string initialLogin) { Id = id; login = initialLogin; }

    public string Id { get; }
    public string DisplayLogin => string.IsNullOrWhiteSpace(login) ? "Логин не указан" : login;
    /// <summary>
    /// Equal values raise no event; the notice names DisplayLogin because the login field itself is
    /// private.
    /// </summary>
    public void Update(string value) { if (login == value) return; login = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayLogin))); }
    public event PropertyChangedEventHandler? PropertyChanged;
}
