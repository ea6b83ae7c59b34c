/*
 * Holds the teleporter's defaults, with delay and cooldown in ticks and the starting role, and
 * names CompTeleporter as the component class they configure.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace RimWorldTeleporter
{
    public class CompProperties_Teleporter : CompProperties
    {
        public int teleportDelayTicks = 180;
        public int cooldownTicks = 60;
        public bool defaultIsSource = true;

        public CompProperties_Teleporter()
        {
            this.compClass = typeof(CompTeleporter);
        }
    }
}
