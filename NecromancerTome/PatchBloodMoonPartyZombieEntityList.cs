/*
 * While a blood moon party spawns a zombie for a local player and SnakeControl.Controlling is
 * true, about half of the group picks become "zombieEraser". The SpawnZombie prefix stores the
 * target for the current thread, the group lookup's postfix reads it, and the finalizer clears it.
 */
using HarmonyLib;
using System;

namespace NecromancerTome;

[HarmonyPatch(typeof(AIDirectorBloodMoonParty), nameof(AIDirectorBloodMoonParty.SpawnZombie))]
public static class Patch_BloodMoonParty_SpawnZombie_Eraser
{
	[ThreadStatic] //to be sure of the thread.
    public static EntityPlayer Target;

    public static void Prefix(EntityPlayer _target)
    {
        Target = _target;
    }

    public static void Finalizer()
    {
        // A finalizer runs even if spawning throws, so lookups made outside a spawn see null and
        // keep their pick.
        Target = null;
	}
}

[HarmonyPatch(typeof(EntityGroups), nameof(EntityGroups.GetRandomEntityFromGroupMaxTier))]
public static class Patch_EntityGroups_GetRandom_Eraser
{
    public static void Postfix(ref int __result)
    {
        EntityPlayer target = Patch_BloodMoonParty_SpawnZombie_Eraser.Target;

        if (target == null || __result == -1 || !SnakeControl.Controlling || target is not EntityPlayerLocal)
        {
            return;
        }
        if (UnityEngine.Random.value >= 0.5f)
        {
            return;
        }

        int eraserId = EntityClass.FromString("zombieEraser");

        // The swap happens only when the class resolves and is registered; otherwise the original
        // pick stands.
        if (eraserId != -1 && EntityClass.list.ContainsKey(eraserId))
        {
            __result = eraserId;
        }
    }
}
