/*
 * Records the text handed to the AI-response parsing methods of other add-ons in a log file under
 * this add-on's Logs folder. RecorderCore sets up once, from the mod constructor or its static
 * fallback. It writes a header record with the OS, CPU, game version and active add-ons, then has
 * AnalysisModule_AIBridge attach a Harmony prefix to each listed method it can find. The prefix
 * logs the incoming text, rewrites malformed text through its ref parameter, and logs the
 * rewritten version, and the patched method then runs on the rewritten text. All writes go through
 * WriteToLog, which serializes them on one lock.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Verse;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace AIAnalysisRecorder
{
    public class RecorderMod : Mod
    {
        /// <summary>
        /// Runs when the game builds the mod and passes the add-on's root folder, so the log is
        /// created inside it.
        /// </summary>
        public RecorderMod(ModContentPack content) : base(content)
        {
            RecorderCore.Initialize(content.RootDir);
        }
    }

    [StaticConstructorOnStartup]
    public static class RecorderCore
    {
        private static string _logPath;
        private static readonly object _lock = new object();
        private static bool _initialized = false;

        /// <summary>
        /// A static constructor runs before the first use of the class, so the _initialized guard
        /// decides whether this call or the mod constructor's call does the work.
        /// </summary>
        static RecorderCore()
        {
            if (!_initialized)
            {
                // Fallback auto-discovery if the mod constructor did not initialize the recorder
                var modInfo = ModLister.GetActiveModWithIdentifier("sentinel.ai.analysis.recorder");
                if (modInfo != null) Initialize(modInfo.RootDir.FullName);
            }
        }

        public static void Initialize(string rootDir)
        {
            if (_initialized) return;
            // This is set before the try, so a failure below is not retried by a later call.
            _initialized = true;

            try
            {
                _logPath = Path.Combine(rootDir, "Logs", "ai_analysis.jsonl");
                string dir = Path.GetDirectoryName(_logPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                lock (_lock)
                {
                    List<string> enabledMods = new List<string>();
                    try {
                        // If listing add-ons throws, the header records an empty load order
                        // instead of aborting setup.
                        enabledMods = ModLister.AllInstalledMods.Where(m => m.Active).Select(m => m.PackageIdPlayerFacing).ToList();
                    } catch {}

                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("{ \"type\": \"foundation\", \"timestamp\": \"" + DateTime.Now.ToString("O") + "\", \"context\": {");
                    sb.AppendLine("  \"purpose\": \"AI Analysis & Behavioral Recording\",");
                    sb.AppendLine("  \"os\": \"" + Escape(SystemInfo.operatingSystem) + "\",");
                    sb.AppendLine("  \"cpu\": \"" + Escape(SystemInfo.processorType) + "\",");
                    sb.AppendLine("  \"version\": \"" + RimWorld.VersionControl.CurrentVersionString + "\",");
                    sb.AppendLine("  \"load_order\": [" + string.Join(",", enabledMods.Select(m => "\"" + m + "\"")) + "]");
                    sb.AppendLine("}}");
                    // WriteAllText replaces any earlier file, so each session's log starts over
                    // with this header.
                    File.WriteAllText(_logPath, sb.ToString());
                }

                var harmony = new Harmony("sentinel.ai.analysis.recorder");
                // Patching comes after the header, so the attach messages are appended below it.
                AnalysisModule_AIBridge.Patch(harmony);

                Log.Message("[AI Analysis] Flight Recorder Active. Monitoring AI cognitive pipes.");
            }
            catch (Exception ex)
            {
                Log.Warning("[AI Analysis] Recorder critical failure: " + ex.Message);
            }
        }

        /// <summary>
        /// Backslashes are doubled first, because doing it later would also double the backslashes
        /// added for quotes. Example: a"b becomes a\"b.
        /// </summary>
        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", "\\n")
                    .Replace("\r", "\\r");
        }

        /// <summary>
        /// Each call opens the file in append mode, writes one line and closes the file. Failures
        /// are swallowed so the patched caller is never disturbed, including when the path was
        /// never set because Initialize stopped early.
        /// </summary>
        public static void WriteToLog(string type, string payload, string context = null)
        {
            try
            {
                lock (_lock)
                {
                    string entry = "{ " +
                        $"\"t\": \"{DateTime.Now:HH:mm:ss.fff}\", " +
                        $"\"type\": \"{type}\", " +
                        $"\"data\": \"{Escape(payload)}\"" +
                        (!string.IsNullOrEmpty(context) ? $", \"ctx\": \"{Escape(context)}\"" : "") +
                        " }\n";
                    using (FileStream fs = new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096, FileOptions.WriteThrough))
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.Write(entry);
                        sw.Flush();
                        // Flush(true) asks the OS to push the data to disk, so entries survive a
                        // crash that happens right after.
                        fs.Flush(true);
                    }
                }
            }
            catch { }
        }
    }

    public static class AnalysisModule_AIBridge
    {
        public static void Patch(Harmony harmony)
        {
            // Each entry is "full type name:method name" and is split on the colon below.
            string[] targets = {
                "RimTalk.Util.JsonUtil:TryDeserializeFromJson",
                "RimMind.Core.Internal.JsonTagExtractor:BuildRequestJson",
                "RimChat.AI.AIJsonContentExtractor:ExtractJSON"
            };

            foreach (var target in targets)
            {
                try {
                    var parts = target.Split(':');
                    var type = AccessTools.TypeByName(parts[0]);
                    // A type or method that is absent, as when its add-on is not installed, is
                    // skipped without a log entry.
                    if (type == null) continue;
                    var method = AccessTools.Method(type, parts[1]);
                    if (method == null) continue;

                    var prefix = typeof(AnalysisModule_AIBridge).GetMethod("AnalyzePrefix", BindingFlags.Static | BindingFlags.NonPublic);
                    // This is a prefix-only patch, and Harmony binds the ref string json parameter
                    // by name to the original method's argument.
                    harmony.Patch(method, prefix: new HarmonyMethod(prefix));
                    RecorderCore.WriteToLog("internal", $"Attached to AI Bridge: {target}");
                } catch (Exception ex) {
                    RecorderCore.WriteToLog("recorder_warning", $"Bridge Attach Error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns true on every path, so the original method always runs afterwards, using json as
        /// rewritten here.
        /// </summary>
        private static bool AnalyzePrefix(object __instance, MethodBase __originalMethod, ref string json)
        {
            if (string.IsNullOrEmpty(json)) return true;

            string bridgeName = __originalMethod.DeclaringType?.FullName ?? "Unknown";
            bool wasFixed = false;

            // The text is logged before any change so the unmodified input is kept.
            RecorderCore.WriteToLog("ai_raw_cognition", json, bridgeName);

            // AI Cognitive Pipe Recovery Logic
            if (json.Contains("<|"))
            {
                // The lazy match removes each <|...|> span separately, and because . does not
                // match newlines here, a span broken across lines is left in place.
                json = Regex.Replace(json, @"<\|.*?\|>", "").Trim();
                wasFixed = true;
            }

            // Example: after stripping, "Sure: {\"a\":1} ok" gives s=6, and only {"a":1} is kept.
            if (!json.Trim().StartsWith("{") && !json.Trim().StartsWith("["))
            {
                int s = json.IndexOf('{');
                int e = json.LastIndexOf('}');
                if (s >= 0 && e > s)
                {
                    json = json.Substring(s, e - s + 1);
                    wasFixed = true;
                }
                else
                {
                    // No brace pair was found, so the text is wrapped and its newlines become
                    // spaces. Example: hello becomes { "response": "hello", "status":
                    // "reconstructed_from_raw" }.
                    string escaped = json.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ");
                    json = "{ \"response\": \"" + escaped + "\", \"status\": \"reconstructed_from_raw\" }";
                    wasFixed = true;
                }
            }
            // Only rewritten text is logged a second time, tagged so it pairs with the raw entry
            // from the same bridge.
            if (wasFixed)
            {
                RecorderCore.WriteToLog("ai_scrubbed_cognition", json, bridgeName + " [Recovery Active]");
            }
            return true;
        }
    }
}
