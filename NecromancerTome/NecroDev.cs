/*
 * Implements the in-game console debug commands, dispatched by command name in Run. Run first
 * needs the world's primary player and stops with a message if there is none. Each case reads its
 * positional arguments: integers, invariant-culture floats, or block positions made of three
 * consecutive integers. It then changes the world, the player or an inventory, or queries them,
 * and prints its result as one console line through Out. Any exception from a missing or malformed
 * argument is caught in Run and printed as an error line. Helpers such as ParsePos, Via and
 * StorageAt do the shared parsing and lookup, and KillAndMark finishes necrocorpse after the
 * command has already returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>Команды для отладки прямо в консоли игры (F1), без компиляции:
    ///   necrolook 180          - направить взгляд игрока (градусы, 0 = на север)
    ///   necrolook at X Y Z     - на точку
    ///   necrohold КЛЮЧ [сколько] - положить предмет в выбранную ячейку
    ///   necrofire [release]    - нажать/отпустить основную кнопку огня предмета в руке
    ///   necroslot [номер]      - выбрать ячейку и показать все ячейки
    ///   necrodrop КЛЮЧ n x y z - бросить предмет в мире
    ///   necrofill x1 z1 x2 z2 y [материал [соседей]] - засыпать грунтом ямы на высоте y
    ///   necroaim               - куда смотрит игрок
    ///   necrobox x y z clear|fill КЛЮЧ|add КЛЮЧ n - хранилище (предметы)
    ///   necrourn x y z to|from|out|clear|size N|run|stop|group N|probe|... - урна некроманта
    /// </summary>
    public static class NecroDev
    {
        /// <summary>
        /// Every command reports through this single console line writer, so results and errors
        /// appear in the same console the command was typed in.
        /// </summary>
        private static void Out(string _s)
        {
            SingletonMonoBehaviour<SdtdConsole>.Instance.Output(_s);
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same way under any system locale. A malformed
        /// value throws FormatException, which Run's catch reports.
        /// </summary>
        private static float ParseFloat(string _s)
        {
            return float.Parse(_s, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the three parameters starting at _i as x y z; for example, ["10","64","-3"] with
        /// _i 0 gives (10,64,-3). If fewer than three remain it throws ArgumentOutOfRangeException,
        /// and Run reports that instead of crashing the console.
        /// </summary>
        private static Vector3i ParsePos(List<string> _p, int _i)
        {
            return new Vector3i(int.Parse(_p[_i]), int.Parse(_p[_i + 1]), int.Parse(_p[_i + 2]));
        }

        /// <summary>
        /// _cmd is the typed command name and _params holds its arguments without the name. The
        /// player check comes before the try block, so a missing player gives its own message
        /// rather than an exception.
        /// </summary>
        public static void Run(string _cmd, List<string> _params)
        {
            // Formats workstation slot arrays as " name x count" entries, skipping null and empty
            // stacks. A null or fully empty array yields " -", so the status line keeps the same
            // shape.
            string Stacks(ItemStack[] _a)
            {
                StringBuilder sb = new StringBuilder();
                if (_a != null)
                {
                    foreach (ItemStack st in _a)
                    {
                        if (st != null && !st.IsEmpty())
                        {
                            sb.Append(' ').Append(st.itemValue.ItemClass?.GetItemName()).Append('x').Append(st.count);
                        }
                    }
                }
                return sb.Length > 0 ? sb.ToString() : " -";
            }
            World w = GameManager.Instance.World;
            EntityPlayerLocal pl = w != null ? w.GetPrimaryPlayer() : null;
            if (pl == null)
            {
                Out(_cmd + ": нет игрока");
                return;
            }
            try
            {
                switch (_cmd)
                {
                    case "necrolook": Look(pl, _params); break;
                    case "necrohold": Hold(pl, _params); break;
                    case "necrofire":
                    {
                        // Pressing is the default: anything other than a first argument of exactly
                        // "release", including no argument, counts as a press. Calling the command
                        // twice, without and then with release, gives a full press and release.
                        bool release = _params.Count > 0 && _params[0] == "release";
                        pl.inventory.Execute(0, release, pl.playerInput);
                        // The Meta of the held item value is printed as the loaded amount.
                        Out("necrofire: " + (release ? "отпущено" : "нажато") + ", в руке " + pl.inventory.holdingItem?.Name + ", заряжено " + pl.inventory.holdingItemItemValue.Meta);
                        break;
                    }
                    case "necroslot":
                    {
                        // The slot is changed before the listing, so the printed held index and
                        // row already show the new selection.
                        if (_params.Count > 0) pl.inventory.SetHoldingItemIdx(int.Parse(_params[0]));
                        string row = "";
                        for (int slot = 0; slot < pl.inventory.SlotCount; slot++)
                        {
                            ItemStack st = pl.inventory.GetItem(slot);
                            row += " " + slot + ":" + (st == null || st.IsEmpty() ? "-" : st.itemValue.ItemClass.GetItemName());
                        }
                        Out("necroslot: в руке " + pl.inventory.holdingItemIdx + ";" + row);
                        break;
                    }
                    case "necrodrop":
                    {
                        ItemValue item = ItemClass.GetItem(_params[0], true);
                        // Arguments are key, count, x y z. Adding 0.5 on each axis drops the item
                        // at the block's centre instead of its corner.
                        GameManager.Instance.ItemDropServer(new ItemStack(item, int.Parse(_params[1])), ParsePos(_params, 2).ToVector3() + new Vector3(0.5f, 0.5f, 0.5f), Vector3.zero, -1, 60f, false);
                        Out("necrodrop: " + _params[0] + " x" + _params[1]);
                        break;
                    }
                    case "necrofill":
                    {
                        // Arguments are x1 z1 x2 z2 y, with an optional material and an optional
                        // neighbour threshold. The rectangle corners may be given in any order
                        // because the loops use Min and Max.
                        int fx1 = int.Parse(_params[0]), fz1 = int.Parse(_params[1]), fx2 = int.Parse(_params[2]), fz2 = int.Parse(_params[3]), fy = int.Parse(_params[4]);
                        // When no material name is given, terrForestGround is used.
                        Block fill = Block.GetBlockByName(_params.Count > 5 ? _params[5] : "terrForestGround", true);
                        int filled = 0;
                        // Filling a cell gives its air neighbours on the same level one more
                        // terrain side, so pits close from the rim inward over repeated passes.
                        // The loop stops when a pass finds nothing, or after 20 passes to bound
                        // very wide pits.
                        for (int outer = 0; outer < 20; outer++)
                        {
                            // Cells are collected first and written afterwards, so every cell in a
                            // pass is judged against the world as it was before that pass. Filling
                            // during the scan would make the result depend on scan order.
                            List<Vector3i> layer = new List<Vector3i>();
                            for (int x = Mathf.Min(fx1, fx2); x <= Mathf.Max(fx1, fx2); x++)
                            {
                                for (int z = Mathf.Min(fz1, fz2); z <= Mathf.Max(fz1, fz2); z++)
                                {
                                    Vector3i p = new Vector3i(x, fy, z);
                                    BlockValue here = w.GetBlock(p);
                                    if (!here.isair) continue;
                                    BlockValue under = w.GetBlock(p - Vector3i.up);
                                    // The cell must be air resting on any non-air block; the block
                                    // below does not have to be terrain.
                                    if (under.isair) continue;
                                    int side = 0;
                                    foreach (Vector3i d in new Vector3i[]{ Vector3i.forward, Vector3i.back, Vector3i.left, Vector3i.right })
                                    {
                                        BlockValue nb = w.GetBlock(p + d);
                                        // Only terrain-shaped neighbours count, so walls or placed
                                        // blocks beside a gap do not make it get filled.
                                        if (!nb.isair && nb.Block != null && nb.Block.shape.IsTerrain()) side++;
                                    }
                                    // The default threshold is 2 of the 4 horizontal sides. For
                                    // example, an air cell with terrain to the north and east
                                    // qualifies at 2, but at 3 only notches closed on three sides
                                    // qualify.
                                    if (side >= (_params.Count > 6 ? int.Parse(_params[6]) : 2)) layer.Add(p);
                                }
                            }
                            if (layer.Count == 0) break;
                            // Writing with terrain density makes the new block appear as solid
                            // ground that blends with the surrounding terrain.
                            foreach (Vector3i p in layer) w.SetBlockRPC(p, fill.ToBlockValue(), MarchingCubes.DensityTerrain);
                            filled += layer.Count;
                        }
                        Out("necrofill: засыпано клеток " + filled);
                        break;
                    }
                    case "necroaim": Aim(w, pl); break;
                    case "necrobox": Box(w, _params); break;
                    case "necrourn": Urn(w, _params); break;
                    case "necrobag":
                    {
                        int bagClass = EntityClass.FromString("DroppedLootContainer");
                        Vector3i bp = ParsePos(_params, 0);
                        // Arguments are x y z. The bag is placed 0.3 above the block floor,
                        // centred on the block.
                        Entity bag = EntityFactory.CreateEntity(bagClass, bp.ToVector3() + new Vector3(0.5f, 0.3f, 0.5f));
                        bag.lootList = "cntDropBag";
                        LootContainer loot = LootContainer.GetLootContainer(bag.lootList, false);
                        // The Bag is built before the entity is spawned, sized from the cntDropBag
                        // loot container. If that container is not found, the entity spawns
                        // without a new bag.
                        if (loot != null) bag.bag = new global::Bag(loot.size, XUiC_ItemStack.StackLocationTypes.Equipment, bag);
                        w.SpawnEntityInWorld(bag);
                        Out("necrobag: " + bag.entityId);
                        break;
                    }
                    case "necrocorpse":
                    {
                        // Arguments are x y z and an optional entity class name; zombieArlene is
                        // used when none is given.
                        string cls = _params.Count > 3 ? _params[3] : "zombieArlene";
                        int classId = EntityClass.FromString(cls);
                        Vector3i p = ParsePos(_params, 0);
                        EntityAlive z = EntityFactory.CreateEntity(classId, p.ToVector3() + new Vector3(0.5f, 0.1f, 0.5f)) as EntityAlive;
                        w.SpawnEntityInWorld(z);
                        // The kill is deferred to a coroutine so the entity exists in the world
                        // before it is damaged. This command's output only confirms the spawn.
                        ThreadManager.StartCoroutine(KillAndMark(z));
                        Out("necrocorpse: " + z.entityId + " " + cls);
                        break;
                    }
                    case "necrogod":
                    {
                        // God mode is on unless the first argument is exactly "off"; with no
                        // argument it turns on.
                        bool on = _params.Count == 0 || _params[0] != "off";
                        God(pl, on); break;
                    }
                    case "necroplace": PlaceBlock(w, _params); break;
                    case "necropossess": Possess(w, pl, _params); break;
                    case "necrodamage":
                    {
                        Vector3i dp = ParsePos(_params, 0);
                        BlockValue dv = w.GetBlock(dp);
                        // Arguments are x y z and the amount of damage to add. Damage is capped at
                        // MaxDamage - 1, which leaves the block at its last hit point instead of
                        // breaking it. For example, MaxDamage 500, current damage 480 and +50
                        // gives 499.
                        dv.damage = Mathf.Min(dv.Block.MaxDamage - 1, dv.damage + int.Parse(_params[3]));
                        w.SetBlockRPC(dp, dv);
                        Out("necrodamage: " + dv.Block.GetBlockName() + " в " + dp + " повреждение " + dv.damage + "/" + dv.Block.MaxDamage);
                        break;
                    }
                    case "necrostation":
                    {
                        // CinerariumThreads.StationAt resolves the workstation from the position;
                        // a null result means there is no station there.
                        TileEntityWorkstation st = CinerariumThreads.StationAt(w, ParsePos(_params, 0));
                        if (st == null) { Out("necrostation: нет станции"); break; }
                        int queue = 0;
                        // The queue total adds the multipliers of real queued recipes, skipping
                        // null entries, entries without a recipe and entries with a zero
                        // multiplier. For example, two entries with multipliers 3 and 2 print 5.
                        if (st.Queue != null) foreach (RecipeQueueItem q in st.Queue) if (q != null && q.Recipe != null && q.Multiplier > 0) queue += q.Multiplier;
                        Out("necrostation: огонь " + (st.IsBurning ? "горит" : "погашен") + ", топливо" + Stacks(st.Fuel) + ", вход" + Stacks(st.Input) + ", очередь " + queue + ", выход" + Stacks(st.Output));
                        break;
                    }
                    case "necrosmooth":
                    {
                        int x1 = int.Parse(_params[0]), z1 = int.Parse(_params[1]), x2 = int.Parse(_params[2]), z2 = int.Parse(_params[3]), fy = int.Parse(_params[4]);
                        // The optional density defaults to -30.
                        sbyte dens = (sbyte)(_params.Count > 5 ? int.Parse(_params[5]) : -30);
                        List<(Vector3i, BlockValue)> edgeCells = new List<(Vector3i, BlockValue)>();
                        for (int x = Mathf.Min(x1, x2); x <= Mathf.Max(x1, x2); x++)
                        {
                            for (int z = Mathf.Min(z1, z2); z <= Mathf.Max(z1, z2); z++)
                            {
                                Vector3i p = new Vector3i(x, fy, z);
                                BlockValue here = w.GetBlock(p);
                                // An edge cell is a terrain block on level y with air directly
                                // above it, so only exposed top surfaces are changed.
                                if (here.isair || here.Block == null || !here.Block.shape.IsTerrain()) continue;
                                if (!w.GetBlock(p + Vector3i.up).isair) continue;
                                foreach (Vector3i d in new Vector3i[]{ Vector3i.forward, Vector3i.back, Vector3i.left, Vector3i.right })
                                    if (w.GetBlock(p + d).isair) { edgeCells.Add((p, here)); break; }
                            }
                        }
                        // Each cell is written back with its own block value and only a new
                        // density. This changes how the terrain edge is shaped, not what material
                        // it is.
                        foreach ((Vector3i p, BlockValue bv) in edgeCells) w.SetBlockRPC(p, bv, dens);
                        Out("necrosmooth: краевых клеток " + edgeCells.Count);
                        break;
                    }
                    case "necrocanplace":
                    {
                        Block put = Block.GetBlockByName(_params[0], true);
                        // Arguments are block name and x y z. PlacementRefusal returns a reason
                        // string, or null when placement is allowed, and null prints "можно".
                        Out("necrocanplace: " + (TEFeatureCinerarium.PlacementRefusal(ParsePos(_params, 1), put) ?? "можно"));
                        break;
                    }
                    case "necroclear":
                    {
                        int cx1 = int.Parse(_params[0]), cz1 = int.Parse(_params[1]), cx2 = int.Parse(_params[2]), cz2 = int.Parse(_params[3]);
                        // The vertical range defaults to 1 through 250 inclusive. Only blocks
                        // whose Block reports IsPlant are replaced with air, so terrain and
                        // buildings in the box stay.
                        int bottom = _params.Count > 4 ? int.Parse(_params[4]) : 1;
                        int top = _params.Count > 5 ? int.Parse(_params[5]) : 250;
                        int cleared = 0;
                        for (int ix = Mathf.Min(cx1, cx2); ix <= Mathf.Max(cx1, cx2); ix++)
                        {
                            for (int iz = Mathf.Min(cz1, cz2); iz <= Mathf.Max(cz1, cz2); iz++)
                            {
                                for (int iy = bottom; iy <= top; iy++)
                                {
                                    BlockValue bv = w.GetBlock(ix, iy, iz);
                                    if (bv.isair || bv.Block == null || !bv.Block.IsPlant()) continue;
                                    w.SetBlockRPC(new Vector3i(ix, iy, iz), BlockValue.Air);
                                    cleared++;
                                }
                            }
                        }
                        Out("necroclear: растений убрано " + cleared);
                        break;
                    }
                    case "necroclick":
                        // With fewer than 4 arguments it clicks where the player is aiming, using
                        // an optional "1" flag. With 4 or more, the first argument is the flag and
                        // the next three are the target block.
                        if (_params.Count < 4) CinerariumThreads.Click(pl, _params.Count > 0 && _params[0] == "1");
                        else CinerariumThreads.ClickAt(pl, w, ParsePos(_params, 1), _params[0] == "1");
                        Out("necroclick: ok");
                        break;
                    default:
                        // An unknown command name returns here without printing anything.
                        return;
                }
            }
            catch (Exception e)
            {
                Out(_cmd + ": ошибка - " + e.Message);
            }
        }

        private static void Look(EntityPlayerLocal _pl, List<string> _p)
        {
            // Yaw and pitch are in degrees. They are passed as the rotation vector (pitch, yaw, 0)
            // when the player is teleported in place.
            float yaw;
            float pitch = 0f;
            if (_p.Count >= 4 && _p[0] == "at")
            {
                Vector3 head = _pl.getHeadPosition();
                // The direction runs from the player's head to the centre of the target block,
                // which is why 0.5 is added on each axis.
                Vector3 d = new Vector3(ParseFloat(_p[1]) + 0.5f, ParseFloat(_p[2]) + 0.5f, ParseFloat(_p[3]) + 0.5f) - head;
                // Atan2(x, z) gives 0 toward +z and 90 toward +x; for example, d = (1, 0, 1) gives
                // 45 degrees.
                yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                // Pitch is the angle of the height difference over the horizontal distance. For
                // example, a target 4 up and 3 away horizontally gives about 53 degrees.
                pitch = Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            }
            else
            {
                yaw = ParseFloat(_p[0]);
                if (_p.Count > 1)
                {
                    pitch = ParseFloat(_p[1]);
                }
            }
            // Teleporting to the player's own current position is used only to apply the new view
            // rotation.
            _pl.TeleportToPosition(_pl.position, false, new Vector3(pitch, yaw, 0f));
            Out("necrolook: yaw " + yaw.ToString("F0") + ", pitch " + pitch.ToString("F0"));
        }

        private static void Possess(World _w, EntityPlayerLocal _pl, List<string> _p)
        {
            // The default action is "info", which changes nothing and only prints the status at
            // the end.
            string act = _p.Count > 0 ? _p[0] : "info";
            // The possessed zombie is read before any action runs, so the final status line uses
            // the state from before this command.
            EntityAlive z = Possession.Zombie;
            switch (act)
            {
                case "near":
                {
                    string cls = _p.Count > 1 ? _p[1] : "";
                    // 1600 is 40 squared, so only candidates within 40 units of the player are
                    // considered. An empty class prefix matches every class that can be possessed.
                    EntityAlive best = null; float bestDistSq = 1600f;
                    foreach (EntityAlive e in _w.EntityAlives)
                    {
                        EntityClass ec;
                        // The entity class id is looked up to get the class name, and that name is
                        // matched by prefix, ignoring case.
                        if (Possession.CanPossess(e) && EntityClass.list.TryGetValue(e.entityClass, out ec) && ec.entityClassName.StartsWith(cls, StringComparison.OrdinalIgnoreCase))
                        {
                            float d = (e.position - _pl.position).sqrMagnitude;
                            if (d < bestDistSq) { bestDistSq = d; best = e; }
                        }
                    }
                    Out("necropossess: " + (best == null ? "зомби рядом нет" : best.EntityName + " (" + best.entityId + ") - " + (Possession.Enter(_pl, best) ? "вселился" : "не вышло")));
                    return;
                }
                case "fp": Possession.DevView = true; break;
                case "hit": Possession.DevAttack = true; break;
                case "look":
                    // With x y z the view is aimed at that point. Otherwise the second argument is
                    // an entity id and the view aims at its chest; an unknown id or a non-living
                    // entity falls back to Vector3.zero.
                    Vector3 tpos = _p.Count >= 4
                        ? new Vector3(ParseFloat(_p[1]), ParseFloat(_p[2]), ParseFloat(_p[3]))
                        : ((_w.GetEntity(int.Parse(_p[1])) as EntityAlive)?.getChestPosition() ?? Vector3.zero);
                    Possession.DevLookAt(tpos);
                    break;
                case "slot":
                    // The slot number is 1-based and is clamped to the two slots. "1" maps to 0,
                    // and "2" or any higher number maps to 1.
                    Possession.BeltSlot = Mathf.Clamp(int.Parse(_p[1]) - 1, 0, 1);
                    break;
                case "belt":
                {
                    ItemValue beltItem = ItemClass.GetItem(_p[2], false);
                    if (beltItem == null || beltItem.IsEmpty()) { Out("necropossess: нет предмета " + _p[2]); return; }
                    // The optional count argument is passed as both numeric constructor arguments,
                    // while the stack below always holds a count of 1.
                    beltItem = new ItemValue(beltItem.type, _p.Count > 3 ? int.Parse(_p[3]) : 1, _p.Count > 3 ? int.Parse(_p[3]) : 1, false);
                    // The belt slot argument is 1-based and is converted to a 0-based index. A
                    // false result is reported as having no bag.
                    Out("necropossess: " + (ZombieBag.DevSetBelt(int.Parse(_p[1]) - 1, new ItemStack(beltItem, 1)) ? "положено" : "сумки нет"));
                    break;
                }
                case "exit":
                    Possession.Exit("necropossess");
                    Out("necropossess: выход");
                    return;
            }
            // This status line is printed after fp, hit, look, slot, belt, info and any
            // unrecognised action. The near and exit actions return before reaching it.
            Out("necropossess: " + (z == null ? "не в одержимости" : z.EntityName + ", от первого лица " + Possession.FirstPerson + "\n" + ZombieWeapons.Dump(z)));
        }

        private static void God(EntityPlayerLocal _pl, bool _on)
        {
            _pl.IsGodMode.Value = _on;
            _pl.SetIgnoredByAI(_on);
            Out("necrogod: " + (_on ? "бог, ИИ не видит" : "обычный"));
        }

        /// <summary>
        /// Waits one second after the spawn, then applies suicide damage far above normal health
        /// and waits one more second for the death to register. The corpse is marked only if the
        /// entity is actually dead. The result goes to the Unity log, because the console command
        /// has already returned by then.
        /// </summary>
        private static IEnumerator KillAndMark(EntityAlive _z)
        {
            yield return new WaitForSeconds(1f);
            _z.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Suicide), 99999, false, 1f);
            yield return new WaitForSeconds(1f);
            if (_z.IsDead()) CorpseLoot.MarkCorpse(_z);
            Debug.Log("[NecromancerTome] mailbox: necrocorpse: " + _z.entityId + (_z.IsDead() ? " убит и помечен" : " НЕ умер"));
        }

        private static void Aim(World _w, EntityPlayerLocal _pl)
        {
            // Starts with the player's position and rotation, then adds details of whatever the
            // player's current hit ray reports.
            StringBuilder sb = new StringBuilder("necroaim: игрок ").Append(_pl.position.ToString("F1")).Append(", взгляд ").Append(_pl.rotation.ToString("F0"));
            WorldRayHitInfo hit = _pl.HitInfo;
            if (hit != null && hit.bHitValid)
            {
                BlockValue bv = _w.GetBlock(hit.hit.blockPos);
                // The distance is the square root of the stored squared hit distance.
                sb.Append(", под прицелом ").Append(hit.hit.blockPos).Append(' ').Append(bv.Block?.GetBlockName()).Append(" rot ").Append(bv.rotation).Append(", дальность ").Append(Mathf.Sqrt(hit.hit.distanceSq).ToString("F1"));
            }
            else sb.Append(", под прицелом ничего");
            Out(sb.ToString());
        }

        private static void Box(World _w, List<string> _p)
        {
            TEFeatureStorage box = StorageAt(_w, ParsePos(_p, 0));
            if (box == null) { Out("necrobox: нет хранилища в " + ParsePos(_p, 0)); return; }
            // Arguments are x y z and an optional action; the default "list" only prints the
            // contents. After any action the contents are printed again.
            string act = _p.Count > 3 ? _p[3] : "list";
            if (act == "fill")
            {
                ItemValue iv = ItemClass.GetItem(_p[4], true);
                for (int si = 0; si < box.ItemGrid.Length; si++)
                    if (box.ItemGrid[si] == null || box.ItemGrid[si].IsEmpty()) box.UpdateSlot(si, new ItemStack(iv.Clone(), iv.ItemClass.Stacknumber.Value));
                box.SetModified();
            }
            else if (act == "clear")
            {
                // Every slot gets its own copy of the empty stack instead of one shared instance.
                for (int si = 0; si < box.ItemGrid.Length; si++) box.UpdateSlot(si, ItemStack.Empty.Clone());
                box.SetModified();
            }
            else if (act == "add")
            {
                ItemStack st = new ItemStack(ItemClass.GetItem(_p[4], true), int.Parse(_p[5]));
                // Place reduces st.count by the amount it stores, so any remainder left afterwards
                // is reported as not having fitted.
                CinerariumWork.Place(st, new TEFeatureStorage[] { box });
                box.SetModified();
                if (st.count > 0) Out("necrobox: не влезло " + st.count);
            }
            StringBuilder cont = new StringBuilder("necrobox: ").Append(ParsePos(_p, 0)).Append(':');
            for (int si = 0; si < box.ItemGrid.Length; si++)
            {
                ItemStack st = box.ItemGrid[si];
                if (st != null && !st.IsEmpty()) cont.Append(' ').Append(st.itemValue.ItemClass?.GetItemName()).Append('x').Append(st.count);
            }
            Out(cont.ToString());
        }

        private static System.Collections.Generic.List<Vector3i> Via(System.Collections.Generic.List<string> _p, int _i)
        {
            var l = new System.Collections.Generic.List<Vector3i>();
            // Reads waypoints three values at a time starting at _i, while at least three values
            // remain; leftover values are ignored. For example, with 13 parameters and _i 7 it
            // reads two points, at 7 and 10. With 12 parameters it reads one point.
            for (int i = _i; i + 2 < _p.Count; i += 3)
            {
                l.Add(ParsePos(_p, i));
            }
            return l;
        }

        private static void Urn(World _w, List<string> _p)
        {
            // necrourn budget [шагов/с] — цена хода каждой урны (CinerariumLoad); без числа — печать, с числом — задать и напечатать
            if (_p.Count > 0 && _p[0] == "budget")
            {
                if (_p.Count > 1) CinerariumLoad.StepsPerSecond = float.Parse(_p[1], System.Globalization.CultureInfo.InvariantCulture);
                Out("necrourn budget: " + CinerariumLoad.Budget());
                return;
            }
            Vector3i p = ParsePos(_p, 0);
            TEFeatureCinerarium urn = CinerariumThreads.UrnAt(_w, p);
            if (urn == null) { Out("necrourn: нет урны в " + p); return; }
            // The default "info" action, and any unrecognised action, skips the switch and only
            // prints the status. Only probe returns early with its own line.
            string act = _p.Count > 3 ? _p[3] : "info";
            switch (act)
            {
                // The to, from and out actions take a target x y z from parameters 4 to 6,
                // followed by optional waypoints from parameter 7.
                case "to":     urn.SetThreadTo(ParsePos(_p, 4), Via(_p, 7)); break;
                case "from":   urn.AddThreadFrom(ParsePos(_p, 4), Via(_p, 7)); break;
                case "out":    urn.AddThreadOut(ParsePos(_p, 4), Via(_p, 7)); break;
                case "clear":  urn.ClearThreads(); break;
                case "size":   urn.ZoneSide = int.Parse(_p[4]); urn.SetModified(); break;
                case "run":    urn.ZoneCommand("zurn_run", _w.GetPrimaryPlayer()); break;
                case "stop":   urn.ZoneCommand("zurn_stop", null); break;
                // "нет" or "none" clears the group mask, and any other value sets every group
                // through CinerariumGroups.All.
                case "group":  urn.GroupMask = _p[4] == "нет" || _p[4] == "none" ? 0u : CinerariumGroups.All; urn.SetModified(); break;
                case "skull":  urn.SetSkull(_p[4] == "1"); break;
                case "sample":
                    urn.SetSample(_p.Count > 5 ? new ItemStack(ItemClass.GetItem(_p[4], true), int.Parse(_p[5])) : ItemStack.Empty.Clone()); break;
                // "all" or "все" calls SetZoneOff(0), "-N" calls SetZoneOff(N), and a plain N
                // toggles sector N. With no argument nothing happens.
                case "sectors":  if (_p.Count > 4) { if (_p[4] == "all" || _p[4] == "все") urn.SetZoneOff(0); else if (_p[4].StartsWith("-")) urn.SetZoneOff(int.Parse(_p[4].Substring(1))); else urn.ToggleSector(int.Parse(_p[4])); } break;
                case "contents": CinerariumContents.Open(GameManager.Instance.World.GetPrimaryPlayer(), urn); break;
                case "probe":
                {
                    Out("necrourn: " + p + " " + CinerariumWork.Probe(GameManager.Instance.World, urn));
                    return;
                }
            }
            string blink = "нет";
            // The blink state is read from the CinerariumBlink component on the block entity's
            // transform. It reads "нет" when the chunk, block entity, transform or component is
            // missing.
            Chunk bechunk = _w.GetChunkFromWorldPos(p) as Chunk;
            BlockEntityData bedata = bechunk?.GetBlockEntity(p);
            if (bedata != null && bedata.bHasTransform)
            {
                CinerariumBlink bl = bedata.transform.GetComponent<CinerariumBlink>();
                blink = bl == null ? "нет" : (bl.enabled ? "мигает" : "выкл") + " (" + bl.Renderers.Count + " рендер.)";
            }
            Out("necrourn: " + p + " " + _w.GetBlock(p).Block?.GetBlockName() + ", череп " + urn.HasSkull + ", застрял " + urn.Stuck + ", мигание " + blink + ", откуда " + urn.ThreadFrom.Count + ", куда " + (urn.HasThreadTo ? urn.ThreadTo.ToString() : "нет") + ", от урны " + urn.ThreadOut.Count + ", зона " + (urn.IsBigZone ? urn.ZoneSideNow + (urn.ZoneRunning ? " идёт" : " ждёт") + (urn.ZoneLacking ? " нехватка" : "") + " курсор " + urn.ZoneCursor + " квадраты " + urn.SectorsText() : "-") + ", образец " + (urn.Sample != null && !urn.Sample.IsEmpty() ? urn.Sample.itemValue.ItemClass?.GetItemName() + "x" + urn.Sample.count : "нет") + "; " + urn.WorkState());
        }

        private static void PlaceBlock(World _w, List<string> _p)
        {
            // Arguments are block name, x y z and an optional rotation. The rotation is cast to
            // byte, so it must fit in 0 to 255 to keep its value.
            Block b = Block.GetBlockByName(_p[0], true);
            if (b == null)
            {
                Out("necroplace: нет блока " + _p[0]);
                return;
            }
            BlockValue bv = b.ToBlockValue();
            if (_p.Count > 4)
            {
                bv.rotation = (byte)int.Parse(_p[4]);
            }
            Vector3i v = ParsePos(_p, 1);
            _w.SetBlockRPC(v, bv);
            // без владельца composite-блок открыть нельзя: проверка «владелец онлайн?» всегда false
            if (_w.GetTileEntity(v) is TileEntityComposite te && te.Owner == null)
            {
                te.SetOwner(Platform.PlatformManager.InternalLocalUserIdentifier);
            }
            Out("necroplace: " + b.GetBlockName() + " в " + v + " rot " + bv.rotation);
        }

        private static void Hold(EntityPlayerLocal _pl, List<string> _p)
        {
            ItemValue iv = ItemClass.GetItem(_p[0], true);
            if (iv == null || iv.IsEmpty())
            {
                Out("necrohold: нет предмета " + _p[0]);
                return;
            }
            // The count defaults to 1. The stack replaces whatever is in the currently held slot.
            int count = _p.Count > 1 ? int.Parse(_p[1]) : 1;
            if (iv.ItemClass.HasQuality)
            {
                // Items that have quality are rebuilt from their type with the constructor
                // arguments (1, 1, true) instead of using the looked-up value unchanged.
                iv = new ItemValue(iv.type, 1, 1, true);
            }
            _pl.inventory.SetItem(_pl.inventory.holdingItemIdx, new ItemStack(iv, count));
            Out("necrohold: " + iv.ItemClass.GetItemName() + " x" + count + " в ячейке " + _pl.inventory.holdingItemIdx);
        }

        private static TEFeatureStorage StorageAt(World _w, Vector3i _p)
        {
            BlockValue block = _w.GetBlock(_p);
            // A child block of a multi-block stores the offset to its parent, and the tile entity
            // lives at that root. This means any block of a storage structure can be given as the
            // position.
            Vector3i root = block.ischild ? _p + block.parent : _p;
            TileEntityComposite te = _w.GetTileEntity(root) as TileEntityComposite;
            // Returns null when there is no composite tile entity at the root, or when it has no
            // storage feature of its own.
            if (te == null || !te.TryGetSelfOrFeature<TEFeatureStorage>(out TEFeatureStorage storage))
            {
                return null;
            }
            return storage;
        }
    }
}
