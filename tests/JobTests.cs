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
  public static readonly string Repo=FindRepo();
  static string FindRepo(){var d=Path.GetDirectoryName(typeof(Launcher).Assembly.Location);while(!File.Exists(Path.Combine(d,"start")))d=Path.GetDirectoryName(d);return d;}
  public static string NewRoot(){return Path.Combine(Path.GetTempPath(),"ce-test-"+Guid.NewGuid().ToString("N"));}
  public static Process Start(string root,string args,bool input=false){return Process.Start(new ProcessStartInfo(Path.Combine(Repo,"start"),"--root "+Program.Quote(root)+" "+args){UseShellExecute=false,RedirectStandardInput=input,RedirectStandardOutput=input});}
  public static int Run(string root,string args){using(var p=Start(root,args)){if(!p.WaitForExit(900000)){p.Kill();throw new TimeoutException(args);}return p.ExitCode;}}
  public static Dictionary<string,object> Json(string root,string file){return Program.ReadJson(Path.Combine(root,file));}
  public static Dictionary<string,string> Tests(string root){return ((ArrayList)Json(root,"verification/results.json")["tests"]).Cast<Dictionary<string,object>>().ToDictionary(t=>(string)t["name"],t=>(string)t["status"]);}
 }
 public class JobTests {
  [Fact] public void SelfTestWritesItsReport(){
   string root=Launcher.NewRoot();
   Assert.Equal(0,Launcher.Run(root,"--self-test"));
   Assert.True(SetupPolicy.Flag(Launcher.Json(root,"self-test.json"),"ok"));
  }
  [Fact] public void ExtractOnlyLeavesThePayloadInAReleaseFolder(){
   string root=Launcher.NewRoot();
   Assert.Equal(0,Launcher.Run(root,"--extract-only"));
   string app=Directory.GetDirectories(Path.Combine(root,"app")).Single();
   Assert.Matches(@"^0\.1\.0-rc\.1-[0-9a-f]{12}$",Path.GetFileName(app));
   var keys=((ArrayList)Program.ReadJson(Path.Combine(app,"catalog.json"))["applications"]).Cast<Dictionary<string,object>>().Select(a=>(string)a["key"]);
   Assert.Equal(new[]{"obsidian","chrome","drive","tesseract","libreoffice","ffmpeg","pandoc"},keys);
   Assert.True(File.Exists(Path.Combine(app,"Engine.ps1")));
  }
  [Fact] public void RenderPreviewWritesAnImageATab(){
   string root=Launcher.NewRoot();
   Assert.Equal(0,Launcher.Run(root,"--render-preview"));
   foreach(var name in new[]{"setup-preview.png","setup-preview-1.png","setup-preview-2.png","setup-preview-3.png","setup-preview-4.png"})Assert.True(File.Exists(Path.Combine(root,name)),name);
  }
  [Fact] public void DiagnoseReportsThisMachineAndInstallsNothing(){
   string root=Launcher.NewRoot();
   Assert.Equal(0,Launcher.Run(root,"--diagnose"));
   Assert.Equal("diagnosed",Program.Text(Launcher.Json(root,"status.json"),"state"));
   var tools=(Dictionary<string,object>)Launcher.Json(root,"diagnostics.json")["tools"];
   Assert.Contains("Python",Program.Text((Dictionary<string,object>)tools["python"],"version"));
   Assert.Contains("終了: diagnosed",File.ReadAllText(Path.Combine(root,"headless-output.txt")));
   Assert.False(File.Exists(Path.Combine(root,"environment.json")));
  }
  [Fact] public void UiTestDiagnosesThroughTheWindow(){
   string root=Launcher.NewRoot();
   Assert.Equal(0,Launcher.Run(root,"--ui-test"));
   Assert.True(SetupPolicy.Flag(Launcher.Json(root,"ui-test.json"),"ok"));
  }
  // pause.request, made while the engine works, stops it at its next step with exit 0.
  [Fact] public void PauseRequestStopsARunAtTheNextStep(){
   string root=Launcher.NewRoot(),status=Path.Combine(root,"status.json");
   using(var p=Launcher.Start(root,"--diagnose")){
    while(!p.HasExited&&!(File.Exists(status)&&File.ReadAllText(status).Contains("running")))System.Threading.Thread.Sleep(20);
    File.WriteAllText(Path.Combine(root,"pause.request"),"pause");p.WaitForExit();
    Assert.Equal(0,p.ExitCode);
   }
   Assert.Equal("paused",Program.Text(Launcher.Json(root,"status.json"),"state"));
   Assert.False(File.Exists(Path.Combine(root,"diagnostics.json")));
  }
 }
}
