/*
 * Drives the mod's usable items through a shared game fixture: the banshee book, the blue and
 * black portal stones, the final slide pages, the skull decor, the memory book, the mind palace
 * dream and a note flashback. Each test puts an item in hand and fires it with Use, advances
 * simulated time with g.Frames, then checks spawned entities, buffs, open windows, tooltips,
 * played sounds and screen effect intensities. The constructor records world time and entity count
 * and parks the player at x = 6000.5 facing forward. Dispose reverses what a test may leave
 * behind, because every test in the "Game" collection reuses the same world and player.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace NecromancerTome.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one at a time and hands them the same fixture, so
    /// state left by one test is seen by the next; the constructor and Dispose reset it.
    /// </summary>
    [Collection("Game")]
    public class ItemsTests : IDisposable
    {
        /// <summary>
        /// Banshee is the buff a client sets to ask the server for a horde; Channel is held for as
        /// long as the blue stone channels.
        /// </summary>
        private const string Banshee = "buffNecroBansheeSignal", Channel = "buffNecroPortalChannel";
        private readonly GameFixture g;
        private readonly EntityPlayerLocal p;
        private readonly ulong time;
        /// <summary>
        /// Entity count at construction; Horde and Dispose treat list entries past this index as
        /// spawned by the current test, which holds only while new entities are appended at the
        /// end.
        /// </summary>
        private readonly int entities;

        public ItemsTests(GameFixture _g)
        {
            g = _g;
            p = g.Player;
            time = p.world.worldTime;
            entities = p.world.Entities.list.Count;
            // The position asserts below compare against x = 6000.5, so the start spot must match
            // them.
            p.SetPosition(new Vector3(6000.5f, World.GroundY + 1, 0.5f));
            p.rotation = Vector3.zero;
            p.bag.Clear();
            // Tooltips and played sounds are cleared so that Contains, Last and Count see only
            // this test's output.
            GameManager.Tooltips.Clear();
            Audio.Manager.Played.Clear();
        }

        public void Dispose()
        {
            // Tests switch to client mode; the server role comes back first so the cleanup below
            // runs as host.
            ConnectionManager.Instance.IsServer = true;
            p.Buffs.RemoveBuff(Banshee);
            // ToArray copies the names because closing a window changes OpenWindows during the
            // loop.
            foreach (string w in p.PlayerUI.windowManager.OpenWindows.ToArray()) p.PlayerUI.windowManager.Close(w);
            // Only while a dream is still active does the time jump, to 8000; the 0.1 s of frames
            // below then run before the recorded time is restored.
            if (MindPalace.Active) p.world.worldTime = 8000;
            // The black stone and note tests pause the game, and the frames below need it
            // unpaused.
            g.Game.Pause(false);
            g.Frames(0.1f);
            p.world.worldTime = time;
            // Removes only entities added after the constructor's snapshot, leaving the fixture's
            // own entities in place.
            foreach (Entity e in p.world.Entities.list.Skip(entities).ToArray()) p.world.RemoveEntity(e.entityId, EnumRemoveEntityReason.Unloaded);
            g.Game.persistentPlayers.Players.Clear();
            p.Health = p.GetMaxHealth();
            p.bag.Clear();
            p.inventory.SetItem(p.inventory.holdingItemIdx, ItemStack.Empty.Clone());
        }

        private void Use(string _item, int _count = 1)
        {
            // The necrohold console command puts _count of the item in hand. Action 0 then runs
            // twice, with the release flag false and then true, so an item that acts on either
            // press or release fires once.
            g.Run("necrohold " + _item + " " + _count);
            p.inventory.Execute(0, false);
            p.inventory.Execute(0, true);
        }

        private EntityAlive[] Horde() { return p.world.Entities.list.Skip(entities).OfType<EntityZombie>().ToArray(); }

        private XUiC_MessageBoxWindowGroup Box()
        {
            // The assert makes every Box() call also check that the message box is open.
            Assert.True(p.PlayerUI.windowManager.IsWindowOpen(XUiC_MessageBoxWindowGroup.ID));
            return p.PlayerUI.xui.GetWindowByType<XUiC_MessageBoxWindowGroup>();
        }

        /// <summary>
        /// First throws if no effect of that name is loaded, which fails the test.
        /// </summary>
        private float Effect(string _name) { return p.ScreenEffectManager.loadedEffects.First(e => e.Name == _name).TargetIntensity; }

        private bool Open(string _window) { return p.PlayerUI.windowManager.IsWindowOpen(_window); }

        [Fact]
        public void TheBansheeBookOnTheHostCallsAHordeAroundTheReader()
        {
            // On the host the book spawns the horde at once, with no buff round trip.
            Use("bookBanshee");
            Assert.Contains("zombiefemalescoutalert", Audio.Manager.Played);
            EntityAlive[] horde = Horde();
            Assert.InRange(horde.Length, 1, 5);
            foreach (EntityAlive z in horde)
            {
                Assert.Contains(z.EntityClass.entityClassName, Patch_ItemActionEat_Consume_Banshee.ZombiePool);
                // Every zombie lands in a ring between 15 and 30 m from the reader.
                Assert.InRange(Vector3.Distance(z.position, p.position), 15f, 30f);
            }
        }

        [Fact]
        public void OnAClientTheBookSignalsAndTheServerCallsOneHordePerTwoSeconds()
        {
            ConnectionManager.Instance.IsServer = false;
            Use("bookBanshee");
            // On a client the book only sets the signal buff; no zombie appears locally.
            Assert.True(p.Buffs.HasBuff(Banshee));
            Assert.Empty(Horde());

            // the server's copy of the player gets the buff from the client's package
            ConnectionManager.Instance.IsServer = true;
            // Removed so that the package below adds the buff fresh, as the server's copy would
            // receive it.
            p.Buffs.RemoveBuff(Banshee);
            // Builds a new add-buff package for the player's own entity on each call.
            NetPackageAddRemoveBuff Signal() { return new NetPackageAddRemoveBuff().Setup(p.entityId, Banshee, 0f, true, p.entityId, Vector3i.zero); }
            Signal().ProcessPackage(p.world, g.Game);
            int first = Horde().Length;
            Assert.InRange(first, 1, 5);
            // The server takes the buff off after spawning, so the same signal can arrive again.
            Assert.False(p.Buffs.HasBuff(Banshee));
            g.Frames(1f);
            // One second after the first horde, a second signal spawns nothing.
            Signal().ProcessPackage(p.world, g.Game);
            Assert.Equal(first, Horde().Length);
            // The throttled signal leaves the buff on, so it is removed by hand before the next
            // try.
            p.Buffs.RemoveBuff(Banshee);
            g.Frames(1.1f);
            // At 2.1 s after the first horde the throttle has passed and more zombies are added.
            Signal().ProcessPackage(p.world, g.Game);
            Assert.True(Horde().Length > first);
        }

        [Fact]
        public void TheBlueStoneChannelsTenSecondsThenTakesThePlayerBesideTheBedroll()
        {
            // Registers a bedroll at (6010, 61, 5) for the local player; the stone reads its
            // target from this record.
            g.Game.persistentPlayers.Players[new PlatformUserIdentifierAbs("local")] = new PersistentPlayerData { EntityId = p.entityId, BedrollPos = new Vector3i(6010, 61, 5), HasBedrollPos = true };
            Use("thrownStonePortalBlue");
            Assert.True(p.Buffs.HasBuff(Channel));
            Assert.True(Open(XUiC_Timer.ID));
            Assert.Equal(Localization.Get("thrownStonePortalBlueChanneling"), p.PlayerUI.xui.GetWindowByType<XUiC_Timer>().Label);
            // Drunk sits at 0.5 for as long as the channel lasts.
            Assert.Equal(0.5f, Effect("Drunk"));
            // At 9.8 s the player has not moved; by 10.1 s the teleport is done.
            g.Frames(9.8f);
            Assert.Equal(6000.5f, p.position.x);
            g.Frames(0.3f);
            // Bedroll (6010, 61, 5) becomes (6010.5, 62, 5.5): centred in the block on x and z and
            // one block higher.
            Assert.Equal(new Vector3(6010.5f, 62f, 5.5f), p.position);
            Assert.Contains("spawnInStinger", Audio.Manager.Played);
            Assert.False(p.Buffs.HasBuff(Channel));
            Assert.Equal(0f, Effect("Drunk"));

            // Without a bedroll record the channel still runs its 10 s, but the player stays where
            // the first teleport left them and the no-bedroll tooltip shows.
            g.Game.persistentPlayers.Players.Clear();
            Use("thrownStonePortalBlue");
            g.Frames(10.1f);
            Assert.Equal(new Vector3(6010.5f, 62f, 5.5f), p.position);
            Assert.Equal(Localization.Get("thrownStonePortalBlueNoBedroll"), GameManager.Tooltips.Last());
        }

        [Theory]
        [InlineData("hit")]
        [InlineData("activate")]
        [InlineData("secondary")]
        [InlineData("right mouse")]
        public void TheChannelIsCancelled(string _by)
        {
            g.Game.persistentPlayers.Players[new PlatformUserIdentifierAbs("local")] = new PersistentPlayerData { EntityId = p.entityId, BedrollPos = new Vector3i(6010, 61, 5), HasBedrollPos = true };
            Use("thrownStonePortalBlue");
            g.Frames(1f);
            // 5 points of piercing damage from an external source count as being hit.
            if (_by == "hit") p.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Piercing), 5, false);
            if (_by == "activate") p.playerInput.Activate.Press();
            if (_by == "secondary") p.playerInput.Secondary.Press();
            // Right mouse is faked by adding the key to the test input's held keys.
            if (_by == "right mouse") Input.Keys.Add(KeyCode.Mouse1);
            g.Frames(0.1f);
            // Every input is released so that later frames and tests do not see a held key.
            p.playerInput.Activate.Release();
            p.playerInput.Secondary.Release();
            Input.Keys.Remove(KeyCode.Mouse1);
            Assert.False(Open(XUiC_Timer.ID));
            Assert.False(p.Buffs.HasBuff(Channel));
            Assert.Equal(0f, Effect("Drunk"));
            // Ten more seconds with x still 6000.5 shows the teleport was cancelled, not just
            // hidden.
            g.Frames(10f);
            Assert.Equal(6000.5f, p.position.x);
        }

        [Fact]
        public void TheBlackStoneAsksFirstThenTheFinalePagesAndReturnTakesOneStone()
        {
            ItemValue stone = ItemClass.GetItem("thrownStonePortalBlack");
            // Three stones in all, one in the bag and two in hand; after one is used and Return is
            // chosen, two should remain.
            p.bag.AddItem(new ItemStack(stone, 1));
            Use("thrownStonePortalBlack", 2);
            // The black stone channels 10 s like the blue one before it asks for confirmation.
            g.Frames(10.1f);
            Assert.Equal(Localization.Get("thrownStonePortalBlackConfirmTitle"), Box().Title);
            // Button 0 confirms; the game pauses and the first slide opens.
            Box().Buttons[0].Press();
            Assert.True(g.Game.IsPaused);
            Assert.True(Open("necroFinalSlide1"));
            // Each page is checked 5.1 s after it opens.
            g.Frames(5.1f);
            Assert.Equal(Localization.Get("necroFinalPage1Title"), Box().Title);
            // Page 1 hides button 0, which goes back on the later pages.
            Assert.False(Box().Buttons[0].Visible);
            // Button 2 moves forward and closes the previous slide.
            Box().Buttons[2].Press();
            Assert.True(Open("necroFinalSlide2"));
            Assert.False(Open("necroFinalSlide1"));
            g.Frames(5.1f);
            Box().Buttons[0].Press();
            Assert.True(Open("necroFinalSlide1"));
            Assert.Equal(Localization.Get("necroFinalPage1Title"), Box().Title);
            // Pages 2 to 6 are walked with button 2, waiting 5.1 s before checking each title.
            for (int page = 2; page <= 6; page++)
            {
                Box().Buttons[2].Press();
                g.Frames(5.1f);
                Assert.Equal(Localization.Get("necroFinalPage" + page + "Title"), Box().Title);
            }
            // On the last page button 1 becomes Stay.
            Assert.Equal(Localization.Get("necroFinalBtnStay"), Box().Buttons[1].Label);
            Box().Buttons[2].Press();
            Assert.True(Open("necroFinalBlack"));
            Assert.Equal(Localization.Get("necroFinalReturnTitle"), Box().Title);
            // Return closes the black window and unpauses the game.
            Box().Buttons[0].Press();
            Assert.False(Open("necroFinalBlack"));
            Assert.False(g.Game.IsPaused);
            Assert.Equal(2, p.inventory.GetItemCount(stone) + p.bag.GetItemCount(stone));
        }

        [Fact]
        public void StayOnTheLastPageLeavesToTheMainMenu()
        {
            // Opens the slides directly, with no stone and no confirmation.
            FinalSlides.Begin(p);
            // Five forward presses move from page 1 to page 6, each after a 5.1 s wait.
            for (int page = 1; page < 6; page++)
            {
                g.Frames(5.1f);
                Box().Buttons[2].Press();
            }
            g.Frames(5.1f);
            // Stay first asks for confirmation; confirming unloads the world and opens the main
            // menu while the fixture keeps its player reference.
            Box().Buttons[1].Press();
            Assert.Equal(Localization.Get("necroFinalStayTitle"), Box().Title);
            Box().Buttons[0].Press();
            Assert.Null(g.Game.World);
            Assert.True(g.Game.MenuUI.windowManager.IsWindowOpen(XUiC_MainMenu.ID));
            Assert.NotNull(g.Player);
        }

        [Theory]
        [InlineData(-45f, false, "necroSkullDecorCenter", 2, 0)]
        [InlineData(0f, true, "necroSkullDecorBack", 1, 1)]
        public void TheSkullDecorIsPlacedAsTheModeSays(float _pitch, bool _wall, string _block, int _dz, int _dy)
        {
            // With a block raised at wall + up and the pitch at 0, the back variant goes in
            // Cell(0,1) + up, the cell before that block; at pitch -45 with no block, the centre
            // variant goes in Cell(0,2).
            Vector3i wall = g.Cell(0, 2), at = g.Cell(0, _dz) + Vector3i.up * _dy;
            if (_wall) g.Place("cobblestoneMaster", wall + Vector3i.up);
            g.Run("necrolook 0 " + _pitch);
            g.Frames(0.1f);
            Use("necroSkullDecor");
            // The finally clears both cells even when the assert fails, so no block leaks into
            // later tests.
            try { Assert.Equal(_block, p.world.GetBlock(at).Block.GetBlockName()); }
            finally { p.world.SetBlockRPC(at, BlockValue.Air); p.world.SetBlockRPC(wall + Vector3i.up, BlockValue.Air); }
        }

        [Fact]
        public void WithNothingToStandOnTheSkullIsNotPlacedAndTheHintComesAtMostEveryTwoSeconds()
        {
            // At pitch 80 there is nothing to stand the skull on.
            g.Run("necrolook 0 80");
            g.Frames(0.1f);
            Use("necroSkullDecor");
            // Two uses back to back give a single hint; after 2.1 s a third use gives a second
            // one.
            Use("necroSkullDecor");
            Assert.Equal(new[] { Localization.Get("necroSkullDecorHint") }, GameManager.Tooltips);
            g.Frames(2.1f);
            Use("necroSkullDecor");
            Assert.Equal(2, GameManager.Tooltips.Count);
        }

        [Fact]
        public void TheMemoryBookOpensTheJournalAndCarriesThePlayersNameOnTheCover()
        {
            Vector3i at = g.Cell(0, 2);
            g.Place("necroMemoryBook", at);
            try
            {
                BlockValue bv = p.world.GetBlock(at);
                // The activation text is asserted as a literal English string, not a localization
                // key.
                Assert.Equal("Press E to read the journal", bv.Block.GetActivationText(p.world, bv, at, p));
                Assert.Contains(bv.Block.GetBlockActivationCommands(p.world, bv, at, p), c => c.text == "read");
                Assert.True(bv.Block.OnBlockActivated("read", p.world, at, bv, p));
                Assert.Equal(Localization.Get("necroTomePage1Title"), Box().Title);
                // The cover label is the NecroAuthor child of the block's entity and shows the
                // player's display name.
                Transform cover = p.world.GetChunkFromWorldPos(at).GetBlockEntity(at).transform.Find("NecroAuthor");
                Assert.Equal(p.PlayerDisplayName, cover.GetComponent<TextMesh>().text);
                // The necroauthor command moves the label and reports the new offsets; the test
                // checks only the start of the reply and the label's new localPosition.
                Assert.StartsWith("автор: 0.1 0.2 -0.3, h 0.03, w 0.21; надписей ", g.RunText("necroauthor 0.1 0.2 -0.3"));
                Assert.Equal(new Vector3(0.1f, 0.2f, -0.3f), cover.localPosition);
            }
            finally
            {
                // Sets the cover offsets back to the values written here whether or not the
                // asserts passed.
                g.Run("necroauthor 0.0944 0.0885 -0.1534");
                p.world.SetBlockRPC(at, BlockValue.Air);
            }
        }

        [Fact]
        public void TheMindPalaceSpiritWalksToTheBookOpensItAndLeavingEndsTheDream()
        {
            Vector3i at = g.Cell(0, 4);
            g.Place("cobblestoneMaster", at);
            g.Place("necroMemoryBook", at + Vector3i.up);
            try
            {
                // The dream is started with world time at 23000.
                p.world.worldTime = 23000;
                g.Run("necrohold necroWpnBladeNecroKnife");
                // Radial entry 2 of the knife starts mind control.
                XUiC_Radial.Open(p.PlayerUI).SelectEntry(2);
                Assert.True(MindControl.Controlling);
                // The dream's screen effects start at hot 0.45, blur 0.25 and drunk 0.15.
                Assert.Equal(new[] { 0.45f, 0.25f, 0.15f }, new[] { Effect("Hot"), Effect("Blur"), Effect("Drunk") });
                Assert.NotNull(GameObject.Find("NecroMindHud"));
                // The necrodream command changes one effect and prints all three.
                Assert.Equal("сон: hot 0.6, blur 0.25, drunk 0.15", g.RunText("necrodream hot 0.6"));
                Assert.Equal(0.6f, Effect("Hot"));
                g.Frames(0.2f);
                // Right after entering, no book is in focus.
                Assert.False(MindControl.HasFocus);
                p.playerInput.Move.Y = 1f;
                g.Frames(1f);
                p.playerInput.Move.Y = 0f;
                // One second of forward input moves the spirit's feet to between 2.4 and 3 m along
                // z while the player's body stays at the start spot.
                Assert.InRange(MindControl.FeetPos.z, 2.4f, 3f);
                Assert.Equal(61f, MindControl.FeetPos.y);
                Assert.Equal(new Vector3(6000.5f, 61f, 0.5f), p.position);
                Assert.True(MindControl.HasFocus);
                p.playerInput.Activate.Press();
                g.Frames(0.05f);
                p.playerInput.Activate.Release();
                // Activating the focused book opens the same journal page as the block's own read
                // command.
                Assert.Equal(Localization.Get("necroTomePage1Title"), Box().Title);
                p.PlayerUI.windowManager.Close(XUiC_MessageBoxWindowGroup.ID);
                // Reload leaves the dream: the effects drop to 0, the HUD object goes and the
                // toolbelt opens again.
                p.playerInput.Reload.Press();
                g.Frames(0.05f);
                p.playerInput.Reload.Release();
                Assert.False(MindPalace.Active);
                Assert.Equal(new[] { 0f, 0f, 0f }, new[] { Effect("Hot"), Effect("Blur"), Effect("Drunk") });
                Assert.Null(GameObject.Find("NecroMindHud"));
                Assert.True(Open("toolbelt"));
            }
            finally
            {
                // Puts hot back to 0.45, the value the dream started with above.
                g.Run("necrodream hot 0.45");
                p.world.SetBlockRPC(at, BlockValue.Air);
                p.world.SetBlockRPC(at + Vector3i.up, BlockValue.Air);
            }
        }

        [Fact]
        public void DukesNotePlaysTheFlashbackPausedThenShowsTheNote()
        {
            string title = Localization.Get("noteDuke01");
            // Showing a message box titled with the noteDuke01 string plays the flashback video
            // first, with the game paused and the box held back.
            XUiC_MessageBoxWindowGroup.ShowOkCancel(p.PlayerUI.xui, title, "the note");
            Assert.True(g.Game.IsPaused);
            Assert.True(Open(XUiC_VideoPlayer.ID));
            Assert.Equal(Patch_XUiC_MessageBoxWindowGroup_ShowOkCancel_NoteFlashback.NoteFlashbackVideoPath, p.PlayerUI.xui.GetWindowByType<XUiC_VideoPlayer>().Video.url);
            Assert.False(Open(XUiC_MessageBoxWindowGroup.ID));
            // After 0.05 s the video is done, the game runs again and the box shows the original
            // title and text.
            g.Frames(0.05f);
            Assert.False(g.Game.IsPaused);
            Assert.Equal("the note", Box().Text);
            Assert.Equal(title, Box().Title);
        }
    }
}
