/*
 * Runs a self-test of the store, recurrence rules, trash, backup formats and password generator
 * against a fresh data folder under the given root. Each step performs real store calls and then
 * checks the result with Expect, which records the check's label when it passes and throws when it
 * fails. Later steps depend on state left by earlier ones, such as the note, the recurring task
 * and the backup file, so the order matters. The outcome is written to productivity-results.json
 * with the passed labels, and the method returns 0 on success or 1 with the error.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace GallaLin;
internal static class ProductivityDiagnostics
{
 internal static int Run(string root)
 {
  // The root folder is created before the try block so that the results file can still be written
  // if opening the store fails.
  Directory.CreateDirectory(root);var checks=new List<string>();
  try
  {
   using var s=new Store(Path.Combine(root,"data"));
   var n=new Note{Title="Original title",Text="Original text",CategoryId=1};s.SaveNote(n);n.Title="New title";n.Text="New text";s.SaveNote(n);
   Expect(s.NoteHistory(n.Id).Single().Text=="Original text","history preserves pre-edit title and text",checks);
   for(int i=0;i<10;i++){n.Text="Typing "+i;s.SaveNote(n);}Expect(s.NoteHistory(n.Id).Count==1,"typing coalesces history to one snapshot per minute",checks);
   // After coalescing there is one version holding "Original text". Restoring it turns the current
   // "Typing 9" into the newest version at index 0.
   s.RestoreNoteVersion(n.Id,s.NoteHistory(n.Id)[0].Id);Expect(s.GetNote(n.Id)!.Text=="Original text"&&s.NoteHistory(n.Id)[0].Text=="Typing 9","restore keeps current content as a recoverable version",checks);
   // Each restore adds one version, so 35 restores would exceed the limit unless old versions are
   // trimmed to 30.
   for(int i=0;i<35;i++){s.RestoreNoteVersion(n.Id,s.NoteHistory(n.Id)[0].Id);}Expect(s.NoteHistory(n.Id).Count==30,"history is bounded to 30 versions",checks);
   s.SetFavorite("note",n.Id,true);Expect(s.Notes(null,"",true).Single().Id==n.Id,"notes favorite filter",checks);

   var t=new TaskItem{Title="Recurring",Description="Before\n- [x] Done\n- [ ] Waiting\nAfter",Due=Dates.Today,ListId=1,Reminder=Dates.Now+3600};t.Id=s.SaveTask(t);
   s.SetLinkedNotes(t.Id,new[]{n.Id});Expect(s.LinkedNotes(t.Id).Single().Id==n.Id&&s.LinkedTasks(n.Id).Single().Id==t.Id,"task-note links work in both directions",checks);
   s.SetFavorite("task",t.Id,true);s.SetRecurrence(t.Id,"daily",1);s.Complete(t.Id,true);
   // Completing a recurring task is expected to create a child task, found through the parent's
   // recurrence record.
   long child=s.Recurrence(t.Id).Child!.Value;var ct=s.Task(child)!;
   Expect(ct.Due==Dates.Day(DateTime.Today.AddDays(1))&&ct.Description.Contains("- [ ] Done")&&!ct.Description.Contains("[x]"),"completion generates next date and resets inline checklist",checks);
   Expect(s.LinkedNotes(child).Count==1&&s.IsFavorite("task",child)&&ct.Reminder>t.Reminder,"next occurrence retains links favorite and reminder time",checks);
   s.Complete(t.Id,true);Expect(s.Tasks("all",1,"",false).Count==1,"repeated completion never duplicates occurrence",checks);
   s.Complete(t.Id,false);Expect(s.Task(child)==null&&!s.Task(t.Id)!.IsDone,"undo removes untouched generated occurrence atomically",checks);
   s.Complete(t.Id,true);child=s.Recurrence(t.Id).Child!.Value;ct=s.Task(child)!;ct.Title="Edited immediately";s.SaveTask(ct);
   // This overload passes only if the call throws.
   Expect(()=>s.Complete(t.Id,false),"undo refuses to delete a next occurrence edited in the same second",checks);
   Expect(s.Task(child)!.Title==ct.Title&&s.Task(t.Id)!.IsDone,"failed undo leaves both tasks intact",checks);
   // The generated child is deleted by hand so that the new task created next may reuse its id.
   // Undo must then leave that unrelated task alone.
   var g=new TaskItem{Title="Delete generated",ListId=1,Due=Dates.Today};g.Id=s.SaveTask(g);s.SetRecurrence(g.Id,"daily",1);s.Complete(g.Id,true);long generated=s.Recurrence(g.Id).Child!.Value;s.DeleteTask(generated);
   var replacement=new TaskItem{Title="Unrelated replacement",ListId=1};replacement.Id=s.SaveTask(replacement);s.Complete(g.Id,false);
   Expect(s.Task(replacement.Id)!=null,"undo cannot delete unrelated task reusing manually removed occurrence id",checks);

   Expect(Store.NextOccurrence(new RepeatRule("monthly",1,31,null,null),new DateTime(2024,1,31),new DateTime(2024,1,31))==new DateTime(2024,2,29),"monthly repeat clamps leap February",checks);
   Expect(Store.NextOccurrence(new RepeatRule("monthly",1,31,null,null),new DateTime(2024,2,29),new DateTime(2024,2,29))==new DateTime(2024,3,31),"monthly repeat restores original day in March",checks);
   // Two-week steps from 1 January 2024 give 15 January, 29 January and 12 February, the first
   // date after the 1 February completion.
   Expect(Store.NextOccurrence(new RepeatRule("weekly",2,1,null,null),new DateTime(2024,1,1),new DateTime(2024,2,1))==new DateTime(2024,2,12),"overdue periodic repeat skips missed dates",checks);
   // With the "after" kind the due date comes from the completion date, so 1 February plus 3 days
   // gives 4 February and the old due date is ignored.
   Expect(Store.NextOccurrence(new RepeatRule("after",3,1,null,null),new DateTime(2020,1,1),new DateTime(2024,2,1))==new DateTime(2024,2,4),"interval after completion uses completion date",checks);

   s.DeleteNote(n.Id);Expect(s.GetNote(n.Id)==null&&!s.Notes(null,"",false).Any()&&!s.Notes(null,"",true).Any()&&s.Buckets(true,false)[0].Count==0&&s.LinkedNotes(child).Count==0,"trash excluded from normal reads search favorites counts and links",checks);
   Expect(()=>s.SaveNote(n),"stale editor cannot overwrite or resurrect trashed note",checks);
   Expect(s.TrashedNotes().Count==1&&s.NoteHistory(n.Id).Count==30,"trash retains full text and history",checks);
   string backup=Path.Combine(root,"v3.prbackup");s.Backup(backup);Expect(s.ValidateBackup(backup)==3,"format 3 backup validated",checks);
   s.RestoreNote(n.Id);Expect(s.GetNote(n.Id)!=null&&s.LinkedNotes(child).Count==1,"restore trash revives note and links",checks);
   s.Restore(backup);Expect(s.TrashedNotes().Count==1&&s.Recurrence(t.Id).Child==child&&s.IsFavorite("task",child),"format 3 restore retains trash history recurrence links favorites",checks);
   s.PurgeNote(n.Id);Expect(s.NoteHistory(n.Id).Count==0&&s.LinkedTasks(n.Id).Count==0&&!s.IsFavorite("note",n.Id),"permanent removal cascades history and links and clears favorite",checks);
   // The legacy file starts as a full format-3 backup taken while the note is live, and is then
   // stripped by Raw.
   string legacy=Path.Combine(root,"v2.prbackup");s.Restore(backup);s.RestoreNote(n.Id);s.Backup(legacy);
   // Dropping the newer tables and setting user_version to 2 makes the backup look like one
   // written by the older format.
   Raw(legacy,"DROP TABLE note_trash; DROP TABLE note_versions; DROP TABLE favorites; DROP TABLE task_notes; DROP TABLE task_recurrence; PRAGMA user_version=2;");
   s.Restore(legacy);Expect(s.GetNote(n.Id)!=null&&s.NoteHistory(n.Id).Count==0&&s.Recurrence(t.Id)==null,"legacy format 2 restore upgrades without losing notes and tasks",checks);
   // The database file name must be gallalin.db so that opening a Store on this folder finds it
   // and runs the startup migration.
   string migration=Path.Combine(root,"migration");Directory.CreateDirectory(migration);File.Copy(legacy,Path.Combine(migration,"gallalin.db"));
   using(var migrated=new Store(migration)){Expect(migrated.GetNote(n.Id)!=null&&migrated.Task(t.Id)!=null&&Directory.GetFiles(migration,"before-migration-*.prbackup").Length==1,"format 2 startup migrates with a pre-migration backup",checks);}

   var options=new GeneratorOptions(24,true,true,true,true,true,false,10);
   for(int i=0;i<100;i++)
   {
    string p=PasswordGenerator.Generate(options);
    // Generation is random, so the check is repeated 100 times. Each password must be 24
    // characters, contain every enabled class and exclude the look-alike characters listed.
    Expect(p.Length==24&&p.Any(char.IsUpper)&&p.Any(char.IsLower)&&p.Any(char.IsDigit)&&p.Any(c=>!char.IsLetterOrDigit(c))&&!p.Any(c=>"0O1Il|".Contains(c)),"generator charset guarantee "+i,checks);
   }
   var digits=PasswordGenerator.Generate(options with{Upper=false,Lower=false,Symbols=false});Expect(digits.All(char.IsDigit),"digits-only generator",checks);
   Expect(PasswordGenerator.Generate(options with{Phrase=true,Words=10}).Split('-').Length==10,"offline passphrase has configured number of words",checks);
   Expect(()=>PasswordGenerator.Generate(options with{Upper=false,Lower=false,Symbols=false,Digits=false}),"empty character set rejected",checks);
   string gp=Path.Combine(root,"generator.json");PasswordGenerator.Save(gp,options with{Length=48});Expect(PasswordGenerator.Load(gp).Length==48,"generator settings persisted",checks);
   // Serializes the anonymous object as ok plus the list of passed labels, with indentation.
   File.WriteAllText(Path.Combine(root,"productivity-results.json"),JsonSerializer.Serialize(new{ok=true,checks},new JsonSerializerOptions{WriteIndented=true}));return 0;
  }
  catch(Exception ex){File.WriteAllText(Path.Combine(root,"productivity-results.json"),JsonSerializer.Serialize(new{ok=false,error=ex.ToString(),checks},new JsonSerializerOptions{WriteIndented=true}));return 1;}
 }
 static void Expect(bool ok,string label,List<string> checks){if(!ok)throw new Exception(label);checks.Add(label);}
 /// <summary>
 /// Any exception counts as a pass; returning without one throws with the label.
 /// </summary>
 static void Expect(Action action,string label,List<string> checks){try{action();}catch{checks.Add(label);return;}throw new Exception(label);}
 /// <summary>
 /// Disabling pooling means the file is released when the connection is disposed, so later Restore
 /// or File.Copy calls are not blocked by a cached connection.
 /// </summary>
 internal static void Raw(string file,string sql){using var c=new SqliteConnection("Data Source="+file+";Pooling=False");c.Open();using var q=c.CreateCommand();q.CommandText=sql;q.ExecuteNonQuery();}
}
