/*
 * Keeps a per-save list of placed urns and uses Harmony to give urn blocks their own menu
 * commands, placement rules and pickup behaviour. The list is read once from a text file in the
 * save directory and read again only when that directory changes. Every add or remove writes the
 * whole file again. A placement refusal is stored in static fields, and the tooltip prefix reads
 * them if the tooltip comes within a tenth of a second. The menu patch and the activation patch
 * both match commands by the end of their text, so the same names must be used in both.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace NecromancerTome
{
    // Реестр урн в мире: файл рядом с сейвом.
    public static class CinerariumRegistry
    {
        /// <summary>
        /// Joined with the current save directory by FilePath, so each save has its own file.
        /// </summary>
        const string FileName = "NecroCinerariums.txt";
        /// <summary>
        /// Maps urn position to the owner's CombinedString, or "" when there is no owner. It stays
        /// null until the first Urns() call.
        /// </summary>
        static Dictionary<Vector3i, string> _urns;
        /// <summary>
        /// Positions whose file line ends in "|L". It is rebuilt together with _urns on each
        /// reload, and Add and Remove keep it within the keys of _urns.
        /// </summary>
        static HashSet<Vector3i> _logists = new HashSet<Vector3i>();
        /// <summary>
        /// The save directory that _urns was loaded for. A different directory forces a reload.
        /// </summary>
        static string _dir;

        static string FilePath { get { return Path.Combine(GameIO.GetSaveGameDir(), FileName); } }

        /// <summary>
        /// Returns the cached dictionary unless the save directory has changed, and otherwise
        /// rebuilds it from the file. Each line has the form "x,y,z|owner|L". For example,
        /// "10,64,-3|abc|L" gives key (10,64,-3) with owner "abc" and the logist flag. A line whose
        /// coordinates do not parse as three integers is skipped.
        /// </summary>
        static Dictionary<Vector3i, string> Urns()
        {
            string dir = GameIO.GetSaveGameDir();
            if (_urns != null && _dir == dir) return _urns;
            // _dir is set before the read. If the read throws, whatever was parsed so far stays
            // cached for this directory and is not read again.
            _dir = dir; _urns = new Dictionary<Vector3i, string>(); _logists = new HashSet<Vector3i>();
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        string[] part = line.Split('|');
                        string[] c = part[0].Split(',');
                        int x, y, z;
                        if (c.Length == 3 && int.TryParse(c[0], out x) && int.TryParse(c[1], out y)
                            && int.TryParse(c[2], out z))
                        {
                            // If the same position appears twice, the later line wins. A line with
                            // no owner field stores "".
                            _urns[new Vector3i(x, y, z)] = part.Length > 1 ? part[1] : "";
                            // Only a third field that is exactly "L" marks the position as logist.
                            // Any other value leaves it unmarked.
                            if (part.Length > 2 && part[2] == "L") _logists.Add(new Vector3i(x, y, z));
                        }
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[NecromancerTome] Cinerarium: реестр урн не прочитан (" + e.Message + ")"); }
            return _urns;
        }

        /// <summary>
        /// Writes every entry as one line, in dictionary order. Because it goes through Urns(), it
        /// loads the file first if nothing is cached yet.
        /// </summary>
        static void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (var kv in Urns())
                {
                    sb.Append(kv.Key.x).Append(',').Append(kv.Key.y).Append(',').Append(kv.Key.z)
                      .Append('|').Append(kv.Value);
                    // Uses the same suffix the reader checks, so the logist flag survives a
                    // reload.
                    if (_logists.Contains(kv.Key)) sb.Append("|L");
                    sb.Append('\n');
                }
                // Overwrites the whole file. A failed write is only logged, and the in-memory list
                // keeps the change.
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch (Exception e) { Debug.LogWarning("[NecromancerTome] Cinerarium: реестр урн не записан (" + e.Message + ")"); }
        }

        /// <summary>
        /// Overwrites any urn already registered at this position. The logist flag is set or
        /// cleared to match, so re-adding an urn as non-logist drops the old flag. The file is
        /// saved at once.
        /// </summary>
        public static void Add(Vector3i _pos, PlatformUserIdentifierAbs _owner, bool _logist)
        {
            Urns()[_pos] = _owner != null ? _owner.CombinedString : "";
            if (_logist) _logists.Add(_pos); else _logists.Remove(_pos);
            Save();
            // _urns is loaded here because Urns() ran above, so Count is the total for this save.
            Debug.Log("[NecromancerTome] Cinerarium: урна поставлена " + _pos + ", всего в сейве " + _urns.Count);
        }

        public static void Remove(Vector3i _pos)
        {
            // The file is rewritten only if the position was actually registered.
            if (Urns().Remove(_pos))
            {
                _logists.Remove(_pos);
                Save();
                Debug.Log("[NecromancerTome] Cinerarium: урна убрана " + _pos + ", всего в сейве " + _urns.Count);
            }
        }

        /// <summary>
        /// Counts the urns whose stored owner string equals this owner's string. A null owner
        /// counts the ownerless urns, which are stored as "".
        /// </summary>
        public static int CountFor(PlatformUserIdentifierAbs _owner)
        {
            string owner = _owner != null ? _owner.CombinedString : "";
            int n = 0;
            foreach (var kv in Urns()) if (kv.Value == owner) n++;
            return n;
        }

        /// <summary>
        /// Returns a copy of the positions, so callers can iterate it while urns are added or
        /// removed.
        /// </summary>
        public static List<Vector3i> All() { return new List<Vector3i>(Urns().Keys); }

        // Зоны не стоят рядом
        public static bool Overlaps(Vector3i _pos) { Vector3i _; return Overlaps(_pos, out _); }

        /// <summary>
        /// Reports the first registered urn within 4 blocks on X and Z and 5 on Y, not counting
        /// _pos itself. For example, with _pos (0,0,0), an urn at (4,5,-4) overlaps and one at
        /// (5,0,0) does not. When nothing overlaps, _other is left equal to _pos. Urns whose block
        /// is zoneless are skipped only when a world is loaded; with no world, every entry is
        /// checked.
        /// </summary>
        public static bool Overlaps(Vector3i _pos, out Vector3i _other)
        {
            _other = _pos;
            const int reachXZ = 4, reachY = 5;
            World world = GameManager.Instance?.World;
            foreach (Vector3i other in Urns().Keys)
            {
                // Урна без зоны не перекрывается соседкой. Полноразмерные зоны не стоят рядом.
                if (world != null && TEFeatureCinerarium.IsZonelessBlock(world.GetBlock(other).Block)) continue;
                if (other != _pos && Math.Abs(other.x - _pos.x) <= reachXZ && Math.Abs(other.z - _pos.z) <= reachXZ
                    && Math.Abs(other.y - _pos.y) <= reachY)
                { _other = other; return true; }
            }
            return false;
        }
    }

    // Меню урны: свои команды включаем по состоянию урны, ванильный поиск в хранилище прячем.
    [HarmonyPatch(typeof(TileEntityComposite), nameof(TileEntityComposite.UpdateBlockActivationCommands))]
    public static class Patch_TileEntityComposite_UpdateBlockActivationCommands_Cinerarium
    {
        /// <summary>
        /// Runs only for composite tile entities that have a cinerarium feature. It rewrites the
        /// enabled flag of each urn command according to the urn's current state.
        /// </summary>
        public static void Postfix(TileEntityComposite __instance, BlockActivationCommand[] _commands,
                                   WorldBase _world, Vector3i _blockPos)
        {
            if (__instance == null || _commands == null
                || !__instance.TryGetSelfOrFeature(out TEFeatureCinerarium cin)) return;
            for (int i = 0; i < _commands.Length; i++)
            {
                string command = _commands[i].text;
                if (string.IsNullOrEmpty(command)) continue;
                // Opening the contents and the bag stays available whatever the urn's state.
                if (command.EndsWith(":trunk") || command == "trunk" || command.EndsWith(":bag"))
                {
                    _commands[i].enabled = true;
                    continue;
                }
                if (command == "TEFeatureStorage:Search")
                {
                    _commands[i].enabled = false;
                    continue;
                }
                if (command.EndsWith("urn_repair"))
                {
                    // Repair is offered only while the block has damage.
                    _commands[i].enabled = _world != null && _world.GetBlock(_blockPos).damage > 0;
                    continue;
                }
                if (command.EndsWith(":Take"))
                {
                    World w = _world as World;
                    bool empty = !__instance.TryGetSelfOrFeature(out TEFeatureStorage st) || st.IsEmpty();
                    bool yours = __instance.Owner == null || __instance.LocalPlayerIsOwner;
                    // Take needs storage that is empty or absent, no owner or a local owner, and a
                    // position outside a trader area. If the world is not a World, the trader
                    // check is skipped.
                    _commands[i].enabled = empty && yours && (w == null || !w.IsWithinTraderArea(_blockPos));
                    continue;
                }
                // Show and hide alternate with ZoneShown, and each is offered only for urns that
                // have a zone or a big zone.
                if (command.EndsWith("bounds_show"))
                    _commands[i].enabled = !cin.ZoneShown && (!cin.IsZoneless || cin.IsBigZone);
                else if (command.EndsWith("bounds_hide"))
                    _commands[i].enabled = cin.ZoneShown && (!cin.IsZoneless || cin.IsBigZone);
                else if (command.EndsWith("zurn_run"))
                    _commands[i].enabled = cin.IsBigZone && cin.HasSkull && !cin.ZoneRunning;
                else if (command.EndsWith("zurn_stop"))
                    _commands[i].enabled = cin.IsBigZone && cin.ZoneRunning;
                else if (command.EndsWith("zurn_size"))
                    _commands[i].enabled = cin.IsBigZone;
            }
        }
    }

    // Свои команды урны обрабатываем до ванильного обработчика композитного блока; сумка
    // открывается ванильным поиском хранилища.
    [HarmonyPatch(typeof(BlockCompositeTileEntity), nameof(BlockCompositeTileEntity.OnBlockActivated),
        new Type[] { typeof(string), typeof(WorldBase), typeof(Vector3i), typeof(BlockValue), typeof(EntityPlayerLocal) })]
    public static class Patch_BlockCompositeTileEntity_OnBlockActivated_Cinerarium
    {
        // Returns true so vanilla handles every other command, or any block without a cinerarium
        // feature. Returns false, with __result set to true or to the Search result, when this
        // prefix handles the command.
        public static bool Prefix(string _commandName, Vector3i _blockPos, EntityPlayerLocal _player,
                                  ref bool __result)
        {
            if (string.IsNullOrEmpty(_commandName)) return true;
            bool trunkCommand = _commandName.EndsWith(":trunk") || _commandName == "trunk";
            bool repairCommand = _commandName.EndsWith("urn_repair");
            // This requires the full "TEFeatureCinerarium:bag" ending, while the menu patch
            // enables any command ending in ":bag".
            bool bagCommand = _commandName.EndsWith("TEFeatureCinerarium:bag");
            bool boundsCommand = _commandName.EndsWith("bounds_show") || _commandName.EndsWith("bounds_hide");
            bool zoneCommand = _commandName.EndsWith("zurn_run") || _commandName.EndsWith("zurn_stop")
                               || _commandName.EndsWith("zurn_size");
            if (!trunkCommand && !boundsCommand && !repairCommand && !bagCommand && !zoneCommand) return true;
            World world = GameManager.Instance?.World;
            if (!(world?.GetTileEntity(_blockPos) is TileEntityComposite te)
                || !te.TryGetSelfOrFeature(out TEFeatureCinerarium cin)) return true;
            if (bagCommand)
            {
                // Re-issues the command as the vanilla storage Search with no command array, so
                // the bag opens through the normal storage UI.
                __result = te.OnBlockActivated((BlockActivationCommand[])null, "TEFeatureStorage:Search", world,
                    _blockPos, world.GetBlock(_blockPos), _player);
                return false;
            }
            if (zoneCommand)
            {
                cin.ZoneCommand(_commandName, _player);
                __result = true;
                return false;
            }
            if (trunkCommand) CinerariumContents.Open(_player, cin);
            else if (repairCommand)
            {
                if (!TEFeatureCinerarium.Repair(world, _blockPos, _player))
                    GameManager.ShowTooltip(_player, "necroCinerariumNoBones");
            }
            else
            {
                // Toggles the zone display and spawns or removes the bounds to match. SetModified
                // then records the change in the tile entity.
                cin.ZoneShown = !cin.ZoneShown;
                if (cin.ZoneShown) cin.SpawnBounds(); else cin.RemoveBounds();
                cin.SetModified();
            }
            __result = true;
            return false;
        }
    }

    // Урну нельзя поставить там, где её запрещает PlacementRefusal: причину запоминаем,
    // чтобы показать её вместо ванильного тултипа отказа.
    [HarmonyPatch(typeof(Block), nameof(Block.CanPlaceBlockAt))]
    public static class Patch_Block_CanPlaceBlockAt_Cinerarium
    {
        /// <summary>
        /// Read and cleared by the ShowTooltip patch, together with the time of the refusal.
        /// </summary>
        public static string LastRefusal;
        public static float LastRefusalTime;

        public static void Postfix(Block __instance, Vector3i _blockPos, ref bool __result)
        {
            // Can only turn an allowed placement into a refusal, never the reverse, and only for
            // urn blocks.
            if (!__result || __instance == null || !TEFeatureCinerarium.IsUrn(__instance)) return;
            string refusal = TEFeatureCinerarium.PlacementRefusal(_blockPos, __instance);
            if (refusal != null)
            {
                __result = false;
                LastRefusal = refusal;
                LastRefusalTime = Time.time;
            }
        }
    }

    // Общий тултип "blockCantPlaced" сразу после отказа урны подменяем запомненной причиной.
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.ShowTooltip),
        new Type[] { typeof(EntityPlayerLocal), typeof(string), typeof(bool), typeof(bool), typeof(float) })]
    public static class Patch_GameManager_ShowTooltip_Cinerarium
    {
        public static void Prefix(ref string _text)
        {
            // Swaps the text only when the generic refusal comes less than 0.1 s after the urn
            // refusal. Clearing LastRefusal means a later unrelated "blockCantPlaced" is shown
            // unchanged.
            if (_text == "blockCantPlaced" && Patch_Block_CanPlaceBlockAt_Cinerarium.LastRefusal != null
                && Time.time - Patch_Block_CanPlaceBlockAt_Cinerarium.LastRefusalTime < 0.1f)
            {
                _text = Patch_Block_CanPlaceBlockAt_Cinerarium.LastRefusal;
                Patch_Block_CanPlaceBlockAt_Cinerarium.LastRefusal = null;
            }
        }
    }

    // Подняли урну — целую, пустую и никем не открытую: предмет нужного вида уходит в инвентарь
    // (или падает рядом), блок убирается.
    [HarmonyPatch(typeof(Block), nameof(Block.TakeItemWithTimerDone))]
    public static class Patch_Block_TakeItemWithTimerDone_Cinerarium
    {
        /// <summary>
        /// Position and time of the last pickup handled here. The -100 start keeps WasPickedUp
        /// false before any pickup.
        /// </summary>
        static Vector3i _pos;
        static float _time = -100f;
        /// <summary>
        /// True for 5 seconds after this exact position was picked up.
        /// </summary>
        public static bool WasPickedUp(Vector3i _p) { return _p == _pos && Time.time - _time < 5f; }

        public static bool Prefix(TimerEventData _timerData)
        {
            World w = GameManager.Instance?.World;
            // The timer data is expected as [BlockValue, Vector3i, EntityPlayerLocal]. Any other
            // shape falls through to vanilla.
            if (w == null || !(_timerData?.Data is object[] timerData) || timerData.Length < 3) return true;
            if (!(timerData[1] is Vector3i p) || !(timerData[0] is BlockValue timerBlock)
                || !(timerData[2] is EntityPlayerLocal player)) return true;
            // на точке уже не та урна или она повреждена: ванилла делает своё
            BlockValue bv = w.GetBlock(p);
            // A different block type means the urn was replaced during the timer. A damaged urn is
            // also left to vanilla.
            if (!TEFeatureCinerarium.IsUrn(bv.Block) || bv.type != timerBlock.type || bv.damage > 0) return true;
            if (!(w.GetTileEntity(p) is TileEntityComposite te)
                || !te.TryGetSelfOrFeature(out TEFeatureCinerarium cin)) return true;
            // пока урну кто-то открыл, поднять её нельзя
            if (te.IsUserAccessing())
            {
                GameManager.ShowTooltip(player, Localization.Get("ttCantPickupInUse"), string.Empty, "ui_denied");
                return false;
            }
            // Содержимого быть не должно: ни в сумке, ни в образце.
            if ((te.TryGetSelfOrFeature(out TEFeatureStorage st) && !st.IsEmpty())
                || (cin.Sample != null && !cin.Sample.IsEmpty()))
            {
                GameManager.ShowTooltip(player, Localization.Get("necroCinerariumBagNotEmpty"), string.Empty, "ui_denied");
                return false;
            }
            // Предмет выбираем по виду блока и наличию черепа.
            bool logist = TEFeatureCinerarium.IsLogistBlock(bv.Block);
            bool logistWall = TEFeatureCinerarium.IsLogistWallBlock(bv.Block);
            bool worker = TEFeatureCinerarium.IsWorkerBlock(bv.Block);
            bool repair = TEFeatureCinerarium.IsRepairBlock(bv.Block);
            bool loot = TEFeatureCinerarium.IsLootBlock(bv.Block);
            // Kinds are checked in this order: prospector, repair, loot, logist wall, logist,
            // worker, plain. A block matching several kinds gets the item of the first match, so
            // the wall check comes before the logist check.
            ItemValue put = ItemClass.GetItem(TEFeatureCinerarium.IsProspectorBlock(bv.Block)
                ? (cin.HasSkull ? "necroCinerariumProspectorSkull" : "necroCinerariumProspector")
                : repair
                ? (cin.HasSkull ? "necroCinerariumRepairSkull" : "necroCinerariumRepair")
                : loot
                ? (cin.HasSkull ? "necroCinerariumLootSkull" : "necroCinerariumLoot")
                : logistWall
                ? (cin.HasSkull ? "necroCinerariumLogistWallSkull" : "necroCinerariumLogistWall")
                : logist
                ? (cin.HasSkull ? "necroCinerariumLogistSkull" : "necroCinerariumLogist")
                : worker
                ? (cin.HasSkull ? "necroCinerariumWorkerSkull" : "necroCinerariumWorker")
                : (cin.HasSkull ? "necroCinerariumSkull" : "necroCinerarium"), false);
            // If the chosen item name is unknown, vanilla pickup runs instead.
            if (put == null || put.type <= 0) return true;
            // Recorded before the block is removed, so WasPickedUp already reports this position.
            _pos = p; _time = Time.time;
            ItemStack stack = new ItemStack(put, 1);
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(player);
            // If the inventory cannot take the stack, it is dropped instead.
            if (!ui.xui.PlayerInventory.AddItem(stack)) ui.xui.PlayerInventory.DropItem(stack);
            // Removes the block by setting it to air. The registry is not changed in this method.
            w.SetBlockRPC(p, BlockValue.Air);
            Debug.Log("[NecromancerTome] Cinerarium: урна " + p + " поднята" + (cin.HasSkull ? " с черепом" : ""));
            return false;
        }
    }
}
