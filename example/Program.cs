// Does the game's part for the mod folders given as arguments, in load order: lists them as active
// mods by their About/About.xml packageId, loads their Assemblies/ DLLs, creates each Mod subclass,
// then runs the [StaticConstructorOnStartup] constructors. Each line of standard input is then
// handed, as an AI reply, to each of the three add-on stand-ins, and what each received is printed.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Verse;

// Naming the add-on methods here loads their assembly before the mods start, as the game loads every mod's assemblies first.
var addOns = new Func<string, string>[]
{
    RimTalk.Util.JsonUtil.TryDeserializeFromJson,
    RimMind.Core.Internal.JsonTagExtractor.BuildRequestJson,
    RimChat.AI.AIJsonContentExtractor.ExtractJSON
};

var folders = args.Select(Path.GetFullPath).ToList();
foreach (var folder in folders)
{
    var about = XDocument.Load(Path.Combine(folder, "About", "About.xml"));
    ModLister.AllInstalledMods.Add(new ModMetaData { RootDir = new DirectoryInfo(folder), Active = true, PackageIdPlayerFacing = about.Root.Element("packageId").Value });
}

var modTypes = folders.Select(folder => (folder, types: Directory.GetFiles(Path.Combine(folder, "Assemblies"), "*.dll")
    .SelectMany(dll => Assembly.LoadFrom(dll).GetTypes()).ToList())).ToList();
foreach (var (folder, types) in modTypes)
    foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
        Activator.CreateInstance(type, new ModContentPack { RootDir = folder });
foreach (var type in modTypes.SelectMany(m => m.types).Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
    RuntimeHelpers.RunClassConstructor(type.TypeHandle);

string reply;
while ((reply = Console.ReadLine()) != null)
    foreach (var addOn in addOns)
        Console.WriteLine($"{addOn.Method.DeclaringType.FullName} received: {addOn(reply)}");
