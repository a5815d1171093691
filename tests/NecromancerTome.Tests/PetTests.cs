/*
 * Tests pets and the summon books around x = 7000, away from the item tests. Helpers summon a pet
 * from its book, spawn zombies relative to the player, tap keys for one 0.05 s step, and possess a
 * pet. AsClient runs code in client mode and then replays the packages it sent as if they came
 * from this player's client, so one process plays both sides. Tests then check ownership, attack
 * targets, XP credit, stuns, tooltips and console command output. Dispose exits possession,
 * removes every entity within 100 m of the spot, clears ownership and tracking, and waits out the
 * throttles so the next test starts clean.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using PL = NecromancerTome.Patch_ItemActionSpawnEntity_Spawn_PetLimit;

namespace NecromancerTome.Tests
{
    /// <summary>Pets and summon books (issue 7), at x = 7000; each test leaves no pet, entity or order behind.</summary>
    [Collection("Game")]
    public class PetTests : IDisposable
    {
        /// <summary>
        /// The spot sits one block above ground; Dispose measures its cleanup radius from it.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(7000.5f, World.GroundY + 1, 0.5f);
        private readonly GameFixture g;
        private readonly EntityPlayerLocal p;
        private readonly World w;
        /// <summary>
        /// Tooltip count when the instance is created; Shown looks only at tooltips added after it,
        /// so hints from earlier tests don't count.
        /// </summary>
        private readonly int tips = GameManager.Tooltips.Count;

        public PetTests(GameFixture _g)
        {
            g = _g;
            p = g.Player;
            w = p.world;
            p.SetPosition(Spot);
            p.rotation = Vector3.zero;
            // Hit info is refreshed after the move and turn, so orders aimed through the crosshair
            // see the new view.
            p.UpdateHitInfo();
        }

        public void Dispose()
        {
            Possession.Exit("test");
            ConnectionManager.Instance.IsServer = true;
            ConnectionManager.Instance.Sent.Clear();
            // sqrMagnitude below 1e4 means within 100 m of the spot; every entity there except the
            // player is despawned.
            foreach (Entity e in w.Entities.list.ToArray())
                if (e != p && (e.position - Spot).sqrMagnitude < 1e4f) w.RemoveEntity(e.entityId, EnumRemoveEntityReason.Despawned);
            p.ownedEntities.Clear();
            PetFollowPatch.TrackedPets.Clear();
            p.inventory.SetItem(p.inventory.holdingItemIdx, ItemStack.Empty.Clone());
            g.Frames(2.1f); // past every 2 s throttle
        }

        private bool Shown(string _key) { return GameManager.Tooltips.Skip(tips).Contains(Localization.Get(_key)); }

        private void Fire() { g.Run("necrofire release"); }

        /// <summary>
        /// Takes the player's first owned entity of that class; returns null when there is none or
        /// when the entity is not an EntityAlive.
        /// </summary>
        private EntityAlive Pet(string _class)
        {
            var owned = p.GetOwnedEntities(EntityClass.GetId(_class));
            return owned.Count > 0 ? w.GetEntity(owned[0].Id) as EntityAlive : null;
        }

        /// <summary>Casts the pet's book and returns the pet, moved out of the crosshair.</summary>
        private EntityAlive Summon(string _class)
        {
            // LimitedPets maps a pet class to the book item that summons it.
            g.Run("necrohold " + PL.LimitedPets[_class].SummonItemName);
            Fire();
            EntityAlive pet = Pet(_class);
            pet.SetPosition(p.position + new Vector3(2f, 0f, -2f));
            return pet;
        }

        private EntityAlive Zombie(float _dx, float _dz)
        {
            // The offset is taken from the player's position, as Near's subtraction of p.position
            // shows.
            EntityAlive z = g.Spawn<EntityAlive>("zombieBoe", new Vector3(_dx, 0f, _dz));
            // Hit info is refreshed so a zombie spawned in front of the player counts as under the
            // crosshair.
            p.UpdateHitInfo();
            return z;
        }

        private void Tap(InControl.PlayerAction _key)
        {
            _key.Press();
            g.Frames(0.05f);
            _key.Release();
        }

        private void PressActivate() { Tap(p.playerInput.Activate); }

        /// <summary>Summons the pet and possesses it with the book's second action.</summary>
        private EntityAlive Possess(string _class)
        {
            EntityAlive pet = Summon(_class);
            g.Frames(0.6f); // past the book's repeat guard
            // Action 1 is the book's second action, which possesses the current pet.
            p.inventory.Execute(1, false);
            Assert.True(Possession.IsPossessed(pet));
            g.Frames(0.1f); // the camera goes behind the body
            return pet;
        }

        private EntityAlive Near(EntityAlive _e, float _ahead, float _right)
        {
            // (f.z, 0, -f.x) turns the forward vector a quarter turn to the right seen from above:
            // facing +z (0,0,1) gives right = (1,0,0). Subtracting p.position turns the world
            // point into the player-relative offset that Spawn expects.
            Vector3 f = _e.GetForwardVector();
            return g.Spawn<EntityAlive>("zombieBoe", _e.position + f * _ahead + new Vector3(f.z, 0f, -f.x) * _right - p.position);
        }

        /// <summary>Runs _client as a multiplayer client, then hands what it sent to the server (this process) as from this player's client.</summary>
        private void AsClient(Action _client, float _wait = 0f)
        {
            ConnectionManager cm = ConnectionManager.Instance;
            cm.Sent.Clear();
            // The finally brings the server role back even if _client throws, so the replay below
            // runs on the server.
            try { cm.IsServer = false; _client(); }
            finally { cm.IsServer = true; }
            g.Frames(_wait);
            // ToArray copies the list because processing a package may send more.
            foreach (NetPackage pkg in cm.Sent.ToArray())
            {
                // Each package is stamped with this player's entity as sender, so the server acts
                // on the right owner.
                pkg.Sender = new ClientInfo { entityId = p.entityId };
                pkg.ProcessPackage(w, g.Game);
            }
        }

        [Fact]
        public void OnAClientTheBookSendsSignalsTheServerSummonsOrdersAndRecallsAndThrottlesRepeats()
        {
            g.Run("necrohold bookSummonZombieDog");
            // Both casts happen as a client, where no dog appears; after replay and 2.1 s there is
            // exactly one dog, so the second signal was throttled.
            AsClient(() => { Fire(); Fire(); Assert.Null(Pet("necroZombieDog")); }, 2.1f);
            EntityAlive dog = Pet("necroZombieDog");
            Assert.Single(p.ownedEntities);
            Assert.True(Shown("necroPetRecallHint"));
            dog.SetPosition(p.position + new Vector3(2f, 0f, -2f));
            EntityAlive z = Zombie(0f, 5f);
            // Firing again with a zombie in the crosshair sends an attack order rather than a
            // second summon.
            AsClient(Fire);
            Assert.Same(z, dog.GetAttackTarget());
            // Activate as a client asks the server to recall: the dog is removed and ownership
            // cleared.
            AsClient(PressActivate, 2.1f);
            Assert.Null(w.GetEntity(dog.entityId));
            Assert.Empty(p.ownedEntities);
            Assert.True(Shown("necroZombieDogRecalled"));
            g.Frames(2.1f); // the server's own check shares the client's throttle here
            AsClient(PressActivate, 2.1f);
            Assert.True(Shown("necroZombieDogNothingToRecall"));
        }

        [Fact]
        public void OnAClientTheSwarmBookSendsItsSignalAndTheServerSpawnsTheSwarmOnce()
        {
            // Three books in hand; two casts spawn one swarm and use up one book, and the repeat
            // shows the already-active hint.
            g.Run("necrohold bookSummonInsectSwarm 3");
            AsClient(() => { Fire(); Fire(); });
            Assert.NotNull(Pet("necroInsectSwarm"));
            Assert.Single(p.ownedEntities);
            Assert.Equal(2, p.inventory.holdingItemStack.count);
            Assert.True(Shown("necroInsectSwarmAlreadyActive"));
        }

        private static void Hurt(EntityAlive _e, int _by, int _amount, bool _bleed = false)
        {
            // A bleed comes from no entity and carries the bleeding buff class, which is how a
            // delayed kill is traced back to the last bite; any other hit is bashing damage from
            // entity _by.
            _e.DamageEntity(_bleed ? new DamageSource(EnumDamageSource.Internal, EnumDamageTypes.Bleeding) { BuffClass = new BuffClass { Name = "buffInjuryBleeding" } }
                : new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Bashing, _by), _amount, false);
        }

        [Fact]
        public void PetKillsAndBleedKillsSoonAfterABiteGiveTheOwnerXpANecroDeathGivesNone()
        {
            EntityAlive dog = Summon("necroZombieDog");
            int xp = p.XP;
            Hurt(Zombie(3f, 3f), dog.entityId, 1000);
            // A kill by the dog gives the owner 200 XP.
            Assert.Equal(xp + 200, p.XP);
            // The zombie is 25 m away, so the dog's guarding never adds bites of its own.
            EntityAlive bitten = Zombie(-3f, 25f); // beyond the dog's guard range: only this bite
            Hurt(bitten, dog.entityId, 10);
            // A bleed kill 17 s after the bite still pays 200; the next test shows that at 18.2 s
            // it pays nothing, so the credit window ends between the two.
            g.Frames(17f);
            Hurt(bitten, -1, 1000, true);
            Assert.Equal(xp + 400, p.XP);
            // Killing the pet itself gives the owner no XP.
            Hurt(dog, p.entityId, 1000);
            Assert.Equal(xp + 400, p.XP);
        }

        [Fact]
        public void ABleedKillMoreThan18SecondsAfterTheLastBiteGivesTheOwnerNothing()
        {
            EntityAlive dog = Summon("necroZombieDog");
            EntityAlive bitten = Zombie(-3f, 25f); // beyond the dog's guard range: only this bite
            int xp = p.XP;
            Hurt(bitten, dog.entityId, 10);
            g.Frames(18.2f);
            Hurt(bitten, -1, 1000, true);
            Assert.True(bitten.IsDead());
            Assert.Equal(xp, p.XP);
        }

        /// <summary>Summons the dog and orders it at a zombie 5 m ahead; returns the zombie.</summary>
        private EntityAlive DogAtZombie(out EntityAlive _dog)
        {
            // The dog is summoned out of the crosshair, so the zombie 5 m ahead is what Fire
            // targets.
            _dog = Summon("necroZombieDog");
            EntityAlive z = Zombie(0f, 5f);
            Fire();
            Assert.Same(z, _dog.GetAttackTarget());
            return z;
        }

        [Fact]
        public void ADogOrderedAtAZombieBitesItToDeathAndTheOwnerGetsTheXpAndTheKill()
        {
            int xp = p.XP, kills = p.KillCount;
            float counted = p.Buffs.GetCustomVar("necroZombieKillsCVar");
            EntityAlive z = DogAtZombie(out EntityAlive dog);
            // Eight seconds is enough for the dog to kill the zombie on its own.
            g.Frames(8f);
            Assert.True(z.IsDead());
            Assert.Same(dog, z.entityThatKilledMe);
            Assert.Equal(xp + 200, p.XP);
            Assert.Equal(kills + 1, p.KillCount);
            // A kill by the pet also counts in the player's kill total and in the zombie-kills
            // custom variable.
            Assert.Equal(counted + 1f, p.Buffs.GetCustomVar("necroZombieKillsCVar"));
        }

        [Fact]
        public void AHurtDogFeedsOnTheCorpseOfItsKillAndGainsHealth()
        {
            EntityAlive z = DogAtZombie(out EntityAlive dog);
            // 50 damage leaves the dog below full health, so feeding has something to restore.
            Hurt(dog, z.entityId, 50);
            // Steps at most 200 × 0.05 s = 10 s, stopping as soon as the zombie dies.
            for (int i = 0; i < 200 && !z.IsDead(); i++) g.Frames(0.05f);
            Assert.True(z.IsDead());
            int hp = dog.Health;
            g.Frames(2.1f);
            Assert.True(dog.GetDistance(z) < 2.5f);
            // Within 2.1 s of the kill the dog is at the corpse and has gained at least 10 health
            // without going over its maximum.
            Assert.InRange(dog.Health, hp + 10, dog.GetMaxHealth());
        }

        [Theory]
        [InlineData("necroInsectSwarm", false)]
        [InlineData("necroZombieGriffin", true)]
        public void AFlyerSentAtThePlayerTakesTheNearestZombieTheSwarmSkippingCharmedOnesNeverThePossessed(string _class, bool _takesCharmed)
        {
            // The flyer starts at (1,0,0), about 1 m from the possessed zombie, 2.8 m from the
            // charmed one and 9 m from the free one. The possessed one is never taken; the griffin
            // takes the nearest of the rest, the charmed one, while the swarm skips it and takes
            // the free one.
            EntityAlive possessed = Zombie(1f, -1f), charmed = Zombie(3f, -2f), free = Zombie(10f, 0f);
            charmed.Buffs.AddBuff("buffNecroDeviatorCharm");
            EntityAlive flyer = g.Spawn<EntityAlive>(_class, new Vector3(1f, 0f, 0f));
            Assert.True(Possession.Enter(p, possessed));
            g.Frames(0.05f);
            Assert.Same(_takesCharmed ? charmed : free, flyer.GetAttackTarget());
        }

        [Fact]
        public void CharmedAndAlliesDropCharmedOrPossessedTargetsFlyersNeverTargetPlayersTurretsIgnorePets()
        {
            EntityAlive a = Zombie(3f, 3f), b = Zombie(-3f, 3f), c = Zombie(4f, -4f);
            a.Buffs.AddBuff("buffNecroDeviatorCharm");
            b.Buffs.AddBuff("buffNecroDeviatorCharm");
            // A charmed zombie refuses a charmed target but keeps a plain one.
            a.SetAttackTarget(b, 100);
            Assert.Null(a.GetAttackTarget());
            a.SetAttackTarget(c, 100);
            Assert.Same(c, a.GetAttackTarget());
            EntityAlive dog = Summon("necroZombieDog");
            Assert.True(Possession.Enter(p, c));
            // While c is possessed, neither the dog nor a charmed zombie keeps it as a target.
            dog.SetAttackTarget(c, 100);
            Assert.Null(dog.GetAttackTarget());
            a.SetAttackTarget(c, 100);
            Assert.Null(a.GetAttackTarget());

            foreach (string t in new[] { "Auto", "Mini" })
            {
                // Both turret controller types are created by reflection and placed at the dog's
                // spot; Origin.position turns the world position into scene space. Each must
                // choose the possessed zombie, not the pet beside it.
                var turret = new GameObject("turret").AddComponent(Type.GetType(t + "TurretFireController, Game"));
                turret.transform.position = dog.position - Origin.position;
                turret.GetType().GetMethod("findTarget").Invoke(turret, null);
                Assert.Same(c, turret.GetType().GetField("currentEntityTarget").GetValue(turret));
            }
            Possession.Exit("test");

            EntityAlive griffin = Summon("necroZombieGriffin");
            // A griffin sent at the player takes the nearby zombie instead; with nothing within
            // reach from 60 m away it ends up with no target.
            griffin.SetAttackTarget(p, 100);
            Assert.Same(c, griffin.GetAttackTarget());
            griffin.SetPosition(p.position + new Vector3(0f, 0f, 60f));
            griffin.SetAttackTarget(p, 100);
            Assert.Null(griffin.GetAttackTarget());
        }

        [Fact]
        public void AVictimZombieDyingOnTheServerDropsTheVictimBagAndBecomesASearchableCorpse()
        {
            EntityAlive z = Zombie(3f, 3f);
            z.Buffs.AddBuff("buffNecroVictim");
            Hurt(z, p.entityId, 1000);
            Assert.True(CorpseLoot.IsSearchable(z));
            // The victim bag has to be an EntityLootContainerVictim within 1.5 m of the corpse.
            Assert.Contains(w.Entities.list, e => e.EntityClass?.entityClassName == "EntityLootContainerVictim" && e.GetDistance(z) < 1.5f);
            // The corpse is taken off the static searchable set so later tests don't find it
            // there.
            CorpseLoot.SearchableCorpses.Remove(z.entityId);
        }

        [Fact]
        public void DuringABloodMoonPartyForThePlayerDrivingTheSnakeAboutHalfTheSpawnsAreErasers()
        {
            AIDirectorBloodMoonParty party = new AIDirectorBloodMoonParty();
            int eraser = EntityClass.GetId("zombieEraser");
            // Without snake control ten spawns include no eraser.
            for (int i = 0; i < 10; i++) party.SpawnZombie(w, p, p.position, p.position);
            Assert.DoesNotContain(party.zombies, z => z.entityClass == eraser);
            party.zombies.Clear();
            try
            {
                SnakeControl.Controlling = true;
                // With the snake driven, 40 spawns must hold 10 to 30 erasers; the wide band
                // around 20 allows for randomness.
                for (int i = 0; i < 40; i++) party.SpawnZombie(w, p, p.position, p.position);
            }
            finally { SnakeControl.Controlling = false; }
            Assert.InRange(party.zombies.Count(z => z.entityClass == eraser), 10, 30);
        }

        [Fact]
        public void APossessedWolfLeapsAtTheZombieInViewAndKnocksItDown()
        {
            EntityAlive wolf = Possess("necroZombieWolf");
            // One zombie 6 m straight ahead and one 5 m ahead and 4 m to the right; the leap must
            // take only the first.
            EntityAlive z = Near(wolf, 6f, 0f), aside = Near(wolf, 5f, 4f);
            Tap(p.playerInput.Secondary);
            g.Frames(0.2f);
            Assert.True(wolf.GetDistance(z) < 2.5f);
            Assert.Equal(EnumEntityStunType.Kneel, z.bodyDamage.CurrentStun);
            Assert.Equal(EnumEntityStunType.None, aside.bodyDamage.CurrentStun);
        }

        [Fact]
        public void APossessedBearRoarsRearsUpSmashesBlocksAndTakesHalfDamage()
        {
            EntityAlive bear = Possess("necroZombieBear");
            // Zombies at 2 m ahead, 12 m to the right and 16 m to the left. The roar draws the
            // first two and not the third, so its reach lies between 12 and 16 m.
            EntityAlive close = Near(bear, 2f, 0f), far = Near(bear, 0f, 12f), beyond = Near(bear, 0f, -16f);
            Tap(p.playerInput.Activate);
            g.Frames(0.6f);
            Assert.Same(bear, close.GetAttackTarget());
            Assert.Same(bear, far.GetAttackTarget());
            Assert.Null(beyond.GetAttackTarget());
            Tap(p.playerInput.Secondary);
            // Rearing up stuns only the close zombie.
            Assert.Equal(EnumEntityStunType.Kneel, close.bodyDamage.CurrentStun);
            Assert.Equal(EnumEntityStunType.None, far.bodyDamage.CurrentStun);

            // The block goes 1.5 m ahead of the bear and two blocks up, where the smash reaches
            // it.
            Vector3i wall = World.worldToBlockPos(bear.position + bear.GetForwardVector() * 1.5f) + new Vector3i(0, 2, 0);
            g.Place("cobblestoneMaster", wall);
            try
            {
                Tap(p.playerInput.Primary);
                g.Frames(1f);
                // One smash puts 300 damage on the block.
                Assert.Equal(300, w.GetBlock(wall).damage);
            }
            finally { g.Place("air", wall); }
            int hp = bear.Health;
            Hurt(bear, close.entityId, 10);
            // A 10-point hit takes only 5 health from the possessed bear.
            Assert.Equal(hp - 5, bear.Health);
        }

        [Fact]
        public void NeckAndCarryCommandsSetAndPrintTheirStateTheNeckBonesOfAPossessedGriffin()
        {
            try
            {
                // The command replies are asserted word for word, so any change to their text
                // breaks these checks.
                Assert.Equal("gap 0.2, без разгона с ношей - да", g.RunText("necrocarry gap 0.2"));
                Assert.Equal("gap 0.2, без разгона с ношей - нет", g.RunText("necrocarry run off"));
                Assert.Equal("доворот шеи выключен", g.RunText("necroneck off"));
                Assert.Equal("mix 0.7", g.RunText("necroneck mix 0.7"));
                // With no possessed griffin, show reports that there are no bones.
                Assert.Equal("костей нет - вселитесь в стервятника", g.RunText("necroneck show"));
                Possess("necroZombieGriffin");
                g.Frames(0.2f);
                Assert.StartsWith("mix 0.7 (выкл), вес 0, полёт не снят\n  Head сейчас", g.RunText("necroneck show"));
            }
            finally
            {
                // The finally puts the static carry and neck settings back for the tests that
                // follow.
                Possession.CarryGap = 0f;
                Possession.CarryNoRun = true;
                VultureNeck.Enabled = true;
                VultureNeck.Mix = 0.5f;
            }
        }

        [Fact]
        public void CharmGlowEyeGlowOrderCrosshairAndTheThreadKnifeHoldRunAndSetTheirLooks()
        {
            EntityAlive z = Zombie(0f, 6f);
            z.Buffs.AddBuff("buffNecroDeviatorCharm");
            Transform glow = z.emodel.meshTransform.Find("Ptl_RadiatedParticlesOnMesh");
            // Charm adds a particle glow on the mesh at scale 0.2 with a translucent green start
            // colour.
            Assert.Equal(Vector3.one * 0.2f, glow.localScale);
            Assert.Equal(new Color(0.2f, 1f, 0.3f, 0.5f), glow.GetComponent<ParticleSystem>().main.startColor.color);

            EntityAlive dog = Summon("necroZombieDog");
            Material eyes = new Material(Shader.Find("Standard"));
            eyes.SetTexture("_MainTex", new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "dog_eyes" });
            eyes.SetColor("_EmissionColor", Color.black);
            GameObject head = new GameObject("Head");
            head.transform.SetParent(dog.emodel.meshTransform, false);
            head.AddComponent<MeshRenderer>().sharedMaterial = eyes;
            // Standard error is captured so that the check below can require that no line
            // containing "EXC " was written.
            var err = new System.IO.StringWriter();
            var stderr = Console.Error;
            Console.SetError(err);
            try
            {
                g.Frames(1.1f); // the supervisor lights the eyes; the order crosshair draws on the zombie
                // Hold type 2 is forced for the third-person body; the asserts below expect 2 on
                // the body animator and 0 on the first-person arms.
                g.Run("necroheld tphold 2");
                p.SetFirstPersonView(false, false);
                g.Run("necrohold necroWpnBladeNecroKnifeThread");
                g.Frames(0.1f);
                p.inventory.LogToolBeltUsageEvent();
            }
            finally
            {
                // Restores standard error, the forced hold type and first-person view even when a
                // step throws.
                Console.SetError(stderr);
                ThreadKnifeBody.TpHold = 0;
                p.SetFirstPersonView(true, false);
            }
            Assert.DoesNotContain("EXC ", err.ToString());
            Assert.Equal(PetEyeGlow.EyeColour * PetEyeGlow.EmissionIntensity, head.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_EmissionColor"));
            var av = (AvatarLocalPlayerController)p.emodel.avatarController;
            Assert.Equal(2, av.CharacterBody.Animator.GetInteger(AvatarController.weaponHoldTypeHash));
            Assert.Equal(0, av.FPSArms.Animator.GetInteger(AvatarController.weaponHoldTypeHash));
        }

        [Fact]
        public void BookSummonsTheDogRecallingOtherSpeciesThenOrdersItAtTheZombieInTheCrosshair()
        {
            EntityAlive wolf = Summon("necroZombieWolf");
            EntityAlive dog = Summon("necroZombieDog");
            // Summoning the dog recalls the wolf and shows the wolf's recalled hint, leaving the
            // dog as the only owned entity.
            Assert.Null(w.GetEntity(wolf.entityId));
            Assert.True(Shown("necroZombieWolfRecalled"));
            Assert.Equal(new[] { dog.entityId }, p.ownedEntities.Select(o => o.Id));
            Fire();
            // Firing with nothing under the crosshair shows a no-target hint instead of summoning
            // again.
            Assert.True(Shown("necroPetNoTarget"));
            EntityAlive z = Zombie(0f, 5f);
            Fire();
            Assert.Same(z, dog.GetAttackTarget());
            Assert.Single(w.EntityAlives, e => e.EntityClass.entityClassName == "necroZombieDog");

            // Two swarm books: the first cast spawns the swarm and uses one book, the second shows
            // the already-active hint; the dog stays owned throughout.
            g.Run("necrohold bookSummonInsectSwarm 2");
            Fire();
            Fire();
            Assert.NotNull(Pet("necroInsectSwarm"));
            Assert.True(Shown("necroInsectSwarmAlreadyActive"));
            Assert.Equal(1, p.inventory.holdingItemStack.count);
            Assert.Same(dog, Pet("necroZombieDog"));
        }

        [Fact]
        public void ASummonedPetIsOwnedTrackedFollowsItsOwnerAndShowsTheRecallHint()
        {
            EntityAlive dog = Summon("necroZombieDog");
            // Summoning registers the pet with its owner in the follow tracker and adds the follow
            // task to its AI.
            Assert.Contains(PetFollowPatch.TrackedPets, t => t.PetEntityId == dog.entityId && t.OwnerEntityId == p.entityId);
            Assert.NotNull(dog.aiManager.tasks.GetTask<NecroFollowOwnerTask>());
            Assert.True(Shown("necroPetRecallHint"));
            dog.SetPosition(p.position + new Vector3(0f, 0f, 8f));
            g.Frames(3f);
            // Moved 8 m away, the dog is back within 1.3 m of follow slot 0 after 3 s.
            Assert.True((dog.position - NecroFollowOwnerTask.SlotPosition(p, 0, w)).magnitude < 1.3f);
        }

        [Fact]
        public void TheSupervisorGuardsTheOwnerBringsBackFarAndFallenPetsAndForgetsADeadOne()
        {
            EntityAlive dog = Summon("necroZombieDog");
            EntityAlive z = Zombie(6f, 6f);
            // Within 1.1 s the supervisor sets a zombie near the owner as the dog's target.
            g.Frames(1.1f);
            Assert.Same(z, dog.GetAttackTarget());
            z.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Bashing), 1000, false);
            // A dog 50 m away is brought back to within 4 m of the owner.
            dog.SetPosition(p.position + new Vector3(50f, 0f, 0f));
            g.Frames(1.1f);
            Assert.True(dog.GetDistance(p) < 4f);
            // At y = 2 the dog is below ground; the supervisor lifts it above GroundY.
            dog.SetPosition(new Vector3(Spot.x, 2f, Spot.z));
            g.Frames(1.1f);
            Assert.True(dog.position.y > World.GroundY);
            // Once the dog is dead, its ownership and tracking entry are dropped.
            dog.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Bashing), 1000, false);
            g.Frames(1.1f);
            Assert.Empty(p.ownedEntities);
            Assert.Empty(PetFollowPatch.TrackedPets);
        }

        [Fact]
        public void BookSecondActionPossessesThePetOrSaysThereIsNone()
        {
            g.Run("necrohold bookSummonZombieDog");
            p.inventory.Execute(1, false);
            // With no pet out, the second action shows a hint instead of possessing.
            Assert.True(Shown("necroPetNothingToPossess"));
            EntityAlive dog = Summon("necroZombieDog");
            g.Frames(0.6f);
            p.inventory.Execute(1, false);
            Assert.True(Possession.Active);
            Assert.True(Possession.IsPossessed(dog));
        }

        [Fact]
        public void InteractWithTheBookRecallsThePetOrSaysThereIsNothingToRecall()
        {
            g.Run("necrohold bookSummonZombieDog");
            // Activate with no pet out shows the nothing-to-recall hint.
            PressActivate();
            Assert.True(Shown("necroZombieDogNothingToRecall"));
            EntityAlive dog = Summon("necroZombieDog");
            PressActivate();
            Assert.Null(w.GetEntity(dog.entityId));
            Assert.Empty(p.ownedEntities);
            Assert.True(Shown("necroZombieDogRecalled"));
            try
            {
                // With the far-recall distance at 50, leaving possession of a dog 60 m away
                // recalls it instead of letting it walk back.
                Assert.Equal("necropetfar: recall farther than 50 blocks", g.RunText("necropetfar 50"));
                EntityAlive far = Possess("necroZombieDog");
                far.SetPosition(p.position + new Vector3(60f, 0f, 0f));
                Tap(p.playerInput.Reload);
                Assert.False(Possession.Active);
                Assert.Null(w.GetEntity(far.entityId));
                Assert.Equal("necropetfar: off - the pet always walks back", g.RunText("necropetfar off"));
            }
            finally { PetFarRecall.Distance = 100f; }
        }
    }
}
