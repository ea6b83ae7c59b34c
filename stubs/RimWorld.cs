/*
 * Stand-in for the game's content layer (RimWorld, Verse.Sound): power, the defs the mod names,
 * and motes, flecks and sounds printed as lines instead of shown or played.
 */
using System;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public class CompProperties_Power : CompProperties
    {
        public float basePowerConsumption;
    }

    public class CompPowerTrader : ThingComp
    {
        public bool PowerOn { get; set; } = true;

        public float PowerOutput;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            PowerOutput = -((CompProperties_Power)props).basePowerConsumption;
        }
    }

    public static class ThingDefOf
    {
        public static readonly ThingDef Human = new ThingDef { defName = "Human", label = "human", thingClass = typeof(Pawn), category = ThingCategory.Pawn, tickerType = TickerType.Normal };
        public static readonly ThingDef Wall = new ThingDef { defName = "Wall", label = "wall", thingClass = typeof(Building), category = ThingCategory.Building, passability = Traversability.Impassable };
    }

    public static class JobDefOf
    {
        public static readonly JobDef Goto = new JobDef { defName = "Goto" };
        public static readonly JobDef Wait = new JobDef { defName = "Wait" };
        public static readonly JobDef Wait_Combat = new JobDef { defName = "Wait_Combat" };
    }

    public static class MessageTypeDefOf
    {
        public static readonly MessageTypeDef RejectInput = new MessageTypeDef { defName = "RejectInput" };
        public static readonly MessageTypeDef PositiveEvent = new MessageTypeDef { defName = "PositiveEvent" };
    }

    public static class SoundDefOf
    {
        public static readonly Verse.Sound.SoundDef EnergyShield_AbsorbDamage = new Verse.Sound.SoundDef { defName = "EnergyShield_AbsorbDamage" };
        public static readonly Verse.Sound.SoundDef EnergyShield_Reset = new Verse.Sound.SoundDef { defName = "EnergyShield_Reset" };
        public static readonly Verse.Sound.SoundDef Tick_Low = new Verse.Sound.SoundDef { defName = "Tick_Low" };
        public static readonly Verse.Sound.SoundDef Tick_High = new Verse.Sound.SoundDef { defName = "Tick_High" };
    }

    public static class MoteMaker
    {
        public static void ThrowText(Vector3 loc, Map map, string text, float timeBeforeStartFadeout = -1f)
        {
            Console.WriteLine("[mote] " + text + " at " + loc);
        }
    }

    public static class FleckMaker
    {
        public static void ThrowSmoke(Vector3 loc, Map map, float size)
        {
            Console.WriteLine("[fleck] smoke at " + loc);
        }

        public static void ThrowMicroSparks(Vector3 loc, Map map)
        {
            Console.WriteLine("[fleck] sparks at " + loc);
        }
    }
}

namespace Verse.Sound
{
    public class SoundDef : Def
    {
    }

    public struct SoundInfo
    {
        public IntVec3 cell;

        public static implicit operator SoundInfo(TargetInfo source)
        {
            return new SoundInfo { cell = source.Cell };
        }
    }

    public static class SoundStarter
    {
        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info)
        {
            Console.WriteLine("[sound] " + soundDef.defName + " at " + info.cell);
        }

        /// <summary>
        /// onlyThisMap is ignored, so the line prints for any map; in the game the sound is skipped
        /// when that map is not the one being viewed.
        /// </summary>
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null)
        {
            Console.WriteLine("[sound] " + soundDef.defName);
        }
    }
}
