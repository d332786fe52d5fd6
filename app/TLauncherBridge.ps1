# Connects Maincrampf to TLauncher. Install downloads and runs the TLauncher installer; Prepare makes
# sure Forge 47.4.28 for Minecraft 1.20.1, which the Maincrampf profile inherits, is installed in the
# game folder; Launch selects the Maincrampf profile in TLauncher and starts it without waiting. On
# failure it exits with 1 and a short message on stderr, which the launcher shows.
param(
    [Parameter(Mandatory = $true)][ValidateSet('Install', 'Prepare', 'Launch')][string]$Mode,
    [Parameter(Mandatory = $true)][string]$GameRoot,
    # Passed after a fresh install. TLauncher itself then asks for a nickname, so Launch is the same.
    [switch]$FirstRun
)
$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = [Text.Encoding]::UTF8
$version = 'Maincrampf - Forge 47.4.28'
$forge = '1.20.1-forge-47.4.28'
$tlauncher = Join-Path $env:APPDATA '.tlauncher'
$download = Join-Path ([IO.Path]::GetTempPath()) ('maincrampf-' + [guid]::NewGuid().ToString('N'))

function Get-File([string]$Uri, [string]$Name) {
    New-Item -ItemType Directory -Force -Path $download | Out-Null
    $file = Join-Path $download $Name
    [Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12
    Invoke-WebRequest -UseBasicParsing -Uri $Uri -OutFile $file
    return $file
}

try {
    if ($Mode -eq 'Install') {
        $installer = Get-File 'https://tlauncher.org/installer' 'TLauncher-Installer.exe'
        Start-Process -FilePath $installer -Wait
        $starter = Join-Path $tlauncher 'starter'
        if (-not (Test-Path (Join-Path $starter 'starter.json')) -or -not (Get-ChildItem -Path $starter -Filter 'original-TLauncher-*.jar' -ErrorAction SilentlyContinue)) {
            throw 'установка не завершена. Запусти TLauncher один раз вручную и снова нажми «Играть».'
        }
    } elseif ($Mode -eq 'Prepare') {
        $installed = Join-Path $GameRoot "versions\$forge\$forge.json"
        if (-not (Test-Path $installed)) {
            $java = Get-Command java -ErrorAction SilentlyContinue
            if (-not $java) { throw 'для установки Forge 47.4.28 нужна Java.' }
            $installer = Get-File "https://maven.minecraftforge.net/net/minecraftforge/forge/1.20.1-47.4.28/forge-$forge-installer.jar" 'forge-installer.jar'
            # The Forge installer only installs into a folder that has a launcher profile list.
            $profiles = Join-Path $GameRoot 'launcher_profiles.json'
            if (-not (Test-Path $profiles)) { New-Item -ItemType Directory -Force -Path $GameRoot | Out-Null; Set-Content -Path $profiles -Value '{"profiles":{}}' }
            $process = Start-Process -FilePath $java.Source -ArgumentList '-jar', "`"$installer`"", '--installClient', "`"$GameRoot`"" -WorkingDirectory $download -Wait -PassThru -WindowStyle Hidden
            if ($process.ExitCode -ne 0 -or -not (Test-Path $installed)) { throw "установщик Forge завершился с кодом $($process.ExitCode)." }
        }
    } else {
        # TLauncher starts with the version last chosen in its settings, so the profile is chosen there.
        $properties = Join-Path $tlauncher 'tlauncher-2.0.properties'
        $lines = @(if (Test-Path $properties) { Get-Content -Path $properties | Where-Object { $_ -notmatch '^\s*login\.version\.game\s*[=:]' } })
        New-Item -ItemType Directory -Force -Path $tlauncher | Out-Null
        Set-Content -Path $properties -Value ($lines + "login.version.game=$version") -Encoding ASCII
        $program = Join-Path $env:APPDATA '.minecraft\TLauncher.exe'
        if (-not (Test-Path $program)) { throw 'не найден TLauncher.exe. Переустанови TLauncher кнопкой «Играть».' }
        Start-Process -FilePath $program
    }
} catch {
    [Console]::Error.WriteLine('Ошибка TLauncher: ' + $_.Exception.Message)
    exit 1
} finally {
    if (Test-Path $download) { Remove-Item -Recurse -Force $download }
}
