# Opens the person's console for the launcher, in the workspace with the working environment of
# ROOT/environment.json on PATH: -Action Claude starts the CLI, Login its sign-in, Terminal leaves a prompt.
param(
    [Parameter(Mandatory = $true)][string]$Root,
    [Parameter(Mandatory = $true)][ValidateSet('Claude', 'Terminal', 'Login')][string]$Action,
    [switch]$KeepOpen
)
$ErrorActionPreference = 'Stop'
$setup = Get-Content -Raw -Encoding UTF8 -LiteralPath ([IO.Path]::Combine($Root, 'environment.json')) | ConvertFrom-Json
$env:PATH = (@($setup.paths) + $env:PATH) -join [IO.Path]::PathSeparator
$env:PYTHONPATH = $setup.pythonPath; $env:NODE_PATH = $setup.nodePath
Set-Alias -Name python -Value $setup.tools.python -Scope Global
[void][IO.Directory]::CreateDirectory($setup.workspace)
Set-Location -LiteralPath $setup.workspace
if ($Action -eq 'Claude') { & $setup.tools.claude }
elseif ($Action -eq 'Login') { & $setup.tools.claude auth login }
else { Write-Host "AI作業ターミナル: $($setup.workspace)`n使えるコマンド: claude, python, node, git, rg, jq" }
if ($KeepOpen -and $Action -ne 'Terminal') { Write-Host 'このターミナルで続けて作業できます。exit で閉じます。' }
