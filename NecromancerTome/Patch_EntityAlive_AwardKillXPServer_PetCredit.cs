using HarmonyLib;
using UnityEngine;

// Final step of kill credit: AwardKillXPServer decides who gets the kill XP.
// A kill by a pet is remapped to the pet's owner, a bleed kill goes to the owner
// whose pet bit the victim last, and the death of an own summon gives nothing.
namespace NecromancerTome
{
    [HarmonyPatch(typeof(EntityAlive), "AwardKillXPServer")]
    public static class Patch_EntityAlive_AwardKillXPServer_PetCredit
    {
        public static bool Prefix(EntityAlive __instance, DamageSource _source, ref EntityAlive _killingEntity)
        {
            // The death of one of the mod's own creatures grants no XP to anyone, and the original
            // method is skipped.
            if (__instance != null && SnakeControl.IsNecroEntity(__instance))
            {
                Debug.Log($"[NecromancerTome] PetKillCredit: гибель своего существа {__instance.EntityName} ({__instance.entityId}) - не засчитывается");
                return false;
            }

            if (_source == null)
            {
                return true;
            }

            // Damage over time: by that tick the pet no longer counts as the killer,
            // so the owner is looked up among the recent pet bites.
            if (_source.BuffClass != null)
            {
                EntityPlayer bleedOwner = RecentPetBites.OwnerOf(__instance.entityId);
                // The entity class check guards the XP call, which needs the victim's class entry.
                if (bleedOwner == null || bleedOwner == __instance || !EntityClass.list.ContainsKey(__instance.entityClass))
                {
                    return true;
                }

                // A zero or negative scale would give no XP, so it falls back to full credit.
                float scale = _source.KillXPScale > 0f ? _source.KillXPScale : 1f;
                bleedOwner.AddKillXP(__instance, _source.AttackingItem, scale);
                // Forgotten after crediting so the same victim cannot be credited twice.
                RecentPetBites.Forget(__instance.entityId);
                Debug.Log($"[NecromancerTome] PetKillCredit: bleed kill of {__instance.entityId} credited to owner {bleedOwner.entityId}");
                return false;
            }

            // Player kills and unknown killers keep the original behaviour.
            if (_killingEntity == null || _killingEntity is EntityPlayer)
            {
                return true;
            }

            EntityPlayer ownerPlayer = PetFollowPatch.FindOwnerOfPet(_killingEntity.entityId);
            if (ownerPlayer == null)
            {
                return true;
            }

            Debug.Log($"[NecromancerTome] PetKillCredit: kill by pet {_killingEntity.entityId} credited to owner {ownerPlayer.entityId}");
            // Rewriting the ref parameter makes the original method award the owner, so its own XP
            // rules still apply.
            _killingEntity = ownerPlayer;
            return true;
        }
    }
}
