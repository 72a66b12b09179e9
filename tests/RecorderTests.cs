// A mod starts once per load of its DLL. So runs through the example program each take a child
// process, and the other cases load the mod DLL afresh into an AssemblyLoadContext of their own,
// in this process, where the add-ons' assembly is never loaded.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RecorderTests
{
    /// <summary>
    /// Folder names of the two mods under Root, each with About/ and Assemblies/ inside.
    /// </summary>
    const string Analysis = "001_AIAnalysisRecorder", Break = "002_AIBreakRecorder";
    static readonly string[] Targets = { "RimTalk.Util.JsonUtil:TryDeserializeFromJson", "RimMind.Core.Internal.JsonTagExtractor:BuildRequestJson", "RimChat.AI.AIJsonContentExtractor:ExtractJSON" };
    static readonly string Root = FindRoot(AppContext.BaseDirectory);

    /// <summary>
    /// Each row gives a mod folder, the packageId it is looked up by among active mods, and the
    /// file it writes under its Logs folder.
    /// </summary>
    public static TheoryData<string, string, string> Mods => new()
    {
        { Analysis, "sentinel.ai.analysis.recorder", "ai_analysis.jsonl" },
        { Break, "sentinel.ai.break.recorder", "ai_breaks.jsonl" },
    };

    /// <summary>
    /// Walks up from the test output folder to the first folder holding the analysis mod; if none
    /// holds it, GetDirectoryName of the drive root gives null and Path.Combine throws.
    /// </summary>
    static string FindRoot(string dir) => Directory.Exists(Path.Combine(dir, Analysis)) ? dir : FindRoot(Path.GetDirectoryName(dir));

    /// <summary>
    /// Copies only About and Assemblies of each mod into a new temp folder, so the Logs the mods
    /// create land in the copy, and each test starts with none. The folders are not deleted
    /// afterwards.
    /// </summary>
    static string NewGame(params string[] mods)
    {
        var game = Directory.CreateTempSubdirectory().FullName;
        foreach (var mod in mods)
            foreach (var part in new[] { "About", "Assemblies" })
            {
                var target = Directory.CreateDirectory(Path.Combine(game, mod, part)).FullName;
                foreach (var file in Directory.GetFiles(Path.Combine(Root, mod, part)))
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
        return game;
    }

    // Runs the example on the mod folders in the game folder, the replies one a line on its input, and returns what it printed.
    static string Run(string game, string replies, params string[] mods)
    {
        // The mods are passed as bare folder names, and the example resolves them with GetFullPath
        // against this working directory.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = game, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        foreach (var mod in mods) start.ArgumentList.Add(mod);
        using var process = Process.Start(start);
        process.StandardInput.Write(replies);
        // Closing input makes ReadLine return null in the example, so its loop ends; without it
        // ReadToEnd would wait forever.
        process.StandardInput.Close();
        // Output is drained before WaitForExit so a full pipe cannot stall the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    static Type LoadRecorderCoreAfresh(string mod)
    {
        // Drops the "001_" or "002_" prefix, so "002_AIBreakRecorder" gives the DLL
        // AIBreakRecorder.dll and the type AIBreakRecorder.RecorderCore.
        var name = mod.Substring(4);
        // Every call makes a new context, so the returned type has its own static fields and a
        // static constructor that has not run yet.
        return new AssemblyLoadContext(null).LoadFromAssemblyPath(Path.Combine(Root, mod, "Assemblies", name + ".dll")).GetType(name + ".RecorderCore");
    }

    /// <summary>
    /// Captures what the action prints, which includes the stub Log's messages; Console.Out is
    /// restored in finally even when the action throws.
    /// </summary>
    static string Console(Action action)
    {
        var output = new StringWriter();
        var before = System.Console.Out;
        System.Console.SetOut(output);
        try { action(); } finally { System.Console.SetOut(before); }
        return output.ToString();
    }

    [Fact]
    public void BothModsStartWithHeaderAttachToEachAddOnAndSeeTheRepairedText()
    {
        var game = NewGame(Analysis, Break);
        var output = Run(game, "hello\n", Analysis, Break);

        Assert.Contains("[AI Analysis] Flight Recorder Active.", output);
        Assert.Contains("[AI Break] Blackbox Flight Recorder Active.", output);
        foreach (var (mod, file, attached) in new[] { (Analysis, "ai_analysis.jsonl", "Attached to AI Bridge: "), (Break, "ai_breaks.jsonl", "Observer attached to AI Bridge: ") })
        {
            var log = File.ReadAllText(Path.Combine(game, mod, "Logs", file));
            Assert.StartsWith("{ \"type\": \"foundation\"", log);
            // The expected values come from the same stub classes the child process runs, so they
            // match whatever machine runs the test.
            Assert.Contains($"\"os\": \"{UnityEngine.SystemInfo.operatingSystem}\",\n  \"cpu\": \"{UnityEngine.SystemInfo.processorType}\",\n  \"version\": \"{RimWorld.VersionControl.CurrentVersionString}\"", log);
            // The order follows the order of the arguments, which is the order the example adds
            // the mods to ModLister.
            Assert.Contains("\"load_order\": [\"sentinel.ai.analysis.recorder\",\"sentinel.ai.break.recorder\"]", log);
            // "}}" in the interpolated string is one literal brace, closing the logged record.
            foreach (var target in Targets) Assert.Contains($"\"type\": \"internal\", \"data\": \"{attached}{target}\" }}", log);
        }
        // The break recorder's prefix runs before the analysis recorder's, its postfix after the repair.
        var breaks = File.ReadAllText(Path.Combine(game, Break, "Logs", "ai_breaks.jsonl"));
        Assert.Contains("\"type\": \"ai_raw_pipe\", \"data\": \"hello\", \"ctx\": \"RimTalk.Util.JsonUtil\" }", breaks);
        // The data field is escaped text, so the quotes of the wrapped reply appear as \" inside
        // the log line.
        Assert.Contains("\"type\": \"ai_final_pipe\", \"data\": \"{ \\\"response\\\": \\\"hello\\\", \\\"status\\\": \\\"reconstructed_from_raw\\\" }\", \"ctx\": \"RimTalk.Util.JsonUtil\" }", breaks);
    }

    [Fact]
    public void AnalysisRecorderRepairsMalformedRepliesBeforeTheAddOnsGetThem()
    {
        var game = NewGame(Analysis);
        // Tokens stripped, the {...} part cut out of prose, plain text wrapped, valid JSON, an array too, passed, empty text ignored.
        var replies = new[] { "<|im_start|>{\"a\":1}<|im_end|>", "Sure: {\"b\":2} ok", "say \"hi\"", "{\"c\":3}", "[{\"d\":4},{\"e\":5}]", "" };
        // Matches replies index by index; for example "say \"hi\"" is not JSON, so it is wrapped
        // with its inner quotes escaped.
        var repaired = new[] { "{\"a\":1}", "{\"b\":2}", "{ \"response\": \"say \\\"hi\\\"\", \"status\": \"reconstructed_from_raw\" }", "{\"c\":3}", "[{\"d\":4},{\"e\":5}]", "" };
        // The final "\n" ends the empty last reply, so the example reads it as an empty line and
        // still hands it to each add-on.
        var output = Run(game, string.Join("\n", replies) + "\n", Analysis);

        var log = File.ReadAllLines(Path.Combine(game, Analysis, "Logs", "ai_analysis.jsonl"));
        foreach (var target in Targets)
        {
            var addOn = target.Split(':')[0];
            // The empty reply shows up as a bare "received: " line, since the add-ons still get
            // it.
            Assert.Equal(repaired.Select(text => $"{addOn} received: {text}"), output.Split('\n').Where(line => line.StartsWith(addOn)));
            // Each non-empty reply gives a raw record, plus a scrubbed one only if the repair
            // changed it: 3 changed and 2 unchanged replies make 8 records per add-on.
            var expected = replies.Zip(repaired).Where(pair => pair.First != "").SelectMany(pair => new[]
            {
                $"\"type\": \"ai_raw_cognition\", \"data\": \"{Escape(pair.First)}\", \"ctx\": \"{addOn}\" }}",
                pair.First == pair.Second ? null : $"\"type\": \"ai_scrubbed_cognition\", \"data\": \"{Escape(pair.Second)}\", \"ctx\": \"{addOn} [Recovery Active]\" }}",
            }).Where(line => line != null);
            // Cutting at "type" drops the "t" field that opens each record; the ctx filter also
            // keeps the " [Recovery Active]" records.
            Assert.Equal(expected, log.Where(line => line.Contains($"\"ctx\": \"{addOn}")).Select(line => line.Substring(line.IndexOf("\"type\""))));
        }
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; the other order would double the
    /// backslashes just added for quotes.
    /// </summary>
    static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");

    [Fact]
    public void BreakRecorderAloneLogsTheTextBeforeAndAfterTheCallAndStartsOverEachRun()
    {
        var game = NewGame(Break);
        Run(game, "first\n", Break);
        // The second run feeds "hello" and then an empty line.
        var output = Run(game, "hello\n\n", Break);

        Assert.DoesNotContain("[AI Analysis]", output);
        Assert.False(Directory.Exists(Path.Combine(game, Analysis)));
        var log = File.ReadAllText(Path.Combine(game, Break, "Logs", "ai_breaks.jsonl"));
        Assert.Contains("\"load_order\": [\"sentinel.ai.break.recorder\"]", log);
        // The first run's reply is gone, so each start rewrites the log rather than appending to
        // it.
        Assert.DoesNotContain("first", log);
        Assert.Single(log.Split("foundation").Skip(1));
        foreach (var target in Targets)
        {
            var addOn = target.Split(':')[0];
            // The raw record must end its line and be followed directly by the next record.
            Assert.Contains($"\"type\": \"ai_raw_pipe\", \"data\": \"hello\", \"ctx\": \"{addOn}\" }}\n{{ \"t\": \"", log);
            Assert.Contains($"\"type\": \"ai_final_pipe\", \"data\": \"hello\", \"ctx\": \"{addOn}\" }}\n", log);
        }
        // 3 add-ons times a raw and a final record for "hello" gives 6; the empty line adds none.
        Assert.Equal(6, log.Split("_pipe").Length - 1);
    }

    [Theory, MemberData(nameof(Mods))]
    public void StaticConstructorStartsTheModOnlyWhenItIsActive(string mod, string packageId, string file)
    {
        var root = Directory.CreateTempSubdirectory();
        // ModLister is static and shared by the tests in this process, which is why the assembly
        // turns off parallel tests.
        ModLister.AllInstalledMods.Clear();
        ModLister.AllInstalledMods.Add(new ModMetaData { RootDir = root, Active = true, PackageIdPlayerFacing = packageId });

        // Loading afresh lets the class constructor run again although earlier tests ran it in
        // other contexts.
        var output = Console(() => RuntimeHelpers.RunClassConstructor(LoadRecorderCoreAfresh(mod).TypeHandle));

        Assert.Contains("Recorder Active", output);
        var log = File.ReadAllText(Path.Combine(root.FullName, "Logs", file));
        Assert.Contains($"\"load_order\": [\"{packageId}\"]", log);
        // The add-ons are not loaded in this process, so nothing is attached.
        Assert.DoesNotContain("internal", log);

        Directory.Delete(Path.Combine(root.FullName, "Logs"), true);
        // With Active false the stub's GetActiveModWithIdentifier finds no match, so the fresh
        // copy must neither print nor create Logs.
        ModLister.AllInstalledMods[0].Active = false;
        Assert.Empty(Console(() => RuntimeHelpers.RunClassConstructor(LoadRecorderCoreAfresh(mod).TypeHandle)));
        Assert.False(Directory.Exists(Path.Combine(root.FullName, "Logs")));
    }

    [Theory, MemberData(nameof(Mods))]
    public void WriteToLogAppendsOneEscapedLinePerCall(string mod, string packageId, string file)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // An empty mod list is what makes load_order [] on the header's sixth line.
        ModLister.AllInstalledMods.Clear();
        var core = LoadRecorderCoreAfresh(mod);
        // Started from the mod constructor, with the folder the game hands it.
        Console(() => Activator.CreateInstance(core.Assembly.GetType(core.Namespace + ".RecorderMod"), new ModContentPack { RootDir = root }));
        var writeToLog = core.GetMethod("WriteToLog");
        // Quotes, a backslash and CR LF must come out escaped in both data and ctx.
        writeToLog.Invoke(null, new object[] { "note", "say \"hi\" C:\\x\r\ny", "a\"b" });
        // A null ctx, like the empty one next, leaves the ctx field out of the record.
        writeToLog.Invoke(null, new object[] { "note", "plain", null });
        writeToLog.Invoke(null, new object[] { "note", "", "" });

        var log = File.ReadAllLines(Path.Combine(root, "Logs", file));
        Assert.Equal("\"load_order\": []", log[5].Trim());
        // Skip(7) passes the seven header lines of this log.
        Assert.Equal(new[]
        {
            "\"type\": \"note\", \"data\": \"say \\\"hi\\\" C:\\\\x\\r\\ny\", \"ctx\": \"a\\\"b\" }",
            "\"type\": \"note\", \"data\": \"plain\" }",
            "\"type\": \"note\", \"data\": \"\" }",
        }, log.Skip(7).Select(line => line.Substring(line.IndexOf("\"type\""))));
    }

    [Theory, MemberData(nameof(Mods))]
    public void FailedStartWarnsAndIsNotRetried(string mod, string packageId, string file)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // A file named Logs stops the Logs folder from being created, so Initialize fails.
        File.WriteAllText(Path.Combine(root, "Logs"), "a file where the Logs folder belongs");
        ModLister.AllInstalledMods.Clear();
        var initialize = LoadRecorderCoreAfresh(mod).GetMethod("Initialize");

        // Had Initialize let the error out, Invoke would throw and the test would fail, so the
        // failure must be caught and reported as a warning.
        var output = Console(() => initialize.Invoke(null, new object[] { root }));
        Assert.Contains("Warning: ", output);
        Assert.Contains("Recorder critical failure", output);

        File.Delete(Path.Combine(root, "Logs"));
        // The same loaded copy is called again with the blocking file gone, and it must stay
        // silent and create nothing.
        Assert.Empty(Console(() => initialize.Invoke(null, new object[] { root })));
        Assert.False(Directory.Exists(Path.Combine(root, "Logs")));
    }
}
