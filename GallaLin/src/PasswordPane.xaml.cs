/*
 * Implements the password pane's vault actions: PIN and master-password dialogs, backup, deleting
 * and restoring entries, locking, the PIN keypad, the site context menu and a window-hide
 * self-test. Most actions first await SaveAsync(true), then give up if the editor is still dirty,
 * busy, locking or closed. Actions also capture epoch before awaiting and drop their results if it
 * changed. LockCoreAsync increments epoch, so any work that began before a lock cannot write a
 * stale snapshot or editor state afterwards. The shared flags dirty, busy, locking and
 * loadingFields, plus selectedId and snapshot, tie these methods together.
 */
using Microsoft.Win32;
using GallaLin.Passwords;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace GallaLin;

public partial class PasswordPane : UserControl
{
    private void PinSettings()
    {
        var d=new VaultOptionsDialog(Window.GetWindow(this)!,"Быстрый вход по PIN",true,"","Название папки");
        // Storing the open dialog in secretDialog lets CloseSecretDialogs reach it if the vault
        // locks while the dialog is showing.
        secretDialog=d;
        if(d.ShowDialog()==true){var pin=d.Value;RunAsync(async()=>{await vault.EnablePinAsync(pin);SaveStatus.Text="PIN включён только для этого профиля Windows";});}
        d.ClearSecrets();secretDialog=null;
    }
    private async void ChangeMaster()
    {
        var d=new VaultMasterDialog(Window.GetWindow(this)!);
        secretDialog=d;
        if(d.ShowDialog()==true)
        {
            // The secure strings are taken before ClearSecrets runs on the dialog, and the using
            // declarations dispose them when the method ends.
            using var old=d.Old.SecurePassword;using var next=d.New.SecurePassword;
            d.ClearSecrets();secretDialog=null;
            await RunAsync(async()=>{await vault.ChangeMasterAsync(old,next);SaveStatus.Text="Мастер-пароль изменён. PIN отключён.";});
        }
        d.ClearSecrets();secretDialog=null;
    }
    private async void Backup()
    {
        // Pending edits are flushed first, so the backup includes them; a failed or interrupted
        // save cancels the backup.
        await SaveAsync(true);if(dirty||locking||busy)return;
        var dialog=new SaveFileDialog{Filter="Зашифрованная база KeePass (*.kdbx)|*.kdbx",DefaultExt=".kdbx",FileName="Пароли-копия.kdbx"};
        if(dialog.ShowDialog(Window.GetWindow(this))==true)_=RunAsync(async()=>{await vault.BackupAsync(dialog.FileName);SaveStatus.Text="Зашифрованная копия создана";});
    }
    private async Task DeleteSelectionAsync(VaultRow account,bool site)
    {
        // The epoch captured here is compared after every await, so a lock that happens during the
        // save or the delete discards this work.
        int current=epoch;
        await SaveAsync(true);
        // This also requires that the same account is still selected, because the save can yield
        // long enough for the user to pick another row.
        if(dirty||busy||locking||!vault.IsOpen||epoch!=current||selectedId!=account.Id)return;
        await RunAsync(async()=>
        {
            var next=site?await vault.DeleteSiteAsync(account.DomainKey):await vault.DeleteAsync(account.Id);
            if(current!=epoch||!vault.IsOpen||locking)return;
            snapshot=next;
            // The editor stays on the same domain after a delete. Entries in the selected group
            // are preferred, otherwise the first remaining entry is used. For example, if the
            // domain keeps entries in groups A and B and selectedGroup is B, the B entry is
            // loaded.
            var entries=snapshot.Entries.Where(row=>row.DomainKey==account.DomainKey).ToArray();
            var selected=entries.FirstOrDefault(row=>row.GroupId==selectedGroup)??entries.FirstOrDefault();
            ClearEditor();
            if(selected!=null)
            {
                // The group is changed only when a group filter is active; an empty selectedGroup
                // means all passwords and stays empty.
                if(selectedGroup.Length>0)selectedGroup=selected.GroupId;
                using var entry=await vault.ReadAsync(selected.Id);
                if(current!=epoch||!vault.IsOpen||locking)return;
                LoadFields(entry);
            }
            UpdateLists();SaveStatus.Text=site?"Сайт в корзине":"Аккаунт в корзине";
        });
    }
    private Task RefreshTrashAsync()
    {
        // Environment.TickCount64 counts milliseconds, so the next trash cleanup falls due 60
        // seconds after this call.
        nextTrashCleanup=Environment.TickCount64+60000;
        return RunAsync(async()=>{int current=epoch;var next=await vault.PurgeTrashAsync();if(current==epoch&&vault.IsOpen&&!locking){snapshot=next;SaveStatus.Text="Корзина обновлена";}},true);
    }
    private async void RestoreTrash(string id)
    {
        int current=epoch;await SaveAsync(true);
        if(dirty||busy||locking||!vault.IsOpen||current!=epoch)return;
        await RunAsync(async()=>
        {
            var next=await vault.RestoreTrashAsync(id);
            if(current!=epoch||!vault.IsOpen||locking)return;
            snapshot=next;UpdateLists();SaveStatus.Text="Записи восстановлены";
        });
    }
    private void ClearEditor()
    {
        // Autosave is stopped and loadingFields is held true while every field is reset; the
        // finally block lowers the flag even if a step throws.
        autosave.Stop();loadingFields=true;
        try
        {
            HideSecret();keepNewEditorHost=false;legacyTitle=editingGroupId="";Site.Clear();ClearAccounts();
            Login.Clear();Memo.Clear();Secret.Clear();selectedId="";dirty=false;
            Site.IsEnabled=Editor.IsEnabled=SaveButton.IsEnabled=false;
            DetailsPanel.Visibility=Visibility.Collapsed;EmptyDetails.Visibility=Visibility.Visible;
        }
        finally{loadingFields=false;}
    }
    private async void LockClick(object s,RoutedEventArgs e)=>await LockVaultAsync().ConfigureAwait(true);
    /// <summary>
    /// Repeated lock requests while a lock is running get the same task, so only one LockCoreAsync
    /// runs at a time.
    /// </summary>
    internal Task LockVaultAsync()=>locking?lockTask!:lockTask=LockCoreAsync();
    private async Task LockCoreAsync()
    {
        locking=true;LastLockSaved=true;hideGraceUntil=0;ClearCopyFeedback();
        folderDropMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);folderDropMenu=null;dragSite=null;
        idle.Stop();autosave.Stop();HideSecret();
        Workspace.Visibility=Visibility.Collapsed;UnlockScreen.Visibility=Visibility.Visible;
        UnlockScreen.IsEnabled=false;CloseSecretDialogs();
        // Any save already in progress must finish before the draft is read, or the draft could
        // miss or duplicate its changes.
        await saveTask.ConfigureAwait(true);
        // The draft is captured before ClearEditor, because ClearEditor resets dirty and empties
        // the fields the draft is built from.
        using var draft=dirty&&vault.IsOpen?Draft():null;
        // Incrementing epoch here invalidates every pending continuation that captured the old
        // value.
        epoch++;
        ClearEditor();
        clipboard.ClearOwned();loadingFields=true;Rows.ItemsSource=Folders.ItemsSource=null;loadingFields=false;snapshot=null;
        favoriteSites=false;query=selectedGroup="";GroupHeading.Text="Все пароли";Master.Clear();MasterConfirm.Clear();Workspace.Visibility=Visibility.Collapsed;
        UnlockScreen.Visibility=Visibility.Visible;Locked?.Invoke(this,EventArgs.Empty);
        UnlockScreen.IsEnabled=false;
        string recovery="";
        // When SaveAndLockAsync returns a non-empty path, the changes went to a separate KDBX.
        // That path becomes the current file and is written to the profile, and failures of that
        // write are ignored.
        try{recovery=vault.IsOpen?await vault.SaveAndLockAsync(draft).ConfigureAwait(true):"";if(!vault.IsOpen)await vault.LockAsync().ConfigureAwait(true);
            if(recovery.Length>0){file=recovery;try{File.WriteAllText(profile,file);}catch{}}
            UnlockError.Text=recovery.Length==0?"":"Изменения сохранены отдельно: "+Path.GetFileName(recovery)+". Откройте эту KDBX прежней мастер-фразой.";}
        catch{LastLockSaved=false;await vault.LockAsync().ConfigureAwait(true);
            UnlockError.Text="Не удалось сохранить последние изменения даже в резервную KDBX. Проверьте доступ к папке и свободное место.";}
        finally{locking=false;if(!disposed){pinMode=file.Length>0&&vault.HasPin(file);UnlockScreen.IsEnabled=!busy;UpdateUnlock();}BecameIdle?.Invoke(this,EventArgs.Empty);}
    }
    internal bool LockBeforeSessionEnd()
    {
        var task=LockVaultAsync();
        if(!task.IsCompleted)
        {
            // A nested dispatcher frame keeps the UI thread pumping while the lock finishes. The
            // lock's awaits resume on this thread (ConfigureAwait(true)), so blocking on GetResult
            // alone would deadlock.
            var frame=new System.Windows.Threading.DispatcherFrame();
            // The continuation posts back to the dispatcher to end the frame, and GetResult then
            // rethrows any exception from the lock.
            _=task.ContinueWith(_=>Dispatcher.BeginInvoke(()=>frame.Continue=false));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
        task.GetAwaiter().GetResult();
        return LastLockSaved;
    }
    internal void DisposePane()
    {
        // disposed is set before the lock starts, so the lock's finally block leaves the control
        // alone.
        disposed=true;idle.Stop();revealTimer.Stop();_=LockVaultAsync();
        Microsoft.Win32.SystemEvents.SessionSwitch-=SessionChanged;
        Microsoft.Win32.SystemEvents.PowerModeChanged-=PowerChanged;
    }
    private void SetupPinKeypad()
    {
        foreach(var item in new[]{"1","2","3","4","5","6","7","8","9","C","0","⌫"})
        {
            var button=new Button{Content=item,Tag=item,Height=36,Margin=new(3),Padding=new(0),FontSize=18,Focusable=false,Background=new SolidColorBrush(Color.FromRgb(245,247,250)),BorderBrush=new SolidColorBrush(Color.FromRgb(227,232,240))};
            System.Windows.Automation.AutomationProperties.SetName(button,item=="C"?"Очистить PIN":item=="⌫"?"Удалить последнюю цифру":item);
            button.Click+=PinKeyClick;PinKeypad.Children.Add(button);
        }
        // In PIN mode a paste is accepted only as text of at most four characters, all of them
        // ASCII digits; anything else cancels the paste.
        DataObject.AddPastingHandler(Master,(_,e)=>{if(pinMode&&(e.DataObject.GetData(DataFormats.UnicodeText) is not string s||s.Length>4||s.Any(c=>c<'0'||c>'9')))e.CancelCommand();});
    }
    private void PinKeyClick(object sender,RoutedEventArgs e)
    {
        if(!pinMode||busy||locking||disposed||vault.IsOpen)return;
        var key=(string)((Button)sender).Tag;
        if(key=="C")Master.Clear();
        else if(key=="⌫")
        {
            // Backspace rebuilds the password without its last character, because PasswordBox has
            // no in-place removal.
            if(Master.SecurePassword.Length>0)Master.Password=Master.Password[..^1];
        }
        else if(Master.SecurePassword.Length<4)Master.Password+=key;
        if(!busy)Master.Focus();
    }
    private void UnlockCredentialInput(object sender,System.Windows.Input.TextCompositionEventArgs e){if(pinMode&&e.Text.Any(c=>c<'0'||c>'9'))e.Handled=true;}
    private void UnlockCredentialChanged(object sender,RoutedEventArgs e)
    {
        if(!pinMode||busy||locking||disposed||vault.IsOpen)return;
        // Non-digit content, which can arrive by paths other than typing or pasting, clears the
        // box. Reaching exactly four digits starts the unlock automatically.
        if(Master.Password.Any(c=>c<'0'||c>'9'))Master.Clear();
        else if(Master.SecurePassword.Length==4)Unlock(sender,e);
    }
    private void SetupSiteContextMenu()
    {
        // Handling the right-button press on a row stops the ListBox from selecting it before the
        // pending edits are saved.
        Rows.PreviewMouseRightButtonDown+=(_,e)=>{if(ItemsControl.ContainerFromElement(Rows,e.OriginalSource as DependencyObject) is ListBoxItem)e.Handled=true;};
        Rows.PreviewMouseRightButtonUp+=async(_,e)=>{if(ItemsControl.ContainerFromElement(Rows,e.OriginalSource as DependencyObject) is not ListBoxItem row||row.Content is not VaultSiteCard site)return;e.Handled=true;await OpenSiteContextMenuAsync(site);};
        Rows.MouseDoubleClick+=(_,e)=>{if(ItemsControl.ContainerFromElement(Rows,e.OriginalSource as DependencyObject) is not ListBoxItem row||row.Content is not VaultSiteCard site)return;e.Handled=true;RenameSite(site);};
    }
    private async Task OpenSiteContextMenuAsync(VaultSiteCard site)
    {
        if(busy||locking||!vault.IsOpen)return;
        int requestedEpoch=epoch;
        await SaveAsync(true);
        if(requestedEpoch!=epoch||dirty||busy||locking||!vault.IsOpen)return;
        // When the editor shows another site, the site's first account is opened so that the menu
        // acts on a saved and selected entry.
        if(!site.Accounts.Any(a=>a.Id==selectedId))await OpenEntryAsync(site.Accounts[0].Id,true);
        if(requestedEpoch!=epoch||dirty||busy||locking||!vault.IsOpen||!site.Accounts.Any(a=>a.Id==selectedId))return;
        // The card is looked up again from Rows.Items, because opening an entry can rebuild the
        // list and leave the old card object stale.
        site=Rows.Items.Cast<VaultSiteCard>().First(s=>s.Accounts.Any(a=>a.Id==selectedId));
        loadingFields=true;
        try{Rows.SelectedItem=Rows.Items.Cast<VaultSiteCard>().FirstOrDefault(s=>s.Key==site.Key);}
        finally{loadingFields=false;}
        siteContextMenu?.SetCurrentValue(ContextMenu.IsOpenProperty,false);
        var menu=new ContextMenu();
        Add(menu,"Переименовать сайт…",()=>RenameSite(site));
        var move=new MenuItem{Header="Переместить сайт в папку"};
        foreach(var group in snapshot!.Groups)
        {
            var item=new MenuItem{Header=group.Name};
            // Each transfer captures dragScope, epoch and the site key at the moment the menu is
            // built, so a later click carries the state it was offered in.
            var transfer=new VaultSiteTransfer(dragScope,epoch,site.Key);
            item.Click+=async(_,_)=>await MoveSiteAsync(transfer,group.Id);
            move.Items.Add(item);
        }
        // Inserting at index 0 puts the move submenu above the rename item; with PlacementTarget
        // null the menu opens at the mouse pointer.
        menu.Items.Insert(0,move);menu.Placement=PlacementMode.MousePoint;menu.PlacementTarget=null;
        siteContextMenu=menu;menu.IsOpen=true;
    }
    /// <summary>
    /// Polls every 20 ms until the condition holds, for at most ten seconds; the caller's checks
    /// then report a state that never came.
    /// </summary>
    private static async Task WaitAsync(Func<bool> condition){for(var wait=0;wait<500&&!condition();wait++)await Task.Delay(20);}
    internal async Task<IReadOnlyList<string>> RunWindowGraceDiagnostics(MainWindow window,Store store)
    {
        // Each check appends a ✓ or ✗ line instead of throwing, so one run reports every step.
        var checks=new List<string>();void Check(bool ok,string name)=>checks.Add((ok?"✓ ":"✗ ")+name);
        try
        {
            window.Reveal();Master.Password="test-123";Unlock(this,new RoutedEventArgs());
            await WaitAsync(()=>vault.IsOpen);await OpenEntryAsync(snapshot!.Entries[0].Id,true);
            Memo.Text="Draft through actual window hide";store.Set("passwords.hideGraceSeconds","3600");
            // A grace period of 3600 seconds should hide the window without locking while still
            // saving the memo draft; hideGraceUntil > 0 marks the grace period as running.
            window.HideForTest();await WaitAsync(()=>hideGraceUntil>0);
            Check(vault.IsOpen&&!dirty&&hideGraceUntil>0,"actual window hide respects hour setting and flushes the draft");
            window.Reveal();await Task.Delay(30);
            Check(vault.IsOpen&&UnlockScreen.Visibility==Visibility.Collapsed&&hideGraceUntil==0&&Memo.Text=="Draft through actual window hide","actual window reveal resumes existing vault and draft without PIN");
            store.Set("passwords.hideGraceSeconds","0");window.HideForTest();await WaitAsync(()=>!vault.IsOpen);
            Check(!vault.IsOpen&&snapshot==null,"actual window hide respects immediate PIN setting");
            window.Reveal();Check(UnlockScreen.Visibility==Visibility.Visible,"immediate setting shows unlock screen again");
            // A non-numeric value must read back as 0, meaning immediate locking.
            store.Set("passwords.hideGraceSeconds","invalid");Check(PinGracePeriod.Read(store)==0,"invalid PIN period falls back to immediate locking");
            foreach(var (seconds,_) in PinGracePeriod.Options){store.Set("passwords.hideGraceSeconds",seconds.ToString());Check(PinGracePeriod.Read(store)==seconds,"PIN setting persists "+seconds);}
            window.HideForTest();await WaitAsync(()=>!vault.IsOpen);
        }finally{store.Set("passwords.hideGraceSeconds","0");}
        return checks;
    }
}
