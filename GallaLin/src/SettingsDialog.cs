/*
 * Builds a modal settings form on FormDialog that loads current values from the store and writes
 * them back in one batch when saved. Saving first registers the hotkey, then updates the autostart
 * Run registry value, then persists the settings, and any failure undoes the earlier steps in
 * reverse before rethrowing. Utility buttons handle backup, restore and opening the data folder,
 * and their exceptions are shown in the Error text. When the hotkey is a UiProcess.RemoteHotkey,
 * an update section asks the host over Ipc for status every two seconds while the dialog is open.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace GallaLin;
sealed class SettingsDialog:FormDialog{
 public SettingsDialog(MainWindow owner,Store store,IHotkey hotkey,Action<bool> updated):base(owner,"Настройки",520){
  // Autostart defaults to "" and so is off when unset, while notifications and fast open default
  // to "1" and so are on.
  var autostart=Field("Запуск",new CheckBox{Content="Запускать с Windows, скрытым в трее",IsChecked=store.Setting("autostart","")=="1"});
  var notifications=Field("Напоминания",new CheckBox{Content="Показывать системные уведомления",IsChecked=store.Setting("notifications","1")=="1"});
  var fastOpen=Field("Открытие окна",new CheckBox{Content="Быстрое открытие из трея",IsChecked=store.Setting("ui.fastOpen","1")=="1"});
  Fields.Children.Add(new TextBlock{Text="Готовый интерфейс остаётся в памяти. Отключите для минимального расхода памяти.",TextWrapping=TextWrapping.Wrap,FontSize=12,Foreground=(Brush)FindResource("Muted"),Margin=new Thickness(0,4,0,10)});
  var key=Field("Глобальная горячая клавиша",new TextBox{Text=hotkey.Combination});
  Fields.Children.Add(new TextBlock{Text="Например: Ctrl + Alt + Space или Ctrl + Shift + F12",TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new Thickness(0,5,0,10)});
  var pinGrace=Field("Повторный запрос PIN после сворачивания",new ComboBox());
  // Projecting to anonymous objects gives the combo the Label and Seconds properties that
  // DisplayMemberPath and SelectedValuePath bind to.
  pinGrace.ItemsSource=Array.ConvertAll(PinGracePeriod.Options,o=>new{o.Seconds,o.Label});
  pinGrace.DisplayMemberPath="Label";pinGrace.SelectedValuePath="Seconds";
  pinGrace.SelectedValue=PinGracePeriod.Read(store);
  // The grace period only applies in fast-open mode, so the combo stays enabled only while that
  // box is checked.
  pinGrace.IsEnabled=fastOpen.IsChecked==true;
  fastOpen.Checked+=(_,_)=>pinGrace.IsEnabled=true;fastOpen.Unchecked+=(_,_)=>pinGrace.IsEnabled=false;
  Fields.Children.Add(new TextBlock{Text="На этот срок хранилище остаётся открытым в памяти. Нужен режим быстрого открытия. Ручная блокировка, блокировка Windows, сон и выход всегда закрывают хранилище.",TextWrapping=TextWrapping.Wrap,FontSize=12,Foreground=(Brush)FindResource("Muted"),Margin=new Thickness(0,5,0,10)});
  // The icon is chosen by title prefix: "Сохранить" maps to export, "Восстановить" to import, and
  // anything else to folder. Exceptions from the action are caught and written to Error.Text, so
  // they do not escape the Click handler.
  void Utility(string title,Action action){var button=new Button{Content=UiTheme.Label(title.StartsWith("Сохранить")?"export":title.StartsWith("Восстановить")?"import":"folder",title,19),HorizontalContentAlignment=HorizontalAlignment.Left,Padding=new Thickness(12,10,12,10),Margin=new Thickness(0,5,0,0)};AutomationProperties.SetName(button,title);button.Click+=(_,_)=>{try{action();}catch(Exception ex){Error.Text=ex.Message;}};Fields.Children.Add(button);}
  Utility("Сохранить резервную копию…",()=>{var d=new SaveFileDialog{Filter="Копия Под рукой (*.prbackup)|*.prbackup",FileName="GallaLin-"+DateTime.Now.ToString("yyyy-MM-dd")+".prbackup",OverwritePrompt=true};if(d.ShowDialog(this)==true){store.Backup(d.FileName);Error.Text="Копия сохранена";}});
  // ValidateBackup runs before the confirmation, so a bad file throws before the user is asked.
  // After the restore, the restored hotkey is registered. If that fails, the combination still
  // held is saved instead, and autostart is synced to the restored setting.
  Utility("Восстановить из копии…",()=>{var d=new OpenFileDialog{Filter="Копия Под рукой (*.prbackup)|*.prbackup|Все файлы|*.*"};if(d.ShowDialog(this)!=true)return;store.ValidateBackup(d.FileName);if(!MainWindow.Confirm("Заменить задачи, заметки, списки и настройки данными из копии? Текущее состояние будет сохранено отдельно.",this))return;store.Restore(d.FileName);var current=store.Setting("hotkey","Ctrl + Alt + Space");if(!hotkey.Register(current)){store.Set("hotkey",hotkey.Combination);Error.Text="Горячая клавиша из копии занята. Сохранена текущая.";}ApplyAutostart(store.Setting("autostart","")=="1");updated(true);DialogResult=true;});
  Utility("Открыть папку данных",()=>Process.Start(new ProcessStartInfo("explorer.exe",store.DirectoryPath){UseShellExecute=true}));
  Fields.Children.Add(new TextBlock{Text=$"Под рукой {AppUpdate.Current} · Windows x64",Margin=new Thickness(0,16,0,0),FontSize=13});
  var updateStatus=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,0),FontSize=12};
  var check=new Button{Content="Проверить обновления",Margin=new Thickness(0,5,0,0)};
  var restart=new Button{Content="Перезапустить и обновить",Margin=new Thickness(0,5,0,0)};
  var notes=new Button{Content="Что нового",Margin=new Thickness(0,5,0,0)};
  var poll=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
  // This flag stops ticks, Loaded and the check button from running overlapping ReadUpdate calls.
  var reading=false;
  restart.Visibility=Visibility.Collapsed;
  async Task ReadUpdate()
  {
   if(reading||hotkey is not UiProcess.RemoteHotkey)return;
   reading=true;
   try{updateStatus.Text=await Ipc.Send("Host","update-status");}
   catch{updateStatus.Text="Служба обновлений недоступна.";}
   finally{reading=false;}
   var release=AppUpdate.ReadCached(store.DirectoryPath);
   // The restart button appears only when the cached version is newer and its installer file
   // exists. For example, cached 1.3.0 against current 1.2.0 with the installer present makes it
   // visible.
   restart.Visibility=release!=null&&Version.Parse(release.Version)>AppUpdate.Current&&File.Exists(AppUpdate.InstallerPath(store.DirectoryPath,release))?Visibility.Visible:Visibility.Collapsed;
  }
  poll.Tick+=async(_,_)=>await ReadUpdate();
  // Stopping the timer on Closed keeps ticks from reaching a closed dialog.
  Loaded+=async(_,_)=>{if(hotkey is UiProcess.RemoteHotkey)poll.Start();await ReadUpdate();};Closed+=(_,_)=>poll.Stop();
  check.IsEnabled=hotkey is UiProcess.RemoteHotkey;
  check.Click+=async(_,_)=>{try{await Ipc.Send("Host","update-check");await ReadUpdate();}catch{updateStatus.Text="Служба обновлений недоступна.";}};
  // The dialog closes before the request is sent, so a failure is reported against the owner
  // window instead.
  restart.Click+=async(_,_)=>{Close();try{await Ipc.Send("Host","update-restart");}catch{MessageBox.Show(owner,"Не удалось запустить обновление.","Под рукой");}};
  notes.Click+=(_,_)=>new ReleaseNotesDialog(this,store.DirectoryPath).ShowDialog();
  Fields.Children.Add(check);Fields.Children.Add(restart);Fields.Children.Add(notes);Fields.Children.Add(updateStatus);
  Action("Закрыть",Close);
  Action("Сохранить",()=>{
   // The old combination is kept so that it can be registered again if a later step fails.
   var previous=hotkey.Combination;
   if(!hotkey.Register(key.Text.Trim()))throw new ArgumentException("Не удалось зарегистрировать сочетание: оно занято или неверно. Прежнее сочетание сохранено.");
   // The previous autostart value is read before the registry changes, so the registry can be
   // reverted if SetMany throws.
   try{var oldAutostart=store.Setting("autostart","")=="1";
    ApplyAutostart(autostart.IsChecked==true);
    // With no grace option selected, 0 is stored.
    try{store.SetMany(("autostart",autostart.IsChecked==true?"1":"0"),("notifications",notifications.IsChecked==true?"1":"0"),("hotkey",hotkey.Combination),("ui.fastOpen",fastOpen.IsChecked==true?"1":"0"),("passwords.hideGraceSeconds",((int?)pinGrace.SelectedValue??0).ToString()));}catch{ApplyAutostart(oldAutostart);throw;}}
   catch{hotkey.Register(previous);throw;};
   // Save reports false to updated, while restore reports true.
   updated(false);DialogResult=true;},true);
  Finish();EscapeClose();
 }
 /// <summary>
 /// This writes the Run value with the quoted process path plus --hidden, or removes it.
 /// DeleteValue with false does not throw when the value is absent.
 /// </summary>
 internal static void ApplyAutostart(bool enabled)
 {
  using var k=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
  if(enabled)k.SetValue("GallaLin",$"\"{Environment.ProcessPath}\" --hidden");
  else k.DeleteValue("GallaLin",false);
 }
}
