using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // One bite of the Бансши signals all nearby undead to swarm: the manual does
    // not reveal where the horde is - it arrives at the reader.
    [HarmonyPatch(typeof(ItemActionEat))]
    [HarmonyPatch("consume")]
    public static class Patch_ItemActionEat_Consume_Banshee
    {
        public const string ItemName = "bookBanshee";
        public const string SignalBuffName = "buffNecroBansheeSignal";
        public const int HordeSize = 5;
        public static readonly string[] ZombiePool =
            { "zombieArlene", "zombieBoe", "zombieYo", "zombieJoe" };
        public static readonly System.Random Rand = new System.Random();

        /// <summary>
        /// Runs after every eat action; anything that isn't the banshee book returns at once, so
        /// the patch costs only a name compare on other items.
        /// </summary>
        public static void Postfix(ItemActionData _actionData)
        {
            if (_actionData?.invData?.itemValue?.ItemClass?.Name != ItemName)
                return;
            // Passing the name check means invData is set, but the holding entity and its world
            // can still be null, so both are checked before use.
            var holder = _actionData?.invData?.holdingEntity;
            var world = holder?.world;
            if (holder == null || world == null)
                return;
            Debug.Log("[NecromancerTome] BansheePatch: casting near owner=" + holder.entityId);
            // The alert sound plays before the multiplayer gate, so the reader hears the cast
            // whether or not this side spawns the horde.
            holder.PlayOneShot("zombiefemalescoutalert");
            if (MpGate.Blocked(world))
            {
                // Client casts must not spawn world-authoritative hordes.
                holder.Buffs.AddBuff(SignalBuffName);
                Debug.Log("[NecromancerTome] BansheePatch: horde signal sent to server, owner=" + holder.entityId);
                return;
            }
            SpawnHorde(world, holder);
        }

        /// <summary>
        /// Each of the HordeSize picks is independent, so the pool can repeat and a failed pick is
        /// skipped rather than retried: the horde can come out smaller than HordeSize, down to
        /// zero.
        /// </summary>
        public static void SpawnHorde(World world, EntityAlive holdingEntity)
        {
            Vector3 playerPos = holdingEntity.GetPosition();
            for (var i = 0; i < HordeSize; i++)
            {
                string pick = ZombiePool[Rand.Next(ZombiePool.Length)];
                int classId = EntityClass.GetId(pick);
                if (classId == -1)
                {
                    Debug.LogWarning("[NecromancerTome] BansheePatch: entity class '" + pick + "' not found");
                    continue;
                }
                // Searches 15 to 30 units from the reader; picks with no valid spot are dropped.
                if (!world.GetMobRandomSpawnPosWithWater(playerPos, 15, 30, 15, true, out Vector3 pos))
                {
                    Debug.LogWarning("[NecromancerTome] BansheePatch: no valid spawn position found for " + pick);
                    continue;
                }
                var entity = EntityFactory.CreateEntity(classId, pos,
                    new Vector3(0, holdingEntity.rotation.y, 0));
                entity.SetSpawnerSource(EnumSpawnerSource.StaticSpawner);
                world.SpawnEntityInWorld(entity);
                Debug.Log("[NecromancerTome] BansheePatch: spawned " + pick + " (" + entity.entityId + ") at " + pos);
            }
        }
    }

    // Server relay - the Banshee reading signal, caught on the server where
    // the spawn is authoritative.
    [HarmonyPatch(typeof(EntityBuffs), "AddBuff", typeof(string), typeof(Vector3i), typeof(int), typeof(bool), typeof(bool), typeof(float))]
    public static class Patch_EntityBuffs_AddBuff_BansheeSignal
    {
        // Repeated signals from the same player within this window count as one cast.
        private const float DedupSeconds = 2f;
        /// <summary>
        /// Keyed by entity id, holding the Time.unscaledTime of the last accepted signal.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> _lastSignal = new System.Collections.Generic.Dictionary<int, float>();
        public static void Postfix(EntityBuffs __instance, string _name, EntityBuffs.BuffStatus __result)
        {
            if (_name != Patch_ItemActionEat_Consume_Banshee.SignalBuffName || __result != EntityBuffs.BuffStatus.Added)
                return;
            var holder = __instance?.parent;
            var world = holder?.world;
            if (world == null)
                return;
            // Only the authoritative host acts; remote clients and a disabled gate ignore the
            // buff.
            if (world.IsRemote() || !MpGate.Enabled)
                return;
            float now = Time.unscaledTime;
            // Two signals 1.5 s apart give one horde; 2.5 s apart give two. A dropped signal's
            // buff is removed too, so a later signal is Added again.
            if (_lastSignal.TryGetValue(holder.entityId, out float last) && now - last < DedupSeconds)
            {
                holder.Buffs.RemoveBuff(Patch_ItemActionEat_Consume_Banshee.SignalBuffName);
                return;
            }
            // Crude size cap: past 64 players the whole table is dropped, which also forgets every
            // player's dedup window.
            if (_lastSignal.Count > 64)
                _lastSignal.Clear();
            _lastSignal[holder.entityId] = now;
            // Removing the buff lets the same player signal again later; AddBuff reports Added
            // only when it was not already present.
            holder.Buffs.RemoveBuff(Patch_ItemActionEat_Consume_Banshee.SignalBuffName);
            Debug.Log("[NecromancerTome] BansheePatch: horde signal received server-side, casting near owner=" + holder.entityId);
            Patch_ItemActionEat_Consume_Banshee.SpawnHorde(world, holder);
        }
    }
}
