/*
 * Turns saved setup status and test results into one message and next step for the user. Assess
 * walks a fixed chain of checks and stops at the first that applies, so earlier conditions, such
 * as a running job or a changed app selection, hide all later ones. Only when every check passes
 * is setup reported as verified, logged in and confirmed by the user. Recovery maps error text to
 * advice, and VerificationMatches decides whether a test result belongs to the current run.
 */
using System;
using System.Collections.Generic;

namespace ClaudeEnvironment {
 public sealed class SetupAssessment {
  public bool SoftwareVerified,Authenticated,CustomerConfirmed,RestartRequired;
  public string Message="",NextAction="";
 }
 public static class SetupPolicy {
  /// <summary>
  /// Value accepts any non-null value through ToString. Flag counts only a real boolean true, so a
  /// string "true" reads as false.
  /// </summary>
  public static string Value(Dictionary<string,object> source,string key){object value;return source!=null&&source.TryGetValue(key,out value)&&value!=null?value.ToString():"";}
  public static bool Flag(Dictionary<string,object> source,string key){object value;return source!=null&&source.TryGetValue(key,out value)&&value is bool&&(bool)value;}
  /// <summary>
  /// Matches upper-cased substrings in a fixed order, and the first group wins. For example,
  /// DOWNLOAD_HASH_MISMATCH gets the checksum advice rather than the network advice, and
  /// POWERSHELL_PROBE_TIMEOUT gets the wait-and-resume advice.
  /// </summary>
  public static string Recovery(string error){
   string code=(error??"").ToUpperInvariant();
   if(code.Contains("HASH_MISMATCH")||code.Contains("CHECKSUM"))return "取得したファイルの確認に失敗しました。保護機能を変更せず「サポート用記録を保存」で配布元へ確認してください。";
   if(code.Contains("POLICY")||code.Contains("SIGNATURE")||code.Contains("4551")||code.Contains("ACCESS")||code.Contains("DENIED")||code.Contains("許可"))return "Windowsまたは組織の制限を確認してください。保護機能を無効にせず、表示とサポート用記録を配布元へ伝えてください。";
   if(code.Contains("TIMEOUT")||code.Contains("ACTIVE")||code.Contains("LOCK"))return "前の処理が継続している可能性があります。ログを確認し、終了を確認してから同じファイルで再開してください。";
   if(code.Contains("DOWNLOAD")||code.Contains("NETWORK")||code.Contains("CONNECTION")||code.Contains("HTTP"))return "ネット接続を確認してから「セットアップ開始 / 再開」を押してください。完了済みの項目は再確認されます。";
   if(code.Contains("REBOOT")||code.Contains("RESTART"))return "作業を保存してWindowsを再起動し、同じファイルからセットアップを再開してください。";
   return "「確認結果・サポート」で原因とログを確認してください。原因を解消してから同じファイルで再開できます。";
  }
  /// <summary>
  /// Ordinal sorting makes the result independent of selection order. Example: selected b then a
  /// gives release, identity, workspace, a, b on separate lines.
  /// </summary>
  public static string SelectionContext(string release,string payloadIdentity,string workspace,IEnumerable<string> selected){var list=new List<string>(selected);list.Sort(StringComparer.Ordinal);return release+"\n"+payloadIdentity+"\n"+workspace+"\n"+string.Join("\n",list.ToArray());}
  /// <summary>
  /// Accepts a result only if ok is true and all three timestamps parse. checkedAt must lie between
  /// the run's startedAt and one minute after updatedAt. Every test must be a PASS with a unique
  /// name, and every required name must have passed. A duplicate name fails the whole result.
  /// </summary>
  public static bool VerificationMatches(Dictionary<string,object> status,Dictionary<string,object> result,IEnumerable<string> requiredTests){if(!Flag(result,"ok"))return false;DateTimeOffset started,updated,checkedAt;
   if(!DateTimeOffset.TryParse(Value(status,"startedAt"),out started)||!DateTimeOffset.TryParse(Value(status,"updatedAt"),out updated)||!DateTimeOffset.TryParse(Value(result,"checkedAt"),out checkedAt))return false;
   if(checkedAt<started||checkedAt>updated.AddMinutes(1))return false;
   object raw;var passed=new HashSet<string>(StringComparer.Ordinal);if(!result.TryGetValue("tests",out raw)||!(raw is System.Collections.IEnumerable))return false;
   foreach(var entry in (System.Collections.IEnumerable)raw){var item=entry as Dictionary<string,object>;if(item==null||Value(item,"status")!="PASS"||!passed.Add(Value(item,"name")))return false;}
   foreach(var required in requiredTests)if(!passed.Contains(required))return false;return true;}
  public static SetupAssessment Assess(Dictionary<string,object> status,Dictionary<string,object> result,string release,bool busy,bool selectionMatches,bool runtimePresent,IEnumerable<string> requiredTests,int requiredTasks,int confirmedTasks){
   // RestartRequired is copied from status before any early return, so the busy and
   // changed-selection answers carry it too.
   var assessment=new SetupAssessment();var state=Value(status,"state");assessment.RestartRequired=Flag(status,"restartRequired");
   if(busy){assessment.Message="処理を進めています。まだセットアップは完了していません。";assessment.NextAction="進行状況と経過時間を確認できます。停止は実行中の工程が終わった区切りで行います。";return assessment;}
   if(!selectionMatches){assessment.Message="導入するアプリの選択が変わりました。";assessment.NextAction="準備画面で利用条件に同意し「セットアップ開始 / 再開」で選択内容を反映してください。";return assessment;}
   if(assessment.RestartRequired||state=="restart_required"||state=="restart_pending"||state=="reboot_required"){assessment.RestartRequired=true;assessment.Message="Windowsの再起動が必要です。セットアップは未完了です。";assessment.NextAction=Recovery("RESTART_REQUIRED");return assessment;}
   if(state=="failed"){assessment.Message="セットアップは未完了です。";assessment.NextAction=Recovery(Value(status,"error"));return assessment;}
   if(state=="paused"){assessment.Message="セットアップを中断しました。";assessment.NextAction="続ける場合は準備画面で利用条件を確認し「セットアップ開始 / 再開」を押してください。";return assessment;}
   if(state=="running"||state=="starting"){assessment.Message="前回の処理の完了を確認できていません。";assessment.NextAction="ログを確認し、前の処理が終了してから「セットアップ開始 / 再開」を押してください。";return assessment;}
   if(state=="diagnosed"){assessment.Message="PC診断が終わりました。導入と動作確認はこれからです。";assessment.NextAction="準備画面で導入内容を確認し「セットアップ開始 / 再開」を押してください。";return assessment;}
   if(state!="software_ready"||!Flag(status,"softwareReady")){assessment.Message="まだソフトの準備を確認していません。";assessment.NextAction="準備画面の「このPCを診断」から始めてください。";return assessment;}
   // The result must match this release and this run. The advice depends on whether the runtime is
   // still present.
   if(!runtimePresent||Value(status,"release")!=release||!VerificationMatches(status,result,requiredTests)){assessment.Message="現在の環境と一致する動作確認結果が必要です。";assessment.NextAction=runtimePresent?"「動作を再確認」を押してください。失敗した場合は準備画面から再開します。":"準備画面からセットアップを再開し、必要なソフトを復旧してください。";return assessment;}
   assessment.SoftwareVerified=true;assessment.Authenticated=Flag(status,"authenticated");
   if(!assessment.Authenticated){assessment.Message="ソフトの動作確認は済みました。Claudeのログインを確認してください。";assessment.NextAction="「ログイン」で本人のアカウントへ接続した後「動作を再確認」を押してください。";return assessment;}
   // Confirmed tasks must equal the required count exactly, and at least one task must be
   // required. Example: with 3 required, either 2 or 4 confirmed stays here.
   if(requiredTasks<1||confirmedTasks<requiredTasks||confirmedTasks>requiredTasks){assessment.Message="ソフトとログインを確認しました。本人の初回操作が残っています。";assessment.NextAction="実際に使えた項目へチェックしてください。チェックは本人による確認として記録します。";return assessment;}
   assessment.CustomerConfirmed=true;assessment.Message="ソフト・ログイン確認済み／本人の初回操作確認済み。";assessment.NextAction="「Claudeを開く」から作業を始められます。本人の操作確認は自動試験とは別に記録しています。";return assessment;
  }
 }
}
