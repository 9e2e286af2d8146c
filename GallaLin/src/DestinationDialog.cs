/*
 * Lets the user pick one of the given buckets by Id; Destination is set only after the confirming
 * button succeeds.
 */
using System.Windows;
using System.Windows.Controls;

namespace GallaLin;

internal sealed class DestinationDialog : FormDialog
{
    public long? Destination { get; private set; }

    public DestinationDialog(Window owner, string title, IEnumerable<Bucket> choices) : base(owner, title)
    {
        var combo = Field("Категория назначения", new ComboBox { ItemsSource = choices.ToList(), DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedIndex = 0 });
        Action("Отмена", Close);
        Action("Перенести и удалить", () =>
        {
            // With no choices nothing is selected, so the thrown message appears in the form's
            // error line and the dialog stays open.
            if (combo.SelectedValue is not long id) throw new ArgumentException("Выберите категорию назначения.");
            Destination = id;
            DialogResult = true;
        });
        Finish();
        EscapeClose();
    }
}
