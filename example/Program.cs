/*
 * Plays the game's and the player's part for the mod: loads the mod folder with the stand-in,
 * which constructs TeleporterMod, makes a map, then runs one player action per line of input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorldTeleporter.Example
{
    public static class Program
    {
        /// <summary>
        /// Printed at start, for unknown commands and after any input error caught in Main; IDs are
        /// the numbers Describe shows after "#".
        /// </summary>
        private const string Help = "commands: settings | slide N | close | pad X Z | pawn X Z [name] | wall X Z | draft ID | undraft ID | goto ID X Z | power ID | select ID | click ID | menu PAWN PAD | choose N | tick N | destroy ID | things | save FILE | load FILE | quit";

        private static Map map;
        /// <summary>
        /// Set by the latest "select" or "menu" and kept until one of them runs again; "choose N"
        /// indexes it from 1, as those listings print.
        /// </summary>
        private static List<Action> choices = new List<Action>();

        // Arguments: the mod folder (default: the one this program sits in) and the settings folder.
        public static void Main(string[] args)
        {
            string modDir = args.Length > 0 ? args[0] : FindModFolder();
            // Set before LoadMod because the settings file path is built from this folder, so
            // settings read while the mod loads come from it.
            GenFilePaths.ConfigFolderPath = args.Length > 1 ? args[1] : Path.Combine(modDir, "Config");
            ModContentPack pack = LoadedModManager.LoadMod(modDir);
            Console.WriteLine("loaded " + pack.Name + "; power per pad: " + TeleporterMod.settings.powerConsumption + " W");
            // Cell always uses y 0 and InBounds checks only x and z, so the y of the size plays no
            // part.
            map = new Map(new IntVec3(50, 1, 50));
            Console.WriteLine(Help);
            string line;
            // Ends at end of input or on a line that is just "quit"; "quit" followed by more words
            // prints help instead.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                try
                {
                    // Missing arguments, non-numbers, unknown IDs, things of the wrong kind and
                    // "choose" numbers outside the list raise the exception types filtered below,
                    // which only reprint help.
                    Run(words[0], words.Skip(1).ToArray());
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentOutOfRangeException || e is InvalidOperationException || e is InvalidCastException)
                {
                    Console.WriteLine(Help);
                }
            }
        }

        /// <summary>
        /// Tries the program's folder, then each parent, for About/About.xml: for /m/T/bin/Debug/
        /// it checks that folder, then /m/T/bin, then /m/T. TrimEnd is needed because
        /// GetDirectoryName of a path ending in a separator gives the same folder back.
        /// </summary>
        private static string FindModFolder()
        {
            string dir = AppContext.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "About", "About.xml")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir ?? ".";
        }

        private static void Run(string command, string[] a)
        {
            // If LoadMod found no Mod subclass this throws ArgumentOutOfRangeException, so every
            // command only prints help.
            Mod mod = LoadedModManager.ModHandles[0];
            switch (command)
            {
                case "settings":
                    Console.WriteLine("[window] " + mod.SettingsCategory());
                    mod.DoSettingsWindowContents(new Rect(0, 0, 860, 640));
                    break;
                case "slide":
                    // The drag is drawn, then the next frame shows the stored value.
                    Listing_Standard.playerDrag = float.Parse(a[0]);
                    // playerDrag stays set after this, so every later "settings" draw keeps
                    // returning the dragged value until "close".
                    mod.DoSettingsWindowContents(new Rect(0, 0, 860, 640));
                    mod.DoSettingsWindowContents(new Rect(0, 0, 860, 640));
                    break;
                case "close":
                    Listing_Standard.playerDrag = null;
                    // WriteSettings writes nothing if the mod never called GetSettings, but the
                    // message below prints either way.
                    mod.WriteSettings();
                    Console.WriteLine("settings written");
                    break;
                case "pad":
                    Place(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Uani_Teleporter")), a);
                    break;
                case "pawn":
                    // MakeThing has already assigned the ID, so an unnamed pawn with ID 4 is
                    // called "Pawn4".
                    Pawn pawn = (Pawn)ThingMaker.MakeThing(ThingDefOf.Human);
                    pawn.name = a.Length > 2 ? a[2] : "Pawn" + pawn.thingIDNumber;
                    Place(pawn, a);
                    break;
                case "wall":
                    Place(ThingMaker.MakeThing(ThingDefOf.Wall), a);
                    break;
                case "draft":
                case "undraft":
                    ((Pawn)Get(a[0])).Drafted = command == "draft";
                    break;
                case "goto":
                    ((Pawn)Get(a[0])).jobs.StartJob(JobMaker.MakeJob(JobDefOf.Goto, Cell(a, 1)), JobCondition.InterruptForced);
                    break;
                case "power":
                    CompPowerTrader power = Get(a[0]).TryGetComp<CompPowerTrader>();
                    power.PowerOn = !power.PowerOn;
                    Console.WriteLine("power " + (power.PowerOn ? "on" : "off"));
                    break;
                case "select":
                    Thing thing = Get(a[0]);
                    Console.WriteLine(Describe(thing));
                    Console.WriteLine(thing.GetInspectString());
                    CompPowerTrader draw = thing.TryGetComp<CompPowerTrader>();
                    if (draw != null)
                    {
                        // PowerOutput is negative for a consumer: a basePowerConsumption of 250
                        // gives -250 and prints "power draw: 250 W".
                        Console.WriteLine("power draw: " + -draw.PowerOutput + " W");
                    }
                    List<Command_Action> gizmos = thing.GetGizmos().OfType<Command_Action>().ToList();
                    // Only Command_Action gizmos are kept; entry i is printed as i + 1 to match
                    // "choose".
                    choices = gizmos.Select(g => g.action).ToList();
                    for (int i = 0; i < gizmos.Count; i++)
                    {
                        Console.WriteLine("gizmo " + (i + 1) + ": " + gizmos[i].defaultLabel + " (icon " + gizmos[i].icon?.name + ")");
                    }
                    break;
                case "click":
                    // Only a warning: ClickThing still runs and, with no targeting under way, does
                    // nothing.
                    if (!Find.Targeter.IsTargeting)
                    {
                        Console.WriteLine("nothing is being targeted");
                    }
                    Find.Targeter.ClickThing(Get(a[0]));
                    break;
                case "menu":
                    List<FloatMenuOption> options = Get(a[1]).GetFloatMenuOptions((Pawn)Get(a[0])).ToList();
                    choices = options.Select(o => o.action).ToList();
                    Console.WriteLine(options.Count + " options");
                    for (int i = 0; i < options.Count; i++)
                    {
                        Console.WriteLine("option " + (i + 1) + ": " + options[i].Label + (options[i].Disabled ? " (disabled)" : ""));
                    }
                    break;
                case "choose":
                    // A disabled option's null action makes this a no-op; 0 or a number past the
                    // list is caught in Main.
                    choices[int.Parse(a[0]) - 1]?.Invoke();
                    break;
                case "tick":
                    // N of 0 or less runs no tick and only prints the pawns.
                    for (int i = 0; i < int.Parse(a[0]); i++)
                    {
                        map.DoSingleTick();
                    }
                    foreach (Pawn p in map.mapPawns.AllPawnsSpawned)
                    {
                        Console.WriteLine(Describe(p) + (p.Drafted ? " drafted" : "") + ", job " + (p.jobs.curJob?.def.defName ?? "none"));
                    }
                    break;
                case "destroy":
                    Get(a[0]).Destroy();
                    break;
                case "things":
                    map.things.ForEach(t => Console.WriteLine(Describe(t)));
                    break;
                case "save":
                    GameDataSaveLoader.SaveGame(map, a[0]);
                    Console.WriteLine("saved " + a[0]);
                    break;
                case "load":
                    map = GameDataSaveLoader.LoadGame(a[0]);
                    map.things.ForEach(t => Console.WriteLine(Describe(t)));
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        private static IntVec3 Cell(string[] a, int at)
        {
            // For a = {"7", "3", "4"} and at 1 the cell is (3, 0, 4); y is always 0.
            return new IntVec3(int.Parse(a[at]), 0, int.Parse(a[at + 1]));
        }

        private static void Place(Thing thing, string[] a)
        {
            GenSpawn.Spawn(thing, Cell(a, 0), map);
            Console.WriteLine(Describe(thing));
        }

        private static Thing Get(string id)
        {
            // With an empty map First throws InvalidOperationException before any ID is parsed;
            // otherwise a non-number throws FormatException. Destroyed things are no longer in the
            // list.
            return map.things.First(t => t.thingIDNumber == int.Parse(id));
        }

        private static string Describe(Thing thing)
        {
            // Prints x and z only, for example "#3 Bob at (5, 7)".
            return "#" + thing.thingIDNumber + " " + thing.LabelShort + " at (" + thing.Position.x + ", " + thing.Position.z + ")";
        }
    }
}
