/*
 * Drives the mod's gameplay features through the shared GameFixture and checks both the replies
 * and the resulting world and player state. The features covered are the game-version guard, the
 * necrogrow command, rabbit grabbing and sack eating, necroburst, cardboard-box pickup and
 * CinerariumGroups. Each test restores any global switch, file or window it changes in a finally
 * block, because the same fixture state is seen by the other tests in the "Game" collection.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace NecromancerTome.Tests
{
    /// <summary>
    /// xUnit gives every class in the "Game" collection the same GameFixture instance and never
    /// runs those classes in parallel. That is why state left behind here would leak into DevTests.
    /// </summary>
    [Collection("Game")]
    public class DataJobTests
    {
        private readonly GameFixture g;
        public DataJobTests(GameFixture _g) { g = _g; }

        /// <summary>
        /// Uses reflection to set GameVersionGuard's private static field "supported" to null. The
        /// test calls this before each OpenMainMenu and again in finally, so every main-menu
        /// opening makes the guard decide afresh rather than keep an earlier answer.
        /// </summary>
        private static void ResetVersionCheck() { typeof(GameVersionGuard).GetField("supported", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null); }

        [Fact]
        public void VersionGuardShowsNothingOnTheSupportedVersionAndTheQuitBoxWhenForced()
        {
            GameManager gm = g.Game;
            // An empty file with this name in the mod's folder is what flips the guard; its
            // content is never read. The finally block deletes it so later tests see the normal,
            // supported case.
            string force = Path.Combine(ModEntry.Instance.Path, "FORCE_VERSION_GUARD");
            try
            {
                ResetVersionCheck();
                gm.OpenMainMenu();
                Assert.False(gm.MenuUI.windowManager.IsWindowOpen(XUiC_MessageBoxWindowGroup.ID));
                File.WriteAllText(force, "");
                ResetVersionCheck();
                gm.OpenMainMenu();
                Assert.True(gm.MenuUI.windowManager.IsWindowOpen(XUiC_MessageBoxWindowGroup.ID));
                XUiC_MessageBoxWindowGroup box = gm.MenuUI.xui.GetWindowByType<XUiC_MessageBoxWindowGroup>();
                Assert.Equal(Localization.Get("necroVersionGuardTitle"), box.Title);
                // The expected text fills the localized template's three placeholders in order:
                // two fixed strings, then the running game's long version without the build. This
                // must match exactly what the guard passes to string.Format.
                Assert.Equal(string.Format(Localization.Get("necroVersionGuardText"), "1.0.0", "3.4", Constants.cVersionInformation.LongStringNoBuild), box.Text);
                // In this stub, Press closes the box before running the button's action. Here the
                // first button's action is expected to set Application.isQuitting, which the
                // finally block clears again for the shared fixture.
                box.Buttons[0].Press();
                Assert.True(Application.isQuitting);
            }
            finally
            {
                File.Delete(force);
                ResetVersionCheck();
                Application.isQuitting = false;
                gm.MenuUI.windowManager.Close(XUiC_MessageBoxWindowGroup.ID);
            }
        }

        [Fact]
        public void GrowAdvancesGrowingPlantsNearThePlayerAndCountsThem()
        {
            g.Player.SetPosition(new Vector3(200.5f, World.GroundY + 1, 0.5f));
            // The first run, made before any plant is placed, pins the empty case to zero plants
            // and zero stages. The later run with the same "8 2" arguments must then count exactly
            // the two plants placed at cells inside that radius.
            Assert.Equal("necrogrow: 0 growing plant(s) within 8, 0 stage(s) advanced", g.RunText("necrogrow 8 2"));
            Vector3i a = g.Cell(2, 0), b = g.Cell(-3, 1);
            g.Place("plantedCorn1", a);
            g.Place("plantedPotato1", b);
            Assert.Equal("necrogrow: 2 growing plant(s) within 8, 2 stage(s) advanced", g.RunText("necrogrow 8 2"));
            Assert.Equal("plantedCorn3Harvest", g.Game.World.GetBlock(a).Block.GetBlockName());
            Assert.Equal("plantedPotato3Harvest", g.Game.World.GetBlock(b).Block.GetBlockName());
        }

        [Fact]
        public void GrabbingARabbitBagsASackAndEatingTheSackGivesMeatLeatherAndBone()
        {
            EntityPlayerLocal p = g.Player;
            // The bag is cleared so the sack count after the grab starts from zero and equals
            // exactly 1.
            p.bag.Clear();
            EntityAlive rabbit = g.Spawn<EntityAlive>("animalRabbit", new Vector3(0f, 0f, 2f));
            Assert.Equal(Localization.Get("necroRabbitGrab"), rabbit.GetActivationText(p.world, Vector3i.zero, BlockValue.Air, p));
            rabbit.OnEntityActivated(new EntityActivationCommand("grab", "hand"), Vector3i.zero, p);
            Assert.Null(p.world.GetEntity(rabbit.entityId));
            ItemValue sack = ItemClass.GetItem("necroRabbitSack");
            Assert.Equal(1, p.bag.GetItemCount(sack));

            p.bag.Clear();
            p.inventory.SetItem(0, new ItemStack(sack, 2));
            p.inventory.SetHoldingItemIdx(0);
            // A press and then a release of action 1 eats one of the two sacks. This leaves 1 in
            // the slot and adds 10 raw meat, 2 leather and 5 bone to the bag.
            p.inventory.Execute(1, false);
            p.inventory.Execute(1, true);
            Assert.Equal(1, p.inventory.GetItemCount(sack));
            Assert.Equal(10, p.bag.GetItemCount(ItemClass.GetItem("foodRawMeat")));
            Assert.Equal(2, p.bag.GetItemCount(ItemClass.GetItem("resourceLeather")));
            Assert.Equal(5, p.bag.GetItemCount(ItemClass.GetItem("resourceBone")));

            // release: the last sack lets a rabbit out, a sack animal again by the mod's data
            p.inventory.Execute(0, true);
            Assert.True(p.inventory.GetItem(0).IsEmpty());
            // Last picks the most recently added rabbit in the entity list, which is the one the
            // sack just released.
            EntityAlive freed = p.world.Entities.list.OfType<EntityAlive>().Last(e => e.EntityClass.entityClassName == "animalRabbit");
            Assert.Equal(Localization.Get("necroRabbitGrab"), freed.GetActivationText(p.world, Vector3i.zero, BlockValue.Air, p));
            p.world.RemoveEntity(freed.entityId, EnumRemoveEntityReason.Despawned);
        }

        [Fact]
        public void WithRabbitGrabOffTheSackGoesToTheHandAsVanilla()
        {
            EntityPlayerLocal p = g.Player;
            p.bag.Clear();
            p.inventory.SetItem(0, ItemStack.Empty.Clone());
            p.inventory.SetHoldingItemIdx(0);
            // The finally block turns the switch back on, since the other rabbit test expects the
            // mod's grab.
            Assert.Equal("necrorabbit: off - vanilla grab", g.RunText("necrorabbit off"));
            try
            {
                EntityAlive rabbit = g.Spawn<EntityAlive>("animalRabbit", new Vector3(0f, 0f, 2f));
                rabbit.OnEntityActivated(new EntityActivationCommand("grab", "hand"), Vector3i.zero, p);
                Assert.Equal(0, p.bag.GetItemCount(ItemClass.GetItem("necroRabbitSack")));
                Assert.Equal("necroRabbitSack", p.inventory.holdingItem.Name);
            }
            finally { g.Run("necrorabbit on"); }
        }

        [Fact]
        public void BurstKillsTheZombieLookedAtAndRemovesItsCorpse()
        {
            EntityPlayerLocal p = g.Player;
            // The rotation is reset so the look direction is known. The first necroburst, with no
            // zombie yet spawned, must print the nothing-in-sight reply.
            p.rotation = Vector3.zero;
            Assert.Equal("necroburst: не вижу зомби перед собой (до 30 м)", g.RunText("necroburst"));
            EntityAlive z = g.Spawn<EntityAlive>("zombieArlene", new Vector3(0f, 0f, 5f));
            Assert.Equal("necroburst: " + z.EntityName + " (" + z.entityId + ")", g.RunText("necroburst"));
            Assert.True(z.IsDead());
            Assert.Null(p.world.GetEntity(z.entityId));
        }

        [Fact]
        public void CardboardBoxesGetTakeWhichStartsThePickupTimerOtherBlocksDoNot()
        {
            EntityPlayerLocal p = g.Player;
            World w = p.world;
            // Both blocks sit one above their cells. The cobblestone block is the contrast case
            // that must not offer "take".
            Vector3i box = g.Cell(4, 4) + Vector3i.up, chest = g.Cell(5, 4) + Vector3i.up;
            g.Place("cntCardboardBox", box);
            g.Place("cobblestoneMaster", chest);
            BlockValue bv = w.GetBlock(box);
            Assert.Contains(bv.Block.GetBlockActivationCommands(w, bv, box, p), c => c.text == "take");
            Assert.DoesNotContain(w.GetBlock(chest).Block.GetBlockActivationCommands(w, w.GetBlock(chest), chest, p), c => c.text == "take");
            Assert.True(bv.Block.OnBlockActivated("take", w, box, bv, p));
            Assert.True(p.PlayerUI.windowManager.IsWindowOpen(XUiC_Timer.ID));
            // 8.2 seconds of frames let the pickup timer run out and fire its finish event. Only
            // then is the box removed and its item given.
            g.Frames(8.2f);
            Assert.True(w.GetBlock(box).isair);
            // The item may land in the toolbelt or the bag, so the two counts are summed and the
            // total must be exactly 1.
            Assert.Equal(1, p.inventory.GetItemCount(ItemClass.GetItem("cntCardboardBox")) + p.bag.GetItemCount(ItemClass.GetItem("cntCardboardBox")));
        }

        [Fact]
        public void GroupsPutModItemsInNecroAndVanillaItemsByNameAndKind()
        {
            Assert.Equal(CinerariumGroups.Necro, CinerariumGroups.Of(ItemClass.GetItem("bookBanshee")));
            Assert.Equal(CinerariumGroups.Harvest, CinerariumGroups.Of(ItemClass.GetItem("foodCropCorn")));
            Assert.Equal(CinerariumGroups.Seeds, CinerariumGroups.Of(ItemClass.GetItem("plantedCorn1")));
            Assert.Equal(CinerariumGroups.Raw, CinerariumGroups.Of(ItemClass.GetItem("foodRawMeat")));
        }
    }
}
