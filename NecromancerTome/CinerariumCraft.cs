/*
 * Runs one step of an automated worker tied to a cinerarium urn. Each call of Step looks at the
 * urn's linked source boxes, linked workstations and linked output boxes, picks at most one
 * action, and returns the position the worker should go to. The checks run in a fixed priority
 * order: first move finished items matching the urn's sample out of station outputs, then top up
 * material slots with smeltable items, then queue a recipe for the sample using ingredients pulled
 * from boxes, and last manage fuel and burning. With _dry set, Step makes the same choice and
 * reports the same positions but changes nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
    public static class CinerariumCraft
    {
        /// <summary>
        /// Index into isModuleUsed that tells whether a workstation has a fuel module; Ignite and
        /// the burn phase of Step skip stations without it.
        /// </summary>
        private const int FuelModule = 3;
        /// <summary>
        /// Index into isModuleUsed for the material module; UnitSlot, RawInInput and the smelting
        /// phase depend on it.
        /// </summary>
        private const int MaterialModule = 4;

        /// <summary>
        /// Returns the target position for this step, or null if nothing is to be done. _from
        /// receives the position the worker takes items from, and _stuck is set when matching
        /// output has nowhere to go. On the first action found, Step returns at once, so each call
        /// changes at most one station or box.
        /// </summary>
        public static Vector3i? Step(World _world, TEFeatureCinerarium _urn, bool _dry, out bool _stuck, out Vector3i? _from)
        {
            _stuck = false;
            _from = null;
            ItemStack sample = _urn.Sample;

            // Source boxes come from ThreadFrom; positions without a storage feature are dropped.
            var boxes = new List<(Vector3i, TEFeatureStorage)>();
            foreach (Vector3i p in _urn.ThreadFrom)
            {
                TEFeatureStorage te = CinerariumWork.BoxAt(_world, p);
                if (te != null)
                    boxes.Add((p, te));
            }
            var stations = new List<Station>();
            var outBoxes = new List<(Vector3i, TEFeatureStorage)>();
            foreach (Vector3i p in _urn.ThreadOut)
            {
                TileEntityWorkstation st = CinerariumThreads.StationAt(_world, p);
                if (st != null)
                {
                    // A station a player currently has open is left out entirely, so the worker
                    // never edits its slots while the player is using it.
                    if (!st.IsUserAccessing())
                        stations.Add(new Station { Pos = p, Te = st, Areas = AreasOf(_world.GetBlock(p).Block) });
                    // A position that holds a workstation is never also treated as an output box.
                    continue;
                }
                TEFeatureStorage te = CinerariumWork.BoxAt(_world, p);
                if (te != null)
                    outBoxes.Add((p, te));
            }

            // Without a non-empty sample, only the final fuel phase can run; the unloading,
            // smelting and queueing phases all require a filter.
            bool filtered = sample != null && !sample.IsEmpty();

            if (filtered && outBoxes.Count > 0)
                foreach (Station s in stations)
                {
                    ItemStack[] outs = s.Te.Output;
                    for (int k = 0; k < outs.Length; k++)
                    {
                        ItemStack g = outs[k];
                        // Only output stacks of the sample's item type are unloaded; other
                        // products stay in the station.
                        if (g == null || g.IsEmpty() || g.itemValue.type != sample.itemValue.type)
                            continue;
                        Vector3i? dest = null;
                        foreach ((Vector3i pos, TEFeatureStorage te) in outBoxes)
                            if (CinerariumWork.Fits(te, g))
                            {
                                dest = pos;
                                break;
                            }
                        // When no output box fits, the worker is marked stuck but keeps scanning
                        // other slots and stations for something it can unload.
                        if (dest == null)
                        {
                            _stuck = true;
                            continue;
                        }
                        _from = s.Pos;
                        if (_dry)
                            return dest;
                        // A clone is placed so that g keeps its original count; the log then
                        // reports g.count minus the remainder as the amount moved.
                        ItemStack moved = g.Clone();
                        var outStorages = new List<TEFeatureStorage>();
                        foreach ((Vector3i pos, TEFeatureStorage te) in outBoxes)
                            outStorages.Add(te);
                        CinerariumWork.Place(moved, outStorages);
                        // Whatever Place could not store stays in the station slot; a fully moved
                        // stack leaves a fresh empty stack in that slot.
                        outs[k] = moved.count > 0 ? moved : ItemStack.Empty.Clone();
                        // The array is assigned back through the Output setter so the station
                        // registers the change.
                        s.Te.Output = outs;
                        Debug.Log("[NecromancerTome] Cinerarium: рабочий перенёс " + (g.count - moved.count) + " " + g.itemValue.ItemClass?.GetItemName() + " из станции " + s.Pos);
                        return dest;
                    }
                }

            // With no player found, recipe unlock checks below are skipped and every recipe counts
            // as available.
            EntityPlayer player = OwnerPlayer(_world, _urn);
            bool room = false;
            // room is true when any output box can take at least the sample. Later phases use it
            // so they only skip a station when both its own output and every box are full.
            foreach ((Vector3i _, TEFeatureStorage te) in outBoxes)
                if (CinerariumWork.Fits(te, sample))
                {
                    room = true;
                    break;
                }

            if (filtered)
            {
                string sampleName = sample.itemValue.ItemClass?.GetItemName();
                foreach (Station s in stations)
                {
                    // This phase only feeds stations whose material module is in use, and only for
                    // ingredients that map to a material slot.
                    if (!s.Te.isModuleUsed[MaterialModule])
                        continue;
                    if (!OutputHasRoom(s.Te, sample) && !room)
                        continue;
                    foreach (Recipe r in CraftingManager.GetRecipes(sampleName))
                    {
                        if (r.IsScrap || !AreaFits(r, s.Areas))
                            continue;
                        if (player != null && !r.IsUnlocked(player))
                            continue;
                        foreach (ItemStack ing in r.ingredients)
                        {
                            string unit = ing?.itemValue?.ItemClass?.GetItemName();
                            if (unit == null || UnitSlot(s.Te, unit) < 0)
                                continue;
                            Vector3i? src;
                            // The last argument is halfEmpty, set to true here. A material slot is
                            // topped up only while it is at most half full, so smelting does not
                            // keep claiming the worker once a slot has plenty.
                            if (!FeedMaterial(s, unit, boxes, _dry, out src, true))
                                continue;
                            _from = src;
                            // If the station has run out of burn time, Ignite adds fuel so the
                            // material just delivered can start smelting.
                            if (!_dry)
                                Ignite(s.Te, boxes, false);
                            return s.Pos;
                        }
                    }
                }
            }

            if (filtered)
            {
                string sampleName = sample.itemValue.ItemClass?.GetItemName();
                foreach (Station s in stations)
                {
                    // A station with no free queue slot is skipped before any recipe is checked.
                    int slot = FreeQueueSlot(s.Te);
                    if (slot < 0)
                        continue;
                    if (!OutputHasRoom(s.Te, sample) && !room)
                        continue;
                    // Skipping stations that already have the sample queued keeps one station from
                    // holding several copies of the same job.
                    if (InQueue(s.Te, sample.itemValue.type))
                        continue;
                    foreach (Recipe r in CraftingManager.GetRecipes(sampleName))
                    {
                        if (r.IsScrap || !AreaFits(r, s.Areas) || !ToolFits(r, s.Te))
                            continue;
                        if (player != null && !r.IsUnlocked(player))
                            continue;
                        Vector3i? srcAt;
                        string shortUnit;
                        int batches;
                        // On success, srcAt is the first box holding a box-sourced ingredient and
                        // batches is the largest multiplier that the stock and stack sizes allow.
                        // On failure, shortUnit is set only when a material slot ran short.
                        if (!Ingredients(r, s.Te, boxes, out srcAt, out shortUnit, out batches))
                        {
                            // Материала нет - идем добывать его, не стоим.
                            Vector3i? src;
                            // A shortage of box ingredients leaves shortUnit null, so only
                            // material-slot shortages trigger a refill here; otherwise the next
                            // recipe is tried.
                            if (shortUnit != null && FeedMaterial(s, shortUnit, boxes, _dry, out src, false))
                            {
                                _from = src;
                                if (!_dry)
                                    Ignite(s.Te, boxes, false);
                                return s.Pos;
                            }
                            continue;
                        }
                        _from = srcAt;
                        if (_dry)
                            return s.Pos;
                        // Ingredients are removed before the queue entry is written, using the
                        // batch count that Ingredients just verified.
                        TakeIngredients(r, s.Te, boxes, batches);
                        Enqueue(s.Te, slot, r, batches);
                        Ignite(s.Te, boxes, false);
                        Debug.Log("[NecromancerTome] Cinerarium: рабочий поставил " + sampleName + " x" + batches + " на станцию " + s.Pos);
                        return s.Pos;
                    }
                }
            }

            foreach (Station s in stations)
            {
                if (!s.Te.isModuleUsed[FuelModule])
                    continue;
                // Work counts as pending when a recipe is queued or raw items sit in ingredient
                // slots 0 to 2 of a material station.
                bool queued = s.Te.hasRecipeInQueue() || RawInInput(s.Te);
                // outputFull: the station output cannot take more sample and no box has room either,
                // so burning would only waste fuel.
                bool outputFull = filtered && !OutputHasRoom(s.Te, sample) && !room;
                if (queued && !outputFull)
                {
                    // When burn time has run out, the worker fetches fuel: FuelSource gives the
                    // box, and Ignite with addFuel set moves one stack into the fuel slots.
                    if (s.Te.BurnTotalTimeLeft <= 0f)
                    {
                        Vector3i? src = FuelSource(boxes);
                        if (src == null)
                            continue;
                        _from = src;
                        if (_dry)
                            return s.Pos;
                        Ignite(s.Te, boxes, true);
                        return s.Pos;
                    }
                    // When burn time remains, the station is only switched back on; this costs no
                    // trip, so the loop moves on to the next station.
                    if (!_dry && !s.Te.IsBurning)
                        s.Te.IsBurning = true;
                    continue;
                }
                // A station with no pending work, or whose output is full, is put out so it stops
                // burning fuel; this counts as the step's action.
                if (s.Te.IsBurning)
                {
                    if (_dry)
                        return s.Pos;
                    s.Te.IsBurning = false;
                    Debug.Log("[NecromancerTome] Cinerarium: рабочий погасил станцию " + s.Pos + (outputFull ? " - выход полон" : " - делать нечего"));
                    if (outputFull)
                        _stuck = true;
                    return s.Pos;
                }
                if (outputFull)
                    _stuck = true;
            }
            return null;
        }

        /// <summary>
        /// Prefers the urn owner's entity if that player is in the world; otherwise falls back to
        /// the primary player, which may be null.
        /// </summary>
        private static EntityPlayer OwnerPlayer(World _world, TEFeatureCinerarium _urn)
        {
            PlatformUserIdentifierAbs owner = _urn.Parent?.Owner;
            if (owner != null)
            {
                PersistentPlayerData data = GameManager.Instance.persistentPlayers?.GetPlayerData(owner);
                if (data != null && _world.GetEntity(data.EntityId) is EntityPlayer onLine)
                    return onLine;
            }
            return _world.GetPrimaryPlayer();
        }

        /// <summary>
        /// Snapshot of a linked workstation built once per Step call: its position, tile entity and
        /// the crafting areas it serves.
        /// </summary>
        private sealed class Station
        {
            public Vector3i Pos;
            public TileEntityWorkstation Te;
            public string[] Areas;
        }

        /// <summary>
        /// Reads the block's CraftingAreaRecipes property, or uses the block name if the property
        /// is missing. Spaces are stripped and the value is split on commas, so "forge, campfire"
        /// becomes ["forge", "campfire"].
        /// </summary>
        private static string[] AreasOf(Block _b)
        {
            if (_b == null)
                return new string[0];
            string raw = _b.Properties.Contains("Workstation", "CraftingAreaRecipes")
                ? _b.Properties.GetString("Workstation", "CraftingAreaRecipes")
                : _b.GetBlockName();
            return raw.Replace(" ", "").Split(',');
        }

        private static bool AreaFits(Recipe _r, string[] _areas)
        {
            // A recipe with no crafting area is treated as belonging to the "player" area. Names
            // are compared without regard to case.
            string need = string.IsNullOrEmpty(_r.craftingArea) ? "player" : _r.craftingArea;
            foreach (string have in _areas)
                if (have.EqualsCaseInsensitive(need))
                    return true;
            return false;
        }

        private static bool ToolFits(Recipe _r, TileEntityWorkstation _te)
        {
            // A tool type of 0 means the recipe needs no tool; otherwise a matching non-empty
            // stack must be in the station's Tools.
            if (_r.craftingToolType == 0)
                return true;
            foreach (ItemStack tool in _te.Tools)
                if (tool != null && !tool.IsEmpty() && tool.itemValue.type == _r.craftingToolType)
                    return true;
            return false;
        }

        /// <summary>
        /// Scans from the last index down and returns the highest free slot, or -1. A slot counts
        /// as free if it is null, has no recipe or has a non-positive multiplier.
        /// </summary>
        private static int FreeQueueSlot(TileEntityWorkstation _te)
        {
            RecipeQueueItem[] q = _te.Queue;
            for (int i = q.Length - 1; i >= 0; i--)
                if (q[i] == null || q[i].Recipe == null || q[i].Multiplier <= 0)
                    return i;
            return -1;
        }

        private static bool InQueue(TileEntityWorkstation _te, int _itemType)
        {
            foreach (RecipeQueueItem q in _te.Queue)
                if (q != null && q.Recipe != null && q.Multiplier > 0 && q.Recipe.itemValueType == _itemType)
                    return true;
            return false;
        }

        /// <summary>
        /// Room means an empty output slot, or a stack of the sample's type that can take at least
        /// one more item (limit 1). Occupied slots of other types do not count.
        /// </summary>
        private static bool OutputHasRoom(TileEntityWorkstation _te, ItemStack _sample)
        {
            foreach (ItemStack g in _te.Output)
            {
                if (g == null || g.IsEmpty())
                    return true;
                int limit = 1;
                if (g.itemValue.type == _sample.itemValue.type && g.CanStackPartly(ref limit))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a "unit_" item to its material input slot. The material slots start at index 3
        /// after the three ingredient slots. For example, "unit_iron" with "iron" at
        /// materialNames[0] gives slot 3. Returns -1 without a material module, without the prefix,
        /// or past the end of Input.
        /// </summary>
        private static int UnitSlot(TileEntityWorkstation _te, string _itemName)
        {
            if (!_te.isModuleUsed[MaterialModule] || !_itemName.StartsWith("unit_"))
                return -1;
            string mat = _itemName.Substring("unit_".Length);
            for (int i = 0; i < _te.materialNames.Length; i++)
                if (_te.materialNames[i].EqualsCaseInsensitive(mat) && 3 + i < _te.Input.Length)
                    return 3 + i;
            return -1;
        }

        private static bool Ingredients(Recipe _r, TileEntityWorkstation _te, List<(Vector3i, TEFeatureStorage)> _src, out Vector3i? _srcAt, out string _shortUnit, out int _batches)
        {
            _srcAt = null;
            _shortUnit = null;
            ItemClass product = ItemClass.GetForId(_r.itemValueType);
            // The starting batch count is how many recipe outputs fill one product stack. For
            // example, MaxCount 500 with recipe count 1 gives 500; the minimum is 1.
            _batches = product != null && _r.count > 0 ? Mathf.Max(1, product.MaxCount / _r.count) : 1;
            // Capped at short.MaxValue because Enqueue stores the count in a short Multiplier.
            _batches = Mathf.Min(_batches, short.MaxValue);
            foreach (ItemStack ing in _r.ingredients)
            {
                if (ing == null || ing.IsEmpty() || ing.count <= 0)
                    continue;
                string name = ing.itemValue.ItemClass?.GetItemName() ?? "";
                int unitSlot = UnitSlot(_te, name);
                if (unitSlot >= 0)
                {
                    // A material slot must hold at least one batch's worth; otherwise the unit
                    // name is reported so Step can try to refill it.
                    if (_te.Input[unitSlot].count < ing.count)
                    {
                        _shortUnit = name;
                        return false;
                    }
                    _batches = Mathf.Min(_batches, _te.Input[unitSlot].count / ing.count);
                }
                else
                {
                    // Totals every unlocked matching stack across all source boxes; _srcAt records
                    // the first box with a match.
                    int have = 0;
                    foreach ((Vector3i pos, TEFeatureStorage te) in _src)
                    {
                        ItemStack[] grid = te.ItemGrid.items;
                        for (int k = 0; k < grid.Length; k++)
                            if (grid[k] != null && !grid[k].IsEmpty() && grid[k].itemValue.type == ing.itemValue.type && !CinerariumWork.Locked(te, k))
                            {
                                have += grid[k].count;
                                if (_srcAt == null)
                                    _srcAt = pos;
                            }
                    }
                    if (have < ing.count)
                        return false;
                    int cap = ing.itemValue.ItemClass != null ? ing.itemValue.ItemClass.MaxCount : ing.count;
                    // Batches are limited by stock and by one stack of the ingredient. For
                    // example, ing.count 5, have 23 and MaxCount 100 give min(batches, 20, 4) = 4.
                    _batches = Mathf.Min(new[] { _batches, Mathf.Max(1, cap / ing.count), have / ing.count });
                }
            }
            _batches = Mathf.Max(1, _batches);
            return true;
        }

        /// <summary>
        /// Removes ingredients for _batches runs: it subtracts from material slots in place, and
        /// takes from unlocked box slots in list order until each need is met.
        /// </summary>
        private static void TakeIngredients(Recipe _r, TileEntityWorkstation _te, List<(Vector3i, TEFeatureStorage)> _src, int _batches)
        {
            ItemStack[] inputs = _te.Input;
            bool changed = false;
            foreach (ItemStack ing in _r.ingredients)
            {
                if (ing == null || ing.IsEmpty() || ing.count <= 0)
                    continue;
                int unitSlot = UnitSlot(_te, ing.itemValue.ItemClass?.GetItemName() ?? "");
                if (unitSlot >= 0)
                {
                    inputs[unitSlot].count -= ing.count * _batches;
                    changed = true;
                    continue;
                }
                int need = ing.count * _batches;
                foreach ((Vector3i pos, TEFeatureStorage te) in _src)
                {
                    ItemStack[] grid = te.ItemGrid.items;
                    for (int i = 0; i < grid.Length && need > 0; i++)
                    {
                        if (grid[i] == null || grid[i].IsEmpty() || grid[i].itemValue.type != ing.itemValue.type)
                            continue;
                        if (CinerariumWork.Locked(te, i))
                            continue;
                        int take = Mathf.Min(need, grid[i].count);
                        CinerariumWork.Take(te, i, take);
                        need -= take;
                    }
                    if (need <= 0)
                        break;
                }
            }
            // Input is assigned back only when a material slot changed, so the station registers
            // the edit.
            if (changed)
                _te.Input = inputs;
        }

        private static void Enqueue(TileEntityWorkstation _te, int _slot, Recipe _r, int _batches)
        {
            RecipeQueueItem[] q = _te.Queue;
            // A recipe with no positive crafting time gets 1 second per item.
            float time = _r.craftingTime > 0f ? _r.craftingTime : 1f;
            ItemClass item = ItemClass.GetForId(_r.itemValueType);
            // Only the entry in the last queue slot is marked as crafting; StartingEntityId -1
            // ties the job to no entity. Items that have quality get quality 1.
            q[_slot] = new RecipeQueueItem
            {
                Recipe = _r,
                Multiplier = (short)_batches,
                CraftingTimeLeft = time,
                OneItemCraftTime = time,
                IsCrafting = _slot == q.Length - 1,
                Quality = (byte)(item != null && item.HasQuality ? 1 : 0),
                StartingEntityId = -1
            };
            _te.Queue = q;
        }

        /// <summary>
        /// Stations without a material module always report no raw input.
        /// </summary>
        private static bool RawInInput(TileEntityWorkstation _te)
        {
            if (!_te.isModuleUsed[MaterialModule])
                return false;
            // Только слоты ингредиентов (0..2), без слотов материалов.
            for (int i = 0; i < 3 && i < _te.Input.Length; i++)
                if (_te.Input[i] != null && !_te.Input[i].IsEmpty())
                    return true;
            return false;
        }

        // _halfEmpty: не класть, если слот уже занят больше чем наполовину.
        private static bool FeedMaterial(Station _st, string _unit, List<(Vector3i, TEFeatureStorage)> _src, bool _dry, out Vector3i? _at, bool _halfEmpty = false)
        {
            _at = null;
            // Assumes _unit carries the "unit_" prefix; callers only pass names that UnitSlot
            // accepted.
            string mat = _unit.Substring("unit_".Length);
            ItemStack[] inputs = _st.Te.Input;
            foreach ((Vector3i, TEFeatureStorage, int) p in Ordered(_src, delegate(ItemStack g) {
                ItemClass d = g.itemValue.ItemClass;
                // An item qualifies if its forge category equals the material, it is not itself a
                // unit item, it has no fuel value, and it has no ordinary crafting recipe. Every
                // qualifying item gets rank 0, so candidates keep box and slot order.
                return d != null && d.MadeOfMaterial != null && d.MadeOfMaterial.ForgeCategory != null && d.MadeOfMaterial.ForgeCategory.EqualsCaseInsensitive(mat) && !d.GetItemName().StartsWith("unit_") && ItemClass.GetFuelValue(g.itemValue) <= 0 && !Handmade(d) ? 0 : -1;
            }))
            {
                int i = p.Item3;
                ItemStack g = p.Item2.ItemGrid.items[i];
                ItemClass cls = g.itemValue.ItemClass;
                for (int slot = 0; slot < 3 && slot < inputs.Length; slot++)
                {
                    bool empty = inputs[slot] == null || inputs[slot].IsEmpty();
                    // Room in an empty slot is the candidate's own stack size; a slot holding the
                    // same type has its remaining space; a slot holding any other type has none.
                    int roomLeft = empty ? cls.MaxCount : (inputs[slot].itemValue.type == g.itemValue.type ? cls.MaxCount - inputs[slot].count : 0);
                    // With _halfEmpty set, a slot is skipped when its count is more than half the
                    // stack size. For example, 60 of 100 gives 120 > 100, so the slot is skipped.
                    if (_halfEmpty && !empty && inputs[slot].count * 2 > cls.MaxCount)
                        roomLeft = 0;
                    if (roomLeft <= 0)
                        continue;
                    _at = p.Item1;
                    if (_dry)
                        return true;
                    // At most one box stack is moved per call, limited by the room left in the
                    // chosen input slot.
                    int move = Mathf.Min(roomLeft, g.count);
                    if (empty)
                        inputs[slot] = new ItemStack(g.itemValue.Clone(), move);
                    else
                        inputs[slot].count += move;
                    CinerariumWork.Take(p.Item2, i, move);
                    _st.Te.Input = inputs;
                    Debug.Log("[NecromancerTome] Cinerarium: рабочий положил в кузню " + _st.Pos + " " + move + " " + cls.GetItemName());
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the item has any recipe that is not scrap, not a wildcard forge recipe and not
        /// material-based. FeedMaterial excludes such items so it does not melt down crafted goods.
        /// </summary>
        private static bool Handmade(ItemClass _c)
        {
            foreach (Recipe r in CraftingManager.GetRecipes(_c.GetItemName()))
                if (!r.IsScrap && !r.wildcardForgeCategory && !r.materialBasedRecipe)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the box holding the best-ranked fuel, without changing anything.
        /// </summary>
        private static Vector3i? FuelSource(List<(Vector3i, TEFeatureStorage)> _src)
        {
            foreach ((Vector3i, TEFeatureStorage, int) p in Ordered(_src, FuelRank))
                return p.Item1;
            return null;
        }

        /// <summary>
        /// Items without fuel value are excluded. Wood ranks ahead of coal, and coal ahead of any
        /// other fuel.
        /// </summary>
        private static int FuelRank(ItemStack _g)
        {
            if (ItemClass.GetFuelValue(_g.itemValue) <= 0)
                return -1;
            string name = _g.itemValue.ItemClass?.GetItemName() ?? "";
            if (name.StartsWith("resourceWood")) return 0;
            if (name.StartsWith("resourceCoal")) return 1;
            return 2;
        }

        /// <summary>
        /// Lists every non-empty, unlocked box slot with a non-negative rank as (box position, box,
        /// slot index), sorted by rank. The insertion index in Item5 breaks ties, which keeps equal
        /// ranks in scan order even though List.Sort is not stable.
        /// </summary>
        private static List<(Vector3i, TEFeatureStorage, int)> Ordered(List<(Vector3i, TEFeatureStorage)> _src, Func<ItemStack, int> _rank)
        {
            var raw = new List<(Vector3i, TEFeatureStorage, int, int, int)>();
            foreach ((Vector3i pos, TEFeatureStorage te) in _src)
            {
                ItemStack[] grid = te.ItemGrid.items;
                for (int i = 0; i < grid.Length; i++)
                {
                    if (grid[i] == null || grid[i].IsEmpty() || CinerariumWork.Locked(te, i))
                        continue;
                    int rank = _rank(grid[i]);
                    if (rank < 0)
                        continue;
                    raw.Add((pos, te, i, rank, raw.Count));
                }
            }
            raw.Sort(delegate((Vector3i, TEFeatureStorage, int, int, int) a, (Vector3i, TEFeatureStorage, int, int, int) b) {
                return a.Item4 != b.Item4 ? a.Item4.CompareTo(b.Item4) : a.Item5.CompareTo(b.Item5);
            });
            var ordered = new List<(Vector3i, TEFeatureStorage, int)>(raw.Count);
            foreach (var entry in raw)
                ordered.Add((entry.Item1, entry.Item2, entry.Item3));
            return ordered;
        }

        private static void Ignite(TileEntityWorkstation _te, List<(Vector3i, TEFeatureStorage)> _src, bool _addFuel)
        {
            // Stations without a fuel module are never fuelled or lit.
            if (!_te.isModuleUsed[FuelModule])
                return;
            // Fuel is added only when it is forced or the station has no burn time left. At most
            // one transfer happens, into the first fuel slot that can take the best-ranked stack.
            if (_addFuel || _te.BurnTotalTimeLeft <= 0f)
            {
                ItemStack[] fuel = _te.Fuel;
                bool fed = false;
                foreach ((Vector3i, TEFeatureStorage, int) p in Ordered(_src, FuelRank))
                {
                    int slot = p.Item3;
                    ItemStack g = p.Item2.ItemGrid.items[slot];
                    for (int i = 0; i < fuel.Length; i++)
                    {
                        bool empty = fuel[i] == null || fuel[i].IsEmpty();
                        int cap = g.itemValue.ItemClass.MaxCount;
                        int roomLeft = empty ? cap : (fuel[i].itemValue.type == g.itemValue.type ? cap - fuel[i].count : 0);
                        if (roomLeft <= 0)
                            continue;
                        int take = Mathf.Min(roomLeft, g.count);
                        if (empty)
                            fuel[i] = new ItemStack(g.itemValue.Clone(), take);
                        else
                            fuel[i].count += take;
                        string fuelName = g.itemValue.ItemClass?.GetItemName();
                        CinerariumWork.Take(p.Item2, slot, take);
                        _te.Fuel = fuel;
                        Debug.Log("[NecromancerTome] Cinerarium: рабочий подбросил топливо " + take + " " + fuelName);
                        fed = true;
                        break;
                    }
                    if (fed)
                        break;
                }
            }
            // Burning is switched on only when the station reports burn time remaining.
            if (_te.BurnTotalTimeLeft > 0f && !_te.IsBurning)
                _te.IsBurning = true;
        }
    }
}
