# The one bounded repair: journals the previous value, enables real-time protection and verifies it.
# On a failed verification the journal stays for Recover.ps1, and the exit code is 1.
param([Parameter(Mandatory = $true)][string]$JournalPath)
$ErrorActionPreference = 'Stop'
$previous = [bool](Get-MpComputerStatus).RealTimeProtectionEnabled
@{ RealTimeProtectionEnabled = $previous } | ConvertTo-Json -Compress | Set-Content -LiteralPath $JournalPath -Encoding UTF8
Set-MpPreference -DisableRealtimeMonitoring $false
if ([bool](Get-MpComputerStatus).RealTimeProtectionEnabled) {
    Remove-Item -LiteralPath $JournalPath -Force
    @{ status = 'succeeded'; message = 'Real-time protection is enabled and verified.' } | ConvertTo-Json -Compress
    exit 0
}
@{ status = 'failed'; message = 'Real-time protection did not turn on; the change was not verified.' } | ConvertTo-Json -Compress
exit 1
