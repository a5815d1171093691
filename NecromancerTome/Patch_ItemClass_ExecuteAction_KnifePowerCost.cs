using HarmonyLib;
using UnityEngine;
using Audio;

namespace NecromancerTome
{
    /// <summary>Нож некроманта: силовой удар доступен, пока здоровье выше порога;
    /// иначе он подменяется обычным ударом. Со штормовым модом порог выше.</summary>
    [HarmonyPatch(typeof(ItemClass), "ExecuteAction")]
    public static class Patch_ItemClass_ExecuteAction_KnifePowerCost
    {
        public const string KnifeName = "necroWpnBladeNecroKnife";
        public const string StormMod = "necroModKnifeDeadStorm";
        public const int Cost = 20;
        public const int StormCost = 40;

        /// <summary>
        /// _actionIdx is by ref so the prefix can swap the power strike for the normal strike
        /// before the original method runs.
        /// </summary>
        public static void Prefix(ItemClass __instance, ref int _actionIdx, ItemInventoryData _data, bool _bReleased)
        {
            // action1 - силовой удар; вызовы без держателя-игрока пропускаем
            if (_actionIdx != 1 || __instance.Name != KnifeName
                || !(_data?.holdingEntity is EntityPlayerLocal player)) return;
            // With the storm mod the threshold is 40, otherwise 20.
            int cost = HasStorm(_data.itemValue) ? StormCost : Cost;
            // в Кровавом Приливе порог вдвое ниже
            if (SnakeMode.IsBloodTide()) cost /= 2;
            // Health must be strictly above the threshold; exactly 20 with threshold 20 still
            // falls back.
            if (player.Health > cost) return;

            _actionIdx = 0;   // action0 - обычный лёгкий удар
            // Sound, tooltip and log fire only on press, not again on release.
            if (!_bReleased)
            {
                Manager.PlayInsidePlayerHead("itembreak");
                GameManager.ShowTooltip(player, Localization.Get("necroKnifeNoHealth", false));
                Debug.Log($"[NecromancerTome] KnifePowerCost: здоровья {player.Health}, плата {cost} - вместо силовой обычный удар");
            }
        }

        // в нож установлен штормовой мод
        static bool HasStorm(ItemValue _iv)
        {
            if (_iv?.modifications == null) return false;
            foreach (ItemValue m in _iv.modifications)
                if (m != null && !m.IsEmpty() && m.ItemClass?.Name == StormMod) return true;
            return false;
        }
    }
}
