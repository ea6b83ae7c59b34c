/*
 * Joins a building to its CompTeleporter so the component's inspect text and gizmos show after the
 * base building's own, and adds a right-click option for drafted pawns. Inspect text and gizmos
 * fetch the component through TeleporterComp, which logs an error and returns null when it is
 * absent, and the extra output is then skipped. The float-menu option registers the pawn in the
 * component's shared static user set before sending it to walk onto the pad.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorldTeleporter
{
    /// <summary>
    /// The teleporter building.
    /// </summary>
    public class Building_Teleporter : Building
    {
        public CompTeleporter TeleporterComp
        {
            get
            {
                CompTeleporter comp = GetComp<CompTeleporter>();
                if (comp == null)
                {
                    // The fixed key makes ErrorOnce report this a single time, however often the
                    // property is read.
                    Log.ErrorOnce("Building_Teleporter is missing CompTeleporter!", 987654);
                }
                return comp;
            }
        }

        public override string GetInspectString()
        {
            string baseStr = base.GetInspectString();
            CompTeleporter comp = TeleporterComp;
            if (comp != null)
            {
                string extra = comp.CompInspectStringExtra();
                if (!string.IsNullOrEmpty(extra))
                {
                    // The separator is added only when both parts are non-empty, so the panel gets
                    // no leading blank line.
                    if (!string.IsNullOrEmpty(baseStr))
                    {
                        baseStr += "\n";
                    }
                    baseStr += extra;
                }
            }
            return baseStr;
        }

        protected override void Tick()
        {
            base.Tick();
        }

        public override void ExposeData()
        {
            base.ExposeData();
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo g in base.GetGizmos())
            {
                yield return g;
            }

            CompTeleporter comp = TeleporterComp;
            if (comp != null)
            {
                foreach (Gizmo g in comp.CompGetGizmosExtra())
                {
                    yield return g;
                }
            }
        }

        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn pawn)
        {
            foreach (FloatMenuOption opt in base.GetFloatMenuOptions(pawn))
            {
                yield return opt;
            }

            // Only a drafted pawn gets the option, and both it and the building must be on a map.
            if (pawn.Drafted && pawn.Spawned && Spawned)
            {
                CompTeleporter comp = this.TryGetComp<CompTeleporter>();
                if (comp?.isSource == true)
                {
                    if (!comp.IsBound)
                    {
                        // A null action makes the menu show this option as disabled, so an unbound
                        // source pad explains why it can't be used.
                        yield return new FloatMenuOption(
                            "站到传送器上（此传送器未绑定输出端！）",
                            null);
                    }
                    else
                    {
                        yield return new FloatMenuOption(
                            "站到传送器上",
                            () =>
                            {
                                // The pawn is added to the shared set before the move starts; the
                                // Goto job targets the building's own cell, and InterruptForced
                                // replaces the pawn's current job.
                                CompTeleporter.teleporterUsers.Add(pawn);
                                Job job = JobMaker.MakeJob(JobDefOf.Goto, Position);
                                pawn.jobs.StartJob(job, JobCondition.InterruptForced);
                            });
                    }
                }
            }
        }
    }
}
