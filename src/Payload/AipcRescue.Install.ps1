# Copies the verified payload that this script came with into the install folder.
param([string]$InstallRoot = (Join-Path ([Environment]::GetFolderPath('CommonApplicationData')) 'AI PC Rescue'))
$ErrorActionPreference = 'Stop'
New-Item -ItemType Directory -Force -Path $InstallRoot | Out-Null
$files = @(Get-ChildItem -LiteralPath $PSScriptRoot -Filter 'AipcRescue.*' -File)
$files | Copy-Item -Destination $InstallRoot -Force
@{ status = 'succeeded'; installRoot = $InstallRoot; files = $files.Count } | ConvertTo-Json -Compress
