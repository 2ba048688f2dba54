<#
 The uninstaller window's worker: stops and removes the parts of the suite that were picked, and
 writes each event to stdout as one line KIND|text, KIND being STEP, OK, WARN, ERR or INFO. The
 line INFO|BACKUP|<file> names the backup file. Exit code: 0 when all that was picked is gone (an
 item that is not on the PC is no failure), 1 when an item that is there could not be stopped or
 removed (a WARN line each), 2 when -BackupTo was given and the backup failed (nothing removed),
 3 on an unexpected error. Runs under Windows PowerShell 5.1. Services, scheduled tasks, firewall
 rules and the registry go through sc.exe, schtasks.exe, netsh.exe and reg.exe; each item is looked
 up first. With -DryRun nothing is stopped or removed: an INFO line tells each item that would be,
 and the backup is still made.
 What it works on:
   server    scheduled task, process and firewall rules CKServer; program $env:ProgramFiles\RalriTra\Server;
             data $env:ProgramData\CKServer; shortcut "SYLAVIA Support Server.lnk" on the public desktop
             ($env:PUBLIC\Desktop) and in $env:ProgramData\Microsoft\Windows\Start Menu\Programs
   streamer  service CKStreamer; scheduled task "CKStreamer Watchdog"; value CKStreamer under
             HKLM\...\CurrentVersion\Run; key HKLM\...\CurrentVersion\Uninstall\CKStreamer; program
             $env:ProgramFiles\RalriTra\Streamer; settings and device key $env:ProgramData\CKSupport;
             value SoftwareSASGeneration under HKLM\...\CurrentVersion\Policies\System (Ctrl+Alt+Del)
   console   process CKConsole; settings $env:APPDATA\CKSupport
 The backup zip SYLAVIA-Support-backup-<yyyyMMdd-HHmmss>.zip holds ProgramData\CKServer,
 ProgramData\CKSupport and AppData\CKSupport, for the parts picked.
#>
param([switch]$Server, [switch]$Console, [switch]$Streamer, [switch]$DeleteServerData,
      [string]$BackupTo, [switch]$DryRun)

[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
$ErrorActionPreference = 'Stop'
$script:warns = 0

function Say($kind, $text) { [Console]::Out.WriteLine("$kind|$text") }
function Warn($text) { Say WARN $text; $script:warns++ }
trap { Say ERR ('Unexpected error: ' + $_.Exception.Message); exit 3 }

# Runs a Windows tool with its output dropped, and tells whether it exited 0.
function Tool {
    $ErrorActionPreference = 'SilentlyContinue'
    $exe = $args[0]; $rest = @($args | Select-Object -Skip 1)
    & $exe $rest *> $null
    $LASTEXITCODE -eq 0
}

# True while the service is running or between states.
function Running($name) {
    $ErrorActionPreference = 'SilentlyContinue'
    (sc.exe query $name | Out-String) -match 'RUNNING|PENDING'
}

# Stops what $running finds with $stop, which tells whether it was asked to stop, and waits for it.
function Halt($what, [scriptblock]$running, [scriptblock]$stop) {
    if (-not (& $running)) { return }
    if ($DryRun) { Say INFO "Would stop $what"; return }
    if (& $stop) { for ($i = 0; $i -lt 20 -and (& $running); $i++) { Start-Sleep -Milliseconds 500 } }
    if (& $running) { Warn "Could not stop $what" }
}

# Removes what $there finds with $remove, which tells whether it worked.
function Drop($what, [scriptblock]$there, [scriptblock]$remove) {
    if (-not (& $there)) { return }
    if ($DryRun) { Say INFO "Would remove $what"; return }
    if (-not (& $remove)) { Warn "Could not remove $what" }
}

function DropPath($what, $path) {
    Drop "$what ($path)" { Test-Path -LiteralPath $path } {
        Remove-Item -LiteralPath $path -Recurse -Force -ErrorAction SilentlyContinue
        -not (Test-Path -LiteralPath $path) }
}

# Says OK when no WARN came since $mark, unless this is a dry run.
function Done($mark, $text) { if (-not $DryRun -and $script:warns -eq $mark) { Say OK $text } }

$serverProg   = [IO.Path]::Combine($env:ProgramFiles, 'RalriTra', 'Server')
$streamerProg = [IO.Path]::Combine($env:ProgramFiles, 'RalriTra', 'Streamer')
$serverData   = Join-Path $env:ProgramData 'CKServer'
$streamerData = Join-Path $env:ProgramData 'CKSupport'
$consoleData  = Join-Path $env:APPDATA 'CKSupport'
$link = 'SYLAVIA Support Server.lnk'
$links = @([IO.Path]::Combine($env:PUBLIC, 'Desktop', $link),
           [IO.Path]::Combine($env:ProgramData, 'Microsoft', 'Windows', 'Start Menu', 'Programs', $link))
$cv = 'HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion'

Say STEP 'Stopping the programs'
if ($Server) {
    $w = $script:warns
    if (-not $DryRun -and (Tool schtasks.exe /Query /TN CKServer)) { $null = Tool schtasks.exe /End /TN CKServer }
    Halt 'the server' { Get-Process CKServer -ErrorAction SilentlyContinue } {
        Stop-Process -Name CKServer -Force -ErrorAction SilentlyContinue; $? }
    Done $w 'Server stopped'
}
if ($Streamer) {
    $w = $script:warns
    # The watchdog goes first, so that nothing starts the service again.
    if (-not $DryRun -and (Tool schtasks.exe /Query /TN 'CKStreamer Watchdog')) {
        $null = Tool schtasks.exe /End /TN 'CKStreamer Watchdog' }
    Halt 'the streamer service CKStreamer' { Running CKStreamer } { Tool sc.exe stop CKStreamer }
    Done $w 'Streamer stopped'
}
if ($Console) {
    $w = $script:warns
    Halt 'the console' { Get-Process CKConsole -ErrorAction SilentlyContinue } {
        Stop-Process -Name CKConsole -Force -ErrorAction SilentlyContinue; $? }
    Done $w 'Console closed'
}

if ($BackupTo) {
    Say STEP 'Making the backup'
    $stage = Join-Path ([IO.Path]::GetTempPath()) ('sylavia-backup-' + [guid]::NewGuid().ToString('N'))
    try {
        $sources = @()
        if ($Server)   { $sources += $serverData }
        if ($Streamer) { $sources += $streamerData }
        if ($Console)  { $sources += $consoleData }
        foreach ($src in $sources) {
            if (-not (Test-Path -LiteralPath $src)) { continue }
            # The two CKSupport folders stay apart under ProgramData and AppData.
            $to = Join-Path $stage $(if ($src -eq $consoleData) { 'AppData' } else { 'ProgramData' })
            $null = New-Item -ItemType Directory -Force $to
            Copy-Item -LiteralPath $src -Destination $to -Recurse -Force
            Say INFO "Copied $src"
        }
        if (-not (Test-Path -LiteralPath $stage)) { Say INFO 'No data folders found, so there is nothing to back up' }
        else {
            $dir = [IO.Directory]::CreateDirectory($BackupTo).FullName
            $zip = Join-Path $dir ('SYLAVIA-Support-backup-' + (Get-Date -Format 'yyyyMMdd-HHmmss') + '.zip')
            Add-Type -AssemblyName System.IO.Compression.FileSystem
            [IO.Compression.ZipFile]::CreateFromDirectory($stage, $zip)
            $n = @(Get-ChildItem -LiteralPath $stage -Recurse -File -Force).Count
            Say OK ('Backup saved: {0} ({1} files, {2:0.0} MB)' -f $zip, $n, ((Get-Item -LiteralPath $zip).Length / 1MB))
            Say INFO "BACKUP|$zip"
        }
    }
    catch { Say ERR ('The backup failed, so nothing was removed: ' + $_.Exception.Message); exit 2 }
    finally { Remove-Item -LiteralPath $stage -Recurse -Force -ErrorAction SilentlyContinue }
}

if ($Server) {
    Say STEP 'Removing the server'
    $w = $script:warns
    Drop 'the scheduled task CKServer' { Tool schtasks.exe /Query /TN CKServer } { Tool schtasks.exe /Delete /TN CKServer /F }
    Drop 'the firewall rules CKServer' { Tool netsh.exe advfirewall firewall show rule name=CKServer } {
        Tool netsh.exe advfirewall firewall delete rule name=CKServer }
    foreach ($l in $links) { DropPath 'the shortcut' $l }
    Done $w 'Start-up task, firewall rules and shortcuts removed'
    $w = $script:warns
    DropPath 'the server program' $serverProg
    Done $w 'Removed the server program'
    if ($DeleteServerData) {
        $w = $script:warns
        DropPath "the server's data" $serverData
        Done $w "Removed the server's data (accounts, computers, certificate)"
    }
    else { Say INFO "The server's data (accounts, computers, certificate) is kept in $serverData" }
}

if ($Streamer) {
    Say STEP 'Removing the streamer from this PC'
    $w = $script:warns
    Drop 'the service CKStreamer' { Tool sc.exe query CKStreamer } { Tool sc.exe delete CKStreamer }
    Drop 'the scheduled task CKStreamer Watchdog' { Tool schtasks.exe /Query /TN 'CKStreamer Watchdog' } {
        Tool schtasks.exe /Delete /TN 'CKStreamer Watchdog' /F }
    Drop 'the start-up entry CKStreamer' { Tool reg.exe query "$cv\Run" /v CKStreamer } {
        Tool reg.exe delete "$cv\Run" /v CKStreamer /f }
    Drop 'the Apps & features entry CKStreamer' { Tool reg.exe query "$cv\Uninstall\CKStreamer" } {
        Tool reg.exe delete "$cv\Uninstall\CKStreamer" /f }
    Done $w 'Service, watchdog, start-up entry and Apps & features entry removed'
    $w = $script:warns
    DropPath 'the streamer program' $streamerProg
    Done $w 'Removed the streamer program'
    DropPath "the streamer's settings and device key" $streamerData
    Drop 'the Ctrl+Alt+Del setting SoftwareSASGeneration' { Tool reg.exe query "$cv\Policies\System" /v SoftwareSASGeneration } {
        Tool reg.exe delete "$cv\Policies\System" /v SoftwareSASGeneration /f }
}

if ($Console) {
    Say STEP 'Removing the console'
    $w = $script:warns
    DropPath 'the console settings' $consoleData
    Done $w 'Removed the console settings (server address and favourites)'
    Say INFO 'The console is portable: delete its program folder yourself.'
}

if ($script:warns) { exit 1 }
Say OK 'All done.'
exit 0
