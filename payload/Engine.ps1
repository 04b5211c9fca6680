# Engine of the launcher: Diagnose, Install, RuntimeOnly and Verify. Written for Windows PowerShell 5.1.
# It writes ROOT/status.json whole at each step, a log per run under ROOT/logs and each step's line on
# standard output; pause.request stops it between steps. See the launcher's SetupPolicy for the states.
param(
    [Parameter(Mandatory = $true)][ValidateSet('Diagnose', 'Install', 'RuntimeOnly', 'Verify')][string]$Mode,
    [Parameter(Mandatory = $true)][string]$Root,
    [string]$RequestPath
)
$ErrorActionPreference = 'Stop'
$Utf8 = New-Object System.Text.UTF8Encoding $false
[Console]::OutputEncoding = $Utf8
if (-not $RequestPath) { $RequestPath = [IO.Path]::Combine($Root, 'request.json') }
$IsWin = [Environment]::OSVersion.Platform -eq 'Win32NT'
$Runtime = [IO.Path]::Combine($Root, 'runtime')
$PythonLib = [IO.Path]::Combine($Runtime, 'python')
$NodeModules = [IO.Path]::Combine($Runtime, 'node', 'node_modules')
$Catalog = @((Get-Content -Raw -Encoding UTF8 -LiteralPath ([IO.Path]::Combine($PSScriptRoot, 'catalog.json')) | ConvertFrom-Json).applications)
$Restart = $false

function Now { (Get-Date).ToUniversalTime().ToString('o') }
$Status = [ordered]@{ state = 'running'; current = ''; error = ''; softwareReady = $false; authenticated = $false; restartRequired = $false; release = '0.1.0-rc.1'; startedAt = (Now); updatedAt = '' }
$Log = [IO.Path]::Combine($Root, 'logs', ('{0}-{1}.log' -f $Mode, (Get-Date -Format 'yyyyMMdd-HHmmss')))
[void][IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($Log))

# Written to a temp file and swapped in, so the launcher never reads half a file.
function Write-Json([string]$Path, $Data) {
    $tmp = $Path + '.' + [guid]::NewGuid().ToString('N') + '.tmp'
    [IO.File]::WriteAllText($tmp, ($Data | ConvertTo-Json -Depth 8), $Utf8)
    if ([IO.File]::Exists($Path)) { [IO.File]::Replace($tmp, $Path, [NullString]::Value) } else { [IO.File]::Move($tmp, $Path) }
}
function Read-Json([string]$Path) { Get-Content -Raw -Encoding UTF8 -LiteralPath $Path | ConvertFrom-Json }
function Say([string]$Text) {
    $line = '[{0}] {1}' -f (Get-Date -Format 'HH:mm:ss'), $Text
    [Console]::Out.WriteLine($line); [IO.File]::AppendAllText($Log, $line + [Environment]::NewLine, $Utf8)
}
function Set-Status([string]$Current, [string]$State = 'running') {
    $Status.state = $State; $Status.current = $Current; $Status.updatedAt = Now
    Write-Json ([IO.Path]::Combine($Root, 'status.json')) $Status
}
# Each step first honours a pause made with the launcher's button or by closing its window.
function Step([string]$Text) {
    if ([IO.File]::Exists([IO.Path]::Combine($Root, 'pause.request'))) { throw (New-Object System.OperationCanceledException 'PAUSED') }
    Say $Text; Set-Status $Text
}
# Native tools run with their error stream merged into the text; stderr alone is no failure here.
function Run([string]$Exe, [string[]]$Arguments) {
    $ErrorActionPreference = 'Continue'; $global:LASTEXITCODE = 1
    $text = (& $Exe @Arguments 2>&1 | ForEach-Object { "$_" }) -join "`n"
    [IO.File]::AppendAllText($Log, $text + [Environment]::NewLine, $Utf8); $text
}
function Need([string]$Exe, [string[]]$Arguments) {
    if (-not $Exe) { throw 'tool not found' }
    $text = Run $Exe $Arguments
    if ($LASTEXITCODE -ne 0) { throw ('{0} exited with {1}: {2}' -f [IO.Path]::GetFileName($Exe), $LASTEXITCODE, $text) }
    $text
}
# Known folders come first (%VAR% stays unexpanded where a variable is missing, so that folder is skipped),
# then PATH. A command-line tool counts only when it answers --version, which skips Windows' app aliases.
function Find-Tool([string[]]$Names, [string[]]$Dirs = @(), [bool]$Probe = $true) {
    $found = @()
    foreach ($dir in $Dirs) { foreach ($name in $Names) { foreach ($ext in '.com', '.exe', '.cmd', '') { $found += [IO.Path]::Combine([Environment]::ExpandEnvironmentVariables($dir), $name + $ext) } } }
    foreach ($name in $Names) { $found += @(Get-Command $name -CommandType Application -ErrorAction SilentlyContinue | ForEach-Object { $_.Path }) }
    foreach ($path in $found) {
        if (-not [IO.File]::Exists($path)) { continue }
        if (-not $Probe) { return $path }
        Run $path @('--version') | Out-Null
        if ($LASTEXITCODE -eq 0) { return $path }
    }
}
function Version([string]$Path) { if ($Path) { ((Run $Path @('--version')) -split "`n")[0] } }
# A new install adds itself to the machine or user PATH; this process sees it only after reading them again.
function Update-Path {
    if ($IsWin) { $env:Path = ([Environment]::GetEnvironmentVariable('Path', 'Machine'), [Environment]::GetEnvironmentVariable('Path', 'User'), $env:Path) -join ';' }
}

$Tools = [ordered]@{
    python  = @{ names = @('python3', 'python', 'py'); winget = 'Python.Python.3.12' }
    node    = @{ names = @('node'); winget = 'OpenJS.NodeJS.LTS' }
    npm     = @{ names = @('npm'); winget = 'OpenJS.NodeJS.LTS' }
    git     = @{ names = @('git'); dirs = @('%ProgramFiles%\Git\cmd'); winget = 'Git.Git' }
    uv      = @{ names = @('uv'); winget = 'astral-sh.uv' }
    rg      = @{ names = @('rg'); winget = 'BurntSushi.ripgrep.MSVC' }
    jq      = @{ names = @('jq'); winget = 'jqlang.jq' }
    browser = @{ names = @('msedge', 'chrome', 'chromium', 'chromium-browser'); dirs = @('%ProgramFiles(x86)%\Microsoft\Edge\Application', '%ProgramFiles%\Microsoft\Edge\Application', '%ProgramFiles%\Google\Chrome\Application'); winget = 'Microsoft.Edge'; probe = $false }
}
function Find-Named([string]$Key) { $t = $Tools[$Key]; Find-Tool $t.names @($t.dirs | Where-Object { $_ }) ($t.probe -ne $false) }
function Find-Claude { Find-Tool @('claude') @('%USERPROFILE%\.local\bin') }
function Find-App([string]$Key) {
    $app = $Catalog | Where-Object { $_.key -eq $Key }
    $path = Find-Tool @($app.command) @($app.paths) $false
    if (-not $path) { throw "$($app.command) が見つかりません。" }
    $path
}
function Find-Winget { Find-Tool @('winget') @('%LOCALAPPDATA%\Microsoft\WindowsApps') }
function Test-Package([string]$Winget, [string]$Id) {
    Run $Winget @('list', '--id', $Id, '--exact', '--accept-source-agreements') | Out-Null
    $LASTEXITCODE -eq 0
}
# WinGet's answers: restart needed to finish or to install, restart started, MSI's 3010 and 1641; already installed
# or no newer version counts as done.
function Install-Package([string]$Id) {
    $winget = Find-Winget
    if (-not $winget) { throw "WINGET_MISSING: WinGet（アプリ インストーラー）が見つかりません。Microsoft Storeでアプリ インストーラーを更新してください。" }
    $text = Run $winget @('install', '--id', $Id, '--exact', '--silent', '--accept-package-agreements', '--accept-source-agreements')
    if ($LASTEXITCODE -in 0x8A150109, 0x8A15010A, 0x8A15010B, 3010, 1641) { $script:Restart = $true; Say "$Id は再起動後に使えるようになります。"; return }
    if ($LASTEXITCODE -ne 0 -and $LASTEXITCODE -notin 0x8A15010D, 0x8A150061, 0x8A15002B) { throw "WINGET_INSTALL_FAILED: $Id ($LASTEXITCODE) $text" }
    Update-Path
}

function Invoke-Diagnose {
    Step 'Windowsとディスクの状態を調べています。'
    $drive = New-Object IO.DriveInfo ([IO.Path]::GetPathRoot([IO.Path]::GetFullPath($Root)))
    $winget = Find-Winget
    $seen = [ordered]@{}
    foreach ($key in @('claude') + @($Tools.Keys)) {
        Step "$key を確認しています。"
        $path = if ($key -eq 'claude') { Find-Claude } else { Find-Named $key }
        $seen[$key] = [ordered]@{ path = $path; version = $(if ($key -ne 'browser') { Version $path }) }
    }
    $apps = [ordered]@{}
    foreach ($app in $Selected) { Step "$($app.label) の導入状況を確認しています。"; $apps[$app.key] = [bool]($winget -and (Test-Package $winget $app.wingetId)) }
    Write-Json ([IO.Path]::Combine($Root, 'diagnostics.json')) ([ordered]@{
        checkedAt = Now; windows = [Environment]::OSVersion.VersionString; architecture = [Runtime.InteropServices.RuntimeInformation]::OSArchitecture.ToString()
        powershell = $PSVersionTable.PSVersion.ToString(); root = $Root; freeBytes = $drive.AvailableFreeSpace
        winget = [ordered]@{ path = $winget; version = (Version $winget) }; tools = $seen; apps = $apps
    })
    $missing = @($seen.Keys | Where-Object { -not $seen[$_].path })
    Say ('見つからないもの: {0}' -f $(if ($missing) { $missing -join ', ' } else { 'なし' }))
    Set-Status 'PC診断が終わりました。' 'diagnosed'
}

# The working environment: each piece is looked for first and installed only where it is missing.
function Install-Environment([bool]$WithApps) {
    Step 'Claude（公式ネイティブ版）を確認しています。'
    $claude = Find-Claude
    if (-not $claude) {
        Step 'Claudeを公式インストーラーで導入しています。'
        try { $installer = Invoke-RestMethod -UseBasicParsing 'https://claude.ai/install.ps1' } catch { throw "CLAUDE_DOWNLOAD_FAILED: $($_.Exception.Message)" }
        & ([scriptblock]::Create($installer)) | ForEach-Object { Say "$_" }
        $claude = Find-Claude
        if (-not $claude) { throw 'CLAUDE_INSTALL_FAILED: 公式インストーラーの後もclaudeが見つかりません。' }
    }
    $paths = [ordered]@{ claude = $claude }
    foreach ($key in $Tools.Keys) {
        Step "$key を確認しています。"
        $path = Find-Named $key
        if (-not $path) { Step "$key を導入しています（$($Tools[$key].winget)）。"; Install-Package $Tools[$key].winget; $path = Find-Named $key }
        $paths[$key] = $path
    }
    foreach ($key in 'python', 'node', 'npm') { if (-not $paths[$key]) { throw "INSTALL_INCOMPLETE: $key が見つかりません。ログを確認してください。" } }
    Step 'Pythonの文書処理ライブラリを確認しています。'
    $env:PYTHONPATH = $PythonLib
    Run $paths.python @('-c', 'import openpyxl, docx, matplotlib, reportlab, pypdf') | Out-Null
    if ($LASTEXITCODE -ne 0) {
        Step 'Pythonの文書処理ライブラリを専用フォルダへ導入しています。'
        $text = Run $paths.python @('-m', 'pip', 'install', '--disable-pip-version-check', '--target', $PythonLib, 'openpyxl', 'python-docx', 'matplotlib', 'reportlab', 'pypdf')
        if ($LASTEXITCODE -ne 0) { throw "PYTHON_DOWNLOAD_FAILED: $text" }
    }
    Step 'Node.jsの文書・ブラウザ操作モジュールを確認しています。'
    $env:NODE_PATH = $NodeModules
    Run $paths.node @('-e', "require('pptxgenjs');require('playwright-core')") | Out-Null
    if ($LASTEXITCODE -ne 0) {
        Step 'Node.jsのモジュールを専用フォルダへ導入しています。'
        $text = Run $paths.npm @('install', '--prefix', [IO.Path]::GetDirectoryName($NodeModules), '--no-audit', '--no-fund', 'pptxgenjs@4', 'playwright-core@1')
        if ($LASTEXITCODE -ne 0) { throw "NODE_DOWNLOAD_FAILED: $text" }
    }
    if ($WithApps) {
        $winget = Find-Winget
        foreach ($app in $Selected) {
            Step "$($app.label) を確認しています。"
            if (-not ($winget -and (Test-Package $winget $app.wingetId))) { Step "$($app.label) を導入しています（WinGet）。"; Install-Package $app.wingetId }
        }
        Step 'claude起動用フォルダをユーザーPATHへ登録しています。'
        $folder = [IO.Path]::GetDirectoryName($claude)
        $user = @([Environment]::GetEnvironmentVariable('Path', 'User') -split ';' | Where-Object { $_ })
        if ($user -notcontains $folder) { [Environment]::SetEnvironmentVariable('Path', (@($user) + $folder) -join ';', 'User') }
        Write-Json ([IO.Path]::Combine($Root, 'command-registration.json')) ([ordered]@{
            folder = $folder; registeredAt = Now
            userPath = @([Environment]::GetEnvironmentVariable('Path', 'User') -split ';') -contains $folder
        })
    }
    [void][IO.Directory]::CreateDirectory($Workspace)
    Write-Json ([IO.Path]::Combine($Root, 'environment.json')) ([ordered]@{
        release = $Status.release; createdAt = Now; workspace = $Workspace; tools = $paths; pythonPath = $PythonLib; nodePath = $NodeModules
        paths = @($paths.Values | Where-Object { $_ } | ForEach-Object { [IO.Path]::GetDirectoryName($_) } | Select-Object -Unique)
    })
}

# Each check makes its own input in this run's folder, runs the tool on it and checks what comes back.
function Script([string]$Name, [string]$Text) { $path = [IO.Path]::Combine((Get-Location).Path, $Name); [IO.File]::WriteAllText($path, $Text, $Utf8); $path }
function Py([string]$Name, [string]$Text) { Need $Setup.tools.python @((Script $Name $Text)) }
function Js([string]$Name, [string]$Text, [string[]]$Arguments = @()) { Need $Setup.tools.node (@((Script $Name $Text)) + $Arguments) }
function Expect([string]$Text, [string]$Pattern) { if ($Text -notmatch $Pattern) { throw "expected '$Pattern' in: $Text" }; $Text }
$Checks = [ordered]@{
    'imports' = {
        Py 'imports.py' "import openpyxl, docx, matplotlib, reportlab, pypdf`nprint(openpyxl.__version__, matplotlib.__version__, reportlab.Version, pypdf.__version__)"
        Js 'imports.js' "require('pptxgenjs'); console.log(require('playwright-core/package.json').version)"
    }
    'csv-xlsx' = { Py 'csv_xlsx.py' @'
import csv, openpyxl
rows = [["品目", "数量"], ["りんご", 3], ["みかん", 5]]
with open("sample.csv", "w", newline="", encoding="utf-8") as f: csv.writer(f).writerows(rows)
book = openpyxl.Workbook()
with open("sample.csv", encoding="utf-8") as f:
    for row in csv.reader(f): book.active.append([int(v) if v.isdigit() else v for v in row])
book.save("sample.xlsx")
back = [list(r) for r in openpyxl.load_workbook("sample.xlsx").active.iter_rows(values_only=True)]
assert back == rows, back
print(back)
'@ }
    'docx-pptx' = {
        Js 'pptx.js' "const P = require('pptxgenjs'); const p = new P(); p.addSlide().addText('pptx sample 456', { x: 1, y: 1, w: 8, h: 1 }); p.writeFile({ fileName: 'sample.pptx' }).then(f => console.log(f), e => { console.error(e); process.exit(1); });"
        Py 'docx_pptx.py' @'
import docx, zipfile
d = docx.Document(); d.add_heading("確認文書", 1); d.add_paragraph("docx sample 123"); d.save("sample.docx")
assert "docx sample 123" in [p.text for p in docx.Document("sample.docx").paragraphs]
assert "pptx sample 456" in zipfile.ZipFile("sample.pptx").read("ppt/slides/slide1.xml").decode("utf-8")
print("sample.docx sample.pptx")
'@
    }
    'pdf' = { Py 'pdf.py' @'
from reportlab.pdfgen import canvas
import pypdf
c = canvas.Canvas("sample.pdf"); c.drawString(72, 720, "PDF sample 789"); c.save()
text = pypdf.PdfReader("sample.pdf").pages[0].extract_text()
assert "PDF sample 789" in text, text
print(text)
'@ }
    'image-chart' = { Py 'chart.py' @'
import matplotlib
matplotlib.use("Agg")
import matplotlib.pyplot as plt
plt.bar(["A", "B", "C"], [3, 5, 2]); plt.savefig("chart.png", dpi=80)
image = plt.imread("chart.png")
assert image.shape[0] > 100 and image.std() > 0, image.shape
print("chart.png", image.shape)
'@ }
    'claude-launch' = { $text = Expect (Need $Setup.tools.claude @('--version')) '\d+\.\d+'; Script 'claude-version.txt' $text | Out-Null; $text }
    'git-rg-jq' = {
        $repo = [IO.Path]::Combine((Get-Location).Path, 'repo'); [void][IO.Directory]::CreateDirectory($repo)
        [IO.File]::WriteAllText([IO.Path]::Combine($repo, 'note.txt'), "needle 42`n", $Utf8)
        [IO.File]::WriteAllText([IO.Path]::Combine($repo, 'data.json'), '{"items":[1,2,3]}', $Utf8)
        Need $Setup.tools.git @('-C', $repo, 'init', '-q') | Out-Null
        Need $Setup.tools.git @('-C', $repo, 'add', '.') | Out-Null
        Need $Setup.tools.git @('-C', $repo, '-c', 'user.name=check', '-c', 'user.email=check@localhost', 'commit', '-q', '-m', 'sample') | Out-Null
        Expect (Need $Setup.tools.git @('-C', $repo, 'log', '-1', '--format=%s')) '^sample$'
        Expect (Need $Setup.tools.rg @('-n', 'needle', $repo)) 'needle 42'
        Expect (Need $Setup.tools.jq @('.items|length', [IO.Path]::Combine($repo, 'data.json'))) '^3$'
    }
    'browser-interaction' = { Js 'browser.js' @'
const { chromium } = require('playwright-core');
(async () => {
  const browser = await chromium.launch({ executablePath: process.argv[2], args: process.platform === 'win32' ? [] : ['--no-sandbox'] });
  const page = await browser.newPage();
  await page.setContent('<button onclick="document.getElementById(\'out\').textContent = \'clicked\'">Go</button><p id="out"></p>');
  await page.click('button');
  const text = await page.textContent('#out');
  await page.screenshot({ path: 'page.png' }); await browser.close();
  if (text !== 'clicked') throw new Error('page said: ' + text);
  console.log(text);
})().catch(e => { console.error(e); process.exit(1); });
'@ @($Setup.tools.browser) }
    'ocr' = {
        Py 'ocr.py' "import matplotlib`nmatplotlib.use('Agg')`nimport matplotlib.pyplot as plt`nf = plt.figure(figsize=(6, 1.5)); f.text(0.05, 0.3, 'OCR CHECK 2468', fontsize=40); f.savefig('ocr.png', dpi=100, facecolor='white')" | Out-Null
        Need (Find-App 'tesseract') @('ocr.png', 'ocr') | Out-Null
        Expect (Get-Content -Raw -Encoding UTF8 'ocr.txt') 'OCR CHECK 2468'
    }
    'office-render' = {
        Py 'office.py' "import docx`nd = docx.Document(); d.add_paragraph('Office render 1357'); d.save('office.docx')" | Out-Null
        $profile = 'file:///' + [IO.Path]::Combine((Get-Location).Path, 'office-profile').Replace('\', '/').TrimStart('/')
        Need (Find-App 'libreoffice') @('--headless', "-env:UserInstallation=$profile", '--convert-to', 'pdf', 'office.docx') | Out-Null
        Py 'office_check.py' "import pypdf`ntext = pypdf.PdfReader('office.pdf').pages[0].extract_text()`nassert 'Office render 1357' in text, text`nprint(text)"
    }
    'audio' = {
        Need (Find-App 'ffmpeg') @('-y', '-loglevel', 'error', '-f', 'lavfi', '-i', 'sine=frequency=440:duration=1', 'tone.wav') | Out-Null
        Py 'audio.py' "import wave`nw = wave.open('tone.wav'); seconds = w.getnframes() / w.getframerate()`nassert 0.9 < seconds < 1.1, seconds`nprint('tone.wav', seconds)"
    }
    'pandoc' = {
        Script 'sample.md' "# 確認`n`n**pandoc** sample`n" | Out-Null
        Need (Find-App 'pandoc') @('sample.md', '-o', 'sample.html') | Out-Null
        Expect (Get-Content -Raw -Encoding UTF8 'sample.html') '<strong>pandoc</strong>'
    }
}
$Optional = @{ tesseract = 'ocr'; libreoffice = 'office-render'; ffmpeg = 'audio'; pandoc = 'pandoc' }

function Invoke-Checks {
    $envPath = [IO.Path]::Combine($Root, 'environment.json')
    if (-not [IO.File]::Exists($envPath)) { throw 'ENVIRONMENT_MISSING: 先にセットアップを完了してください。' }
    $script:Setup = Read-Json $envPath
    $env:PYTHONPATH = $Setup.pythonPath; $env:NODE_PATH = $Setup.nodePath
    $names = @('imports', 'csv-xlsx', 'docx-pptx', 'pdf', 'image-chart', 'claude-launch', 'git-rg-jq', 'browser-interaction') + @($Selected | Where-Object { $Optional[$_.key] } | ForEach-Object { $Optional[$_.key] })
    $folder = 'run-' + (Get-Date -Format 'yyyyMMdd-HHmmss')
    $dir = [IO.Path]::Combine($Root, 'verification', $folder)
    $tests = @()
    foreach ($name in $names) {
        Step "動作確認: $name"
        $sample = [IO.Path]::Combine($dir, $name); [void][IO.Directory]::CreateDirectory($sample)
        Push-Location -LiteralPath $sample
        try { $detail = (& $Checks[$name]) -join "`n"; $result = 'PASS' } catch { $detail = $_.Exception.Message; $result = 'FAIL' } finally { Pop-Location }
        Say "$name : $result"
        $tests += [ordered]@{ name = $name; status = $result; detail = $detail }
    }
    $failed = @($tests | Where-Object { $_.status -ne 'PASS' } | ForEach-Object { $_.name })
    Write-Json ([IO.Path]::Combine($Root, 'verification', 'results.json')) ([ordered]@{ ok = $failed.Count -eq 0; checkedAt = Now; artifactDirectory = $folder; tests = $tests })
    Step 'Claudeのログイン状態を確認しています。'
    Run $Setup.tools.claude @('auth', 'status') | Out-Null
    $Status.authenticated = $LASTEXITCODE -eq 0
    if ($failed) { throw "VERIFY_FAILED: 動作確認に失敗した項目: $($failed -join ', ')" }
    $Status.softwareReady = $true
    Set-Status 'ソフトの動作確認が終わりました。' 'software_ready'
}

try {
    Say "開始: $Mode"; Set-Status '開始しています。'
    $Request = Read-Json $RequestPath
    $Selected = @($Catalog | Where-Object { @($Request.apps) -contains $_.key })
    $Workspace = if ($Request.workspace) { $Request.workspace } else { [IO.Path]::Combine([Environment]::GetFolderPath('UserProfile'), 'ClaudeWork') }
    if ($Mode -eq 'Diagnose') { Invoke-Diagnose }
    else {
        if ($Mode -ne 'Verify') { Install-Environment ($Mode -eq 'Install') }
        if ($Restart) { $Status.restartRequired = $true; Say 'Windowsの再起動が必要です。'; Set-Status 'Windowsを再起動してから再開してください。' 'restart_required' }
        else { Invoke-Checks }
    }
    Say "終了: $($Status.state)"
} catch [System.OperationCanceledException] {
    Say '停止の予約により区切りで停止しました。'; Set-Status '停止しました。「セットアップ開始 / 再開」で続けられます。' 'paused'
} catch {
    $message = $_.Exception.Message; if ($message -notmatch '^[A-Z_]+: ') { $message = "ENGINE_ERROR: $message" }
    $Status.error = $message; $Status.softwareReady = $false; Say $message
    Set-Status '処理を完了できませんでした。' 'failed'; exit 1
}
exit 0
