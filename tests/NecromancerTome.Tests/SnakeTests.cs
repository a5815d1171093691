/*
 * These xUnit tests drive the knife radial, snake-spirit scouting, the knife power strike and
 * zombie denial, all through a shared GameFixture that runs frames and console commands. The
 * constructor places the player at a fixed spot facing zero and saves the world time. Dispose
 * undoes whatever a test may leave behind: the server flag, the MpGate, the chunk observer, snake
 * mode, the forced tide, health and the held item. Radial and EnterAtNight give the common start:
 * hold the knife, open its radial and, at clock 23000, pick entry 1. The network tests play both
 * client and server in one process by flipping ConnectionManager.IsServer and reading the packages
 * collected in its Sent list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace NecromancerTome.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share the GameFixture and are not run in parallel with
    /// each other.
    /// </summary>
    [Collection("Game")]
    public class SnakeTests : IDisposable
    {
        /// <summary>
        /// The threaded grip variant of the knife is this name with "Thread" appended.
        /// </summary>
        private const string Knife = "necroWpnBladeNecroKnife";
        private readonly GameFixture g;
        private readonly EntityPlayerLocal p;
        /// <summary>
        /// Saved so Dispose can put the clock back after a test has moved it.
        /// </summary>
        private readonly ulong time;

        public SnakeTests(GameFixture _g)
        {
            g = _g;
            p = g.Player;
            time = p.world.worldTime;
            // Every test starts on the same cell one above ground, with rotation zero, so "ahead"
            // is +z.
            p.SetPosition(new Vector3(5000.5f, World.GroundY + 1, 0.5f));
            p.rotation = Vector3.zero;
        }

        /// <summary>
        /// xUnit calls Dispose after each test, even a failed one. Snake mode is left explicitly.
        /// When MindPalace is active, the clock is set to 8000 for the 0.1 s of frames, and only
        /// then is the saved time restored.
        /// </summary>
        public void Dispose()
        {
            ConnectionManager.Instance.IsServer = true;
            MpGate.Enabled = true;
            if (p.ChunkObserver != null) g.Game.RemoveChunkObserver(p.ChunkObserver);
            p.ChunkObserver = null;
            if (SnakeMode.Active) SnakeMode.Exit(p);
            if (MindPalace.Active) p.world.worldTime = 8000;
            g.Frames(0.1f);
            p.world.worldTime = time;
            SnakeMode.ForceTide = null;
            p.Health = p.GetMaxHealth();
            p.inventory.SetItem(p.inventory.holdingItemIdx, ItemStack.Empty.Clone());
        }

        /// <summary>
        /// The entries offered depend on the clock when the radial opens. At the constructor's
        /// time, entries 1 and 2 show clock icons; at 23000 they show the snake and the book.
        /// </summary>
        private XUiC_Radial Radial()
        {
            g.Run("necrohold " + Knife);
            return XUiC_Radial.Open(p.PlayerUI);
        }

        /// <summary>
        /// Joins the entries as "index:icon" with spaces, so a whole radial can be compared as one
        /// string.
        /// </summary>
        private static string Icons(XUiC_Radial _r) { return string.Join(" ", _r.Entries.Select(e => e.CommandIndex + ":" + e.Icon)); }

        /// <summary>
        /// Uses the same night clock value as the radial test. Entry 1 enters snake mode, and the
        /// result is whatever SnakeMode.Snake finds in the world.
        /// </summary>
        private EntityAlive EnterAtNight()
        {
            p.world.worldTime = 23000;
            Radial().SelectEntry(1);
            return SnakeMode.Snake(p.world);
        }

        [Fact]
        public void KnifeRadialSwitchesGripAndOpensSnakeAndMindPalaceAtNight()
        {
            XUiC_Radial r = Radial();
            // Entry 3 switches to the threaded grip. That grip's radial offers only entries 0 and
            // 3, and entry 0 switches back.
            Assert.Equal("0:ui_game_symbol_player 1:ui_game_symbol_clock 2:ui_game_symbol_clock 3:resourceSewingKit", Icons(r));
            r.SelectEntry(3);
            Assert.Equal(Knife + "Thread", p.inventory.holdingItem.Name);
            r = XUiC_Radial.Open(p.PlayerUI);
            Assert.Equal("0:NecromancersKnife 3:resourceSewingKit", Icons(r));
            r.SelectEntry(0);
            Assert.Equal(Knife, p.inventory.holdingItem.Name);

            // At 23000, entry 2 enters MindPalace and mind control. After that, the held item's
            // first action no longer offers a radial.
            p.world.worldTime = 23000;
            r = XUiC_Radial.Open(p.PlayerUI);
            Assert.Equal("0:ui_game_symbol_player 1:ui_game_symbol_tracking_snake 2:ui_game_symbol_book 3:resourceSewingKit", Icons(r));
            r.SelectEntry(2);
            Assert.True(MindPalace.Active);
            Assert.True(MindControl.Controlling);
            Assert.False(p.inventory.holdingItem.Actions[0].HasRadial());
        }

        [Fact]
        public void SnakeModeAtNightSpawnsTheSpiritForHealthDrivesItAndReloadReturnsToTheBody()
        {
            // The spirit appears 1.4 to 3.5 ahead along z. Health drops to 5 from full (compare
            // EnteringLeavesAtLeastOneHealth, where 3 becomes 1), and the view goes to third
            // person.
            EntityAlive s = EnterAtNight();
            Assert.True(SnakeMode.Active);
            Assert.Equal("necroSnakeSpirit", s.EntityClass.entityClassName);
            float ahead = s.position.z - p.position.z;
            Assert.InRange(ahead, 1.4f, 3.5f);
            Assert.Equal(5, p.Health);
            Assert.False(p.bFirstPersonView);
            // Control and the body's ragdoll start only once frames run, not at the moment of
            // entry.
            g.Frames(0.5f);
            Assert.True(SnakeControl.Controlling);
            Assert.True(p.emodel.IsRagdollActive);
            Vector3 body = p.position, from = s.position;
            // One second of forward input moves the spirit 2.5 to 3.5 along z, while the body
            // keeps exactly the same position.
            p.playerInput.Move.Y = 1f;
            g.Frames(1f);
            p.playerInput.Move.Y = 0f;
            Assert.InRange(s.position.z - from.z, 2.5f, 3.5f);
            Assert.Equal(body, p.position);

            // A reload press held for 0.05 s ends the mode and removes the spirit at once. Ragdoll
            // off and first person come back only after another 0.1 s of frames.
            p.playerInput.Reload.Press();
            g.Frames(0.05f);
            p.playerInput.Reload.Release();
            Assert.False(SnakeMode.Active);
            Assert.Null(p.world.GetEntity(s.entityId));
            g.Frames(0.1f);
            Assert.False(p.emodel.IsRagdollActive);
            Assert.True(p.bFirstPersonView);
        }

        /// <summary>
        /// Each case ends a running mode in a different way: the clock jumps to 24000 + 5000 =
        /// 29000, the tide is switched on, the spirit is killed, or the body is moved 120 back
        /// along z. All of them must give the same cleanup within 0.1 s.
        /// </summary>
        [Theory]
        [InlineData("morning")]
        [InlineData("tide")]
        [InlineData("lost")]
        [InlineData("far")]
        public void SnakeModeEnds(string _why)
        {
            EntityAlive s = EnterAtNight();
            g.Frames(0.5f);
            Assert.True(SnakeControl.Controlling);
            if (_why == "morning") p.world.worldTime = 24000 + 5000;
            if (_why == "tide") g.Run("necrotide on");
            if (_why == "lost") p.world.RemoveEntity(s.entityId, EnumRemoveEntityReason.Killed);
            if (_why == "far") p.SetPosition(p.position + new Vector3(0f, 0f, -120f));
            g.Frames(0.1f);
            Assert.False(SnakeMode.Active);
            Assert.False(SnakeControl.Controlling);
            Assert.Null(p.world.GetEntity(s.entityId));
            Assert.True(p.bFirstPersonView);
        }

        [Fact]
        public void EnteringLeavesAtLeastOneHealth()
        {
            p.Health = 3;
            EnterAtNight();
            Assert.True(SnakeMode.Active);
            Assert.Equal(1, p.Health);
        }

        [Fact]
        public void ByDayOrInTheTideTheSpiritStaysInTheBody()
        {
            // At the constructor's clock, entry 1 does nothing. At 23000 with the tide forced on,
            // entry 1 is refused with the tide tooltip and health stays at 100.
            Radial().SelectEntry(1);
            Assert.False(SnakeMode.Active);
            p.world.worldTime = 23000;
            Assert.Equal("necrotide: прилив, сейчас прилив", g.RunText("necrotide on"));
            GameManager.Tooltips.Clear();
            XUiC_Radial.Open(p.PlayerUI).SelectEntry(1);
            Assert.False(SnakeMode.Active);
            Assert.Equal(Localization.Get("necroBloodTide"), GameManager.Tooltips.Single());
            Assert.Equal(100, p.Health);
            Assert.Equal("necrotide: нет прилива, сейчас не прилив", g.RunText("necrotide off"));
            // 6 * 24000 + 23000 = 167000. In auto mode the command reports a tide at this clock.
            p.world.worldTime = 6 * 24000 + 23000;
            Assert.Equal("necrotide: по часам, сейчас прилив", g.RunText("necrotide auto"));
        }

        [Fact]
        public void TheServerSweepRemovesASnakeWithoutOwner()
        {
            // A spirit spawned directly has no owner, and 2.1 s of frames is enough for the server
            // sweep to remove it.
            EntityAlive stray = g.Spawn<EntityAlive>("necroSnakeSpirit", new Vector3(0f, 0f, 3f));
            g.Frames(2.1f);
            Assert.Null(p.world.GetEntity(stray.entityId));
        }

        [Fact]
        public void SnakeVisionAndCrosshairRunWhileControllingAndTheScreenIsRestored()
        {
            // The Vibrant effect material is first set to known values (white, saturation 1.2,
            // gamma 1), so the restore after exit can be checked against them.
            ScreenEffects.ScreenEffect grade = p.ScreenEffectManager.loadedEffects.First(e => e.Name == "Vibrant");
            grade.Material.SetColor("_color", Color.white);
            grade.Material.SetFloat("saturation", 1.2f);
            grade.Material.SetFloat("_Gamma", 1f);
            StringWriter log = new StringWriter();
            // Standard error is captured so that any logged "EXC" fails the test. It is restored
            // in finally so a failed assert does not leave it redirected.
            TextWriter err = Console.Error;
            Console.SetError(log);
            try
            {
                EntityAlive s = EnterAtNight();
                g.Frames(0.5f);
                Assert.Equal(SnakeVision.DefaultColor, grade.Material.GetColor("_color"));
                Assert.Equal(0.6f, grade.Material.GetFloat("saturation"));
                // "gamma 2" followed by "reset" brings gamma back to 1 while the snake saturation
                // of 0.6 stays. The camera sits about 3 from a point 1.2 above the spirit.
                SnakeVision.Command(new List<string> { "gamma", "2" }, p);
                SnakeVision.Command(new List<string> { "reset" }, p);
                Assert.Equal((1f, 0.6f), (grade.Material.GetFloat("_Gamma"), grade.Material.GetFloat("saturation")));
                Assert.Equal(0.5f, grade.TargetIntensity);
                Assert.InRange(Vector3.Distance(p.cameraTransform.position, s.position + Vector3.up * 1.2f), 2.9f, 3.1f);
                SnakeMode.Exit(p);
                g.Frames(0.1f);
            }
            finally { Console.SetError(err); }
            Assert.Equal(Color.white, grade.Material.GetColor("_color"));
            Assert.Equal(1.2f, grade.Material.GetFloat("saturation"));
            Assert.Equal(0f, grade.TargetIntensity);
            Assert.Equal(new Vector3(0f, 1.6f, 0f), p.cameraTransform.localPosition);
            Assert.DoesNotContain("EXC", log.ToString());
        }

        // --- scouting over the network: this process plays the client and, with IsServer switched, the server
        private static NetPackageAddRemoveBuff Packet(EntityPlayer _owner, string _name, int _ticket, Vector3 _data = default)
        {
            // Builds a buff package as a client would send it. The ticket goes in the instigator
            // id slot, and the position is scaled by 64 and rounded into a Vector3i, so z = 6
            // becomes 384.
            NetPackageAddRemoveBuff pkg = new NetPackageAddRemoveBuff().Setup(_owner.entityId, _name, 0f, true, _ticket,
                new Vector3i(Mathf.RoundToInt(_data.x * 64), Mathf.RoundToInt(_data.y * 64), Mathf.RoundToInt(_data.z * 64)));
            // The sender is set to the owner, so the server sees the request as coming from the
            // player itself.
            pkg.Sender = new ClientInfo { entityId = _owner.entityId };
            return pkg;
        }

        /// <summary>
        /// Reads a non-public instance field by reflection. An unknown name gives a null FieldInfo
        /// and so an exception.
        /// </summary>
        private static T Field<T>(object _o, string _name) { return (T)_o.GetType().GetField(_name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_o); }

        /// <summary>
        /// Processes a package as the server. Sent is cleared before and after, so the result holds
        /// only this package's answers and nothing leaks into the next check.
        /// </summary>
        private NetPackage[] OnServer(NetPackage _pkg)
        {
            ConnectionManager cm = ConnectionManager.Instance;
            cm.IsServer = true;
            cm.Sent.Clear();
            _pkg.ProcessPackage(p.world, g.Game);
            NetPackage[] sent = cm.Sent.ToArray();
            cm.Sent.Clear();
            return sent;
        }

        /// <summary>
        /// Lists every living entity of class necroSnakeSpirit in the world.
        /// </summary>
        private static EntityAlive[] Spirits(World _w) { return _w.Entities.list.OfType<EntityAlive>().Where(e => e.EntityClass.entityClassName == "necroSnakeSpirit").ToArray(); }

        [Fact]
        public void AClientScoutsThroughTheServerWhichSpawnsMovesAndEndsTheSpirit()
        {
            ConnectionManager cm = ConnectionManager.Instance;
            // The server refuses scouting without a chunk observer (see the "noobserver" case).
            p.ChunkObserver = g.Game.AddChunkObserver(p.position, false, 2, p.entityId);
            p.world.worldTime = 23000;
            Radial();
            // As a client, picking entry 1 does not enter locally; it sends exactly one
            // necroSnakeNetEnter package.
            cm.IsServer = false;
            cm.Sent.Clear();
            XUiC_Radial.Open(p.PlayerUI).SelectEntry(1);
            NetPackageAddRemoveBuff enter = Assert.IsType<NetPackageAddRemoveBuff>(cm.Sent.Single());
            Assert.Equal("necroSnakeNetEnter", Field<string>(enter, "buffName"));
            Assert.False(SnakeMode.Active);

            // The server compares this sender with the owner, as the "impostor" case shows.
            enter.Sender = new ClientInfo { entityId = p.entityId };
            // The server answers with one Ready package, whose instigatorPos.x carries the new
            // spirit's entity id. No enter buff is left on the player.
            NetPackage ready = OnServer(enter).Single();
            Assert.Equal("necroSnakeNetReady", Field<string>(ready, "buffName"));
            EntityAlive spirit = Spirits(p.world).Single();
            Assert.Equal(spirit.entityId, Field<Vector3i>(ready, "instigatorPos").x);
            Assert.False(p.Buffs.HasBuff("necroSnakeNetEnter"));

            // Back on the client side, Ready starts snake mode with the scout tooltip, and half a
            // second of forward input makes the client send pose packages.
            cm.IsServer = false;
            GameManager.Tooltips.Clear();
            ready.ProcessPackage(p.world, g.Game);
            p.playerInput.Move.Y = 1f;
            g.Frames(0.5f);
            p.playerInput.Move.Y = 0f;
            Assert.True(SnakeMode.Active);
            Assert.True(SnakeControl.Controlling);
            Assert.Equal(Localization.Get("necroSnakeNetScout"), GameManager.Tooltips.Single());
            NetPackageAddRemoveBuff[] poses = cm.Sent.OfType<NetPackageAddRemoveBuff>().Where(x => Field<string>(x, "buffName") == "necroSnakeNetPose").ToArray();
            Assert.NotEmpty(poses);

            // The pose packages carry the same ticket the client put in its enter request.
            int ticket = Field<int>(enter, "instigatorId");
            Vector3 to = new Vector3(5000.5f, 61f, 6f);
            // A pose at z 6 moves the spirit there with no reply. A pose 40 further along z makes
            // the server answer End and remove the spirit.
            Assert.Empty(OnServer(Packet(p, "necroSnakeNetPose", ticket, to)));
            Assert.Equal(to, spirit.position);
            NetPackage end = OnServer(Packet(p, "necroSnakeNetPose", ticket, to + new Vector3(0f, 0f, 40f))).Single();
            Assert.Equal("necroSnakeNetEnd", Field<string>(end, "buffName"));
            Assert.Empty(Spirits(p.world));

            cm.IsServer = false;
            // The client processing End leaves both snake mode and snake control.
            end.ProcessPackage(p.world, g.Game);
            Assert.False(SnakeMode.Active);
            Assert.False(SnakeControl.Controlling);
        }

        [Theory]
        [InlineData("day", true)]
        [InlineData("tide", true)]
        [InlineData("noknife", true)]
        [InlineData("gate", true)]
        [InlineData("noobserver", true)]
        [InlineData("impostor", false)]
        public void TheServerRefusesAScoutingRequest(string _why, bool _answered)
        {
            // Each case breaks one condition. Every case gets an End answer except "impostor",
            // whose sender id differs from the owner's and which gets no answer at all.
            p.world.worldTime = _why == "day" ? 8000UL : 23000UL;
            if (_why != "noknife") Radial();
            if (_why == "tide") SnakeMode.ForceTide = true;
            if (_why == "gate") MpGate.Enabled = false;
            if (_why != "noobserver") p.ChunkObserver = g.Game.AddChunkObserver(p.position, false, 2, p.entityId);
            NetPackageAddRemoveBuff enter = Packet(p, "necroSnakeNetEnter", 5);
            if (_why == "impostor") enter.Sender = new ClientInfo { entityId = p.entityId + 1 };
            NetPackage[] sent = OnServer(enter);
            Assert.Empty(Spirits(p.world));
            Assert.Equal(_answered ? "necroSnakeNetEnd" : null, sent.Select(x => Field<string>(x, "buffName")).SingleOrDefault());
        }

        [Fact]
        public void WhileScoutingTheOwnerSeesChunksAndEntitiesAroundTheSpirit()
        {
            ChunkManager cm = g.Game.chunkManager;
            p.ChunkObserver = g.Game.AddChunkObserver(p.position, false, 0, p.entityId);
            p.world.worldTime = 23000;
            Radial();
            // A rabbit at z 40 with a tracking range of 30 lies outside the player's reach before
            // scouting.
            EntityAlive far = g.Spawn<EntityAlive>("animalRabbit", new Vector3(0f, 0f, 40f));
            NetEntityDistributionEntry track = new NetEntityDistributionEntry(far, 30);
            long spiritChunkAhead = WorldChunkCache.MakeChunkKey(312, 2);
            try
            {
                cm.DetermineChunksToLoad();
                track.updatePlayerEntity(p);
                Assert.DoesNotContain(spiritChunkAhead, cm.chunksToLoad);
                Assert.Empty(track.trackedPlayers);

                // After the enter request and a pose at z 19, the chunk with this key is requested
                // and the rabbit is tracked for the player. Its position package then goes out
                // exactly once.
                Assert.Single(OnServer(Packet(p, "necroSnakeNetEnter", 9)));
                g.Frames(1f);
                Assert.Empty(OnServer(Packet(p, "necroSnakeNetPose", 9, new Vector3(5000.5f, 61f, 19f))));
                cm.DetermineChunksToLoad();
                Assert.Contains(spiritChunkAhead, cm.chunksToLoad);
                track.updatePlayerEntity(p);
                Assert.Contains(p, track.trackedPlayers);
                ConnectionManager.Instance.Sent.Clear();
                ConnectionManager.Instance.SendPackage(new NetPackageEntityPosAndRot().Setup(far), false, p.entityId, -1, far.entityId, null, 30);
                Assert.Single(ConnectionManager.Instance.Sent);

                // End clears the spirit, and the next tracking update drops the player from the
                // rabbit again.
                Assert.Empty(OnServer(Packet(p, "necroSnakeNetEnd", 9)));
                Assert.Empty(Spirits(p.world));
                track.updatePlayerEntity(p);
                Assert.Empty(track.trackedPlayers);
            }
            finally { p.world.RemoveEntity(far.entityId, EnumRemoveEntityReason.Unloaded); }
        }

        /// <summary>
        /// The cases cover four outcomes. 21 health deals 45 and 20 health falls back to 20. With
        /// the DeadStorm mod, even 40 health gives 20. With the tide, 11 health still gives 45.
        /// Every fallback to 20 also shows the no-health tooltip and plays itembreak.
        /// </summary>
        [Theory]
        [InlineData(21, false, false, 45)]
        [InlineData(20, false, false, 20)]
        [InlineData(40, true, false, 20)]
        [InlineData(11, false, true, 45)]
        public void TheKnifePowerStrikeNeedsHealthOrBecomesTheNormalStrike(int _health, bool _storm, bool _tide, int _damage)
        {
            g.Run("necrohold " + Knife);
            if (_storm) p.inventory.holdingItemItemValue.modifications = new[] { ItemClass.GetItem("necroModKnifeDeadStorm") };
            if (_tide) g.Run("necrotide on");
            p.Health = _health;
            EntityAlive z = g.Spawn<EntityAlive>("zombieArlene", new Vector3(0f, 0f, 1.5f));
            GameManager.Tooltips.Clear();
            Audio.Manager.Played.Clear();
            // Execute with the secondary action index, first not released and then released,
            // performs one strike on the zombie 1.5 ahead.
            p.inventory.Execute(1, false);
            p.inventory.Execute(1, true);
            // The zombie is removed before the asserts, but its Health still reads the value left
            // by the strike.
            p.world.RemoveEntity(z.entityId, EnumRemoveEntityReason.Unloaded);
            Assert.Equal(z.GetMaxHealth() - _damage, z.Health);
            Assert.Equal(_damage == 20, GameManager.Tooltips.Contains(Localization.Get("necroKnifeNoHealth")));
            Assert.Equal(_damage == 20, Audio.Manager.Played.Contains("itembreak"));
        }

        [Fact]
        public void DeniedZombiesDropThePlayerRunAwayAndAtMostTwoScreamAFrame()
        {
            // Three zombies at x -2, 0 and 2, four ahead. Each has its attack target cleared at
            // once by ScareFrom.
            EntityAlive[] zs = new[] { -2f, 0f, 2f }.Select(x => g.Spawn<EntityAlive>("zombieArlene", new Vector3(x, 0f, 4f))).ToArray();
            try
            {
                Audio.Manager.Played.Clear();
                foreach (EntityAlive z in zs)
                {
                    z.SetAttackTarget(p, 1200);
                    NecroFleeSnakeTask.ScareFrom(z, p, HandHolds.DenyRange, HandHolds.DenySpeed, HandHolds.DenyFarDistance);
                    Assert.Null(z.GetAttackTarget());
                }
                g.Frames(0.1f);
                // All three are scared in the same frame, yet only two alert sounds play within
                // 0.1 s.
                Assert.Equal(2, Audio.Manager.Played.Count(x => x == "zombiefemalescoutalert"));
                g.Frames(6f);
                // After 6 s, each zombie is more than 20 away and none has taken the player back
                // as a target.
                foreach (EntityAlive z in zs) Assert.True(Vector3.Distance(z.position, p.position) > 20f);
                foreach (EntityAlive z in zs) Assert.Null(z.GetAttackTarget());
            }
            finally { foreach (EntityAlive z in zs) p.world.RemoveEntity(z.entityId, EnumRemoveEntityReason.Unloaded); }
        }
    }
}
