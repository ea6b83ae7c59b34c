/*
 * Tests of the teleporter mod as the game joins it: the mod folder loaded by the stand-in,
 * TeleporterMod constructed with its content pack, pads made from the Defs XML, the map ticked.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RimWorldTeleporter.Tests
{
    public class TeleporterTests : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// The map is 50 by 50 cells with a height of 1, and pads and pawns are spawned at y 0; the
        /// field is not readonly because the save test replaces it with the map it loads.
        /// </summary>
        private Map map = new Map(new IntVec3(50, 1, 50));
        private TeleporterMod mod;

        public TeleporterTests()
        {
            // Console is redirected before the mod is loaded, so anything written while loading,
            // ticking or clicking ends up in output for Count and Contains, including messages
            // from earlier steps of the same test.
            Console.SetOut(output);
            // Each test instance gets its own random config folder, so settings written in one
            // test cannot be read by the next; Dispose deletes it afterwards.
            GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Start();
        }

        public void Dispose()
        {
            // playerDrag is static and would otherwise feed the same slider drag into the settings
            // window of a later test.
            Listing_Standard.playerDrag = null;
            if (Directory.Exists(GenFilePaths.ConfigFolderPath))
            {
                Directory.Delete(GenFilePaths.ConfigFolderPath, true);
            }
        }

        private void Start()
        {
            // Walks up from the test binaries until it finds the folder holding About/About.xml,
            // which is the mod root. Trimming the trailing separator makes GetDirectoryName step
            // up one level instead of only dropping the slash. If no such folder exists, dir
            // becomes null at the filesystem root and Path.Combine throws.
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "About", "About.xml")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            LoadedModManager.LoadMod(dir);
            // Single throws unless exactly one mod handle is loaded, including when Start runs a
            // second time within one test.
            mod = (TeleporterMod)LoadedModManager.ModHandles.Single();
        }

        private Building_Teleporter Pad(int x, int z)
        {
            return (Building_Teleporter)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Uani_Teleporter")), new IntVec3(x, 0, z), map);
        }

        private Pawn Colonist(int x, int z, bool drafted)
        {
            Pawn pawn = (Pawn)GenSpawn.Spawn(ThingMaker.MakeThing(ThingDefOf.Human), new IntVec3(x, 0, z), map);
            pawn.name = "Alice";
            // The name Alice is what the inspect test looks for in the list of waiting pawns.
            pawn.Drafted = drafted;
            return pawn;
        }

        private void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++)
            {
                // Timing assertions count exact ticks, so each loop pass advances the map by
                // exactly one tick.
                map.DoSingleTick();
            }
        }

        private static Command_Action[] Gizmos(Thing pad)
        {
            // Cast throws if any gizmo is not a Command_Action.
            return pad.GetGizmos().Cast<Command_Action>().ToArray();
        }

        private static void Bind(Thing from, Thing to)
        {
            // The first gizmo is the bind command, which is the only one an unbound pad shows. Its
            // action starts targeting, and ClickThing on the targeter completes the binding.
            Gizmos(from)[0].action();
            Find.Targeter.ClickThing(to);
        }

        // A bound pair at (5, 5) -> (30, 5), and a drafted colonist sent onto the first pad by the
        // right-click menu; after 3 ticks it stands at (5, 6) with its countdown started.
        private Pawn SendDrafted(out Building_Teleporter source, out Building_Teleporter target)
        {
            source = Pad(5, 5);
            target = Pad(30, 5);
            Bind(source, target);
            Pawn pawn = Colonist(5, 9, true);
            // A bound pad offers exactly one option for the pawn; Single fails if there are more
            // or none.
            source.GetFloatMenuOptions(pawn).Single().action();
            Tick(3);
            return pawn;
        }

        private int Count(string text)
        {
            // Splitting on the text gives one more piece than the number of non-overlapping
            // matches. For example, "aXbX" split on "X" gives 3 pieces, so the count is 2.
            return output.ToString().Split(new[] { text }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void StartConstructsTheModWithDefaultSettings()
        {
            Assert.Equal("Teleporter", mod.Content.Name);
            Assert.Equal(200, TeleporterMod.settings.powerConsumption);
        }

        [Fact]
        public void SettingsWindowStoresTheDraggedWattageAndTheNextStartReadsIt()
        {
            Listing_Standard.playerDrag = 437.8f;
            // The label still shows 200W because it is drawn before the drag is applied. A drag of
            // 437.8 is stored as 400, so the slider snaps the value rather than keeping it as
            // dragged.
            mod.DoSettingsWindowContents(new Rect(0, 0, 600, 400));
            Assert.Contains("[label] 每个传送器功耗：200W", output.ToString());
            Assert.Equal(400, TeleporterMod.settings.powerConsumption);
            mod.WriteSettings();
            // Clearing the static settings and calling Start again forces the value to come back
            // from the file WriteSettings put in this test's config folder.
            TeleporterMod.settings = null;
            Start();
            Assert.Equal(400, TeleporterMod.settings.powerConsumption);
        }

        [Theory]
        [InlineData(1240f, 1000)]
        [InlineData(-60f, 0)]
        public void SliderIsClampedToItsRange(float drag, int stored)
        {
            // A drag of 1240 is stored as 1000 and a drag of -60 as 0, which bounds the slider to
            // 0 through 1000.
            Listing_Standard.playerDrag = drag;
            mod.DoSettingsWindowContents(new Rect(0, 0, 600, 400));
            Assert.Equal(stored, TeleporterMod.settings.powerConsumption);
        }

        [Fact]
        public void BuiltPadSendsAndDrawsTheSetWattage()
        {
            // The setting is changed before the pad is spawned. The new pad starts as a sender and
            // reports the wattage as a negative output of -350.
            TeleporterMod.settings.powerConsumption = 350;
            Building_Teleporter pad = Pad(5, 5);
            Assert.True(pad.TeleporterComp.isSource);
            Assert.Equal(-350f, pad.GetComp<CompPowerTrader>().PowerOutput);
        }

        [Fact]
        public void InspectShowsModePowerLinkAndWaitingPawns()
        {
            // An unbound pad's inspect text is exactly three lines joined with \n.
            Assert.Equal("模式: 输入（发送）\n电力: 开启\n未绑定", Pad(10, 10).GetInspectString());
            SendDrafted(out Building_Teleporter source, out Building_Teleporter target);
            string text = source.GetInspectString();
            Assert.Contains("绑定至: 传送器 (30, 5)", text);
            Assert.Contains("Alice: 3.0秒", text);
        }

        [Fact]
        public void BindGizmoTargetsAnotherPadAndUnbindClearsTheLink()
        {
            Building_Teleporter source = Pad(5, 5);
            Building_Teleporter target = Pad(30, 5);
            // While unbound, the pad has only the bind gizmo. Binding a pad to itself is refused
            // and leaves it unbound, while binding to another pad turns the target into a
            // receiver.
            Assert.Equal(new[] { "绑定传送器" }, Gizmos(source).Select(g => g.defaultLabel));
            Assert.NotNull(Gizmos(source)[0].icon);
            Bind(source, source);
            Assert.False(source.TeleporterComp.IsBound);
            Bind(source, target);
            Assert.Same(target, source.TeleporterComp.BoundTeleporter.parent);
            Assert.False(target.TeleporterComp.isSource);
            Assert.Contains("传送器绑定成功！", output.ToString());
            Gizmos(source).Single(g => g.defaultLabel == "解除绑定").action();
            Assert.False(source.TeleporterComp.IsBound);
            Assert.Contains("传送器已解除绑定。", output.ToString());
        }

        [Fact]
        public void DraftedPawnSentByMenuJumpsAfterTheDelayAndPadCoolsDown()
        {
            Pawn pawn = SendDrafted(out Building_Teleporter source, out Building_Teleporter target);
            // The drafted pawn waits in Wait_Combat. With 3 ticks already spent in SendDrafted, it
            // is still on the pad after 3 + 178 = 181 ticks and jumps on the next one. It then
            // keeps Wait_Combat and the pad shows a 60-tick cooldown as 1.0 s.
            Assert.Equal(JobDefOf.Wait_Combat, pawn.jobs.curJob.def);
            Tick(178);
            Assert.Equal(new IntVec3(5, 0, 6), pawn.Position);
            Tick(1);
            Assert.Equal(target.Position, pawn.Position);
            Assert.Equal(JobDefOf.Wait_Combat, pawn.jobs.curJob.def);
            Assert.Contains("冷却: 1.0秒", source.GetInspectString());
        }

        [Fact]
        public void UnboundPadOffersOnlyADisabledOption()
        {
            // Even an unbound pad offers exactly one option, but it is disabled.
            FloatMenuOption option = Pad(5, 5).GetFloatMenuOptions(Colonist(5, 9, true)).Single();
            Assert.True(option.Disabled);
        }

        [Theory]
        [InlineData(false, 45)]
        [InlineData(true, 40)]
        public void UndraftedPawnIsRoutedThroughThePadsAndWalksOnUnlessItsDestinationIsTaken(bool taken, int endX)
        {
            Pad(5, 5);
            // map.things[0] is the first pad spawned, at (5, 5). Walking from x 0 to x 45 costs 45
            // cells, while going through the pads costs 5 + 5. The pawn is routed either way; when
            // another colonist stands on the goal, it stops on the exit pad at x 40.
            Bind(map.things[0], Pad(40, 5));
            if (taken)
            {
                Colonist(45, 5, false);
            }
            Pawn pawn = Colonist(0, 5, false);
            pawn.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Goto, new IntVec3(45, 0, 5)));
            Tick(200);
            Assert.Contains("使用传送器...", output.ToString());
            Assert.Equal(new IntVec3(endX, 0, 5), pawn.Position);
        }

        [Fact]
        public void PawnRoutedByOnePadIsNotHeldByAnotherOnTheWay()
        {
            Pad(5, 5);
            // The unbound pad at x 5 lies on the path to the bound pad at x 10. The pawn is not
            // held there and still reaches (48, 5) within 200 ticks.
            Bind(Pad(10, 5), Pad(45, 5));
            Pawn pawn = Colonist(0, 5, false);
            pawn.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Goto, new IntVec3(48, 0, 5)));
            Tick(200);
            Assert.Equal(new IntVec3(48, 0, 5), pawn.Position);
        }

        [Fact]
        public void RoutedPawnSentElsewhereBeforeReachingThePadIsRoutedAgain()
        {
            Pad(20, 5);
            // map.things[0] is the pad at x 20. Going through the pads costs 20 + 3 cells against
            // 48 on foot, so the pawn is routed. After a detour order and a new order for the same
            // goal, it is routed again, and the message appears twice.
            Bind(map.things[0], Pad(45, 5));
            Pawn pawn = Colonist(0, 5, false);
            pawn.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Goto, new IntVec3(48, 0, 5)));
            Tick(3);
            pawn.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Goto, new IntVec3(0, 0, 9)));
            Tick(5);
            pawn.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Goto, new IntVec3(48, 0, 5)));
            Tick(1);
            Assert.Equal(2, Count("使用传送器..."));
        }

        [Fact]
        public void DetourNotShorterByMoreThanTwoIsNotRouted()
        {
            Pad(5, 5);
            // On foot the goal is 14 cells away, and through the pads it is 5 + 7 = 12 cells.
            // Saving only 2 cells is not enough to route the pawn, so it walks the 14 cells in 14
            // ticks.
            Bind(map.things[0], Pad(21, 5));
            Pawn pawn = Colonist(0, 5, false);
            pawn.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Goto, new IntVec3(14, 0, 5)));
            Tick(14);
            Assert.Equal(0, Count("使用传送器..."));
            Assert.Equal(new IntVec3(14, 0, 5), pawn.Position);
        }

        [Fact]
        public void PawnLeavingBeforeTheJumpIsCancelled()
        {
            Pawn pawn = SendDrafted(out Building_Teleporter source, out Building_Teleporter target);
            // Leaving the pad cancels the countdown. The pawn then walks the 12 cells from (5, 12)
            // back across the pad to (5, 0) within 20 ticks, which shows the pad does not hold it
            // for a new 180-tick countdown.
            pawn.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Goto, new IntVec3(5, 0, 12)));
            Tick(200);
            Assert.Contains("已取消", output.ToString());
            Assert.Equal(new IntVec3(5, 0, 12), pawn.Position);
            pawn.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Goto, new IntVec3(5, 0, 0)));
            Tick(20);
            Assert.Equal(new IntVec3(5, 0, 0), pawn.Position);
        }

        [Fact]
        public void DraftedPawnOnUnboundPadIsWarnedEvery180Ticks()
        {
            Pad(5, 5);
            Colonist(6, 6, true);
            // One warning after 181 ticks and two after 182 puts the first warning on tick 2 and
            // the next one 180 ticks later.
            Tick(181);
            Assert.Equal(1, Count("此传送器未绑定输出端！"));
            Tick(1);
            Assert.Equal(2, Count("此传送器未绑定输出端！"));
        }

        [Fact]
        public void PoweredOffPadDoesNothingAndCooldownPausesIt()
        {
            Building_Teleporter pad = Pad(5, 5);
            pad.TeleporterComp.cooldownRemaining = 30;
            Colonist(6, 6, true);
            // While the pad is unpowered, its cooldown stays at 30. Once power returns, 30 ticks
            // bring the cooldown to zero, and the warning comes only on the 31st tick.
            pad.GetComp<CompPowerTrader>().PowerOn = false;
            Tick(10);
            Assert.Equal(30, pad.TeleporterComp.cooldownRemaining);
            pad.GetComp<CompPowerTrader>().PowerOn = true;
            Tick(30);
            Assert.Equal(0, Count("此传送器未绑定输出端！"));
            Tick(1);
            Assert.Equal(1, Count("此传送器未绑定输出端！"));
        }

        [Fact]
        public void BlockedTargetFallsBackToAWalkableCellOrTheJumpFails()
        {
            Pawn pawn = SendDrafted(out Building_Teleporter source, out Building_Teleporter target);
            // The 7 by 7 block of walls also covers the target pad's own cell at (30, 5). At the
            // jump tick the pawn stays on the pad and no cooldown starts. After all walls except
            // the one on the pad are removed, the next countdown lands the pawn on a free cell
            // within 3 cells of the target.
            for (int x = 27; x <= 33; x++)
            {
                for (int z = 2; z <= 8; z++)
                {
                    GenSpawn.Spawn(ThingMaker.MakeThing(ThingDefOf.Wall), new IntVec3(x, 0, z), map);
                }
            }
            Tick(179);
            Assert.Equal(new IntVec3(5, 0, 6), pawn.Position);
            Assert.Equal(0, source.TeleporterComp.cooldownRemaining);
            foreach (Thing wall in map.things.Where(t => t.def == ThingDefOf.Wall && t.Position != target.Position).ToList())
            {
                wall.Destroy();
            }
            Tick(181);
            Assert.NotEqual(target.Position, pawn.Position);
            Assert.True(Math.Abs(pawn.Position.x - 30) <= 3 && Math.Abs(pawn.Position.z - 5) <= 3);
        }

        [Fact]
        public void DestroyedBoundPadUnbindsAndReleasesTheWaitingPawn()
        {
            SendDrafted(out Building_Teleporter source, out Building_Teleporter target);
            // Destroying the target clears the source's link, so only the bind gizmo remains, and
            // the waiting pawn is dropped from the inspect text.
            target.Destroy();
            Assert.Null(source.TeleporterComp.BoundTeleporter);
            Assert.Single(Gizmos(source));
            Tick(300);
            Assert.DoesNotContain("Alice", source.GetInspectString());
        }

        [Fact]
        public void SavedGameLoadsWithLinkModeAndCooldownAndLeavesTheDefAlone()
        {
            SendDrafted(out Building_Teleporter source, out Building_Teleporter target);
            // After 3 + 179 ticks the jump has just happened, so the saved cooldown is 60. The
            // loaded pad keeps drawing 200 W instead of the 600 set between save and load. pads[0]
            // and pads[1] depend on the loaded things being in spawn order.
            Tick(179);
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            GameDataSaveLoader.SaveGame(map, file);
            TeleporterMod.settings.powerConsumption = 600;
            map = GameDataSaveLoader.LoadGame(file);
            File.Delete(file);
            Building_Teleporter[] pads = map.things.OfType<Building_Teleporter>().ToArray();
            Assert.Same(pads[1], pads[0].TeleporterComp.BoundTeleporter.parent);
            Assert.False(pads[1].TeleporterComp.isSource);
            Assert.Equal(60, pads[0].TeleporterComp.cooldownRemaining);
            Assert.Equal(-200f, pads[0].GetComp<CompPowerTrader>().PowerOutput);
        }

        [Fact]
        public void PadWithoutItsCompLogsOneError()
        {
            ThingDef def = DefDatabase<ThingDef>.GetNamed("Uani_Teleporter");
            // The comp is removed from the shared def taken from DefDatabase. The pad is then
            // spawned, inspected and asked for gizmos, and it shows no gizmos and logs the error
            // once.
            def.comps.RemoveAll(c => c is CompProperties_Teleporter);
            Building_Teleporter pad = Pad(5, 5);
            pad.GetInspectString();
            Assert.Empty(Gizmos(pad));
            Assert.Equal(1, Count("Building_Teleporter is missing CompTeleporter!"));
        }
    }
}
