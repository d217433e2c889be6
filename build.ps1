# Packs the installer. Publishes the reader for win-x64, framework-dependent, so its folder holds
# Rpdf.exe; zips that folder as the setup's payload.zip; publishes RpdfSetup for win-x64 as one
# file with that zip embedded, so the copy it makes of itself as RpdfUninstall.exe stands alone.
# The reader's source is not in this repository: examples/Rpdf stands in for it.
# Usage: pwsh ./build.ps1   ->   artifacts/setup/RpdfSetup.exe
$ErrorActionPreference = 'Stop'

$root = $PSScriptRoot
$artifacts = Join-Path $root 'artifacts'
$readerDir = Join-Path $artifacts 'Rpdf'
$setupDir = Join-Path $artifacts 'setup'
$payload = Join-Path $root 'RpdfSetup/payload.zip'

function Invoke-Dotnet {
    dotnet @args
    if ($LASTEXITCODE -ne 0) { throw "dotnet $($args -join ' ') failed ($LASTEXITCODE)" }
}

Remove-Item -Recurse -Force $readerDir, $setupDir -ErrorAction SilentlyContinue
Invoke-Dotnet publish (Join-Path $root 'examples/Rpdf/Rpdf.csproj') -c Release -r win-x64 --self-contained false -o $readerDir
if (-not (Test-Path (Join-Path $readerDir 'Rpdf.exe'))) { throw "Rpdf.exe missing from $readerDir" }

Remove-Item -Force $payload -ErrorAction SilentlyContinue
Add-Type -AssemblyName System.IO.Compression.FileSystem
[System.IO.Compression.ZipFile]::CreateFromDirectory($readerDir, $payload)

Invoke-Dotnet publish (Join-Path $root 'RpdfSetup/RpdfSetup.csproj') -c Release -r win-x64 --self-contained false `
    '-p:PublishSingleFile=true' '-p:IncludeNativeLibrariesForSelfExtract=true' -o $setupDir
Write-Host "Setup: $(Join-Path $setupDir 'RpdfSetup.exe')"
