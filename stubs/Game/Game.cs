/*
 * Stand-in of the game (the host program, not rebuilt here): just the members the two mods call.
 * Whatever does the game's part of loading mods fills ModLister.AllInstalledMods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Verse
{
    public class ModContentPack
    {
        public string RootDir { get; set; }
    }

    public abstract class Mod
    {
        /// <summary>
        /// The content pack is ignored here, whereas the game's Mod keeps it and returns it from
        /// Content.
        /// </summary>
        protected Mod(ModContentPack content) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public class ModMetaData
    {
        public DirectoryInfo RootDir { get; set; }
        public bool Active { get; set; }
        public string PackageIdPlayerFacing { get; set; }
    }

    public static class ModLister
    {
        public static readonly List<ModMetaData> AllInstalledMods = new List<ModMetaData>();

        public static ModMetaData GetActiveModWithIdentifier(string identifier)
        {
            return AllInstalledMods.FirstOrDefault(m => m.Active && string.Equals(m.PackageIdPlayerFacing, identifier, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);

        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
    }
}

namespace RimWorld
{
    public static class VersionControl
    {
        /// <summary>
        /// A fixed string here, while the game reports the version actually running.
        /// </summary>
        public static string CurrentVersionString => "1.5 (stand-in)";
    }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;

        public static string processorType => RuntimeInformation.ProcessArchitecture + ", " + Environment.ProcessorCount + " cores";
    }
}
