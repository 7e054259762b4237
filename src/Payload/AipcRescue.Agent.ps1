# Read-only assessment: collects the Defender evidence, asks the engine for the decision and prints
# one JSON object. Nothing here changes Windows.
$ErrorActionPreference = 'Stop'
Import-Module (Join-Path $PSScriptRoot 'AipcRescue.PreferenceEngine.psm1')
$manifest = Import-PowerShellDataFile (Join-Path $PSScriptRoot 'AipcRescue.ReleaseManifest.psd1')
$evidence = @{ DefenderReadable = $false; AMServiceEnabled = $false; RealTimeProtectionEnabled = $false; IsTamperProtected = $false; AMRunningMode = 'Unknown'; ActiveThreats = 0; PartOfDomain = $false; PolicyManaged = $false }
# An unreadable source leaves its default, which the engine treats as not eligible.
try {
    $status = Get-MpComputerStatus
    $evidence.DefenderReadable = $true
    $evidence.AMServiceEnabled = [bool]$status.AMServiceEnabled
    $evidence.RealTimeProtectionEnabled = [bool]$status.RealTimeProtectionEnabled
    $evidence.IsTamperProtected = [bool]$status.IsTamperProtected
    $evidence.AMRunningMode = [string]$status.AMRunningMode
} catch { }
try { $evidence.ActiveThreats = @(Get-MpThreat | Where-Object { $_.IsActive }).Count } catch { }
try { $evidence.PartOfDomain = [bool](Get-CimInstance Win32_ComputerSystem).PartOfDomain } catch { }
$evidence.PolicyManaged = Test-Path -LiteralPath 'HKLM:\SOFTWARE\Policies\Microsoft\Windows Defender'
$decision = Get-RescueDecision -Evidence $evidence -Action $manifest.Action
[ordered]@{
    eligible = $decision.Eligible; reason = $decision.Reason; actionId = $decision.ActionId
    title = $decision.Title; change = $decision.Change; rollback = $decision.Rollback
    rescueVersion = $manifest.RescueVersion; systemChangesPerformed = $false; cleanClaimMade = $false
    evidence = $evidence
} | ConvertTo-Json -Compress
