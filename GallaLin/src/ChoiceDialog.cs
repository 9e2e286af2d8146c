/*
 * Offers one button per choice; Choice holds the clicked zero-based index, or -1 if the dialog is
 * closed another way.
 */
using System.Windows;

namespace GallaLin;

internal sealed class ChoiceDialog : FormDialog
{
    public int Choice { get; private set; } = -1;

    public ChoiceDialog(Window owner, string prompt, params string[] choices) : base(owner, prompt)
    {
        for (var i = 0; i < choices.Length; i++)
        {
            // Copies i so each button reports its own index, not the loop's final value.
            int captured = i;
            Action(choices[i], () =>
            {
                Choice = captured;
                DialogResult = true;
            });
        }
        Finish();
        EscapeClose();
    }
}
