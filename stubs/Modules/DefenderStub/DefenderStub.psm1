# Stand-in for the Windows commands that the payload calls and Linux lacks (Defender's Get-MpComputerStatus,
# Get-MpThreat, Set-MpPreference; Get-CimInstance for Win32_ComputerSystem). They read and write one JSON
# state file named by AIPC_DEFENDER_STATE, its fields named as Windows names them.
function Read-DefenderState { Get-Content -Raw -LiteralPath $env:AIPC_DEFENDER_STATE | ConvertFrom-Json }

function Get-MpComputerStatus {
    Read-DefenderState | Select-Object AMServiceEnabled, RealTimeProtectionEnabled, IsTamperProtected, AMRunningMode
}

function Get-MpThreat { (Read-DefenderState).Threats }

function Set-MpPreference {
    param([bool]$DisableRealtimeMonitoring)
    $state = Read-DefenderState
    # As on Windows, tamper protection makes the change silently not take.
    if ($state.IsTamperProtected) { return }
    $state.RealTimeProtectionEnabled = -not $DisableRealtimeMonitoring
    $state | ConvertTo-Json -Depth 4 | Set-Content -LiteralPath $env:AIPC_DEFENDER_STATE
}

function Get-CimInstance {
    param([Parameter(Mandatory = $true, Position = 0)][string]$ClassName)
    if ($ClassName -ne 'Win32_ComputerSystem') { throw "The stand-in has no class $ClassName." }
    Read-DefenderState | Select-Object PartOfDomain
}
