/*
 * These tests cover the urn blocks, whose state lives in a TEFeatureCinerarium on a composite tile
 * entity. Each test works through an UrnScene that places blocks relative to base x 1000 and
 * records them, and every test calls CleanUp in finally. The private helpers forward to the scene.
 * Menu and Activate call the block's own activation methods with the current block value, as the
 * game does when a player uses the block. The checks cover the placement rules, the registry file,
 * persistence through the binary stream and a save restart, the menu, repair, taking, contents,
 * the filter and limit windows, the prospector command, keep-alive observers and the logist
 * radial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace NecromancerTome.Tests
{
    /// <summary>Urns I: the urn block, its menu, windows, rules and persistence (around x = 1000).</summary>
    [Collection("Game")]
    public class UrnTests
    {
        private readonly GameFixture g;
        private readonly UrnScene s;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh scene, and the scene
        /// moves the player to base x 1000.
        /// </summary>
        public UrnTests(GameFixture _g) { g = _g; s = new UrnScene(_g, 1000); }

        private World W { get { return s.W; } }
        private EntityPlayerLocal P { get { return g.Player; } }
        private Vector3i At(int _dx, int _dz, int _dy = 0) { return s.At(_dx, _dz, _dy); }
        private static string Xyz(Vector3i _p) { return UrnScene.Xyz(_p); }
        private static ItemValue Item(string _name) { return ItemClass.GetItem(_name); }
        private TEFeatureCinerarium Urn(string _block, Vector3i _p) { return s.Urn(_block, _p); }
        private void CleanUp() { s.CleanUp(); }
        private static string Log(Action _a) { return UrnScene.Log(_a); }
        private List<string> Dropped() { return s.Dropped(); }
        private BlockActivationCommand[] Menu(Vector3i _p) { BlockValue bv = W.GetBlock(_p); return bv.Block.GetBlockActivationCommands(W, bv, _p, P); }
        /// <summary>
        /// The menu is built and discarded before OnBlockActivated, as when a player opens it and
        /// then chooses a command.
        /// </summary>
        private bool Activate(Vector3i _p, string _cmd) { BlockValue bv = W.GetBlock(_p); Menu(_p); return bv.Block.OnBlockActivated(_cmd, W, _p, bv, P); }
        /// <summary>
        /// Returns the slots of the storage window that is currently open.
        /// </summary>
        private XUiC_ItemStack[] Slots() { return g.StorageSlots(); }

        [Fact]
        public void PlacedSkullUrnIsRegisteredWithItsSkullAndRemovalDropsSkullAndSampleButUnloadDoesNot()
        {
            Vector3i p = At(3, 3);
            // The cell is recorded before placing, so CleanUp clears it even if necroplace fails.
            s.Placed.Add(p);
            try
            {
                // The registry message goes to standard error. Its count is the registry size
                // after placing.
                string log = Log(() => Assert.Equal("necroplace: necroCinerariumSkull в " + p + " rot 0", g.RunText("necroplace necroCinerariumSkull " + Xyz(p))));
                Assert.Contains("урна поставлена " + p + ", всего в сейве " + CinerariumRegistry.All().Count, log);
                Assert.Contains("череп True", g.RunText("necrourn " + Xyz(p)));
                // The registry file in the save folder lists each urn as "x,y,z|".
                Assert.Contains(p.x + "," + p.y + "," + p.z + "|", File.ReadAllText(Path.Combine(GameIO.GetSaveGameDir(), "NecroCinerariums.txt")));
                TEFeatureCinerarium u = CinerariumThreads.UrnAt(W, p);
                u.SetSample(new ItemStack(Item("resourceScrapIron"), 1));
                // Unloading the tile entity drops nothing. Placing air removes the block, which
                // drops the skull and the sample; names are sorted, so "necroSkull" comes first.
                u.Parent.OnUnload(W);
                Assert.Empty(Dropped());
                g.Run("necroplace air " + Xyz(p));
                Assert.Equal(new[] { "necroSkull", "resourceScrapIron" }, Dropped());
                Assert.DoesNotContain(p, CinerariumRegistry.All());
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void SavedUrnReadsBackSkullThreadsGroupsSampleAndZone()
        {
            Vector3i p = At(6, 0);
            try
            {
                // Every persisted field is set to a value other than its default before the write.
                TEFeatureCinerarium u = Urn("necroCinerariumLootSkull", p);
                u.ZoneShown = true;
                u.AddThreadFrom(At(7, 0));
                u.SetThreadTo(At(8, 0));
                u.AddThreadOut(At(9, 0));
                u.GroupMask = 0x0123ABCu;
                u.SetSample(new ItemStack(Item("resourceCoal"), 3));
                // 0x105 has bits 0, 2 and 8 set, so a reader that loses any part of the mask
                // fails.
                u.ZoneSide = 21; u.ZoneRunning = true; u.ZoneCursor = 17; u.ZonePressedBy = 5; u.SetZoneOff(0x105);
                MemoryStream ms = new MemoryStream();
                using (PooledBinaryWriter bw = new PooledBinaryWriter(ms)) u.Parent.write(bw, StreamModeWrite.Persistency);
                ms.Position = 0;
                TileEntityComposite te = new TileEntityComposite(W.GetBlock(p).Block) { localChunkPos = p };
                // A fresh composite for the same block reads the stream. Position equal to Length
                // shows that read consumed exactly what write produced.
                using (PooledBinaryReader br = new PooledBinaryReader(ms)) te.read(br, StreamModeRead.Persistency);
                TEFeatureCinerarium r = te.GetFeature<TEFeatureCinerarium>();
                Assert.Equal(ms.Length, ms.Position);
                Assert.True(r.HasSkull && r.ZoneShown && r.HasThreadTo && r.ZoneRunning);
                Assert.Equal((At(7, 0), At(8, 0), At(9, 0)), (r.ThreadFrom.Single(), r.ThreadTo, r.ThreadOut.Single()));
                Assert.Equal((0x0123ABCu, "resourceCoal", 3), (r.GroupMask, r.Sample.itemValue.ItemClass.Name, r.Sample.count));
                Assert.Equal((21, 17, 5, 0x105), (r.ZoneSide, r.ZoneCursor, r.ZonePressedBy, r.ZoneOff));
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void LeavingAndStartingTheSaveAgainBringsBackTheUrnsSkullSampleThreadsAndZone()
        {
            Vector3i r = At(0, 0), chest = At(1, -2), l = At(8, 0), box = At(10, 0);
            // Collects the part before the first ';' of the necrourn output for both urns. It must
            // read the same before and after the restart.
            string[] Info() { return new[] { r, l }.Select(p => g.RunText("necrourn " + Xyz(p)).Split(';')[0]).ToArray(); }
            try
            {
                // A named save is used so that leaving and starting again reload the same world.
                g.Game.StartWorld("Navezgane", "NecroTrip");
                foreach (string line in new[] { "necroplace necroCinerariumRepairSkull " + Xyz(r), "necroplace cntWoodenChest " + Xyz(chest), "necrourn " + Xyz(r) + " from " + Xyz(chest),
                    "necrourn " + Xyz(r) + " size 11", "necrourn " + Xyz(r) + " sectors 3", "necroplace necroCinerariumLogist " + Xyz(l), "necroplace cntWoodenChest " + Xyz(box),
                    "necrourn " + Xyz(l) + " sample resourceWood 2", "necrourn " + Xyz(l) + " to " + Xyz(box) })
                    g.Run(line);
                string[] before = Info();
                ulong time = g.Game.World.worldTime;
                g.Run("necroexit");
                g.Frames(0.2f);
                Assert.Null(g.Game.World);
                g.Game.StartWorld("Navezgane", "NecroTrip");
                Assert.Equal(before, Info());
                Assert.Contains("череп True, застрял False, мигание нет, откуда 1, куда нет, от урны 0, зона 11 ждёт курсор 0 квадраты +++/-++/+++", before[0]);
                Assert.Contains("череп False, застрял False, мигание нет, откуда 0, куда " + box + ", от урны 0, зона -, образец resourceWoodx2", before[1]);
                Assert.Equal(time, g.Game.World.worldTime);
                string registry = File.ReadAllText(Path.Combine(GameIO.GetSaveGameDir(), "NecroCinerariums.txt"));
                Assert.Contains(r.x + "," + r.y + "," + r.z + "|", registry);
                Assert.Contains(l.x + "," + l.y + "," + l.z + "|", registry);
                // A cobblestone wall is damaged by 400. Running the zone with an empty chest
                // reports a shortage, and that state survives another restart.
                Vector3i wall = At(3, 0);
                g.Run("necroplace cobblestoneMaster " + Xyz(wall));
                g.Run("necrodamage " + Xyz(wall) + " 400");
                g.Run("necrourn " + Xyz(r) + " run");
                g.Frames(3f);
                Assert.Contains("нехватка", g.RunText("necrourn " + Xyz(r)));
                g.Run("necroexit");
                g.Frames(0.2f);
                g.Game.StartWorld("Navezgane", "NecroTrip");
                // With 10 cobblestones in the source chest, 6 s of running repairs the wall to
                // damage 0.
                g.Run("necrobox " + Xyz(chest) + " add resourceCobblestones 10");
                g.Run("necrourn " + Xyz(r) + " run");
                g.Frames(6f);
                Assert.Equal(0, W.GetBlock(wall).damage);
            }
            finally { g.Game.StartWorld(); }
        }

        [Theory]
        [InlineData("necroCinerarium", "necroCinerarium", 4, 5, -4, false)]
        [InlineData("necroCinerarium", "necroCinerarium", 5, 0, 0, true)]
        [InlineData("necroCinerarium", "necroCinerarium", 0, 6, 4, true)]
        [InlineData("necroCinerarium", "necroCinerariumLogist", 1, 0, 0, true)]
        [InlineData("necroCinerariumWorker", "necroCinerarium", 1, 0, 0, true)]
        public void PlainUrnIsRefusedWithinFourAcrossAndFiveUpOfAZonedUrn(string _there, string _put, int _dx, int _dy, int _dz, bool _ok)
        {
            // The kill count is set to 1000 so the placement limit does not interfere. A refusal
            // message carries max(|dx|, |dz|) and 5, which is 4 for the offset (4, 5, -4). Being 5
            // across or 6 up is allowed, and so are the logist and worker pairings at distance 1.
            Vector3i p = At(10, 10);
            try
            {
                P.Buffs.SetCustomVar("necroZombieKillsCVar", 1000f);
                Urn(_there, p);
                string expected = _ok ? "можно" : string.Format(Localization.Get("necroCinerariumOverlap"), Math.Max(Math.Abs(_dx), Math.Abs(_dz)), 5);
                Assert.Equal("necrocanplace: " + expected, g.RunText("necrocanplace " + _put + " " + Xyz(p + new Vector3i(_dx, _dy, _dz))));
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void GamePlacementIsRefusedPastTheKillLimitWithItsTooltipAndAZombieKillRaisesTheLimit()
        {
            Vector3i a = At(0, 3), b = At(0, 4);
            s.Placed.Add(a); s.Placed.Add(b);
            try
            {
                P.inventory.SetItem(P.inventory.holdingItemIdx, new ItemStack(Item("necroCinerarium"), 2));
                // Aims just below the cell's center and presses and releases the primary action,
                // as a player placing the held block.
                void PlaceAt(Vector3i _c) { P.LookAt(World.blockToTransformPos(_c) + Vector3.down * 0.05f); P.inventory.Execute(0, false); P.inventory.Execute(0, true); }
                PlaceAt(a);
                Assert.True(W.GetBlock(a).isair);
                Assert.Equal(string.Format(Localization.Get("necroCinerariumLimit"), 0, 0, 50, 0, 1), GameManager.Tooltips.Last());
                EntityAlive z = g.Spawn<EntityAlive>("zombieArlene", new Vector3(0f, 0f, 8f));
                z.DamageEntity(new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Piercing, P.entityId), 99999, false);
                Assert.Equal(1f, P.Buffs.GetCustomVar("necroZombieKillsCVar"));
                PlaceAt(a);
                Assert.Equal("necroCinerarium", W.GetBlock(a).Block.GetBlockName());
                PlaceAt(b);
                Assert.True(W.GetBlock(b).isair);
                Assert.Equal(string.Format(Localization.Get("necroCinerariumOverlap"), 1, 5), GameManager.Tooltips.Last());
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void MenuOffersTheCommandsOfTheUrnsStateAndTheTextShowsSkullAndZone()
        {
            Vector3i p = At(-3, 3);
            try
            {
                TEFeatureCinerarium u = Urn("necroCinerariumRepairSkull", p);
                // Lists the enabled commands, each cut to the text after its ':'.
                string On() { return string.Join(" ", Menu(p).Where(c => c.enabled).Select(c => c.text.Substring(c.text.IndexOf(':') + 1))); }
                Assert.Equal("bag trunk bounds_show zurn_run zurn_size Take", On());
                BlockValue bv = W.GetBlock(p);
                Assert.Equal("[E] " + Localization.Get("necroCinerariumRepairSkull") + " - " + Localization.Get("necroCinerariumStateSkull") + ", " + Localization.Get("necroZoneUrnWait") + ", " + string.Format(Localization.Get("necroZoneUrnSize"), u.ZoneSideNow), bv.Block.GetActivationText(W, bv, p, P));
                // With one bone in storage and damage 10, the menu adds repair, swaps bounds_show
                // for bounds_hide and run for stop, and loses Take.
                u.Parent.GetFeature<TEFeatureStorage>().AddItem(new ItemStack(Item("resourceBone"), 1));
                g.Run("necrodamage " + Xyz(p) + " 10");
                Assert.True(Activate(p, "TEFeatureCinerarium:zurn_run"));
                Assert.True(Activate(p, "TEFeatureCinerarium:bounds_show"));
                Assert.Equal("bag trunk urn_repair bounds_hide zurn_stop zurn_size", On());
                // A plain urn offers only bag, trunk, bounds_show and Take.
                Urn("necroCinerarium", At(-3, 9));
                Assert.Equal("bag trunk bounds_show Take", string.Join(" ", Menu(At(-3, 9)).Where(c => c.enabled).Select(c => c.text.Substring(c.text.IndexOf(':') + 1))));
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void RepairTakesFiveBonesAndWithoutThemShowsNoBones()
        {
            Vector3i p = At(-6, 3);
            try
            {
                Urn("necroCinerarium", p);
                g.Run("necrodamage " + Xyz(p) + " 100");
                // Four bones in the bag are not enough: the tooltip shows and the damage stays at
                // 100. With 3 more held, 7 in all, repair consumes five and leaves 2.
                P.bag.AddItem(new ItemStack(Item("resourceBone"), 4));
                Assert.True(Activate(p, "TEFeatureCinerarium:urn_repair"));
                Assert.Equal(Localization.Get("necroCinerariumNoBones"), GameManager.Tooltips.Last());
                Assert.Equal(100, W.GetBlock(p).damage);
                P.inventory.SetItem(P.inventory.holdingItemIdx, new ItemStack(Item("resourceBone"), 3));
                Assert.True(Activate(p, "TEFeatureCinerarium:urn_repair"));
                Assert.Equal(0, W.GetBlock(p).damage);
                Assert.Equal(2, P.inventory.GetItemCount(Item("resourceBone")) + P.bag.GetItemCount(Item("resourceBone")));
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void TakingAnUrnGivesTheSkullVariantAndIsRefusedWhileNotEmptyOrInUse()
        {
            Vector3i p = At(-9, 3);
            try
            {
                TEFeatureCinerarium u = Urn("necroCinerariumLogistSkull", p);
                TEFeatureStorage st = u.Parent.GetFeature<TEFeatureStorage>();
                // Take is started while storage is empty, but the bone added before the 2.2 s runs
                // out still refuses it, so emptiness is checked when the pickup completes.
                Assert.True(Activate(p, "TEFeatureStorage:Take"));
                st.AddItem(new ItemStack(Item("resourceBone"), 1));
                g.Frames(2.2f);
                Assert.Equal(Localization.Get("necroCinerariumBagNotEmpty"), GameManager.Tooltips.Last());
                st.UpdateSlot(0, ItemStack.Empty.Clone());
                Assert.True(Activate(p, "TEFeatureStorage:Take"));
                // With the tile entity marked as accessed, the pickup is refused as in use. Once
                // access is released, it removes the block and puts the skull variant item in the
                // bag without dropping anything.
                u.Parent.SetUserAccessing(true, P.entityId);
                g.Frames(2.2f);
                Assert.Equal(Localization.Get("ttCantPickupInUse"), GameManager.Tooltips.Last());
                u.Parent.SetUserAccessing(false);
                Assert.False(W.GetBlock(p).isair);
                Assert.True(Activate(p, "TEFeatureStorage:Take"));
                g.Frames(2.2f);
                Assert.True(W.GetBlock(p).isair);
                Assert.Equal(1, P.bag.GetItemCount(Item("necroCinerariumLogistSkull")));
                Assert.Empty(Dropped());
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void ContentsKeepOneSkullGivingExtrasBackAndAProspectorRefusesANonOreSample()
        {
            Vector3i p = At(3, -6), q = At(9, -6);
            try
            {
                Urn("necroCinerarium", p);
                g.Run("necrourn " + Xyz(p) + " contents");
                Assert.Single(Slots());
                // Clicking 3 skulls into the single contents slot keeps one in the urn and gives 2
                // back to the bag.
                Assert.True(Slots()[0].Click(new ItemStack(Item("necroSkull"), 3)).IsEmpty());
                g.Frames(0.2f);
                Assert.Contains("череп True", g.RunText("necrourn " + Xyz(p)));
                Assert.Equal(1, Slots()[0].ItemStack.count);
                Assert.Equal(2, P.bag.GetItemCount(Item("necroSkull")));
                TEFeatureCinerarium pr = Urn("necroCinerariumProspector", q);
                P.PlayerUI.windowManager.CloseAllOpenModalWindows();
                Assert.True(Activate(q, "TEFeatureCinerarium:trunk"));
                Assert.Equal(2, Slots().Length);
                // The prospector's second slot takes the sample. Raw meat is refused and returned
                // whole, while 5 scrap iron keeps 1 as the sample and returns 4.
                Slots()[1].Click(new ItemStack(Item("foodRawMeat"), 2));
                g.Frames(0.2f);
                Assert.Equal(Localization.Get("necroProspectorBadSample"), GameManager.Tooltips.Last());
                Assert.Equal(2, P.bag.GetItemCount(Item("foodRawMeat")));
                Assert.True(Slots()[1].ItemStack.IsEmpty());
                Slots()[1].Click(new ItemStack(Item("resourceScrapIron"), 5));
                g.Frames(0.2f);
                Assert.Equal(("resourceScrapIron", 1), (pr.Sample.itemValue.ItemClass.Name, pr.Sample.count));
                Assert.Equal(4, P.bag.GetItemCount(Item("resourceScrapIron")));
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void FilterShowsForALogistOnlyAndAPressTogglesItsGroup()
        {
            Vector3i p = At(6, -6), q = At(12, -6);
            try
            {
                TEFeatureCinerarium u = Urn("necroCinerariumLogist", p);
                Urn("necroCinerarium", q);
                XUiC_NecroUrnFilter f = P.PlayerUI.xui.GetWindowByType<XUiC_NecroUrnFilter>();
                Activate(p, "TEFeatureCinerarium:trunk");
                // The filter window becomes visible for the logist and is hidden again for the
                // plain urn.
                Assert.True(f.ViewComponent.IsVisible);
                f.GetChildById("g3").Pressed();
                Assert.False(u.GroupOn(3));
                // Pressing g3 clears bit 3 (value 8) of the full mask: 0x03FFFFFF & ~8 =
                // 0x03FFFFF7. A second press sets it again, and the tooltip follows each press.
                Assert.Equal(0x03FFFFFFu & ~8u, u.GroupMask);
                Assert.Equal(Localization.Get("necroGroup3") + " - " + Localization.Get("necroGroupOff"), f.GetChildById("g3").ViewComponent.ToolTip);
                f.GetChildById("g3").Pressed();
                Assert.Equal(Localization.Get("necroGroup3") + " - " + Localization.Get("necroGroupOn"), f.GetChildById("g3").ViewComponent.ToolTip);
                P.PlayerUI.windowManager.CloseAllOpenModalWindows();
                Activate(q, "TEFeatureCinerarium:trunk");
                Assert.False(f.ViewComponent.IsVisible);
            }
            finally { CleanUp(); }
        }

        [Theory]
        [InlineData(0, 0, 1)]
        [InlineData(120, 2, 31)]
        [InlineData(150, 2, 1)]
        public void LimitPanelShowsPlacedAvailableAndKillsToTheNextUrn(int _kills, int _available, int _next)
        {
            Vector3i p = At(-3, -6);
            try
            {
                // One urn is placed for every case, so the placed label always shows 1. Available
                // and next come from the kill count: 0 gives 0 and 1, 120 gives 2 and 31, 150
                // gives 2 and 1.
                P.Buffs.SetCustomVar("necroZombieKillsCVar", _kills);
                Urn("necroCinerarium", p);
                Activate(p, "TEFeatureCinerarium:trunk");
                XUiController c = P.PlayerUI.xui.GetWindowByType<XUiC_NecroUrnLimit>();
                string L(string _id) { return ((XUiV_Label)c.GetChildById(_id).ViewComponent).Text; }
                Assert.True(c.ViewComponent.IsVisible);
                Assert.Equal(string.Format(Localization.Get("necroCinerariumPlaced"), 1), L("placed"));
                Assert.Equal(string.Format(Localization.Get("necroCinerariumAvailable"), _available), L("available"));
                Assert.Equal(string.Format(Localization.Get("necroCinerariumNext"), _next), L("next"));
            }
            finally { CleanUp(); }
        }

        [Theory]
        [InlineData("necroprospector off", "necroprospector: OFF, yield x1.00, spread 0.20, depth 5", "Off")]
        [InlineData("necroprospector yield 2.5", "necroprospector: on, yield x2.50, spread 0.20, depth 5", "NoSample")]
        [InlineData("necroprospector spread 3", "necroprospector: on, yield x1.00, spread 1.00, depth 5", "NoSample")]
        [InlineData("necroprospector depth 40", "necroprospector: on, yield x1.00, spread 0.20, depth 30", "NoSample")]
        [InlineData("necroprospector trip", "necroprospector: on, yield x1.00, spread 0.20, depth 5", "NoSample")]
        [InlineData("necroprospector yield", "necroprospector: unknown 'yield' - see 'help necroprospector'", null)]
        public void ProspectorCommandChangesWhatItPrintsAndListsEachProspectorUrn(string _line, string _first, string _status)
        {
            Vector3i p = At(-9, -6);
            try
            {
                Urn("necroCinerariumProspectorSkull", p);
                List<string> lines = g.Run(_line);
                // The first output line is the settings summary. Out-of-range values are clamped,
                // so depth 40 shows as 30 and spread 3 as 1.00. A command with no value is
                // reported as unknown.
                Assert.Equal(_first, lines[0]);
                // Each prospector urn gets a listing line with its status and sample.
                if (_status != null) Assert.Contains("  " + p + ": " + _status + ", sample -", lines);
            }
            finally
            {
                CleanUp();
                // The settings are static and would carry into later tests, so they are put back
                // by hand.
                g.Run("necroprospector on");
                TEFeatureCinerarium.ProspectorYield = 1f; TEFeatureCinerarium.ProspectorSpread = 0.2f; TEFeatureCinerarium.ProspectorDepth = 5;
            }
        }

        [Fact]
        public void KeepAlivePlacesAnObserverOnTheUrnCellAndOffRemovesIt()
        {
            Vector3i p = new Vector3i(1100, World.GroundY + 1, 100);
            try
            {
                Urn("necroCinerarium", p);
                // After 10.1 s of frames, an observer stands at this fixed position for the urn at
                // x 1100, z 100. "off" removes it and reports 0 observers, and "on" brings it
                // back.
                g.Frames(10.1f);
                bool Watched() { return g.Game.chunkManager.m_ObservedEntities.Any(o => o.position == new Vector3(1120f, p.y, 96f)); }
                Assert.True(Watched());
                Assert.Equal("necrournkeep: off, dim 1, observers 0", g.RunText("necrournkeep off"));
                Assert.False(Watched());
                Assert.StartsWith("necrournkeep: on, dim 1, observers ", g.RunText("necrournkeep on"));
                Assert.True(Watched());
            }
            finally { g.Run("necrournkeep on"); CleanUp(); }
        }

        [Fact]
        public void LogistRadialOffersTheWallFormAndSwapsTheHeldItemBothWays()
        {
            try
            {
                // The held stack of 3 keeps its count when the radial swaps the logist to its wall
                // form and back to the center form.
                P.inventory.SetItem(P.inventory.holdingItemIdx, new ItemStack(Item("necroCinerariumLogist"), 3));
                XUiC_Radial r = XUiC_Radial.Open(P.PlayerUI);
                Assert.Contains(r.Entries, e => e.CommandIndex == CinerariumLogistForm.MenuWall && e.Title == Localization.Get("necroCinerariumLogistFormWall"));
                Assert.True(r.SelectEntry(CinerariumLogistForm.MenuWall));
                Assert.Equal(("necroCinerariumLogistWall", 3), (P.inventory.holdingItemStack.itemValue.ItemClass.Name, P.inventory.holdingItemStack.count));
                r = XUiC_Radial.Open(P.PlayerUI);
                Assert.True(r.SelectEntry(CinerariumLogistForm.MenuCenter));
                Assert.Equal("necroCinerariumLogist", P.inventory.holdingItem.Name);
                // Entry 0 on a newly opened radial leaves BlockShapeIndex at 0 on the earlier
                // radial instance r.
                Assert.True(XUiC_Radial.Open(P.PlayerUI).SelectEntry(0));
                Assert.Equal(0, r.BlockShapeIndex);
                P.playerInput.Reload.Press();
                // Pressing reload logs the LogistForm line with the held block within 0.05 s of
                // frames.
                Assert.Contains("[NecromancerTome] LogistForm: R - necroCinerariumLogist, блок True", Log(() => g.Frames(0.05f)));
            }
            finally { P.playerInput.Reload.Release(); g.Frames(0.05f); CleanUp(); }
        }
    }

    /// <summary>The urns, boxes and drops of a test around its own spot; CleanUp takes them away again.</summary>
    public class UrnScene
    {
        private readonly GameFixture g;
        private readonly int x0;
        public readonly List<Vector3i> Placed = new List<Vector3i>();
        /// <summary>
        /// Creating a scene moves the player onto the base cell.
        /// </summary>
        public UrnScene(GameFixture _g, int _x) { g = _g; x0 = _x; g.Player.SetPosition(new Vector3(_x + 0.5f, World.GroundY + 1, 0.5f)); }

        public World W { get { return g.Game.World; } }
        /// <summary>
        /// x is offset from the base, y is counted from one above ground, and z is absolute.
        /// </summary>
        public Vector3i At(int _dx, int _dz, int _dy = 0) { return new Vector3i(x0 + _dx, World.GroundY + 1 + _dy, _dz); }
        public static string Xyz(Vector3i _p) { return _p.x + " " + _p.y + " " + _p.z; }
        /// <summary>
        /// Every placed cell is recorded for CleanUp.
        /// </summary>
        public void Place(string _block, Vector3i _p) { Placed.Add(_p); g.Place(_block, _p); }
        public TEFeatureCinerarium Urn(string _block, Vector3i _p) { Place(_block, _p); return CinerariumThreads.UrnAt(W, _p); }

        /// <summary>A wooden chest holding the stacks given as name, count.</summary>
        public TEFeatureStorage Box(Vector3i _p, params object[] _items)
        {
            Place("cntWoodenChest", _p);
            TEFeatureStorage b = ((TileEntityComposite)W.GetTileEntity(_p)).GetFeature<TEFeatureStorage>();
            // The items are read in name, count pairs. The i + 1 < Length test ignores a trailing
            // name with no count, so ("a", 2, "b") adds only two of "a".
            for (int i = 0; i + 1 < _items.Length; i += 2) b.AddItem(new ItemStack(ItemClass.GetItem((string)_items[i]), (int)_items[i + 1]));
            return b;
        }
        public static int Count(TEFeatureStorage _b, string _name) { return _b.ItemGrid.GetItemCount(ItemClass.GetItem(_name)); }

        /// <summary>Removes what the test placed and dropped, closes the windows and resets the kills, hand and bag.</summary>
        public void CleanUp()
        {
            EntityPlayerLocal p = g.Player;
            // Every recorded cell is set back to air.
            foreach (Vector3i b in Placed) W.SetBlockRPC(b, BlockValue.Air);
            // Bounds takes a size, so this box reaches 40 either side of the base in x and z, and
            // 30 above and below y 64. Every entity in it except players is removed.
            foreach (Entity e in W.GetEntitiesInBounds(typeof(Entity), new Bounds(new Vector3(x0, 64f, 0f), new Vector3(80f, 60f, 80f)), new List<Entity>()))
                if (!(e is EntityPlayer)) W.RemoveEntity(e.entityId, EnumRemoveEntityReason.Unloaded);
            p.PlayerUI.windowManager.CloseAllOpenModalWindows();
            p.Buffs.SetCustomVar("necroZombieKillsCVar", 0f);
            p.bag.Clear();
            p.inventory.SetItem(p.inventory.holdingItemIdx, ItemStack.Empty.Clone());
            p.rotation = Vector3.zero;
        }

        /// <summary>
        /// Returns what the action wrote to standard error. The old writer is restored even if the
        /// action throws.
        /// </summary>
        public static string Log(Action _a)
        {
            TextWriter old = Console.Error;
            StringWriter sw = new StringWriter();
            Console.SetError(sw);
            try { _a(); } finally { Console.SetError(old); }
            return sw.ToString();
        }

        /// <summary>
        /// Returns the item entities within 40 of the base x, by class name and sorted, so a list
        /// can be compared regardless of drop order.
        /// </summary>
        public List<string> Dropped() { return W.Entities.list.OfType<EntityItem>().Where(e => Mathf.Abs(e.position.x - x0) < 40f).Select(e => e.itemStack.itemValue.ItemClass.Name).OrderBy(n => n).ToList(); }
    }
}
