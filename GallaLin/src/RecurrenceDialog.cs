/*
 * Two task dialogs: one picks a repeat schedule and interval for a task and saves it through
 * Store.SetRecurrence, the other ticks notes to link to a task and saves the whole set through
 * Store.SetLinkedNotes. Both write to the store only on Save.
 */
using System.Windows;
using System.Windows.Controls;
namespace GallaLin;

internal sealed class RecurrenceDialog : FormDialog
{
 public RecurrenceDialog(MainWindow owner,Store store,long taskId):base(owner,"Повтор задачи",440)
 {
  // The order of keys matches the display strings. A null or unknown Kind gives IndexOf −1, which
  // Math.Max turns into index 0, "none".
  var current=store.Recurrence(taskId);string[] keys={"none","daily","weekly","monthly","after"};var kind=Field("Расписание",new ComboBox{ItemsSource=new[]{"Не повторять","Каждые N дней","Каждые N недель","Каждые N месяцев","Через N дней после выполнения"},SelectedIndex=Math.Max(0,Array.IndexOf(keys,current?.Kind))});
  // The interval box is disabled while "none" is selected, but its text is still passed on save.
  var interval=Field("Интервал N (1–365)",new TextBox{Text=(current?.Interval??1).ToString(),MaxLength=3});interval.IsEnabled=kind.SelectedIndex>0;kind.SelectionChanged+=delegate{interval.IsEnabled=kind.SelectedIndex>0;};
  Label("После выполнения появится следующая задача с пустым чеклистом. Пропущенные даты пропускаются. Для месяца сохраняется исходный день; в коротком месяце — последний день.");
  // Only a non-integer is rejected here; the value, including for "none", goes straight to
  // SetRecurrence.
  Action("Отмена",Close);Action("Сохранить",delegate{if(!int.TryParse(interval.Text,out var n))throw new ArgumentException("Укажите целое число.");store.SetRecurrence(taskId,keys[kind.SelectedIndex],n);DialogResult=true;},true);Finish();EscapeClose();
 }
}

internal sealed class LinkNoteDialog : FormDialog
{
 public LinkNoteDialog(MainWindow owner,Store store,long taskId):base(owner,"Связанные заметки",540)
 {
  var search=Field("Найти заметку",new TextBox());Label("Отметьте заметки для этой задачи");var rows=new StackPanel();Fields.Children.Add(rows);
  // The set is seeded from the existing links and outlives each Rebuild, so ticks persist across
  // searches.
  var selected=store.LinkedNotes(taskId).Select(n=>n.Id).ToHashSet();
  void Rebuild()
  {rows.Children.Clear();foreach(var note in store.Notes(null,search.Text,false))
   {var c=new CheckBox{Content=note.DisplayTitle,IsChecked=selected.Contains(note.Id),Margin=new Thickness(0,6,0,6)};c.Checked+=delegate{selected.Add(note.Id);};c.Unchecked+=delegate{selected.Remove(note.Id);};rows.Children.Add(c);}}
  // Save replaces the links with the whole set, including ticked notes hidden by the current
  // search.
  search.TextChanged+=(_,_)=>Rebuild();Rebuild();Action("Отмена",Close);Action("Сохранить",delegate{store.SetLinkedNotes(taskId,selected);DialogResult=true;},true);Finish();EscapeClose();
 }
}
