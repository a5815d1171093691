/*
 * Puts items on the ground as one loot sack, or as separate drops when no sack can be made. It
 * also adds a deduplicated map marker for the local player. DropFrom empties an entity's bag into
 * DropSack.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
    // Ноша тела: предметы падают одним мешком (DroppedLootContainer), метка на карте - к нему.
    public static class WolfBag
    {
        public const string SackClass = "DroppedLootContainer";

        public static void DropSack(Vector3 _pos, List<ItemStack> _items)
        {
            World world = GameManager.Instance?.World;
            if (world == null || _items == null || _items.Count == 0)
                return;
            int cls = EntityClass.FromString(SackClass);
            // A sack is created only when the world is not remote and the container class is
            // registered.
            EntityLootContainer sack = !world.IsRemote() && EntityClass.list.ContainsKey(cls)
                ? EntityFactory.CreateEntity(cls, _pos + Vector3.up * 0.3f) as EntityLootContainer
                : null;
            if (sack?.bag == null)
            {
                // без мешка (клиент или нет класса) предметы падают по одному
                foreach (ItemStack s in _items)
                    GameManager.Instance.ItemDropServer(s, _pos, Vector3.zero);
                Debug.Log("[NecromancerTome] WolfBag: мешка нет - предметы на земле (" + _items.Count + ")");
                return;
            }
            // только свои предметы: список добычи снят, сумка считается открытой
            sack.lootList = null;
            sack.bag.lootList = null;
            // The bag grows to fit every item, so no stack is lost when there are more items than
            // default slots.
            if (sack.bag.SlotCount < _items.Count)
                sack.bag.Resize(_items.Count);
            for (int i = 0; i < _items.Count; i++)
                sack.bag.SetSlot(i, _items[i]);
            // Marking the bag touched treats it as already opened.
            sack.bag.Touched = true;
            world.SpawnEntityInWorld(sack);
            Debug.Log("[NecromancerTome] WolfBag: мешок " + sack.entityId + " в " + _pos.ToString("F1") + ", предметов " + _items.Count);
        }

        // метка на карте местного игрока
        public static void AddWaypoint(Vector3 _pos, string _name)
        {
            EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
            if (player == null)
                return;
            // одна метка на место и имя
            Waypoint mark = new Waypoint { pos = World.worldToBlockPos(_pos), name = Localization.Get(_name), icon = "ui_game_symbol_backpack" };
            // The check matches the block position and the localized name, so repeated calls for
            // the same place and name add one marker.
            if (player.Waypoints.Collection.Exists(w => w.pos == mark.pos && w.name == mark.name))
                return;
            player.Waypoints.Collection.Add(mark);
            Debug.Log("[NecromancerTome] WolfBag: метка " + mark.name + " в " + mark.pos + " для " + player.EntityName);
        }

        // сумка тела (питомца) - мешком на землю, пока тело ещё в мире
        public static void DropFrom(EntityAlive _e, string _reason)
        {
            if (_e?.bag == null || _e.bag.IsEmpty())
                return;
            List<ItemStack> items = new List<ItemStack>();
            // Clones of the non-empty stacks are taken before Clear, so DropSack gets independent
            // copies while the entity's bag is emptied.
            foreach (ItemStack s in _e.bag.GetSlots())
                if (s != null && !s.IsEmpty())
                    items.Add(s.Clone());
            _e.bag.Clear();
            DropSack(_e.position, items);
            Debug.Log("[NecromancerTome] WolfBag: " + _e.EntityName + " (" + _e.entityId + ") " + _reason + " - сумка мешком (" + items.Count + ")");
        }
    }
}
