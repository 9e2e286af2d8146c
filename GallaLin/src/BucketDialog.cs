/*
 * Shows a form for creating or renaming a category or filter, with a name box and a colour list
 * chosen by the category flag. Save passes the bucket's id, or null for a new one, to the store
 * and keeps the returned id in SavedId.
 */
using System.Windows;
using System.Windows.Controls;

namespace GallaLin;

internal sealed class BucketDialog : FormDialog
{
    public long SavedId { get; private set; }

    public BucketDialog(Window owner, bool category, Bucket? bucket, Store store) : base(owner, category ? (bucket is null ? "Новая категория" : "Переименовать категорию") : (bucket is null ? "Новый фильтр" : "Переименовать фильтр"))
    {
        var name = Field("Название", new TextBox { MaxLength = 64, Text = bucket?.Name ?? "" });
        var colors = Field("Цвет", new ComboBox { Tag = "Цвет", ItemsSource = category ? Colors.Categories : Colors.Filters, DisplayMemberPath = "Label", SelectedIndex = 0 });
        // An existing bucket's stored colour must end with one entry's Value, or First throws.
        if (bucket is not null) colors.SelectedItem = (category ? Colors.Categories : Colors.Filters).First(item => bucket.Color.EndsWith(((dynamic)item).Value, StringComparison.Ordinal));
        Action("Отмена", Close);
        Action("Сохранить", () =>
        {
            SavedId = store.SaveBucket(category, bucket?.Id, name.Text, (string)((dynamic)colors.SelectedItem).Value);
            DialogResult = true;
        }, primary: true);
        Finish();
        Loaded += (_, _) => { name.Focus(); name.SelectAll(); };
        EscapeClose();
    }
}
