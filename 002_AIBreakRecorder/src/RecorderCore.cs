/*
 * Records the JSON text that other loaded add-ons pass through their AI parsing methods, writing
 * it to a log file in this add-on's folder. Startup calls Initialize once, which overwrites the
 * log with a header record of system details and active add-ons and then attaches Harmony patches.
 * Each patched call is logged twice, once before the original method runs and once after, through
 * WriteToLog. WriteToLog and the header write share one lock, so entries are never interleaved.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Verse;
using UnityEngine;

namespace AIBreakRecorder
{
    public class RecorderMod : Mod
    {
        /// <summary>
        /// Calling Initialize first runs the static constructor below, which starts the recorder
        /// itself when the mod is active under its identifier; this call then finds it already done.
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

        static RecorderCore()
        {
            // The identifier lookup covers the case where the mod constructor has not run; if the
            // mod is not active under that identifier, no log is started.
            if (!_initialized)
            {
                var self = ModLister.GetActiveModWithIdentifier("sentinel.ai.break.recorder");
                if (self != null) Initialize(self.RootDir.FullName);
            }
        }

        public static void Initialize(string rootDir)
        {
            if (_initialized) return;
            // The flag is set before any work, so a failure further down is not retried on a later
            // call.
            _initialized = true;

            try
            {
                _logPath = Path.Combine(rootDir, "Logs", "ai_breaks.jsonl");
                var dir = Path.GetDirectoryName(_logPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                lock (_lock)
                {
                    var runtimeFullOrder = new List<string>();
                    try { runtimeFullOrder = ModLister.AllInstalledMods.Where(m => m.Active).Select(m => m.PackageIdPlayerFacing).ToList(); } catch { }

                    var initialMetadata = new StringBuilder();
                    initialMetadata.AppendLine("{ \"type\": \"foundation\", \"timestamp\": \"" + DateTime.Now.ToString("O") + "\", \"context\": {");
                    initialMetadata.AppendLine("  \"purpose\": \"AI Break Recording & Behavioral Analysis\",");
                    initialMetadata.AppendLine($"  \"os\": \"{Escape(SystemInfo.operatingSystem)}\",");
                    initialMetadata.AppendLine($"  \"cpu\": \"{Escape(SystemInfo.processorType)}\",");
                    initialMetadata.AppendLine($"  \"version\": \"{VersionControl.CurrentVersionString}\",");
                    initialMetadata.AppendLine($"  \"load_order\": [{string.Join(",", runtimeFullOrder.Select(m => $"\"{m}\""))}]");
                    initialMetadata.AppendLine("}}");
                    // The log is overwritten each session, and this header spans several lines,
                    // while each later entry takes one line.
                    File.WriteAllText(_logPath, initialMetadata.ToString());
                }

                var harmony = new Harmony("sentinel.ai.break.recorder");
                AnalysisModule_AIBridge.Patch(harmony);
                
                Log.Message("[AI Break] Blackbox Flight Recorder Active. Monitoring AI cognitive pipes.");
            }
            catch (Exception ex)
            {
                Log.Warning($"[AI Break] Recorder critical failure: {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps values inside JSON quotes, so say "hi" becomes say \"hi\" and a newline becomes
        /// \n; null and empty both give "".
        /// </summary>
        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        /// <summary>
        /// Each entry carries only the time of day, such as 12:04:09.317, so the date has to come
        /// from the header timestamp.
        /// </summary>
        public static void WriteToLog(string type, string payload, string context = null)
        {
            try
            {
                lock (_lock)
                {
                    string log = "{ " +
                                 $"\"t\": \"{DateTime.Now:HH:mm:ss.fff}\", " +
                                 $"\"type\": \"{type}\", " +
                                 $"\"data\": \"{Escape(payload)}\"" +
                                 (!string.IsNullOrEmpty(context) ? $", \"ctx\": \"{Escape(context)}\"" : "") +
                                 " }\n";
                    
                    // Use FileShare.ReadWrite and Stream.Flush(true) to force OS write
                    using (FileStream fs = new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096, FileOptions.WriteThrough))
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.Write(log);
                        // The writer is flushed into the stream first, then the stream is flushed
                        // to disk, so an entry survives a crash right after it.
                        sw.Flush();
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
            // Each target is a full type name and a method name joined by a colon.
            var targets = new[] { 
                "RimTalk.Util.JsonUtil:TryDeserializeFromJson",
                "RimMind.Core.Internal.JsonTagExtractor:BuildRequestJson",
                "RimChat.AI.AIJsonContentExtractor:ExtractJSON"
            };

            foreach (var target in targets)
            {
                try {
                    var parts = target.Split(':');
                    var type = AccessTools.TypeByName(parts[0]);
                    // Types from add-ons that are not loaded resolve to null and are skipped
                    // without logging.
                    if (type == null) continue;
                    var method = AccessTools.Method(type, parts[1]);
                    if (method == null) continue;

                    harmony.Patch(method, 
                        prefix: new HarmonyMethod(typeof(AnalysisModule_AIBridge).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static), 800));
                    harmony.Patch(method,
                        postfix: new HarmonyMethod(typeof(AnalysisModule_AIBridge).GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static)));
                    
                    RecorderCore.WriteToLog("internal", $"Observer attached to AI Bridge: {target}");
                }
                catch (Exception ex) { RecorderCore.WriteToLog("recorder_warning", $"Bridge Attach Error: {ex.Message}"); }
            }
        }

        /// <summary>
        /// The prefix returns void, so the original method always runs; the json argument is bound
        /// by name.
        /// </summary>
        private static void Prefix(object __instance, MethodBase __originalMethod, ref string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            var source = __originalMethod.DeclaringType?.FullName ?? "Unknown";
            RecorderCore.WriteToLog("ai_raw_pipe", json, source);
        }

        /// <summary>
        /// Because json is by reference, this logs the value left after the original and the other
        /// patches ran, under a separate type from the prefix entry.
        /// </summary>
        private static void Postfix(object __instance, MethodBase __originalMethod, ref string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            var source = __originalMethod.DeclaringType?.FullName ?? "Unknown";
            RecorderCore.WriteToLog("ai_final_pipe", json, source);
        }
    }
}
