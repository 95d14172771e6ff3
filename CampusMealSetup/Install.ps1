# Installs CampusMeal (网络版) from the setup's payload into Program Files\CampusMeal. Run by
# CampusMealSetup.exe, the wizard and the silent upgrade alike; they read the result file: line 1
# SUCCESS or FAILED, line 2 the mode, then the message. Exits 0 on success, 1 on failure.
param(
    [Parameter(Mandatory = $true)][string]$PackagePath,
    [Parameter(Mandatory = $true)][string]$SevenZip,
    [switch]$Hosted,
    [Parameter(Mandatory = $true)][string]$ResultPath
)

$ErrorActionPreference = 'Stop'
$ModeName = '网络版'
$ServiceName = 'CampusMealServer'

function Write-Result([bool]$Success, [string]$Message) {
    $status = if ($Success) { 'SUCCESS' } else { 'FAILED' }
    [IO.File]::WriteAllLines($ResultPath, [string[]]@($status, $ModeName, $Message), [Text.Encoding]::UTF8)
    if (-not $Hosted) { Write-Host "$status $Message" }
}

try {
    $target = [IO.Path]::GetFullPath([IO.Path]::Combine([Environment]::GetFolderPath('ProgramFiles'), 'CampusMeal'))
    $desktopExe = [IO.Path]::Combine($target, 'CampusMeal.exe')

    # An upgrade first stops the server and the desktop (CampusMeal.exe, or a runtime that runs it).
    & sc.exe stop $ServiceName | Out-Null
    Get-Process | Where-Object { $_.ProcessName -eq 'CampusMeal' -or $_.CommandLine -match '(^|[\\/\s])CampusMeal\.exe' } |
        Stop-Process -Force -ErrorAction SilentlyContinue

    if ($IsLinux) { & chmod +x $SevenZip }
    New-Item -ItemType Directory -Force -Path $target | Out-Null
    & $SevenZip x $PackagePath "-o$target" -y | Out-Null
    if ($LASTEXITCODE -ne 0) { throw "安装文件解压失败（7-Zip 退出代码 $LASTEXITCODE）。" }

    $server = [IO.Path]::Combine($target, 'CampusMealServer.exe')
    & sc.exe create $ServiceName binPath= "`"$server`"" start= auto | Out-Null
    & sc.exe start $ServiceName | Out-Null
    if ($LASTEXITCODE -ne 0) { throw "数据服务启动失败（sc.exe 退出代码 $LASTEXITCODE）。" }

    # The update task and the shortcut are a convenience: where they can't be made, the install stands.
    try {
        $update = [IO.Path]::Combine($target, '_update', 'setup.exe')
        & schtasks.exe /Create /F /TN CampusMealUpdate /RU SYSTEM /SC ONCE /ST 00:00 /TR "`"$update`" /S" | Out-Null
    } catch { }
    try {
        $shortcut = (New-Object -ComObject WScript.Shell).CreateShortcut(
            [IO.Path]::Combine([Environment]::GetFolderPath('CommonDesktopDirectory'), '校园餐管.lnk'))
        $shortcut.TargetPath = $desktopExe
        $shortcut.WorkingDirectory = $target
        $shortcut.Save()
    } catch { }

    Write-Result $true "已安装到 $target"
    exit 0
} catch {
    Write-Result $false $_.Exception.Message
    exit 1
}
