/*
 * Runs teleport pads: a bound sending pad scans spawned colonists each tick and redirects
 * undrafted ones whose trip is shorter by way of the two pads. It holds them waiting on or beside
 * the pad for a countdown, then moves them to the receiving pad and sends them back toward their
 * earlier destination. Static collections shared by all pads record which pawns are being routed
 * and by which pad, so a pawn already routed is not picked up by another pad. Per-pad dictionaries
 * hold the countdowns and original destinations. Nothing runs while the pad is unpowered, and a
 * successful jump starts a cooldown that pauses the whole pad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Verse;
using Verse.AI;
using Verse.Sound;
using RimWorld;
using UnityEngine;

namespace RimWorldTeleporter
{
    // 传送器组件（放在Uani_Teleporter上）
    public class CompTeleporter : ThingComp
    {
        /// <summary>
        /// The bound pad's building, kept only on the pad whose bind gizmo was used; the other pad
        /// keeps no link back.
        /// </summary>
        public Thing boundTeleporterParent;
        /// <summary>
        /// True means sending mode; set from the def on first spawn, and forced to false on a pad
        /// when another pad binds to it.
        /// </summary>
        public bool isSource = true;
        /// <summary>
        /// Ticks left before this pad processes again; set to cooldownTicks after a successful jump
        /// and lowered by one per powered tick.
        /// </summary>
        public int cooldownRemaining = 0;
        /// <summary>
        /// Ticks until the unbound warning may show again; it is not saved.
        /// </summary>
        private int warningCooldown = 0;
        /// <summary>
        /// Countdown in ticks for each pawn waiting at this pad; it is not saved, so it starts
        /// empty after a load.
        /// </summary>
        private Dictionary<Pawn, int> pawnsInTransit = new Dictionary<Pawn, int>();
        /// <summary>
        /// Destination each pawn had when this pad routed it, used to send it on after the jump.
        /// </summary>
        private Dictionary<Pawn, IntVec3> pawnOriginalDest = new Dictionary<Pawn, IntVec3>();

        // 全局记录：哪些pawn正在被某个传送器引导
        private static Dictionary<Pawn, CompTeleporter> pawnRoutedFrom = new Dictionary<Pawn, CompTeleporter>();
        // 标记pawn是否正在使用传送器（包括在传送器位置或等待中）
        public static HashSet<Pawn> teleporterUsers = new HashSet<Pawn>();

        public CompProperties_Teleporter TeleporterProps => (CompProperties_Teleporter)props;

        /// <summary>
        /// Returns null when unbound, when the bound building is destroyed, or when that building
        /// has no teleporter comp.
        /// </summary>
        public CompTeleporter BoundTeleporter
        {
            get
            {
                if (boundTeleporterParent != null && !boundTeleporterParent.Destroyed)
                    return boundTeleporterParent.TryGetComp<CompTeleporter>();
                return null;
            }
        }

        public bool IsBound => BoundTeleporter != null;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            // The mode defaults only on a fresh spawn, so a loaded pad keeps its saved mode.
            if (!respawningAfterLoad)
            {
                isSource = TeleporterProps.defaultIsSource;
            }
            // 应用设置中的功耗
            if (TeleporterMod.settings != null && !respawningAfterLoad)
            {
                // Writes the wattage from settings into the def's power properties by reflection,
                // matching the type by name and stopping at the first match. The shared def is
                // changed, not this building, and only when a pad is freshly spawned.
                for (int i = 0; i < parent.def.comps.Count; i++)
                {
                    Type compType = parent.def.comps[i].GetType();
                    if (compType.Name == "CompProperties_Power")
                    {
                        FieldInfo field = compType.GetField("basePowerConsumption");
                        if (field != null)
                        {
                            field.SetValue(parent.def.comps[i], (float)TeleporterMod.settings.powerConsumption);
                        }
                        break;
                    }
                }
            }
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_References.Look(ref boundTeleporterParent, "boundTeleporterParent");
            Scribe_Values.Look(ref isSource, "isSource", true);
            Scribe_Values.Look(ref cooldownRemaining, "cooldownRemaining", 0);
        }

        // 每帧tick
        public override void CompTick()
        {
            base.CompTick();
            // Guards against ticks arriving for a pad that is not placed on a map.
            if (parent == null || !parent.Spawned || parent.Destroyed || parent.Map == null)
                return;

            var power = parent.GetComp<CompPowerTrader>();
            // A pad with no power comp runs anyway; a pad that has one and is switched off also
            // stops counting down its cooldown.
            if (power != null && !power.PowerOn) return;

            // During cooldown the whole body is skipped, so waiting countdowns freeze and no
            // routing happens.
            if (cooldownRemaining > 0)
                cooldownRemaining--;
            else
            {
                IntVec3 myPos = parent.Position;
                Map map = parent.Map;

                // 检查是否有玩家在传送器上征召
                if (isSource && !IsBound)
                {
                    // 只输出传送器且未绑定时，检测是否有玩家征召者站在上面
                    if (warningCooldown <= 0)
                    {
                        // Warns when a drafted colonist stands within the pad's 3x3 square, then
                        // waits 180 ticks before warning again. The wait only counts down while
                        // the pad is still sending, unbound and not cooling down.
                        foreach (Pawn p in map.mapPawns.AllPawnsSpawned)
                        {
                            if (!p.IsColonist) continue;
                            if (!p.Drafted) continue;
                            if (p.Dead || p.Downed) continue;
                            // The square test accepts any cell whose x and z both differ from the
                            // pad by at most 1.
                            if (p.Position == myPos || 
                                (Mathf.Abs(p.Position.x - myPos.x) <= 1 && Mathf.Abs(p.Position.z - myPos.z) <= 1))
                            {
                                Messages.Message("此传送器未绑定输出端！请先与输出端传送器绑定。", MessageTypeDefOf.RejectInput, false);
                                warningCooldown = 180; // 3秒内不重复警告
                                break;
                            }
                        }
                    }
                    else
                    {
                        warningCooldown--;
                    }
                }

                // 查找在传送器上方的征召玩家pawn
                List<Pawn> eligiblePawns = new List<Pawn>();
                // Only colonists in the shared teleporterUsers set qualify, drafted or not, and
                // they must be within the same 3x3 square.
                foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned)
                {
                    if (pawn.Dead || pawn.Downed || !pawn.Spawned) continue;
                    if (!pawn.IsColonist) continue;
                    // 只有正在使用传送器的pawn才会被传送（被自动引导过来的）
                    if (!teleporterUsers.Contains(pawn)) continue;
                    // A pawn routed by another pad is left to that pad.
                    if (pawnRoutedFrom.TryGetValue(pawn, out CompTeleporter routedBy) && routedBy != this) continue;
                    
                    if (pawn.Position == myPos || 
                        (Mathf.Abs(pawn.Position.x - myPos.x) <= 1 && Mathf.Abs(pawn.Position.z - myPos.z) <= 1))
                    {
                        eligiblePawns.Add(pawn);
                    }
                }

                // 对经过来的pawn设置传送计时
                for (int i = 0; i < eligiblePawns.Count; i++)
                {
                    Pawn pawn = eligiblePawns[i];
                    
                    // The countdown starts at teleportDelayTicks only the first time a pawn is
                    // seen, so later ticks do not restart it.
                    if (!pawnsInTransit.ContainsKey(pawn))
                    {
                        pawnsInTransit[pawn] = TeleporterProps.teleportDelayTicks;
                        MoteMaker.ThrowText(myPos.ToVector3Shifted(), map, "传送中...", 2.5f);
                    }

                    // 强制停下移动
                    if (pawn.jobs != null && pawn.jobs.curJob != null)
                    {
                        Job curJob = pawn.jobs.curJob;
                        // needsWait is false only when the pawn is already doing Wait on exactly
                        // the pad cell.
                        bool needsWait = curJob.def != JobDefOf.Wait || curJob.targetA.Cell != myPos;
                        
                        // Drafted pawns get a Wait_Combat job with no cell and are left alone if
                        // they already have one; undrafted pawns wait on the pad cell. The wait
                        // lasts the delay plus 30 ticks, for example 150 ticks for a 120-tick
                        // delay, so it outlasts the countdown.
                        if (pawn.Drafted)
                        {
                            if (needsWait && curJob.def != JobDefOf.Wait_Combat)
                            {
                                Job waitJob = JobMaker.MakeJob(JobDefOf.Wait_Combat, TeleporterProps.teleportDelayTicks + 30, false);
                                pawn.jobs.StartJob(waitJob, JobCondition.InterruptForced, null, false, true);
                            }
                        }
                        else
                        {
                            if (needsWait)
                            {
                                Job waitJob = JobMaker.MakeJob(JobDefOf.Wait, myPos, TeleporterProps.teleportDelayTicks + 30, false);
                                pawn.jobs.StartJob(waitJob, JobCondition.InterruptForced, null, false, true);
                            }
                        }
                    }
                }

                // 站在传送器上的pawn走开取消传送
                List<Pawn> cancelled = new List<Pawn>();
                // A waiting pawn that leaves the square or drops out of teleporterUsers loses its
                // countdown and its routing marks. Pawns are collected first and removed afterwards,
                // because the dictionary cannot change while it is being enumerated.
                foreach (Pawn pawn in pawnsInTransit.Keys)
                {
                    if (!eligiblePawns.Contains(pawn))
                    {
                        cancelled.Add(pawn);
                        MoteMaker.ThrowText(myPos.ToVector3Shifted(), map, "已取消", 1.5f);
                    }
                }
                for (int i = 0; i < cancelled.Count; i++)
                {
                    pawnsInTransit.Remove(cancelled[i]);
                    ClearRoutingMarks(cancelled[i]);
                }

                // 更新传送计时并实际传送
                List<Pawn> toRemove = new List<Pawn>();
                // The keys are copied so that values can be written back inside the loop.
                List<Pawn> pawnsInTransitKeys = new List<Pawn>(pawnsInTransit.Keys);

                for (int i = 0; i < pawnsInTransitKeys.Count; i++)
                {
                    Pawn pawn = pawnsInTransitKeys[i];
                    // A new pawn is lowered in the same tick it is added. With a 60-tick delay it
                    // holds 59 down to 1 and jumps on its 60th processed tick.
                    int newTicks = pawnsInTransit[pawn] - 1;
                    if (newTicks <= 0)
                    {
                        // A failed jump still drops the countdown but starts no cooldown. Several
                        // pawns can jump in one tick, because the cooldown only blocks later
                        // ticks.
                        if (DoTeleportPawn(pawn))
                        {
                            toRemove.Add(pawn);
                            cooldownRemaining = TeleporterProps.cooldownTicks;
                        }
                        else
                        {
                            toRemove.Add(pawn);
                        }
                    }
                    else
                        pawnsInTransit[pawn] = newTicks;
                }

                for (int i = 0; i < toRemove.Count; i++)
                    pawnsInTransit.Remove(toRemove[i]);

                // A pawn routed here that is no longer walking to the pad, because it was drafted,
                // interrupted, killed or despawned, loses its routing marks.
                foreach (Pawn pawn in pawnRoutedFrom.Keys.ToList())
                {
                    if (pawnRoutedFrom[pawn] != this || pawnsInTransit.ContainsKey(pawn)) continue;
                    Job job = pawn.jobs?.curJob;
                    if (!pawn.Spawned || job == null || job.def != JobDefOf.Goto || job.targetA.Cell != myPos)
                        ClearRoutingMarks(pawn);
                }

                // 自动引导：如果是输入端且已绑定，引导经过的pawn过来
                if (isSource && IsBound)
                {
                    // Routing runs only on a bound sending pad and only on ticks that are not in
                    // cooldown.
                    TryRoutePawns(map);
                }
            }
        }

        // 自动引导未征召的pawn到传送器
        private void TryRoutePawns(Map map)
        {
            if (!IsBound) return;

            CompTeleporter targetComp = BoundTeleporter;
            // Stops when the bound pad has been despawned but not destroyed.
            if (targetComp == null || !targetComp.parent.Spawned) return;

            IntVec3 myPos = parent.Position;
            IntVec3 targetPos = targetComp.parent.Position;

            // 只处理非征召的pawn，经传送器更近就引导过来
            foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned)
            {
                // Skips drafted pawns, colonists already routed by any pad and pawns already
                // counting down here.
                if (pawn.Drafted) continue;
                if (pawn.Dead || pawn.Downed || !pawn.Spawned) continue;
                if (!pawn.IsColonist) continue;
                if (pawnRoutedFrom.ContainsKey(pawn)) continue;
                if (pawnsInTransit.ContainsKey(pawn)) continue;

                IntVec3 dest = GetPawnDestination(pawn);
                if (!dest.IsValid || dest == IntVec3.Invalid) continue;
                // 目的地和传送器一致就不绕了
                if (dest == myPos || dest == targetPos) continue;

                // For a pawn at (0,0) heading to (40,0), with this pad at (2,0) and the target at
                // (30,0): the direct route is 40 and the detour is 2 + 10 = 12. Since 12 < 38, the
                // pawn is routed. Waiting time and cooldown are not counted.
                float normalDist = ManhattanDistance(pawn.Position, dest);
                float detourDist = ManhattanDistance(pawn.Position, myPos) + 
                                   ManhattanDistance(targetPos, dest);

                // 得稍微有点距离才绕，别顺路就绕
                if (detourDist < normalDist - 2.0f)
                {
                    // These marks are set before the job so DoTeleportPawn can later restore the
                    // destination and clear the marks.
                    pawnOriginalDest[pawn] = dest;
                    pawnRoutedFrom[pawn] = this;
                    teleporterUsers.Add(pawn);

                    // The forced interruption replaces whatever job the pawn had with walking to
                    // the pad cell.
                    Job job = JobMaker.MakeJob(JobDefOf.Goto, myPos);
                    job.count = 1;
                    pawn.jobs.StartJob(job, JobCondition.InterruptForced, null, false, true);
                    MoteMaker.ThrowText(pawn.Position.ToVector3Shifted(), map, "使用传送器...", 2.0f);
                }
            }
        }

        // 获取pawn的目的地
        private IntVec3 GetPawnDestination(Pawn pawn)
        {
            // Checks the path's destination first while the pawn is moving, then job targetA, then
            // targetB. A Thing target counts only while spawned; otherwise the next target is
            // tried.
            if (pawn.pather.Moving && pawn.pather.Destination.IsValid)
                return pawn.pather.Destination.Cell;

            if (pawn.jobs != null && pawn.jobs.curJob != null)
            {
                Job job = pawn.jobs.curJob;
                if (job != null)
                {
                    if (job.targetA.IsValid)
                    {
                        if (job.targetA.HasThing)
                        {
                            Thing thing = job.targetA.Thing;
                            if (thing != null && thing.Spawned)
                                return thing.Position;
                        }
                        else if (job.targetA.Cell.IsValid)
                            return job.targetA.Cell;
                    }
                    if (job.targetB.IsValid)
                    {
                        if (job.targetB.HasThing)
                        {
                            Thing thing = job.targetB.Thing;
                            if (thing != null && thing.Spawned)
                                return thing.Position;
                        }
                        else if (job.targetB.Cell.IsValid)
                            return job.targetB.Cell;
                    }
                }
            }

            // Invalid means no destination was found, and the caller skips the pawn.
            return IntVec3.Invalid;
        }

        // 曼哈顿距离
        private float ManhattanDistance(IntVec3 a, IntVec3 b)
        {
            // Only x and z are used; each unit is one cell of grid distance.
            return Mathf.Abs(a.x - b.x) + Mathf.Abs(a.z - b.z);
        }

        // 传送pawn
        private bool DoTeleportPawn(Pawn pawn)
        {
            CompTeleporter target = BoundTeleporter;
            // Returning false leaves the pawn where it is; the caller then drops its countdown
            // without starting a cooldown. With no bound pad the pawn's routing marks are cleared
            // too, so it is not held again.
            if (target == null)
            {
                ClearRoutingMarks(pawn);
                return false;
            }

            Thing targetThing = target.parent;
            if (!targetThing.Spawned || targetThing.Map == null)
                return false;

            IntVec3 targetCell = targetThing.Position;
            Map targetMap = targetThing.Map;

            // 目标格子不可达则附近找可行走格子
            if (!targetCell.InBounds(targetMap) || !targetCell.Walkable(targetMap))
            {
                IntVec3 alt;
                if (TryFindAnyWalkableCell(targetCell, targetMap, 3, out alt))
                    targetCell = alt;
                else
                    return false;
            }

            // 传送前特效
            Vector3 oldPos = pawn.Position.ToVector3Shifted();
            // The departure effects use this pad's map, while the arrival effects below use the
            // target's map.
            FleckMaker.ThrowSmoke(oldPos, parent.Map, 2.0f);
            FleckMaker.ThrowMicroSparks(oldPos, parent.Map);
            SoundDefOf.EnergyShield_AbsorbDamage.PlayOneShot(new TargetInfo(pawn.Position, parent.Map));

            // 直接修改Position，不使用DeSpawn/Spawn
            if (pawn.Spawned)
            {
                // An unspawned pawn is not moved, but the cleanup below still runs and true is
                // returned.
                pawn.Position = targetCell;
            }

            // 传送后特效
            Vector3 newPos = targetCell.ToVector3Shifted();
            FleckMaker.ThrowSmoke(newPos, targetMap, 2.0f);
            FleckMaker.ThrowMicroSparks(newPos, targetMap);
            MoteMaker.ThrowText(newPos, targetMap, "已到达！", 2.5f);
            SoundDefOf.EnergyShield_Reset.PlayOneShot(new TargetInfo(targetCell, targetMap));

            // 清除队列中的所有任务
            pawn.jobs.ClearQueuedJobs();
            
            // 清除当前任务（避免继续移动）
            if (pawn.jobs.curJob != null)
            {
                pawn.jobs.EndCurrentJob(JobCondition.InterruptForced);
            }
            
            // 如果是征召状态，保持征召状态让玩家可以继续控制
            if (pawn.Drafted)
            {
                // 给一个无限期的等待战斗命令，让玩家可以继续控制
                Job waitJob = JobMaker.MakeJob(JobDefOf.Wait_Combat, 99999);
                // Drafted pawns are parked with a 99999-tick Wait_Combat so they stay put for the
                // player to command.
                pawn.jobs.StartJob(waitJob, JobCondition.InterruptForced, null, false, true);
            }
            
            // 恢复原始目的地
            if (pawnOriginalDest.ContainsKey(pawn))
            {
                IntVec3 originalDest = pawnOriginalDest[pawn];
                pawnOriginalDest.Remove(pawn);
                
                if (!pawn.Drafted && originalDest.IsValid && originalDest != IntVec3.Invalid)
                {
                    bool occupied = targetMap.thingGrid.CellContains(originalDest, ThingCategory.Pawn);
                    if (!occupied)
                    {
                        Job gotoJob = JobMaker.MakeJob(JobDefOf.Goto, originalDest);
                        pawn.jobs.StartJob(gotoJob, JobCondition.InterruptForced, null, false, true);
                    }
                }
            }

            // 清理引导标记
            if (pawnRoutedFrom.ContainsKey(pawn)) pawnRoutedFrom.Remove(pawn);
            if (teleporterUsers.Contains(pawn)) teleporterUsers.Remove(pawn);

            return true;
        }

        // Drops the pawn's original destination, the pad that routed it and its place in the shared
        // user set.
        private void ClearRoutingMarks(Pawn pawn)
        {
            pawnOriginalDest.Remove(pawn);
            pawnRoutedFrom.Remove(pawn);
            teleporterUsers.Remove(pawn);
        }

        // 随机找可行走格子
        private bool TryFindAnyWalkableCell(IntVec3 center, Map map, int radius, out IntVec3 result)
        {
            // Makes 50 random picks in the square of cells within radius of center, center
            // included; picks may repeat, so it can return false even when a walkable cell exists.
            for (int i = 0; i < 50; i++)
            {
                IntVec3 candidate = center + new IntVec3(
                    Rand.RangeInclusive(-radius, radius), 
                    0, 
                    Rand.RangeInclusive(-radius, radius));
                if (candidate.InBounds(map) && candidate.Walkable(map))
                {
                    result = candidate;
                    return true;
                }
            }
            result = IntVec3.Invalid;
            return false;
        }

        /// <summary>
        /// Builds the inspect panel text: mode, power state, bound pad with coordinates, cooldown
        /// and each waiting pawn's time left.
        /// </summary>
        public override string CompInspectStringExtra()
        {
            string text = "模式: " + (isSource ? "输入（发送）" : "输出（接收）");
            var power = parent.GetComp<CompPowerTrader>();
            if (power != null)
                text += "\n电力: " + (power.PowerOn ? "开启" : "关闭");

            CompTeleporter target = BoundTeleporter;
            if (target != null)
            {
                IntVec3 pos = target.parent.Position;
                text += "\n绑定至: " + target.parent.LabelShort + " (" + pos.x + ", " + pos.z + ")";
            }
            else
                text += "\n未绑定";

            // Ticks are shown as seconds at 60 ticks each; for example, 150 ticks shows as "2.5秒".
            if (cooldownRemaining > 0)
                text += "\n冷却: " + (cooldownRemaining / 60.0f).ToString("F1") + "秒";

            if (pawnsInTransit.Count > 0)
            {
                foreach (var kvp in pawnsInTransit)
                {
                    float secs = kvp.Value / 60.0f;
                    text += "\n" + kvp.Key.LabelShort + ": " + secs.ToString("F1") + "秒";
                }
            }

            return text;
        }

        // 绑定另一个传送器作为输出（点击Gizmo后选择目标）
        private void BindToTeleporter()
        {
            // The validator only lets the player pick a building with a teleporter comp other than
            // this pad.
            TargetingParameters targetingParams = new TargetingParameters();
            targetingParams.canTargetBuildings = true;
            targetingParams.canTargetPawns = false;
            targetingParams.canTargetLocations = false;
            targetingParams.mapObjectTargetsMustBeAutoAttackable = false;

            targetingParams.validator = (TargetInfo target) =>
            {
                if (target.Thing == null) return false;
                var targetComp = target.Thing.TryGetComp<CompTeleporter>();
                if (targetComp == null || targetComp == this) return false;
                return true;
            };

            Find.Targeter.BeginTargeting(targetingParams, delegate (LocalTargetInfo target)
            {
                Thing thing = target.Thing;
                if (thing != null)
                {
                    var comp = thing.TryGetComp<CompTeleporter>();
                    if (comp != null && comp != this)
                    {
                        // Only this side stores the link and only the target's mode changes. This
                        // pad keeps its own mode, and picking again replaces any earlier link.
                        boundTeleporterParent = thing;
                        comp.isSource = false;
                        Messages.Message("传送器绑定成功！", MessageTypeDefOf.PositiveEvent);
                        SoundDefOf.Tick_Low.PlayOneShotOnCamera();
                    }
                }
            });
        }

        // 解除绑定
        private void Unbind()
        {
            // Only this side's link is cleared; the former target stays in receiving mode.
            boundTeleporterParent = null;
            Messages.Message("传送器已解除绑定。", MessageTypeDefOf.RejectInput);
            SoundDefOf.Tick_High.PlayOneShotOnCamera();
        }

        // Gizmo：添加绑定按钮
        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            // The bind button is always offered; the unbind button appears only while the link
            // resolves.
            foreach (Gizmo g in base.CompGetGizmosExtra())
                yield return g;

            // 绑定按钮
            Command_Action bindCmd = new Command_Action();
            bindCmd.defaultLabel = "绑定传送器";
            bindCmd.defaultDesc = "在地图上选择另一个传送器进行绑定。当前传送器需设为输入模式（发送），目标将自动设为输出模式（接收）。";
            bindCmd.icon = ContentFinder<Texture2D>.Get("Things/Building/Teleporter");
            bindCmd.action = BindToTeleporter;
            yield return bindCmd;

            // 解除绑定按钮
            if (IsBound)
            {
                Command_Action unbindCmd = new Command_Action();
                unbindCmd.defaultLabel = "解除绑定";
                unbindCmd.defaultDesc = "移除当前的绑定关系。";
                unbindCmd.icon = ContentFinder<Texture2D>.Get("Things/Building/Teleporter");
                unbindCmd.action = delegate { Unbind(); };
                yield return unbindCmd;
            }

            yield break;
        }
    }
}
