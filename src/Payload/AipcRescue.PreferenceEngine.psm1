# Decides from the read-only evidence whether the catalog's one repair may run. The first matching
# rule wins, and each stop keeps the phrase that the launcher's window matches.
function Get-RescueDecision {
    param([hashtable]$Evidence, [hashtable]$Action)
    $reason = $null
    if (-not $Evidence.DefenderReadable -or -not $Evidence.AMServiceEnabled) { $reason = 'Microsoft Defender could not be read or its service is off.' }
    elseif ($Evidence.PartOfDomain -or $Evidence.PolicyManaged) { $reason = 'Domain or policy-managed device: its administrator owns the security settings.' }
    elseif ($Evidence.AMRunningMode -ne 'Normal') { $reason = 'Microsoft Defender is in ' + $Evidence.AMRunningMode + ' mode because another protection provider is active.' }
    elseif ($Evidence.RealTimeProtectionEnabled) { $reason = 'Real-time protection is already enabled.' }
    elseif ($Evidence.IsTamperProtected) { $reason = 'Tamper protection blocks changing real-time protection.' }
    if ($reason) {
        return @{ Eligible = $false; Reason = $reason; ActionId = $null; Title = $null; Change = $null; Rollback = $null }
    }
    @{ Eligible = $true; Reason = 'Real-time protection is off and may be enabled.'; ActionId = $Action.ActionId; Title = $Action.Title; Change = $Action.Change; Rollback = $Action.Rollback }
}
Export-ModuleMember -Function Get-RescueDecision
