/*
 * Implements the notes half of the main window: saving and flushing the open note, Markdown
 * formatting and preview, the note context menu, deletion, TXT import and export, settings reload
 * and the window-wide keyboard shortcuts. SaveCurrentNote is the single write path, and FlushNote
 * wraps it with a recovery dialog. Every action that switches notes, imports or opens settings
 * calls FlushNote (and FlushTask) first and aborts if either returns false. SetMarkdownMode owns
 * the source/preview visibility state, and RunMarkdownDiagnostics drives these same methods end to
 * end and throws on the first failed check.
 */
using System.Text.Json;
using System.Windows;using System.Windows.Controls;using System.Windows.Input;using System.Windows.Documents;
namespace GallaLin;
public partial class MainWindow:Window{
 /// <summary>
 /// Stops the autosave timer first, then returns true without writing when no note is open or
 /// nothing changed. The category is kept unless the combo holds a long value. On failure an
 /// ArgumentException's message is shown as is, any other error shows a generic notice, the retry
 /// button appears, and false is returned so callers can hold navigation.
 /// </summary>
 bool SaveCurrentNote(){autosave.Stop();if(note==null||!noteDirty)return true;try{note.Title=NoteTitle.Text;note.Text=NoteText.Text;note.CategoryId=NoteCategory.SelectedValue is long c?c:note.CategoryId;store.SaveNote(note);noteDirty=false;SaveStatus.Text="Сохранено";RetrySave.Visibility=Visibility.Collapsed;foreach(NoteSummary s in NoteRows.Items)if(s.Id==note.Id){s.ShowSaved(note.Updated);break;}return true;}catch(Exception ex){SaveStatus.Text=ex is ArgumentException?ex.Message:"Ошибка записи. Текст сохранён в редакторе. Повторите или экспортируйте TXT.";RetrySave.Visibility=Visibility.Visible;return false;}}
 /// <summary>
 /// Recovery after a failed save, keyed by choice index: 0 retries once and returns that result; 1
 /// exports but still returns false so the user stays; 2 returns false; 3 reloads the note from the
 /// store, discarding the editor's text, and returns true.
 /// </summary>
 bool FlushNote(){if(SaveCurrentNote())return true;var r=new ChoiceDialog(this,"Не удалось сохранить заметку",["Повторить","Экспорт TXT","Отменить переход","Не сохранять"]);r.ShowDialog();if(r.Choice==0)return SaveCurrentNote();if(r.Choice==1)ExportCurrentNote();if(r.Choice==3){if(note!=null)LoadNote(note.Id);return true;}return false;}
 void SaveNoteClick(object s, RoutedEventArgs e){SaveCurrentNote();}
 /// <summary>
 /// After a successful save the title box is rewritten from the stored title, and the placeholder
 /// title "Без названия" is shown as an empty box. The ternary binds as (Title=="Без названия") ?
 /// "" : (Title ?? "").
 /// </summary>
 void NoteTitleBlur(object s, KeyboardFocusChangedEventArgs e){if(noteDirty&&SaveCurrentNote()){loading=true;NoteTitle.Text=note?.Title=="Без названия"?"":note?.Title??"";loading=false;}}
 void CopyNote(object s, RoutedEventArgs e){Run(()=>{Clipboard.SetText(NoteText.Text);Status.Text="Скопировано";});}
 /// <summary>
 /// Forces source mode first so the edit lands in the visible editor. The button's Tag selects the
 /// style; "table" opens a menu of 2×2, 3×3 and 4×4 sizes, each inserting on click, and returns
 /// before the plain Format path.
 /// </summary>
 void FormatNote(object sender,RoutedEventArgs e){Run(()=>{if(sender is not Button b||b.Tag is not string style)return;ShowMarkdownSource();if(style=="table"){var menu=new ContextMenu{PlacementTarget=b,Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom};foreach(var size in new[]{(2,2),(3,3),(4,4)}){var item=new MenuItem{Header=$"{size.Item1} столбца × {size.Item2} строки"};item.Click+=delegate{NoteText.InsertMarkdownTable(size.Item1,size.Item2);MarkNoteDirty();};menu.Items.Add(item);}menu.IsOpen=true;return;}NoteText.Format(style);MarkNoteDirty();});}
 /// <summary>
 /// The preview is rendered before being made visible, so it never shows stale text. The Tag values
 /// "active"/"inactive" mark which of the two mode buttons is current.
 /// </summary>
 void SetMarkdownMode(bool preview){if(preview)UpdateMarkdownPreview();NotePreviewHost.Visibility=preview?Visibility.Visible:Visibility.Collapsed;if(notePreview!=null)notePreview.Visibility=NotePreviewHost.Visibility;NoteText.Visibility=preview?Visibility.Collapsed:Visibility.Visible;NoteFormatBar.Visibility=preview?Visibility.Collapsed:Visibility.Visible;SourceMarkdownButton.Tag=preview?"inactive":"active";PreviewMarkdownButton.Tag=preview?"active":"inactive";}
 void ShowMarkdownSource(){SetMarkdownMode(false);}
 void SelectMarkdownSource(object sender,RoutedEventArgs e){ShowMarkdownSource();NoteText.Focus();}
 void SelectMarkdownPreview(object sender,RoutedEventArgs e){SetMarkdownMode(true);}
 /// <summary>
 /// Toggles by reading the host's current visibility, so it stays consistent with SetMarkdownMode
 /// however the mode was last set.
 /// </summary>
 void ToggleMarkdownPreview(object sender,RoutedEventArgs e){SetMarkdownMode(NotePreviewHost.Visibility!=Visibility.Visible);}
 /// <summary>
 /// Re-renders the whole source each call; the diagnostics check that two calls in a row do not
 /// duplicate links.
 /// </summary>
 void UpdateMarkdownPreview(){if(NotePreview==null)return;var view=NoteFormatting.Render(NoteText.Text,false);NotePreview.LoadStyled(view.Text,view.Styles);}
 void WrapChanged(object s,RoutedEventArgs e){ApplyNoteWrapping();}
 /// <summary>
 /// Ctrl+Tab moves focus forward and Ctrl+Shift+Tab backward. Marking the event handled keeps the
 /// key from reaching the editor.
 /// </summary>
 void EditorKey(object s,KeyEventArgs e){if(e.Key==Key.Tab&&Keyboard.Modifiers.HasFlag(ModifierKeys.Control)){NoteText.MoveFocus(new TraversalRequest(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)?FocusNavigationDirection.Previous:FocusNavigationDirection.Next));e.Handled=true;}}
 void NoteMenu(object s,RoutedEventArgs e){CreateNoteMenu(false).IsOpen=true;}
 /// <summary>
 /// Finds the list row under the pointer. If it is a different note, both the note and the task are
 /// flushed first, and the menu is not opened if either flush fails.
 /// </summary>
 void NoteRightClick(object s,MouseButtonEventArgs e){if(ItemsControl.ContainerFromElement(NoteRows,e.OriginalSource as DependencyObject) is ListBoxItem item&&item.DataContext is NoteSummary row){if(note?.Id!=row.Id){if(!FlushNote()||!FlushTask())return;LoadNote(row.Id);RefreshNotes();}CreateNoteMenu(true).IsOpen=true;e.Handled=true;}}
 /// <summary>
 /// Requires a successful flush and a confirmation. Autosave is stopped and the dirty flag cleared
 /// before the editor is reloaded.
 /// </summary>
 void DeleteCurrentNote(){if(note==null||!FlushNote()||!Confirm("Переместить заметку «"+NoteTitle.Text+"» в корзину?",this))return;autosave.Stop();store.DeleteNote(note.Id);noteDirty=false;
 LoadNote(-1);RefreshNotes();BuildNavigation();}
 /// <summary>
 /// Imports into the selected category, or category 1 when none is selected; lists are rebuilt only
 /// if the dialog reports success.
 /// </summary>
 void ImportTxt(object s,RoutedEventArgs e){Run(()=>{if(!FlushNote()||!FlushTask())return;var d=new TxtImportDialog(this,store,categoryId??1);if(d.ShowDialog()==true){RefreshNotes();BuildNavigation();}});}
 void ExportTxt(object s,RoutedEventArgs e){Run(ExportCurrentNote);}
 /// <summary>
 /// Exports the editor's current text, which may include unsaved edits. The suggested name is
 /// derived from the title with a .txt extension.
 /// </summary>
 void ExportCurrentNote(){if(note==null)return;var d=new Microsoft.Win32.SaveFileDialog{Title="Экспорт заметки",Filter="Текстовый файл (*.txt)|*.txt|Markdown (*.md)|*.md",FileName=TxtFiles.SafeName(NoteTitle.Text)+".txt",OverwritePrompt=true,AddExtension=true,DefaultExt=".txt"};if(d.ShowDialog(this)==true){TxtFiles.Export(d.FileName,NoteText.Text);Status.Text="TXT сохранён";}}
 void Settings(object s,RoutedEventArgs e){Run(OpenSettings);}
 /// <summary>
 /// The callback always refreshes the hotkey label and reschedules; a true flag means a restore
 /// happened, and state is then reloaded from the store.
 /// </summary>
 void OpenSettings(){if(!FlushNote()||!FlushTask())return;new SettingsDialog(this,store,hotkey,r=>{HotkeyLabel.Text=hotkey.Combination;if(r)ReloadAfterRestore();ScheduleNext();}).ShowDialog();}
 /// <summary>
 /// Rebuilds window state from stored settings after a restore, clearing pending completion and
 /// undo state first.
 /// </summary>
 void ReloadAfterRestore(){lingering.Clear();completedTimer.Stop();undoId=null;UndoButton.Visibility=Visibility.Collapsed;notesMode=store.Setting("section","")=="notes";
 // Any view name outside the seven known ones falls back to "today"; a missing or unparsable list
 // id becomes 1.
 view=store.Setting("view","today");if(!new[]{"today","all","favorites","upcoming","list","archive","missed"}.Contains(view))view="today";listId=long.TryParse(store.Setting("list",""),out long li)?li:1;
 // A category that no longer exists is dropped. A list or archive view whose list is missing (the
 // archive checks archived buckets) falls back to "today".
 categoryId=long.TryParse(store.Setting("category",""),out long ci)?ci:null;if(categoryId.HasValue&&!store.Buckets(true).Any(b=>b.Id==categoryId))categoryId=null;if((view is "list" or "archive")&&!store.Buckets(false,view=="archive").Any(b=>b.Id==listId))view="today";
 Topmost=store.Setting("topmost","")=="1";UpdatePin();ReadGeometry(false,1100,740);ReadGeometry(true,1100,740);RestoreGeometry();
 // An unparsable note id loads -1 and an unparsable task id loads 0.
 LoadNote(long.TryParse(store.Setting("note",""),out long ni)?ni:-1);LoadTask(long.TryParse(store.Setting("task",""),out long t)?t:0);ApplySection(true);}
 /// <summary>
 /// Keys are routed by mode in priority order: utilities, then passwords, then notes/tasks. Each
 /// earlier mode returns so later shortcuts never fire there.
 /// </summary>
 void OnKeyDown(object s,KeyEventArgs e){
 if(utilitiesMode){if(e.Key==Key.Escape){HideSafely();e.Handled=true;return;}
 if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.F){utilitiesPane?.FocusInput();e.Handled=true;}return;}
 if(passwordsMode){if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.F){VaultSearch.Focus();e.Handled=true;
 return;}
 if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.N){passwordPane?.NewPassword();e.Handled=true;return;}
 if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.S){passwordPane?.SaveAsync(true);e.Handled=true;return;}
 // Escape first clears a non-empty vault search, and only a second Escape hides the window.
 if(e.Key==Key.Escape&&VaultSearch.Text.Length>0){VaultSearch.Clear();e.Handled=true;return;}if(e.Key==Key.Escape){HideSafely();e.Handled=true;}
 return;}
 // In the main mode, Escape clears note search, closes task search, or otherwise hides the window,
 // in that order.
 if(e.Key==Key.F&&Keyboard.Modifiers==ModifierKeys.Control){FocusSearch();e.Handled=true;}
 else if(e.Key==Key.S&&Keyboard.Modifiers==ModifierKeys.Control){if(notesMode)SaveCurrentNote();else SaveTaskDraft();e.Handled=true;}
 else if(e.Key==Key.N&&Keyboard.Modifiers==ModifierKeys.Control){Run(notesMode?NewNote:NewTask);e.Handled=true;}
 else if(e.Key==Key.Escape){if(notesMode&&NoteSearch.Text.Length>0)NoteSearch.Clear();else if(!notesMode&&TaskSearchPanel.Visibility==Visibility.Visible){TaskSearch.Clear();TaskSearchPanel.Visibility=Visibility.Collapsed;QuickTitle.Focus();}else HideSafely();e.Handled=true;}}

 /// <summary>
 /// Each check is recorded before it can throw, so the first failure aborts the run with its
 /// description. The results file is written and the count returned only when every check passed.
 /// </summary>
 int RunMarkdownDiagnostics(string output){var checks=new List<string>();void Check(bool ok,string what){checks.Add((ok?"[v] ":"[x] ")+what);if(!ok)throw new InvalidOperationException("Markdown diagnostic failed: "+what);}
 // Starts from a fresh note in the notes section with no category selected.
 SwitchSection(true);SelectCategory(null);NewNote();NoteTitle.Text="План работы";long noteId=note!.Id;
 // Raises a real click on the bold button so FormatNote's handler path is exercised. It expects
 // the selection to stay on the five inner characters, not the markers.
 NoteText.Text="Заказ";NoteText.Select(0,5);BoldFormat.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));Check(NoteText.Text=="**Заказ**"&&NoteText.SelectionLength==5&&NoteText.Selection.Text=="Заказ","compact bold action wraps selection in Markdown");
 // Applying bold twice to the same selection must remove the markers again and restore "Заказ".
 NoteText.Undo();Check(NoteText.Text=="Заказ","formatting can be undone");NoteText.Select(0,5);NoteText.Format("bold");NoteText.Format("bold");Check(NoteText.Text=="Заказ","second bold action removes adjacent Markdown markers");
 NoteText.Select(0,5);HeadingFormat.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));Check(NoteText.Text=="# Заказ","heading action writes standard Markdown");
 // Checks that list formatting on two CRLF-separated lines prefixes each with "- " and that a
 // second application strips them.
 NoteText.Text="";NoteText.Format("h1");NoteText.Selection.Text="Новый";Check(NoteText.Text=="# Новый","typing after heading button preserves marker");NoteText.Text="первый\r\nвторой";NoteText.Select(0,NoteText.Text.Length);NoteText.Format("bullet");Check(NoteText.Text=="- первый\r\n- второй","list action preserves multiline CRLF");NoteText.Select(0,NoteText.Text.Length);NoteText.Format("bullet");Check(NoteText.Text=="первый\r\nвторой","list toggles off");
 string source="# План\r\n\r\n**Заказ** и *курсив*, `nginx -t`\r\n- [ ] Проверить\r\n- [x] Готово\r\n\r\n[Сайт](https://notes.example)\r\nhttps://example.com/path?q=1\r\n\r\n```powershell\r\n\tWrite-Host \"**без форматирования**\"\r\n```";
 // Saves, reads the raw stored text and reloads, each time expecting the exact source string.
 NoteText.Text=source;Check(SaveCurrentNote(),"Markdown save succeeds");Check(store.GetNote(noteId,false)!.Text==source,"database stores exact Markdown without sidecar or conversion");LoadNote(noteId);Check(NoteText.Text==source,"Markdown source survives reopening");
 ToggleMarkdownPreview(this,new RoutedEventArgs());UpdateLayout();Check(NoteText.Visibility==Visibility.Collapsed&&NotePreview.Visibility==Visibility.Visible&&NotePreview.IsReadOnly,"preview switches in place and is read only");
 // The link opener is swapped for a counter and restored in finally. Only a Control click may open
 // a link. A 100000-character run of '[' must render back at the same length.
 Check(NotePreview.Text.Contains("Заказ и курсив, nginx -t")&&!NotePreview.Text.Contains("# План"),"preview removes heading and inline markup");Check(NotePreview.Text.Contains("**без форматирования**")&&NotePreview.Text.Contains("\tWrite-Host"),"fenced code is literal and keeps indentation");var previewRuns=NotePreview.Document.Blocks.OfType<Paragraph>().SelectMany(p=>p.Inlines.OfType<Run>()).ToList();Check(previewRuns.Any(r=>r.Text=="План"&&r.FontSize==26&&r.FontWeight==FontWeights.SemiBold),"preview renders actual large heading");Check(previewRuns.Any(r=>r.Text=="Заказ"&&r.FontWeight==FontWeights.Bold),"preview renders actual bold text");Check(previewRuns.Any(r=>r.Text=="курсив"&&r.FontStyle==FontStyles.Italic),"preview renders actual italic text");var labelledLink=NotePreview.Links.Single(l=>l.Uri.Host=="notes.example");int opened=0;Uri target=null;var previousOpener=NotePreview.OpenLink;NotePreview.OpenLink=u=>{opened++;target=u;};try{Check(!NotePreview.TryOpenLink(labelledLink.Start,ModifierKeys.None)&&opened==0,"plain click never launches link");Check(!NotePreview.TryOpenLink(labelledLink.Start,ModifierKeys.Shift)&&opened==0,"other modifier never launches link");Check(NotePreview.TryOpenLink(labelledLink.Start,ModifierKeys.Control)&&opened==1&&target!.Host=="notes.example","Ctrl click opens target of labeled Markdown link");}finally{NotePreview.OpenLink=previousOpener;}Check(NotePreview.Links.Any(l=>l.Uri.Host=="example.com"),"bare https URL recognized in preview");Check(previewRuns.Any(r=>r.Text.StartsWith("https://example.com/")&&r.TextDecorations?.Count>0),"bare URL is visibly underlined in formatted preview");UpdateMarkdownPreview();UpdateMarkdownPreview();Check(NotePreview.Links.Count(l=>l.Uri.Host=="notes.example")==1,"repeated preview refresh does not duplicate hyperlinks");Check(NoteText.Links.Any(l=>l.Uri.Host=="example.com"),"bare URL recognized while editing source");var unsafeLinks=NoteFormatting.Render("[local](file:///C:/Windows) [script](javascript:alert) <script>alert(1)</script>",false);Check(!unsafeLinks.Styles.Any(s=>s.Url!=null)&&unsafeLinks.Text.Contains("<script>"),"file and script links rejected; HTML stays inert text");var large=NoteFormatting.Render(new string('[',100000),false);Check(large.Text.Length==100000,"large unmatched Markdown input remains literal");
 // Overwrites the note with other text, then restores the earlier backup and expects the original
 // Markdown to return.
 string txt=Path.Combine(output,"markdown-roundtrip.txt");TxtFiles.Export(txt,NoteText.Text);Check(File.ReadAllText(txt)==source,"TXT export retains editable Markdown");var backup=Path.Combine(output,"markdown.prbackup");store.Backup(backup);store.SaveNote(new Note{Id=noteId,CategoryId=note.CategoryId,Title=note.Title,Text="заменено"});store.Restore(backup);Check(store.GetNote(noteId,false)!.Text==source,"existing backup format preserves Markdown");
 // Toggling back must leave the source unchanged and hide the preview.
 ToggleMarkdownPreview(this,new RoutedEventArgs());Check(NoteText.Text==source&&NotePreview.Visibility==Visibility.Collapsed,"return to source preserves exact markup");File.WriteAllText(Path.Combine(output,"markdown-results.json"),JsonSerializer.Serialize(new{ok=true,checks},new JsonSerializerOptions{WriteIndented=true}));return checks.Count;
}
}
