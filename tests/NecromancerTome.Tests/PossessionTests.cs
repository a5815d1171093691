/*
 * Exercises zombie possession end to end against the running game supplied by the shared
 * GameFixture. It covers the console commands, player input driving the possessed body, belt
 * weapons and strikes, the bag file and the sack dropped when possession ends, the arms settings
 * and the bare-hand gestures. Each test starts with the player at a fixed spot far along x, facing
 * +z. Dispose undoes what a test may leave behind: it ends possession, despawns nearby entities
 * and clears pets, waypoints, the held item and the chosen gesture. The Game collection makes
 * these tests share one fixture and run one after another.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace NecromancerTome.Tests
{
    /// <summary>Possession of zombies, their bag, weapons and arms, and the hand gestures (issue 8), at x = 8000.</summary>
    [Collection("Game")]
    public class PossessionTests : IDisposable
    {
        /// <summary>
        /// The player's start for every test. The .5 offsets put it in the middle of a block, and y
        /// sits one above World.GroundY. Dispose despawns everything within 100 m of this point
        /// (sqrMagnitude &lt; 1e4).
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(8000.5f, World.GroundY + 1, 0.5f);
        /// <summary>
        /// The file in the save-game folder that holds the possessed body's belt and bag. Tests
        /// check whether it exists and parse it with SpatialVaultPersistence.
        /// </summary>
        private static readonly string BagFile = Path.Combine(GameIO.GetSaveGameDir(), "NecromancerTome_zombiebag.bin");
        private readonly GameFixture g;
        private readonly EntityPlayerLocal p;
        private readonly World w;

        /// <summary>
        /// xUnit builds a new instance per test, so every test gets this reset. The short frame
        /// wait lets the new position and rotation take effect before the test acts.
        /// </summary>
        public PossessionTests(GameFixture _g)
        {
            g = _g;
            p = g.Player;
            w = p.world;
            p.SetPosition(Spot);
            p.rotation = Vector3.zero;
            g.Frames(0.05f);
        }

        public void Dispose()
        {
            // Ends any possession before the despawn below, so no removed body is still possessed.
            Possession.Exit("test");
            // ToArray takes a copy because RemoveEntity changes the list being walked. The player
            // itself is kept.
            foreach (Entity e in w.Entities.list.ToArray())
                if (e != p && (e.position - Spot).sqrMagnitude < 1e4f) w.RemoveEntity(e.entityId, EnumRemoveEntityReason.Despawned);
            p.ownedEntities.Clear();
            PetFollowPatch.TrackedPets.Clear();
            p.Waypoints.Collection.Clear();
            // Empties the held slot, for example a summon book left in hand by a test.
            p.inventory.SetItem(p.inventory.holdingItemIdx, ItemStack.Empty.Clone());
            HandHolds.Hold = HandHolds.None;
            g.Frames(0.7f); // past the gesture cooldown
        }

        /// <summary>
        /// Offsets are relative to the player's spot; the strike test places a victim by
        /// subtracting Spot.z from the body's z. The hit info is refreshed so it reflects the new
        /// entity before the test acts.
        /// </summary>
        private EntityAlive Spawn(string _class, float _dx, float _dz)
        {
            EntityAlive e = g.Spawn<EntityAlive>(_class, new Vector3(_dx, 0f, _dz));
            p.UpdateHitInfo();
            return e;
        }

        /// <summary>
        /// Holds the action for 0.05 s, releases it, then waits _after seconds so the result, such
        /// as a strike landing, has time to play out.
        /// </summary>
        private void Tap(InControl.PlayerAction _key, float _after = 0.05f)
        {
            _key.Press();
            g.Frames(0.05f);
            _key.Release();
            g.Frames(_after);
        }

        /// <summary>
        /// Returns what _a writes to stderr. The finally restores the old writer even when _a
        /// throws, for instance on a failed assertion, so later output is not swallowed.
        /// </summary>
        private static string Log(Action _a)
        {
            var err = new StringWriter();
            TextWriter old = Console.Error;
            Console.SetError(err);
            try { _a(); }
            finally { Console.SetError(old); }
            return err.ToString();
        }

        /// <summary>Possesses the zombie 4 m ahead through the console, as a user does.</summary>
        private EntityAlive Possessed(string _class = "zombieArlene")
        {
            // With rotation zero the player faces +z, so (0, 4) is 4 m straight ahead.
            EntityAlive z = Spawn(_class, 0f, 4f);
            // The reply must end with this zombie's id in parentheses followed by the success
            // text, which proves the spawned zombie was the one taken.
            Assert.EndsWith(" (" + z.entityId + ") - вселился", g.RunText("necropossess near " + _class));
            g.Frames(0.1f);
            return z;
        }

        [Fact]
        public void NecropossessNearTakesOverAHumanoidZombieAndExitGivesEverythingBack()
        {
            // Nothing has been spawned yet, so the near search must fail.
            Assert.Equal("necropossess: зомби рядом нет", g.RunText("necropossess near"));
            EntityAlive vulture = Spawn("animalZombieVulture", 2f, 2f);
            // Enter refuses a non-humanoid and logs the reason, which Log captures from stderr.
            Assert.Contains("animalZombieVulture - не гуманоид", Log(() => Assert.False(Possession.Enter(p, vulture))));
            EntityAlive z = Possessed();
            Assert.True(Possession.IsPossessed(z));
            Assert.NotNull(p.GetComponent<PossessionHud>());
            Assert.False(p.bFirstPersonView);
            // The camera's world position is its transform position plus Origin.position, and it
            // must sit within 1 cm of the body's head.
            Assert.True((p.cameraTransform.position + Origin.position - z.getHeadPosition()).magnitude < 0.01f);
            Assert.StartsWith("necropossess: zombieArlene, от первого лица True\nоружие вкл, умения: Knife, BaseballBat", g.RunText("necropossess info"));
            Vector3 body = z.position;
            // The body's own AI is sent 10 m along +x, while the player's forward input below
            // pushes along +z. An unchanged x to three decimals and a z gain over 1 m show the
            // input won, and the player stays at Spot.
            z.moveHelper.SetMoveTo(body + new Vector3(10f, 0f, 0f), false);
            p.playerInput.Move.Y = 1f;
            g.Frames(1f);
            p.playerInput.Move.Y = 0f;
            Assert.Equal(Spot, p.position);
            Assert.True(z.position.z - body.z > 1f);
            Assert.Equal(body.x, z.position.x, 3);

            Assert.Equal("necropossess: выход", g.RunText("necropossess exit"));
            Assert.False(Possession.Active);
            Assert.Null(p.GetComponent<PossessionHud>());
            Assert.True(p.bFirstPersonView);
            // After exit the camera is back at first-person eye height, 1.6 m above the player.
            Assert.Equal(new Vector3(0f, 1.6f, 0f), p.cameraTransform.localPosition);
            Assert.True(p.PlayerUI.windowManager.IsWindowOpen("toolbelt"));
            // Once released, the AI's move order works again and the body walks off along +x.
            z.moveHelper.SetMoveTo(z.position + new Vector3(10f, 0f, 0f), false);
            g.Frames(0.5f);
            Assert.True(z.position.x - body.x > 1f);
        }
        [Fact]
        public void TheBodyWalksByRootMotionCrouchesStrikesWithItsWeaponAndTheStrikePatchesAnswer()
        {
            EntityAlive z = Possessed();
            // With root motion on, the body moves only by its animation, so this also checks that
            // input drives the animator.
            z.RootMotion = true;
            Vector3 body = z.position;
            p.playerInput.Move.Y = 1f;
            g.Frames(1f);
            p.playerInput.Move.Y = 0f;
            Assert.Equal(Vector3.forward, Possession.MoveDir);
            Assert.True(z.position.z - body.z > 0.2f);
            // Holding crouch lowers the body to 0.7 m with walk type 8. Releasing it and waiting
            // 1.5 s restores the full 1.8 m.
            p.playerInput.Crouch.Press();
            g.Frames(1f);
            Assert.Equal(0.7f, z.height, 3);
            Assert.Equal(8, z.walkType);
            p.playerInput.Crouch.Release();
            g.Frames(1.5f);
            Assert.Equal(1.8f, z.height, 3);

            g.Run("necropossess belt 1 meleeWpnBladeBoneKnife");
            // The victim is placed 1.5 m beyond the body's z. The other zombie sits 5 m to the
            // side as a bystander whose animation must stay its own.
            EntityAlive victim = Spawn("zombieBoe", 0f, z.position.z - Spot.z + 1.5f), other = Spawn("zombieYo", 5f, 0f);
            // A stumble stun lasting 5 s makes the body's attack invalid on its own terms, yet the
            // tap below must still strike.
            z.SetStun(EnumEntityStunType.Stumble);
            z.bodyDamage.StunDuration = 5f;
            Assert.False(z.IsAttackValid());
            other.emodel.avatarController.StartAnimationAttack();
            Tap(p.playerInput.Primary, 0.1f);
            Assert.True(Possession.Striking && z.IsAttackValid());
            // The strike does not run through the body's normal attack animation, and it does not
            // cancel the bystander's attack.
            Assert.False(z.emodel.avatarController.IsAnimationAttackPlaying());
            Assert.True(other.emodel.avatarController.IsAnimationAttackPlaying());
            g.Frames(1f);
            // One knife hit takes 12 health.
            Assert.Equal(victim.GetMaxHealth() - 12, victim.Health);
            // A kneel stun blocks the strike: after a full second the victim's health is still
            // down by only 12.
            z.SetStun(EnumEntityStunType.Kneel);
            Tap(p.playerInput.Primary, 1f);
            Assert.Equal(victim.GetMaxHealth() - 12, victim.Health);

            // A 0.01 s stun expires within the 0.1 s wait, so the console hit below is not
            // blocked.
            z.bodyDamage.StunDuration = 0.01f;
            g.Frames(0.1f);
            g.Run("necropossess slot 2");
            // The console hit reports an impact on the body alone after 0.45 s and costs the
            // victim 5 more health (12 + 5 = 17). Within another 0.3 s the impact window has
            // closed.
            g.Run("necropossess hit");
            g.Frames(0.45f);
            Assert.True(z.IsAttackImpact());
            Assert.False(other.IsAttackImpact());
            Assert.Equal(victim.GetMaxHealth() - 17, victim.Health);
            g.Frames(0.3f);
            Assert.False(z.IsAttackImpact());
        }

        [Theory]
        [InlineData("EntityPlayer")]
        [InlineData("necroZombieDog")]
        public void TheBodysWeaponNeverStrikesAPlayerOrANecroCreature(string _victim)
        {
            EntityAlive z = Possessed();
            g.Run("necropossess belt 1 meleeWpnBladeBoneKnife");
            // The body stands 4 m ahead, so a creature at 5.5 m, or the player moved to the body's
            // z + 1.5, is 1.5 m in front of it.
            EntityAlive v = _victim == "EntityPlayer" ? p : Spawn(_victim, 0f, 5.5f);
            if (v == p) p.SetPosition(z.position + new Vector3(0f, 0f, 1.5f));
            int hp = v.Health;
            Tap(p.playerInput.Primary, 1f);
            Assert.Equal(hp, v.Health);
        }

        [Fact]
        public void ScoutingCentresTheMapOnTheBodyAnimalsFleeItAndAPossessedVultureFlies()
        {
            // The zombie is 40 m away and is taken with Enter directly, with no near search.
            EntityAlive z = Spawn("zombieArlene", 0f, 40f);
            EntityAlive rabbit = Spawn("animalRabbit", 3f, 40f);
            // The rabbit's runaway task must pick the possessed body as its enemy and get more
            // than 5 m from it within a second.
            var flee = new EAIRunawayFromEntity();
            flee.Init(rabbit);
            rabbit.aiManager.tasks.AddTask(1, flee);
            Assert.True(Possession.Enter(p, z));
            g.Frames(1f);
            Assert.Same(z, flee.enemy);
            Assert.True(rabbit.GetDistance(z) > 5f);
            p.PlayerUI.windowManager.Open(XUiC_MapArea.ID, true);
            // While possessing, the map centres on the body rather than on the player.
            Assert.Equal(z.position, p.PlayerUI.xui.GetWindowByType<XUiC_MapArea>().MapCenter);
            p.PlayerUI.windowManager.Close(XUiC_MapArea.ID);
            Possession.Exit("test");

            // Summons a griffin from the held book. It is the player's first owned entity.
            g.Run("necrohold bookSummonZombieGriffin");
            g.Run("necrofire release");
            EntityAlive griffin = w.GetEntity(p.ownedEntities[0].Id) as EntityAlive;
            g.Frames(0.6f);
            // Using the held book on its own pet possesses it. Holding jump for a second switches
            // on fly mode and lifts it more than 1 m.
            p.inventory.Execute(1, false);
            Assert.True(Possession.IsPossessed(griffin));
            float y = griffin.position.y;
            p.playerInput.Jump.Press();
            g.Frames(1f);
            p.playerInput.Jump.Release();
            Assert.True(griffin.IsFlyMode.Value);
            Assert.True(griffin.position.y - y > 1f);
        }
        private static ItemStack[] Sack(World _w, Vector3 _at)
        {
            // Finds the loot container that sits 0.3 m above _at, within 1 cm. It returns that
            // container's non-empty slots, or null when there is no such sack.
            EntityLootContainer sack = _w.Entities.list.OfType<EntityLootContainer>().FirstOrDefault(e => (e.position - _at - Vector3.up * 0.3f).magnitude < 0.01f);
            return sack?.bag.GetSlots().Where(s => !s.IsEmpty()).ToArray();
        }

        [Fact]
        public void TheBeltIsSavedToTheBagFileTheWindowOpensOverItAndTheBodysDeathDropsItAsAMarkedSack()
        {
            EntityAlive z = Possessed();
            // No bag file exists until something is put on the belt.
            Assert.False(File.Exists(BagFile));
            Assert.Equal("necropossess: положено", g.RunText("necropossess belt 2 meleeWpnClubWoodenClub").Split('\n')[0]);
            // Belt slot 2 is stored at index 3 of the parsed bag.
            Assert.Equal("meleeWpnClubWoodenClub", SpatialVaultPersistence.ParsePayload(File.ReadAllBytes(BagFile)).GetSlots()[3].itemValue.ItemClass.Name);
            // While possessing, the inventory key opens the bag storage window. Putting 2 bones
            // into its first slot leaves nothing on the cursor, and a frame later they are in the
            // file.
            Tap(p.playerInput.Inventory);
            Assert.True(p.PlayerUI.windowManager.IsWindowOpen(XUiC_BagStorageWindowGroup.ID));
            Assert.True(g.StorageSlots()[0].Click(new ItemStack(ItemClass.GetItem("resourceBone"), 2)).IsEmpty());
            g.Frames(0.1f);
            Assert.Equal(2, SpatialVaultPersistence.ParsePayload(File.ReadAllBytes(BagFile)).GetItemCount(ItemClass.GetItem("resourceBone")));
            // With the bag window open, movement input does not move the body.
            Vector3 body = z.position;
            p.playerInput.Move.Y = 1f;
            g.Frames(0.5f);
            p.playerInput.Move.Y = 0f;
            Assert.Equal(body, z.position);
            // When the body dies, possession ends, the window closes and the file is deleted. The
            // bag's items fall as a sack, bones before the club, and a single waypoint with the
            // localized name marks the body's block.
            z.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Bashing), 1000, false);
            g.Frames(0.1f);
            Assert.False(Possession.Active);
            Assert.False(p.PlayerUI.windowManager.IsWindowOpen(XUiC_BagStorageWindowGroup.ID));
            Assert.False(File.Exists(BagFile));
            Assert.Equal(new[] { "resourceBone", "meleeWpnClubWoodenClub" }, Sack(w, z.position).Select(s => s.itemValue.ItemClass.Name));
            Waypoint mark = Assert.Single(p.Waypoints.Collection);
            Assert.Equal(World.worldToBlockPos(z.position), mark.pos);
            Assert.Equal(Localization.Get("necroZombieBagWaypoint"), mark.name);
        }

        [Fact]
        public void ALivingBodyLeftDropsTheSackWithoutAMarkAndABagLeftInTheFileIsDroppedAtTheNextPossession()
        {
            // Exiting from a living body still drops its belt as a sack, but sets no waypoint.
            EntityAlive z = Possessed();
            g.Run("necropossess belt 1 meleeWpnBladeBoneKnife");
            g.Run("necropossess exit");
            Assert.Single(Sack(w, z.position));
            Assert.Empty(p.Waypoints.Collection);

            EntityAlive y = Possessed("zombieYo");
            g.Run("necropossess belt 1 meleeWpnClubWoodenClub");
            ZombieBag.Forget(); // the world closed while possessing: the file stays
            Possession.Exit("test");
            // The next possession finds the stale file, drops its club as a sack 0.8 m in front of
            // the player and deletes the file.
            Possessed("zombieBoe");
            Assert.Equal("meleeWpnClubWoodenClub", Assert.Single(Sack(w, p.position + p.GetForwardVector() * 0.8f)).itemValue.ItemClass.Name);
            Assert.False(File.Exists(BagFile));
        }

        [Fact]
        public void NecroarmsWeaponDumpsTheBeltAsTheBodyCanUseItOrSaysThereIsNoPossession()
        {
            // Without possession the command only reports the weapon toggle.
            Assert.Equal("оружие вкл (не в одержимости)", g.RunText("necroarms weapon"));
            Possessed();
            g.Run("necropossess belt 1 meleeWpnBladeBoneKnife");
            g.Run("necropossess belt 2 meleeWpnClubWoodenClub");
            // Each belt slot is listed with its item's groups and its fit for this body; the knife
            // fits Arlene, the club is Unknown.
            Assert.Equal("оружие вкл, умения: Knife, BaseballBat\n  ячейка 1 (выбрана): meleeWpnBladeBoneKnife [Knife,SmallKnife] - Ok\n  ячейка 2: meleeWpnClubWoodenClub [Club] - Unknown",
                g.RunText("necroarms weapon"));
            ItemValue knife = ZombieBag.Belt(0).itemValue;
            // Using up the knife makes its fit Broken.
            knife.UseTimes = knife.MaxUseTimes;
            Assert.EndsWith("ячейка 1 (выбрана): meleeWpnBladeBoneKnife [Knife,SmallKnife] - Broken\n  ячейка 2: meleeWpnClubWoodenClub [Club] - Unknown", g.RunText("necroarms weapon"));
            // Turning weapons off changes static state, so the finally switches them back on for
            // later tests.
            try { Assert.StartsWith("оружие ВЫКЛ", g.RunText("necroarms weapon off")); }
            finally { ZombieWeapons.Enabled = true; }
        }

        [Theory]
        [InlineData("zombieArlene", "meleeWpnBladeBoneKnife", ZombieWeapons.Fit.Ok)]
        [InlineData("zombieDarlene", "meleeWpnClubWoodenClub", ZombieWeapons.Fit.Ok)]
        [InlineData("zombieArlene", "meleeWpnClubWoodenClub", ZombieWeapons.Fit.Unknown)]
        [InlineData("zombieUtilityWorker", "gunHandgunT1Pistol", ZombieWeapons.Fit.Unknown)]
        [InlineData("zombieBoe", "", ZombieWeapons.Fit.Fists)]
        public void AWeaponFitsByTheBodysClassAndTheItemsGroupOrName(string _body, string _item, ZombieWeapons.Fit _fit)
        {
            EntityAlive z = Spawn(_body, 0f, 4f);
            // The fit depends on both the body's class and the item, so the same club is Ok for
            // Darlene and Unknown for Arlene. An empty item yields Fists.
            Assert.Equal(_fit, ZombieWeapons.Check(z, _item == "" ? ItemValue.None : ItemClass.GetItem(_item)));
        }

        [Fact]
        public void NecroarmsStoresTheArmsSettingsAndPrintsTheirStateOrThatThereAreNoArms()
        {
            // Before possession there are no arms to show or to trigger.
            Assert.Equal("рук нет (вид от третьего лица или зомби не из списка)", g.RunText("necroarms"));
            Assert.Equal("рук нет", g.RunText("necroarms trigger WeaponFire"));
            try
            {
                Possessed();
                // The offset parser accepts a comma as the decimal mark, as in -1,6.
                Assert.StartsWith("активны True, родитель Camera, сдвиг (0.00, -1.60, 0.10)", g.RunText("necroarms pos 0 -1,6 0.1"));
                Assert.Equal(new Vector3(0f, -1.6f, 0.1f), FpArms.Offset);
                g.Run("necroarms parent ufps");
                g.Run("necroarms albedo on");
                g.Run("necroarms tint 1 0 0");
                g.Run("necroarms fov 50");
                Assert.False(FpArms.ParentCamera);
                Assert.True(FpArms.Albedo);
                Assert.Equal(Color.red, FpArms.Tint);
                Assert.Equal(50f, FpArms.ArmsFov);
                Assert.Equal("удар - WeaponFire", g.RunText("necroarms punch WeaponFire"));
                Assert.Equal("WeaponHoldType = 3", g.RunText("necroarms set WeaponHoldType 3"));
                Assert.Equal("нет параметра Bogus", g.RunText("necroarms set Bogus 1"));
                Assert.Equal("триггер ItemHasChangedTrigger", g.RunText("necroarms trigger ItemHasChangedTrigger"));
                Assert.Contains("\n  WeaponHoldType = 3", g.RunText("necroarms anim"));
                Assert.NotNull(g.RunText("necroarms mat"));
            }
            finally
            {
                // FpArms settings are static, so the finally resets them and the hold-type
                // parameter to their defaults whether or not the test passed.
                g.Run("necroarms set WeaponHoldType 0");
                FpArms.Offset = new Vector3(0f, -1.7f, 0.02f);
                FpArms.ParentCamera = true;
                FpArms.Albedo = false;
                FpArms.Tint = new Color(0.6f, 0.6f, 0.6f, 1f);
                FpArms.ArmsFov = 45f;
            }
        }

        [Fact]
        public void TheBareHandRadialOffersGesturesDenyScaresTheZombieAndTheVultureAndPifPafPossesses()
        {
            XUiC_Radial radial = XUiC_Radial.Open(p.PlayerUI);
            // The bare-hand radial offers exactly three entries in this order, titled from
            // localization.
            Assert.Equal(new[] { "necroHoldNone", "necroHoldDeny", "necroHoldPifPaf" }.Select(k => Localization.Get(k)), radial.Entries.Select(e => e.Title));
            radial.SelectEntry(HandHolds.Deny);
            EntityAlive z = Spawn("zombieBoe", 0.5f, 10f), aside = Spawn("zombieYo", 8f, 8f);
            // Using the empty hand with Deny gives a flee task only to the zombie almost straight
            // ahead at 10 m, not to the one off to the side.
            p.inventory.Execute(0, false);
            Assert.NotNull(z.aiManager.tasks.GetTask<NecroFleeSnakeTask>());
            Assert.Null(aside.aiManager.tasks.GetTask<NecroFleeSnakeTask>());
            g.Frames(4f); // the first flee path comes within 3 s
            Assert.True(z.GetDistance(p) > 14f);
            w.RemoveEntity(z.entityId, EnumRemoveEntityReason.Despawned);
            EntityAlive vulture = Spawn("animalZombieVulture", 0f, 6f);
            // Deny also makes a vulture drop its attack on the player.
            vulture.SetAttackTarget(p, 1000);
            g.Frames(0.05f);
            p.inventory.Execute(0, false);
            Assert.Null(vulture.GetAttackTarget());

            // PifPaf is chosen while only the vulture is in view. After the gesture cooldown the
            // gesture fails, possesses nothing and plays the failure sound.
            XUiC_Radial.Open(p.PlayerUI).SelectEntry(HandHolds.PifPaf);
            g.Frames(0.7f);
            p.inventory.Execute(0, false);
            g.Frames(0.2f);
            Assert.False(Possession.Active);
            Assert.Equal("glassdestroy", Audio.Manager.Played.Last());
            w.RemoveEntity(vulture.entityId, EnumRemoveEntityReason.Despawned);
            EntityAlive target = Spawn("zombieArlene", 0f, 5f);
            // With a humanoid zombie ahead, possession is not immediate but is in place 0.2 s
            // later, announced by the success sound.
            g.Frames(0.7f);
            p.inventory.Execute(0, false);
            Assert.False(Possession.Active);
            g.Frames(0.2f);
            Assert.True(Possession.IsPossessed(target));
            Assert.Equal("lockpick_success", Audio.Manager.Played.Last());
        }
        [Theory]
        [InlineData("zombieArlene", false, true)]
        [InlineData("zombieArlene", true, false)]
        [InlineData("animalZombieVulture", false, false)]
        [InlineData("necroZombieWolf", false, false)]
        public void OnlyALivingHumanoidZombieCanBePossessed(string _class, bool _dead, bool _can)
        {
            // A living humanoid can be possessed, but the same class dead cannot, and neither can
            // the vulture or the necro wolf.
            EntityAlive e = Spawn(_class, 2f, 2f);
            if (_dead) e.Kill(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Bashing));
            Assert.Equal(_can, Possession.CanPossess(e));
        }
    }
}
