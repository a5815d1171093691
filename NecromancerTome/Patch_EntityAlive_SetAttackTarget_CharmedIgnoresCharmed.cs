using System;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Prefix on <see cref="EntityAlive.SetAttackTarget(EntityAlive, int)"/>: necromancer allies never select a
    /// possessed target, and charmed entities never select a charmed or possessed target.
    /// </summary>
    [HarmonyPatch(typeof(EntityAlive), nameof(EntityAlive.SetAttackTarget), new Type[] { typeof(EntityAlive), typeof(int) })]
    public static class Patch_EntityAlive_SetAttackTarget_CharmedIgnoresCharmed
    {
        // Harmony passes the argument by ref, so setting it to null makes the original method
        // receive null and clear the target instead of keeping the old one.
        public static void Prefix(EntityAlive __instance, ref EntityAlive _attackTarget)
        {
            if (__instance == null || _attackTarget == null)
                return;
            // This check runs before the charm test, so a necromancer ally that is also charmed
            // still drops a possessed target.
            if (Possession.IsPossessed(_attackTarget) && SnakeControl.IsNecroEntity(__instance))
            {
                _attackTarget = null;
                return;
            }
            if (!NecroCharmSide.IsCharmed(__instance))
                return;
            // A charmed attacker keeps any target that is neither charmed nor possessed.
            if (!NecroCharmSide.IsCharmed(_attackTarget) && !Possession.IsPossessed(_attackTarget))
                return;
            _attackTarget = null;
        }
    }
}
