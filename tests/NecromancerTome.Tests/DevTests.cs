/*
 * Exercises the developer console commands: hand poses, held-item seat, animator parameters, world
 * editing, player cheats, frame measuring and the diagnostic patches. Each test calls At to move
 * the player to a known spot with empty hands, runs commands through g.RunText or g.Run, and
 * asserts the exact reply and its effect on the world, player or rig. Global state the commands
 * change (poses, hold types, god mode, World's player, patch counters) is put back in finally,
 * because the GameFixture is shared. Log captures Console.Error, and Static resets private static
 * counters, so tests of "at most N" log lines start from zero.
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
    /// <summary>Hands, body and the developer commands (area D, around x = 8000).</summary>
    [Collection("Game")]
    public class DevTests
    {
        private readonly GameFixture g;
        public DevTests(GameFixture _g) { g = _g; }

        /// <summary>
        /// Puts the player on the block-column centre (+0.5 on x and z), one above ground, facing
        /// rotation zero. It empties every inventory slot and selects slot 0, so each test starts
        /// the same way whatever earlier tests left.
        /// </summary>
        private EntityPlayerLocal At(float _x)
        {
            EntityPlayerLocal p = g.Player;
            p.SetPosition(new Vector3(_x + 0.5f, World.GroundY + 1, 0.5f));
            p.rotation = Vector3.zero;
            for (int i = 0; i < p.inventory.SlotCount; i++) p.inventory.SetItem(i, ItemStack.Empty.Clone());
            p.inventory.SetHoldingItemIdx(0);
            return p;
        }

        /// <summary>What the game logged while _a ran.</summary>
        private static string Log(Action _a)
        {
            TextWriter old = Console.Error;
            StringWriter w = new StringWriter();
            Console.SetError(w);
            try { _a(); }
            finally { Console.SetError(old); }
            return w.ToString();
        }

        /// <summary>
        /// Formats the coordinates as three space-separated integers, the form the commands take.
        /// </summary>
        private static string Xyz(Vector3i _p) { return _p.x + " " + _p.y + " " + _p.z; }

        /// <summary>
        /// Writes a private static field by reflection. The tests use it to zero the patches' log
        /// counters before checking their caps.
        /// </summary>
        private static void Static(Type _t, string _field, object _v) { _t.GetField(_field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, _v); }

        [Fact]
        public void PoseStoresBoneAnglesAndTheDriverPutsThemOnTheRigEachFrame()
        {
            At(8000);
            try
            {
                Assert.Equal("LeftHand = 10 20 30", g.RunText("necropose LeftHand 10 20 30"));
                // "add" adds to the stored angles: 10+1, 20+2, 30+3 gives 11 22 33.
                Assert.Equal("LeftHand = 11 22 33", g.RunText("necropose add LeftHand 1 2 3"));
                g.Frames(0.1f);
                Assert.Equal("LeftHand = 11 22 33 (задана)", g.RunText("necropose show LeftHand"));
                Assert.Equal("нет кости Tail", g.RunText("necropose Tail 1 2 3"));
                Assert.Equal("хват «отрицание»", g.RunText("necropose deny"));
                g.Frames(0.1f);
                // After the "deny" grip and one frame, the driver must have put 45 0 0 on the
                // right hand's local angles.
                Assert.Equal("45 0 0", HandPose.F(HandPose.Bone("RightHand").localEulerAngles));
                Assert.Equal("пальцы Left: сгиб 30, веер 0", g.RunText("necropose fingers Left 30"));
                Assert.Equal("RightHand от камеры: наклон 10, от себя 20, разворот 30", g.RunText("necropose aim RightHand 10 20 30"));
                g.Frames(0.1f);
                Assert.Equal("RightHand - снова от родителя (от аниматора или заданная)", g.RunText("necropose unaim RightHand"));
                Assert.Equal("заморозка остальных костей выключена", g.RunText("necropose freeze off"));
                Assert.Equal("всего костей 31 + от камеры 0, включена True", g.Run("necropose save").Last());
                g.Run("necropose pifpaf");
                g.Run("necropose open");
                Assert.Equal("всего костей 19 + от камеры 0, включена True", g.Run("necropose save").Last());
                Assert.Equal("поза выключена", g.RunText("necropose off"));
                Assert.Equal("поза очищена", g.RunText("necropose clear"));
                // After "clear", a malformed add (one number instead of three) gets the usage
                // text, which starts with the mod's name.
                Assert.StartsWith("NecromancerTome: поза рук", g.RunText("necropose add LeftHand 1"));
            }
            finally { g.Run("necropose freeze"); HandPose.ResetAll(); }
        }

        [Fact]
        public void HeldStoresTheSeatAndHoldNChangesTheHoldTypeAndTakesTheItemAgain()
        {
            EntityPlayerLocal p = At(8000);
            ItemClass bone = ItemClass.GetItemClass("resourceBone");
            try
            {
                // Puts three bones in hand first, so "necroheld" has an item to work on.
                g.Run("necrohold resourceBone 3");
                Assert.Equal("хват предмета в руке: 0", g.RunText("necroheld hold"));
                Assert.Equal("resourceBone: хват 0 -> 5", g.RunText("necroheld hold 5"));
                // "hold 5" changes the item class's own HoldType, not just the held copy. The
                // finally block therefore sets it back to 0.
                Assert.Equal(5, bone.HoldType.Value);
                Assert.Equal(1, p.inventory.holdingItemData.physicalItemValue.Seed);
                Assert.Equal("предмет resourceBone, модель нет: сдвиг (см) 1 2 3, поворот 0 0 0, масштаб 1", g.RunText("necroheld pos 1 2 3"));
                g.Run("necroheld rot 0 90 0");
                // The reply shows the earlier position and rotation together with the new scale,
                // so the settings accumulate until "off".
                Assert.Equal("предмет resourceBone, модель нет: сдвиг (см) 1 2 3, поворот 0 90 0, масштаб 2", g.RunText("necroheld scale 2"));
                // A scale of 0 is rejected with the usage text.
                Assert.StartsWith("NecromancerTome: посадка", g.RunText("necroheld scale 0"));
                g.Frames(0.1f);
                Assert.Equal("посадка сброшена", g.RunText("necroheld off"));
                Assert.StartsWith("хват тела для ножа-для-нитей: 2;", g.RunText("necroheld tphold 2"));
                Assert.Equal(2, ThreadKnifeBody.TpHold);
            }
            finally { bone.HoldType.Value = 0; g.Run("necroheld off"); g.Run("necroheld tphold 0"); }
        }

        [Fact]
        public void BodyCommandsDumpAndHoldAnimatorParametersAndZdanceMakesTheNearestZombieDance()
        {
            EntityPlayerLocal p = At(8000);
            EntityAlive z = g.Spawn<EntityAlive>("zombieArlene", new Vector3(0f, 0f, 6f));
            try
            {
                // The dump lists every matching parameter on its own line, so only its last line
                // is checked: IsFPV as a Bool reads 1.
                Assert.EndsWith("\n  IsFPV (Bool) = 1", g.RunText("necrobody params IsFPV"));
                Assert.Equal("WeaponHoldType = 3 (держим; unset - отпустить)", g.RunText("necrobody set WeaponHoldType 3"));
                g.Frames(0.1f);
                // The value is checked after a frame, because the held parameter must still read 3
                // after the animator has run.
                Assert.Equal(3, NecroBody.Anim().GetInteger("WeaponHoldType"));
                Assert.Equal("нет параметра Tail (necrobody params)", g.RunText("necrobody set Tail 1"));
                Assert.Equal("WeaponHoldType отпущен", g.RunText("necrobody unset WeaponHoldType"));
                Assert.Equal(z.EntityName + " (id " + z.entityId + ") танцует", g.RunText("necrobody zdance"));
                Assert.True(z.IsDancing);
                g.Run("necrobody zdance off");
                Assert.False(z.IsDancing);
                Assert.Equal("костей рук: 25 - дерево и параметры аниматора в логе (строки necrobones)", g.RunText("necrobones"));
            }
            finally { g.Run("necrobody off"); p.world.RemoveEntity(z.entityId, EnumRemoveEntityReason.Despawned); }
        }

        [Fact]
        public void LookAimPlaceAndDamageChangeTheWorldAndPlayerAndDamageStopsBelowTheMax()
        {
            EntityPlayerLocal p = At(8000);
            Vector3i c = g.Cell(0, 3);
            try
            {
                Assert.Equal("necrolook: yaw 90, pitch 0", g.RunText("necrolook 90"));
                Assert.Equal(90f, p.rotation.y);
                Assert.StartsWith("necrolook: yaw 45, pitch ", g.RunText("necrolook at " + (c.x + 3) + " 61 3"));
                // A target as far along +x as along +z from the player gives yaw 45, checked to
                // three decimals.
                Assert.Equal(45f, p.rotation.y, 3);
                Assert.Equal("necroplace: cobblestoneMaster в " + c + " rot 2", g.RunText("necroplace cobblestoneMaster " + Xyz(c) + " 2"));
                g.Run("necrolook 0 -30");
                Assert.Contains("под прицелом " + c + " cobblestoneMaster rot 2", g.RunText("necroaim"));
                Assert.Equal("necrodamage: cobblestoneMaster в " + c + " повреждение 300/500", g.RunText("necrodamage " + Xyz(c) + " 300"));
                // A second 300 on a block already at 300/500 stops at 499 instead of 800. Capping
                // one below the maximum keeps the block in place, as the next assertion checks.
                Assert.Equal("necrodamage: cobblestoneMaster в " + c + " повреждение 499/500", g.RunText("necrodamage " + Xyz(c) + " 300"));
                Assert.Equal("cobblestoneMaster", p.world.GetBlock(c).Block.GetBlockName());
            }
            finally { g.Place("air", c); }
        }

        [Fact]
        public void HoldSlotFireDropBagAndGodChangeThePlayerAndTheWorld()
        {
            EntityPlayerLocal p = At(8000);
            // This snapshot lets the finally block remove every entity the test spawned, including
            // the zombie, the dropped item and the bag.
            Entity[] had = p.world.Entities.list.ToArray();
            EntityAlive z = g.Spawn<EntityAlive>("zombieArlene", new Vector3(0f, 0f, 1.9f));
            try
            {
                Assert.Equal("necrohold: resourceBone x5 в ячейке 0", g.RunText("necrohold resourceBone 5"));
                // Selecting the empty slot 2 leaves the bare hand held. The fire and release that
                // follow hit the zombie standing 1.9 ahead for exactly 5 damage.
                Assert.Equal("necroslot: в руке 2; 0:resourceBone 1:- 2:- 3:- 4:- 5:- 6:- 7:- 8:- 9:-", g.RunText("necroslot 2"));
                int health = z.Health;
                g.Run("necrofire");
                Assert.Equal("necrofire: отпущено, в руке meleeHandPlayer, заряжено 0", g.RunText("necrofire release"));
                Assert.Equal(health - 5, z.Health);
                Vector3i d = g.Cell(2, -2);
                Assert.Equal("necrodrop: resourceBone x3", g.RunText("necrodrop resourceBone 3 " + Xyz(d)));
                EntityItem item = p.world.Entities.list.OfType<EntityItem>().Last();
                // The dropped item must appear at the centre of block d, which is d plus 0.5 on
                // each axis.
                Assert.Equal(d.ToVector3() + new Vector3(0.5f, 0.5f, 0.5f), item.position);
                // Substring(10) skips the ten-character "necrobag: " prefix, leaving only the new
                // entity's id.
                int bagId = int.Parse(g.RunText("necrobag " + Xyz(d)).Substring(10));
                Entity bag = p.world.GetEntity(bagId);
                Assert.Equal("cntDropBag", bag.lootList);
                Assert.Equal(9, bag.bag.SlotCount);
                Assert.Equal("necrogod: бог, ИИ не видит", g.RunText("necrogod"));
                Assert.True(p.IsGodMode.Value && p.IsIgnoredByAI);
                Assert.Equal("necrogod: обычный", g.RunText("necrogod off"));
                Assert.False(p.IsGodMode.Value || p.IsIgnoredByAI);
            }
            finally { foreach (Entity e in p.world.Entities.list.Except(had).ToArray()) p.world.RemoveEntity(e.entityId, EnumRemoveEntityReason.Despawned); g.Run("necrogod off"); }
        }

        [Fact]
        public void FillSmoothAndClearWorkOnlyInsideTheirArea()
        {
            EntityPlayerLocal p = At(8000);
            World w = p.world;
            Vector3i a = g.Cell(2, 2) + Vector3i.down, b = g.Cell(2, 5) + Vector3i.down, grass = g.Cell(3, 2), far = g.Cell(3, 6);
            try
            {
                g.Place("air", a);
                g.Place("air", b);
                // The rectangle from a to (a.x+1, a.z+2) covers a but not b, which lies at a.z+3.
                // So only a is filled and b stays air.
                Assert.Equal("necrofill: засыпано клеток 1", g.RunText("necrofill " + a.x + " " + a.z + " " + (a.x + 1) + " " + (a.z + 2) + " 60"));
                Assert.Equal("terrForestGround", w.GetBlock(a).Block.GetBlockName());
                Assert.True(w.GetBlock(b).isair);
                Assert.Equal("necrosmooth: краевых клеток 4", g.RunText("necrosmooth " + (b.x - 1) + " " + (b.z - 1) + " " + (b.x + 1) + " " + (b.z + 1) + " 60 -20"));
                Assert.Equal(-20, w.Densities[b + Vector3i.forward]);
                g.Place("treeGrassMaster", grass);
                g.Place("treeGrassMaster", far);
                g.Place("cobblestoneMaster", grass + Vector3i.up);
                // The corners are given as (x, z) then (x-3, z+3), which includes grass but not
                // far at grass.z+4. The cobblestone above grass is not a plant, so the count is 1.
                Assert.Equal("necroclear: растений убрано 1", g.RunText("necroclear " + grass.x + " " + grass.z + " " + (grass.x - 3) + " " + (grass.z + 3)));
                Assert.True(w.GetBlock(grass).isair);
                Assert.Equal("treeGrassMaster", w.GetBlock(far).Block.GetBlockName());
                // The same call restricted to heights 62 to 70 removes nothing at far.
                Assert.Equal("necroclear: растений убрано 0", g.RunText("necroclear " + far.x + " " + far.z + " " + far.x + " " + far.z + " 62 70"));
            }
            finally { foreach (Vector3i c in new[] { a, b }) g.Place("terrForestGround", c); foreach (Vector3i c in new[] { grass, far, grass + Vector3i.up }) g.Place("air", c); }
        }

        [Theory]
        [InlineData("necrolook x")]
        [InlineData("necroplace cobblestoneMaster 1 2")]
        [InlineData("necrohold resourceBone many")]
        [InlineData("necroslot x")]
        [InlineData("necrodrop resourceBone 3")]
        [InlineData("necrofill 1 2 3 4")]
        [InlineData("necrosmooth 1 2 3 4 5 x")]
        [InlineData("necroclear 1 2 3")]
        [InlineData("necrodamage 1 2 3")]
        [InlineData("necrobag 1 2")]
        [InlineData("necrocorpse 1 61 1 noSuchZombie")]
        public void DevCommandsPrintTheirErrorOnAWrongArgumentAndNoPlayerWithoutOne(string _line)
        {
            // Every line here has a missing or malformed argument. With a player present the reply
            // must start "<command>: ошибка - ", and with no player it must be exactly "<command>:
            // нет игрока".
            At(8000);
            string cmd = _line.Split(' ')[0];
            Assert.StartsWith(cmd + ": ошибка - ", g.RunText(_line));
            World w = g.Game.World;
            // Setting World's private "primary" field to null makes the commands find no player.
            // The finally block puts the player back before any other test runs.
            FieldInfo primary = typeof(World).GetField("primary", BindingFlags.NonPublic | BindingFlags.Instance);
            object pl = primary.GetValue(w);
            try
            {
                primary.SetValue(w, null);
                Assert.Equal(cmd + ": нет игрока", g.RunText(_line));
            }
            finally { primary.SetValue(w, pl); }
            g.Frames(1.2f);
        }

        [Fact]
        public void FpsMeasuresFramesOnTheLoopUncappedAndRestoresTheSettings()
        {
            At(8000);
            // The test sets vsync 1 and a target of 60 so it can check that the measurement
            // restores exactly these values.
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = 60;
            Assert.Equal("necrofps: замер 1 с без ограничения кадров", g.RunText("necrofps 1 uncap"));
            Assert.Equal(-1, Application.targetFrameRate);
            Assert.Equal(0, QualitySettings.vSyncCount);
            // 1.6 seconds of frames cover the one-second measurement, after which the result is
            // logged and the settings are restored.
            string log = Log(() => g.Frames(1.6f));
            Assert.Matches(@"\[NecromancerTome\] mailbox: necrofps: кадров (19|20|21), средний 5\d\.\d мс", log);
            Assert.Equal(60, Application.targetFrameRate);
            Assert.Equal(1, QualitySettings.vSyncCount);
        }

        [Fact]
        public void AnExceptionInsideHitIsLoggedAtMostFiveTimesAndRethrown()
        {
            EntityPlayerLocal p = At(8000);
            EntityAlive z = g.Spawn<EntityAlive>("zombieArlene", new Vector3(0f, 0f, 2f));
            // The counter is zeroed so this test's six throws are counted from the first one.
            Static(typeof(Patch_ItemActionAttack_Hit_Diag), "_logged", 0);
            try
            {
                p.UpdateHitInfo();
                WorldRayHitInfo hit = p.HitInfo;
                string log = Log(() =>
                {
                    // With null for several arguments, Hit throws NullReferenceException on each
                    // of the six calls, so the patch must rethrow every time. The log, however,
                    // must hold only five HitDiag lines.
                    for (int i = 0; i < 6; i++)
                        Assert.Throws<NullReferenceException>(() => ItemActionAttack.Hit(hit, p.entityId, EnumDamageTypes.Bashing, 0f, 5f, 1f, 1f, 0f, 0f, "organic", null, new List<string>(), null, damagingItemValue: ItemClass.GetItem("meleeHandPlayer")));
                });
                string[] lines = log.Split('\n').Where(l => l.Contains("HitDiag:")).ToArray();
                Assert.Equal(5, lines.Length);
                Assert.StartsWith("[NecromancerTome] HitDiag: исключение в ItemActionAttack.Hit (NullReferenceException): tag=E_BP_Body", lines[0]);
                Assert.Contains("entity=EntityZombie zombieArlene " + z.entityId + " alive", lines[0]);
                Assert.EndsWith("attacker=EntityPlayerLocal " + p.entityId + ", item=meleeHandPlayer", lines[0].TrimEnd());
            }
            finally { p.world.RemoveEntity(z.entityId, EnumRemoveEntityReason.Despawned); }
        }

        [Fact]
        public void AtlasReloadsAreReportedAtMostFourTimes()
        {
            // The counter is zeroed so the six reloads below are numbered from 1.
            Static(typeof(BlockAtlasProbePatch), "reports", 0);
            string log = Log(() => { for (int i = 0; i < 6; i++) MeshDescription.ReloadTextureArrays(true); });
            // The prefix "[NecromancerTome] BlockAtlasProbe #" is 35 characters long, so l[35] is
            // the report number's first digit. Six reloads must yield reports 1 to 4 only.
            Assert.Equal(new[] { 1, 2, 3, 4 }, log.Split('\n').Where(l => l.StartsWith("[NecromancerTome] BlockAtlasProbe #")).Select(l => l[35] - '0'));
        }
    }
}
