# The release's fixed action catalog. The launcher offers no repair that is not listed here.
@{
    RescueVersion = '0.2.0'
    Action = @{
        ActionId = 'defender-realtime-enable'
        Title = 'Enable Microsoft Defender real-time protection'
        Change = 'Set-MpPreference -DisableRealtimeMonitoring $false'
        Rollback = 'Restore the previous real-time protection value from the journal'
    }
}
