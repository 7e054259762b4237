# Removes what Install.ps1 installed: the payload files and the journal beside this script, then the
# folder once it is empty. Run from the install folder as powershell.exe -File.
param([string]$InstallRoot = $PSScriptRoot)
$ErrorActionPreference = 'Stop'
Get-ChildItem -LiteralPath $InstallRoot -Filter 'AipcRescue.*' -File | Remove-Item -Force
if (-not (Get-ChildItem -LiteralPath $InstallRoot -Force)) { Remove-Item -LiteralPath $InstallRoot -Force }
@{ status = 'succeeded'; installRoot = $InstallRoot } | ConvertTo-Json -Compress
