/*
 * Harmony prefix on the eat action that turns eating a rabbit sack, as recognised by
 * RabbitGrab.IsSack, into butchering, and lets every other item eat normally. On release it takes
 * one sack from the held slot, then gives each yield stack to the bag, the inventory or the
 * ground.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Съесть кролика = разделать: 10 сырого мяса + 2 шкуры + 5 костей, мешок сжирается.
    [HarmonyPatch(typeof(ItemActionEat), nameof(ItemActionEat.ExecuteAction))]
    public static class Patch_ItemActionEat_ExecuteAction_RabbitSack
    {
        /// <summary>
        /// Parallel arrays: Yield[i] is given YieldCount[i] times, so both must keep the same order
        /// and length.
        /// </summary>
        private static readonly string[] Yield = { "foodRawMeat", "resourceLeather", "resourceBone" };
        private static readonly int[] YieldCount = { 10, 2, 5 };

        public static bool Prefix(ItemActionData _actionData, bool _bReleased)
        {
            var invData = _actionData?.invData;
            if (invData == null || !RabbitGrab.IsSack(invData.itemValue))
            {
                // Returning true runs the game's own eat action; false skips it.
                return true;
            }

            // A press without release, or a holder other than the local player, consumes nothing.
            if (!_bReleased || !(invData.holdingEntity is EntityPlayerLocal player))
            {
                return false;
            }

            ItemStack cur = player.inventory.GetItem(invData.slotIdx);
            if (cur == null || cur.IsEmpty() || !RabbitGrab.IsSack(cur.itemValue))
            {
                return false;
            }

            // Decrements a clone and writes it back; a single sack leaves count 0, so the slot
            // gets a fresh empty stack.
            cur = cur.Clone();
            cur.count--;
            player.inventory.SetItem(invData.slotIdx, cur.count > 0 ? cur : ItemStack.Empty.Clone());

            for (int i = 0; i < Yield.Length; i++)
            {
                ItemClass ic = ItemClass.GetItemClass(Yield[i], false);
                // Names that do not resolve are skipped, so the other yields are still given.
                if (ic == null)
                {
                    continue;
                }

                var stack = new ItemStack(new ItemValue(ic.Id, false), YieldCount[i]);
                // Only when both the bag and the inventory refuse the stack is it dropped half a
                // unit above the player.
                if (!player.bag.AddItem(stack) && !player.inventory.AddItem(stack))
                {
                    player.world.gameManager.ItemDropServer(
                        stack, player.GetPosition() + Vector3.up * 0.5f, Vector3.zero, -1, 60f, false);
                }
            }

            player.PlayOneShot("rabbitdeath");
            Debug.Log("[NecromancerTome] RabbitGrab: кролик разделан, мешков осталось " + Mathf.Max(0, cur.count));
            return false;
        }
    }
}
