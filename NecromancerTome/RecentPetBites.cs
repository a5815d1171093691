/*
 * Keeps, for each victim id, the owner of the last pet that damaged it and an expiry 18 seconds
 * later. The DamageEntity postfix writes these entries, and OwnerOf reads them so that
 * damage-over-time kills can be credited. Expired entries are removed either when OwnerOf finds
 * one or during a prune run every 200 remembered bites.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Remembers, for a while, whose pet last hit a victim, so that a later kill by damage
    // over time can be credited to that pet's owner.
    public static class RecentPetBites
    {
        public struct Bite
        {
            public int OwnerEntityId;
            public float ExpiresAt;
        }

        public const float MemorySeconds = 18f;

        public static readonly Dictionary<int, Bite> Bites = new Dictionary<int, Bite>();

        public static void Remember(int _victimEntityId, int _ownerEntityId)
        {
            // A new bite overwrites the previous owner and restarts the window.
            Bites[_victimEntityId] = new Bite
            {
                OwnerEntityId = _ownerEntityId,
                ExpiresAt = Time.time + RecentPetBites.MemorySeconds
            };
        }

        public static void Forget(int _victimEntityId)
        {
            Bites.Remove(_victimEntityId);
        }

        public static EntityPlayer OwnerOf(int _victimEntityId)
        {
            Bite bite;
            if (!Bites.TryGetValue(_victimEntityId, out bite))
            {
                return null;
            }
            // The comparison is strict: a bite at t = 100 expires at 118, is still valid at
            // exactly 118, and is removed at 118.1.
            if (Time.time > bite.ExpiresAt)
            {
                Bites.Remove(_victimEntityId);
                return null;
            }

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            // Returns null if the owner id no longer resolves to a player in the current world.
            return world != null ? world.GetEntity(bite.OwnerEntityId) as EntityPlayer : null;
        }
    }

    [HarmonyPatch(typeof(EntityAlive), nameof(EntityAlive.DamageEntity))]
    public static class Patch_EntityAlive_DamageEntity_RememberPetBite
    {
        public static int callsSincePrune;

        public static void Postfix(EntityAlive __instance, DamageSource _damageSource)
        {
            if (_damageSource == null || __instance == null)
            {
                return;
            }

            int sourceId = _damageSource.getEntityId();
            // Damage with no source id (-1) or from the victim itself is not recorded.
            if (sourceId == -1 || sourceId == __instance.entityId)
            {
                return;
            }

            EntityPlayer owner = PetFollowPatch.FindOwnerOfPet(sourceId);
            if (owner == null)
            {
                return;
            }

            RecentPetBites.Remember(__instance.entityId, owner.entityId);

            // The counter grows only for bites by owned pets, so pruning follows pet activity
            // rather than all damage.
            if (++callsSincePrune >= 200)
            {
                callsSincePrune = 0;
                Prune();
            }
        }

        public static void Prune()
        {
            if (RecentPetBites.Bites.Count == 0)
            {
                return;
            }
            // Expired keys are gathered first because the dictionary cannot be changed while it is
            // being enumerated.
            List<int> expired = new List<int>();
            foreach (KeyValuePair<int, RecentPetBites.Bite> entry in RecentPetBites.Bites)
            {
                if (Time.time > entry.Value.ExpiresAt)
                {
                    expired.Add(entry.Key);
                }
            }
            foreach (int victimId in expired)
            {
                RecentPetBites.Bites.Remove(victimId);
            }
        }
    }

}
