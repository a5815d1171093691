using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Grabbing a sack animal (EntityClass.PickupItem="necroRabbitSack") puts a necroRabbitSack item straight into the player's
    /// backpack (then belt, then floor) instead of the vanilla grab. Toggle: necrorabbit.
    /// </summary>
    public static class RabbitGrab
    {
        public const string SackItem = "necroRabbitSack";
        /// <summary>Entity is a sack animal: its EntityClass.PickupItem is "necroRabbitSack".</summary>
        public static bool IsSackAnimal(EntityAlive _e)
            => (_e != null) && _e.EntityClass != null && _e.EntityClass.PickupItem == SackItem;
        /// <summary>The item is a rabbit sack.</summary>
        public static bool IsSack(ItemValue _iv)
            => (_iv != null) && (_iv.ItemClass != null) && (_iv.ItemClass.GetItemName() == SackItem);
        public static bool Enabled = true;
    }

    /// <summary>
    /// Grab of a sack animal: a necroRabbitSack item goes to the backpack, else the belt, else is dropped at the player's feet;
    /// the collect events fire, the pickup sound plays and the animal is collected.
    /// </summary>
    [HarmonyPatch(typeof(EntityAlive), nameof(EntityAlive.OnEntityActivated))]
    public static class Patch_EntityAlive_OnEntityActivated_RabbitGrab
    {
        /// <summary>Prefix: replaces the vanilla grab for sack animals.</summary>
        public static bool Prefix(EntityAlive __instance, EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
        {
            // Returning true runs the vanilla grab for every other command, a missing player,
            // non-sack animals, or when the switch is off.
            if (!RabbitGrab.Enabled || (_command.commandId != "grab") || (_playerFocusing == null) || !RabbitGrab.IsSackAnimal(__instance)) return true;

            ItemClass ic = ItemClass.GetItemClass(RabbitGrab.SackItem, false);
            // Without the sack item class the vanilla grab runs, so the animal is never collected
            // without a sack.
            if (ic == null) { Debug.LogWarning("[NecromancerTome] RabbitGrab: нет предмета necroRabbitSack - захват ванильный"); return true; }

            ItemStack stack = new ItemStack(new ItemValue(ic.Id), 1);
            string dest = "рюкзак";
            // The same stack is offered to the bag, then the belt, then dropped; dest records
            // where it went for the log line.
            if ((_playerFocusing.bag == null) || !_playerFocusing.bag.AddItem(stack))
            {
                dest = "пояс";
                if ((_playerFocusing.inventory == null) || !_playerFocusing.inventory.AddItem(stack))
                {
                    dest = "под ноги";
                    // The drop is placed half a unit above the player's position.
                    _playerFocusing.world.gameManager.ItemDropServer(stack, _playerFocusing.GetPosition() + Vector3.up * 0.5f, Vector3.zero, -1, 60f);
                }
            }

            // feedback to the player, then Collect on the animal.
            _playerFocusing.MinEventContext.Other = __instance;
            _playerFocusing.FireEvent(MinEventTypes.onSelfCollectedEntity);
            __instance.MinEventContext.Other = _playerFocusing;
            __instance.FireEvent(MinEventTypes.onSelfOpenedByEntity);
            Audio.Manager.PlayInsidePlayerHead(ic.Properties.GetString("SoundPickup"));
            // Collect comes after the events and the sound, while the animal is still present.
            __instance.Collect(_playerFocusing.entityId);
            Debug.Log("[NecromancerTome] RabbitGrab: кролик " + __instance.entityId + " пойман, мешок - " + dest);
            // Returning false means the vanilla grab never puts a second item in the hand.
            return false; // skip vanilla grab
        }
    }

    /// <summary>
    /// Activation hint for sack animals: the "necroRabbitGrab" localization text.
    /// </summary>
    [HarmonyPatch(typeof(EntityAlive), nameof(EntityAlive.GetActivationText))]
    public static class Patch_EntityAlive_GetActivationText_RabbitGrab
    {
        public static void Postfix(EntityAlive __instance, ref string __result)
        {
            // Off or non-sack entities keep the vanilla hint.
            if (RabbitGrab.Enabled && RabbitGrab.IsSackAnimal(__instance))
                __result = Localization.Get("necroRabbitGrab");
        }
    }

    /// <summary>
    /// After ItemActionSpawnEntity.Spawn with a sack held: one sack is taken from the holding slot (the slot is emptied at zero).
    /// </summary>
    [HarmonyPatch(typeof(ItemActionSpawnEntity), nameof(ItemActionSpawnEntity.Spawn), new System.Type[] { typeof(ItemActionData) })]
    public static class Patch_ItemActionSpawnEntity_Spawn_RabbitSack
    {
        public static void Postfix(ItemActionData _actionData)
        {
            ItemInventoryData invData = _actionData?.invData;
            // Only a spawn from a held sack is handled; a missing holder or any other item leaves
            // the inventory as is.
            if (invData?.holdingEntity == null || !RabbitGrab.IsSack(invData.itemValue)) return;
            Inventory inv = invData.holdingEntity.inventory;
            ItemStack stack = inv.GetItem(invData.slotIdx);
            // The slot is read again after Spawn, since it may have changed or been emptied.
            if (stack == null || stack.IsEmpty() || !RabbitGrab.IsSack(stack.itemValue)) return; // slot no longer holds a sack
            // The stack is cloned before the decrement so the instance held in the slot is not
            // mutated in place; SetItem then stores the new value.
            stack = stack.Clone();
            stack.count--;
            // A count of 1 drops to 0 and the slot gets a fresh empty stack instead of a
            // zero-count sack.
            inv.SetItem(invData.slotIdx, stack.count > 0 ? stack : ItemStack.Empty.Clone());
            Debug.Log("[NecromancerTome] RabbitGrab: кролик выпущен из мешка, осталось " + Mathf.Max(0, stack.count));
        }
    }

    /// <summary>
    /// Scrapping a sack: the slot is emptied and the player gets meat, leather and bone per sack (dropped if the inventory is full).
    /// </summary>
    [HarmonyPatch(typeof(ItemActionEntryScrap), nameof(ItemActionEntryScrap.OnActivated))]
    public static class Patch_ItemActionEntryScrap_OnActivated_RabbitSack
    {
        /// <summary>
        /// Yield and YieldCount are parallel arrays and must keep the same length and order.
        /// </summary>
        static readonly string[] Yield    = new string[] { "foodRawMeat", "resourceLeather", "resourceBone" };
        static readonly int[]    YieldCount = new int[] { 10, 2, 5 };

        public static bool Prefix(ItemActionEntryScrap __instance)
        {
            IItemStackController ctl = __instance.ItemController as IItemStackController;
            if (ctl == null) return true;
            ItemStack sack = ctl.ItemStack;
            // Anything other than a non-empty sack falls through to the vanilla scrap.
            if (sack == null || sack.IsEmpty() || !RabbitGrab.IsSack(sack.itemValue)) return true;

            EntityPlayerLocal player = __instance.ItemController.xui.playerUI.entityPlayer;
            XUiM_PlayerInventory pinv = __instance.ItemController.xui.PlayerInventory;
            int count = sack.count;
            // The slot is emptied before the yield is added, so the freed slot can take part of
            // the yield when the inventory is full.
            ctl.ItemStack = ItemStack.Empty.Clone();
            for (int i = 0; i < Yield.Length; i++)
            {
                ItemClass ic = ItemClass.GetItemClass(Yield[i], false);
                // An item missing from the item list is skipped; the other yields are still given.
                if (ic == null) continue;
                // The yield scales with the stack size: scrapping 3 sacks gives 30 meat, 6 leather
                // and 15 bone.
                ItemStack yield = new ItemStack(new ItemValue(ic.Id), YieldCount[i] * count);
                // Whatever does not fit is dropped at the player's position, so no yield is lost.
                if (!pinv.AddItem(yield))
                    GameManager.Instance.ItemDropServer(yield, player.GetPosition(), new Vector3(0.5f, 0f, 0.5f));
            }
            ctl.WindowGroup?.Controller?.SetAllChildrenDirty();
            Audio.Manager.PlayInsidePlayerHead("rabbitdeath");
            Debug.Log("[NecromancerTome] RabbitGrab: разобрано мешков с кроликами - " + count);
            return false; // skip vanilla scrap
        }
    }

    /// <summary>Console command 'necrorabbit' — switch for the sack grab.</summary>
    public class ConsoleCmdNecroRabbit : ConsoleCmdAbstract
    {
        public override bool IsExecuteOnClient => true;
        public override bool AllowedInMainMenu => false;
        public override string[] getCommands() => new string[] { "necrorabbit" };
        public override string getDescription() => "Necromancer's Tome: grabbed rabbit goes straight to the backpack - switch.";
        public override string getHelp() => "necrorabbit          - status\nnecrorabbit on|off   - off: vanilla grab, the sack goes to the hand like a chicken";
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // Any other argument, or none, only prints the status.
            if (_params.Count >= 1 && (_params[0] == "on" || _params[0] == "off")) RabbitGrab.Enabled = (_params[0] == "on");
            SdtdConsole.Instance.Output("necrorabbit: " + (RabbitGrab.Enabled ? "on - rabbit sack goes to the backpack" : "off - vanilla grab"));
        }
    }
}
