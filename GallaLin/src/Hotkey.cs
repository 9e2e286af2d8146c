using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GallaLin;

/// <summary>
/// The global hotkey: RegisterHotKey on the host's message window, whose WM_HOTKEY comes back
/// through Dispatch. A combination is written like "Ctrl + Alt + Space"; Combination keeps the one
/// in force.
/// </summary>
internal sealed class Hotkey : IDisposable {
    private const int Id = 1;
    private readonly IntPtr window;
    private readonly Action pressed;
    private bool registered;

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);

    public Hotkey(IntPtr window, Action pressed) {
        this.window = window;
        this.pressed = pressed;
    }

    public string Combination { get; private set; } = "";

    /// <summary>
    /// False when the text is no combination or another program holds it; the previous binding
    /// then stays in force.
    /// </summary>
    public bool Register(string combination) {
        if (Parse(combination) is not { } wanted) return false;
        if (registered) UnregisterHotKey(window, Id);
        registered = Bind(wanted);
        if (registered) { Combination = wanted.Text; return true; }
        if (Parse(Combination) is { } previous) registered = Bind(previous);
        return false;
    }

    public void Dispatch(IntPtr id) {
        if (id == Id) pressed();
    }

    public void Dispose() {
        if (registered) UnregisterHotKey(window, Id);
        registered = false;
    }

    // 0x4000 is MOD_NOREPEAT: holding the keys down toggles the window once.
    private bool Bind((uint Modifiers, Keys Key, string Text) hotkey) =>
        RegisterHotKey(window, Id, hotkey.Modifiers | 0x4000, (uint)hotkey.Key);

    /// <summary>
    /// Modifiers Ctrl, Alt, Shift, Win (1, 2, 4, 8 as RegisterHotKey wants them) and exactly one key
    /// named as in Keys; a lone digit means that digit key. Text is the combination written in the
    /// usual order.
    /// </summary>
    private static (uint Modifiers, Keys Key, string Text)? Parse(string combination) {
        uint modifiers = 0;
        Keys key = Keys.None;
        foreach (string part in combination.Split('+', StringSplitOptions.TrimEntries)) {
            uint modifier = part.ToLowerInvariant() switch { "ctrl" or "control" => 2, "alt" => 1, "shift" => 4, "win" => 8, _ => 0 };
            if (modifier != 0) modifiers |= modifier;
            else if (key == Keys.None && Enum.TryParse(part.Length == 1 && char.IsAsciiDigit(part[0]) ? "D" + part : part, true, out Keys parsed)
                && Enum.IsDefined(parsed) && parsed != Keys.None && (parsed & Keys.Modifiers) == 0) key = parsed;
            else return null;
        }
        if (key == Keys.None) return null;
        var names = new List<string>();
        if ((modifiers & 2) != 0) names.Add("Ctrl");
        if ((modifiers & 1) != 0) names.Add("Alt");
        if ((modifiers & 4) != 0) names.Add("Shift");
        if ((modifiers & 8) != 0) names.Add("Win");
        names.Add(key is >= Keys.D0 and <= Keys.D9 ? ((char)key).ToString() : key.ToString());
        return (modifiers, key, string.Join(" + ", names));
    }
}
