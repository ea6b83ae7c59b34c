/*
 * Stand-in for the game's core (Verse): things, comps, defs, the map and its tick, targeting,
 * gizmos, menus, logging and effects. Effects, sounds, messages and log lines are printed to the
 * console instead of being drawn. Things take one cell each; multi-cell sizes are not modelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RimWorld;

namespace Verse
{
    public enum ThingCategory
    {
        None,
        Pawn,
        Item,
        Building
    }

    public enum Traversability
    {
        Standable,
        PassThroughOnly,
        Impassable
    }

    public enum TickerType
    {
        Never,
        Normal
    }

    public class Def
    {
        public string defName;
        public string label;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public ThingCategory category;
        public Traversability passability;
        public TickerType tickerType;
        public List<CompProperties> comps = new List<CompProperties>();
    }

    public static class DefDatabase<T> where T : Def
    {
        private static Dictionary<string, T> defs = new Dictionary<string, T>();

        public static void Add(T def)
        {
            defs[def.defName] = def;
        }

        public static T GetNamed(string defName)
        {
            T def;
            if (!defs.TryGetValue(defName, out def))
            {
                Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            }
            return def;
        }
    }

    public struct IntVec3
    {
        public int x;
        public int y;
        public int z;

        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool IsValid => y >= 0;

        public static IntVec3 operator +(IntVec3 a, IntVec3 b)
        {
            return new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static bool operator ==(IntVec3 a, IntVec3 b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }

        public static bool operator !=(IntVec3 a, IntVec3 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is IntVec3 && (IntVec3)obj == this;
        }

        public override int GetHashCode()
        {
            return (x * 397 + y) * 397 + z;
        }

        public bool InBounds(Map map)
        {
            return x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        }

        public bool Walkable(Map map)
        {
            IntVec3 cell = this;
            // Only bounds and things with Impassable passability block a cell; in the game
            // Walkable reads the path grid, which also counts terrain.
            return InBounds(map) && !map.things.Any(t => t.Position == cell && t.def.passability == Traversability.Impassable);
        }

        public Vector3 ToVector3Shifted()
        {
            return new Vector3(x + 0.5f, y, z + 0.5f);
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ", " + z + ")";
        }

        public static IntVec3 FromString(string str)
        {
            string[] parts = str.Trim('(', ')', ' ').Split(',');
            return new IntVec3(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
        }
    }

    public class Map
    {
        public readonly IntVec3 Size;
        public readonly List<Thing> things = new List<Thing>();
        public readonly MapPawns mapPawns;
        public readonly ThingGrid thingGrid;

        public Map(IntVec3 size)
        {
            Size = size;
            mapPawns = new MapPawns(this);
            thingGrid = new ThingGrid(this);
        }

        /// <summary>
        /// One game tick: pawns act first, then every other spawned thing whose def ticks.
        /// </summary>
        public void DoSingleTick()
        {
            foreach (Pawn pawn in mapPawns.AllPawnsSpawned)
            {
                pawn.DoTick();
            }
            foreach (Thing thing in things.ToList())
            {
                if (!(thing is Pawn) && thing.Spawned && thing.def.tickerType == TickerType.Normal)
                {
                    thing.DoTick();
                }
            }
        }
    }

    public class MapPawns
    {
        private readonly Map map;

        public MapPawns(Map map)
        {
            this.map = map;
        }

        public List<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>().ToList();
    }

    public class ThingGrid
    {
        private readonly Map map;

        public ThingGrid(Map map)
        {
            this.map = map;
        }

        public bool CellContains(IntVec3 c, ThingCategory cat)
        {
            return map.things.Any(t => t.Position == c && t.def.category == cat);
        }
    }

    public class Thing
    {
        internal static int nextThingID = 1;

        public ThingDef def;
        public int thingIDNumber = -1;
        private IntVec3 positionInt = IntVec3.Invalid;
        private Map mapInt;
        private bool destroyed;

        public IntVec3 Position
        {
            get { return positionInt; }
            // Only stores the cell; in the game, setting Position on a spawned thing also moves it
            // in the map's thing grid. Here lookups by position search map.things directly.
            set { positionInt = value; }
        }

        public Map Map => mapInt;

        public bool Spawned => mapInt != null;

        public bool Destroyed => destroyed;

        public virtual string LabelShort => def.label;

        public virtual string GetInspectString()
        {
            return "";
        }

        public virtual IEnumerable<Gizmo> GetGizmos()
        {
            yield break;
        }

        public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn)
        {
            yield break;
        }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref thingIDNumber, "id", -1);
            Scribe_Values.Look(ref positionInt, "pos", IntVec3.Invalid);
        }

        protected virtual void Tick()
        {
        }

        public void DoTick()
        {
            Tick();
        }

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.things.Add(this);
        }

        public virtual void Destroy()
        {
            destroyed = true;
            if (mapInt != null)
            {
                mapInt.things.Remove(this);
                mapInt = null;
            }
        }

        public string GetUniqueLoadID()
        {
            return "Thing_" + thingIDNumber;
        }
    }

    public class ThingWithComps : Thing
    {
        private List<ThingComp> comps = new List<ThingComp>();

        public List<ThingComp> AllComps => comps;

        public T GetComp<T>() where T : ThingComp
        {
            return comps.OfType<T>().FirstOrDefault();
        }

        public void InitializeComps()
        {
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            foreach (ThingComp comp in comps)
            {
                comp.PostSpawnSetup(respawningAfterLoad);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            foreach (ThingComp comp in comps)
            {
                comp.PostExposeData();
            }
        }

        protected override void Tick()
        {
            foreach (ThingComp comp in comps)
            {
                comp.CompTick();
            }
        }
    }

    public class Building : ThingWithComps
    {
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp
        {
            ThingWithComps twc = thing as ThingWithComps;
            return twc?.GetComp<T>();
        }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void PostSpawnSetup(bool respawningAfterLoad)
        {
        }

        public virtual void PostExposeData()
        {
        }

        public virtual void CompTick()
        {
        }

        public virtual string CompInspectStringExtra()
        {
            return null;
        }

        public virtual IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            yield break;
        }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.thingIDNumber = Thing.nextThingID++;
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, bool respawningAfterLoad = false)
        {
            newThing.Position = loc;
            newThing.SpawnSetup(map, respawningAfterLoad);
            return newThing;
        }
    }

    public struct LocalTargetInfo
    {
        private Thing thingInt;
        private IntVec3 cellInt;

        public static readonly LocalTargetInfo Invalid = new LocalTargetInfo(IntVec3.Invalid);

        public LocalTargetInfo(Thing thing)
        {
            thingInt = thing;
            cellInt = IntVec3.Invalid;
        }

        public LocalTargetInfo(IntVec3 cell)
        {
            thingInt = null;
            cellInt = cell;
        }

        public Thing Thing => thingInt;

        public bool HasThing => thingInt != null;

        public IntVec3 Cell => thingInt != null ? thingInt.Position : cellInt;

        public bool IsValid => thingInt != null || cellInt.IsValid;

        public static implicit operator LocalTargetInfo(Thing t)
        {
            return new LocalTargetInfo(t);
        }

        public static implicit operator LocalTargetInfo(IntVec3 c)
        {
            return new LocalTargetInfo(c);
        }
    }

    public struct TargetInfo
    {
        private Thing thingInt;
        private IntVec3 cellInt;
        private Map mapInt;

        public TargetInfo(Thing thing)
        {
            thingInt = thing;
            cellInt = IntVec3.Invalid;
            mapInt = null;
        }

        public TargetInfo(IntVec3 cell, Map map)
        {
            thingInt = null;
            cellInt = cell;
            mapInt = map;
        }

        public Thing Thing => thingInt;

        public IntVec3 Cell => thingInt != null ? thingInt.Position : cellInt;
    }

    public class TargetingParameters
    {
        public bool canTargetPawns = true;
        public bool canTargetBuildings = true;
        public bool canTargetLocations;
        public bool mapObjectTargetsMustBeAutoAttackable = true;
        public Predicate<TargetInfo> validator;
    }

    public class Targeter
    {
        private TargetingParameters targetParams;
        private Action<LocalTargetInfo> action;

        public bool IsTargeting => action != null;

        public void BeginTargeting(TargetingParameters targetParams, Action<LocalTargetInfo> action)
        {
            this.targetParams = targetParams;
            this.action = action;
        }

        /// <summary>
        /// The player's click on a thing while targeting: the click ends targeting, and the action
        /// runs only when the parameters and validator accept the thing.
        /// </summary>
        public bool ClickThing(Thing thing)
        {
            Action<LocalTargetInfo> act = action;
            TargetingParameters parms = targetParams;
            action = null;
            targetParams = null;
            if (act == null)
            {
                return false;
            }
            // Only canTargetPawns, canTargetBuildings and validator are read; canTargetLocations
            // and mapObjectTargetsMustBeAutoAttackable are ignored, unlike the game's targeting
            // checks, and things that are neither pawns nor buildings are always rejected.
            bool kindOk = thing is Pawn ? parms.canTargetPawns : (thing is Building && parms.canTargetBuildings);
            if (!kindOk || (parms.validator != null && !parms.validator(new TargetInfo(thing))))
            {
                Console.WriteLine("[targeting] invalid target");
                return false;
            }
            act(thing);
            return true;
        }
    }

    public static class Find
    {
        public static readonly Targeter Targeter = new Targeter();
    }

    public abstract class Gizmo
    {
    }

    public class Command_Action : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
        public Action action;
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }

        public bool Disabled => action == null;
    }

    public static class ContentFinder<T> where T : class
    {
        public static T Get(string itemPath, bool reportFailure = true)
        {
            foreach (ModContentPack mod in LoadedModManager.RunningMods)
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(mod.RootDir, "Textures", itemPath + ".png")))
                {
                    return (T)(object)new Texture2D { name = itemPath };
                }
            }
            if (reportFailure)
            {
                Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
            }
            return null;
        }
    }

    public static class Log
    {
        private static HashSet<int> usedKeys = new HashSet<int>();

        public static void Error(string text)
        {
            Console.WriteLine("[error] " + text);
        }

        public static void ErrorOnce(string text, int key)
        {
            if (usedKeys.Add(key))
            {
                Error(text);
            }
        }
    }

    public static class Messages
    {
        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            Console.WriteLine("[message " + def.defName + "] " + text);
        }
    }

    public class MessageTypeDef : Def
    {
    }

    public static class Rand
    {
        private static readonly Random random = new Random();

        public static int RangeInclusive(int min, int max)
        {
            return random.Next(min, max + 1);
        }
    }

    public class Listing_Standard
    {
        /// <summary>
        /// Where the player has dragged the slider to, or null while it is not being dragged.
        /// </summary>
        public static float? playerDrag;

        public void Begin(Rect rect)
        {
        }

        public void End()
        {
        }

        public void Label(string label)
        {
            Console.WriteLine("[label] " + label);
        }

        public void Gap(float gapHeight = 12f)
        {
        }

        public float Slider(float val, float min, float max)
        {
            Console.WriteLine("[slider] " + val + " (" + min + ".." + max + ")");
            // Returns the dragged value without clamping it to min..max, unlike the game's slider,
            // whose result stays in range; with no drag the value comes back unchanged.
            return playerDrag ?? val;
        }
    }
}
