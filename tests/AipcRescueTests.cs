/*
 * Exercises the launcher in-process through AgentRuntime and as a child process under mono,
 * against stub commands placed first on PATH and a Defender state file named by
 * AIPC_DEFENDER_STATE. Each test gets a fresh state copied from stubs/defender-state.json and a
 * service address on a free port where nothing listens, so explanation and license calls fail
 * unless the test starts Serve, which answers one request and records its body. The tests cover
 * command-line exit codes, the decision and guidance for several states, pin checks, the service
 * explanation and its fallback, the elevated repair's license refusal and path checks, and the
 * rescue, recover, install and uninstall scripts. WorkRuns counts run folders before and after a
 * test to show that cleanup happened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AipcRescueLauncher;
using Xunit;

// The tests share the process environment (PATH, the stand-in state, the service address), so they
// run one at a time in this one class.
public class AipcRescueTests
{
    private static readonly string Root = FindRoot();
    /// <summary>
    /// Matches the runtime's own launcher folder, so tests can place result files where
    /// RunElevatedRepair accepts them and count run folders where the runtime creates them.
    /// </summary>
    private static readonly string LauncherRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI PC Rescue", "Launcher");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own state file.
    /// </summary>
    private readonly string statePath = Path.GetTempFileName();

    static AipcRescueTests()
    {
        // The static constructor runs once, and the stub bin folder goes ahead of the existing
        // PATH, so commands started by name, in this process and in child processes, find the
        // stubs first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public AipcRescueTests()
    {
        Environment.SetEnvironmentVariable("AIPC_DEFENDER_STATE", statePath);
        // A port probed as free but with no listener makes the service unreachable by default;
        // Serve replaces this address when a test needs an answer.
        Environment.SetEnvironmentVariable("AIPC_RESCUE_API_URL", "http://127.0.0.1:" + FreePort() + "/api/");
        State("");
    }

    [Fact]
    public void NoArgumentsOpensTheWindow()
    {
        // Staying alive for eight seconds is the pass condition; the process is then killed.
        using (Process launcher = StartLauncher(""))
        {
            // Without a display, or on any startup failure, Main exits at once with 70.
            Assert.False(launcher.WaitForExit(8000));
            launcher.Kill();
        }
    }

    [Fact]
    public void CommandLineWritesPassingSelfTestAndRefusesOtherArguments()
    {
        string output = Path.GetTempFileName();
        // The self-test must exit 0 and report passed, while an unknown argument must exit with
        // 64.
        Assert.Equal(0, RunLauncher("--self-test-result \"" + output + "\""));
        var report = Json(File.ReadAllText(output));
        Assert.Equal("passed", report["status"]);
        Assert.Equal("0.2.0", report["launcherVersion"]);
        // Counts items whose verified flag is true and requires one for each manifest entry.
        Assert.Equal(PayloadManifest.Items.Length, ((object[])report["items"]).Count(i => true.Equals(((Dictionary<string, object>)i)["verified"])));
        Assert.Equal(64, RunLauncher("--bogus x"));
    }

    [Fact]
    public void LocalAssessmentOffersTheCatalogRepairAndCleansUp()
    {
        // The default stub state has real-time protection off, which the runtime offers to repair
        // with attention guidance; an unchanged run-folder count shows the run folder was deleted.
        int runsBefore = WorkRuns();
        AssessmentBundle bundle = AgentRuntime.RunFullAssessment(false);
        Assert.True(bundle.Repair.Eligible);
        Assert.Equal("defender-realtime-enable", bundle.Repair.ActionId);
        Assert.Equal("0.2.0", bundle.Repair.RescueVersion);
        Assert.False(bundle.Repair.SystemChangesPerformed);
        Assert.Equal("attention", bundle.Guidance.Severity);
        Assert.Equal("Local rules", bundle.Guidance.Source);
        Assert.Contains("real-time protection off", bundle.Guidance.EvidenceSummary);
        Assert.Contains("\"launcherVersion\":\"0.2.0\"", bundle.ToSafeJson());
        Assert.Equal(runsBefore, WorkRuns());
    }

    [Fact]
    public void EngineStopsWithTheReasonsTheWindowMatches()
    {
        // Each case overrides one or two fields of the default state; for example, a domain member
        // with protection already on is refused and gets info guidance, because the local rules
        // see protection on.
        var cases = new[] {
            new { State = "\"AMServiceEnabled\":false", Reason = "service is off", Severity = "attention" },
            new { State = "\"PartOfDomain\":true,\"RealTimeProtectionEnabled\":true", Reason = "Domain or policy-managed", Severity = "info" },
            new { State = "\"AMRunningMode\":\"Passive Mode\"", Reason = "protection provider", Severity = "attention" },
            new { State = "\"RealTimeProtectionEnabled\":true", Reason = "already enabled", Severity = "info" },
            new { State = "\"IsTamperProtected\":true", Reason = "Tamper protection", Severity = "attention" },
        };
        foreach (var c in cases)
        {
            State(c.State);
            AssessmentBundle bundle = AgentRuntime.RunFullAssessment(false);
            Assert.False(bundle.Repair.Eligible, c.State);
            Assert.Contains(c.Reason, bundle.Repair.Reason);
            Assert.Equal(c.Severity, bundle.Guidance.Severity);
        }
        // An active threat leaves the repair eligible, but the urgent guidance is what makes the
        // elevated repair stop without a change.
        State("\"Threats\":[{\"ThreatName\":\"Test\",\"IsActive\":true}]");
        AssessmentBundle threat = AgentRuntime.RunFullAssessment(false);
        Assert.True(threat.Repair.Eligible);
        Assert.True(threat.Guidance.IsUrgent);
    }

    [Fact]
    public void ChangedOrMissingPayloadStopsBeforeAnythingRuns()
    {
        int runsBefore = WorkRuns();
        PayloadItem agent = PayloadManifest.Items[0];
        // The changed pin keeps the real resource, so the failure comes from the hash comparison,
        // while the missing item names a resource that is not embedded and fails on lookup.
        var changed = new PayloadItem(agent.FileName, agent.ResourceName, new string('0', 64));
        var missing = new PayloadItem(agent.FileName, "AipcRescue.Payload.Missing.ps1", agent.Sha256);
        Assert.Contains("pinned hash", Assert.Throws<InvalidOperationException>(() => AgentRuntime.ExtractPayload(new[] { changed })).Message);
        Assert.Throws<InvalidOperationException>(() => AgentRuntime.ExtractPayload(new[] { missing }));
        Assert.Equal(runsBefore, WorkRuns());
    }

    [Fact]
    public void ExplanationComesFromTheServiceWithRedactedEvidence()
    {
        var bodies = new List<string>();
        // The server answers the single explanation request and records its body; the assertions
        // afterwards show that only the decision and the evidence are sent, with the evidence
        // values as read.
        using (Serve("{\"severity\":\"info\",\"confidence\":\"medium\",\"headline\":\"Explained\",\"summary\":\"s\",\"evidenceSummary\":\"e\"}", bodies))
        {
            AssessmentBundle bundle = AgentRuntime.RunFullAssessment(true);
            Assert.Equal("Evidence-Guided AI", bundle.Guidance.Source);
            Assert.True(bundle.Guidance.CloudUsed);
            Assert.Equal("info", bundle.Guidance.Severity);
            Assert.True(bundle.Repair.Eligible);
        }
        var sent = Json(bodies.Single());
        Assert.Equal(new[] { "decision", "evidence" }, sent.Keys.OrderBy(k => k));
        Assert.Equal(false, ((Dictionary<string, object>)sent["evidence"])["RealTimeProtectionEnabled"]);
    }

    [Fact]
    public void ExplanationFallsBackToLocalGuidance()
    {
        // With nothing listening the local guidance is kept and its source marked as unavailable;
        // a reply with the severity "critical" is not taken either, so the local "attention"
        // stays.
        AssessmentBundle unreachable = AgentRuntime.RunFullAssessment(true);
        Assert.Contains("AI explanation unavailable", unreachable.Guidance.Source);
        Assert.False(unreachable.Guidance.CloudUsed);
        using (Serve("{\"severity\":\"critical\",\"headline\":\"Explained\"}", new List<string>()))
        {
            AssessmentBundle unknown = AgentRuntime.RunFullAssessment(true);
            Assert.Equal("attention", unknown.Guidance.Severity);
            Assert.Contains("AI explanation unavailable", unknown.Guidance.Source);
        }
    }

    [Fact]
    public void ElevatedRunStopsAtTheLicenseRefusalAndChecksItsPaths()
    {
        var bodies = new List<string>();
        // The result file sits under Results, so the elevated run's path check passes for this
        // request.
        string resultPath = Path.Combine(LauncherRoot, "Results", Guid.NewGuid().ToString("N") + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(resultPath));
        string request = AgentRuntime.CreateRepairRequest("test-license", resultPath);
        try
        {
            // The server answers only the license check, so its single recorded body must carry
            // the license key.
            using (Serve("{\"accepted\":false,\"message\":\"Refused.\"}", bodies))
            {
                Assert.Equal(1, AgentRuntime.RunElevatedRepair(request));
            }
            var result = Json(File.ReadAllText(resultPath));
            Assert.Equal("failed", result["status"]);
            Assert.Contains("license was not accepted: Refused.", (string)result["message"]);
            Assert.Contains("test-license", bodies.Single());
            // The stub state still shows protection off, so nothing was changed after the refusal.
            Assert.Contains("\"RealTimeProtectionEnabled\":false", File.ReadAllText(statePath).Replace(" ", ""));
            File.Delete(resultPath);
            // A copy of a valid request outside Requests must be rejected, and so must a result
            // path that climbs out of Results with "..".
            string outside = Path.GetTempFileName();
            File.Copy(request, outside, true);
            Assert.Throws<InvalidOperationException>(() => AgentRuntime.RunElevatedRepair(outside));
            string escaping = AgentRuntime.CreateRepairRequest("test-license", Path.Combine(LauncherRoot, "Results", "..", "escaped.json"));
            Assert.Throws<InvalidOperationException>(() => AgentRuntime.RunElevatedRepair(escaping));
            File.Delete(escaping);
            // Neither rejected run may leave a result file, inside Results or at the escaped
            // location.
            Assert.False(File.Exists(resultPath) || File.Exists(Path.Combine(LauncherRoot, "escaped.json")));
        }
        finally
        {
            File.Delete(request);
        }
    }

    [Fact]
    public void RescueEnablesAndVerifiesWithoutJournal()
    {
        // WithPayload supplies an extracted run folder and a journal path in a scratch folder, so
        // these script tests never touch the machine-wide journal.
        WithPayload((work, journal) => {
            ProcessResult rescue = AgentRuntime.RunPowerShell(Path.Combine(work, "AipcRescue.Rescue.ps1"), "-JournalPath \"" + journal + "\"");
            Assert.Equal(0, rescue.ExitCode);
            Assert.Contains("\"RealTimeProtectionEnabled\":true", File.ReadAllText(statePath).Replace(" ", ""));
            // A verified rescue leaves no journal behind.
            Assert.False(File.Exists(journal));
        });
    }

    [Fact]
    public void FailedVerificationIsRolledBackFromTheJournal()
    {
        // With tamper protection on, the rescue's verification fails: it exits 1, prints a failed
        // status and keeps the journal for recovery.
        State("\"IsTamperProtected\":true");
        WithPayload((work, journal) => {
            ProcessResult rescue = AgentRuntime.RunPowerShell(Path.Combine(work, "AipcRescue.Rescue.ps1"), "-JournalPath \"" + journal + "\"");
            Assert.Equal(1, rescue.ExitCode);
            Assert.Contains("\"status\":\"failed\"", rescue.StandardOutput);
            Assert.True(File.Exists(journal));
            // An interrupted repair that did turn protection on is set back to the journaled value.
            State("\"RealTimeProtectionEnabled\":true");
            Assert.Equal(0, AgentRuntime.RunPowerShell(Path.Combine(work, "AipcRescue.Recover.ps1"), "-JournalPath \"" + journal + "\"").ExitCode);
            Assert.Contains("\"RealTimeProtectionEnabled\":false", File.ReadAllText(statePath).Replace(" ", ""));
            Assert.False(File.Exists(journal));
        });
    }

    [Fact]
    public void UninstallRemovesWhatInstallInstalled()
    {
        WithPayload((work, journal) => {
            // The install root sits in the scratch folder, which is deleted afterwards, so install
            // and uninstall run without touching the machine-wide folder.
            string installRoot = Path.Combine(Path.GetDirectoryName(journal), "AI PC Rescue");
            Assert.Equal(0, AgentRuntime.RunPowerShell(Path.Combine(work, "AipcRescue.Install.ps1"), "-InstallRoot \"" + installRoot + "\"").ExitCode);
            // Install places one file per manifest item, and the uninstall script run from the
            // installed copy removes the whole folder.
            Assert.Equal(PayloadManifest.Items.Length, Directory.GetFiles(installRoot).Length);
            Assert.Equal(0, AgentRuntime.RunPowerShell(Path.Combine(installRoot, "AipcRescue.Uninstall.ps1"), "").ExitCode);
            Assert.False(Directory.Exists(installRoot));
        });
    }

    private static void WithPayload(Action<string, string> test)
    {
        string work = AgentRuntime.ExtractPayload(PayloadManifest.Items);
        string scratch = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aipc-" + Guid.NewGuid().ToString("N"))).FullName;
        // Both folders are deleted directly in the finally block, even when the test body throws.
        try { test(work, Path.Combine(scratch, "AipcRescue.Journal.json")); }
        finally { Directory.Delete(work, true); Directory.Delete(scratch, true); }
    }

    private void State(string fields)
    {
        // Fields are merged over the stub defaults, so State("") writes the defaults unchanged and
        // State("\"IsTamperProtected\":true") changes only that one field.
        var state = Json(File.ReadAllText(Path.Combine(Root, "stubs", "defender-state.json")));
        foreach (var field in Json("{" + fields + "}")) state[field.Key] = field.Value;
        File.WriteAllText(statePath, new JavaScriptSerializer().Serialize(state));
    }

    /// <summary>
    /// Handles exactly one request on a background task and points the runtime at it through the
    /// environment; disposing the returned listener in a using block stops it.
    /// </summary>
    private static HttpListener Serve(string answer, List<string> bodies)
    {
        string address = "http://127.0.0.1:" + FreePort() + "/api/";
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        Environment.SetEnvironmentVariable("AIPC_RESCUE_API_URL", address);
        Task.Run(() => {
            HttpListenerContext context = listener.GetContext();
            bodies.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        });
        return listener;
    }

    private static Process StartLauncher(string arguments)
    {
        // The launcher assembly is run under mono as a separate process, which inherits the PATH
        // and variables this test process set.
        return Process.Start(new ProcessStartInfo("mono", "\"" + typeof(AgentRuntime).Assembly.Location + "\" " + arguments) { UseShellExecute = false });
    }

    private static int RunLauncher(string arguments)
    {
        using (Process process = StartLauncher(arguments))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    private static int WorkRuns()
    {
        string work = Path.Combine(LauncherRoot, "Work");
        // Counts only run-prefixed folders, and reports 0 when Work has never been created.
        return Directory.Exists(work) ? Directory.GetDirectories(work, "run-*").Length : 0;
    }

    private static int FreePort()
    {
        // Port 0 makes the system choose a free loopback port, which is released again right away
        // so a listener can bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static Dictionary<string, object> Json(string text) { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text); }

    private static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "AipcRescue.csproj"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        return dir;
    }
}
