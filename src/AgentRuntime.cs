/*
 * Runs the hash-pinned PowerShell scripts embedded in the launcher and turns their output into
 * assessment and repair results. Both the assessment path and the elevated repair path extract
 * every script into a new run folder under Work, run them with powershell.exe, read the last JSON
 * line each one prints, and delete the folder in a finally block. The unelevated side records the
 * license key and result path in a request file under Requests. The elevated side reads that file,
 * assesses again, checks the license, installs, rescues and rolls back from the journal unless the
 * rescue reports success, then writes a status and message to the result file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AipcRescueLauncher
{
    /// <summary>
    /// Extracts the pinned payload into a fresh working folder, runs it under Windows PowerShell and
    /// turns its JSON into the launcher's result types.
    /// </summary>
    internal static class AgentRuntime
    {
        /// <summary>
        /// Per-user folder that holds Work, Requests and Results; InstallRoot below is machine-wide
        /// and holds the installed scripts and the repair journal.
        /// </summary>
        private static readonly string LauncherRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI PC Rescue", "Launcher");
        /// <summary>
        /// Only run-prefixed folders directly under this root are passed to
        /// DeleteTemporaryDirectory, so the cleanup calls name both the root and the prefix.
        /// </summary>
        private static readonly string WorkRoot = Path.Combine(LauncherRoot, "Work");
        private static readonly string InstallRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AI PC Rescue");

        internal static AssessmentBundle RunFullAssessment(bool useCloudExplanation)
        {
            // Extraction happens before the try because ExtractPayload removes its own folder on
            // failure, so there is no path to clean up here if it throws.
            string work = ExtractPayload(PayloadManifest.Items);
            try
            {
                Dictionary<string, object> evidence;
                // The agent's evidence comes back through the out parameter so the explanation
                // request can send it along with the local decision.
                AssessmentBundle bundle = Assess(work, out evidence);
                // The explanation replaces only the guidance; the repair decision stays the local one.
                if (useCloudExplanation) bundle.Guidance = WebApi.Explain(evidence, bundle.Repair, bundle.Guidance);
                return bundle;
            }
            finally
            {
                // Runs even when the agent script or the explanation throws, so no run folder is
                // left behind.
                SafePath.DeleteTemporaryDirectory(work, WorkRoot, "run-");
            }
        }

        internal static string CreateRepairRequest(string licenseKey, string resultPath)
        {
            string requests = Directory.CreateDirectory(Path.Combine(LauncherRoot, "Requests")).FullName;
            // A random file name keeps concurrent requests apart, and the file must sit directly
            // under Requests because RunElevatedRepair accepts no other location; the result path
            // is stored unchecked here and checked on the elevated side.
            string path = SafePath.EnsureChild(requests, Path.Combine(requests, Guid.NewGuid().ToString("N") + ".json"));
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(new RepairRequest { LicenseKey = licenseKey, ResultPath = resultPath }));
            return path;
        }

        internal static void WriteSelfTest(string path)
        {
            var items = new List<object>();
            bool passed = true;
            // Every item is checked, even after one fails, so the report lists each file's own
            // verdict while the overall status passes only if all of them verified.
            foreach (PayloadItem item in PayloadManifest.Items)
            {
                bool verified = ReadVerified(item) != null;
                passed &= verified;
                items.Add(new Dictionary<string, object> { { "fileName", item.FileName }, { "verified", verified } });
            }
            var report = new Dictionary<string, object> { { "launcherVersion", PayloadManifest.ReleaseVersion }, { "status", passed ? "passed" : "failed" }, { "items", items } };
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(report));
        }

        /// <summary>
        /// The elevated half of the approved repair. A request or result path outside its folder
        /// throws before anything runs; every later outcome is written to the result file.
        /// </summary>
        internal static int RunElevatedRepair(string requestPath)
        {
            string request = SafePath.EnsureChild(Path.Combine(LauncherRoot, "Requests"), requestPath);
            RepairRequest repair = new JavaScriptSerializer().Deserialize<RepairRequest>(File.ReadAllText(request, Encoding.UTF8));
            string resultPath = SafePath.EnsureChild(Path.Combine(LauncherRoot, "Results"), repair.ResultPath);
            // These defaults stand for every path that never reaches the rescue script, so such
            // runs report failed and exit with 1.
            string status = "failed", message = "No repair was confirmed.";
            string work = null;
            try
            {
                work = ExtractPayload(PayloadManifest.Items);
                // The journal lives under InstallRoot rather than the run folder, so it outlasts
                // the cleanup and can be found by a later run.
                string journalPath = Path.Combine(InstallRoot, "AipcRescue.Journal.json");
                string journal = "-JournalPath " + Quote(journalPath);
                // A journal is left only by an interrupted repair, so its value is restored first.
                if (File.Exists(journalPath)) RunScript(work, "AipcRescue.Recover.ps1", journal);
                Dictionary<string, object> evidence;
                // The decision is made again from current evidence instead of the one the user
                // approved, and an urgent threat blocks the change even when the repair is
                // eligible.
                AssessmentBundle fresh = Assess(work, out evidence);
                string licenseMessage;
                if (!fresh.Repair.Eligible || fresh.Guidance.IsUrgent) message = "The repair is no longer offered: " + fresh.Repair.Reason + " No change was made.";
                else if (!WebApi.CheckLicense(repair.LicenseKey, out licenseMessage)) message = "The license was not accepted: " + licenseMessage.TrimEnd('.') + ". No change was made.";
                else
                {
                    // The install output is not used, but RunScript throws when no JSON line
                    // appears, which skips the rescue and lands in the catch below.
                    RunScript(work, "AipcRescue.Install.ps1", "-InstallRoot " + Quote(InstallRoot));
                    try
                    {
                        Dictionary<string, object> rescue = RunScript(work, "AipcRescue.Rescue.ps1", journal);
                        status = Convert.ToString(rescue["status"]);
                        message = Convert.ToString(rescue["message"]);
                    }
                    finally
                    {
                        // Also runs when the rescue script throws, since status is still "failed"
                        // then; the exception then reaches the outer catch, which replaces the
                        // message with the exception text.
                        if (status != "succeeded")
                        {
                            RunScript(work, "AipcRescue.Recover.ps1", journal);
                            message += " The previous value was restored.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one raised by Recover, becomes the message, and the
                // result file is still written.
                message = ex.Message;
            }
            finally
            {
                SafePath.DeleteTemporaryDirectory(work, WorkRoot, "run-");
            }
            // Written after the run folder is removed; with the exit code below it is what the
            // unelevated side reads back.
            File.WriteAllText(resultPath, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "status", status }, { "message", message } }));
            return status == "succeeded" ? 0 : 1;
        }

        /// <summary>
        /// Writes every item into a new Work\run-&lt;guid&gt; folder after checking it against its pin.
        /// A missing or changed item removes the folder and stops the run.
        /// </summary>
        internal static string ExtractPayload(PayloadItem[] items)
        {
            Directory.CreateDirectory(WorkRoot);
            // The Work folder is checked for a reparse point before anything is written into it.
            SafePath.EnsureNoReparsePoint(WorkRoot);
            string work = SafePath.EnsureChild(WorkRoot, Path.Combine(WorkRoot, "run-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(work);
            try
            {
                foreach (PayloadItem item in items)
                {
                    // A missing resource or a hash mismatch stops the loop at that item; the catch
                    // removes the partly filled folder and rethrows, so the caller never receives
                    // a path.
                    byte[] bytes = ReadVerified(item);
                    if (bytes == null) throw new InvalidOperationException("The carried script " + item.FileName + " is missing or does not match its pinned hash. Nothing was run.");
                    // The file name is checked to resolve inside the run folder before the bytes
                    // are written.
                    File.WriteAllBytes(SafePath.EnsureChild(work, Path.Combine(work, item.FileName)), bytes);
                }
                return work;
            }
            catch
            {
                SafePath.DeleteTemporaryDirectory(work, WorkRoot, "run-");
                throw;
            }
        }

        internal static ProcessResult RunPowerShell(string script, string arguments)
        {
            // -NoProfile keeps user profile scripts out of the run, -NonInteractive stops prompts,
            // and the Bypass policy applies only to this process so the machine's execution policy
            // does not block the extracted script; the arguments are appended as given, so callers
            // quote paths with Quote.
            var start = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(script) + " " + arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(start))
            {
                // Both streams are drained at once, so neither pipe can fill and stall the script.
                Task<string> error = process.StandardError.ReadToEndAsync();
                // Standard output is read here while standard error is read by the task started
                // above; WaitForExit follows once output has ended, and error.Result then waits
                // for the rest of standard error.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new ProcessResult { ExitCode = process.ExitCode, StandardOutput = output, StandardError = error.Result };
            }
        }

        /// <summary>Returns the JSON object that a script prints last, whatever its exit code.</summary>
        private static Dictionary<string, object> RunScript(string work, string fileName, string arguments)
        {
            ProcessResult result = RunPowerShell(Path.Combine(work, fileName), arguments);
            // Trim drops the trailing newline so the last line is not empty; for output
            // "working\n{...}" the text after the last '\n' is parsed, and for a single line
            // LastIndexOf returns -1, so the whole output is used.
            string output = result.StandardOutput.Trim();
            string last = output.Substring(output.LastIndexOf('\n') + 1);
            Dictionary<string, object> json = last.StartsWith("{") ? new JavaScriptSerializer().DeserializeObject(last) as Dictionary<string, object> : null;
            // A script that exits non-zero but prints a JSON object still returns it; only a
            // missing or non-object last line throws, with the exit code and standard error in the
            // message.
            if (json == null) throw new InvalidOperationException(fileName + " failed with exit code " + result.ExitCode + ". " + result.StandardError.Trim());
            return json;
        }

        private static AssessmentBundle Assess(string work, out Dictionary<string, object> evidence)
        {
            // The agent script gets no arguments; a missing key in its JSON throws
            // KeyNotFoundException from the indexers below.
            Dictionary<string, object> agent = RunScript(work, "AipcRescue.Agent.ps1", "");
            evidence = (Dictionary<string, object>)agent["evidence"];
            var repair = new AssessmentResult
            {
                Eligible = true.Equals(agent["eligible"]), Reason = agent["reason"] as string, ActionId = agent["actionId"] as string,
                Title = agent["title"] as string, Change = agent["change"] as string, Rollback = agent["rollback"] as string,
                RescueVersion = agent["rescueVersion"] as string,
                SystemChangesPerformed = true.Equals(agent["systemChangesPerformed"]), CleanClaimMade = true.Equals(agent["cleanClaimMade"])
            };
            return new AssessmentBundle { Repair = repair, Guidance = LocalGuidance(evidence) };
        }

        /// <summary>
        /// An active threat is urgent, real-time protection off needs attention, anything else is
        /// information. None of it claims the computer is clean.
        /// </summary>
        private static EvidenceGuidance LocalGuidance(Dictionary<string, object> evidence)
        {
            // Whether Defender could be read sets the confidence, and for protection off it picks
            // between the two headlines.
            bool readable = true.Equals(evidence["DefenderReadable"]);
            int threats = Convert.ToInt32(evidence["ActiveThreats"]);
            var guidance = new EvidenceGuidance { Source = "Local rules", CloudUsed = false, Confidence = readable ? "high" : "low" };
            // Threats are tested first, so one active threat makes the guidance urgent even when
            // real-time protection is also off.
            if (threats > 0)
            {
                guidance.Severity = "urgent";
                guidance.Headline = "Microsoft Defender reports an active threat";
                guidance.Summary = "Open Windows Security and follow Microsoft Defender's own remediation first.";
            }
            else if (!true.Equals(evidence["RealTimeProtectionEnabled"]))
            {
                guidance.Severity = "attention";
                guidance.Headline = readable ? "Real-time protection is off" : "Microsoft Defender could not be read";
                guidance.Summary = "Files are not scanned as they are opened. Review the repair decision before any change.";
            }
            else
            {
                guidance.Severity = "info";
                guidance.Headline = "Real-time protection is on";
                guidance.Summary = "Microsoft Defender reports real-time protection on and no active threat.";
            }
            // For the default test state this produces text containing "real-time protection off";
            // the mode value is printed as the agent reported it.
            guidance.EvidenceSummary = "Defender service " + OnOff(evidence["AMServiceEnabled"]) + ", real-time protection " + OnOff(evidence["RealTimeProtectionEnabled"]) + ", tamper protection " + OnOff(evidence["IsTamperProtected"]) + ", mode " + evidence["AMRunningMode"] + ", active threats " + threats + ".";
            return guidance;
        }

        /// <summary>
        /// Anything other than a boolean true, including a missing or unreadable value, prints
        /// "off".
        /// </summary>
        private static string OnOff(object value) { return true.Equals(value) ? "on" : "off"; }

        /// <summary>
        /// Double quotes keep a path with spaces as one PowerShell argument.
        /// </summary>
        private static string Quote(string path) { return "\"" + path + "\""; }

        private static byte[] ReadVerified(PayloadItem item)
        {
            using (Stream stream = typeof(AgentRuntime).Assembly.GetManifestResourceStream(item.ResourceName))
            using (SHA256 sha = SHA256.Create())
            {
                if (stream == null) return null;
                var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                byte[] bytes = buffer.ToArray();
                // The hash is compared as lowercase hex without dashes, so each pin must be 64
                // lowercase hex characters; a missing resource or any mismatch returns null rather
                // than throwing.
                string hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                return hash == item.Sha256 ? bytes : null;
            }
        }
    }
}
