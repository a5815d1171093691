/*
 * Holds constants for the necromancer blood item, plus two helpers for the local player: one plays
 * a hurt sound chosen by damage size, the other checks whether any knife is carried on the belt or
 * in the backpack.
 */
using UnityEngine;
using HarmonyLib;

namespace NecromancerTome
{
    // Кровь некроманта: константы, звук боли и проверка ножа у игрока.
    public static class NecromancerBloodPatch
    {
        public const string BloodItemName = "resourceNecromancerBlood";
        public const float HealthCostFraction = 0.9f;
        public const int PainSoundBigDamage = 15;

        // Звук боли: громкий при большом уроне, иначе тихий
        public static void PlayPainSound(EntityPlayerLocal _player, int _damage)
        {
            if (_player == null)
            {
                return;
            }
            // Damage of 16 picks the loud sound and 15 the quiet one. An empty quiet sound falls
            // back to the loud one, and if that is empty too, nothing plays.
            string sound = _damage > PainSoundBigDamage ? _player.GetSoundHurt() : _player.GetSoundHurtSmall();
            if (string.IsNullOrEmpty(sound))
            {
                sound = _player.GetSoundHurt();
            }
            if (string.IsNullOrEmpty(sound))
            {
                return;
            }
            _player.PlayOneShot(sound);
        }

        // Любой нож на поясе или в рюкзаке.
        public static bool HasAnyKnife(EntityPlayerLocal player)
        {
            // A missing inventory or bag counts as having no knife, but the player itself must not
            // be null.
            return ContainsKnife(player.inventory?.ItemGrid) || ContainsKnife(player.bag?.ItemGrid);
        }

        private static bool ContainsKnife(ItemStackGrid grid)
        {
            if (grid == null)
            {
                return false;
            }
            for (int i = 0; i < grid.Length; i++)
            {
                ItemStack stack = grid.GetItem(i);
                // A knife is recognised by the item class DisplayType "meleeKnife", not by the
                // item name, and empty stacks are ignored.
                if (stack != null && !stack.IsEmpty() && stack.itemValue?.ItemClass?.DisplayType == "meleeKnife")
                {
                    return true;
                }
            }
            return false;
        }
    }
}
