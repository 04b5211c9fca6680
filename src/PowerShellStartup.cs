/*
 * Decides whether Windows PowerShell can run the setup scripts without changing any stored
 * execution policy. Probe runs one hidden PowerShell command that returns its version, language
 * mode, effective policy and per-scope policies as a JSON dictionary. ProcessPolicy checks that
 * dictionary and returns either "" or a policy to pass for one launch. ScriptInfo turns that
 * answer into launch settings. Refusals are exceptions whose messages begin with an upper-case
 * code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ClaudeEnvironment {
 public static class PowerShellStartup {
  /// <summary>
  /// Precedence order PowerShell uses to resolve the effective policy: the first scope not set to
  /// Undefined decides it.
  /// </summary>
  static readonly string[] Scopes=new[]{"MachinePolicy","UserPolicy","Process","CurrentUser","LocalMachine"};
  static readonly string[] Policies=new[]{"Undefined","Restricted","AllSigned","RemoteSigned","Unrestricted","Bypass"};
  /// <summary>
  /// Gives "" for a null dictionary, a missing key or a non-string value, so the checks below treat
  /// all three as invalid.
  /// </summary>
  static string Value(Dictionary<string,object> state,string name){object value;return state!=null&&state.TryGetValue(name,out value)&&value is string?(string)value:"";}
  public static string ProcessPolicy(Dictionary<string,object> state){
   Version version;if(!Version.TryParse(Value(state,"version"),out version)||version<new Version(5,1))throw new InvalidOperationException("POWERSHELL_VERSION: Windows PowerShell 5.1が必要です。Windowsの更新状態を確認してください。");
   if(Value(state,"languageMode")!="FullLanguage")throw new InvalidOperationException("POWERSHELL_LANGUAGE_POLICY: このPCではPowerShellの機能が管理設定で制限されています。組織の管理者へセットアップの利用許可を確認してください。");
   string first="Undefined",firstScope="";
   // A scope missing from the probe reads as "", which is not in Policies, so an incomplete report
   // stops here.
   foreach(var scope in Scopes){var value=Value(state,scope);if(Array.IndexOf(Policies,value)<0)throw new InvalidDataException("POWERSHELL_POLICY_UNREADABLE: 実行ポリシーを確認できません。サポート用記録を確認してください。");
    if(first=="Undefined"&&value!="Undefined"){first=value;firstScope=scope;}}
   // Cross-checks the probe. With no scope set, the effective policy must be PowerShell's default,
   // Restricted. Otherwise it must equal the highest-precedence scope. Any mismatch stops without
   // guessing.
   var effective=Value(state,"effective");if(Array.IndexOf(Policies,effective)<0||effective=="Undefined"||(first!="Undefined"&&effective!=first)||(first=="Undefined"&&effective!="Restricted"))throw new InvalidDataException("POWERSHELL_POLICY_UNREADABLE: 実行ポリシーの情報が一致しません。設定を変更せず停止しました。");
   // Examples: all scopes Undefined and effective Restricted returns RemoteSigned for this launch
   // only. An explicit Restricted in LocalMachine throws, naming LocalMachine. RemoteSigned in
   // CurrentUser returns "", so no override is passed.
   if(effective=="Restricted"){if(first=="Undefined")return "RemoteSigned";throw new InvalidOperationException("POWERSHELL_EXECUTION_POLICY: "+firstScope+"でスクリプトの実行が明示的に禁止されています。この設定を行った本人または組織管理者へ確認してください。インストーラーから設定は変更しません。");}
   return "";
  }
  public static ProcessStartInfo ScriptInfo(string shell,string script,string arguments,bool interactive,Dictionary<string,object> state){
   string policy=ProcessPolicy(state);
   string args="-NoLogo -NoProfile "+(interactive?"-NoExit":"-NonInteractive");
   if(policy.Length>0)args+=" -ExecutionPolicy "+policy;
   // The arguments text is appended directly after the quoted script path, so callers must begin
   // it with a space and quote their own values.
   ProcessStartInfo info=new ProcessStartInfo(shell,args+" -File "+Program.Quote(script)+arguments){UseShellExecute=false,CreateNoWindow=!interactive};
   if(!interactive){info.RedirectStandardOutput=true;info.RedirectStandardError=true;info.StandardOutputEncoding=Program.Utf8;info.StandardErrorEncoding=Program.Utf8;}
   return info;
  }
  public static Dictionary<string,object> Probe(string shell){
   if(!File.Exists(shell))throw new FileNotFoundException("POWERSHELL_MISSING: Windows PowerShellが見つかりません。Windowsの機能と組織の利用制限を確認してください。");
   var start=new ProcessStartInfo(shell,"-NoLogo -NoProfile -NonInteractive -Command "+Program.Quote("$ErrorActionPreference='Stop'; $s=@{version=$PSVersionTable.PSVersion.ToString();languageMode=$ExecutionContext.SessionState.LanguageMode.ToString();effective=(Get-ExecutionPolicy).ToString()}; foreach($p in Get-ExecutionPolicy -List){$s[$p.Scope.ToString()]=$p.ExecutionPolicy.ToString()}; $s|ConvertTo-Json -Compress")){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Program.Utf8,StandardErrorEncoding=Program.Utf8};
   // Both streams are drained asynchronously so a full stderr pipe cannot stall the child while
   // stdout is read; stderr text is discarded.
   using(var process=Process.Start(start)){var output=process.StandardOutput.ReadToEndAsync();process.StandardError.ReadToEndAsync();
    if(!process.WaitForExit(20000)){try{process.Kill();}catch{}throw new TimeoutException("POWERSHELL_PROBE_TIMEOUT: Windows PowerShellの確認が時間内に終わりませんでした。組織の制限とWindowsの状態を確認してください。");}
    process.WaitForExit();if(process.ExitCode!=0)throw new InvalidOperationException("POWERSHELL_PROBE_FAILED: Windows PowerShellの確認を開始できません。組織のアプリ実行制限を確認してください。");
    try{return Program.Json.Deserialize<Dictionary<string,object>>(output.Result);}catch(Exception){throw new InvalidDataException("POWERSHELL_POLICY_UNREADABLE: PowerShellの確認結果を読み取れません。");}}
  }
 }
}
