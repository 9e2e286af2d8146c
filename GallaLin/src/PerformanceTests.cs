using System.Text.Json;

namespace GallaLin;
internal static class PerformanceTests
{
 internal static int Run(string[] args)
 {
  // Exit code 2 means the --test-dir argument or its value is missing; no files are written in
  // that case.
  int i=Array.IndexOf(args,"--test-dir");if(i<0||i+1>=args.Length)return 2;var root=Path.GetFullPath(args[i+1]);Directory.CreateDirectory(root);var result=new Dictionary<string,object?>();
  // 1,200 notes, each with 100 lines, are imported so the diagnostics measure a realistically
  // large store.
  try{using var store=new Store(Path.Combine(root,"data"));var body=string.Join("\r\n",Enumerable.Range(0,100).Select(i=>$"Строка {i} — рабочая заметка с текстом и https://example.com/page/{i}"));store.ImportNotes(Enumerable.Range(0,1200).Select(i=>new Note{Title="Заметка "+i,Text=body,CategoryId=1}));store.Set("section","notes");
   // OnExplicitShutdown keeps the application from shutting down on its own when windows close, so
   // it ends only at the Shutdown call below.
   var app=new System.Windows.Application{ShutdownMode=System.Windows.ShutdownMode.OnExplicitShutdown};var w=new MainWindow(store,null,null,true);app.MainWindow=w;
   foreach(var pair in w.RunPerformanceDiagnostics())result[pair.Key]=pair.Value;w.DisposeBackground();app.Shutdown();result["success"]=true;}
  catch(Exception ex){result["success"]=false;result["error"]=ex.ToString();}
  // Runtime and processor count are recorded even when the run failed, so every report carries its
  // environment.
  result["runtime"]=System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;result["logical_processors"]=Environment.ProcessorCount;
  File.WriteAllText(Path.Combine(root,"performance.json"),JsonSerializer.Serialize(result,new JsonSerializerOptions{WriteIndented=true}));
  // Returns 0 on success and 1 when any step threw; the exception text is in performance.json.
  return result["success"] is true?0:1;
 }
}
