namespace GallaLin;

/// <summary>
/// What the window asks of the process that hosts it: the hotkey, whether hiding closes the
/// window, and a nudge to re-arm the reminder timer after tasks change.
/// </summary>
internal interface IWindowServices
{
    IHotkey Hotkey { get; }
    bool CloseOnHide { get; }
    void ScheduleNext();
}
