/*
 * Gathers the apps to install and the user's consent, runs an external engine process in Diagnose,
 * Install or Verify mode, and follows its progress through JSON files under Program.Root. Start
 * writes request.json and status.json, then starts the worker; its output lines reach the UI
 * thread through Post, and Finished checks the exit code against status.json. A 750 ms timer calls
 * RefreshStatus, which reads status.json and verification/results.json, gets an assessment from
 * SetupPolicy.Assess, updates labels and enabled states, and writes completion.json. The
 * checkboxes the user ticks are stored in confirmations.json under a context hash of release,
 * payload, workspace and selection, so changing any of these clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace ClaudeEnvironment {
    /// <summary>
    /// Window with four tabs (prepare, progress, connect, support) whose controls are built in
    /// constructor order; tab indexes 1, 2 and 3 are hard-coded elsewhere for navigation.
    /// </summary>
    internal sealed class SetupForm : Form {
        static readonly Color Ink = Color.FromArgb(26, 38, 51);
        static readonly Color Muted = Color.FromArgb(88, 102, 115);
        static readonly Color Accent = Color.FromArgb(21, 103, 104);
        static readonly Color Paper = Color.FromArgb(246, 248, 250);

        TabControl tabs;
        CheckedListBox apps;
        Label banner, stage, summary, connectSummary, recovery, elapsed;
        ProgressBar progress;
        TextBox output;
        Button start, diagnose, verify, pause;
        CheckBox consent;
        Process worker;
        Timer timer;
        readonly List<Dictionary<string, object>> catalogApps = new List<Dictionary<string, object>>();
        /// <summary>
        /// One user-confirmation item on the connect tab. Dependencies lists catalog keys that must
        /// all be selected for the item to show; Buttons are enabled and disabled together with the
        /// item.
        /// </summary>
        sealed class InitialTask { public string Id; public string[] Dependencies; public FlowLayoutPanel Group; public CheckBox Check; public List<Button> Buttons = new List<Button>(); }
        readonly List<InitialTask> initialTasks = new List<InitialTask>();
        readonly List<Button> runtimeButtons = new List<Button>();
        readonly List<Button> operationButtons = new List<Button>();
        /// <summary>
        /// busy is true from a successful Start until Finished or a failed start; initializing
        /// blocks saving while checkboxes are set by code; pauseRequested stops a second pause
        /// request in the same run.
        /// </summary>
        bool busy, preview, initializing = true, pauseRequested;
        string lastState = "";
        string workspace;
        /// <summary>
        /// Context hash from the last Start (or from construction); when it differs from
        /// CurrentContext, the saved environment result no longer matches the current choices and
        /// Verify is disabled.
        /// </summary>
        string savedContext = "";
        /// <summary>
        /// Last serialized completion record that was written, so RefreshStatus rewrites
        /// completion.json only when its content changes.
        /// </summary>
        string persistedCompletion = "";
        /// <summary>
        /// Set when the engine could not be launched or its exit could not be recorded; while it is
        /// non-empty, RefreshStatus forces the state to failed. Start clears it.
        /// </summary>
        string launcherFailure = "";
        /// <summary>
        /// UTC start time of the current run for the elapsed label; MinValue means no run has
        /// started.
        /// </summary>
        DateTime runStarted = DateTime.MinValue;
        SetupAssessment assessment = new SetupAssessment();
        public bool IsWorking { get { return busy; } }
        public void TestDiagnosis() { diagnose.PerformClick(); }

        /// <summary>
        /// Saves a screenshot of each tab by selecting it, letting it paint with DoEvents, then
        /// drawing the whole form; for example, four tabs give setup-preview-1.png to
        /// setup-preview-4.png, and the first is also saved as setup-preview.png.
        /// </summary>
        public void RenderViews() {
            for (int i = 0; i < tabs.TabPages.Count; i++) {
                tabs.SelectedIndex = i;
                Application.DoEvents();
                using (Bitmap b = new Bitmap(Width, Height)) {
                    DrawToBitmap(b, new Rectangle(0, 0, Width, Height));
                    b.Save(Path.Combine(Program.Root, "setup-preview-" + (i + 1) + ".png"));
                    if (i == 0) b.Save(Path.Combine(Program.Root, "setup-preview.png"));
                }
            }
        }

        public SetupForm(bool isPreview) {
            preview = isPreview;
            Text = "Claude Code 環境セットアップ";
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Fits the window to the work area within 600–1000 by 450–760; for example, a 1366×728
            // area gives min(1000,1306)=1000 by min(760,638)=638.
            ClientSize = new Size(Math.Max(600, Math.Min(1000, area.Width - 60)), Math.Max(450, Math.Min(760, area.Height - 90)));
            // The minimum size is capped to the work area less a margin, so a small screen can
            // still hold the form.
            MinimumSize = new Size(Math.Min(820, area.Width - 30), Math.Min(600, area.Height - 50));
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Yu Gothic UI", 10);
            BackColor = Paper;
            ForeColor = Ink;
            AutoScaleMode = AutoScaleMode.Dpi;
            workspace = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ClaudeWork");

            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(22) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            Controls.Add(root);
            Panel header = new Panel { Dock = DockStyle.Fill };
            header.Controls.Add(new Label { Text = "Claude Code 環境セットアップ", Font = new Font("Yu Gothic UI", 22, FontStyle.Bold), AutoSize = true, Location = new Point(0, 0) });
            header.Controls.Add(new Label { Text = "Windows 11 · Intel / AMD 64bit\u3000｜\u3000必要な環境をまとめて準備", AutoSize = true, ForeColor = Muted, Location = new Point(2, 44) });
            root.Controls.Add(header, 0, 0);
            banner = new Label { Text = "先行検証版 0.1.0-rc.1\u3000署名・新品PCでの一式導入試験は未完了です。", Dock = DockStyle.Fill, BackColor = Color.FromArgb(255, 244, 219), Padding = new Padding(10), AutoEllipsis = true };
            root.Controls.Add(banner, 0, 1);
            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(18, 9) };
            root.Controls.Add(tabs, 0, 2);
            Label bottom = new Label { Text = "通常セットアップ後はターミナルを開き直して claude で起動できます。途中からの再開にも対応します。", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Muted, Font = new Font(Font.FontFamily, 9) };
            root.Controls.Add(bottom, 0, 3);
            // Order matters: BuildPrepare creates apps and consent and may load the workspace from
            // request.json, BuildConnect creates initialTasks, and both must exist before
            // CurrentContext and LoadConfirmations run.
            BuildPrepare(); BuildProgress(); BuildConnect(); BuildSupport();
            savedContext = CurrentContext();
            LoadConfirmations();
            initializing = false;
            // ItemCheck fires before the check state changes, so the handler is posted to run
            // later, when SelectedKeys reflects the new selection; a changed selection clears
            // consent and reloads confirmations for the new context.
            apps.ItemCheck += delegate(object s, ItemCheckEventArgs e) {
                Post(delegate {
                    if (!initializing) { consent.Checked = false; LoadConfirmations(); RefreshStatus(); }
                });
            };

            timer = new Timer { Interval = 750 };
            timer.Tick += delegate { RefreshStatus(); };
            timer.Start();
            // Closing is refused while a run is active; a pause is requested instead, so the
            // worker stops at its next step rather than being killed.
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                if (busy) { e.Cancel = true; Safe(delegate { RequestPause(); MessageBox.Show(this, "実行中の工程が終わった区切りで停止します。途中のインストールを強制終了しないため、この画面を開いたままお待ちください。", "処理の終了を待っています"); }); }
            };
            FormClosed += delegate { timer.Stop(); timer.Dispose(); };
            // In preview mode no state files are read; only control states are set.
            if (!preview) RefreshStatus(); else UpdateControls();
        }

        TabPage Page(string title) {
            TabPage p = new TabPage(title) { BackColor = Color.White, Padding = new Padding(18) };
            tabs.TabPages.Add(p);
            return p;
        }
        Label Note(string text) {
            // A height of 0 in MaximumSize lets the auto-sized label wrap at the given width and
            // grow downward; the width is never less than 500.
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(Math.Max(500, ClientSize.Width - 130), 0), Margin = new Padding(0, 0, 0, 14), ForeColor = Muted };
        }
        Button Button(string text, EventHandler click, bool primary = false) {
            Button b = new Button {
                Text = text, AccessibleName = text, AutoSize = true, MinimumSize = new Size(145, 42), Padding = new Padding(10, 3, 10, 3),
                Margin = new Padding(0, 6, 10, 6), FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Color.White, ForeColor = primary ? Color.White : Ink
            };
            b.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(205, 213, 220);
            b.Click += click; return b;
        }
        FlowLayoutPanel Flow() {
            return new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        }

        void BuildPrepare() {
            TabPage p = Page("1  準備"); p.AutoScroll = true;
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, AutoScroll = true };
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            p.Controls.Add(grid);
            grid.Controls.Add(Note("Windowsの初期設定とネット接続を済ませ、追加するアプリを選びます。\nClaudeは公式ネイティブ版、Python・Node.js・Git・文書処理・ブラウザは専用環境に導入します。\n追加アプリはWinGet公式カタログの導入時点の現行版を取得します。各項目の導入内容をご確認ください。"), 0, 0);
            apps = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false, Font = new Font(Font.FontFamily, 11) };
            grid.Controls.Add(apps, 0, 1);
            // Each catalog entry becomes one list row at the same index as in catalogApps;
            // SelectedKeys and the request restore below rely on this index match. The "default"
            // value sets the initial check.
            Dictionary<string, object> catalog = Program.ReadJson(Path.Combine(Program.Payload, "catalog.json"));
            foreach (object item in (ArrayList)catalog["applications"]) {
                Dictionary<string, object> app = (Dictionary<string, object>)item;
                catalogApps.Add(app);
                apps.Items.Add(Program.Text(app, "label") + "  —  " + AppVersion(app), Convert.ToBoolean(app["default"]));
            }
            // Restores the last run's selection: every row is checked only if its key is in the
            // saved apps list, so saved keys that are not in the catalog are dropped. A non-blank
            // saved workspace replaces the default folder.
            string request = Path.Combine(Program.Root, "request.json");
            if (File.Exists(request)) {
                try {
                    Dictionary<string, object> selected = Program.ReadJson(request); HashSet<string> keys = new HashSet<string>();
                    foreach (object key in (ArrayList)selected["apps"]) keys.Add(key.ToString());
                    for (int i = 0; i < catalogApps.Count; i++) apps.SetItemChecked(i, keys.Contains(Program.Text(catalogApps[i], "key")));
                    string savedWorkspace = Program.Text(selected, "workspace"); if (!string.IsNullOrWhiteSpace(savedWorkspace)) workspace = Path.GetFullPath(savedWorkspace);
                } catch (Exception) { banner.Text = "前回の準備情報を読み取れません。導入項目と保存先を確認してから再開してください。"; }
            }
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            actions.Controls.Add(Button("導入内容・配布元を見る", delegate { ShowCatalog(); }, false));
            actions.Controls.Add(Button("保存場所を開く", delegate { Program.OpenFolder(Program.Root); }, false));
            grid.Controls.Add(actions, 0, 2);
            consent = new CheckBox { Text = "選択したソフトの導入・ユーザーPATHへのclaude起動用フォルダの追加・各配布元の利用条件に同意します。", Dock = DockStyle.Fill, AutoSize = false, AccessibleName = "導入内容と利用条件への同意" };
            grid.Controls.Add(consent, 0, 3);
            FlowLayoutPanel primary = new FlowLayoutPanel { Dock = DockStyle.Fill };
            diagnose = Button("このPCを診断", delegate { Start("Diagnose"); }, false);
            start = Button("セットアップ開始 / 再開", delegate { Start("Install"); }, true);
            primary.Controls.Add(diagnose); primary.Controls.Add(start);
            grid.Controls.Add(primary, 0, 4);
        }

        void BuildProgress() {
            TabPage p = Page("2  進行状況");
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            p.Controls.Add(grid);
            stage = new Label { Text = "準備画面から開始してください。", AccessibleName = "現在の工程", Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 12, FontStyle.Bold), AutoEllipsis = true };
            grid.Controls.Add(stage, 0, 0);
            elapsed = new Label { Text = "", Dock = DockStyle.Fill, ForeColor = Muted };
            grid.Controls.Add(elapsed, 0, 1);
            progress = new ProgressBar { Dock = DockStyle.Fill, Style = ProgressBarStyle.Continuous, AccessibleName = "ソフトの準備状況" };
            grid.Controls.Add(progress, 0, 2);
            output = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(248, 250, 251), BorderStyle = BorderStyle.FixedSingle, AccessibleName = "処理の記録" };
            grid.Controls.Add(output, 0, 3);
            recovery = new Label { Dock = DockStyle.Fill, ForeColor = Muted, AutoEllipsis = true, Text = "" };
            grid.Controls.Add(recovery, 0, 4);
            FlowLayoutPanel navigation = new FlowLayoutPanel { Dock = DockStyle.Fill };
            pause = Button("次の区切りで停止", delegate { Safe(delegate { RequestPause(); }); }, false);
            pause.Enabled = false;
            navigation.Controls.Add(pause);
            // Index 2 is the connect tab, because BuildConnect is the third builder called.
            navigation.Controls.Add(Button("接続・初回確認へ", delegate { tabs.SelectedIndex = 2; }, false));
            navigation.Controls.Add(Button("確認結果・サポートへ", delegate { tabs.SelectedIndex = 3; }, false));
            grid.Controls.Add(navigation, 0, 5);
        }

        void BuildConnect() {
            TabPage p = Page("3  接続・初回確認");
            FlowLayoutPanel grid = Flow(); p.Controls.Add(grid);
            connectSummary = Note("先に準備画面からソフトを導入してください。");
            connectSummary.Font = new Font(Font.FontFamily, 11, FontStyle.Bold);
            grid.Controls.Add(connectSummary);
            grid.Controls.Add(Note("選択したアプリに必要な項目だけ表示します。利用する本人のアカウントで進め、実際に使えた項目へチェックしてください。\nチェックは本人の確認記録です。ログイン・ソフトの自動検査とは分けて保存します。"));
            // An empty dependency array makes this item apply to every selection.
            AddTask(grid, "claude", new string[0], "本人確認：Claudeにログインし、最初のタスクが実行できた", "ログイン", delegate { Program.OpenConsole("Login"); }, "Claudeを開く", delegate { Program.OpenConsole("Claude"); });
            Button failHelp = Button("ブラウザでログインできない場合", delegate { Safe(delegate { Program.OpenUrl("https://code.claude.com/docs/en/authentication"); }); }, false);
            // Group.Controls[1] is the button row, because AddTask adds the checkbox first and the
            // row second; the extra button is also put in Buttons so it is enabled with the item.
            initialTasks[0].Buttons.Add(failHelp); ((FlowLayoutPanel)initialTasks[0].Group.Controls[1]).Controls.Add(failHelp);
            AddTask(grid, "obsidian", new string[] { "obsidian" }, "本人確認：Obsidianで保存先Vaultを開き、ノートを作成・再表示できた", "手順を開く", delegate { Program.OpenUrl("https://help.obsidian.md/Getting+started/Create+a+vault"); }, null, null);
            // Shown only when both "chrome" and "obsidian" are selected.
            AddTask(grid, "web-clipper", new string[] { "chrome", "obsidian" }, "本人確認：Web Clipperを追加し、公開ページを意図したVaultへ保存できた", "Web Clipperを追加", delegate { Program.OpenExtension("https://chromewebstore.google.com/detail/obsidian-web-clipper/cnjifjpddelmedmihgijeibhnjfabmlf"); }, null, null);
            AddTask(grid, "single-file", new string[] { "chrome" }, "本人確認：SingleFileを追加し、保存したHTMLを開けた", "SingleFileを追加", delegate { Program.OpenExtension("https://chromewebstore.google.com/detail/singlefile/mpiodijhokgodhhofbcjdecpffjipkle"); }, null, null);
            AddTask(grid, "go-full-page", new string[] { "chrome" }, "本人確認：GoFullPageを追加し、ページ画像を保存・確認できた", "GoFullPageを追加", delegate { Program.OpenExtension("https://chromewebstore.google.com/detail/gofullpage-full-page-scre/fdpohaocaechififmbbbbbknoalclacl"); }, null, null);
            AddTask(grid, "drive", new string[] { "drive" }, "本人確認：Google Driveのアカウント・同期先を確認できた", "Driveの手順", delegate { Program.OpenUrl("https://support.google.com/drive/answer/10838124?hl=ja"); }, null, null);
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(880, 0) };
            verify = Button("動作を再確認", delegate { Start("Verify"); }, true);
            actions.Controls.Add(verify);
            Button terminal = Button("AI作業ターミナル", delegate { Safe(delegate { Program.OpenConsole("Terminal"); }); }, false);
            // Runtime buttons are enabled only after the software check passes and no run is
            // active.
            runtimeButtons.Add(terminal);
            actions.Controls.Add(terminal); actions.Controls.Add(Button("追加の連携・拡張", delegate { ShowExtras(); }, false)); grid.Controls.Add(actions);
        }

        /// <summary>
        /// Builds one confirmation group (checkbox and a row of one or two buttons), registers it
        /// in initialTasks and wraps each action in Safe; act2 is used only when button2 is
        /// non-null.
        /// </summary>
        void AddTask(FlowLayoutPanel parent, string id, string[] dependencies, string text, string button, Action act, string button2, Action act2) {
            FlowLayoutPanel group = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 2, 0, 8) };
            CheckBox c = new CheckBox { Text = text, AccessibleName = text, AutoSize = true, MaximumSize = new Size(Math.Max(500, ClientSize.Width - 140), 0) };
            InitialTask task = new InitialTask { Id = id, Dependencies = dependencies, Group = group, Check = c };
            initialTasks.Add(task);
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true };
            Button first = Button(button, delegate { Safe(act); }, false); task.Buttons.Add(first); row.Controls.Add(first);
            if (button2 != null) { Button second = Button(button2, delegate { Safe(act2); }, false); task.Buttons.Add(second); row.Controls.Add(second); }
            group.Controls.Add(c); group.Controls.Add(row);
            parent.Controls.Add(group);
            // Ticking a box saves at once, except while confirmations are being loaded by code.
            c.CheckedChanged += delegate { if (!initializing) Safe(delegate { SaveConfirmations(); }); };
        }

        void BuildSupport() {
            TabPage p = Page("4  確認結果・サポート");
            FlowLayoutPanel grid = Flow(); p.Controls.Add(grid);
            summary = new Label { Text = "まだ動作確認を実施していません。", AutoSize = true, MaximumSize = new Size(900, 0), Font = new Font(Font.FontFamily, 12, FontStyle.Bold), Margin = new Padding(0, 0, 0, 20) };
            grid.Controls.Add(summary);
            grid.Controls.Add(Note("問題が起きたときは、原因を確認してから「セットアップ開始 / 再開」を使います。完了済み項目は実体を再確認し、既存アプリやアカウント設定を削除しません。\n\nネット接続を戻す／Windowsの再起動待ちを解消する／組織の制限を管理者へ確認する、の順に状況に応じて対応してください。"));
            grid.Controls.Add(Button("確認結果とサンプルを開く", delegate { Safe(delegate { OpenLatestVerification(); }); }, false));
            grid.Controls.Add(Button("サポート用記録を保存", delegate { ExportReport(); }, false));
            grid.Controls.Add(Button("ログフォルダを開く", delegate { Safe(delegate { Program.OpenFolder(Path.Combine(Program.Root, "logs")); }); }, false));
            // Operation buttons depend only on busy, not on the assessment.
            Button retry = Button("診断をやり直す", delegate { Start("Diagnose"); }, false); operationButtons.Add(retry); grid.Controls.Add(retry);
            grid.Controls.Add(Note("サポート用記録にはアカウント認証ファイルや業務フォルダを含めません。送付は自動では行いません。\nSモード・組織のアプリ制限・Windowsの警告を、このツールから無効にはしません。"));
        }

        void ShowCatalog() {
            using (Form f = new Form { Text = "導入内容と配布元", Size = new Size(860, 660), StartPosition = FormStartPosition.CenterParent, Font = Font }) {
                FlowLayoutPanel grid = Flow(); grid.Padding = new Padding(18); f.Controls.Add(grid);
                grid.Controls.Add(Note("各ソフトはそれぞれの配布元の利用条件に従います。下のリンクで公式案内と利用条件を確認できます。\nClaudeは公式ネイティブ版。専用環境：Python、Node.js、Git、uv、検索、JSON、文書処理、自動操作用ブラウザ。"));
                foreach (Dictionary<string, object> a in catalogApps) {
                    string label = Program.Text(a, "label") + " / " + AppVersion(a);
                    grid.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 10, 0, 0) });
                    foreach (string key in new string[] { "homepage", "licenseUrl" }) {
                        // Only https links are shown; a missing value or any other scheme adds no
                        // link for that key.
                        string url = Program.Text(a, key); if (url.StartsWith("https://")) {
                            LinkLabel link = new LinkLabel { Text = key == "homepage" ? "公式案内" : "利用条件", AutoSize = true };
                            link.LinkClicked += delegate { Safe(delegate { Program.OpenUrl(url); }); };
                            grid.Controls.Add(link);
                        }
                    }
                }
                foreach (string[] item in new string[][] { new string[] { "Claude Code / Anthropic", "https://code.claude.com/docs/en/setup" }, new string[] { "Python", "https://docs.python.org/3/license.html" }, new string[] { "Node.js", "https://github.com/nodejs/node/blob/main/LICENSE" }, new string[] { "uv", "https://github.com/astral-sh/uv" }, new string[] { "Git", "https://git-scm.com/about/free-and-open-source" }, new string[] { "Playwright", "https://github.com/microsoft/playwright/blob/main/LICENSE" } }) {
                    string url = item[1]; LinkLabel link = new LinkLabel { Text = item[0] + "：公式案内・ライセンス", AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
                    link.LinkClicked += delegate { Safe(delegate { Program.OpenUrl(url); }); };
                    grid.Controls.Add(link);
                }
                f.ShowDialog(this);
            }
        }
        void ShowExtras() {
            ShowText("追加の連携・拡張", "パスワード管理は組織の採用製品を一つ選びます。\r\nhttps://bitwarden.com/download/\r\n\r\nReact Developer Tools（開発用）\r\nhttps://react.dev/learn/react-developer-tools\r\n\r\nClaude Codeの追加連携は公式ガイドで対応条件を確認してください。Playwrightのブラウザ操作とは別に設定が必要です。\r\nhttps://code.claude.com/docs/en/mcp\r\n\r\nMCP接続は各サービスのアカウント・組織・権限に合わせて設定が必要です。パスワードや既存の認証情報を配布物へコピーしないでください。");
        }
        void ShowText(string title, string body) {
            using (Form f = new Form { Text = title, Size = new Size(850, 620), StartPosition = FormStartPosition.CenterParent, Font = Font }) {
                f.Controls.Add(new TextBox { Text = body, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill });
                f.ShowDialog(this);
            }
        }
        /// <summary>
        /// Runs a UI action and shows any exception's message together with recovery advice from
        /// SetupPolicy, instead of letting it reach the event loop.
        /// </summary>
        void Safe(Action action) {
            try { action(); } catch (Exception ex) { MessageBox.Show(this, ex.Message + "\n\n" + SetupPolicy.Recovery(ex.Message), "確認が必要です", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        /// <summary>
        /// Entries with installPolicy "current_from_winget" show a fixed current-version label; all
        /// others show their catalog "version".
        /// </summary>
        string AppVersion(Dictionary<string, object> app) {
            if (Program.Text(app, "installPolicy") != "current_from_winget") return Program.Text(app, "version");
            return "提供元の現行版";
        }

        List<string> SelectedKeys() {
            List<string> keys = new List<string>();
            // Relies on list rows and catalogApps sharing indexes.
            for (int i = 0; i < catalogApps.Count; i++) if (apps.GetItemChecked(i)) keys.Add(Program.Text(catalogApps[i], "key"));
            return keys;
        }

        /// <summary>
        /// Hashes release, payload folder name, workspace and selected keys; a change to any of
        /// them gives a different value, which invalidates saved confirmations and turns off
        /// Verify.
        /// </summary>
        string CurrentContext() {
            return Program.Hash(Program.Utf8.GetBytes(SetupPolicy.SelectionContext(Program.Release, Path.GetFileName(Program.Payload), workspace, SelectedKeys())));
        }

        /// <summary>
        /// An item applies only when every dependency is selected; for example, {chrome, obsidian}
        /// with only chrome selected returns false.
        /// </summary>
        bool TaskApplies(InitialTask task) {
            HashSet<string> selected = new HashSet<string>(SelectedKeys());
            foreach (string dependency in task.Dependencies) if (!selected.Contains(dependency)) return false;
            return true;
        }

        /// <summary>
        /// Eight base test names plus one per selected optional app; for example, selecting
        /// tesseract and pandoc adds "ocr" and "pandoc" for ten in all.
        /// </summary>
        string[] RequiredTests() {
            List<string> required = new List<string>(new string[] { "imports", "csv-xlsx", "docx-pptx", "pdf", "image-chart", "claude-launch", "git-rg-jq", "browser-interaction" });
            HashSet<string> selected = new HashSet<string>(SelectedKeys());
            string[][] optional = new string[][] {
                new string[] { "tesseract", "ocr" }, new string[] { "libreoffice", "office-render" }, new string[] { "ffmpeg", "audio" }, new string[] { "pandoc", "pandoc" }
            };
            foreach (string[] item in optional) if (selected.Contains(item[0])) required.Add(item[1]);
            return required.ToArray();
        }

        /// <summary>
        /// Clears every box first, so a missing, stale or unreadable record leaves nothing checked.
        /// The record is used only when its schema and context match; boxes for items that do not
        /// apply stay cleared. initializing is held true so the CheckedChanged handlers don't save
        /// while boxes are set, then restored to its old value because the constructor calls this
        /// while it is already true.
        /// </summary>
        void LoadConfirmations() {
            bool previous = initializing; initializing = true;
            try {
                foreach (InitialTask task in initialTasks) task.Check.Checked = false;
                string file = Path.Combine(Program.Root, "confirmations.json"); if (!File.Exists(file)) return;
                Dictionary<string, object> record = Program.ReadJson(file);
                if (Program.Text(record, "schema") != "2" || Program.Text(record, "context") != CurrentContext()) return;
                object tasks; if (!record.TryGetValue("tasks", out tasks)) return; Dictionary<string, object> values = tasks as Dictionary<string, object>; if (values == null) return;
                foreach (InitialTask task in initialTasks) task.Check.Checked = TaskApplies(task) && SetupPolicy.Flag(values, task.Id);
            } catch (Exception ex) { Append("本人確認記録を読み取れません。初回操作を再確認してください。 " + ex.Message); }
            finally { initializing = previous; }
        }

        /// <summary>
        /// Items that do not apply are saved as false even if their box is checked, so the record
        /// matches the visible items; it saves under the current context, then refreshes so the
        /// counts update.
        /// </summary>
        void SaveConfirmations() {
            if (preview || initializing) return;
            Dictionary<string, object> tasks = new Dictionary<string, object>();
            foreach (InitialTask task in initialTasks) tasks[task.Id] = TaskApplies(task) && task.Check.Checked;
            Program.WriteJson(Path.Combine(Program.Root, "confirmations.json"), new { schema = 2, context = CurrentContext(), confirmedBy = "customer", confirmedAt = DateTime.UtcNow.ToString("o"), tasks = tasks });
            RefreshStatus();
        }

        /// <summary>
        /// Writes a pause.request marker under Program.Root; the worker is not stopped. Runs only
        /// once per active run.
        /// </summary>
        void RequestPause() {
            if (!busy || pauseRequested) return;
            Program.AtomicBytes(Path.Combine(Program.Root, "pause.request"), Program.Utf8.GetBytes("pause"));
            pauseRequested = true; pause.Enabled = false; pause.Text = "停止を予約しました";
            Append("停止を予約しました。実行中の工程が終わるまで、画面を開いたままお待ちください。");
        }

        void UpdateControls() {
            start.Enabled = !busy;
            diagnose.Enabled = !busy;
            apps.Enabled = !busy;
            consent.Enabled = !busy;
            pause.Enabled = busy && !pauseRequested;
            bool savedResult = File.Exists(Path.Combine(Program.Root, "environment.json"));
            // Verify needs a saved environment.json and a selection that matches the one used for
            // the last Start.
            verify.Enabled = !busy && savedResult && CurrentContext() == savedContext;
            int applicable = 0, completed = 0;
            foreach (InitialTask task in initialTasks) {
                bool applies = TaskApplies(task);
                task.Group.Visible = applies;
                // Confirmation items can be used only when they apply, the software is verified
                // and no run is active.
                task.Check.Enabled = applies && assessment.SoftwareVerified && !busy;
                foreach (Button button in task.Buttons) button.Enabled = applies && assessment.SoftwareVerified && !busy;
                if (applies) { applicable++; if (task.Check.Checked) completed++; }
            }
            foreach (Button button in runtimeButtons) button.Enabled = assessment.SoftwareVerified && !busy;
            foreach (Button button in operationButtons) button.Enabled = !busy;
            connectSummary.Text = assessment.Message + "\n" + assessment.NextAction + "\n本人による確認：" + completed + " / " + applicable + " 項目";
        }

        /// <summary>
        /// Throws, which Safe shows as a message, when busy, when no results exist, or when the
        /// results are older than the current run: for example, startedAt 10:00 and checkedAt 09:50
        /// count as stale, and either time failing to parse also counts as stale.
        /// </summary>
        void OpenLatestVerification() {
            if (busy) throw new InvalidOperationException("現在の処理が終わってから確認結果を開いてください。進行中は記録を確認できます。");
            string directory = Path.Combine(Program.Root, "verification"); string resultFile = Path.Combine(directory, "results.json");
            if (!File.Exists(resultFile)) throw new InvalidOperationException("まだ動作確認結果がありません。先にセットアップを実行してください。");
            Dictionary<string, object> result = Program.ReadJson(resultFile); Dictionary<string, object> status = Program.ReadJson(Path.Combine(Program.Root, "status.json"));
            DateTimeOffset started, checkedAt;
            if (!DateTimeOffset.TryParse(Program.Text(status, "startedAt"), out started) || !DateTimeOffset.TryParse(Program.Text(result, "checkedAt"), out checkedAt) || checkedAt < started) throw new InvalidOperationException("保存されているサンプルは前回の結果です。今回の動作確認を実行してください。現在の問題はログで確認できます。");
            // A recorded artifact directory is resolved against the verification folder through
            // Program.Contained; without it the verification folder itself is opened.
            string artifact = Program.Text(result, "artifactDirectory"); if (!String.IsNullOrEmpty(artifact)) directory = Program.Contained(directory, artifact);
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("今回の確認結果フォルダが見つかりません。動作を再確認してください。");
            Program.OpenFolder(directory);
        }

        /// <summary>
        /// Launches the engine in the given mode. Only Install needs consent. EngineInfo is called
        /// before PrepareRun, and runPrepared tracks whether PrepareRun finished, which decides
        /// whether the failure path may overwrite status.json.
        /// </summary>
        void Start(string mode) {
            if (busy) return;
            if (mode == "Install" && !consent.Checked) { MessageBox.Show(this, "導入内容と利用条件を確認して、同意にチェックしてください。", "導入前の確認"); return; }
            bool runPrepared = false;
            try {
                ProcessStartInfo info = Program.EngineInfo(mode); Program.PrepareRun(); runPrepared = true; launcherFailure = "";
                List<string> selected = SelectedKeys();
                // The request holds the selection, consent and workspace; the test list is always
                // empty here.
                Program.WriteJson(Path.Combine(Program.Root, "request.json"), new { apps = selected, consent = consent.Checked, tests = new string[0], workspace = workspace });
                // Records the context of this run so later RefreshStatus and UpdateControls calls
                // can tell whether the selection has changed since.
                savedContext = CurrentContext();
                Program.WriteJson(Path.Combine(Program.Root, "status.json"), new { state = "starting", current = "開始しています。", error = "", softwareReady = false, release = Program.Release });
                lastState = "starting";
                if (mode == "Install") Program.InstallOwnLauncher();
                // Resets the pause state and log, and shows the progress tab with a marquee bar
                // until the worker exits.
                busy = true; pauseRequested = false; pause.Text = "次の区切りで停止"; runStarted = DateTime.UtcNow; tabs.SelectedIndex = 1; progress.Style = ProgressBarStyle.Marquee; output.Clear();
                Append(mode == "Diagnose" ? "PCの状態を調べています。アプリはインストールしません。" : "処理を開始しました。必要な場合、Windowsの許可画面が表示されます。");
                RefreshStatus();
                worker = new Process { StartInfo = info, EnableRaisingEvents = true };
                // A null Data value marks the end of the stream and is skipped; lines are posted
                // because these events fire on worker threads.
                worker.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) Post(delegate { Append(e.Data); }); };
                worker.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) Post(delegate { Append(e.Data); }); };
                // The exiting process is passed along so Finished can ignore exits of processes
                // that are no longer the current worker.
                worker.Exited += delegate(object s, EventArgs e) { Post(delegate { Finished((Process)s); }); };
                worker.Start(); worker.BeginOutputReadLine(); worker.BeginErrorReadLine();
            } catch (Exception ex) {
                // Sets launcherFailure so every later refresh shows failed until the next Start.
                busy = false; pauseRequested = false; launcherFailure = ex.Message;
                if (worker != null) { worker.Dispose(); worker = null; }
                progress.Style = ProgressBarStyle.Continuous;
                // A failure to write this status is ignored; launcherFailure still forces the
                // failed display.
                if (runPrepared) try { Program.WriteJson(Path.Combine(Program.Root, "status.json"), new { state = "failed", current = "処理を開始できませんでした。", error = ex.Message, softwareReady = false, release = Program.Release }); } catch { }
                RefreshStatus();
                MessageBox.Show(this, "処理を開始できませんでした。\n\n" + ex.Message + "\n\n" + SetupPolicy.Recovery(ex.Message), "開始できませんでした", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// BeginInvoke needs a window handle; the exception is swallowed for the case where the
        /// handle goes away between the check and the call.
        /// </summary>
        void Post(Action a) { if (!IsDisposed && IsHandleCreated) { try { BeginInvoke(a); } catch (InvalidOperationException) { } } }
        void Append(string text) {
            // Keeps the log bounded: once it passes 100,000 characters only the last 70,000 are
            // kept; for example, 100,001 characters drops the first 30,001.
            if (output.TextLength > 100000) output.Text = output.Text.Substring(output.TextLength - 70000);
            output.AppendText(text + Environment.NewLine);
        }
        /// <summary>
        /// Returns early for stale or repeated exits. A nonzero exit changes status.json to failed
        /// unless the engine already recorded failed or paused; for example, exit code 3 with state
        /// "running" stores the error WORKER_EXIT_3.
        /// </summary>
        void Finished(Process finished) {
            if (worker == null || !Object.ReferenceEquals(worker, finished)) return;
            int code = worker.ExitCode; busy = false; pauseRequested = false; progress.Style = ProgressBarStyle.Continuous; worker.Dispose(); worker = null;
            if (code != 0) try {
                Dictionary<string, object> status = Program.ReadJson(Path.Combine(Program.Root, "status.json"));
                string state = Program.Text(status, "state"); if (state != "failed" && state != "paused") {
                    launcherFailure = "WORKER_EXIT_" + code; status["state"] = "failed"; status["softwareReady"] = false; status["error"] = launcherFailure; status["current"] = "処理を終了できませんでした。ログを確認してください。";
                    Program.WriteJson(Path.Combine(Program.Root, "status.json"), status);
                }
            } catch { launcherFailure = "WORKER_EXIT_" + code; }
            // Moves to the connect tab only when the software is verified.
            RefreshStatus(); if (assessment.SoftwareVerified) tabs.SelectedIndex = 2; Append("処理終了: " + code);
        }

        /// <summary>
        /// Builds the current assessment from status.json, results.json, launcherFailure and the
        /// confirmation counts, then updates the labels, progress bar and completion.json. Called
        /// by the timer, after each change in the selection or the run, and after each save.
        /// </summary>
        void RefreshStatus() {
            if (preview) return;
            Dictionary<string, object> status = new Dictionary<string, object>();
            Dictionary<string, object> result = new Dictionary<string, object>();
            string readError = "";
            try {
                string statusFile = Path.Combine(Program.Root, "status.json");
                if (File.Exists(statusFile)) status = Program.ReadJson(statusFile);
            } catch (Exception ex) {
                readError = ex.Message;
                // An unreadable status file counts as a failed run with a STATUS_READ_FAILED
                // error, not as an empty one.
                status["state"] = "failed"; status["error"] = "STATUS_READ_FAILED: " + ex.Message;
            }
            try {
                string resultFile = Path.Combine(Program.Root, "verification", "results.json");
                if (File.Exists(resultFile)) result = Program.ReadJson(resultFile);
            } catch (Exception ex) { readError = ex.Message; }
            // A launch failure overrides whatever the status file says.
            if (!String.IsNullOrEmpty(launcherFailure)) { status["state"] = "failed"; status["error"] = launcherFailure; status["softwareReady"] = false; status["current"] = "処理を開始できませんでした。"; }
            lastState = Program.Text(status, "state");
            int applicableCount = 0, confirmedCount = 0;
            foreach (InitialTask task in initialTasks) if (TaskApplies(task)) { applicableCount++; if (task.Check.Checked) confirmedCount++; }
            assessment = SetupPolicy.Assess(status, result, Program.Release, busy, CurrentContext() == savedContext, File.Exists(Path.Combine(Program.Root, "environment.json")), RequiredTests(), applicableCount, confirmedCount);
            string current = Program.Text(status, "current"); stage.Text = String.IsNullOrEmpty(current) ? assessment.Message : current; summary.Text = assessment.Message + "\n" + assessment.NextAction;
            recovery.Text = assessment.NextAction; if (!String.IsNullOrEmpty(readError)) recovery.Text = "確認記録を読み取れません。サポート用記録とログを確認してください。";
            // For example, 125 seconds shows as 2 minutes 5 seconds; the text also says whether a
            // pause is pending.
            if (busy && runStarted != DateTime.MinValue) { TimeSpan span = DateTime.UtcNow - runStarted; elapsed.Text = "経過 " + (int)span.TotalMinutes + "分 " + span.Seconds + "秒" + (pauseRequested ? "　停止を予約済み" : "　ネット接続や許可画面の確認待ちで時間がかかる場合があります"); }
            else elapsed.Text = assessment.RestartRequired ? "再起動後、同じファイルから続けられます。" : "";
            // The bar is set only when idle, because it shows a marquee while a run is active.
            if (!busy) progress.Value = assessment.SoftwareVerified ? 100 : 0;
            UpdateControls();
            // Both completed and operationVerified come from CustomerConfirmed. The record is
            // written only when its JSON differs from the last one written, so the timer does not
            // rewrite the file every 750 ms; after a failed write the cache is left unchanged, so
            // the write is tried again on the next refresh.
            if (!initializing) {
                var completion = new { schema = 1, context = CurrentContext(), softwareReady = assessment.SoftwareVerified, authenticated = assessment.Authenticated, completed = assessment.CustomerConfirmed, operationVerified = assessment.CustomerConfirmed, restartRequired = assessment.RestartRequired, runUpdatedAt = Program.Text(status, "updatedAt"), totalTaskCount = applicableCount, confirmedTaskCount = confirmedCount };
                string doneJson = Program.Json.Serialize(completion);
                if (doneJson != persistedCompletion) {
                    try { Program.WriteJson(Path.Combine(Program.Root, "completion.json"), completion); persistedCompletion = doneJson; }
                    catch (Exception ex) { recovery.Text = "確認状態を保存できません。ログを確認してください。 " + ex.Message; }
                }
            }
        }

        /// <summary>
        /// Zips a fixed list of state files under Program.Root, skipping any that are missing, and
        /// lets the user choose where to save it.
        /// </summary>
        void ExportReport() {
            Safe(delegate {
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "ZIP (*.zip)|*.zip", FileName = "Claude環境_確認記録_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".zip" }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    using (FileStream stream = new FileStream(dialog.FileName, FileMode.Create))
                    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create)) {
                        string[] files = new string[] { "startup-check.json", "command-registration.json", "status.json", "diagnostics.json", "confirmations.json", "completion.json", "verification/results.json" };
                        foreach (string file in files) {
                            string path = Path.Combine(Program.Root, file.Replace('/', Path.DirectorySeparatorChar));
                            if (!File.Exists(path)) continue;
                            // The setup root is replaced before the user profile, so if the root
                            // lies inside the profile its full path becomes one placeholder and
                            // not a profile placeholder with a remainder.
                            string text = File.ReadAllText(path, Program.Utf8).Replace(Program.Root, "[SETUP_ROOT]").Replace(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "[USERPROFILE]");
                            // Entry names keep forward slashes, so results.json is stored under a
                            // verification folder inside the archive.
                            ZipArchiveEntry entry = archive.CreateEntry(file);
                            using (StreamWriter writer = new StreamWriter(entry.Open(), Program.Utf8)) writer.Write(text);
                        }
                    }
                    MessageBox.Show(this, "確認記録を保存しました。必要に応じて内容を確認してから配布元へ送ってください。", "保存済み");
                }
            });
        }
    }
}
