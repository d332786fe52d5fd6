# Installs the portable Windows build of Prism Launcher from its official releases into Prism\ beside
# this script (the Maincrampf app folder), where Maincrampf looks for it. On failure it exits with 1
# and a short message on stderr, which the launcher shows.
$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = [Text.Encoding]::UTF8
$temp = Join-Path ([IO.Path]::GetTempPath()) ('maincrampf-prism-' + [guid]::NewGuid().ToString('N'))
try {
    [Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12
    $release = Invoke-RestMethod -UseBasicParsing -Uri 'https://api.github.com/repos/PrismLauncher/PrismLauncher/releases/latest'
    $asset = $release.assets | Where-Object { $_.name -match '^PrismLauncher-Windows-MSVC-Portable-.+\.zip$' } | Select-Object -First 1
    if (-not $asset) { throw 'в выпуске нет портативной сборки для Windows.' }
    New-Item -ItemType Directory -Path $temp | Out-Null
    $archive = Join-Path $temp 'prism.zip'
    Invoke-WebRequest -UseBasicParsing -Uri $asset.browser_download_url -OutFile $archive
    Add-Type -AssemblyName System.IO.Compression.FileSystem
    $unpacked = Join-Path $temp 'unpacked'
    [IO.Compression.ZipFile]::ExtractToDirectory($archive, $unpacked)
    $program = Get-ChildItem -Path $unpacked -Filter 'prismlauncher.exe' -Recurse | Select-Object -First 1
    if (-not $program) { throw 'в архиве нет prismlauncher.exe.' }
    $target = Join-Path $PSScriptRoot 'Prism'
    New-Item -ItemType Directory -Force -Path $target | Out-Null
    Copy-Item -Path (Join-Path $program.DirectoryName '*') -Destination $target -Recurse -Force
    # portable.txt keeps Prism's data beside the program, where Maincrampf takes its data folder.
    $portable = Join-Path $target 'portable.txt'
    if (-not (Test-Path $portable)) { New-Item -ItemType File -Path $portable | Out-Null }
} catch {
    [Console]::Error.WriteLine('Не удалось установить Prism Launcher: ' + $_.Exception.Message)
    exit 1
} finally {
    if (Test-Path $temp) { Remove-Item -Recurse -Force $temp }
}
