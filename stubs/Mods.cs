/*
 * Stand-in for the game's mod loading and saving (Verse): a mod folder's About and Defs XML read by
 * reflection, Mod subclasses constructed from its assemblies, mod settings files, and Scribe
 * writing and reading XML for settings and saved games, references resolved by load ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public readonly string RootDir;
        public readonly string FolderName;
        public readonly string Name;

        public ModContentPack(string rootDir)
        {
            RootDir = Path.GetFullPath(rootDir);
            FolderName = new DirectoryInfo(RootDir).Name;
            Name = (string)XElement.Load(Path.Combine(RootDir, "About", "About.xml")).Element("name");
        }
    }

    public abstract class ModSettings
    {
        public virtual void ExposeData()
        {
        }
    }

    public abstract class Mod
    {
        private readonly ModContentPack content;
        private ModSettings modSettings;

        protected Mod(ModContentPack content)
        {
            this.content = content;
        }

        public ModContentPack Content => content;

        private string SettingsPath => Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + content.FolderName + "_" + GetType().Name + ".xml");

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                if (File.Exists(SettingsPath))
                {
                    Scribe.ReadFile(SettingsPath, () => modSettings.ExposeData());
                }
            }
            return (T)modSettings;
        }

        public virtual void WriteSettings()
        {
            if (modSettings != null)
            {
                Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
                Scribe.WriteFile(SettingsPath, "SettingsBlock", () => modSettings.ExposeData());
            }
        }

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }

        public virtual string SettingsCategory()
        {
            return "";
        }
    }

    public static class GenFilePaths
    {
        /// <summary>
        /// A settable field defaulting to a Config folder beside the program, unlike the game,
        /// where ConfigFolderPath is a read-only property under the user's save-data folder.
        /// </summary>
        public static string ConfigFolderPath = Path.Combine(AppContext.BaseDirectory, "Config");
    }

    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();

        /// <summary>
        /// The game's start for one mod folder: its assemblies are loaded, each Mod subclass is
        /// constructed with the content pack, then the Defs XML is read.
        /// </summary>
        public static ModContentPack LoadMod(string rootDir)
        {
            RunningMods.Clear();
            ModHandles.Clear();
            DefDatabase<ThingDef>.Add(ThingDefOf.Human);
            DefDatabase<ThingDef>.Add(ThingDefOf.Wall);
            ModContentPack pack = new ModContentPack(rootDir);
            RunningMods.Add(pack);
            foreach (string dll in Directory.GetFiles(Path.Combine(pack.RootDir, "Assemblies"), "*.dll"))
            {
                Assembly assembly = Assembly.Load(AssemblyName.GetAssemblyName(dll));
                foreach (Type type in assembly.GetTypes().Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    ModHandles.Add((Mod)Activator.CreateInstance(type, pack));
                }
            }
            foreach (string file in Directory.GetFiles(Path.Combine(pack.RootDir, "Defs"), "*.xml", SearchOption.AllDirectories))
            {
                foreach (XElement element in XElement.Load(file).Elements("ThingDef"))
                {
                    DefDatabase<ThingDef>.Add((ThingDef)ReadObject(element, typeof(ThingDef)));
                }
            }
            return pack;
        }

        private static object ReadObject(XElement element, Type type)
        {
            string className = (string)element.Attribute("Class");
            if (className != null)
            {
                type = GenTypes.GetTypeInAnyAssembly(className);
            }
            if (type == typeof(string) || type == typeof(Type) || type.IsValueType)
            {
                return ParseHelper.FromString(element.Value, type);
            }
            object obj = Activator.CreateInstance(type);
            if (obj is IList list)
            {
                Type itemType = type.GetGenericArguments()[0];
                foreach (XElement li in element.Elements("li"))
                {
                    list.Add(ReadObject(li, itemType));
                }
                return obj;
            }
            foreach (XElement child in element.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName);
                if (field != null)
                {
                    field.SetValue(obj, ReadObject(child, field.FieldType));
                }
            }
            return obj;
        }
    }

    public static class GenTypes
    {
        public static Type GetTypeInAnyAssembly(string typeName)
        {
            foreach (string name in new[] { typeName, "Verse." + typeName, "RimWorld." + typeName })
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type type = assembly.GetType(name);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            return null;
        }
    }

    public static class ParseHelper
    {
        public static object FromString(string str, Type itemType)
        {
            if (itemType == typeof(string))
            {
                return str;
            }
            if (itemType == typeof(Type))
            {
                return GenTypes.GetTypeInAnyAssembly(str);
            }
            if (itemType.IsEnum)
            {
                return Enum.Parse(itemType, str);
            }
            if (itemType == typeof(IntVec3))
            {
                return IntVec3.FromString(str);
            }
            return Convert.ChangeType(str, itemType, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// This enum lacks PostLoadInit, which the game uses for a pass after cross-references are
    /// resolved; no such pass runs here.
    /// </summary>
    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        ResolvingCrossRefs
    }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        public static XElement curNode;
        internal static Dictionary<string, Thing> loadedThings = new Dictionary<string, Thing>();

        public static void WriteFile(string path, string rootName, Action exposeData)
        {
            curNode = new XElement(rootName);
            XElement root = curNode;
            mode = LoadSaveMode.Saving;
            try
            {
                exposeData();
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
            root.Save(path);
        }

        public static void ReadFile(string path, Action exposeData)
        {
            curNode = XElement.Load(path);
            try
            {
                mode = LoadSaveMode.LoadingVars;
                exposeData();
                mode = LoadSaveMode.ResolvingCrossRefs;
                exposeData();
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
        }
    }

    public static class Scribe_Values
    {
        /// <summary>
        /// Saving writes every non-null value and ignores forceSave, unlike the game, which skips a
        /// value equal to defaultValue unless forceSave is set; such a value loads back as the
        /// default either way.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default(T), bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving && value != null)
            {
                Scribe.curNode.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement element = Scribe.curNode.Element(label);
                value = element == null ? defaultValue : (T)ParseHelper.FromString(element.Value, typeof(T));
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : Thing
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (refee != null && (saveDestroyedThings || !refee.Destroyed))
                {
                    Scribe.curNode.Add(new XElement(label, refee.GetUniqueLoadID()));
                }
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                XElement element = Scribe.curNode.Element(label);
                Thing thing = null;
                if (element != null)
                {
                    Scribe.loadedThings.TryGetValue(element.Value, out thing);
                }
                refee = thing as T;
            }
        }
    }

    /// <summary>
    /// Saves a map's things to a file and loads them back onto a new map.
    /// </summary>
    public static class GameDataSaveLoader
    {
        public static void SaveGame(Map map, string path)
        {
            XElement root = new XElement("savegame", new XAttribute("size", map.Size.ToString()));
            foreach (Thing thing in map.things)
            {
                Scribe.curNode = new XElement("thing", new XAttribute("def", thing.def.defName));
                Scribe.mode = LoadSaveMode.Saving;
                try
                {
                    thing.ExposeData();
                }
                finally
                {
                    Scribe.mode = LoadSaveMode.Inactive;
                }
                root.Add(Scribe.curNode);
            }
            root.Save(path);
        }

        public static Map LoadGame(string path)
        {
            XElement root = XElement.Load(path);
            Map map = new Map(IntVec3.FromString((string)root.Attribute("size")));
            List<KeyValuePair<Thing, XElement>> loaded = new List<KeyValuePair<Thing, XElement>>();
            Scribe.loadedThings.Clear();
            try
            {
                foreach (XElement node in root.Elements("thing"))
                {
                    Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed((string)node.Attribute("def")));
                    Scribe.curNode = node;
                    Scribe.mode = LoadSaveMode.LoadingVars;
                    thing.ExposeData();
                    Scribe.loadedThings[thing.GetUniqueLoadID()] = thing;
                    loaded.Add(new KeyValuePair<Thing, XElement>(thing, node));
                }
                Scribe.mode = LoadSaveMode.ResolvingCrossRefs;
                foreach (KeyValuePair<Thing, XElement> pair in loaded)
                {
                    Scribe.curNode = pair.Value;
                    pair.Key.ExposeData();
                }
            }
            finally
            {
                Scribe.mode = LoadSaveMode.Inactive;
            }
            foreach (KeyValuePair<Thing, XElement> pair in loaded)
            {
                Thing.nextThingID = Math.Max(Thing.nextThingID, pair.Key.thingIDNumber + 1);
                GenSpawn.Spawn(pair.Key, pair.Key.Position, map, true);
            }
            return map;
        }
    }
}
