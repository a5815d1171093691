/*
 * Routes vanilla melee events into FpArms for the possessed zombie's first-person arms. The
 * animator-state patch treats an animator without an AnimationEventBridge as the arms animator.
 * For that animator it sends swing enter and exit to FpArms and skips the vanilla handlers. The
 * OnHoldingUpdate prefix and postfix share a __state flag to catch an attack that was started
 * before the call and ended during it, and they report that as a hit. IsAttackImpact is forced
 * true for the possessed entity while Possession.ForceImpact is set.
 */
using HarmonyLib;

namespace NecromancerTome
{
    // Состояние удара на аниматоре рук от первого лица (без AnimationEventBridge) обрабатывают FpArms, ванильная логика пропускается.
    [HarmonyPatch(typeof(AnimatorMeleeAttackState))]
    public static class Patch_AnimatorMeleeAttackState_FpArms
    {
        /// <summary>
        /// A null animator is never ours; any animator that carries an AnimationEventBridge is left
        /// to vanilla.
        /// </summary>
        static bool Ours(UnityEngine.Animator _a) => _a != null && _a.GetComponent<AnimationEventBridge>() == null;

        [HarmonyPrefix]
        [HarmonyPatch("OnStateEnter")]
        public static bool Enter(AnimatorMeleeAttackState __instance, UnityEngine.Animator animator)
        {
            if (!Ours(animator)) { return true; }
            // Passes the state's RaycastTime to FpArms, then returns false so vanilla OnStateEnter
            // is skipped.
            FpArms.OnSwingEnter(__instance.RaycastTime);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch("OnStateUpdate")]
        public static bool Update(UnityEngine.Animator animator) => !Ours(animator);

        [HarmonyPrefix]
        [HarmonyPatch("OnStateExit")]
        public static bool Exit(UnityEngine.Animator animator)
        {
            if (!Ours(animator)) { return true; }
            FpArms.OnSwingExit();
            return false;
        }
    }

    // у одержимого: атака была начата до OnHoldingUpdate и завершилась в нём - значит, удар прошёл
    [HarmonyPatch(typeof(ItemActionMelee), "OnHoldingUpdate")]
    public static class Patch_ItemActionMelee_OnHoldingUpdate_FpArms
    {
        public static void Prefix(ItemActionData _actionData, out bool __state)
        {
            ItemActionMelee.InventoryDataMelee data = _actionData as ItemActionMelee.InventoryDataMelee;
            // Records the state before the call: the data must be melee data, the attack must
            // already be started, and the holder must be possessed. A null invData passes null to
            // IsPossessed.
            __state = data != null && data.bAttackStarted && Possession.IsPossessed(_actionData.invData?.holdingEntity);
        }

        public static void Postfix(ItemActionData _actionData, bool __state)
        {
            if (__state)
            {
                ItemActionMelee.InventoryDataMelee data = _actionData as ItemActionMelee.InventoryDataMelee;
                // A change from started to not started within this one call is counted as a landed
                // hit.
                if (data != null && !data.bAttackStarted)
                {
                    FpArms.OnZombieHit();    // Hit сработал
                }
            }
        }
    }

    // при Possession.ForceImpact у одержимого момент удара засчитывается всегда
    [HarmonyPatch(typeof(EntityAlive), "IsAttackImpact")]
    public static class Patch_EntityAlive_IsAttackImpact_FpArms
    {
        public static void Postfix(EntityAlive __instance, ref bool __result)
        {
            // This can only turn the result to true; it never clears a true result from vanilla.
            if (Possession.ForceImpact && Possession.IsPossessed(__instance)) { __result = true; }
        }
    }
}
