/*
 * Launcher for the setup. It picks a data root (the user's local application data folder, or
 * --root), verifies and unpacks the embedded payload, then runs one command-line action or opens
 * the setup window. Root and Payload are static state set in Main and read by the helpers, so
 * ExtractPayload must run before EngineInfo or OpenConsole. Headless runs hand the work to
 * Engine.ps1 only after PowerShellStartup approves the shell. JSON files under Root carry
 * requests, status and test results between the launcher and the scripts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace ClaudeEnvironment {
 internal static class Program {
  public const string Release="0.1.0-rc.1";
  public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=16777216};
  public static readonly Encoding Utf8=new UTF8Encoding(false);
  public static string Root,Payload;
  [STAThread] static int Main(string[] args){
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   try{Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ClaudeEnvironment");for(int i=0;i<args.Length;i++) if(args[i]=="--root"&&i+1<args.Length) Root=Path.GetFullPath(args[++i]);
    if(Array.IndexOf(args,"--self-test")>=0){SelfTest();return 0;}
    Directory.CreateDirectory(Root);Payload=ExtractPayload();if(Array.IndexOf(args,"--extract-only")>=0)return 0;
    if(Array.IndexOf(args,"--open-claude")>=0){OpenConsole("Claude");return 0;}
    if(Array.IndexOf(args,"--open-terminal")>=0){OpenConsole("Terminal");return 0;}
    if(Array.IndexOf(args,"--diagnose")>=0)return RunHeadless("Diagnose");
    if(Array.IndexOf(args,"--verify")>=0)return RunHeadless("Verify");
    // Both install modes need the --accept-installation flag. RunHeadless also checks consent in
    // request.json, but only for Install.
    if(Array.IndexOf(args,"--install")>=0||Array.IndexOf(args,"--runtime-only")>=0){if(Array.IndexOf(args,"--accept-installation")<0)throw new InvalidOperationException("Explicit --accept-installation and request.json consent are required.");return RunHeadless(Array.IndexOf(args,"--install")>=0?"Install":"RuntimeOnly");}
    bool preview=Array.IndexOf(args,"--render-preview")>=0;
    // The mutex name uses the first 24 hex digits of the SHA-256 of the lower-cased root, so
    // differently cased spellings of one root share a lock. RunHeadless builds the same name, so a
    // window and a headless run on one root exclude each other. Exit code 20 means one is already
    // running.
    bool created;using(Mutex mutex=new Mutex(true,"Local\\ClaudeEnvironment-"+Hash(Utf8.GetBytes(Root.ToLowerInvariant())).Substring(0,24),out created)){if(!created){MessageBox.Show("セットアップ画面はすでに開いています。開いている画面から続けてください。","Claude Code 環境セットアップ");return 20;}using(SetupForm form=new SetupForm(preview)){
     // The test window is placed off-screen and driven by pumping the message loop by hand,
     // polling every 25 ms for up to 120 seconds until the diagnosis stops working.
     if(Array.IndexOf(args,"--ui-test")>=0){form.StartPosition=FormStartPosition.Manual;form.Location=new Point(-10000,-10000);form.Show();Application.DoEvents();
      form.TestDiagnosis();DateTime deadline=DateTime.UtcNow.AddSeconds(120);
      while(form.IsWorking&&DateTime.UtcNow<deadline){Application.DoEvents();Thread.Sleep(25);}
      if(form.IsWorking)throw new TimeoutException("UI diagnostic test timed out");
      var status=ReadJson(Path.Combine(Root,"status.json"));if(Text(status,"state")!="diagnosed")throw new Exception("UI diagnostic failed");
      WriteJson(Path.Combine(Root,"ui-test.json"),new{ok=true,checks=new[]{"button event","worker start","responsive event loop","report readback","completion state"}});form.Close();return 0;}
     if(preview){form.StartPosition=FormStartPosition.Manual;form.Location=new Point(-10000,-10000);form.Show();Application.DoEvents();form.RenderViews();form.Close();return 0;}Application.Run(form);}mutex.ReleaseMutex();}return 0;}
   catch(Exception ex){try{Directory.CreateDirectory(Root);File.WriteAllText(Path.Combine(Root,"launcher-error.txt"),ex.GetType().Name+": "+ex.Message,Utf8);}catch{}
    // The error goes to launcher-error.txt, and a failure to write it is ignored. A dialog appears
    // unless one of the listed test, headless or install flags is present, so those runs end with
    // exit code 1 and the file only.
    if(Array.IndexOf(args,"--self-test")<0&&Array.IndexOf(args,"--diagnose")<0&&Array.IndexOf(args,"--render-preview")<0&&Array.IndexOf(args,"--ui-test")<0&&Array.IndexOf(args,"--extract-only")<0&&Array.IndexOf(args,"--verify")<0&&Array.IndexOf(args,"--install")<0&&Array.IndexOf(args,"--runtime-only")<0)MessageBox.Show("セットアップを開始できませんでした。\n\n"+ex.Message+"\n\n保護機能を無効にせず、配布元へこの内容を伝えてください。","Claude Code 環境セットアップ",MessageBoxButtons.OK,MessageBoxIcon.Warning);return 1;}}
  public static string Hash(byte[] bytes){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Appending the separator to the base keeps a sibling such as root2 from passing the prefix test
  /// for root. Example: "../escape" resolves beside Root and throws.
  /// </summary>
  public static string Contained(string dir,string rel){string baseFull=Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;string full=Path.GetFullPath(Path.Combine(dir,rel));if(!full.StartsWith(baseFull,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Package contains an invalid path");return full;}
  /// <summary>
  /// Quotes one argument for Windows command-line parsing. Backslashes before a quote are doubled
  /// and the quote is escaped. Trailing backslashes are doubled so the closing quote stays a quote;
  /// a path ending in one backslash gets two.
  /// </summary>
  public static string Quote(string s){return "\""+Regex.Replace(Regex.Replace(s,@"(\\*)""","$1$1\\\""),@"(\\+)$","$1$1")+"\"";}
  /// <summary>
  /// The embedded zip must match the embedded SHA-256 text before anything is written. Files go to
  /// app/&lt;release&gt;-&lt;first 12 hash digits&gt;, so each payload gets its own folder. Entries
  /// declaring more than 25 MiB (26214400 bytes) are refused, every path passes through Contained,
  /// and names ending in / become folders. A file is rewritten only when its content hash differs.
  /// </summary>
  static string ExtractPayload(){Assembly asm=Assembly.GetExecutingAssembly();byte[] data;using(Stream s=asm.GetManifestResourceStream("payload.zip"))using(MemoryStream ms=new MemoryStream()){if(s==null)throw new InvalidDataException("Payload is missing");s.CopyTo(ms);data=ms.ToArray();}string expected;using(StreamReader r=new StreamReader(asm.GetManifestResourceStream("payload.sha256"))) expected=r.ReadToEnd().Trim();if(Hash(data)!=expected)throw new InvalidDataException("Payload checksum mismatch");string app=Path.Combine(Root,"app",Release+"-"+expected.Substring(0,12));Directory.CreateDirectory(app);using(MemoryStream ms=new MemoryStream(data))using(ZipArchive archive=new ZipArchive(ms,ZipArchiveMode.Read)) foreach(var entry in archive.Entries){ if(entry.Length>26214400)throw new InvalidDataException("Oversized payload entry");string dest=Contained(app,entry.FullName);if(entry.FullName.EndsWith("/"))Directory.CreateDirectory(dest);else{Directory.CreateDirectory(Path.GetDirectoryName(dest));byte[] bytes;using(Stream z=entry.Open())using(MemoryStream bm=new MemoryStream()){z.CopyTo(bm);bytes=bm.ToArray();}if(!File.Exists(dest)||Hash(File.ReadAllBytes(dest))!=Hash(bytes))AtomicBytes(dest,bytes);}}return app;}
  /// <summary>
  /// Writes a uniquely named temporary file beside the target and then swaps it in rather than
  /// writing in place. An existing target is replaced, with its old content kept as .bak.
  /// </summary>
  public static void AtomicBytes(string path,byte[] data){Directory.CreateDirectory(Path.GetDirectoryName(path));string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllBytes(tmp,data);if(File.Exists(path))File.Replace(tmp,path,path+".bak",true);else File.Move(tmp,path);}
  public static void WriteJson(string path,object data){AtomicBytes(path,Utf8.GetBytes(Json.Serialize(data)));}
  public static Dictionary<string,object> ReadJson(string path){return Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path,Utf8));}
  public static string Text(Dictionary<string,object> d,string key){object v;return d.TryGetValue(key,out v)&&v!=null?v.ToString():"";}
  public static string Shell(){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","WindowsPowerShell","v1.0","powershell.exe");}
  /// <summary>
  /// Every launch re-probes PowerShell and records the result in startup-check.json with
  /// policyChanged false. The launcher only passes a per-process policy on the command line.
  /// </summary>
  public static Dictionary<string,object> CheckPowerShell() { var state=PowerShellStartup.Probe(Shell()); WriteJson(Path.Combine(Root,"startup-check.json"),new { checkedAt=DateTime.UtcNow.ToString("o"), host="Windows PowerShell", status=state, policyChanged=false }); return state; }
  /// <summary>
  /// CheckPowerShell runs first, and ScriptInfo throws through ProcessPolicy if the shell is
  /// refused, so the engine never starts under a blocked policy.
  /// </summary>
  public static ProcessStartInfo EngineInfo(string mode){
   return PowerShellStartup.ScriptInfo(Shell(),Path.Combine(Payload,"Engine.ps1"),
    " -Mode "+mode+" -Root "+Quote(Root)+" -RequestPath "+Quote(Path.Combine(Root,"request.json")),false,CheckPowerShell());}
  public static void OpenConsole(string action){
   if(!File.Exists(Path.Combine(Root,"environment.json"))) throw new InvalidOperationException("先にセットアップを完了してください。");
   var info=PowerShellStartup.ScriptInfo(Shell(),Path.Combine(Payload,"OpenConsole.ps1"),
    " -Root "+Quote(Root)+" -Action "+action+" -KeepOpen",true,CheckPowerShell());info.WorkingDirectory=Root;Process.Start(info);}
  public static void OpenUrl(string url){Uri u=new Uri(url);if(u.Scheme!="https")throw new InvalidOperationException("HTTPS required");Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}
  public static void OpenExtension(string url){
   // Checks Program Files, Program Files (x86) and per-user local application data, in that order,
   // and uses the first chrome.exe found.
   string chrome=null;foreach(var d in new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}){var p=Path.Combine(d,"Google","Chrome","Application","chrome.exe");if(File.Exists(p)){chrome=p;break;}}
   if(chrome==null)throw new InvalidOperationException("Chromeの導入後に追加できます。準備画面でChromeを選び、セットアップを実行してください。");
   Process.Start(new ProcessStartInfo(chrome,Quote(url)){UseShellExecute=true});
  }
  public static void OpenFolder(string path){Directory.CreateDirectory(path);Process.Start(new ProcessStartInfo("explorer.exe",Quote(path)){UseShellExecute=true});}
  /// <summary>
  /// Copies the running executable to Root\ClaudeEnvironment.exe unless it is already running from
  /// that exact file.
  /// </summary>
  public static void InstallOwnLauncher(){string current=Assembly.GetExecutingAssembly().Location;string dest=Path.Combine(Root,"ClaudeEnvironment.exe");if(!string.Equals(Path.GetFullPath(current),Path.GetFullPath(dest),StringComparison.OrdinalIgnoreCase))AtomicBytes(dest,File.ReadAllBytes(current));}
  /// <summary>
  /// Opening setup.lock with no sharing and closing it at once throws if another process holds the
  /// file open, which acts as a quick busy check. An old pause.request is then removed so it cannot
  /// stop the new run.
  /// </summary>
  public static void PrepareRun(){using(new FileStream(Path.Combine(Root,"setup.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){}string pause=Path.Combine(Root,"pause.request");if(File.Exists(pause))File.Delete(pause);}
  static int RunHeadless(string mode){
   bool created;
   using(new Mutex(true,"Local\\ClaudeEnvironment-"+Hash(Utf8.GetBytes(Root.ToLowerInvariant())).Substring(0,24),out created)){
    if(!created)return 20;PrepareRun();
    // A missing request gets defaults with consent false and no apps or tests, so Install below
    // still refuses until consent is written.
    string request=Path.Combine(Root,"request.json");if(!File.Exists(request))WriteJson(request,new{apps=new string[0],consent=false,tests=new string[0],workspace=Path.Combine(Root,"test-workspace")});
    if(mode=="Install"){var req=ReadJson(request);if(!req.ContainsKey("consent")||!(req["consent"] is bool)||!(bool)req["consent"])throw new InvalidOperationException("Installation consent is required.");InstallOwnLauncher();}
    using(Process p=Process.Start(EngineInfo(mode))){Task<string> stdout=p.StandardOutput.ReadToEndAsync();Task<string> stderr=p.StandardError.ReadToEndAsync();
     // After two hours (7200000 ms) it returns 124 without killing the engine. Otherwise stdout
     // followed by stderr goes to headless-output.txt, and the engine's exit code is returned.
     if(!p.WaitForExit(7200000))return 124;File.WriteAllText(Path.Combine(Root,"headless-output.txt"),stdout.Result+stderr.Result,Utf8);return p.ExitCode;}
   }
  }
  static void SelfTest(){
   Directory.CreateDirectory(Root);
   bool traversal=false;try{Contained(Root,"../escape");}catch(InvalidDataException){traversal=true;}
   if(!traversal)throw new Exception("Traversal test failed");
   string p=Path.Combine(Root,"atomic-test.json");WriteJson(p,new{value="日本語 \" & 空白"});WriteJson(p,new{value="second"});
   if(Text(ReadJson(p),"value")!="second")throw new Exception("Atomic readback failed");
   Payload=ExtractPayload();if(!File.Exists(Path.Combine(Payload,"Engine.ps1")))throw new Exception("Extraction failed");
   File.WriteAllText(Path.Combine(Root,"self-test.json"),"{\"ok\":true,\"checks\":[\"path containment\",\"atomic JSON\",\"payload checksum and extraction\"]}",Utf8);
  }
 }
}
