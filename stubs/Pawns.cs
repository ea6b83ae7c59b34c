/*
 * Stand-in for the game's pawns and their jobs (Verse, Verse.AI): a pawn walks a Goto target one
 * cell a tick, a job with an expiry ends when it runs out, and every pawn is a colonist.
 */
using RimWorld;
using Verse.AI;

namespace Verse
{
    public class Pawn : ThingWithComps
    {
        public string name;
        public bool Dead;
        public bool Downed;
        public readonly Pawn_JobTracker jobs;
        public readonly Pawn_PathFollower pather;

        public Pawn()
        {
            jobs = new Pawn_JobTracker(this);
            pather = new Pawn_PathFollower(this);
        }

        public bool Drafted { get; set; }

        /// <summary>
        /// Every pawn counts as a colonist here; in the game only humanlike pawns of the player's
        /// faction do.
        /// </summary>
        public bool IsColonist => true;

        public override string LabelShort => name ?? def.label;

        protected override void Tick()
        {
            base.Tick();
            jobs.JobTick();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref name, "name");
            bool drafted = Drafted;
            Scribe_Values.Look(ref drafted, "drafted");
            Drafted = drafted;
        }
    }
}

namespace Verse.AI
{
    public enum JobCondition
    {
        None,
        Succeeded,
        InterruptForced
    }

    public class JobDef : Def
    {
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA = LocalTargetInfo.Invalid;
        public LocalTargetInfo targetB = LocalTargetInfo.Invalid;
        public int count = -1;
        public int expiryInterval = -1;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA)
        {
            return new Job { def = def, targetA = targetA };
        }

        public static Job MakeJob(JobDef def, int expiryInterval, bool checkOverrideOnExpiry = false)
        {
            return new Job { def = def, expiryInterval = expiryInterval };
        }

        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, int expiryInterval, bool checkOverrideOnExpiry = false)
        {
            return new Job { def = def, targetA = targetA, expiryInterval = expiryInterval };
        }
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        private int ticksInJob;
        public Job curJob;

        public Pawn_JobTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, object jobGiver = null, bool resumeCurJobAfterwards = false, bool cancelBusyStances = true)
        {
            // Only newJob is used; the game's StartJob also ends the current job with
            // lastJobEndCondition and honours the other arguments.
            curJob = newJob;
            ticksInJob = 0;
        }

        public void ClearQueuedJobs()
        {
            // The stand-in keeps no job queue.
        }

        public void EndCurrentJob(JobCondition condition)
        {
            curJob = null;
        }

        internal void JobTick()
        {
            if (curJob == null)
            {
                return;
            }
            ticksInJob++;
            if (curJob.def == JobDefOf.Goto)
            {
                IntVec3 dest = curJob.targetA.Cell;
                pawn.Position = NextCell(pawn.Position, dest);
                if (pawn.Position == dest)
                {
                    EndCurrentJob(JobCondition.Succeeded);
                }
            }
            else if (curJob.expiryInterval > 0 && ticksInJob >= curJob.expiryInterval)
            {
                EndCurrentJob(JobCondition.Succeeded);
            }
        }

        // One step toward dest: diagonal first, then along x, then along z, skipping unwalkable cells.
        private IntVec3 NextCell(IntVec3 from, IntVec3 dest)
        {
            int sx = System.Math.Sign(dest.x - from.x);
            int sz = System.Math.Sign(dest.z - from.z);
            IntVec3[] steps = { new IntVec3(sx, 0, sz), new IntVec3(sx, 0, 0), new IntVec3(0, 0, sz) };
            foreach (IntVec3 step in steps)
            {
                IntVec3 next = from + step;
                if (next != from && next.Walkable(pawn.Map))
                {
                    return next;
                }
            }
            return from;
        }
    }

    public class Pawn_PathFollower
    {
        private readonly Pawn pawn;

        public Pawn_PathFollower(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public bool Moving => pawn.jobs.curJob != null && pawn.jobs.curJob.def == JobDefOf.Goto;

        public LocalTargetInfo Destination => Moving ? pawn.jobs.curJob.targetA : LocalTargetInfo.Invalid;
    }
}
