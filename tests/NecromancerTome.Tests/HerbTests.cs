/*
 * Drives the mod through the shared game fixture. Tests place plants, ossuaries and corpses next
 * to the local player, run console commands and advance frames, then check blocks, bags, windows,
 * custom variables and printed text. Each group parks the player at its own x, so placed blocks
 * from one group never sit near another. The world, player and settings persist across the
 * collection, so each test puts back what it changed in finally. Console output is compared
 * verbatim, which makes the printed strings part of what these tests pin down.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace NecromancerTome.Tests
{
    /// <summary>Herbalist, geo ossuary, searchable corpses, view camera (area H, around x = 7000).</summary>
    [Collection("Game")]
    public class HerbTests
    {
        /// <summary>
        /// One fixture instance serves every test in the Game collection, so anything a test leaves
        /// behind is seen by the next.
        /// </summary>
        private readonly GameFixture g;
        public HerbTests(GameFixture _g) { g = _g; }

        /// <summary>
        /// Puts the player at the centre of column x, one block above ground, with rotation zero so
        /// offsets along +z are in front. Both the bag and the toolbelt are emptied, so item counts
        /// start from zero.
        /// </summary>
        private EntityPlayerLocal At(float _x)
        {
            EntityPlayerLocal p = g.Player;
            p.SetPosition(new Vector3(_x + 0.5f, World.GroundY + 1, 0.5f));
            p.rotation = Vector3.zero;
            p.bag.Clear();
            for (int i = 0; i < p.inventory.SlotCount; i++) p.inventory.SetItem(i, ItemStack.Empty.Clone());
            return p;
        }

        /// <summary>
        /// The tests add this to the bag to give the player the herbalist mod, which the status
        /// line and the vault panel react to.
        /// </summary>
        private static ItemStack Bracelet()
        {
            ItemValue b = ItemClass.GetItem(HerbalistSpirit.BraceletName);
            b.modifications = new[] { ItemClass.GetItem(HerbalistSpirit.ModName) };
            return new ItemStack(b, 1);
        }

        /// <summary>
        /// Counts only the bag, so the bag-full test checks the toolbelt separately.
        /// </summary>
        private static int Corn(EntityPlayerLocal _p) { return _p.bag.GetItemCount(ItemClass.GetItem("foodCropCorn")); }

        /// <summary>Corn selected only, wisp without fade; undone by Done.</summary>
        private void Herbalist(EntityPlayerLocal _p)
        {
            // The cat command toggles a category, so clearing with none first makes corn the only
            // selected one, whatever was selected before.
            g.Run("necroherb cat none");
            g.Run("necroherb cat corn");
            g.Run("necroherb fade 0");
            _p.bag.AddItem(Bracelet());
        }

        /// <summary>
        /// Puts back the defaults other tests expect: placed cells become air, the bag is emptied,
        /// the mask returns to fibers only and fade to 0.25. It then runs one more second of
        /// frames.
        /// </summary>
        private void Done(EntityPlayerLocal _p, params Vector3i[] _cells)
        {
            foreach (Vector3i c in _cells) g.Place("air", c);
            _p.bag.Clear();
            g.Run("necroherb cat none");
            g.Run("necroherb cat fibers");
            g.Run("necroherb fade 0.25");
            g.Frames(1f);
        }

        [Fact]
        public void HerbalistHarvestsTheNearestSelectedPlantIntoTheBagAndReplantsOneSeed()
        {
            EntityPlayerLocal p = At(7000);
            Vector3i near = g.Cell(4, 0), far = g.Cell(-8, 5), potato = g.Cell(3, 1);
            try
            {
                g.Place("plantedCorn3Harvest", near);
                g.Place("plantedCorn3Harvest", far);
                g.Place("plantedPotato3Harvest", potato);
                Herbalist(p);
                // The probe lists only selected plants, nearest first, so the potato is absent.
                // Distances follow the offsets: (4, 0) gives 4, and (-8, 5) gives sqrt(64 + 25) =
                // 9.43, printed as 9.4.
                Assert.Equal(new[] { "  plantedCorn3Harvest " + near + " - 4 м", "  plantedCorn3Harvest " + far + " - 9.4 м" }, g.Run("necroherb probe"));
                // Polls in 0.05 s steps, at most 100 of them (5 s), until the first harvest lands.
                for (int i = 0; i < 100 && Corn(p) == 0; i++) g.Frames(0.05f);
                // One harvest yields 2 corn and takes only the nearer plant. That plant is
                // replanted at stage 1, while the farther one is still ripe.
                Assert.Equal(2, Corn(p));
                Assert.Equal("plantedCorn1", p.world.GetBlock(near).Block.GetBlockName());
                Assert.Equal("plantedCorn3Harvest", p.world.GetBlock(far).Block.GetBlockName());
                g.Frames(3f);
                // Three more seconds bring the total to 4, which fits the second corn plant also
                // being harvested. The potato stays untouched because its category is not
                // selected.
                Assert.Equal(4, Corn(p));
                Assert.Equal("plantedPotato3Harvest", p.world.GetBlock(potato).Block.GetBlockName());
                // Matched by prefix, so only the leading fields are pinned: on/off, radius 30,
                // tide, mod presence and wisp state.
                Assert.StartsWith("necroherb: вкл, радиус 30, прилив нет, мод у игрока есть, огонёк спит", g.RunText("necroherb"));
            }
            finally { Done(p, near, far, potato); }
        }

        [Fact]
        public void HerbalistLeavesAPlantInsideATraderArea()
        {
            EntityPlayerLocal p = At(7000);
            Vector3i inside = g.Cell(4, 0), outside = g.Cell(-8, 5);
            // A 3-block cube centred on the inside cell covers 1.5 blocks each way. The outside
            // plant at (-8, 5) lies well beyond it.
            Bounds trader = new Bounds(inside, Vector3.one * 3f);
            try
            {
                g.Place("plantedCorn3Harvest", inside);
                g.Place("plantedCorn3Harvest", outside);
                p.world.TraderAreas.Add(trader);
                Herbalist(p);
                for (int i = 0; i < 100 && Corn(p) == 0; i++) g.Frames(0.05f);
                // Waiting until corn arrives proves the spirit was active. By then the plant
                // inside the trader area is still ripe and only the outside one has been
                // replanted.
                Assert.Equal(("plantedCorn3Harvest", "plantedCorn1"), (p.world.GetBlock(inside).Block.GetBlockName(), p.world.GetBlock(outside).Block.GetBlockName()));
            }
            finally { p.world.TraderAreas.Remove(trader); Done(p, inside, outside); }
        }

        [Fact]
        public void HerbalistWaitsWithTheBagFullHintAndHarvestsOnceThereIsRoom()
        {
            EntityPlayerLocal p = At(7000);
            Vector3i corn = g.Cell(4, 0);
            try
            {
                g.Place("plantedCorn3Harvest", corn);
                Herbalist(p);
                ItemStack bone = new ItemStack(ItemClass.GetItem("resourceBone"), ItemClass.GetItem("resourceBone").ItemClass.MaxCount);
                // Starts at 1, so slot 0, where the bracelet landed in the cleared bag, is kept.
                // Every other bag slot and every toolbelt slot gets a full bone stack, leaving no
                // room for corn.
                for (int i = 1; i < p.bag.SlotCount; i++) p.bag.SetSlot(i, bone.Clone());
                for (int i = 0; i < p.inventory.SlotCount; i++) p.inventory.SetItem(i, bone);
                // Cleared so the Contains check below sees only hints raised during this wait.
                GameManager.Tooltips.Clear();
                g.Frames(3f);
                Assert.Contains(Localization.Get("necroHerbBagFull"), GameManager.Tooltips);
                Assert.Contains("огонёк ждёт места", g.RunText("necroherb"));
                Assert.Equal("plantedCorn3Harvest", p.world.GetBlock(corn).Block.GetBlockName());
                // Freeing one toolbelt slot is enough. Within 0.6 s the waiting wisp harvests and
                // the 2 corn go into the toolbelt, since the bag is still full.
                p.inventory.SetItem(3, ItemStack.Empty.Clone());
                g.Frames(0.6f);
                Assert.Equal(2, p.inventory.GetItemCount(ItemClass.GetItem("foodCropCorn")));
                Assert.Equal("plantedCorn1", p.world.GetBlock(corn).Block.GetBlockName());
            }
            finally { Done(p, corn); }
        }

        [Fact]
        public void HerbCategoriesToggleTheMaskAndSaveItPlusOneInTheCvar()
        {
            EntityPlayerLocal p = g.Player;
            try
            {
                Assert.Equal("necroherb: собирает: ничего", g.RunText("necroherb cat none"));
                // The cvar stores the mask plus one, so an empty mask reads 1.
                Assert.Equal(1f, p.Buffs.GetCustomVar(HerbalistSpirit.MaskCVar));
                g.Run("necroherb cat fibers");
                Assert.Equal("necroherb: собирает: fibers, corn", g.RunText("necroherb cat corn"));
                // Fibers is bit 0 and corn is bit 10, so the cvar holds 1 + (1 + 1024) = 1026.
                Assert.Equal(1f + (1 | 1 << 10), p.Buffs.GetCustomVar(HerbalistSpirit.MaskCVar));
                Assert.Equal("necroherb: собирает: fibers", g.RunText("necroherb cat corn"));
                Assert.Equal("necroherb: нет такой категории: rose (см. help necroherb)", g.RunText("necroherb cat rose"));
                g.Run("necroherb cat all");
                // All stores 32768 = 2^15. Under the plus-one rule that is a mask of 32767, with
                // bits 0 to 14 set.
                Assert.Equal((float)(1 << 15), p.Buffs.GetCustomVar(HerbalistSpirit.MaskCVar));
                // A request of 100 is clamped to 64. A non-number leaves the radius at 64.
                Assert.Equal("necroherb: радиус поиска 64 блоков", g.RunText("necroherb radius 100"));
                Assert.Equal("necroherb: радиус поиска 64 блоков", g.RunText("necroherb radius x"));
                Assert.Equal("necroherb: выключен (до перезапуска)", g.RunText("necroherb off"));
                Assert.StartsWith("necroherb: выкл, радиус 64", g.RunText("necroherb"));
            }
            finally { g.Run("necroherb on"); g.Run("necroherb radius 30"); g.Run("necroherb cat none"); g.Run("necroherb cat fibers"); }
        }

        [Fact]
        public void HerbPanelShowsInTheOpenVaultWindowWithTheHerbAndAClickTogglesItsCategory()
        {
            EntityPlayerLocal p = At(7000);
            XUi xui = p.PlayerUI.xui;
            XUiC_NecroHerbPanel panel = xui.GetWindowByType<XUiC_NecroHerbPanel>();
            XUiView scroll = xui.GetWindowByType<XUiC_BagStorageWindowGroup>().GetChildById("scroll").ViewComponent;
            // Opens the mod's storage window on a throwaway 9-by-1 bag tagged vault. No real
            // container backs it.
            void Open() { XUiC_BagStorageWindowGroup.Open(xui, p, new Bag(new Vector2i(9, 1)), null, "vault", null, null); }
            void Close() { p.PlayerUI.windowManager.Close(XUiC_BagStorageWindowGroup.ID); }
            try
            {
                Open();
                Assert.True(HerbalistWindow.VaultOpen);
                // VaultOpen tracks the window even without the bracelet, but the panel stays
                // hidden until the mod is present.
                Assert.False(panel.ViewComponent.IsVisible);
                Close();
                Assert.False(HerbalistWindow.VaultOpen);
                p.bag.AddItem(Bracelet());
                Open();
                Assert.True(panel.ViewComponent.IsVisible);
                // With the panel shown, the scroll area shrinks from 600x500 to 600x340, giving up
                // 160 in height.
                Assert.Equal(new Vector2i(600, 340), scroll.Size);
                // Button g10 matches mask bit 10 (corn). It writes the same mask and cvar as the
                // console command, so the two views stay in step.
                panel.GetChildById("g10").Pressed();
                Assert.Equal("fibers, corn", HerbalistSpirit.MaskNames());
                Assert.Equal(1f + (1 | 1 << 10), p.Buffs.GetCustomVar(HerbalistSpirit.MaskCVar));
                Close();
                Assert.Equal(new Vector2i(600, 500), scroll.Size);
                // With vault scrolling turned off, a later open leaves the scroll area at its full
                // 600x500, even with the bracelet still in the bag.
                Assert.Equal("necrovaultscroll: off", g.RunText("necrovaultscroll off"));
                Open();
                Assert.Equal(new Vector2i(600, 500), scroll.Size);
            }
            finally { Close(); g.Run("necrovaultscroll on"); g.Run("necroherb cat corn"); p.bag.Clear(); }
        }

        // ---------------------------------------------------------------- geo ossuary

        private TileEntityCollector Ossuary(Vector3i _o) { g.Place("necroGeoOssuary", _o); return (TileEntityCollector)g.Game.World.GetTileEntity(_o); }

        /// <summary>
        /// Formats a position as three space-separated numbers, the way the ossuary console
        /// commands take coordinates.
        /// </summary>
        private static string Xyz(Vector3i _o) { return _o.x + " " + _o.y + " " + _o.z; }

        /// <summary>
        /// Renders slots compactly, with - for an empty slot and NamexCount otherwise, so whole
        /// slot arrays compare as one string.
        /// </summary>
        private static string Stacks(ItemStack[] _a) { return string.Join(",", _a.Select(s => s.IsEmpty() ? "-" : s.itemValue.ItemClass.Name + "x" + s.count)); }

        [Fact]
        public void GeoOssuaryPutsFullStacksOfItsSampleUnderARoofAndBurnsTheBloodSphere()
        {
            At(7100);
            // A block three above the ossuary gives it a roof, which the test name says the
            // ossuary needs.
            Vector3i o = g.Cell(3, 3), roof = o + Vector3i.up * 3;
            try
            {
                TileEntityCollector te = Ossuary(o);
                g.Place("cobblestoneMaster", roof);
                Assert.Equal("necroossuary: найдено 1: " + o, g.RunText("necroossuary find 10"));
                // Without a sample and fuel the ossuary is not working.
                Assert.EndsWith("работает False", g.RunText("necroossuary info " + Xyz(o)));
                g.Run("necroossuary put " + Xyz(o) + " mod 2 resourceCoal");
                // Slot numbers in put are one-based: mod 2 fills the second sample position and
                // fuel 1 the first fuel position. Adding fuel makes it report working.
                Assert.Equal("necroossuary " + o + ": образцы [-, resourceCoal x1, -, -]; топливо [resourceBloodSphere x1, -]; хранилище [-, -, -, -, -, -]; работает True",
                    g.RunText("necroossuary put " + Xyz(o) + " fuel 1 resourceBloodSphere"));
                // After about one minute the three storage slots hold three full stacks of 1000
                // coal, and the sphere shows 150 uses.
                g.Frames(60.2f);
                Assert.Equal("resourceCoalx1000,resourceCoalx1000,resourceCoalx1000,-,-,-", Stacks(te.Items));
                Assert.Equal(150f, te.FuelSlots[0].itemValue.UseTimes);
            }
            finally { g.Run("necroossuary remove " + Xyz(o)); g.Place("air", roof); }
        }

        [Theory]
        [InlineData("resourceBone", 0, 0f, "-,-,-,-,-,-")]
        [InlineData("resourceRockSmall", 0, 150f, "resourceRockSmallx1000,resourceRockSmallx1000,resourceRockSmallx1000,-,-,-")]
        [InlineData("resourceOilShale", 450, -1f, "resourceOilShalex1000,resourceOilShalex1000,resourceOilShalex1000,-,-,-")]
        public void GeoOssuarySampleSlotNeedsOneOfTheResourcesAndTheSphereGoesAtItsMax(string _sample, int _used, float _usedAfter, string _items)
        {
            At(7100);
            Vector3i o = g.Cell(3, 3);
            try
            {
                TileEntityCollector te = Ossuary(o);
                te.ModSlots[0] = new ItemStack(ItemClass.GetItem(_sample), 1);
                ItemValue sphere = ItemClass.GetItem("resourceBloodSphere");
                sphere.UseTimes = _used;
                te.FuelSlots[0] = new ItemStack(sphere, 1);
                g.Frames(60.2f);
                Assert.Equal(_items, Stacks(te.Items));
                // -1 stands for an emptied fuel slot, so one InlineData column covers both
                // outcomes.
                Assert.Equal(_usedAfter, te.FuelSlots[0].IsEmpty() ? -1f : te.FuelSlots[0].itemValue.UseTimes);
            }
            finally { g.Run("necroossuary remove " + Xyz(o)); }
        }

        [Fact]
        public void GeoOssuaryBurnsNothingWithABloodStoneAndMovesHiddenSlotsToStorage()
        {
            At(7100);
            Vector3i o = g.Cell(3, 3);
            try
            {
                TileEntityCollector te = Ossuary(o);
                // Mod 3 is the third sample position and stays. Mod 4 and fuel 2 lie outside the
                // slots the window shows (three samples, fuel slot zero), so within one tick their
                // items move into storage.
                g.Run("necroossuary put " + Xyz(o) + " mod 3 resourceScrapIron");
                g.Run("necroossuary put " + Xyz(o) + " mod 4 resourceCoal");
                g.Run("necroossuary put " + Xyz(o) + " fuel 2 resourceBloodStone 3");
                g.Frames(0.1f);
                Assert.Equal("-,-,resourceScrapIronx1,-", Stacks(te.ModSlots));
                Assert.Equal("resourceCoalx1,resourceBloodStonex3,-,-,-,-", Stacks(te.Items));
                Assert.Equal("-,-", Stacks(te.FuelSlots));
                // A blood stone in the first fuel slot powers the run: three scrap stacks fill the
                // free storage slots and the stone is still there afterwards.
                te.FuelSlots[0] = new ItemStack(ItemClass.GetItem("resourceBloodStone"), 1);
                g.Frames(60.2f);
                Assert.Equal("resourceCoalx1,resourceBloodStonex3,resourceScrapIronx1000,resourceScrapIronx1000,resourceScrapIronx1000,-", Stacks(te.Items));
                Assert.Equal("resourceBloodStonex1,-", Stacks(te.FuelSlots));
            }
            finally { g.Run("necroossuary remove " + Xyz(o)); }
        }

        [Fact]
        public void GeoOssuaryWindowKeepsThreeResourceSampleSlotsAndFuelSlotZero()
        {
            EntityPlayerLocal p = At(7100);
            Vector3i o = g.Cell(3, 3);
            try
            {
                TileEntityCollector te = Ossuary(o);
                Assert.Equal("necroossuary: открыть " + o + " - True", g.RunText("necroossuary open " + Xyz(o)));
                XUiC_CollectorWindowGroup w = p.PlayerUI.xui.GetWindowByType<XUiC_CollectorWindowGroup>();
                g.Frames(0.1f);
                XUiC_DewCollectorModGrid mods = w.GetChildByType<XUiC_DewCollectorModGrid>();
                XUiC_CollectorFuelGrid fuel = w.GetChildByType<XUiC_CollectorFuelGrid>();
                // Only the first three of six sample controllers are visible, and only the first
                // of three fuel controllers.
                Assert.Equal(new[] { true, true, true, false, false, false }, mods.itemControllers.Select(c => c.ViewComponent.IsVisible));
                XUiC_RequiredItemStack slot = (XUiC_RequiredItemStack)mods.itemControllers[0];
                // The shown sample slot accepts exactly GeoOssuary.ResourceNames, in that order,
                // and holds one item.
                Assert.Equal(GeoOssuary.ResourceNames, slot.AllowedItemClasses.Select(c => c.Name));
                Assert.Equal(1, slot.OverrideStackCount);
                Assert.Equal(new[] { true, false, false }, fuel.itemControllers.Select(c => c.ViewComponent.IsVisible));
                Assert.Equal(Localization.Get("necroGeoOssuarySamples"), ((XUiV_Label)w.GetChildById("modsHeader").ViewComponent).Text);
                ItemStack stones = new ItemStack(ItemClass.GetItem("resourceBloodStone"), 6);
                // The first 6 stones fit. A second 6 only partly fit: the fuel slot stops at 10,
                // taking 4 and leaving 2. A partial add returns false.
                Assert.True(fuel.TryAddFuel(stones.itemValue.ItemClass, stones));
                stones.count = 6;
                Assert.False(fuel.TryAddFuel(stones.itemValue.ItemClass, stones));
                Assert.Equal(2, stones.count);
                Assert.Equal("resourceBloodStonex10,-", Stacks(te.FuelSlots));
            }
            finally { p.PlayerUI.windowManager.Close(XUiC_CollectorWindowGroup.ID); g.Run("necroossuary remove " + Xyz(o)); }
        }

        [Fact]
        public void GeoOssuaryVisualLightsWhileFuelledAndWorkingAndGlowSettingsPrint()
        {
            EntityPlayerLocal p = At(7100);
            Vector3i o = g.Cell(3, 3);
            Transform model = new GameObject("necroWardPrefab").transform;
            model.position = World.blockToTransformPos(o) - Origin.position;
            foreach (string n in new[] { "body", "lid" }) new GameObject(n).AddComponent<MeshRenderer>().transform.SetParent(model, false);
            foreach (string n in new[] { "glow", "sphere" }) new GameObject(n).transform.SetParent(model, false);
            try
            {
                Assert.Equal("necroossuary: огонёк летает", g.RunText("necroossuary wisp on"));
                // The colour prints as RGBA with three decimals. Alpha is not given and prints as
                // 1.
                Assert.Equal("necroossuary: цвет свечения RGBA(6.000, 1.400, 0.350, 1.000)", g.RunText("necroossuary color 6 1.4 0.35"));
                Assert.Equal("necroossuary: пульсация 0.3, скорость 1.6", g.RunText("necroossuary pulse 0.3 1.6"));
                TileEntityCollector te = Ossuary(o);
                BlockValue bv = p.world.GetBlock(o);
                // Calling the block's transform hook by hand attaches OssuaryVisual to the model
                // and records the block position.
                bv.Block.OnBlockEntityTransformBeforeActivated(p.world, o, bv, new BlockEntityData { pos = o, blockValue = bv, bHasTransform = true, transform = model });
                Assert.Equal(o, model.GetComponent<OssuaryVisual>().Pos);
                te.ModSlots[0] = new ItemStack(ItemClass.GetItem("resourceCoal"), 1);
                te.FuelSlots[0] = new ItemStack(ItemClass.GetItem("resourceBloodStone"), 1);
                // After six seconds with a sample and fuel, glow and sphere are active, and a wisp
                // child has been created under the model.
                g.Frames(6f);
                Assert.True(model.Find("glow").gameObject.activeSelf && model.Find("sphere").gameObject.activeSelf);
                Assert.NotNull(model.Find("NecroOssuaryWisp"));
                te.ModSlots[0] = ItemStack.Empty.Clone();
                // With the sample removed, the glow goes out within 0.6 s, but the sphere stays on
                // while fuel remains.
                g.Frames(0.6f);
                Assert.False(model.Find("glow").gameObject.activeSelf);
                Assert.True(model.Find("sphere").gameObject.activeSelf);
                Assert.Equal("necroossuary: сфера и свечение по работе выключены (модель как в префабе)", g.RunText("necroossuary off"));
            }
            finally { g.Run("necroossuary on"); Object.Destroy(model.gameObject); g.Run("necroossuary remove " + Xyz(o)); }
        }

        // ---------------------------------------------------------------- corpses

        [Fact]
        public void MarkedCorpseOffersSearchOpensItsLootOnceAndIsRemovedWhenEmptied()
        {
            EntityPlayerLocal p = At(7200);
            Vector3i c = g.Cell(0, 2);
            // A snapshot of the entities before the test, so finally removes only what the test
            // spawned.
            Entity[] had = p.world.Entities.list.ToArray();
            // The command prints the new entity id as its second word.
            int id = int.Parse(g.RunText("necrocorpse " + Xyz(c)).Split(' ')[1]);
            // Waited so the spawned body is dead and marked searchable before the checks.
            g.Frames(2.2f);
            EntityAlive z = (EntityAlive)p.world.GetEntity(id);
            GUIWindowManager wm = p.PlayerUI.windowManager;
            try
            {
                Assert.True(z.IsDead() && CorpseLoot.IsSearchable(z));
                EntityActivationCommand search = z.GetActivationCommands(c, p).Single(a => a.commandId == "search");
                Assert.True(search.enabled);
                string name = Localization.Get(z.LocalizedEntityName);
                // The prompt prefixes two activate bindings to Search and the localized entity
                // name.
                Assert.Equal("[action:Activate][action:Activate] Search " + name, z.GetActivationText(p.world, c, BlockValue.Air, p));
                z.OnEntityActivated(search, c, p);
                Assert.True(wm.IsWindowOpen(XUiC_BagStorageWindowGroup.ID));
                // The corpse stays locked while its loot window is open, and closing the window
                // releases it.
                Assert.True(LockManager.Instance.IsLockedServer(z, 0));
                ItemStack[] first = z.bag.GetSlots().Select(s => s.Clone()).ToArray();
                Assert.Contains(first, s => !s.IsEmpty());
                // The window shows exactly the corpse's bag, slot for slot.
                Assert.Equal(Stacks(first), Stacks(g.StorageSlots().Select(s => s.ItemStack).ToArray()));
                Assert.EndsWith("(searched)", z.GetActivationText(p.world, c, BlockValue.Air, p));
                wm.Close(XUiC_BagStorageWindowGroup.ID);
                Assert.False(LockManager.Instance.IsLockedServer(z, 0));
                // A second search reopens the same contents. Loot is not rolled again.
                z.OnEntityActivated(search, c, p);
                Assert.Equal(Stacks(first), Stacks(z.bag.GetSlots()));
                // Clicking each shown slot lifts its stack, and the inventory must accept all of
                // it.
                foreach (XUiC_ItemStack s in g.StorageSlots()) Assert.True(p.PlayerUI.xui.PlayerInventory.AddItem(s.Click(ItemStack.Empty)));
                Assert.True(z.bag.IsEmpty());
                g.Frames(1.1f);
                // An emptied corpse remains while its window is still open, showing as empty. It
                // is removed only after the window closes and a further second passes.
                Assert.NotNull(p.world.GetEntity(id));
                Assert.EndsWith("(empty)", z.GetActivationText(p.world, c, BlockValue.Air, p));
                wm.Close(XUiC_BagStorageWindowGroup.ID);
                g.Frames(1.1f);
                Assert.Null(p.world.GetEntity(id));
            }
            finally { wm.Close(XUiC_BagStorageWindowGroup.ID); foreach (Entity e in p.world.Entities.list.Except(had).ToArray()) p.world.RemoveEntity(e.entityId, EnumRemoveEntityReason.Despawned); }
        }

        [Fact]
        public void AVictimDroppingItsBagSpawnsTheVictimLootContainerAboveIt()
        {
            At(7200);
            EntityAlive z = g.Spawn<EntityAlive>("zombieArlene", new Vector3(0f, 0f, 3f));
            int before = g.Game.World.Entities.list.Count;
            // The victim buff is what makes DropBagServer spawn the victim loot container.
            z.Buffs.AddBuff(Patch_Entity_DropBagServer_VictimBag.VictimBuffName);
            z.DropBagServer();
            // Takes the last entity, which assumes a newly spawned entity is appended at the end
            // of the list.
            Entity bag = g.Game.World.Entities.list.Last();
            try
            {
                Assert.Equal(before + 1, g.Game.World.Entities.list.Count);
                Assert.Equal("EntityLootContainerVictim", EntityClass.list[bag.entityClass].entityClassName);
                // The container appears 0.9 above the victim, checked to three decimal places.
                Assert.Equal(z.position.y + 0.9f, bag.position.y, 3);
            }
            finally { g.Game.World.RemoveEntity(bag.entityId, EnumRemoveEntityReason.Despawned); g.Game.World.RemoveEntity(z.entityId, EnumRemoveEntityReason.Despawned); }
        }

        // ---------------------------------------------------------------- view camera

        [Fact]
        public void ViewPrintsItsStateAndWhileFreeThePlayerDoesNotMove()
        {
            EntityPlayerLocal p = At(7300);
            Vector3 start = p.position;
            try
            {
                // Turning the view on prints the defaults: around 150, height 10, distance 0.6.
                Assert.Equal("осмотр включён: вокруг 150, высота 10, расстояние 0.6", g.RunText("necroview on"));
                Assert.Equal("вокруг 10, высота 20, расстояние 1", g.RunText("necroview set 10 20 1"));
                Assert.Equal("мышь крутит персонажа, облёт - цифровой блок", g.RunText("necroview mouse off"));
                Assert.StartsWith("вне тела: WASD", g.RunText("necroview free"));
                Assert.True(NecroView.Free);
                // Forward input is held. In free mode the camera moves but the player must stay at
                // the start position.
                p.playerInput.Move.Y = 1f;
                g.Frames(0.5f);
                Assert.Equal(start, p.position);
                Assert.Equal("осмотр выключен", g.RunText("necroview off"));
                g.Frames(0.5f);
                // With the view off, the same input moves the player more than one block along +z
                // in half a second.
                Assert.True(p.position.z > start.z + 1f);
            }
            finally { p.playerInput.Move.Y = 0f; g.Run("necroview off"); g.Run("necroview mouse on"); }
        }
    }
}
