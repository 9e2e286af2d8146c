/*
 * Two dialogs over the note store: one browses a note's saved versions and restores one, the other
 * lists trashed notes and restores or permanently deletes them. Both build their controls through
 * the FormDialog helpers (Field, Action, Label), then call Finish and EscapeClose. Each one reads
 * from Store when opened and writes back only when the user clicks a button.
 */
using System.Windows;
using System.Windows.Controls;
namespace GallaLin;

internal sealed class NoteHistoryDialog : FormDialog
{
 public NoteHistoryDialog(MainWindow owner,Store store,long noteId):base(owner,"История заметки",660)
 {
  var versions=Field("Последние 30 версий · во время ввода снимок не чаще раза в минуту",new ComboBox{ItemsSource=store.NoteHistory(noteId),DisplayMemberPath="Label"});
  var preview=Field("Текст выбранной версии",new TextBox{IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,Height=260,VerticalContentAlignment=VerticalAlignment.Top,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  // The handler is attached before SelectedIndex is set to 0, so the preview box already shows the
  // first version's text when the dialog opens.
  versions.SelectionChanged+=delegate{preview.Text=(versions.SelectedItem as NoteVersion)?.Text??"";};versions.SelectedIndex=0;
  // Setting DialogResult to true closes the modal window and tells the caller that a version was
  // restored.
  Action("Закрыть",Close);var restore=Action("Восстановить",delegate{if(versions.SelectedItem is NoteVersion v){store.RestoreNoteVersion(noteId,v.Id);DialogResult=true;}},true);
  // The button stays disabled whenever nothing is selected, for example when the note has no
  // history.
  restore.IsEnabled=versions.SelectedItem is NoteVersion;versions.SelectionChanged+=delegate{restore.IsEnabled=versions.SelectedItem is NoteVersion;};
  Finish();EscapeClose();
 }
}

internal sealed class NoteTrashDialog : FormDialog
{
 public NoteTrashDialog(MainWindow owner,Store store):base(owner,"Корзина заметок",600)
 {
  var rows=Field("Заметки хранятся до явного удаления",new ListBox{DisplayMemberPath="DisplayTitle",Height=280});
  // This placeholder shares the Fields panel with the list, and Refresh shows exactly one of the
  // two depending on the item count.
  var empty=new TextBlock{Text="Корзина пуста",Foreground=(System.Windows.Media.Brush)FindResource("Muted"),Margin=new Thickness(0,16,0,8)};Fields.Children.Add(empty);
  // Both buttons are declared before the local functions that use them but are assigned only later
  // by Action, which is why Enable checks them for null.
  Button? purge=null,restore=null;
  void Refresh()
  {
   // The list is reloaded from the store after every purge or restore, and the first remaining
   // note is selected.
   rows.ItemsSource=store.TrashedNotes();rows.SelectedIndex=0;
   rows.Visibility=rows.Items.Count==0?Visibility.Collapsed:Visibility.Visible;empty.Visibility=rows.Items.Count==0?Visibility.Visible:Visibility.Collapsed;Enable();
  }
  void Enable(){if(purge!=null)purge.IsEnabled=rows.SelectedItem is NoteSummary;if(restore!=null)restore.IsEnabled=rows.SelectedItem is NoteSummary;}
  Action("Закрыть",Close);purge=Action("Удалить навсегда",delegate{if(rows.SelectedItem is NoteSummary n&&MainWindow.Confirm("Удалить заметку навсегда вместе с историей?",this)){store.PurgeNote(n.Id);Refresh();}});
  restore=Action("Восстановить",delegate{if(rows.SelectedItem is NoteSummary n){store.RestoreNote(n.Id);Refresh();}},true);
  // Refresh runs only after both buttons exist, so its call to Enable can set their initial state.
  rows.SelectionChanged+=delegate{Enable();};Refresh();Finish();EscapeClose();
 }
}
