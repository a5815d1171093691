/*
 * Exercises the urns' automated work through a shared game fixture. Each test builds blocks around
 * x = 1500 with the UrnScene helper and links urns to chests, collectors and stations with dev
 * console commands. It then advances game time with g.Frames and checks chest counts, block state,
 * console text or UI windows. Every test wraps its work in try/finally so s.CleanUp runs even when
 * an assertion fails. Tests that change static state (the skull random source, the step rate, the
 * spirit offset, a pending thread) put it back there too. Each test works in its own z band, from
 * -20 up to 95.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace NecromancerTome.Tests
{
    /// <summary>Urns II: the urns' work, threads and spirit (around x = 1500), run by the game's frames.</summary>
    [Collection("Game")]
    public class UrnWorkTests
    {
        /// <summary>
        /// Shared across the "Game" collection, so xUnit runs these tests one after another against
        /// one world; it supplies the player and the console helpers Run, RunText and Frames.
        /// </summary>
        private readonly GameFixture g;
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets a fresh scene
        /// anchored at x = 1500.
        /// </summary>
        private readonly UrnScene s;
        public UrnWorkTests(GameFixture _g) { g = _g; s = new UrnScene(_g, 1500); }

        private World W { get { return s.W; } }
        private EntityPlayerLocal P { get { return g.Player; } }
        /// <summary>
        /// Offsets from the scene origin; note the order is dx, dz and then the optional dy.
        /// </summary>
        private Vector3i At(int _dx, int _dz, int _dy = 0) { return s.At(_dx, _dz, _dy); }
        private static string Xyz(Vector3i _p) { return UrnScene.Xyz(_p); }
        private static int Count(TEFeatureStorage _b, string _name) { return UrnScene.Count(_b, _name); }
        private static ItemStack Stack(string _name, int _n) { return new ItemStack(ItemClass.GetItem(_name), _n); }
        /// <summary>
        /// Issues "necrourn &lt;urn&gt; &lt;kind&gt; &lt;target&gt;"; the kinds used here are from,
        /// to and out.
        /// </summary>
        private void Link(Vector3i _urn, string _kind, Vector3i _to) { g.Run("necrourn " + Xyz(_urn) + " " + _kind + " " + Xyz(_to)); }

        [Fact]
        public void ZoneUrnRefuelsAndUnloadsTheCollectorUnloadsTheStationHarvestsAndPlants()
        {
            // The crop sits inside the urn's zone, two blocks west and two north.
            Vector3i u = At(0, 0), crop = At(-2, 2);
            try
            {
                s.Urn("necroCinerariumSkull", u);
                // The chest starts with 4 bloodstones for fuel and one corn seed to plant.
                TEFeatureStorage box = s.Box(At(2, 2), "resourceBloodStone", 4, "plantedCorn1", 1);
                s.Place("necroGeoOssuary", At(2, -2));
                TileEntityCollector c = (TileEntityCollector)W.GetTileEntity(At(2, -2));
                // Five coal in collector slot 0 must end up in the chest.
                c.Items[0] = Stack("resourceCoal", 5);
                s.Place("workbench", At(-2, -2));
                ((TileEntityWorkstation)W.GetTileEntity(At(-2, -2))).Output[0] = Stack("resourceMechanicalParts", 2);
                // A ripe corn block that the urn must harvest and then replant.
                s.Place("plantedCorn3Harvest", crop);
                g.Frames(60f);
                // The collector's first fuel slot must now hold bloodstone taken from the chest.
                Assert.Equal("resourceBloodStone", c.FuelSlots[0].itemValue.ItemClass.Name);
                // Expected totals: 5 coal from the collector, 2 parts from the workbench output, 2
                // corn from the harvest, and the single seed used up.
                Assert.Equal((5, 2, 2, 0), (Count(box, "resourceCoal"), Count(box, "resourceMechanicalParts"), Count(box, "foodCropCorn"), Count(box, "plantedCorn1")));
                Assert.Equal("plantedCorn1", W.GetBlock(crop).Block.GetBlockName());
                // Builds all 25 positions from -2 to 2 on both axes; exactly two must be
                // plantedCorn1, the replanted crop being one of them.
                Assert.Equal(2, Enumerable.Range(-2, 5).SelectMany(x => Enumerable.Range(-2, 5), (x, z) => W.GetBlock(At(x, z))).Count(b => b.Block.GetBlockName() == "plantedCorn1"));
                // The list form prints stacks as namexcount, in slot order.
                Assert.Contains("resourceCoalx5 resourceMechanicalPartsx2 foodCropCornx2", g.RunText("necrobox " + Xyz(At(2, 2)) + " list"));
            }
            finally { s.CleanUp(); }
        }

        [Fact]
        public void LogistFerriesOneStackAStepSkippingLockedSlotsOffGroupsAndOpenBoxesAndBlinksWhenStuck()
        {
            // Source chest two blocks east of the urn, target chest two blocks west.
            Vector3i u = At(0, 6), a = At(2, 6), b = At(-2, 6);
            try
            {
                TEFeatureCinerarium urn = s.Urn("necroCinerariumLogistSkull", u);
                TEFeatureStorage from = s.Box(a, "resourceWood", 5, "foodCanChili", 2, "resourceClayLump", 3), to = s.Box(b);
                // Locks slot 0, which holds the wood, so the urn must skip it.
                from.ItemGrid.SlotLocks[0] = true;
                // Toggles off the group the chili can belongs to, so chili must not be moved.
                urn.ToggleGroup(CinerariumGroups.Of(ItemClass.GetItem("foodCanChili")));
                Link(u, "from", a);
                Link(u, "to", b);
                ((TileEntityComposite)W.GetTileEntity(b)).SetUserAccessing(true);
                g.Frames(12f);
                Assert.Equal(0, Count(to, "resourceClayLump"));
                ((TileEntityComposite)W.GetTileEntity(b)).SetUserAccessing(false);
                g.Frames(12f);
                // After closing, only the 3 clay have moved: the wood was locked and the chili's
                // group was off.
                Assert.Equal((3, 0, 0), (Count(to, "resourceClayLump"), Count(to, "resourceWood"), Count(to, "foodCanChili")));
                // Unlocking the wood and filling the target with rock leaves a stack that cannot
                // fit anywhere, so the urn must report itself stuck and blinking.
                from.ItemGrid.SlotLocks[0] = false;
                g.Run("necrobox " + Xyz(b) + " fill resourceRockSmall");
                g.Frames(8f);
                Assert.Contains("застрял True, мигание мигает", g.RunText("necrourn " + Xyz(u)));
            }
            finally { s.CleanUp(); }
        }

        [Fact]
        public void WorkerFeedsAndFiresTheForgeQueuesTheSampleAndUnloadsItsOutput()
        {
            // The forge sits three blocks north of the urn, outside the line of chests.
            Vector3i u = At(0, 12), src = At(2, 12), dst = At(-2, 12), forge = At(0, 15);
            try
            {
                s.Urn("necroCinerariumWorkerSkull", u);
                TEFeatureStorage from = s.Box(src, "resourceScrapIron", 50, "resourceWood", 100), to = s.Box(dst);
                s.Place("forge", forge);
                // Sets forged iron as the urn's sample, the output it works toward.
                g.Run("necrourn " + Xyz(u) + " sample resourceForgedIron 1");
                Link(u, "from", src);
                // Two out links: the forge acts as the station and the west chest receives the
                // output.
                Link(u, "out", forge);
                Link(u, "out", dst);
                g.Frames(40f);
                // All 50 scrap iron and all 100 wood have to be taken from the source chest.
                Assert.Equal((0, 0), (Count(from, "resourceScrapIron"), Count(from, "resourceWood")));
                Assert.True(Count(to, "resourceForgedIron") > 0);
                // The forge's status must show its fire burning with wood as fuel.
                Assert.StartsWith("necrostation: огонь горит, топливо resourceWoodx", g.RunText("necrostation " + Xyz(forge)));
            }
            finally { s.CleanUp(); }
        }

        [Fact]
        public void WorkerQueuesARecipeOnlyWhenItsIngredientsAreThereAndTakesThem()
        {
            Vector3i u = At(0, 18), src = At(2, 18), bench = At(0, 21);
            try
            {
                s.Urn("necroCinerariumWorkerSkull", u);
                // A single forged iron, too little for the sampled recipe.
                TEFeatureStorage from = s.Box(src, "resourceForgedIron", 1);
                s.Place("workbench", bench);
                g.Run("necrourn " + Xyz(u) + " sample resourceMechanicalParts 1");
                Link(u, "from", src);
                Link(u, "out", bench);
                g.Frames(8f);
                // After 8 s the iron is untouched and the workbench is idle with an empty queue.
                Assert.Equal((1, "necrostation: огонь погашен, топливо -, вход -, очередь 0, выход -"), (Count(from, "resourceForgedIron"), g.RunText("necrostation " + Xyz(bench))));
                // With 5 iron in the chest, the queue of 2 leaves 1 behind, so each queued recipe
                // took 2 iron.
                from.AddItem(Stack("resourceForgedIron", 4));
                g.Frames(8f);
                Assert.Equal(1, Count(from, "resourceForgedIron"));
                Assert.Contains("очередь 2", g.RunText("necrostation " + Xyz(bench)));
            }
            finally { s.CleanUp(); }
        }

        [Fact]
        public void RepairUrnMendsDamageInItsZoneWithChestMaterialSkipsOffSectorsAndShowsWhatLacks()
        {
            // Offsets from the urn: far at (-5, -5), near at (3, 3) and lacking at (2, 0).
            Vector3i u = At(0, 30), far = At(-5, 25), near = At(3, 33), lacking = At(2, 30);
            try
            {
                TEFeatureCinerarium urn = s.Urn("necroCinerariumRepairSkull", u);
                // Only 2 cobblestones, not enough to mend every damaged block.
                TEFeatureStorage from = s.Box(At(1, 28), "resourceCobblestones", 2);
                foreach (Vector3i p in new[] { far, near, lacking }) s.Place("cobblestoneMaster", p);
                g.Run("necrodamage " + Xyz(far) + " 200");
                g.Run("necrodamage " + Xyz(near) + " 200");
                g.Run("necrodamage " + Xyz(lacking) + " 400");
                Link(u, "from", At(1, 28));
                // A zone side of 11 gives 11 × 11 = 121 cells, matching "курсор 121" in the status
                // once the pass is done.
                g.Run("necrourn " + Xyz(u) + " size 11");
                g.Run("necrourn " + Xyz(u) + " contents");
                // Opens the zone window and presses sector button s0; the status later shows one
                // sector as "-", and far, in that sector, keeps its damage.
                P.PlayerUI.xui.GetWindowByType<XUiC_NecroUrnZone>().GetChildById("s0").Pressed();
                g.Run("necrourn " + Xyz(u) + " run");
                g.Frames(25f);
                // The 400-damage block used both cobblestones and was mended, so near still has
                // 200 and the chest is empty.
                Assert.Equal((200, 200, 0, 0), (W.GetBlock(far).damage, W.GetBlock(near).damage, W.GetBlock(lacking).damage, Count(from, "resourceCobblestones")));
                Assert.Contains("зона 11 идёт нехватка курсор 121 квадраты +++/+++/-++", g.RunText("necrourn " + Xyz(u)));
                XUiController need = P.PlayerUI.xui.GetWindowByType<XUiC_NecroRepairNeed>();
                Assert.True(need.ViewComponent.IsVisible);
                // The need window shows one cobblestone as the amount still lacking for near.
                Assert.Equal(("resourceCobblestones", "1"), (((XUiV_Sprite)need.GetChildById("icon").ViewComponent).SpriteName, ((XUiV_Label)need.GetChildById("count").ViewComponent).Text));
                from.AddItem(Stack("resourceCobblestones", 5));
                // Reads the urn's private _zonePending flag by reflection.
                FieldInfo flying = typeof(TEFeatureCinerarium).GetField("_zonePending", BindingFlags.NonPublic | BindingFlags.Instance);
                // Ticks in 0.05 s steps, at most 100 times (5 s), until the flag turns true.
                for (int i = 0; i < 100 && !(bool)flying.GetValue(urn); i++) g.Frames(0.05f);
                // Stopping and running again starts a new pass, which now finds the added
                // cobblestones and mends near.
                g.Run("necrourn " + Xyz(u) + " stop");
                g.Run("necrourn " + Xyz(u) + " run");
                g.Frames(10f);
                Assert.Equal(0, W.GetBlock(near).damage);
            }
            finally { s.CleanUp(); }
        }

        [Fact]
        public void LootUrnTakesGroundItemsBagsAndSearchableCorpsesRollingTheCorpseBag()
        {
            Vector3i u = At(0, -10), chest = At(2, -10);
            // The skull rolls draw from this private static field, which the test replaces and the
            // finally block resets to null.
            FieldInfo rnd = typeof(NecroSkull).GetField("_rnd", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                // Searches for the smallest seed whose first System.Random draw is below 0.05 and
                // gives that seed to the GameRandom used for the skull roll; the chest must then
                // hold exactly one necroSkull.
                int seed = 0;
                while (new System.Random(seed).NextDouble() >= 0.05) seed++;
                rnd.SetValue(null, new GameRandom(seed));
                s.Urn("necroCinerariumLootSkull", u);
                TEFeatureStorage box = s.Box(chest);
                Link(u, "to", chest);
                // Seven bones on the ground at offset (4, 4) from the urn, plus a bag and a
                // searchable corpse nearby.
                g.Run("necrodrop resourceBone 7 " + Xyz(At(4, -6)));
                g.Run("necrobag " + Xyz(At(-4, -8)));
                g.Run("necrocorpse " + Xyz(At(5, -12)));
                // Time passes before the run command starts the pass.
                g.Frames(2.5f);
                g.Run("necrourn " + Xyz(u) + " run");
                g.Frames(25f);
                // At least 7, since the bag and corpse may add bones of their own.
                Assert.True(Count(box, "resourceBone") >= 7);
                Assert.Equal(1, Count(box, "necroSkull"));
                Assert.True(Count(box, "resourceScrapIron") >= 2);
                // No dropped item may remain in the band around x 1490 to 1510 and z -15 to -5,
                // where the items and corpse were placed.
                Assert.Empty(W.Entities.list.Where(e => !(e is EntityPlayer) && Mathf.Abs(e.position.x - 1500f) < 10f && e.position.z < -5f && e.position.z > -15f).OfType<EntityItem>());
                Assert.Contains("зона 41 ждёт", g.RunText("necrourn " + Xyz(u)));
            }
            finally { rnd.SetValue(null, null); s.CleanUp(); }
        }

        [Fact]
        public void ProspectorBringsOreToItsChestOnAForcedTrip()
        {
            Vector3i u = At(0, -20), chest = At(2, -20);
            try
            {
                s.Urn("necroCinerariumProspectorSkull", u);
                TEFeatureStorage box = s.Box(chest);
                Link(u, "to", chest);
                // Sets scrap iron as the ore the prospector digs for.
                g.Run("necrourn " + Xyz(u) + " sample resourceScrapIron 1");
                g.Frames(2f);
                // The listing prints the urn through Vector3i.ToString, not the Xyz form the
                // commands take.
                Assert.Contains("  " + u + ": Digging, sample resourceScrapIron, trip in ", g.RunText("necroprospector"));
                // Forces the trip at once instead of waiting out the timer shown above.
                g.Run("necroprospector trip");
                g.Frames(6f);
                // A trip brings between 600 and 900 scrap iron.
                Assert.InRange(Count(box, "resourceScrapIron"), 600, 900);
            }
            finally { s.CleanUp(); }
        }

        [Fact]
        public void ThreadKnifeConnectsByClickOrderAndKindWithLimitsRelaysRemovalAndUpkeep()
        {
            Vector3i lg = At(0, 40), wk = At(6, 40), a = At(2, 40), b = At(-2, 40), st = At(6, 43), relay = At(0, 50), far = At(0, 59);
            // Holds a reference to the tooltip list, so Click can read the newest tooltip after
            // each command.
            List<string> shown = GameManager.Tooltips;
            // Button 1 links and button 0 removes; the return value is the tooltip the click
            // produced.
            string Click(int _btn, Vector3i _p) { g.Run("necroclick " + _btn + " " + Xyz(_p)); return shown.Last(); }
            try
            {
                TEFeatureCinerarium l = s.Urn("necroCinerariumLogist", lg), w = s.Urn("necroCinerariumWorker", wk);
                s.Box(a); s.Box(b); s.Box(far);
                s.Place("workbench", st);
                s.Place("necroSkullDecor", relay);
                g.Run("necrohold necroWpnBladeNecroKnifeThread");
                // Stands three blocks south of the urn and looks at chest a.
                P.SetPosition(World.blockToTransformPos(At(0, 37)));
                P.LookAt(World.blockToTransformPos(a) + Vector3.up * 0.5f);
                // Runs the held knife's action 1 with the flag false and then true; afterwards the
                // tooltip must be the start message.
                P.inventory.Execute(1, false);
                P.inventory.Execute(1, true);
                Assert.Equal(Localization.Get("necroThreadStart"), shown.Last());
                // The kind comes from the pair and its order: chest then urn gives from, logist
                // then chest gives to, worker then chest gives out, and station then worker gives
                // station.
                Assert.Equal(Localization.Get("necroThreadFrom"), Click(1, lg));
                Click(1, lg);
                Assert.Equal(Localization.Get("necroThreadTo"), Click(1, b));
                Click(1, wk);
                Assert.Equal(Localization.Get("necroThreadOut"), Click(1, a));
                Click(1, st);
                Assert.Equal(Localization.Get("necroThreadStation"), Click(1, wk));
                Click(1, far);
                // The far chest is 19 blocks from the logist along z, too long for a direct
                // thread.
                Assert.Equal(Localization.Get("necroThreadTooFar"), Click(1, lg));
                Click(1, far);
                // Through the skull relay, 10 blocks from the logist and 9 from far, the same link
                // is accepted.
                Click(1, relay);
                Assert.Equal(Localization.Get("necroThreadFrom"), Click(1, lg));
                Assert.Equal(new[] { a, far }, l.ThreadFrom);
                Assert.Equal(new[] { a, st }, w.ThreadOut);
                Assert.Equal(b, l.ThreadTo);
                // Index 1 of FromVia belongs to the far thread and holds only the relay.
                Assert.Equal(relay, l.FromVia[1].Single());
                // Adds six more from threads, bringing the list to eight, so the next one is
                // refused with the limit message.
                for (int i = 0; i < 6; i++) l.AddThreadFrom(At(-10, i));
                Click(1, b);
                Assert.Equal(Localization.Get("necroThreadLimit"), Click(1, lg));
                Assert.Equal(Localization.Get("necroThreadRemoved"), Click(0, b));
                Assert.False(l.HasThreadTo);
                W.SetBlockRPC(relay, BlockValue.Air);
                W.SetBlockRPC(st, BlockValue.Air);
                // After the relay and workbench are removed, upkeep drops far, st and the six
                // added threads, whose ends have no chest.
                g.Frames(2.2f);
                Assert.Equal(new[] { a }, l.ThreadFrom);
                Assert.Equal(new[] { a }, w.ThreadOut);
                // Button 0 on the urn clears its remaining from thread.
                Assert.Equal(Localization.Get("necroThreadRemoved"), Click(0, lg));
                Assert.Empty(l.ThreadFrom);
                // Puts a plain knife with 37 wear in the held slot; converting it must keep that
                // wear on the thread knife.
                P.inventory.SetItem(P.inventory.holdingItemIdx, new ItemStack(new ItemValue(ItemClass.GetItem(CinerariumThreads.KnifeName).type) { UseTimes = 37f }, 1));
                CinerariumThreads.Convert(P, CinerariumThreads.ThreadKnifeName);
                Assert.Equal((CinerariumThreads.ThreadKnifeName, 37f), (P.inventory.holdingItem.Name, P.inventory.holdingItemItemValue.UseTimes));
            }
            finally { CinerariumThreads.Cancel(); s.CleanUp(); }
        }

        [Fact]
        public void SpiritSpawnsFromThePlaceholderAndItsFlightPacesTheStepWhileNecrogenieTunesIt()
        {
            GameObject model = new GameObject("urnModel");
            try
            {
                // Spawns the spirit under a bare GameObject that stands in for the urn model.
                GameObject spirit = CinerariumGenie.Spawn(model.transform, 0f, 0);
                CinerariumGenieMotion m = spirit.GetComponent<CinerariumGenieMotion>();
                Renderer body = new GameObject("body").AddComponent<MeshRenderer>();
                body.transform.SetParent(spirit.transform, false);
                // The body gets a ghosted "skin" material, which the end of the test checks is
                // restored.
                body.sharedMaterials = new[] { CinerariumGenie.Ghost(new Material(Shader.Find("Standard")) { name = "skin" }) };
                // A single waypoint must yield a positive flight time.
                Assert.True(m.Visit(new List<(Vector3, Vector3, bool)> { (new Vector3(3f, 0f, 0f), new Vector3(3f, 0f, 1f), true) }) > 0f);
                Vector3i u = At(0, 70), a = At(2, 70), b = At(-2, 70);
                s.Urn("necroCinerariumLogistSkull", u);
                TEFeatureStorage to = s.Box(b);
                s.Box(a, "resourceClayLump", 3);
                Link(u, "from", a);
                Link(u, "to", b);
                // After 0.3 s the spirit exists and the step is still waiting on its flight, so no
                // clay has moved yet.
                g.Frames(0.3f);
                Assert.Contains("дух True", g.RunText("necrourn " + Xyz(u)));
                Assert.Contains("дело ждёт True (через ", g.RunText("necrourn " + Xyz(u)));
                Assert.Equal(0, Count(to, "resourceClayLump"));
                g.Frames(6f);
                Assert.Equal(3, Count(to, "resourceClayLump"));
                // Changes the vertical offset; the finally block sets CinerariumGenie.OffsetY back
                // to -0.15 and shows the spirit again.
                Assert.StartsWith("necrogenie: y 0.30, fwd", g.RunText("necrogenie y 0.3"));
                Assert.Contains(", HIDDEN;", g.RunText("necrogenie hide"));
                Assert.Equal("necrogenie: unknown 'zz' - see 'help necrogenie'", g.RunText("necrogenie zz 1"));
                // Breaks the body's shader while the spirit is stuck; after 5.1 s the renderer
                // must carry a material named skin_ghost again.
                m.SetStuck(true);
                body.sharedMaterial.shader = null;
                g.Frames(5.1f);
                m.SetStuck(false);
                Assert.Equal("skin_ghost", body.sharedMaterial.name);
            }
            finally
            {
                g.Run("necrogenie show");
                CinerariumGenie.OffsetY = -0.15f;
                Object.Destroy(model);
                s.CleanUp();
            }
        }

        [Theory]
        [InlineData("group none", "GroupMask", 0u)]
        [InlineData("size 21", "ZoneSide", 21)]
        [InlineData("sectors -5", "ZoneOff", 5)]
        [InlineData("skull 1", "HasSkull", true)]
        [InlineData("sample resourceCoal 2", "Sample", "resourceCoal")]
        [InlineData("from 1502 61 80", "ThreadFrom", 2)]
        [InlineData("clear", "ThreadFrom", 0)]
        public void NecrournFormsChangeTheUrn(string _form, string _field, object _value)
        {
            Vector3i u = At(0, 80);
            try
            {
                TEFeatureCinerarium urn = s.Urn("necroCinerariumRepair", u);
                urn.AddThreadFrom(At(5, 80));
                Assert.StartsWith("necrourn: " + u + " necroCinerariumRepair", g.RunText("necrourn " + Xyz(u) + " " + _form));
                // ThreadFrom and Sample are read through their own members; every other name is a
                // public field read by reflection.
                object v = _field == "ThreadFrom" ? urn.ThreadFrom.Count : _field == "Sample" ? urn.Sample.itemValue.ItemClass.Name : typeof(TEFeatureCinerarium).GetField(_field).GetValue(urn);
                // Comparing through ToString lets uint, int, bool and string rows share one
                // assertion; for example, "from" adds a second thread to the one added earlier,
                // giving 2.
                Assert.Equal(_value.ToString(), v.ToString());
            }
            finally { s.CleanUp(); }
        }

        [Theory]
        [InlineData("necrourn x", "necrourn: ошибка - ")]
        [InlineData("necrourn 1500 61 99", "necrourn: нет урны в 1500, 61, 99")]
        [InlineData("necrourn budget 12", "necrourn budget: за ")]
        [InlineData("necrobox 1 2", "necrobox: ошибка - ")]
        [InlineData("necrobox 1500 61 99", "necrobox: нет хранилища в 1500, 61, 99")]
        [InlineData("necrostation 1 2", "necrostation: ошибка - ")]
        [InlineData("necrostation 1500 61 99", "necrostation: нет станции")]
        [InlineData("necrourn 1500 61 90 probe", "necrourn: 1500, 61, 90 коллекторов 0, станций 0, ящиков 1, сумка True, спелых 0, пустых клеток 23; шаг: нечего делать")]
        public void DevCommandsPrintTheirResultOrTheError(string _line, string _start)
        {
            try
            {
                // Both At(0, 90) and the probe row resolve to 1500 61 90, and the chest one block
                // east is the one box the probe counts.
                s.Urn("necroCinerarium", At(0, 90));
                s.Box(At(1, 90));
                // One row runs the budget form, and the finally block sets
                // CinerariumLoad.StepsPerSecond back to 30 after every row.
                Assert.StartsWith(_start, g.RunText(_line));
            }
            finally { CinerariumLoad.StepsPerSecond = 30f; s.CleanUp(); }
        }

        [Fact]
        public void NecroboxFillsAddsAndClearsAChest()
        {
            Vector3i b = At(0, 95);
            try
            {
                s.Box(b, "resourceWood", 10);
                // The add form prints the chest's whole content after adding.
                Assert.Equal("necrobox: " + b + ": resourceWoodx10 resourceClayLumpx3", g.RunText("necrobox " + Xyz(b) + " add resourceClayLump 3"));
                // Fill puts resourceRockSmall stacks of 1000 into the free slots, 16 of them here.
                Assert.Equal(16, g.RunText("necrobox " + Xyz(b) + " fill resourceRockSmall").Split(' ').Count(w => w == "resourceRockSmallx1000"));
                // Adding 1000 wood to the filled chest reports 10 that did not fit, on the first
                // output line.
                Assert.Equal("necrobox: не влезло 10", g.Run("necrobox " + Xyz(b) + " add resourceWood 1000")[0]);
                // Clear leaves the listing empty after the colon.
                Assert.Equal("necrobox: " + b + ":", g.RunText("necrobox " + Xyz(b) + " clear"));
            }
            finally { s.CleanUp(); }
        }
    }
}
