/*
 * Drives the program end to end by launching the repository's start script as a child process.
 * Each run gets its own temporary root folder, and the tests then inspect the JSON, text and image
 * files the run leaves there. Launcher finds the repository, starts processes with a time limit
 * and reads result files through Program.ReadJson. JobTests begins each job from an empty root,
 * while SetupJobTests shares one root that RuntimeFixture builds once with --runtime-only.
 * Parallel test execution is turned off for the assembly, so these processes run one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ClaudeEnvironment;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace Tests {
 // Each job runs as a user starts it: the README's start script, with its own --root.
 public static class Launcher {
  /// <summary>
  /// Resolved once, on first use of the class; every start path below is built from it.
  /// </summary>
  public static readonly string Repo=FindRepo();
  /// <summary>
  /// Walks up the parent folders from the test assembly's location until one holds a file named
  /// start. Past the filesystem root, GetDirectoryName returns null and Path.Combine then throws.
  /// </summary>
  static string FindRepo(){var d=Path.GetDirectoryName(typeof(Launcher).Assembly.Location);while(!File.Exists(Path.Combine(d,"start")))d=Path.GetDirectoryName(d);return d;}
  /// <summary>
  /// The "N" GUID format is 32 hex digits with no dashes, so roots never collide between runs.
  /// Nothing here creates the folder.
  /// </summary>
  public static string NewRoot(){return Path.Combine(Path.GetTempPath(),"ce-test-"+Guid.NewGuid().ToString("N"));}
  /// <summary>
  /// --root goes ahead of the job arguments and is passed through Program.Quote, so spaces in the
  /// temp path survive. With input true, stdin and stdout are redirected so a test can type
  /// commands and read the console. Redirection requires UseShellExecute false.
  /// </summary>
  public static Process Start(string root,string args,bool input=false){return Process.Start(new ProcessStartInfo(Path.Combine(Repo,"start"),"--root "+Program.Quote(root)+" "+args){UseShellExecute=false,RedirectStandardInput=input,RedirectStandardOutput=input});}
  /// <summary>
  /// Waits up to 900000 ms, which is 15 minutes. A run that takes longer is killed and surfaces as
  /// a TimeoutException carrying its arguments. The exit code is read before the using block
  /// disposes the process.
  /// </summary>
  public static int Run(string root,string args){using(var p=Start(root,args)){if(!p.WaitForExit(900000)){p.Kill();throw new TimeoutException(args);}return p.ExitCode;}}
  public static Dictionary<string,object> Json(string root,string file){return Program.ReadJson(Path.Combine(root,file));}
  /// <summary>
  /// Reduces verification/results.json to a map from test name to status, e.g. {"pandoc":"PASS"}.
  /// It assumes "tests" deserializes as an ArrayList of dictionaries, and ToDictionary throws on a
  /// repeated name.
  /// </summary>
  public static Dictionary<string,string> Tests(string root){return ((ArrayList)Json(root,"verification/results.json")["tests"]).Cast<Dictionary<string,object>>().ToDictionary(t=>(string)t["name"],t=>(string)t["status"]);}
 }
 public class JobTests {
  [Fact] public void SelfTestWritesItsReport(){
   string root=Launcher.NewRoot();
   Assert.Equal(0,Launcher.Run(root,"--self-test"));
   // Success is read from the report's ok field, not from the exit code alone.
   Assert.True(SetupPolicy.Flag(Launcher.Json(root,"self-test.json"),"ok"));
  }
  [Fact] public void ExtractOnlyLeavesThePayloadInAReleaseFolder(){
   string root=Launcher.NewRoot();
   Assert.Equal(0,Launcher.Run(root,"--extract-only"));
   // Single() fails unless app holds exactly one release folder.
   string app=Directory.GetDirectories(Path.Combine(root,"app")).Single();
   // The folder name is the release string plus 12 lowercase hex characters, e.g.
   // 0.1.0-rc.1-0123456789ab.
   Assert.Matches(@"^0\.1\.0-rc\.1-[0-9a-f]{12}$",Path.GetFileName(app));
   var keys=((ArrayList)Program.ReadJson(Path.Combine(app,"catalog.json"))["applications"]).Cast<Dictionary<string,object>>().Select(a=>(string)a["key"]);
   // Sequence equality also checks order, so the catalog's application order is under test.
   Assert.Equal(new[]{"obsidian","chrome","drive","tesseract","libreoffice","ffmpeg","pandoc"},keys);
   Assert.True(File.Exists(Path.Combine(app,"Engine.ps1")));
  }
  [Fact] public void RenderPreviewWritesAnImageATab(){
   string root=Launcher.NewRoot();
   Assert.Equal(0,Launcher.Run(root,"--render-preview"));
   // The base image plus four numbered ones; each assert carries the file name so a failure shows
   // which one is missing.
   foreach(var name in new[]{"setup-preview.png","setup-preview-1.png","setup-preview-2.png","setup-preview-3.png","setup-preview-4.png"})Assert.True(File.Exists(Path.Combine(root,name)),name);
  }
  [Fact] public void DiagnoseReportsThisMachineAndInstallsNothing(){
   string root=Launcher.NewRoot();
   Assert.Equal(0,Launcher.Run(root,"--diagnose"));
   Assert.Equal("diagnosed",Program.Text(Launcher.Json(root,"status.json"),"state"));
   var tools=(Dictionary<string,object>)Launcher.Json(root,"diagnostics.json")["tools"];
   // Only requires that the python version text contains "Python"; no specific version is
   // demanded.
   Assert.Contains("Python",Program.Text((Dictionary<string,object>)tools["python"],"version"));
   Assert.Contains("終了: diagnosed",File.ReadAllText(Path.Combine(root,"headless-output.txt")));
   // environment.json is written by setup jobs, so its absence is taken as proof that nothing was
   // installed.
   Assert.False(File.Exists(Path.Combine(root,"environment.json")));
  }
  [Fact] public void UiTestDiagnosesThroughTheWindow(){
   string root=Launcher.NewRoot();
   Assert.Equal(0,Launcher.Run(root,"--ui-test"));
   Assert.True(SetupPolicy.Flag(Launcher.Json(root,"ui-test.json"),"ok"));
   // The window must have written a request holding both consent and tests keys before it started
   // work.
   var request=Launcher.Json(root,"request.json");Assert.True(request.ContainsKey("consent")&&request.ContainsKey("tests"));
   // A diagnosis verifies nothing, so the window's completion record must not claim it.
   Assert.False(SetupPolicy.Flag(Launcher.Json(root,"completion.json"),"operationVerified"));
  }
  // pause.request, made while the engine works, stops it at its next step with exit 0.
  [Fact] public void PauseRequestStopsARunAtTheNextStep(){
   string root=Launcher.NewRoot(),status=Path.Combine(root,"status.json");
   // The loop polls every 20 ms until status.json's raw text contains "running" or the process has
   // already exited. Writing pause.request earlier could be seen before any step starts.
   using(var p=Launcher.Start(root,"--diagnose")){
    while(!p.HasExited&&!(File.Exists(status)&&File.ReadAllText(status).Contains("running")))System.Threading.Thread.Sleep(20);
    // WaitForExit has no timeout here, so a run that ignores the request hangs the test.
    File.WriteAllText(Path.Combine(root,"pause.request"),"pause");p.WaitForExit();
    Assert.Equal(0,p.ExitCode);
   }
   Assert.Equal("paused",Program.Text(Launcher.Json(root,"status.json"),"state"));
   // The missing diagnostics file shows the run stopped before it wrote its results.
   Assert.False(File.Exists(Path.Combine(root,"diagnostics.json")));
  }
  [Fact] public void InstallRefusesWithoutConsentThenSetsUpTheChosenApps(){
   string root=Launcher.NewRoot();
   // The first run has neither request.json nor the acceptance flag; the second has the flag but
   // still no request. Both must exit 1.
   Assert.Equal(1,Launcher.Run(root,"--install"));
   Assert.Equal(1,Launcher.Run(root,"--install --accept-installation"));
   Assert.Contains("consent is required",File.ReadAllText(Path.Combine(root,"launcher-error.txt")));
   Assert.False(File.Exists(Path.Combine(root,"environment.json")));
   // Grants consent for pandoc alone, with no extra tests and a workspace inside the root.
   Program.WriteJson(Path.Combine(root,"request.json"),new{apps=new[]{"pandoc"},consent=true,tests=new string[0],workspace=Path.Combine(root,"work")});
   Assert.Equal(0,Launcher.Run(root,"--install --accept-installation"));
   Assert.Equal("software_ready",Program.Text(Launcher.Json(root,"status.json"),"state"));
   Assert.Equal("PASS",Launcher.Tests(root)["pandoc"]);
   // Unlike --runtime-only, install registers commands and creates the chosen workspace folder.
   Assert.True(File.Exists(Path.Combine(root,"command-registration.json"))&&Directory.Exists(Path.Combine(root,"work")));
  }
 }
 // One working environment, made by --runtime-only, serves the jobs that need a finished setup.
 public class RuntimeFixture { public readonly string Root=Launcher.NewRoot(); public readonly int Code; public RuntimeFixture(){Code=Launcher.Run(Root,"--runtime-only --accept-installation");} }
 /// <summary>
 /// xUnit builds one RuntimeFixture for all tests in this class, so they share its root and any
 /// changes made to it. The constructor runs before each test and fails that test if setup did not
 /// exit 0.
 /// </summary>
 public class SetupJobTests : IClassFixture<RuntimeFixture> {
  /// <summary>
  /// The check names that both status and results must agree on for VerificationMatches.
  /// </summary>
  static readonly string[] Required={"imports","csv-xlsx","docx-pptx","pdf","image-chart","claude-launch","git-rg-jq","browser-interaction"};
  readonly string root;
  public SetupJobTests(RuntimeFixture setup){Assert.Equal(0,setup.Code);root=setup.Root;}
  [Fact] public void RuntimeOnlyVerifiesWithoutTouchingTheUserPath(){
   var status=Launcher.Json(root,"status.json");
   Assert.Equal("software_ready",Program.Text(status,"state"));
   Assert.True(SetupPolicy.VerificationMatches(status,Launcher.Json(root,"verification/results.json"),Required));
   Assert.True(File.Exists(Path.Combine(root,"environment.json")));
   // runtime-only leaves command registration, and so the user's path, untouched.
   Assert.False(File.Exists(Path.Combine(root,"command-registration.json")));
  }
  [Fact] public void VerifyRerunsTheChecksAndABrokenToolFailsItsCheck(){
   Assert.Equal(0,Launcher.Run(root,"--verify"));
   Assert.True(SetupPolicy.VerificationMatches(Launcher.Json(root,"status.json"),Launcher.Json(root,"verification/results.json"),Required));
   // The raw text is saved so the shared environment is restored for later tests, even when an
   // assertion throws.
   string file=Path.Combine(root,"environment.json"),saved=File.ReadAllText(file);
   try{
    // Points jq at /bin/false, which always exits nonzero, so only the check that runs jq should
    // fail.
    var environment=Launcher.Json(root,"environment.json");((Dictionary<string,object>)environment["tools"])["jq"]="/bin/false";Program.WriteJson(file,environment);
    Assert.Equal(1,Launcher.Run(root,"--verify"));
    var status=Launcher.Json(root,"status.json");
    Assert.Equal("failed",Program.Text(status,"state"));Assert.StartsWith("VERIFY_FAILED",Program.Text(status,"error"));Assert.Contains("git-rg-jq",Program.Text(status,"error"));
    // pdf still passing shows that one broken tool fails only its own check.
    Assert.Equal("FAIL",Launcher.Tests(root)["git-rg-jq"]);Assert.Equal("PASS",Launcher.Tests(root)["pdf"]);
   }finally{File.WriteAllText(file,saved);}
  }
  [Fact] public void OpenTerminalRefusesBeforeSetupThenOpensInTheWorkspace(){
   // A root with no setup, so the launcher must refuse.
   string fresh=Launcher.NewRoot();
   using(var p=Launcher.Start(fresh,"--open-terminal")){
    // The refusal is a message box for the person at the PC; Enter dismisses it.
    Process.Start("xdotool","search --sync --onlyvisible --name \"Claude Code\" windowfocus --sync key Return").WaitForExit(60000);
    // Waits up to 60 seconds for the dialog to be dismissed and the process to exit with 1.
    Assert.True(p.WaitForExit(60000));Assert.Equal(1,p.ExitCode);
   }
   Assert.Contains("先にセットアップを完了してください。",File.ReadAllText(Path.Combine(fresh,"launcher-error.txt")));
   using(var p=Launcher.Start(root,"--open-terminal",true)){
    // Typed into the terminal in one line ending in exit. The Python and Node snippets print 42
    // and 48, which proves their imports and runtimes work.
    p.StandardInput.WriteLine("Get-Location; python -c 'import docx, openpyxl; print(6*7)'; node -e 'console.log(6*8)'; git --version; rg --version; jq --version; claude --version; exit");p.StandardInput.Close();
    string output=p.StandardOutput.ReadToEnd();p.WaitForExit();
    Assert.Equal(0,p.ExitCode);
    // Get-Location must show root/test-workspace, the workspace the fixture's setup created.
    foreach(var expected in new[]{Path.Combine(root,"test-workspace"),"42","48","git version","ripgrep","jq-","(stand-in)"})Assert.Contains(expected,output);
   }
  }
 }
}
