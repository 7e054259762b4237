# Stand-in for the vendor's service (Evidence-Guided AI explanations and license checks): an
# HttpListener on 127.0.0.1 at the given port, under /api/. `explain` composes its answer from the
# posted evidence and decision; `license` always refuses, since no key is made for the check here.
param([Parameter(Mandatory = $true)][int]$Port)
$listener = [System.Net.HttpListener]::new()
$listener.Prefixes.Add("http://127.0.0.1:$Port/api/")
$listener.Start()
while ($listener.IsListening) {
    $context = $listener.GetContext()
    $body = [System.IO.StreamReader]::new($context.Request.InputStream).ReadToEnd() | ConvertFrom-Json
    switch ($context.Request.Url.AbsolutePath) {
        '/api/explain' {
            $e = $body.evidence
            $severity = if ($e.ActiveThreats -gt 0) { 'urgent' } elseif (-not $e.RealTimeProtectionEnabled) { 'attention' } else { 'info' }
            $answer = @{
                severity = $severity; confidence = 'medium'
                headline = "Real-time protection $(if ($e.RealTimeProtectionEnabled) { 'on' } else { 'off' }), $($e.ActiveThreats) active threat(s)"
                summary = "The check reported: $($body.decision.reason) The repair decision is the launcher's own."
                evidenceSummary = "Mode $($e.AMRunningMode); tamper protection $(if ($e.IsTamperProtected) { 'on' } else { 'off' }); managed $([bool]($e.PartOfDomain -or $e.PolicyManaged))."
            }
        }
        '/api/license' { $answer = @{ accepted = $false; message = 'The license service refused this key.' } }
        default { $context.Response.StatusCode = 404; $answer = @{ error = 'unknown endpoint' } }
    }
    $bytes = [System.Text.Encoding]::UTF8.GetBytes(($answer | ConvertTo-Json -Compress))
    $context.Response.ContentType = 'application/json'
    $context.Response.OutputStream.Write($bytes, 0, $bytes.Length)
    $context.Response.Close()
}
