# Restores the value that Rescue.ps1 journaled, then removes the journal. Without a journal there is
# nothing to recover.
param([Parameter(Mandatory = $true)][string]$JournalPath)
$ErrorActionPreference = 'Stop'
if (-not (Test-Path -LiteralPath $JournalPath)) {
    @{ status = 'succeeded'; recovered = $false } | ConvertTo-Json -Compress
    exit 0
}
$journal = Get-Content -Raw -LiteralPath $JournalPath | ConvertFrom-Json
Set-MpPreference -DisableRealtimeMonitoring (-not [bool]$journal.RealTimeProtectionEnabled)
Remove-Item -LiteralPath $JournalPath -Force
@{ status = 'succeeded'; recovered = $true; realTimeProtectionEnabled = [bool]$journal.RealTimeProtectionEnabled } | ConvertTo-Json -Compress
