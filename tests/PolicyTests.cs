/*
 * Unit tests for the decision helpers in SetupPolicy, PowerShellStartup and Program; no process is
 * started. Inputs are compact JSON written with single quotes, which D swaps for double quotes
 * before deserializing through Program.Json. Timestamps are offsets from the current UTC time, so
 * time windows are tested without a fixed clock. Status, Result and Assess build one passing
 * baseline, and each assertion changes a single input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ClaudeEnvironment;
using Xunit;

namespace Tests {
 public class PolicyTests {
  /// <summary>
  /// Every single quote is replaced, so values in these strings can never contain an apostrophe.
  /// </summary>
  static Dictionary<string,object> D(string json){return Program.Json.Deserialize<Dictionary<string,object>>(json.Replace('\'','"'));}
  /// <summary>
  /// Round-trip "o" format; negative minutes lie in the past, e.g. At(-5) is five minutes ago.
  /// </summary>
  static string At(double minutes){return DateTime.UtcNow.AddMinutes(minutes).ToString("o");}
  static readonly string[] Required={"imports","pdf"};
  const string Passed="{'name':'imports','status':'PASS'},{'name':'pdf','status':'PASS'}";
  /// <summary>
  /// A run started 5 minutes ago and updated 1 minute ago. extra is spliced before the closing
  /// brace and must begin with a comma; the tests rely on a repeated key such as softwareReady
  /// replacing the earlier value.
  /// </summary>
  static Dictionary<string,object> Status(string state,string extra=""){return D("{'state':'"+state+"','softwareReady':true,'authenticated':true,'release':'0.1.0-rc.1','startedAt':'"+At(-5)+"','updatedAt':'"+At(-1)+"'"+extra+"}");}
  /// <summary>
  /// Checked 2 minutes ago, inside the run's window. ok is raw JSON, so "false" yields a boolean.
  /// </summary>
  static Dictionary<string,object> Result(string tests=Passed,double at=-2,string ok="true"){return D("{'ok':"+ok+",'checkedAt':'"+At(at)+"','tests':["+tests+"]}");}
  /// <summary>
  /// Defaults describe the fully passing case: matching release, not busy, unchanged selection,
  /// runtime present, and confirmed 2 equal to the expected 2.
  /// </summary>
  static SetupAssessment Assess(Dictionary<string,object> status,Dictionary<string,object> result=null,bool busy=false,bool match=true,bool runtime=true,int confirmed=2,string release="0.1.0-rc.1"){return SetupPolicy.Assess(status,result??Result(),release,busy,match,runtime,Required,2,confirmed);}

  [Fact] public void AssessReportsTheFirstOpenStageInOrder(){
   // Busy wins even though the state is failed and the selection changed.
   Assert.StartsWith("処理を進めています",Assess(Status("failed"),busy:true,match:false).Message);
   // A changed selection is reported ahead of the restart the same status asks for.
   Assert.StartsWith("導入するアプリの選択が変わりました",Assess(Status("failed",",'restartRequired':true"),match:false).Message);
   var restart=Assess(Status("failed",",'restartRequired':true"));Assert.True(restart.RestartRequired);Assert.StartsWith("Windowsの再起動が必要",restart.Message);
   foreach(var spelling in new[]{"restart_required","restart_pending","reboot_required"})Assert.True(Assess(Status(spelling)).RestartRequired);
   // The error's DOWNLOAD prefix picks the next action through Recovery.
   var failed=Assess(Status("failed",",'error':'DOWNLOAD_FAILED: x'"));Assert.Equal("セットアップは未完了です。",failed.Message);Assert.Equal(SetupPolicy.Recovery("DOWNLOAD"),failed.NextAction);
   Assert.Equal("セットアップを中断しました。",Assess(Status("paused")).Message);
   Assert.Equal("前回の処理の完了を確認できていません。",Assess(Status("starting")).Message);
   Assert.StartsWith("PC診断が終わりました",Assess(Status("diagnosed")).Message);
   Assert.Equal("まだソフトの準備を確認していません。",Assess(Status("software_ready",",'softwareReady':false")).Message);
   // The status release differs from "0.2.0", so the result no longer counts for this environment.
   Assert.Equal("現在の環境と一致する動作確認結果が必要です。",Assess(Status("software_ready"),release:"0.2.0").Message);
   var noRuntime=Assess(Status("software_ready"),runtime:false);Assert.False(noRuntime.SoftwareVerified);Assert.StartsWith("準備画面から",noRuntime.NextAction);
   // The software checks pass but the login is still open.
   var login=Assess(Status("software_ready",",'authenticated':false"));Assert.True(login.SoftwareVerified);Assert.False(login.Authenticated);Assert.StartsWith("ソフトの動作確認は済みました",login.Message);
   // confirmed must equal the expected 2; both 1 and 3 fail.
   Assert.False(Assess(Status("software_ready"),confirmed:1).CustomerConfirmed);
   Assert.False(Assess(Status("software_ready"),confirmed:3).CustomerConfirmed);
   var done=Assess(Status("software_ready"));Assert.True(done.CustomerConfirmed);Assert.Equal("ソフト・ログイン確認済み／本人の初回操作確認済み。",done.Message);
  }

  /// <summary>
  /// The window runs from startedAt, 5 minutes ago, to now. Results from 2 and 0.5 minutes ago
  /// count, while 6 minutes ago and 0.5 minutes ahead do not.
  /// </summary>
  [Fact] public void VerificationCountsOnlyAWholePassingResultFromThisRun(){
   var status=Status("software_ready");
   Assert.True(SetupPolicy.VerificationMatches(status,Result(),Required));
   Assert.True(SetupPolicy.VerificationMatches(status,Result(at:-0.5),Required));
   Assert.False(SetupPolicy.VerificationMatches(status,Result(at:-6),Required));
   Assert.False(SetupPolicy.VerificationMatches(status,Result(at:0.5),Required));
   Assert.False(SetupPolicy.VerificationMatches(status,Result(ok:"false"),Required));
   Assert.False(SetupPolicy.VerificationMatches(status,Result(Passed.Replace("'pdf','status':'PASS'","'pdf','status':'FAIL'")),Required));
   // A duplicated entry is rejected even when every status is PASS.
   Assert.False(SetupPolicy.VerificationMatches(status,Result(Passed+",{'name':'pdf','status':'PASS'}"),Required));
   Assert.False(SetupPolicy.VerificationMatches(status,Result("{'name':'imports','status':'PASS'}"),Required));
   // A bare string in tests rejects the whole result.
   Assert.False(SetupPolicy.VerificationMatches(status,Result(Passed+",'PASS'"),Required));
   // An unparseable startedAt rejects a result that would otherwise match.
   Assert.False(SetupPolicy.VerificationMatches(D("{'startedAt':'never'}"),Result(),Required));
  }

  [Fact] public void RecoveryTakesTheFirstMatchingAdvice(){
   string restriction=SetupPolicy.Recovery("POLICY"),wait=SetupPolicy.Recovery("LOCK");
   // The text contains both CHECKSUM and ACCESS_DENIED, and the checksum advice wins, so rule
   // order decides.
   Assert.StartsWith("取得したファイルの確認",SetupPolicy.Recovery("CHECKSUM and ACCESS_DENIED"));
   Assert.StartsWith("Windowsまたは組織の制限",restriction);
   // Lowercase access_timeout gets the same advice as POLICY, not the wait advice that
   // DOWNLOAD_TIMEOUT gets.
   Assert.Equal(restriction,SetupPolicy.Recovery("access_timeout"));
   Assert.StartsWith("前の処理が継続",wait);
   Assert.Equal(wait,SetupPolicy.Recovery("DOWNLOAD_TIMEOUT"));
   // Network advice is chosen even though the text also says restart.
   Assert.StartsWith("ネット接続を確認",SetupPolicy.Recovery("HTTP 503 restart"));
   Assert.StartsWith("作業を保存してWindowsを再起動",SetupPolicy.Recovery("REBOOT"));
   Assert.StartsWith("「確認結果・サポート」",SetupPolicy.Recovery(null));
  }

  /// <summary>
  /// Defaults are PowerShell 5.1, FullLanguage, effective Restricted and every scope Undefined.
  /// </summary>
  static Dictionary<string,object> Probe(string version="5.1.22621.1",string mode="FullLanguage",string effective="Restricted",string machine="Undefined",string currentUser="Undefined"){
   return D("{'version':'"+version+"','languageMode':'"+mode+"','effective':'"+effective+"','MachinePolicy':'"+machine+"','UserPolicy':'Undefined','Process':'Undefined','CurrentUser':'"+currentUser+"','LocalMachine':'Undefined'}");}
  [Fact] public void ProcessPolicyLiftsOnlyTheDefaultRestriction(){
   // Only this untouched default is lifted to RemoteSigned for the process.
   Assert.Equal("RemoteSigned",PowerShellStartup.ProcessPolicy(Probe()));
   // An AllSigned machine policy decides the effective policy, so no process override is returned.
   Assert.Equal("",PowerShellStartup.ProcessPolicy(Probe(effective:"AllSigned",machine:"AllSigned",currentUser:"Unrestricted")));
   Assert.Contains("POWERSHELL_VERSION",Assert.Throws<InvalidOperationException>(()=>PowerShellStartup.ProcessPolicy(Probe(version:"5.0"))).Message);
   Assert.Contains("POWERSHELL_VERSION",Assert.Throws<InvalidOperationException>(()=>PowerShellStartup.ProcessPolicy(D("{}"))).Message);
   Assert.Contains("POWERSHELL_LANGUAGE_POLICY",Assert.Throws<InvalidOperationException>(()=>PowerShellStartup.ProcessPolicy(Probe(mode:"ConstrainedLanguage"))).Message);
   Assert.Contains("CurrentUser",Assert.Throws<InvalidOperationException>(()=>PowerShellStartup.ProcessPolicy(Probe(currentUser:"Restricted"))).Message);
   // Probes whose effective policy disagrees with their scopes, or whose values are unknown, are
   // rejected as bad data rather than as a refusal.
   Assert.Throws<InvalidDataException>(()=>PowerShellStartup.ProcessPolicy(Probe(effective:"Unrestricted",machine:"AllSigned")));
   Assert.Throws<InvalidDataException>(()=>PowerShellStartup.ProcessPolicy(Probe(effective:"RemoteSigned")));
   Assert.Throws<InvalidDataException>(()=>PowerShellStartup.ProcessPolicy(Probe(effective:"Undefined")));
   Assert.Throws<InvalidDataException>(()=>PowerShellStartup.ProcessPolicy(Probe(currentUser:"Lenient")));
  }

  [Fact] public void ScriptInfoStartsBackgroundRunsAndConsolesApart(){
   var run=PowerShellStartup.ScriptInfo("ps.exe",@"C:\p\Engine.ps1"," -Mode Verify",false,Probe());
   // The policy switch comes before -File, the script path is quoted, and the extra arguments are
   // appended exactly as given, leading space included.
   Assert.Equal("-NoLogo -NoProfile -NonInteractive -ExecutionPolicy RemoteSigned -File \"C:\\p\\Engine.ps1\" -Mode Verify",run.Arguments);
   Assert.True(run.RedirectStandardOutput&&run.RedirectStandardError&&run.CreateNoWindow);
   // With Bypass in effect, ProcessPolicy returns nothing, so no -ExecutionPolicy switch appears,
   // and -NoExit keeps the console open.
   var console=PowerShellStartup.ScriptInfo("ps.exe","a.ps1","",true,Probe(effective:"Bypass",currentUser:"Bypass"));
   Assert.Equal("-NoLogo -NoProfile -NoExit -File \"a.ps1\"",console.Arguments);
   Assert.False(console.RedirectStandardOutput||console.CreateNoWindow);
   // A refusal from ProcessPolicy propagates out of ScriptInfo.
   Assert.Throws<InvalidOperationException>(()=>PowerShellStartup.ScriptInfo("ps.exe","a.ps1","",false,Probe(currentUser:"Restricted")));
  }

  [Fact] public void QuoteFollowsWindowsCommandLineRules(){
   // A trailing backslash is doubled so it cannot escape the closing quote; a backslash before a
   // quote becomes three.
   Assert.Equal("\"C:\\a b\\\\\"",Program.Quote("C:\\a b\\"));
   Assert.Equal("\"a\\\"b\"",Program.Quote("a\"b"));
   Assert.Equal("\"a\\\\\\\"b\"",Program.Quote("a\\\"b"));
   Assert.Equal("\"\"",Program.Quote(""));
  }

  [Fact] public void ContainedRejectsPathsOutsideTheFolder(){
   string app=Path.Combine(Path.GetTempPath(),"app");
   Assert.Equal(Path.Combine(app,"sub","x.ps1"),Program.Contained(app,"sub/x.ps1"));
   // Rejected even though "app-x" begins with the folder's name.
   Assert.Throws<InvalidDataException>(()=>Program.Contained(app,"../app-x/x.ps1"));
   Assert.Throws<InvalidDataException>(()=>Program.Contained(app,"/etc/passwd"));
  }
 }
}
