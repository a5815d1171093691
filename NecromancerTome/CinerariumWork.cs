/*
 * Performs one unit of work for an urn per call and returns the position it acted on, or null.
 * Step sets a static dry-run flag for the duration of DoStep. A logist urn ferries one stack
 * between its chosen boxes, and a worker urn hands off to CinerariumCraft. Any other urn scans a
 * small zone around itself and does the first job available in a fixed order: refill a collector,
 * unload a collector, unload a workstation, harvest a ripe crop, plant a seed. Items move through
 * the shared helpers Place, Take, Fits and Locked. LastFrom and LastWhat describe the latest step
 * for callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NecromancerTome
{
    /// <summary>
    /// Один шаг службы рядом с урной (раз в StepSeconds). Порядок: пополнить расходники
    /// коллекторам поблизости → выгрузить готовое из коллекторов и станций → собрать спелое →
    /// посадить новое. Перевозчик переносит вещи между ящиками, работник шагает через CinerariumCraft.
    /// </summary>
    public static class CinerariumWork
    {
        public static float StepSeconds = 3f;

        private static readonly FastTags<TagGroup.Global> CropTag = FastTags<TagGroup.Global>.Parse("crops");
        private static readonly GameRandom _rnd = GameRandomManager.Instance.CreateGameRandom();
        /// <summary>
        /// Reused by every Scan. It deduplicates tile entities, so a multi-block entity reached
        /// from several cells is listed once, and it holds the urn's parent so that parent is never
        /// taken as a box.
        /// </summary>
        private static readonly HashSet<TileEntity> _seen = new HashSet<TileEntity>();
        // откуда взято и что сделано на последнем шаге
        public static Vector3i? LastFrom;
        /// <summary>
        /// Like LastFrom, this is shared by all urns and reset at the start of every DoStep.
        /// </summary>
        public static string LastWhat;
        // сухой прогон на время шага; finally сбрасывает его
        private static bool _dry;

        /// <summary>Зона рядом с урной: ящики, коллекторы, станции, спелые кропы и свободная земля.</summary>
        private sealed class Zone
        {
            public TEFeatureStorage Bag;
            public readonly List<TEFeatureStorage> Boxes = new List<TEFeatureStorage>();
            public readonly List<TileEntityCollector> Collectors = new List<TileEntityCollector>();
            public readonly List<TileEntityWorkstation> Stations = new List<TileEntityWorkstation>();
            /// <summary>
            /// The position of each collector, station and box, returned when the step acts on it.
            /// For a multi-block entity this is the parent block.
            /// </summary>
            public readonly Dictionary<TileEntity, Vector3i> Where = new Dictionary<TileEntity, Vector3i>();
            /// <summary>Спелые кропы.</summary>
            public readonly List<Vector3i> Ripe = new List<Vector3i>();
            /// <summary>Свободные клетки над плодородной землёй, по порядку обхода.</summary>
            public readonly List<Vector3i> Empty = new List<Vector3i>();
        }

        /// <param name="_dryRun">
        /// Урна только ищет работу, не двигая ничего.
        /// </param>
        public static Vector3i? Step(World _world, TEFeatureCinerarium _urn, out bool _stuck, bool _dryRun)
        {
            // The finally resets the flag even if the step throws, so a dry run cannot leave the
            // flag set for later real steps.
            _dry = _dryRun;
            try { return DoStep(_world, _urn, out _stuck); }
            finally { _dry = false; }
        }

        /// <summary>Описание зоны и сухого шага — для отладки.</summary>
        public static string Probe(World _world, TEFeatureCinerarium _urn)
        {
            string zone = "";
            // Logist and worker urns do not scan a zone in their step, so no zone summary is built
            // for them.
            if (!_urn.IsLogist && !_urn.IsWorker)
            {
                Zone z = Scan(_world, _urn);
                zone = "коллекторов " + z.Collectors.Count + ", станций " + z.Stations.Count + ", ящиков " + z.Boxes.Count
                       + ", сумка " + (z.Bag != null) + ", спелых " + z.Ripe.Count
                       + (z.Ripe.Count > 0 ? " (" + z.Ripe[0] + ")" : "")
                       + ", пустых клеток " + z.Empty.Count + "; ";
            }
            bool stuck;
            // Runs as a dry step, which reports what would be done without moving items or blocks.
            Vector3i? p = Step(_world, _urn, out stuck, true);
            return zone + "шаг: " + (p.HasValue ? LastWhat + " в " + p.Value : "нечего делать")
                   + (stuck ? ", класть некуда" : "");
        }

        private static Vector3i? DoStep(World _world, TEFeatureCinerarium _urn, out bool _stuck)
        {
            _stuck = false;
            LastFrom = null;
            LastWhat = "?";
            if (_urn.IsLogist)
                return Ferry(_world, _urn, out _stuck);
            if (_urn.IsWorker)
            {
                Vector3i? r = CinerariumCraft.Step(_world, _urn, _dry, out _stuck, out LastFrom);
                return r;
            }
            // Jobs are tried in priority order, and the first one that succeeds ends the step, so
            // each call makes at most one change.
            Zone z = Scan(_world, _urn);
            foreach (TileEntityCollector c in z.Collectors)
            {
                // Fuel is tried first. Catalyst goes one item into each empty slot, which the true
                // argument selects.
                if (Refill(c, c.FuelSlots, c.GetFuelTypes(), false, z)
                    || Refill(c, c.CatalystSlots, c.GetCatalystTypes(), true, z))
                {
                    if (!_dry) c.SetModified();
                    LastWhat = "расходники коллектору"; return z.Where[c];
                }
            }
            // Records, across all unload and harvest attempts, whether something was ready but had
            // nowhere to go. It becomes _stuck only if no job succeeded.
            bool blocked = false;
            foreach (TileEntityCollector c in z.Collectors)
            {
                // Unload edits the array in place. Assigning it back through the property and
                // marking the collector modified applies the change, which is skipped in a dry
                // run.
                ItemStack[] items = c.Items;
                if (Unload(items, z, ref blocked))
                {
                    if (!_dry)
                    {
                        c.Items = items;
                        c.SetModified();
                    }
                    LastWhat = "готовое из коллектора";
                    return z.Where[c];
                }
            }
            foreach (TileEntityWorkstation s in z.Stations)
            {
                ItemStack[] output = s.Output;
                if (Unload(output, z, ref blocked))
                {
                    if (!_dry) s.Output = output;
                    LastWhat = "готовое со станции";
                    return z.Where[s];
                }
            }
            foreach (Vector3i p in z.Ripe)
            {
                if (Harvest(_world, p, z, ref blocked))
                {
                    LastWhat = "сбор урожая";
                    return p;
                }
            }
            if (z.Empty.Count > 0)
            {
                Vector3i? p = PlantRandom(_world, z);
                if (p != null)
                {
                    LastWhat = "посадка";
                    return p;
                }
            }
            _stuck = blocked;
            return null;
        }

        /// <summary>
        /// Перевозчик за шаг переносит одну стопку из ящиков-источников в ящик назначения.
        /// Ящик назначения источником не считается; берутся только включённые в урне группы.
        /// </summary>
        private static Vector3i? Ferry(World _world, TEFeatureCinerarium _urn, out bool _stuck)
        {
            _stuck = false;
            if (!_urn.HasThreadTo)
                return null;
            TEFeatureStorage dst = BoxAt(_world, _urn.ThreadTo);
            if (dst == null)
                return null;
            foreach (Vector3i sp in _urn.ThreadFrom)
            {
                // A source equal to the destination is skipped, so items never move into the box
                // they came from.
                if (sp == _urn.ThreadTo)
                    continue;
                TEFeatureStorage src = BoxAt(_world, sp);
                if (src == null)
                    continue;
                for (int i = 0; i < src.ItemGrid.Length; i++)
                {
                    ItemStack s = src.ItemGrid[i];
                    // Locked slots, and items whose group the urn has switched off, stay where
                    // they are.
                    if (s == null || s.IsEmpty() || Locked(src, i) || !_urn.GroupOn(CinerariumGroups.Of(s.itemValue)))
                        continue;
                    if (!Fits(dst, s))
                    {
                        // A stack that does not fit marks the step stuck, but the search goes on;
                        // finding any movable stack clears the flag again.
                        _stuck = true;
                        continue;
                    }
                    LastFrom = sp;
                    _stuck = false;
                    if (_dry)
                        return _urn.ThreadTo;
                    ItemStack moved = s.Clone();
                    string name = s.itemValue.ItemClass?.GetItemName();
                    Place(moved, new[] { dst });
                    // Place lowers moved.count by what it stored. For a stack of 30 with room for
                    // 20, moved keeps 10, so done is 20 and Take removes 20 from the source.
                    int done = s.count - moved.count;
                    // If nothing went in, the loop moves on to the next slot instead of ending the
                    // step.
                    if (done > 0)
                    {
                        Take(src, i, done);
                        dst.SetModified();
                        UnityEngine.Debug.Log("[NecromancerTome] Cinerarium: дух перенёс " + done + " " + name
                                              + " из " + sp + " в " + _urn.ThreadTo);
                        return _urn.ThreadTo;
                    }
                }
            }
            return null;
        }

        internal static TEFeatureStorage BoxAt(World _world, Vector3i _p)
        {
            TileEntityComposite t = _world.GetTileEntity(_p) as TileEntityComposite;
            // A box that a player currently has open is left alone.
            if (t == null || t.IsUserAccessing())
                return null;
            // Composites that carry an urn feature are never treated as boxes, even if they also
            // have storage.
            return t.TryGetSelfOrFeature(out TEFeatureCinerarium _) ? null
                 : (t.TryGetSelfOrFeature(out TEFeatureStorage s) ? s : null);
        }

        /// <summary>
        /// Спелый кроп: уже не растущее растение с тегом crops и дропом при сборе.
        /// </summary>
        private static bool IsRipe(Block _b)
        {
            List<Block.SItemDropProb> harvestDrops;
            // Growing plants are excluded, so only a non-growing crop block with harvest drops
            // counts as ripe.
            return _b != null && !(_b is BlockPlantGrowing) && _b.HasAnyFastTags(CropTag)
                   && _b.itemsToDrop.TryGetValue(EnumDropEvent.Harvest, out harvestDrops) && harvestDrops != null && harvestDrops.Count > 0;
        }

        private static bool IsSeed(ItemValue _iv, out BlockValue _bv)
        {
            _bv = BlockValue.Air;
            // Only block items whose block is a growing plant count as seeds; for anything else
            // _bv stays air.
            if (_iv == null || _iv.type == 0 || !_iv.ItemClass.IsBlock())
                return false;
            _bv = _iv.ToBlockValue();
            return _bv.Block is BlockPlantGrowing;
        }

        /// <summary>
        /// Сбор: дроп считается до снятия блока, одно семя из него идёт на подсев. Готовое —
        /// сначала в ящики, потом в сумку, остаток падает на землю. Если подсев не встал,
        /// семя добавляется к дропу.
        /// </summary>
        private static bool Harvest(World _world, Vector3i _p, Zone _z, ref bool _blocked)
        {
            Block b = _world.GetBlock(_p).Block;
            List<ItemStack> drop = new List<ItemStack>();
            BlockValue reseed = BlockValue.Air;
            foreach (Block.SItemDropProb sp in b.itemsToDrop[EnumDropEvent.Harvest])
            {
                ItemValue iv = ItemClass.GetItem(sp.name);
                if (iv == null || iv.type == 0)
                    continue;
                bool seed = IsSeed(iv, out BlockValue sv);
                // Entries tagged Bonus, or with probability 1, always drop. Others drop when the
                // roll is not above prob, so prob 0.3 drops on about 30% of rolls.
                if (sp.tag != null && (sp.tag.Contains("Bonus") || sp.tag.Contains("bonus"))
                    || sp.prob >= 1f || !(_rnd.RandomFloat > sp.prob))
                {
                    // The upper bound is maxCount + 1 so that maxCount itself can come up. The
                    // count is then scaled by the seed or crop output modifier and rounded.
                    int n = _rnd.RandomRange(sp.minCount, sp.maxCount + 1);
                    n = UnityEngine.Mathf.RoundToInt(n * (seed ? XUiM_Recipes.SeedDropOutputModifier
                                                               : XUiM_Recipes.CropOutputModifier));
                    // The first seed entry with a positive count gives up one seed for replanting.
                    // A roll of 2 seeds becomes one reseed and a drop of 1, while a single seed
                    // becomes only the reseed.
                    if (seed && reseed.isair && n > 0)
                    {
                        reseed = sv;
                        n--;
                    }
                    if (n > 0)
                        drop.Add(new ItemStack(iv, n));
                }
            }
            // Only the first drop stack is checked for room. If no box or bag can take it, the
            // crop stays and the step counts as blocked.
            if (drop.Count > 0 && !HasRoom(drop[0], _z))
            {
                _blocked = true;
                return false;
            }
            // A dry run stops here, after the room check and before any block changes.
            if (_dry)
                return true;
            BlockValue placed = BlockValue.Air;
            // The seed is set only if it can stay on this spot; otherwise the crop is replaced
            // with air.
            if (!reseed.isair && reseed.Block.CanPlantStay(_world, _p, reseed))
            {
                reseed.rotation = (byte)_rnd.RandomRange(0, 4);
                placed = reseed;
            }
            _world.SetBlockRPC(_p, placed);
            BlockValue now = _world.GetBlock(_p);
            // In that case the drop is discarded, and returning false lets DoStep try the next
            // ripe crop.
            if (now.type == b.blockID)
                return false;       // блок не снялся
            bool replanted = !reseed.isair && now.type == reseed.type && !now.ischild;
            // A reseed that did not take is added back to the drop as one seed.
            if (!reseed.isair && !replanted)
                drop.Add(new ItemStack(new ItemValue(reseed.type), 1));
            foreach (ItemStack s in drop)
            {
                Place(s, _z.Boxes);
                // Each drop stack goes to the boxes first, then the urn's own bag. Whatever still
                // remains is dropped half a block above the crop.
                if (s.count > 0 && _z.Bag != null)
                    Place(s, new[] { _z.Bag });
                if (s.count > 0)
                    GameManager.Instance.ItemDropServer(s.Clone(), World.blockToTransformPos(_p) + UnityEngine.Vector3.up * 0.5f,
                                                        UnityEngine.Vector3.zero, -1, 60f, false);
            }
            UnityEngine.Debug.Log("[NecromancerTome] Cinerarium: дух собрал " + b.GetBlockName() + " в " + _p
                                  + (replanted ? ", посадил снова" : ""));
            return true;
        }

        private static bool HasRoom(ItemStack _s, Zone _z)
        {
            foreach (TEFeatureStorage t in _z.Boxes)
                if (Fits(t, _s))
                    return true;
            return _z.Bag != null && Fits(_z.Bag, _s);
        }

        internal static bool Fits(TEFeatureStorage _t, ItemStack _s)
        {
            for (int i = 0; i < _t.ItemGrid.Length; i++)
            {
                ItemStack s = _t.ItemGrid[i];
                // Any empty slot, or a same-type stack that can take at least part of _s, counts
                // as room, so a fit does not guarantee the whole stack will be stored.
                if (s == null || s.IsEmpty())
                    return true;
                int n = _s.count;
                if (s.itemValue.type == _s.itemValue.type && s.CanStackPartly(ref n))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Посадка: семечки из сумки и ящиков; для каждой свободной клетки выбирается случайная
        /// семечка, сажается первая, что встала.
        /// </summary>
        private static Vector3i? PlantRandom(World _world, Zone _z)
        {
            // Each candidate remembers its box and slot so the planted seed is taken from the
            // right place. Bag seeds are listed first.
            List<(TEFeatureStorage Box, int Slot, BlockValue Plant)> seeds = new List<(TEFeatureStorage, int, BlockValue)>();
            foreach (TEFeatureStorage t in Sources(_z))
                for (int i = 0; i < t.ItemGrid.Length; i++)
                {
                    ItemStack s = t.ItemGrid[i];
                    if (s != null && !s.IsEmpty() && !Locked(t, i) && IsSeed(s.itemValue, out BlockValue bv))
                        seeds.Add((t, i, bv));
                }
            if (seeds.Count == 0)
                return null;
            foreach (Vector3i p in _z.Empty)
            {
                // A seed is drawn at random for each free cell in scan order. If it cannot be
                // placed there, the next cell gets a new draw.
                var seed = seeds[_rnd.RandomRange(0, seeds.Count)];
                BlockValue bv = seed.Plant;
                bv.rotation = (byte)_rnd.RandomRange(0, 4);
                if (bv.Block.CanPlaceBlockAt(_world, p, bv, false))
                {
                    if (_dry)
                        return p;
                    _world.SetBlockRPC(p, bv);
                    BlockValue now = _world.GetBlock(p);
                    // The seed is taken only after the block read back is the plant and not a
                    // child block.
                    if (now.type == bv.type && !now.ischild)
                    {
                        Take(seed.Box, seed.Slot, 1);
                        UnityEngine.Debug.Log("[NecromancerTome] Cinerarium: дух посадил " + bv.Block.GetBlockName() + " в " + p);
                        return p;
                    }
                }
            }
            return null;
        }

        private static Zone Scan(World _world, TEFeatureCinerarium _urn)
        {
            Zone z = new Zone();
            _seen.Clear();
            Vector3i urn = _urn.ToWorldPos();
            if (_urn.Parent != null)
            {
                // The parent's storage is the urn's bag, used as a source and as the last
                // destination. Marking the parent seen keeps it out of Boxes.
                _urn.Parent.TryGetSelfOrFeature(out z.Bag);
                _seen.Add(_urn.Parent);
            }
            // The scanned area is 5 by 5 around the urn (r = 2) across six layers, from one below
            // to four above, 150 cells in all.
            int r = 2;
            for (int dy = -1; dy <= 4; dy++)
                for (int dx = -r; dx <= r; dx++)
                    for (int dz = -r; dz <= r; dz++)
                    {
                        Vector3i p = new Vector3i(urn.x + dx, urn.y + dy, urn.z + dz);
                        BlockValue v = _world.GetBlock(p);
                        if (v.isair)
                        {
                            // An air cell counts as free ground only when the block below it has a
                            // fertile material.
                            if (_world.GetBlock(p - Vector3i.up).Block?.blockMaterial?.FertileLevel > 0)
                                z.Empty.Add(p);
                            continue;
                        }
                        if (!v.ischild && IsRipe(v.Block))
                        {
                            z.Ripe.Add(p);
                            continue;
                        }
                        // A child block of a multi-block entity is resolved to its parent
                        // position, where the tile entity is found.
                        Vector3i ap = v.ischild ? p + v.parent : p;
                        TileEntity te = _world.GetTileEntity(ap);
                        // _seen.Add fails for an entity already listed, so each entity is added
                        // once; entities a player is using are left out.
                        if (te == null || !_seen.Add(te) || te.IsUserAccessing())
                            continue;
                        if (te is TileEntityCollector c)
                        {
                            z.Collectors.Add(c);
                            z.Where[c] = ap;
                        }
                        else if (te is TileEntityWorkstation ws)
                        {
                            z.Stations.Add(ws);
                            z.Where[ws] = ap;
                        }
                        else if (te is TileEntityComposite t && t.PlayerPlaced
                                 && !t.TryGetSelfOrFeature(out TEFeatureCinerarium _)
                                 && t.TryGetSelfOrFeature(out TEFeatureStorage s))
                        {
                            // Only player-placed composites that have storage and no urn feature
                            // become boxes.
                            z.Boxes.Add(s);
                            z.Where[t] = ap;
                        }
                    }
            return z;
        }

        /// <summary>
        /// Пополнить слоты коллектора из сумки и ящиков: пустой слот — разрешённым предметом,
        /// начатый — тем же предметом до полной стопки; катализатор кладётся по одному в пустой слот.
        /// </summary>
        private static bool Refill(TileEntityCollector _c, ItemStack[] _slots, string[] _allowed, bool _single, Zone _z)
        {
            if (_slots == null || _allowed == null || _allowed.Length == 0)
                return false;
            for (int k = 0; k < _slots.Length; k++)
            {
                ItemStack cur = _slots[k];
                ItemClass cls = null;
                int need;
                // A need of -1 marks an empty slot. A partly filled slot gets need = MaxCount -
                // count, for example 500 - 380 = 120.
                if (cur == null || cur.IsEmpty())
                    need = -1;
                else
                {
                    // Catalyst slots are filled only when empty.
                    if (_single)
                        continue;
                    cls = cur.itemValue.ItemClass;
                    need = (cls != null ? cls.MaxCount : 0) - cur.count;
                    if (need <= 0)
                        continue;
                }
                foreach (TEFeatureStorage t in Sources(_z))
                    for (int i = 0; i < t.ItemGrid.Length; i++)
                    {
                        ItemStack s = t.ItemGrid[i];
                        if (s == null || s.IsEmpty() || Locked(t, i))
                            continue;
                        ItemClass sc = s.itemValue.ItemClass;
                        // A started slot accepts only the same item class; an empty slot accepts
                        // any item named in _allowed.
                        if (sc == null || (cls != null ? sc != cls : Array.IndexOf(_allowed, sc.GetItemName()) < 0))
                            continue;
                        // Catalyst moves 1. An empty slot takes up to a full stack. A started slot
                        // with a need of 120 and a source of 200 takes 120.
                        int n = _single ? 1 : (need < 0 ? Math.Min(s.count, sc.MaxCount) : Math.Min(s.count, need));
                        if (n <= 0)
                            continue;
                        if (_dry)
                            return true;
                        // The collector's slot array is written directly, and the caller marks the
                        // collector modified. Only one slot is filled per call.
                        if (cls == null)
                            _slots[k] = new ItemStack(s.itemValue.Clone(), n);
                        else
                            _slots[k].count += n;
                        Take(t, i, n);
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Выгрузить готовое: сначала в ящики, потом в сумку.
        /// </summary>
        private static bool Unload(ItemStack[] _items, Zone _z, ref bool _blocked)
        {
            if (_items == null)
                return false;
            for (int i = 0; i < _items.Length; i++)
            {
                ItemStack s = _items[i];
                if (s == null || s.IsEmpty())
                    continue;
                // In a dry run nothing moves. The first stack with room ends the search, and
                // stacks without room mark the step blocked.
                if (_dry)
                {
                    if (HasRoom(s, _z))
                        return true;
                    _blocked = true;
                    continue;
                }
                int before = s.count;
                Place(s, _z.Boxes);
                if (s.count > 0 && _z.Bag != null)
                    Place(s, new[] { _z.Bag });
                // A fully stored stack empties its slot. A partly stored one keeps its remainder
                // in place and still counts as done, since s was reduced directly.
                if (s.count == 0)
                {
                    _items[i] = ItemStack.Empty.Clone();
                    return true;
                }
                if (s.count != before)
                    return true;
                // некуда — идём к следующей стопке
                _blocked = true;
            }
            return false;
        }

        /// <summary>Сначала доводим уже начатые стопки, потом кладём в свободное место.</summary>
        internal static void Place(ItemStack _s, IList<TEFeatureStorage> _dst)
        {
            // Place reports what it stored by lowering _s.count, and Ferry, Harvest and Unload all
            // read the remainder from it.
            for (int i = 0; i < _dst.Count && _s.count > 0; i++)
                _dst[i].TryStackItem(0, _s);
            // The second pass puts the remainder into a free slot. A successful AddItem is taken
            // as storing all of it, so the count is set to zero.
            for (int i = 0; i < _dst.Count && _s.count > 0; i++)
                if (_dst[i].AddItem(_s.Clone()))
                    _s.count = 0;
        }

        private static IEnumerable<TEFeatureStorage> Sources(Zone _z)
        {
            // The bag is yielded first, so refills and planting draw from it before any box.
            if (_z.Bag != null)
                yield return _z.Bag;
            foreach (TEFeatureStorage t in _z.Boxes)
                yield return t;
        }

        internal static bool Locked(TEFeatureStorage _src, int _slot)
        {
            PackedBoolArray locks = _src.ItemGrid.SlotLocks;
            // A slot with no lock array, or past the end of it, counts as unlocked.
            return locks != null && _slot < locks.Length && locks[_slot];
        }

        internal static void Take(TEFeatureStorage _src, int _slot, int _count)
        {
            // The slot is cloned, reduced and written back through UpdateSlot, becoming empty at
            // zero. _count must not exceed the stack's count.
            ItemStack s = _src.ItemGrid[_slot].Clone();
            s.count -= _count;
            _src.UpdateSlot(_slot, s.count > 0 ? s : ItemStack.Empty.Clone());
            _src.SetModified();
        }
    }
}
