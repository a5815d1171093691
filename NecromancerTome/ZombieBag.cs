/*
 * Keeps the possessed body's bag: a static Bag built in Begin and released in End, two rows high,
 * with the belt slots in the second row read by Belt. Save writes the bag to a file in the save
 * game directory after changes and deletes the file when the bag is null or empty. A file found at
 * Begin therefore comes from a possession that never went through End, and its items are dropped
 * as a sack near the player. End closes the window, drops the bag's contents as a sack at the
 * body, and adds a waypoint there if the body died.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NecromancerTome
{
    // Сумка одержимого: Bag с рядом ячеек пояса и своё окно. Сумка сохраняется в файл;
    // при выходе из одержимости её содержимое падает мешком у тела.
    public static class ZombieBag
    {
        private const string FileName = "NecromancerTome_zombiebag.bin";
        /// <summary>
        /// Also the number of rows in the bag grid and the number of belt slots.
        /// </summary>
        public const int DefaultSlots = 2; // две ячейки пояса
        public const string WaypointName = "necroZombieBagWaypoint";
        /// <summary>
        /// Null means no possession is active; Active and Current only read it.
        /// </summary>
        private static Bag _bag;
        /// <summary>
        /// Bag width; belt slot i maps to grid index _cols + i. With _cols 2, belt slots are
        /// indices 2 and 3 of 4.
        /// </summary>
        private static int _cols;
        /// <summary>
        /// Set by OpenWindow; cleared by the window's close callback, CloseWindow and Forget.
        /// </summary>
        public static bool WindowOpen;

        private static string FilePath
        {
            // Under the current save game directory, so each save has its own bag file.
            get { return Path.Combine(GameIO.GetSaveGameDir(), FileName); }
        }

        public static bool Active
        {
            get { return _bag != null; }
        }

        public static Bag Current
        {
            get { return _bag; }
        }

        // ячейки пояса - второй ряд сумки
        public static ItemStack Belt(int _i)
        {
            // Null for no bag or an index outside 0..DefaultSlots-1.
            if (_bag == null || _i < 0 || _i >= DefaultSlots)
                return null;
            ItemStack[] items = _bag.ItemGrid?.items;
            int idx = _cols + _i;
            // Empty stacks also return null, so callers treat empty and missing slots alike; idx <
            // Length guards a grid smaller than expected.
            return items != null && idx < items.Length && !items[idx].IsEmpty() ? items[idx] : null;
        }

        // Пояс для консоли - через Bag.SetSlot, а не присваиванием в ItemGrid.
        public static bool DevSetBelt(int _i, ItemStack _s)
        {
            if (_bag == null || _i < 0 || _i >= DefaultSlots)
                return false;
            // Goes through SetSlot and then saves at once, so the change persists.
            _bag.SetSlot(_cols + _i, _s);
            Save();
            return true;
        }

        /// <summary>
        /// For callers that changed a belt stack in place, such as ZombieWeapons wearing down a
        /// weapon: calls onBackpackChanged on the bag, then persists.
        /// </summary>
        public static void BeltChanged()
        {
            _bag?.onBackpackChanged();
            Save();
        }

        public static void SaveNow()
        {
            Save();
        }

        public static bool Has(EntityAlive _z, bool _pet)
        {
            // Pets never get a bag; otherwise FpArms.Allows decides.
            return !_pet && FpArms.Allows(_z);
        }

        // фиксированный размер сумки
        public static int SlotsFor(EntityAlive _z)
        {
            return DefaultSlots;
        }

        public static void Begin(EntityPlayerLocal _player, EntityAlive _z)
        {
            try
            {
                // A leftover file must be handled before the new bag exists, since the next Save
                // would overwrite or delete it and lose those items.
                if (File.Exists(FilePath))
                {
                    List<ItemStack> left = Items(SpatialVaultPersistence.ParsePayload(File.ReadAllBytes(FilePath)));
                    if (left.Count > 0 && _player != null)
                    {
                        // Dropped 0.8 m in front of the player.
                        WolfBag.DropSack(_player.position + _player.GetForwardVector() * 0.8f, left);
                        Debug.Log("[NecromancerTome] ZombieBag: в файле осталась сумка прошлого вселения - мешком у тела (" + left.Count + ")");
                    }
                    // Deleted only after a successful parse; on an exception the file stays and is
                    // retried at the next Begin.
                    File.Delete(FilePath);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[NecromancerTome] ZombieBag: файл сумки не прочитан (" + ex.Message + ") - оставлен как есть");
            }
            // _cols - ширина сумки, от неё считаются ячейки пояса в Belt().
            _cols = Mathf.Max(SlotsFor(_z), DefaultSlots);
            _bag = new Bag(new Vector2i(_cols, DefaultSlots), XUiC_ItemStack.StackLocationTypes.Equipment, null);
            Debug.Log("[NecromancerTome] ZombieBag: сумка " + _z.EntityName + " - ячеек " + _bag.SlotCount + ", из них пояс " + DefaultSlots);
        }

        public static void End(EntityAlive _z)
        {
            if (_bag == null)
                return;
            CloseWindow();
            // Items are copied before _bag is cleared; Save with a null bag then deletes the file,
            // leaving the dropped sack as the only copy.
            List<ItemStack> left = Items(_bag);
            _bag = null;
            Save();
            if (left.Count == 0 || _z == null)
                return;
            // Death is read before the drop; only a dead body gets a waypoint.
            bool dead = _z.IsDead();
            WolfBag.DropSack(_z.position, left);
            if (dead)
                WolfBag.AddWaypoint(_z.position, WaypointName);
            Debug.Log("[NecromancerTome] ZombieBag: " + (dead ? "одержимый погиб" : "выход из одержимости") + " - сумка мешком (" + left.Count + ")");
        }

        private static List<ItemStack> Items(Bag _b)
        {
            // Clones each non-empty stack so the list outlives the bag; a null bag or grid gives
            // an empty list.
            List<ItemStack> result = new List<ItemStack>();
            if (_b?.ItemGrid?.items == null)
                return result;
            foreach (ItemStack s in _b.ItemGrid.items)
                if (s != null && !s.IsEmpty())
                    result.Add(s.Clone());
            return result;
        }

        private static void Save()
        {
            try
            {
                // An empty bag deletes the file instead of writing one, so Begin finds no
                // leftovers.
                if (_bag == null || _bag.IsEmpty())
                {
                    if (File.Exists(FilePath))
                        File.Delete(FilePath);
                    return;
                }
                File.WriteAllBytes(FilePath, SpatialVaultPersistence.BuildPayload(_bag));
            }
            catch (Exception ex)
            {
                // IO errors are only logged; the in-memory bag is unchanged.
                Debug.LogWarning("[NecromancerTome] ZombieBag: сумка не записана - " + ex.Message);
            }
        }

        // окно сумки - хранилище с контейнером roboticDrone, владелец окна - сам зомби
        public static void OpenWindow(EntityPlayerLocal _player, EntityAlive _z)
        {
            global::LocalPlayerUI ui = global::LocalPlayerUI.GetUIForPlayer(_player);
            // No-op without a UI for the player or an active bag.
            if (ui == null || _bag == null)
                return;
            WindowOpen = true;
            // The zombie is the window owner; Save is passed as a callback, and the closing
            // delegate clears WindowOpen and saves.
            XUiC_BagStorageWindowGroup.Open(ui.xui, _z, _bag, LootContainer.GetLootContainer("roboticDrone"), Localization.Get("necroZombieBagWindowTitle"), Save, delegate { WindowOpen = false; Save(); });
            Debug.Log("[NecromancerTome] ZombieBag: окно сумки");
        }

        // закрывает открытые модальные окна, если окно сумки открыто
        public static void CloseWindow()
        {
            if (WindowOpen)
            {
                // Closes every open modal window, not only the bag window.
                LocalPlayerUI.GetUIForPrimaryPlayer()?.windowManager.CloseAllOpenModalWindows();
                WindowOpen = false;
            }
        }

        /// <summary>
        /// Drops the reference without saving or dropping items, so a file already on disk stays,
        /// and the next Begin drops its contents as a sack.
        /// </summary>
        public static void Forget()
        {
            _bag = null;
            WindowOpen = false;
        }
    }
}
