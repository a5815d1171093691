/*
 * Runs the feature behind every urn block. It works out the urn's kind from the block name: plain,
 * logist, logist wall, worker, repairer, looter or prospector, each with a skull form. It also
 * holds the skull, thread, filter, sample and zone state and saves it under a versioned layout. On
 * each UpdateTick it keeps the zone frame, genie, glow and thread lines in step with that state.
 * Only on the server, with a skull placed and no tide, does it run a worker: CinerariumWork steps
 * for plain, logist and worker urns, a column scan with repairs or an entity search for the two
 * big-zone kinds, and timed underground trips for the prospector. Threads end at chest or station
 * positions, and each has a list of relay positions kept index-aligned with it by AlignVia. Repair
 * targets are shared among all urns through the static Claimed set, and an urn gives its claims
 * back when it stops or unloads.
 */
using System;
using System.Collections.Generic;
using Audio;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// The kind flags are not saved. OnAdded sets them from the placed block, and IsLogist reads
    /// them from the world block on first use if OnAdded has not run.
    /// </summary>
    public class TEFeatureCinerarium : TEFeatureAbs
    {
        public const string BlockName = "necroCinerarium";
        public const string SkullBlockName = "necroCinerariumSkull";
        public const string LogistBlockName = "necroCinerariumLogist";
        public const string LogistSkullBlockName = "necroCinerariumLogistSkull";
        public const string LogistWallBlockName = "necroCinerariumLogistWall";
        public const string LogistWallSkullBlockName = "necroCinerariumLogistWallSkull";
        public const string WorkerBlockName = "necroCinerariumWorker";
        public const string WorkerSkullBlockName = "necroCinerariumWorkerSkull";
        public const string SkullItemName = "necroSkull";
        /// <summary>
        /// A plain urn's zone is a square 2 * 2 + 1 = 5 blocks wide around the urn, from one block
        /// below it to four above. SpawnBounds draws these limits and PlacementRefusal reports the
        /// width 5.
        /// </summary>
        public const int HalfWidth = 2;
        public const int Below = 1;
        public const int Above = 4;
        /// <summary>
        /// Each 50 of the player's kills allow one more urn: UrnLimit divides the kill count by
        /// this and rounds up.
        /// </summary>
        public const float KillsPerUrn = 50f;
        /// <summary>
        /// Written first by Write. Read parses a section only when the saved number is at least the
        /// version that added it, and warns when the number is above this one.
        /// </summary>
        private const byte SaveVersion = 6;

        public bool HasSkull;
        public bool ZoneShown;
        /// <summary>
        /// Source chest positions. FromVia[i] holds the relay positions that the thread to
        /// ThreadFrom[i] passes through.
        /// </summary>
        public readonly List<Vector3i> ThreadFrom = new List<Vector3i>();
        public bool HasThreadTo;
        public Vector3i ThreadTo;
        /// <summary>
        /// Targets the urn hands items out to, limited to 8 by AddThreadOut. SyncThreads keeps an
        /// entry only if it is a plain chest or a station.
        /// </summary>
        public readonly List<Vector3i> ThreadOut = new List<Vector3i>();
        public readonly List<List<Vector3i>> FromVia = new List<List<Vector3i>>();
        public readonly List<List<Vector3i>> OutVia = new List<List<Vector3i>>();
        /// <summary>
        /// Relay positions for the single ThreadTo thread. AlignVia empties it whenever HasThreadTo
        /// is false.
        /// </summary>
        public readonly List<Vector3i> ToVia = new List<Vector3i>();
        /// <summary>
        /// One bit per CinerariumGroups group, and a set bit lets that group through the urn's
        /// filter. Starts with all groups on.
        /// </summary>
        public uint GroupMask = CinerariumGroups.All;
        private bool _worker;
        private bool _logist;
        /// <summary>
        /// Becomes true once the kind flags have been filled from a real urn block. Until then
        /// IsLogist retries the world lookup on each call.
        /// </summary>
        private bool _logistKnown;
        private GameObject _threadView;
        /// <summary>
        /// Starts true so the first SyncThreads builds the thread lines and paints the glow.
        /// </summary>
        private bool _threadsDirty = true;
        /// <summary>
        /// Time.time of the next server check of the thread ends, done at most once every 2
        /// seconds.
        /// </summary>
        private float _nextThreadCheck;
        /// <summary>
        /// Earliest Time.time for the next CinerariumWork planning step.
        /// </summary>
        private float _nextWork;
        /// <summary>
        /// Set from CinerariumWork.Step's out flag, or by the prospector while it still carries
        /// goods. A stuck logist with a skull blinks, and a stuck prospector reports Full.
        /// </summary>
        public bool Stuck;
        /// <summary>
        /// A planned step waiting for the genie to finish its flight. It is carried out once
        /// Time.time reaches _actAt.
        /// </summary>
        private bool _pending;
        /// <summary>
        /// Time.time at which the pending step is carried out: the planning time plus the genie's
        /// flight time.
        /// </summary>
        private float _actAt;
        public const string RepairItemName = "resourceBone";
        public const int RepairBones = 5;
        private GameObject _genie;
        public const string GenieSound = "necroTechGust";
        /// <summary>
        /// -1 makes SyncGlow repaint. Otherwise 1 for a skull plus 2 for blinking.
        /// </summary>
        private int _glowState = -1;
        private Transform _glowModel;
        private GameObject _bounds;
        private static Material _boundsMat;

        public const string ProspectorBlockName = "necroCinerariumProspector";
        public const string ProspectorSkullBlockName = "necroCinerariumProspectorSkull";
        /// <summary>
        /// Item placed for the prospector. Only items listed in Ores start trips, and OnRemove
        /// drops the item when the urn is removed.
        /// </summary>
        public ItemStack Sample = ItemStack.Empty.Clone();
        private bool _prospector;

        /// <summary>
        /// Base divided by 24 is the yield of one trip before ProspectorYield and the random
        /// spread. A LumpsPerBlock above zero turns the yield into a count of ore blocks, and each
        /// such block rolls every entry of Finds. Example: scrap iron gives 18000 / 24 = 750 lumps,
        /// about 7 blocks at 105 each.
        /// </summary>
        public static readonly (string Item, int Base, int LumpsPerBlock)[] Ores =
        {
            ("resourceRockSmall", 30000, 0),
            ("resourceClayLump", 30000, 0),
            ("resourceCrushedSand", 30000, 0),
            ("resourceWood", 30000, 0),
            ("resourceScrapIron", 18000, 105),
            ("resourceScrapLead", 18000, 50),
            ("resourceCoal", 18000, 50),
            ("resourcePotassiumNitratePowder", 18000, 50),
            ("resourceOilShale", 18000, 50)
        };
        /// <summary>
        /// Chance per ore block, rolled on its own for each find. Seven iron blocks give seven
        /// rolls at 0.005 for diamonds, seven at 0.01 for silver and so on.
        /// </summary>
        public static readonly (string Item, float Chance)[] Finds =
        {
            ("resourceRawDiamond", 0.005f),
            ("resourceSilverNugget", 0.01f),
            ("resourceGoldNugget", 0.007f)
        };
        public static bool ProspectorOn = true;
        public static float ProspectorYield = 1f;
        /// <summary>
        /// The trip yield is multiplied by a random factor between 1 - 0.2 and 1 + 0.2.
        /// </summary>
        public static float ProspectorSpread = 0.2f;
        /// <summary>
        /// Depth handed to the genie's Dive and Bury animations.
        /// </summary>
        public static int ProspectorDepth = 5;
        /// <summary>
        /// Length of one trip in world-time ticks. TripMinutesLeft counts a full trip as 60 minutes
        /// (ticks * 60 / 1000).
        /// </summary>
        public const ulong TripTicks = 1000;
        /// <summary>
        /// Stacks the prospector has brought up but not yet put into a chest. ProspectorReset
        /// discards them on unload or removal.
        /// </summary>
        private readonly List<ItemStack> _carry = new List<ItemStack>();
        /// <summary>
        /// Shared counter. Each prospector records its value when it dives, and a later change ends
        /// that urn's current trip at once with full yield.
        /// </summary>
        public static int ForceTrip;
        /// <summary>
        /// True while the prospector's genie is underground on a trip.
        /// </summary>
        private bool _under;
        /// <summary>
        /// World time at which the current trip pays out. It is kept when a trip is broken off, so
        /// a new dive before that time resumes the trip.
        /// </summary>
        private ulong _tripAt;
        private float _nextProspect;
        /// <summary>
        /// Time.time at which goods brought up are delivered, after the genie's rise animation.
        /// </summary>
        private float _deliverAt;
        private int _forceSeen;

        public const string RepairBlockName = "necroCinerariumRepair";
        public const string RepairSkullBlockName = "necroCinerariumRepairSkull";
        public const string LootBlockName = "necroCinerariumLoot";
        public const string LootSkullBlockName = "necroCinerariumLootSkull";

        /// <summary>
        /// Covers both the free-standing and the wall logist, with and without a skull. A null
        /// block gives a null name, so the result is false.
        /// </summary>
        public static bool IsLogistBlock(Block _b)
        {
            var name = _b?.GetBlockName();
            return name == LogistBlockName || name == LogistSkullBlockName
                || name == LogistWallBlockName || name == LogistWallSkullBlockName;
        }

        public static bool IsLogistWallBlock(Block _b)
        {
            var name = _b?.GetBlockName();
            return name == LogistWallBlockName || name == LogistWallSkullBlockName;
        }

        public static bool IsWorkerBlock(Block _b)
        {
            var name = _b?.GetBlockName();
            return name == WorkerBlockName || name == WorkerSkullBlockName;
        }

        /// <summary>
        /// Kinds that have no 5-block zone of their own. PlacementRefusal skips the overlap check
        /// for them, and OnAdded passes the same test to the registry.
        /// </summary>
        public static bool IsZonelessBlock(Block _b) =>
            IsLogistBlock(_b) || IsWorkerBlock(_b) || IsRepairBlock(_b) || IsLootBlock(_b) || IsProspectorBlock(_b);

        /// <summary>
        /// Components above 1 make the emission brighter than plain white.
        /// </summary>
        public static Color GlowColor = new Color(2.2f, 2.2f, 2.2f, 1f);
        /// <summary>
        /// One block reused for every renderer. SyncGlow first reads each renderer's own properties
        /// into it, so setting the colour keeps the renderer's other values.
        /// </summary>
        private static readonly MaterialPropertyBlock _glowBlock = new MaterialPropertyBlock();
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly Color BoundsOn = new Color(0.55f, 0.9f, 0.75f, 0.85f);
        private static readonly Color BoundsOff = new Color(0.95f, 0.3f, 0.25f, 0.85f);

        /// <summary>
        /// True when any of the three thread kinds is present. SyncThreads and ProspectorNow use it
        /// to decide whether there is work.
        /// </summary>
        public bool HasThreads => HasThreadTo || ThreadFrom.Count > 0 || ThreadOut.Count > 0;
        /// <summary>
        /// Reads IsLogist first only to make sure the kind flags have been loaded.
        /// </summary>
        public bool IsWorker
        {
            get { _ = IsLogist; return _worker; }
        }
        public bool IsZoneless => IsLogist || IsWorker || IsBigZone || IsProspector;
        public bool IsLogist
        {
            get
            {
                // The lookup runs until the block at the urn's position is an urn. If the world is
                // missing or the block is not an urn yet, the flags stay false and the next call
                // tries again.
                if (!_logistKnown)
                {
                    var w = GameManager.Instance?.World;
                    // Air is never an urn, so with no world the flags stay unknown.
                    var bv = w != null ? w.GetBlock(ToWorldPos()) : BlockValue.Air;
                    if (IsUrn(bv.Block))
                    {
                        _logist = IsLogistBlock(bv.Block);
                        _worker = IsWorkerBlock(bv.Block);
                        _repair = IsRepairBlock(bv.Block);
                        _loot = IsLootBlock(bv.Block);
                        _prospector = IsProspectorBlock(bv.Block);
                        _logistKnown = true;
                    }
                }
                return _logist;
            }
        }

        /// <summary>
        /// Tests bit _g of the mask. For example, _g = 3 tests the value 8.
        /// </summary>
        public bool GroupOn(int _g) => (GroupMask & (1u << _g)) != 0;

        public void ToggleGroup(int _g)
        {
            // XOR flips just this group's bit and leaves the others as they are.
            GroupMask ^= 1u << _g;
            SetModified();
            Debug.Log($"[NecromancerTome] Cinerarium: фильтр урны {ToWorldPos()} - группа {_g}{(GroupOn(_g) ? " включена" : " выключена")}");
        }

        /// <summary>
        /// Copies the saved state from another composite that has this feature. Thread and via
        /// lists are copied into new lists, so the two entities share no list. The kind flags and
        /// zone fields are not copied.
        /// </summary>
        public override void CopyFromInternal(TileEntityComposite _other)
        {
            if (_other.TryGetSelfOrFeature<TEFeatureCinerarium>(out var src))
            {
                HasSkull = src.HasSkull;
                ZoneShown = src.ZoneShown;
                ThreadFrom.Clear();
                ThreadFrom.AddRange(src.ThreadFrom);
                HasThreadTo = src.HasThreadTo;
                ThreadTo = src.ThreadTo;
                ThreadOut.Clear();
                ThreadOut.AddRange(src.ThreadOut);
                // Each via list is copied into a new list, so later edits on one urn do not change
                // the other.
                CopyVia(src.FromVia, FromVia);
                CopyVia(src.OutVia, OutVia);
                ToVia.Clear();
                ToVia.AddRange(src.ToVia);
                Sample = src.Sample.Clone();
                GroupMask = src.GroupMask;
                _threadsDirty = true;
            }
        }

        /// <summary>
        /// The placed block value is known here, so the kind flags are set directly without a world
        /// lookup, and _logistKnown stops IsLogist from looking again.
        /// </summary>
        public override void OnAdded(Vector3i _blockPos, BlockValue _blockValue)
        {
            base.OnAdded(_blockPos, _blockValue);
            _logist = IsLogistBlock(_blockValue.Block);
            _worker = IsWorkerBlock(_blockValue.Block);
            _repair = IsRepairBlock(_blockValue.Block);
            _loot = IsLootBlock(_blockValue.Block);
            _prospector = IsProspectorBlock(_blockValue.Block);
            _logistKnown = true;
            var name = _blockValue.Block?.GetBlockName();
            // Any of the seven skull block names means the urn was placed with its skull in.
            if (name == SkullBlockName || name == LogistSkullBlockName || name == LogistWallSkullBlockName || name == WorkerSkullBlockName || name == RepairSkullBlockName || name == LootSkullBlockName || name == ProspectorSkullBlockName)
            {
                HasSkull = true;
            }
            if (SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
            {
                // The last argument is true for the zoneless kinds, the same set IsZonelessBlock
                // matches. Only the server registers urns.
                CinerariumRegistry.Add(_blockPos, Parent?.Owner, _logist || _worker || _repair || _loot || _prospector);
            }
        }

        /// <summary>
        /// Visual objects, the contents window, the zone run and the prospector's load are dropped
        /// on every side. The registry entry and the item drops are handled only on the server.
        /// </summary>
        public override void OnRemove(World _world)
        {
            base.OnRemove(_world);
            // These objects are children of the block model, so they are destroyed here before the
            // model goes.
            RemoveBounds();
            RemoveThreadView();
            RemoveGenie(false);
            CinerariumContents.CloseIfShowing(this);
            ZoneStop(false);
            ProspectorReset();
            // Clients stop here, so only the server drops the skull and the sample.
            if (!SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
            {
                return;
            }
            var pos = ToWorldPos();
            CinerariumRegistry.Remove(pos);
            // Asked before the drop: a block picked up with the take timer keeps its skull, so no
            // skull item is dropped.
            var taken = Patch_Block_TakeItemWithTimerDone_Cinerarium.WasPickedUp(pos);
            if (HasSkull && _world != null && !taken)
            {
                HasSkull = false;
                var iv = ItemClass.GetItem(SkullItemName, false);
                if (iv != null && iv.type > 0)
                {
                    _world.gameManager.ItemDropServer(new ItemStack(iv, 1),
                        World.blockToTransformPos(pos) + Vector3.up * 0.7f, Vector3.zero, -1, 60f, false);
                    Debug.Log($"[NecromancerTome] Cinerarium: урна {pos} убрана - череп выпал");
                }
            }
            // The sample drops whether or not the block was picked up, and the field is emptied so
            // it cannot drop twice.
            if (Sample != null && !Sample.IsEmpty() && _world != null)
            {
                _world.gameManager.ItemDropServer(Sample.Clone(),
                    World.blockToTransformPos(pos) + Vector3.up * 0.7f, Vector3.zero, -1, 60f, false);
                Sample = ItemStack.Empty.Clone();
                Debug.Log($"[NecromancerTome] Cinerarium: урна {pos} убрана - образец выпал");
            }
        }

        /// <summary>
        /// Visuals are dropped but the thread data stays. _threadsDirty is set so the lines are
        /// built again when the urn loads.
        /// </summary>
        public override void OnUnload(World _world)
        {
            base.OnUnload(_world);
            RemoveBounds();
            RemoveThreadView();
            // A reloaded urn has no thread view yet, so this flag makes SyncThreads build one.
            _threadsDirty = true;
            RemoveGenie(false);
            CinerariumContents.CloseIfShowing(this);
            ProspectorReset();
            // The shared claims of this urn are released, so the urn loaded again can claim them.
            ReleaseClaims();
            // A target whose repair is in flight has already left _queue, so ReleaseClaims misses
            // it and its claim is removed here.
            if (_zonePending && IsRepairer) Claimed.Remove(_zoneTarget);
        }

        /// <summary>
        /// Writes, in order: the header, the From and To thread array, the group array, the Out
        /// thread array, the sample, the via array and the zone array. Read reads each int array
        /// back as a length followed by that many ints. Its version checks depend on this order.
        /// </summary>
        public override void Write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode)
        {
            base.Write(_bw, _eStreamMode);
            CinerariumWriteHelper.Write(_bw, SaveVersion, HasSkull, ZoneShown);
            // Count first, then x, y, z for each source, then the To flag and its position.
            // Sources at (1,2,3) and (4,5,6) with no To give 2,1,2,3,4,5,6,0 followed by the
            // unused To position.
            var ints = new List<int> { ThreadFrom.Count };
            foreach (var p in ThreadFrom)
            {
                ints.Add(p.x); ints.Add(p.y); ints.Add(p.z);
            }
            ints.Add(HasThreadTo ? 1 : 0);
            ints.Add(ThreadTo.x); ints.Add(ThreadTo.y); ints.Add(ThreadTo.z);
            CinerariumWriteHelper.WriteInts(_bw, ints.ToArray());
            // The current group count is saved with the mask, so a later Read can give groups
            // added after this save a starting value.
            CinerariumWriteHelper.WriteInts(_bw, new[] { (int)GroupMask, CinerariumGroups.Count });
            var outs = new List<int> { ThreadOut.Count };
            foreach (var p in ThreadOut)
            {
                outs.Add(p.x); outs.Add(p.y); outs.Add(p.z);
            }
            CinerariumWriteHelper.WriteInts(_bw, outs.ToArray());
            (Sample ?? ItemStack.Empty).Clone().Write(_bw);
            var via = new List<int>();
            // Aligning first makes the via list counts match the thread counts. Read takes exactly
            // one list per From thread, then one for To, then one per Out thread.
            AlignVia();
            foreach (var v in FromVia) AppendVia(via, v);
            // Always written, even with no To thread, where AlignVia has emptied it, so Read's
            // order stays fixed.
            AppendVia(via, ToVia);
            foreach (var v in OutVia) AppendVia(via, v);
            CinerariumWriteHelper.WriteInts(_bw, via.ToArray());
            // The five zone values, in the order Read expects: side, running flag, scan cursor,
            // entity id of the player who started it, and the switched-off sector mask.
            CinerariumWriteHelper.WriteInts(_bw, new[] { ZoneSide, ZoneRunning ? 1 : 0, ZoneCursor, ZonePressedBy, ZoneOff });
        }

        /// <summary>
        /// Writes the list's count, then x, y, z for each position.
        /// </summary>
        private static void AppendVia(List<int> _dst, List<Vector3i> _l)
        {
            _dst.Add(_l.Count);
            foreach (var p in _l)
                { _dst.Add(p.x); _dst.Add(p.y); _dst.Add(p.z); }
        }

        /// <summary>
        /// Reads a count at _k, then up to that many triples, and stops at the end of the array.
        /// Example: from 1,7,8,9 with _k = 0 it returns one position (7,8,9) and leaves _k at 4.
        /// Past the end it returns an empty list.
        /// </summary>
        private static List<Vector3i> TakeVia(int[] _v, ref int _k)
        {
            var l = new List<Vector3i>();
            int n = _k < _v.Length ? _v[_k++] : 0;
            for (int i = 0; i < n && _k + 2 < _v.Length; i++, _k += 3)
                l.Add(new Vector3i(_v[_k], _v[_k + 1], _v[_k + 2]));
            return l;
        }

        /// <summary>
        /// Replaces _dst with new lists holding the same positions, so the source lists are not
        /// shared.
        /// </summary>
        private static void CopyVia(List<List<Vector3i>> _src, List<List<Vector3i>> _dst)
        {
            _dst.Clear();
            foreach (var v in _src) _dst.Add(new List<Vector3i>(v));
        }

        /// <summary>
        /// Pads with empty lists or trims from the end until FromVia and OutVia have one entry per
        /// thread, and empties ToVia when there is no To thread. Code that reads FromVia[i] next to
        /// ThreadFrom[i] relies on this.
        /// </summary>
        private void AlignVia()
        {
            while (FromVia.Count < ThreadFrom.Count) FromVia.Add(new List<Vector3i>());
            while (FromVia.Count > ThreadFrom.Count) FromVia.RemoveAt(FromVia.Count - 1);
            while (OutVia.Count < ThreadOut.Count) OutVia.Add(new List<Vector3i>());
            while (OutVia.Count > ThreadOut.Count) OutVia.RemoveAt(OutVia.Count - 1);
            if (!HasThreadTo) ToVia.Clear();
        }

        /// <summary>
        /// Fields whose section is missing in an older save keep the defaults set just before that
        /// section. A layout older than 2 gives only the skull and zone-shown flags.
        /// </summary>
        public override void Read(PooledBinaryReader _br, StreamModeRead _eStreamMode)
        {
            base.Read(_br, _eStreamMode);
            byte ver = _br.ReadByte();
            HasSkull = _br.ReadBoolean();
            ZoneShown = _br.ReadBoolean();
            ThreadFrom.Clear();
            HasThreadTo = false;
            if (ver >= 2)
            {
                int n = _br.ReadInt32();
                var ints = new int[n];
                for (int i = 0; i < n; i++) ints[i] = _br.ReadInt32();
                int k = 0;
                // The first int is the source count. Then come whole triples, as long as three
                // more ints remain.
                int cnt = n > 0 ? ints[k++] : 0;
                for (int i = 0; i < cnt && k + 2 < n; i++, k += 3)
                    ThreadFrom.Add(new Vector3i(ints[k], ints[k + 1], ints[k + 2]));
                // The To part needs four ints (the flag and x, y, z) left after the sources.
                // Otherwise the urn loads with no To thread.
                if (k + 3 < n)
                {
                    HasThreadTo = ints[k] != 0;
                    ThreadTo = new Vector3i(ints[k + 1], ints[k + 2], ints[k + 3]);
                }
            }
            GroupMask = CinerariumGroups.All;
            if (ver >= 3)
            {
                int n = _br.ReadInt32();
                // A group array without a count is read as covering 22 groups, so groups from that
                // index on get starting values below.
                int savedGroupCount = 22;
                for (int i = 0; i < n; i++)
                {
                    int v = _br.ReadInt32();
                    if (i == 0) GroupMask = (uint)v;
                    else if (i == 1) savedGroupCount = v;
                }
                // Groups past the saved count are new to this save. ChickenFeed copies Raw's bit,
                // Livestock and Vehicles copy Other's, Building copies Materials', and any other
                // new group starts on. Example: a save that had Raw off loads with ChickenFeed off
                // as well.
                for (int g = savedGroupCount; g < CinerariumGroups.Count; g++)
                {
                    // -1 marks a new group with no older group to copy from.
                    int sourceGroup = g == CinerariumGroups.ChickenFeed ? CinerariumGroups.Raw : g == CinerariumGroups.Livestock || g == CinerariumGroups.Vehicles ? CinerariumGroups.Other : g == CinerariumGroups.Building ? CinerariumGroups.Materials : -1;
                    bool on = sourceGroup < 0 || (GroupMask & (1u << sourceGroup)) != 0;
                    GroupMask = on ? GroupMask | (1u << g) : GroupMask & ~(1u << g);
                }
            }
            ThreadOut.Clear();
            Sample = ItemStack.Empty.Clone();
            // The Out thread array and the sample were added to the layout together, so both are
            // read only from version 4 on.
            if (ver >= 4)
            {
                int n = _br.ReadInt32();
                var ints = new int[n];
                for (int i = 0; i < n; i++) ints[i] = _br.ReadInt32();
                // Unlike the From array, index 0 holds the count and the triples start at index 1.
                int cnt = n > 0 ? ints[0] : 0;
                for (int i = 0, k = 1; i < cnt && k + 2 < n; i++, k += 3)
                    ThreadOut.Add(new Vector3i(ints[k], ints[k + 1], ints[k + 2]));
                // The sample comes after the Out array, matching Write.
                Sample = ItemStack.Empty.Clone().Read(_br);
            }
            FromVia.Clear();
            OutVia.Clear();
            ToVia.Clear();
            if (ver >= 5)
            {
                int n = _br.ReadInt32();
                var ints = new int[n];
                for (int i = 0; i < n; i++) ints[i] = _br.ReadInt32();
                int k = 0;
                // Via lists are taken in the same order Write produced them: one per From thread,
                // one for To, one per Out thread.
                for (int i = 0; i < ThreadFrom.Count; i++) FromVia.Add(TakeVia(ints, ref k));
                ToVia.AddRange(TakeVia(ints, ref k));
                for (int i = 0; i < ThreadOut.Count; i++) OutVia.Add(TakeVia(ints, ref k));
            }
            // Aligning after the read covers saves older than version 5, which have no via lists,
            // and arrays cut short.
            AlignVia();
            // Threads that run through relays are removed after every load, so only direct threads
            // come back from a save.
            DropRelayThreads();
            ZoneSide = 0;
            ZoneRunning = false;
            ZoneCursor = 0;
            ZonePressedBy = -1;
            ZoneOff = 0;
            // Older saves leave the zone at the largest side, stopped, with every sector on.
            if (ver >= 6)
            {
                int n = _br.ReadInt32();
                var ints = new int[n];
                for (int i = 0; i < n; i++) ints[i] = _br.ReadInt32();
                ZoneSide = n > 0 ? ints[0] : 0;
                ZoneRunning = n > 1 && ints[1] != 0;
                ZoneCursor = n > 2 ? ints[2] : 0;
                ZonePressedBy = n > 3 ? ints[3] : -1;
                ZoneOff = n > 4 ? ints[4] : 0;
            }
            _threadsDirty = true;
            // Data past the known sections is left unread. Only the sections known to this layout
            // are used.
            if (ver > SaveVersion)
            {
                Debug.LogWarning($"[NecromancerTome] Cinerarium: урна из более новой версии мода ({ver}) - прочитано только известное");
            }
        }

        /// <summary>
        /// Adds eight commands after the base commands, with the loot-sack command placed first in
        /// the order.
        /// </summary>
        public override void InitBlockActivationCommands(Action<BlockActivationCommand, TileEntityComposite.EBlockCommandOrder, TileEntityFeatureData> _addCallback)
        {
            base.InitBlockActivationCommands(_addCallback);
            _addCallback(new BlockActivationCommand("bag", "loot_sack", false), TileEntityComposite.EBlockCommandOrder.First, FeatureData);
            _addCallback(new BlockActivationCommand("trunk", "skull", false), TileEntityComposite.EBlockCommandOrder.Normal, FeatureData);
            _addCallback(new BlockActivationCommand("urn_repair", "wrench", false), TileEntityComposite.EBlockCommandOrder.Normal, FeatureData);
            _addCallback(new BlockActivationCommand("bounds_show", "frames", false), TileEntityComposite.EBlockCommandOrder.Normal, FeatureData);
            _addCallback(new BlockActivationCommand("bounds_hide", "frames", false), TileEntityComposite.EBlockCommandOrder.Normal, FeatureData);
            _addCallback(new BlockActivationCommand("zurn_run", "electric_switch", false), TileEntityComposite.EBlockCommandOrder.Normal, FeatureData);
            _addCallback(new BlockActivationCommand("zurn_stop", "electric_switch", false), TileEntityComposite.EBlockCommandOrder.Normal, FeatureData);
            _addCallback(new BlockActivationCommand("zurn_size", "map_cursor", false), TileEntityComposite.EBlockCommandOrder.Normal, FeatureData);
        }

        /// <summary>
        /// The text is the hotkey, the block name and the skull or empty state. Big-zone urns add
        /// the zone status and size, and prospectors add their status.
        /// </summary>
        public override string GetActivationText(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing, string _activateHotkeyMarkup, string _focusedTileEntityName)
        {
            base.GetActivationText(_world, _blockPos, _blockValue, _entityFocusing, _activateHotkeyMarkup, _focusedTileEntityName);
            var s = _activateHotkeyMarkup + " " + _blockValue.Block.GetLocalizedBlockName() + " - " + Localization.Get(HasSkull ? "necroCinerariumStateSkull" : "necroCinerariumStateEmpty");
            if (IsBigZone)
                s += ZoneStateText();
            else if (IsProspector)
                s += ProspectorStateText(_world as World);
            return s;
        }

        /// <summary>
        /// The order matters: the frame is spawned again if ZoneShown is set but the object is
        /// gone, the genie and glow come next, then threads, and work comes last.
        /// </summary>
        public override void UpdateTick(World _world)
        {
            base.UpdateTick(_world);
            // Covers a shown frame whose object is missing, such as after OnUnload removed it.
            if (ZoneShown && _bounds == null)
            {
                SpawnBounds();
            }
            SyncGenie(false);
            SyncThreads(_world);
            // During a tide no urn works, and SyncGenie has also removed the genie.
            if (!CinerariumLoad.Tide)
            {
                Work(_world);
            }
        }

        /// <summary>
        /// Returns false only when the chest is new and the list already holds
        /// CinerariumThreads.MaxFrom entries. For a chest already linked, only its relay path is
        /// replaced.
        /// </summary>
        public bool AddThreadFrom(Vector3i _box, List<Vector3i> _via = null)
        {
            AlignVia();
            int idx = ThreadFrom.IndexOf(_box);
            if (idx < 0)
            {
                if (ThreadFrom.Count >= CinerariumThreads.MaxFrom)
                {
                    return false;
                }
                ThreadFrom.Add(_box);
                FromVia.Add(new List<Vector3i>());
                idx = ThreadFrom.Count - 1;
            }
            // The caller's list is copied, so later changes to it do not reach the urn.
            FromVia[idx] = _via != null ? new List<Vector3i>(_via) : new List<Vector3i>();
            ThreadsChanged();
            return true;
        }

        /// <summary>
        /// Only one To thread exists. A new call replaces the old target and its relay path.
        /// </summary>
        public void SetThreadTo(Vector3i _box, List<Vector3i> _via = null)
        {
            HasThreadTo = true;
            ThreadTo = _box;
            ToVia.Clear();
            if (_via != null)
            {
                ToVia.AddRange(_via);
            }
            ThreadsChanged();
        }

        /// <summary>
        /// Same rules as AddThreadFrom, with a fixed limit of 8 targets.
        /// </summary>
        public bool AddThreadOut(Vector3i _target, List<Vector3i> _via = null)
        {
            AlignVia();
            int idx = ThreadOut.IndexOf(_target);
            if (idx < 0)
            {
                // The limit applies only to new targets. Re-linking an existing one still
                // succeeds.
                if (ThreadOut.Count >= 8)
                {
                    return false;
                }
                ThreadOut.Add(_target);
                OutVia.Add(new List<Vector3i>());
                idx = ThreadOut.Count - 1;
            }
            OutVia[idx] = _via != null ? new List<Vector3i>(_via) : new List<Vector3i>();
            ThreadsChanged();
            return true;
        }

        /// <summary>
        /// Returns how many threads were removed, counting To as one. Two sources, a To and one Out
        /// give 4. Nothing is saved or redrawn when the urn had none.
        /// </summary>
        public int ClearThreads()
        {
            int n = ThreadFrom.Count + (HasThreadTo ? 1 : 0) + ThreadOut.Count;
            ThreadFrom.Clear();
            ThreadOut.Clear();
            FromVia.Clear();
            OutVia.Clear();
            ToVia.Clear();
            HasThreadTo = false;
            if (n > 0)
            {
                ThreadsChanged();
            }
            return n;
        }

        /// <summary>
        /// Removes every thread that has a relay path, walking backwards so RemoveAt does not shift
        /// entries still to be visited. Read calls it right after AlignVia, which makes the indexes
        /// match.
        /// </summary>
        private void DropRelayThreads()
        {
            int n = 0;
            // An empty via list is a direct thread and is kept.
            for (int i = ThreadFrom.Count - 1; i >= 0; i--)
            {
                if (FromVia[i].Count > 0) { ThreadFrom.RemoveAt(i); FromVia.RemoveAt(i); n++; }
            }
            for (int i = ThreadOut.Count - 1; i >= 0; i--)
            {
                if (OutVia[i].Count > 0) { ThreadOut.RemoveAt(i); OutVia.RemoveAt(i); n++; }
            }
            if (HasThreadTo && ToVia.Count > 0)
            {
                HasThreadTo = false;
                ToVia.Clear();
                n++;
            }
            if (n > 0)
            {
                _threadsDirty = true;
                Debug.Log($"[NecromancerTome] Cinerarium: урна {ToWorldPos()} - снято нитей через черепа: {n}");
            }
        }

        /// <summary>
        /// Removes threads that end at _p (when _end is set) or pass through _p (when _via is set),
        /// and returns how many went. It does not mark the change; RemoveThreadsTo and
        /// RemoveThreadsVia do that when the count is above zero.
        /// </summary>
        private int RemoveWhere(Vector3i _p, bool _end, bool _via)
        {
            AlignVia();
            int n = 0;
            for (int i = ThreadFrom.Count - 1; i >= 0; i--)
            {
                if ((_end && ThreadFrom[i] == _p) || (_via && FromVia[i].Contains(_p)))
                {
                    ThreadFrom.RemoveAt(i);
                    FromVia.RemoveAt(i);
                    n++;
                }
            }
            for (int i = ThreadOut.Count - 1; i >= 0; i--)
            {
                if ((_end && ThreadOut[i] == _p) || (_via && OutVia[i].Contains(_p)))
                {
                    ThreadOut.RemoveAt(i);
                    OutVia.RemoveAt(i);
                    n++;
                }
            }
            if (HasThreadTo && ((_end && ThreadTo == _p) || (_via && ToVia.Contains(_p))))
            {
                HasThreadTo = false;
                ToVia.Clear();
                n++;
            }
            return n;
        }

        public int RemoveThreadsTo(Vector3i _box)
        {
            int n = RemoveWhere(_box, true, false);
            if (n > 0)
            {
                ThreadsChanged();
            }
            return n;
        }

        public int RemoveThreadsVia(Vector3i _skull)
        {
            int n = RemoveWhere(_skull, false, true);
            if (n > 0)
            {
                ThreadsChanged();
            }
            return n;
        }

        /// <summary>
        /// Checks relay positions in the order of AllVia. A position in an unloaded chunk is
        /// skipped. The first loaded position whose block is no longer a relay removes every thread
        /// through it, and then the check ends. Other broken relays are found on later checks, 2
        /// seconds apart.
        /// </summary>
        private bool DropBrokenRelays(World _world)
        {
            AlignVia();
            bool any = false;
            foreach (var via in AllVia())
            {
                foreach (var p in via)
                {
                    // Positions in chunks that are not loaded are left alone, so a distant relay
                    // does not break a thread.
                    if (_world.GetChunkFromWorldPos(p) == null)
                    {
                        continue;
                    }
                    // The return below is needed because RemoveWhere has changed the lists this
                    // loop is still going through.
                    if (!CinerariumThreads.IsRelay(_world.GetBlock(p).Block))
                    {
                        if (RemoveWhere(p, false, true) > 0)
                        {
                            Debug.Log($"[NecromancerTome] Cinerarium: череп-ретранслятор {p} убран - нить урны {ToWorldPos()} порвалась");
                            any = true;
                        }
                        return any;
                    }
                }
            }
            return any;
        }

        /// <summary>
        /// From paths first, then To, then Out: the same order Write uses for saving.
        /// </summary>
        private IEnumerable<List<Vector3i>> AllVia()
        {
            foreach (var v in FromVia) yield return v;
            yield return ToVia;
            foreach (var v in OutVia) yield return v;
        }

        /// <summary>
        /// Marks the lines for a rebuild, makes SyncGlow repaint, and flags the entity as modified
        /// so it is saved.
        /// </summary>
        private void ThreadsChanged()
        {
            _threadsDirty = true;
            // -1 makes the next SyncGlow repaint even if the skull and blink state did not change.
            _glowState = -1;
            SetModified();
            Debug.Log($"[NecromancerTome] Cinerarium: нити урны {ToWorldPos()} - откуда {ThreadFrom.Count}, куда {(HasThreadTo ? ThreadTo.ToString() : "нет")}{(ThreadOut.Count > 0 ? $", рабочему {ThreadOut.Count}" : "")}");
        }

        /// <summary>
        /// Has three stages. First, the server strips threads from urn kinds that may not have
        /// them. Second, every 2 seconds the server drops threads whose relays or ends are gone.
        /// Third, the lines are rebuilt when marked dirty or missing, once the block model exists.
        /// </summary>
        private void SyncThreads(World _world)
        {
            // Waits for _logistKnown so an urn whose kind is not read yet does not lose its
            // threads by mistake.
            if (_world != null && SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer
                && HasThreads && !IsZoneless && _logistKnown)
            {
                Debug.Log($"[NecromancerTome] Cinerarium: нити у обычной урны {ToWorldPos()} сняты - нити только у логиста и рабочего");
                ClearThreads();
            }
            // This check runs only while threads exist, and at most every 2 seconds.
            if (_world != null && SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer
                && HasThreads && Time.time >= _nextThreadCheck)
            {
                _nextThreadCheck = Time.time + 2f;
                bool dirty = DropBrokenRelays(_world);
                // Iterates over a copy because RemoveWhere removes from ThreadFrom during the
                // loop.
                foreach (var p in ThreadFrom.ToArray())
                {
                    TEFeatureCinerarium box;
                    // A From end must resolve to a plain chest. If it does not resolve, or an urn
                    // is found there, the thread goes, but only when that chunk is loaded.
                    if (!CinerariumThreads.Resolve(_world, p, out _, out box) || box != null)
                    {
                        if (_world.GetChunkFromWorldPos(p) != null)
                        {
                            RemoveWhere(p, true, false);
                            dirty = true;
                        }
                    }
                }
                // The To end has the same rule as the From ends: a plain chest in a loaded chunk,
                // or the thread goes.
                if (HasThreadTo
                    && (!CinerariumThreads.Resolve(_world, ThreadTo, out _, out var to) || to != null)
                    && _world.GetChunkFromWorldPos(ThreadTo) != null)
                {
                    HasThreadTo = false;
                    ToVia.Clear();
                    dirty = true;
                }
                // An Out end may be a plain chest or a station. It is removed only when it is
                // neither and its chunk is loaded.
                foreach (var p in ThreadOut.ToArray())
                {
                    // Resolve must succeed and find no urn at the position for this to count as a
                    // plain chest.
                    bool plainChest = CinerariumThreads.Resolve(_world, p, out _, out var b) && b == null;
                    if (!plainChest && CinerariumThreads.StationAt(_world, p) == null
                        && _world.GetChunkFromWorldPos(p) != null)
                    {
                        RemoveWhere(p, true, false);
                        dirty = true;
                    }
                }
                if (dirty)
                {
                    ThreadsChanged();
                }
            }
            // Nothing to do when nothing changed and either the lines exist or there are none to
            // draw.
            if (!_threadsDirty && (_threadView != null || !HasThreads))
            {
                return;
            }
            // Without a model there is nothing to attach to. _threadsDirty stays set, so the next
            // tick tries again.
            var t = ModelTransform();
            if (t == null)
            {
                return;
            }
            _threadsDirty = false;
            // ThreadsChanged also reset _glowState, so the glow is brought up to date here as
            // well.
            SyncGlow();
            if (!HasThreads)
            {
                RemoveThreadView();
                return;
            }
            if (_threadView == null)
            {
                _threadView = new GameObject("NecroCinerariumThreads");
                _threadView.transform.SetParent(t, false);
                _threadView.AddComponent<CinerariumThreadView>();
            }
            var origin = ToWorldPos();
            AlignVia();
            // Segment end-point pairs gathered from every path and handed to the view in one Build
            // call.
            var pairs = new List<(Vector3 a, Vector3 b)>();
            for (int i = 0; i < ThreadFrom.Count; i++)
                CinerariumThreads.AddPath(pairs, origin, FromVia[i], ThreadFrom[i], true);
            if (HasThreadTo) CinerariumThreads.AddPath(pairs, origin, ToVia, ThreadTo, false);
            for (int i = 0; i < ThreadOut.Count; i++)
                CinerariumThreads.AddPath(pairs, origin, OutVia[i], ThreadOut[i], false);
            _threadView.GetComponent<CinerariumThreadView>().Build(pairs);
        }

        private void RemoveThreadView()
        {
            if (_threadView != null)
            {
                UnityEngine.Object.Destroy(_threadView);
                _threadView = null;
            }
        }

        public string WorkState()
        {
            var now = Time.time;
            return $"дело ждёт {_pending}{(_pending ? " (через " + (_actAt - now).ToString("0.0") + " с)" : "")}, следующий шаг через {(_nextWork - now).ToString("0.0")} с, прилив {CinerariumLoad.Tide}, дух {_genie != null}";
        }

        /// <summary>
        /// Runs only on the server with a skull. Big-zone urns and prospectors go to their own
        /// workers. Other urns plan a step with CinerariumWork.Step (last argument true), wait for
        /// the genie's flight, then call Step again with false to carry the step out. Steps are
        /// spaced by StepSeconds and need a slot from CinerariumLoad.
        /// </summary>
        private void Work(World _world)
        {
            if (!HasSkull || _world == null || !SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
            {
                // A planned step is dropped when the skull is gone or this is not the server, so
                // it cannot fire later.
                _pending = false;
                return;
            }
            // Zone urns and prospectors never use the pending or step state below.
            if (IsBigZone)
            {
                ZoneWork(_world);
                return;
            }
            if (IsProspector)
            {
                ProspectorWork(_world);
                return;
            }
            var motion = _genie != null ? _genie.GetComponent<CinerariumGenieMotion>() : null;
            // The second half of a planned step, run once the genie has arrived. The stuck flag
            // from this call is discarded.
            if (_pending)
            {
                if (Time.time < _actAt)
                {
                    return;
                }
                _pending = false;
                CinerariumWork.Step(_world, this, out _, false);
                _nextWork = Time.time + CinerariumWork.StepSeconds;
                return;
            }
            // A new step needs both the timer to have run out and a slot from CinerariumLoad for
            // this position.
            if (Time.time < _nextWork || !CinerariumLoad.TryTakeStep(ToWorldPos()))
            {
                return;
            }
            // The timer restarts whether or not Step finds anything to do.
            _nextWork = Time.time + CinerariumWork.StepSeconds;
            var plan = CinerariumWork.Step(_world, this, out var stuck, true);
            // Changes only when the flag flips. Resetting _glowState lets a logist start or stop
            // blinking.
            if (stuck != Stuck)
            {
                Stuck = stuck;
                _glowState = -1;
                Debug.Log($"[NecromancerTome] Cinerarium: дух урны {ToWorldPos()}{(stuck ? (IsLogist ? " застрял - ящик «куда» полон, урна мигает" : " почернел - готовое класть некуда") : " ожил")}");
            }
            // Logists show being stuck by blinking. Other kinds turn their genie stuck only when
            // nothing could be planned.
            if (motion != null && !IsLogist)
            {
                motion.SetStuck(Stuck && plan == null);
            }
            if (plan != null)
            {
                _pending = true;
                // With no genie to fly, the step is carried out on the next Work call.
                _actAt = Time.time;
                if (motion != null)
                {
                    var tasks = new List<(Vector3 target, Vector3 land, bool fly)>();
                    // CinerariumWork.LastFrom is read right after Step. When it holds a position,
                    // the genie visits that source before the target.
                    if (CinerariumWork.LastFrom is Vector3i src)
                    {
                        // Each task has the standing point, the block centre and whether the genie
                        // stands beside the block. All are shifted by Origin.position like the
                        // other positions handed to the genie.
                        tasks.Add((Stand(_world, src, out bool srcBeside) - Origin.position,
                            World.blockToTransformPos(src) - Origin.position, srcBeside));
                    }
                    tasks.Add((Stand(_world, plan.Value, out bool dstBeside) - Origin.position,
                        World.blockToTransformPos(plan.Value) - Origin.position, dstBeside));
                    // Visit returns the flight time, and the step is carried out only after it.
                    _actAt = Time.time + motion.Visit(tasks);
                }
            }
        }

        // Дух встаёт с той стороны блока, где воздух ближе всего к урне.
        private Vector3 Stand(World _world, Vector3i _at, out bool _beside)
        {
            // Tries the four side neighbours in the order forward, back, left, right. Air and
            // plants count as open, and the one nearest to the urn on x and z wins, with a tie
            // going to the first found. Example: target (10,y,0) with the urn at (0,y,0) picks
            // (9,y,0), at a squared distance of 81 against 121 for (11,y,0).
            var from = ToWorldPos();
            var best = _at;
            int bestD = int.MaxValue;
            foreach (var d in new[] { Vector3i.forward, Vector3i.back, Vector3i.left, Vector3i.right })
            {
                var p = _at + d;
                var b = _world.GetBlock(p);
                if (!b.isair && !(b.Block is BlockPlant))
                {
                    continue;
                }
                // Height is left out, so only the ground distance to the urn decides.
                int dist = (p.x - from.x) * (p.x - from.x) + (p.z - from.z) * (p.z - from.z);
                if (dist < bestD)
                {
                    bestD = dist;
                    best = p;
                }
            }
            // False when no side is open. The genie then goes to the block centre itself.
            _beside = best != _at;
            var t = World.blockToTransformPos(_at);
            // The standing point is 20% of the way from the open neighbour's centre toward the
            // target, so the genie stays mostly outside the block.
            return _beside ? Vector3.Lerp(World.blockToTransformPos(best), t, 0.2f) : t;
        }

        // ---------- Дух ----------

        public void SetSkull(bool _has)
        {
            // Unchanged calls return here, so nothing is saved and no sound plays.
            if (HasSkull == _has)
            {
                return;
            }
            HasSkull = _has;
            SetModified();
            // With the argument true, spawning or removing the genie plays the gust sound.
            SyncGenie(true);
            Debug.Log($"[NecromancerTome] Cinerarium: урна {ToWorldPos()} - {(_has ? "череп положен" : "череп вынут")}");
        }

        // Образец для старателя.
        public void SetSample(ItemStack _s)
        {
            var cur = Sample ?? ItemStack.Empty;
            // Only the item type and count are compared, so a stack that differs in other ways
            // does not replace the current sample.
            if (cur.itemValue.type == _s.itemValue.type && cur.count == _s.count)
            {
                return;
            }
            Sample = _s;
            SetModified();
            Debug.Log($"[NecromancerTome] Cinerarium: образец урны {ToWorldPos()} - {(_s.IsEmpty() ? "вынут" : _s.itemValue.ItemClass?.GetItemName() + " x" + _s.count)}");
        }

        /// <summary>
        /// Adds the bones in the toolbelt inventory and the bag. A missing player or an unknown
        /// item gives 0.
        /// </summary>
        public static int BonesCarried(EntityPlayerLocal _player)
        {
            var iv = ItemClass.GetItem(RepairItemName, false);
            if (_player == null || iv == null || iv.type <= 0)
            {
                return 0;
            }
            return (_player.inventory?.GetItemCount(iv, false, -1, -1, true) ?? 0)
                + (_player.bag?.GetItemCount(iv, -1, -1, true) ?? 0);
        }

        /// <summary>
        /// Needs a damaged block and at least RepairBones bones in total. Bones come out of the bag
        /// first, then the toolbelt. The block's damage is then set to 0 through SetBlockRPC.
        /// </summary>
        public static bool Repair(World _world, Vector3i _pos, EntityPlayerLocal _player)
        {
            var bv = _world.GetBlock(_pos);
            var iv = ItemClass.GetItem(RepairItemName, false);
            if (bv.damage <= 0 || iv == null || iv.type <= 0 || BonesCarried(_player) < RepairBones)
            {
                return false;
            }
            // DecItem's result is taken as the number removed, so only the rest is asked of the
            // toolbelt. Example: 3 bones in the bag and 9 in the toolbelt take 3, then 2.
            int left = RepairBones;
            if (_player.bag != null)
            {
                left -= _player.bag.DecItem(iv, left, false);
            }
            if (left > 0 && _player.inventory != null)
            {
                left -= _player.inventory.DecItem(iv, left, false);
            }
            // Any damage goes back to zero at once, for the same 5 bones.
            bv.damage = 0;
            _world.SetBlockRPC(_pos, bv);
            _player.PlayOneShot("crafting/craft_repair_item");
            Debug.Log($"[NecromancerTome] Cinerarium: урна {_pos} починена");
            return true;
        }

        /// <summary>
        /// Keeps the genie in step with the skull and the tide. A tide removes it without sound. A
        /// skull with no genie and no tide spawns one, and no skull removes it. The glow is updated
        /// first.
        /// </summary>
        public void SyncGenie(bool _sound)
        {
            SyncGlow();
            bool tide = CinerariumLoad.Tide;
            // During a tide the genie is removed even though the skull stays. A later call spawns
            // it again.
            if (tide && _genie != null)
            {
                RemoveGenie(false);
            }
            if (HasSkull && _genie == null && !tide)
            {
                // Look 0 for non-logists, 1 for a free-standing logist and 2 for a wall logist.
                int skin = 0;
                if (IsLogist)
                {
                    var w = GameManager.Instance?.World;
                    skin = w != null && IsLogistWallBlock(w.GetBlock(ToWorldPos()).Block) ? 2 : 1;
                }
                // Only workers get the WorkerDrop offset. Every other kind passes 0.
                _genie = CinerariumGenie.Spawn(ModelTransform(), IsWorker ? CinerariumGenie.WorkerDrop : 0f, skin);
                // Looters and prospectors get a fixed facing through ForwardOverride.
                if (_genie != null && (IsLooter || IsProspector))
                {
                    _genie.GetComponent<CinerariumGenieMotion>().ForwardOverride = CinerariumGenie.LootForward;
                }
                if (_genie != null && _sound)
                {
                    Audio.Manager.BroadcastPlay(World.blockToTransformPos(ToWorldPos()), GenieSound);
                }
            }
            else if (!HasSkull && _genie != null)
            {
                RemoveGenie(_sound);
            }
        }

        /// <summary>
        /// Sets the emission of every renderer under the block model, leaving out the genie, the
        /// frame, the thread lines and the buttons. A stuck logist's renderers are also handed to a
        /// blink component. The work is skipped while the state and model are the same as at the
        /// last paint.
        /// </summary>
        private void SyncGlow()
        {
            var t = ModelTransform();
            bool blinking = HasSkull && IsLogist && Stuck;
            // Blinking needs a skull, so the state is only ever 0, 1 or 3.
            int state = (HasSkull ? 1 : 0) + (blinking ? 2 : 0);
            // A new model transform, such as after a reload, forces a repaint even when the state
            // is the same.
            if (t == null || (_glowState == state && _glowModel == t))
            {
                return;
            }
            var skinned = new List<Renderer>();
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
            {
                // These children belong to objects that carry their own colours, so the glow must
                // not overwrite them.
                if (_genie != null && r.transform.IsChildOf(_genie.transform)
                    || _bounds != null && r.transform.IsChildOf(_bounds.transform)
                    || _threadView != null && r.transform.IsChildOf(_threadView.transform)
                    || CinerariumButtons.IsButton(r))
                    continue;
                skinned.Add(r);
                // Reading the renderer's own block first keeps its other properties. Only the
                // emission colour is overwritten.
                r.GetPropertyBlock(_glowBlock);
                _glowBlock.SetColor(EmissionColorId, HasSkull ? GlowColor : Color.black);
                r.SetPropertyBlock(_glowBlock);
            }
            // The blink component is added only when first needed. Later it is switched on and off
            // with the new renderer list.
            var blink = t.GetComponent<CinerariumBlink>();
            if (blinking && blink == null)
            {
                blink = t.gameObject.AddComponent<CinerariumBlink>();
            }
            if (blink != null)
            {
                blink.Renderers = skinned;
                blink.enabled = blinking;
            }
            _glowState = state;
            _glowModel = t;
        }

        private void RemoveGenie(bool _sound)
        {
            if (_genie == null)
            {
                return;
            }
            UnityEngine.Object.Destroy(_genie);
            _genie = null;
            if (_sound)
            {
                Audio.Manager.BroadcastPlay(World.blockToTransformPos(ToWorldPos()), GenieSound);
            }
        }

        /// <summary>
        /// Returns the block model's transform, or null when there is no world, the chunk is not a
        /// loaded Chunk, or the block entity has no transform yet. Callers wait and try again on a
        /// later tick.
        /// </summary>
        private Transform ModelTransform()
        {
            var w = GameManager.Instance?.World;
            if (w == null)
            {
                return null;
            }
            var pos = ToWorldPos();
            var ebd = (w.GetChunkFromWorldPos(pos) as Chunk)?.GetBlockEntity(pos);
            if (ebd == null || !ebd.bHasTransform)
            {
                return null;
            }
            return ebd.transform;
        }

        // ---------- Рамка ----------

        public void SpawnBounds()
        {
            // Only one frame per urn. Hiding it goes through RemoveBounds.
            if (_bounds != null)
            {
                return;
            }
            var t = ModelTransform();
            if (t == null)
            {
                return;
            }
            _bounds = new GameObject("NecroCinerariumBounds");
            _bounds.transform.SetParent(t, false);
            // One material is created for all frames of all urns and kept in a static field.
            if (_boundsMat == null)
            {
                _boundsMat = new Material(Shader.Find("Sprites/Default")) { name = "NecroCinerariumBounds" };
            }
            var lr = BoundsLine(_bounds, BoundsOn);
            // The urn's centre with Origin.position taken off. Each corner is turned into the
            // model's local space below, because the lines do not use world space.
            var c = World.blockToTransformPos(ToWorldPos()) - Origin.position;
            // Big zones use half of the current side: a side of 41 gives 20, so the frame runs
            // from c.x - 20.5 to c.x + 20.5, 41 blocks wide. Plain urns give 5 wide.
            int half = IsBigZone ? ZoneSideNow / 2 : HalfWidth;
            float x0 = c.x - half - 0.5f, x1 = c.x + half + 0.5f;
            float z0 = c.z - half - 0.5f, z1 = c.z + half + 0.5f;
            // A big zone's frame spans world heights 1 to 254, the same range ScanColumns checks.
            // A plain urn's frame runs from one block below the urn to above its fourth block up.
            float yLow = IsBigZone ? -Origin.position.y + 1 : c.y - Below;
            float yHigh = IsBigZone ? -Origin.position.y + 254 : c.y + Above + 1;
            var a = new Vector3(x0, yLow, z0);
            var b = new Vector3(x1, yLow, z0);
            var d = new Vector3(x1, yLow, z1);
            var e = new Vector3(x0, yLow, z1);
            var a2 = new Vector3(x0, yHigh, z0);
            var b2 = new Vector3(x1, yHigh, z0);
            var d2 = new Vector3(x1, yHigh, z1);
            var e2 = new Vector3(x0, yHigh, z1);
            // The 16 points form one unbroken line: the bottom square, then each vertical edge up
            // and down, joined by the top edges.
            var local = new[] { a, b, d, e, a, a2, b2, b, b2, d2, d, d2, e2, e, e2, a2 };
            lr.positionCount = local.Length;
            for (int i = 0; i < local.Length; i++)
            {
                // The frame is a child of the model, so the points are turned into the model's
                // local space.
                lr.SetPosition(i, t.InverseTransformPoint(local[i]));
            }
            if (IsBigZone)
            {
                SpawnSectorLines(t, c, x0, z0, yLow, yHigh);
            }
        }

        /// <summary>
        /// Adds a line with the shared material and 0.06 width, with shadows off.
        /// </summary>
        private static LineRenderer BoundsLine(GameObject _parent, Color _col)
        {
            var host = _parent;
            // A GameObject holds only one LineRenderer, so every line after the first gets its own
            // child object.
            if (host.GetComponent<LineRenderer>() != null)
            {
                host = new GameObject("NecroCinerariumBoundsLine");
                host.transform.SetParent(_parent.transform, false);
            }
            var lr = host.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.widthMultiplier = 0.06f;
            lr.sharedMaterial = _boundsMat;
            lr.startColor = _col;
            lr.endColor = _col;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        // Квадраты зоны: контур каждого у земли, выключенный - красным и перечёркнут; столбы на границах квадратов.
        private void SpawnSectorLines(Transform _t, Vector3 _c, float _x0, float _z0, float _y0, float _y1)
        {
            // Draws one flat outline per grid square, inset by 0.2, just above the urn's height. A
            // square that is switched off is drawn red with both diagonals. A post goes up at
            // every grid point except the four outer corners.
            int side = ZoneSideNow;
            // Band k's first block offset added to the frame's start, which gives that band's
            // edge. With side 41 the edges fall at +0, +14, +28 and +41.
            float Edge(float _from, int _k) => _from + BandStart(_k, side);
            float gy = _c.y + 0.05f;
            // The 0.2 inset keeps the outlines of squares next to each other apart.
            const float e = 0.2f;
            for (int j = 0; j < ZoneGrid; j++)
            {
                for (int i = 0; i < ZoneGrid; i++)
                {
                    bool on = SectorOn(i + j * ZoneGrid);
                    float X0 = Edge(_x0, i) + e, X1 = Edge(_x0, i + 1) - e;
                    float Z0 = Edge(_z0, j) + e, Z1 = Edge(_z0, j + 1) - e;
                    var p0 = new Vector3(X0, gy, Z0);
                    var p1 = new Vector3(X1, gy, Z0);
                    var p2 = new Vector3(X1, gy, Z1);
                    var p3 = new Vector3(X0, gy, Z1);
                    // The switched-off path goes round the square, then p0 to p2 along one
                    // diagonal, p2 to p1 along an edge, and p1 to p3 along the other diagonal.
                    var loop = on ? new[] { p0, p1, p2, p3, p0 } : new[] { p0, p1, p2, p3, p0, p2, p1, p3 };
                    var lr = BoundsLine(_bounds, on ? BoundsOn : BoundsOff);
                    lr.positionCount = loop.Length;
                    for (int k = 0; k < loop.Length; k++)
                    {
                        lr.SetPosition(k, _t.InverseTransformPoint(loop[k]));
                    }
                }
            }
            // A (ZoneGrid + 1) by (ZoneGrid + 1) grid of posts: 16 points, 12 of them drawn.
            for (int j = 0; j <= ZoneGrid; j++)
            {
                for (int i = 0; i <= ZoneGrid; i++)
                {
                    // The outer frame already has these four corners.
                    if ((i == 0 || i == ZoneGrid) && (j == 0 || j == ZoneGrid))
                    {
                        continue;
                    }
                    var lr = BoundsLine(_bounds, BoundsOn);
                    lr.positionCount = 2;
                    lr.SetPosition(0, _t.InverseTransformPoint(new Vector3(Edge(_x0, i), _y0, Edge(_z0, j))));
                    lr.SetPosition(1, _t.InverseTransformPoint(new Vector3(Edge(_x0, i), _y1, Edge(_z0, j))));
                }
            }
        }

        public void RemoveBounds()
        {
            if (_bounds != null)
            {
                UnityEngine.Object.Destroy(_bounds);
                _bounds = null;
            }
        }

        /// <summary>
        /// Matches every urn kind, with and without a skull.
        /// </summary>
        public static bool IsUrn(Block _b)
        {
            var name = _b?.GetBlockName();
            return name == BlockName || name == SkullBlockName
                || name == LogistBlockName || name == LogistSkullBlockName
                || name == LogistWallBlockName || name == LogistWallSkullBlockName
                || name == WorkerBlockName || name == WorkerSkullBlockName
                || IsRepairBlock(_b) || IsLootBlock(_b) || IsProspectorBlock(_b);
        }

        /// <summary>
        /// Kills divided by 50, rounded up: 0 kills allow 0 urns, 1 to 50 allow 1, 51 allows 2. A
        /// player with no buffs counts as 0 kills.
        /// </summary>
        public static int UrnLimit(EntityPlayer _player) =>
            Mathf.CeilToInt(((_player != null ? _player.Buffs : null) != null ? _player.Buffs.GetCustomVar("necroZombieKillsCVar") : 0f) / KillsPerUrn);

        /// <summary>
        /// Returns null to allow placement, or a localized reason. The overlap check applies only
        /// to urns with a plain zone. The limit check applies only when LimitNumbers can count
        /// locally.
        /// </summary>
        public static string PlacementRefusal(Vector3i _pos, Block _placing)
        {
            if (!IsZonelessBlock(_placing) && CinerariumRegistry.Overlaps(_pos, out var other))
            {
                // The larger of the x and z distances to the overlapping urn, shown with the
                // 5-block width.
                int d = Math.Max(Math.Abs(other.x - _pos.x), Math.Abs(other.z - _pos.z));
                return string.Format(Localization.Get("necroCinerariumOverlap"), d, HalfWidth * 2 + 1);
            }
            // A remote client gets false here, so it skips this check.
            if (LimitNumbers(out int have, out int limit, out int kills, out int next) && have >= limit)
            {
                return string.Format(Localization.Get("necroCinerariumLimit"), have, limit, (int)KillsPerUrn, kills, next);
            }
            return null;
        }

        // false - счётчик проверит сервер.
        public static bool LimitNumbers(out int _have, out int _limit, out int _kills, out int _next)
        {
            // All outputs are zero when it returns false.
            _have = _limit = _kills = _next = 0;
            var w = GameManager.Instance?.World;
            var player = w != null ? w.GetPrimaryPlayer() : null;
            // A remote client or a missing local player cannot count urns, so it returns false.
            if (player == null || w.IsRemote())
            {
                return false;
            }
            _have = CinerariumRegistry.CountFor(Platform.PlatformManager.InternalLocalUserIdentifier);
            _limit = UrnLimit(player);
            float kills = player.Buffs != null ? player.Buffs.GetCustomVar("necroZombieKillsCVar") : 0f;
            _kills = (int)kills;
            // kills needed for the next urn: the limit rises past limit * 50 kills. Example: 120
            // kills gives limit ceil(120/50) = 3, next = 3 * 50 + 1 - 120 = 31. With no kills it is 1.
            _next = Math.Max(1, Mathf.CeilToInt(_limit * KillsPerUrn + 1 - kills));
            return true;
        }

        public static bool IsProspectorBlock(Block _b)
        {
            var name = _b?.GetBlockName();
            return name == ProspectorBlockName || name == ProspectorSkullBlockName;
        }

        /// <summary>
        /// Reads IsLogist first only so the kind flags are loaded.
        /// </summary>
        public bool IsProspector
        {
            get
            {
                _ = IsLogist;
                return _prospector;
            }
        }

        /// <summary>
        /// Looks the item up in Ores by item name. A null item, a missing class or an unlisted item
        /// gives -1.
        /// </summary>
        public static int OreIndex(ItemValue _iv)
        {
            string name = _iv?.ItemClass?.GetItemName();
            if (name == null)
            {
                return -1;
            }
            for (int i = 0; i < Ores.Length; i++)
            {
                if (Ores[i].Item == name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A null, empty or unlisted stack is not a sample, and the prospector reports NoSample.
        /// </summary>
        public static bool IsOreSample(ItemStack _s) => _s != null && !_s.IsEmpty() && OreIndex(_s.itemValue) >= 0;

        // Сколько игровых минут до конца ходки под землёй - счёт по часам мира.
        public int TripMinutesLeft(World _w)
        {
            // -1 while the genie is not underground.
            if (!_under || _w == null)
            {
                return -1;
            }
            // 0 once the trip is due. Otherwise the ticks left times 60 / 1000, for example 500
            // ticks giving 30. The subtraction happens only when _tripAt is ahead, so the unsigned
            // value cannot wrap.
            return _tripAt <= _w.worldTime ? 0 : (int)((_tripAt - _w.worldTime) * 60 / TripTicks);
        }

        /// <summary>
        /// The total number of items carried across all stacks, not the number of stacks.
        /// </summary>
        public int CarryCount
        {
            get
            {
                int n = 0;
                foreach (var s in _carry) n += s.count;
                return n;
            }
        }

        public enum ProspectorStatus { NoSkull, Tide, Off, NoSample, NoChest, Full, Digging }

        /// <summary>
        /// Checks, in order: skull, tide, the global switch, sample, threads, then Stuck. Full is
        /// returned only when everything else is ready and undelivered goods remain.
        /// </summary>
        public ProspectorStatus ProspectorNow(World _world)
        {
            if (!HasSkull)
            {
                return ProspectorStatus.NoSkull;
            }
            if (CinerariumLoad.Tide)
            {
                return ProspectorStatus.Tide;
            }
            if (!ProspectorOn)
            {
                return ProspectorStatus.Off;
            }
            if (!IsOreSample(Sample))
            {
                return ProspectorStatus.NoSample;
            }
            if (!HasThreads)
            {
                return ProspectorStatus.NoChest;
            }
            // Stuck is set only while goods wait in _carry, so its absence means the trip can go
            // on.
            if (!Stuck)
            {
                return ProspectorStatus.Digging;
            }
            return ProspectorStatus.Full;
        }

        /// <summary>
        /// NoSkull and Off give no extra text.
        /// </summary>
        private string ProspectorStateText(World _world)
        {
            string key;
            switch (ProspectorNow(_world))
            {
                case ProspectorStatus.Tide: key = "necroZoneUrnTide"; break;
                case ProspectorStatus.NoSample: key = "necroProspectorNoSample"; break;
                case ProspectorStatus.NoChest: key = "necroProspectorNoChest"; break;
                case ProspectorStatus.Full: key = "necroZoneUrnFull"; break;
                case ProspectorStatus.Digging: key = "necroProspectorDigging"; break;
                default: key = null; break;
            }
            return key != null ? ", " + Localization.Get(key) : "";
        }

        // Раз в секунду.
        private void ProspectorWork(World _world)
        {
            // Throttled to once per real second. Trip timing itself follows world time.
            if (Time.time < _nextProspect)
            {
                return;
            }
            _nextProspect = Time.time + 1f;
            var motion = _genie != null ? _genie.GetComponent<CinerariumGenieMotion>() : null;
            var now = _world.worldTime;
            // Goods waiting from the last trip are delivered before anything else. While some
            // remain, the urn is Stuck and no new trip starts.
            if (_carry.Count > 0)
            {
                if (Time.time < _deliverAt)
                {
                    return;
                }
                Deliver(_world);
                // What Deliver could not place stays in _carry, so anything left means the chests
                // are full.
                bool full = _carry.Count > 0;
                if (full != Stuck)
                {
                    Stuck = full;
                    Debug.Log($"[NecromancerTome] Cinerarium: старатель {ToWorldPos()}{(full ? " - ящик полон, дух ждёт с добычей" : " - добыча в ящике")}");
                }
                motion?.SetStuck(full);
                if (full)
                {
                    return;
                }
            }
            // When the prospector cannot dig, a genie that is underground comes back up with
            // nothing. _tripAt is kept for the next dive.
            var status = ProspectorNow(_world);
            if (status != ProspectorStatus.Digging)
            {
                if (_under)
                {
                    _under = false;
                    motion?.Rise();
                    Debug.Log($"[NecromancerTome] Cinerarium: дух старателя {ToWorldPos()} вернулся без добычи - {status}");
                }
                return;
            }
            // Dive only. The trip is counted from the next call on.
            if (!_under)
            {
                _under = true;
                // Only a trip that is already due starts a new timer. A dive before the old
                // _tripAt resumes that trip.
                if (_tripAt <= now)
                {
                    _tripAt = now + TripTicks;
                }
                // Recording the current counter means only a later change to ForceTrip ends this
                // trip early.
                _forceSeen = ForceTrip;
                motion?.Dive(DigStand(_world) - Origin.position, ProspectorDepth);
                Debug.Log($"[NecromancerTome] Cinerarium: дух старателя {ToWorldPos()} ушёл под землю за {Sample.itemValue.ItemClass?.GetItemName()}");
                return;
            }
            // A genie that is not in its digging state is sent back down at the dig spot.
            if (motion != null && !motion.Digging)
            {
                motion.Bury(DigStand(_world) - Origin.position, ProspectorDepth);
            }
            // Waits for world time to reach _tripAt, unless ForceTrip changed since the dive.
            bool forced = _forceSeen != ForceTrip;
            if (now < _tripAt && !forced)
            {
                return;
            }
            _forceSeen = ForceTrip;
            // If world time has jumped more than a whole trip past the due time, the trip starts
            // over with no yield. Example: _tripAt 5000 and now 6200 sets _tripAt to 7200.
            if (!forced && now > _tripAt + TripTicks)
            {
                _tripAt = now + TripTicks;
                Debug.Log($"[NecromancerTome] Cinerarium: у старателя {ToWorldPos()} время перескочило - ходка заново");
                return;
            }
            DigTrip(OreIndex(Sample.itemValue));
            // Normal trips follow on from the last due time, so their timing does not drift.
            // Forced trips count a full trip from now.
            _tripAt = forced ? now + TripTicks : _tripAt + TripTicks;
            _under = false;
            // The goods are delivered once the rise animation ends, or on the next run with no
            // genie.
            _deliverAt = Time.time + (motion != null ? motion.Rise() : 0f);
        }

        /// <summary>
        /// Puts one trip's yield into _carry. Example: scrap iron at yield 1 gives 18000 / 24 =
        /// 750. A spread roll of 1.1 gives 825, then round(825 / 105) = 8 ore blocks, each rolling
        /// diamond, silver and gold.
        /// </summary>
        private void DigTrip(int _ore)
        {
            if (_ore < 0)
            {
                return;
            }
            var ore = Ores[_ore];
            // Divided by 24 in floating point: 30000 gives 1250 and 18000 gives 750 before the
            // yield setting.
            float lumps = ore.Base / 24f * ProspectorYield;
            int main = Mathf.Max(1, Mathf.RoundToInt(lumps * UnityEngine.Random.Range(1f - ProspectorSpread, 1f + ProspectorSpread)));
            Carry(ore.Item, main);
            string report = ore.Item + " x" + main;
            if (ore.LumpsPerBlock > 0)
            {
                // At least one block, so even a small yield rolls for finds.
                int blocks = Mathf.Max(1, Mathf.RoundToInt((float)main / ore.LumpsPerBlock));
                foreach (var find in Finds)
                {
                    int n = 0;
                    for (int i = 0; i < blocks; i++)
                        if (UnityEngine.Random.value < find.Chance) n++;
                    if (n > 0)
                    {
                        Carry(find.Item, n);
                        report += ", " + find.Item + " x" + n;
                    }
                }
                report += " (блоков руды " + blocks + ")";
            }
            Debug.Log($"[NecromancerTome] Cinerarium: старатель {ToWorldPos()} - ходка: {report}");
        }

        /// <summary>
        /// Splits the amount into stacks no bigger than the item's stack size. 825 with a stack
        /// size of 500 gives 500 and 325. An unknown item is logged and nothing is added.
        /// </summary>
        private void Carry(string _item, int _n)
        {
            var iv = ItemClass.GetItem(_item, false);
            if (iv == null || iv.type <= 0)
            {
                Debug.LogWarning($"[NecromancerTome] Cinerarium: старатель - нет предмета {_item}");
                return;
            }
            // At least 1, so the loop always ends.
            int stack = Mathf.Max(1, iv.ItemClass.Stacknumber.Value);
            while (_n > 0)
            {
                int put = Mathf.Min(_n, stack);
                _carry.Add(new ItemStack(iv.Clone(), put));
                _n -= put;
            }
        }

        /// <summary>
        /// Gathers the chests at To, then Out, then From, each only once, and places each carried
        /// stack. Stacks that fit fully are removed and the rest stay carried. With no chest at all
        /// nothing moves.
        /// </summary>
        private void Deliver(World _world)
        {
            var boxes = new List<TEFeatureStorage>();
            // BoxAt returns null for ends with no storage, and a chest linked by two threads is
            // added once.
            void Add(Vector3i _p) { var b = CinerariumWork.BoxAt(_world, _p); if (b != null && !boxes.Contains(b)) boxes.Add(b); }
            if (HasThreadTo) Add(ThreadTo);
            foreach (var p in ThreadOut) Add(p);
            foreach (var p in ThreadFrom) Add(p);
            if (boxes.Count == 0)
            {
                return;
            }
            // Walks backwards so RemoveAt does not skip the next stack. Place lowers the stack's
            // count by what it stored.
            for (int i = _carry.Count - 1; i >= 0; i--)
            {
                var s = _carry[i];
                CinerariumWork.Place(s, boxes);
                if (s.count <= 0) _carry.RemoveAt(i);
            }
        }

        /// <summary>
        /// The genie digs at the first open neighbour, trying the four sides first and then the
        /// four diagonals. With none open it digs at the block above the urn.
        /// </summary>
        private Vector3 DigStand(World _world)
        {
            var from = ToWorldPos();
            // Plants count as open, as they do in Stand.
            foreach (var d in new[] { Vector3i.forward, Vector3i.right, Vector3i.back, Vector3i.left,
                new Vector3i(1, 0, 1), new Vector3i(1, 0, -1), new Vector3i(-1, 0, -1), new Vector3i(-1, 0, 1) })
            {
                var b = _world.GetBlock(from + d);
                if (b.isair || b.Block is BlockPlant)
                {
                    return World.blockToTransformPos(from + d);
                }
            }
            // With no open neighbour, the spot above the urn is used whatever block is there.
            return World.blockToTransformPos(from + Vector3i.up);
        }

        /// <summary>
        /// Undelivered goods are lost and the genie is no longer counted as underground. _tripAt
        /// stays, so the next dive can resume.
        /// </summary>
        private void ProspectorReset()
        {
            if (_carry.Count > 0)
            {
                Debug.Log($"[NecromancerTome] Cinerarium: старатель {ToWorldPos()} - недонесённая добыча пропала ({CarryCount})");
            }
            _carry.Clear();
            _under = false;
        }

        public static bool IsRepairBlock(Block _b)
        {
            var name = _b?.GetBlockName();
            return name == RepairBlockName || name == RepairSkullBlockName;
        }

        public static bool IsLootBlock(Block _b)
        {
            var name = _b?.GetBlockName();
            return name == LootBlockName || name == LootSkullBlockName;
        }

        /// <summary>
        /// Filled with the other kind flags in OnAdded or the lazy IsLogist lookup.
        /// </summary>
        private bool _repair;
        public bool IsRepairer
        {
            get { _ = IsLogist; return _repair; }
        }

        private bool _loot;
        public bool IsLooter
        {
            get { _ = IsLogist; return _loot; }
        }

        /// <summary>
        /// Repairers and looters work over a big square zone with buttons instead of the 5-block
        /// zone.
        /// </summary>
        public bool IsBigZone => IsRepairer || IsLooter;

        // ---------- Зона ----------

        public int ZoneSide;
        /// <summary>
        /// Set by the run command and cleared by ZoneStop, which also runs when a pass finds
        /// nothing left. The buttons show Wait when it is false.
        /// </summary>
        public bool ZoneRunning;
        /// <summary>
        /// Index of the next column in the side by side scan, row by row: x = cursor % side and z =
        /// cursor / side. Saved, so a scan goes on after a reload.
        /// </summary>
        public int ZoneCursor;
        /// <summary>
        /// Item type and missing count of the first waiting block that could not be paid for. Both
        /// are 0 when nothing is short.
        /// </summary>
        public int LackType;
        public int LackCount;
        /// <summary>
        /// Budget of block cells checked per frame, shared by all repairers through the static
        /// counters below.
        /// </summary>
        public static int CellsPerFrame = 4000;
        public static float RepairSeconds = 2.5f;
        public static float LootSeconds = 1.5f;
        /// <summary>
        /// Scanning pauses while this many blocks wait in the queue.
        /// </summary>
        public static int QueueMax = 32;
        public bool ZoneLacking;
        /// <summary>
        /// Cells used in frame _cellsFrame. The first repairer to scan in a new frame resets them.
        /// </summary>
        private static int _cellsUsed;
        private static int _cellsFrame = -1;
        /// <summary>
        /// Blocks waiting for materials past this number give up their claim instead of waiting.
        /// </summary>
        private const int LackingMax = 256;
        private readonly List<Vector3i> _queue = new List<Vector3i>();
        private readonly List<Vector3i> _lacking = new List<Vector3i>();
        /// <summary>
        /// Positions queued, waiting or about to be repaired by any repairer. Claimed.Add failing
        /// keeps a block out of a second urn's queue.
        /// </summary>
        private static readonly HashSet<Vector3i> Claimed = new HashSet<Vector3i>();
        private float _zoneNext;
        private bool _zonePending;
        private float _zoneActAt;
        private Vector3i _zoneTarget;
        private int _zoneTargetEntity = -1;
        private static readonly List<Entity> _ents = new List<Entity>();
        /// <summary>
        /// Entities this looter has fully emptied since its run started. They are skipped until the
        /// next run command clears the set.
        /// </summary>
        private readonly HashSet<int> _lootDone = new HashSet<int>();
        /// <summary>
        /// The player who started the run. LootNow opens untouched loot bags on that player's
        /// behalf.
        /// </summary>
        public int ZonePressedBy = -1;
        /// <summary>
        /// Bit s set means sector s is switched off. 0 means the whole square is worked.
        /// </summary>
        public int ZoneOff;
        /// <summary>
        /// The zone is split into 3 by 3 squares. Sector i + j * 3 has i along x and j along z.
        /// </summary>
        public const int ZoneGrid = 3;
        public const int ZoneSectors = ZoneGrid * ZoneGrid;

        /// <summary>
        /// Largest side first: the land claim size (at least 11), then whichever of 31, 21 and 11
        /// are smaller. A claim size of 41 gives 41, 31, 21, 11. A size of 21 gives 21, 11. A size
        /// of 5 gives just 11.
        /// </summary>
        public static List<int> ZoneSides()
        {
            int max = Mathf.Max(11, GamePrefs.GetInt(EnumGamePrefs.LandClaimSize));
            var l = new List<int> { max };
            foreach (int s in new[] { 31, 21, 11 })
            {
                if (s < max)
                {
                    l.Add(s);
                }
            }
            return l;
        }

        /// <summary>
        /// The saved side if it is still offered, otherwise the largest, so a changed claim size
        /// cannot leave a side that is no longer listed.
        /// </summary>
        public int ZoneSideNow
        {
            get
            {
                var l = ZoneSides();
                return ZoneSide > 0 && l.Contains(ZoneSide) ? ZoneSide : l[0];
            }
        }

        /// <summary>
        /// Sectors default to on, since only set bits switch them off.
        /// </summary>
        public bool SectorOn(int _s) => (ZoneOff & (1 << _s)) == 0;

        /// <summary>
        /// Maps a column offset in 0..side-1 to its band 0..2. With side 41, offsets 0-13 fall in
        /// band 0, 14-27 in band 1 and 28-40 in band 2.
        /// </summary>
        private static int Band(int _i, int _side) => _i * ZoneGrid / _side;
        /// <summary>
        /// First offset of band k, rounding up, which is the reverse of Band. With side 41 this
        /// gives 0, 14, 28 and 41 for k = 0..3.
        /// </summary>
        public static int BandStart(int _k, int _side) => (_k * _side + ZoneGrid - 1) / ZoneGrid;
        /// <summary>
        /// True when the column lies inside the current square and its sector is on.
        /// </summary>
        public bool InZone(int _x, int _z)
        {
            int side = ZoneSideNow;
            int half = side / 2;
            var p = ToWorldPos();
            // Offsets from the square's lower corner. With side 41, the urn's own column is at
            // offset 20.
            int bx = _x - p.x + half, bz = _z - p.z + half;
            if (bx < 0 || bz < 0 || bx >= side || bz >= side)
            {
                return false;
            }
            return SectorOn(Band(bx, side) + Band(bz, side) * ZoneGrid);
        }

        /// <summary>
        /// Keeps only the nine sector bits, drops queued and waiting blocks that are now outside,
        /// cancels a repair in flight whose target left the zone, and redraws a shown frame.
        /// </summary>
        public void SetZoneOff(int _mask)
        {
            // Masks to 9 bits (511), so extra bits cannot switch off sectors that do not exist.
            ZoneOff = _mask & ((1 << ZoneSectors) - 1);
            DropOutside(_queue);
            DropOutside(_lacking);
            // Only a repair target is a block position to check here. A looter's pending entity is
            // left alone.
            if (_zonePending && IsRepairer && !InZone(_zoneTarget.x, _zoneTarget.z))
            {
                _zonePending = false;
                Claimed.Remove(_zoneTarget);
            }
            if (ZoneShown)
            {
                RemoveBounds();
                SpawnBounds();
            }
            SetModified();
            Debug.Log($"[NecromancerTome] Cinerarium: урна {ToWorldPos()} - квадраты зоны {SectorsText()}");
        }

        /// <summary>
        /// Flips one sector through SetZoneOff, so the queue clean-up and the redraw happen as
        /// well.
        /// </summary>
        public void ToggleSector(int _s) => SetZoneOff(ZoneOff ^ (1 << _s));

        // Сверху вниз по z, слева направо по x.
        public string SectorsText()
        {
            // One row per z band, highest first, with a slash between rows. Everything on except
            // sector 0 gives +++/+++/-++.
            var sb = new System.Text.StringBuilder();
            for (int j = ZoneGrid - 1; j >= 0; j--)
            {
                for (int i = 0; i < ZoneGrid; i++)
                    sb.Append(SectorOn(i + j * ZoneGrid) ? '+' : '-');
                if (j > 0) sb.Append('/');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Walks backwards for RemoveAt and gives back the claim of every position that fell
        /// outside.
        /// </summary>
        private void DropOutside(List<Vector3i> _l)
        {
            for (int i = _l.Count - 1; i >= 0; i--)
            {
                if (!InZone(_l[i].x, _l[i].z))
                {
                    Claimed.Remove(_l[i]);
                    _l.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Checked in order of priority: no skull, tide, not running, running without lack, and
        /// lacking.
        /// </summary>
        public ButtonState Buttons
        {
            get
            {
                if (!HasSkull) return ButtonState.Off;
                if (CinerariumLoad.Tide) return ButtonState.Tide;
                if (!ZoneRunning) return ButtonState.Wait;
                if (!ZoneLacking) return ButtonState.Busy;
                return ButtonState.Lacking;
            }
        }

        public enum ButtonState { Off, Wait, Lacking, Busy, Tide }

        /// <summary>
        /// Lacking means full chests for a looter and missing materials for a repairer. The size is
        /// always appended.
        /// </summary>
        private string ZoneStateText()
        {
            string key;
            switch (Buttons)
            {
                case ButtonState.Tide: key = "necroZoneUrnTide"; break;
                // A looter lacks room, while a repairer lacks materials.
                case ButtonState.Lacking: key = IsLooter ? "necroZoneUrnFull" : "necroZoneUrnNoMaterials"; break;
                case ButtonState.Busy: key = "necroZoneUrnBusy"; break;
                case ButtonState.Wait: key = "necroZoneUrnWait"; break;
                default: key = null; break;
            }
            var s = key != null ? ", " + Localization.Get(key) : "";
            return s + ", " + string.Format(Localization.Get("necroZoneUrnSize"), ZoneSideNow);
        }

        /// <summary>
        /// Commands are matched by suffix. Run needs a skull and starts a fresh pass. Stop ends the
        /// run. Size moves to the next side. The entity is marked modified after any command, even
        /// an unknown one.
        /// </summary>
        public void ZoneCommand(string _cmd, EntityPlayerLocal _player)
        {
            // A fresh run drops old claims and the set of emptied entities, so the whole zone is
            // looked at again.
            if (_cmd.EndsWith("zurn_run"))
            {
                if (!HasSkull) return;
                ZoneRunning = true;
                ZoneCursor = 0;
                ZoneLacking = false;
                ZonePressedBy = _player != null ? _player.entityId : -1;
                ReleaseClaims();
                _lootDone.Clear();
                Audio.Manager.BroadcastPlay(World.blockToTransformPos(ToWorldPos()), "button4");
                Debug.Log($"[NecromancerTome] Cinerarium: {(IsLooter ? "лутер" : "ремонтник")} {ToWorldPos()} запущен, зона {ZoneSideNow}");
            }
            else if (_cmd.EndsWith("zurn_stop"))
            {
                ZoneStop(true);
                Audio.Manager.BroadcastPlay(World.blockToTransformPos(ToWorldPos()), "button4");
            }
            else if (_cmd.EndsWith("zurn_size"))
            {
                // Cycles through the offered sides and wraps from the last to the first. From 11
                // in 41, 31, 21, 11 the next is 41.
                var l = ZoneSides();
                int i = l.IndexOf(ZoneSideNow);
                ZoneSide = l[(i + 1) % l.Count];
                // The scan restarts on the new square, and queued blocks outside it are released.
                ZoneCursor = 0;
                DropOutside(_queue);
                DropOutside(_lacking);
                if (_player != null)
                {
                    GameManager.ShowTooltip(_player, string.Format(Localization.Get("necroZoneUrnSize"), ZoneSide));
                }
                if (ZoneShown)
                {
                    RemoveBounds();
                    SpawnBounds();
                }
            }
            SetModified();
        }

        /// <summary>
        /// Gives back every claim, cancels the pending action and clears the running and lacking
        /// flags. The stop is logged only when asked and only if the urn was running.
        /// </summary>
        public void ZoneStop(bool _log)
        {
            ReleaseClaims();
            // A repair still in flight gives up its target's claim too.
            if (_zonePending && IsRepairer) Claimed.Remove(_zoneTarget);
            _zonePending = false;
            if (ZoneRunning && _log)
            {
                Debug.Log($"[NecromancerTome] Cinerarium: {(IsLooter ? "лутер" : "ремонтник")} {ToWorldPos()} остановлен");
            }
            ZoneRunning = false;
            ZoneLacking = false;
        }

        private void ReleaseClaims()
        {
            foreach (var p in _queue) Claimed.Remove(p);
            foreach (var p in _lacking) Claimed.Remove(p);
            _queue.Clear();
            _lacking.Clear();
            LackType = 0;
            LackCount = 0;
        }

        /// <summary>
        /// Updates the buttons every tick, even when stopped. A pending action runs once its time
        /// comes. Repairers scan every tick within the frame budget. Picking a new target waits
        /// RepairSeconds or LootSeconds and needs a load slot.
        /// </summary>
        private void ZoneWork(World _world)
        {
            SyncButtons();
            if (!ZoneRunning)
            {
                return;
            }
            var motion = _genie != null ? _genie.GetComponent<CinerariumGenieMotion>() : null;
            // While a flight is under way nothing else happens. Its action uses the block or
            // entity fixed when the target was picked.
            if (_zonePending)
            {
                if (Time.time < _zoneActAt)
                {
                    return;
                }
                _zonePending = false;
                if (IsRepairer) RepairNow(_world, _zoneTarget); else LootNow(_world, _zoneTargetEntity);
                return;
            }
            // Scanning is not tied to the pick timer, so the queue fills between picks.
            if (IsRepairer)
            {
                ScanColumns(_world);
            }
            // Picks share the CinerariumLoad slots with the step workers.
            if (Time.time < _zoneNext || !CinerariumLoad.TryTakeStep(ToWorldPos()))
            {
                return;
            }
            // The timer restarts even if the pick below finds nothing.
            _zoneNext = Time.time + (IsRepairer ? RepairSeconds : LootSeconds);
            if (IsRepairer)
            {
                RepairPick(_world, motion);
            }
            else
            {
                LootPick(_world, motion);
            }
        }

        /// <summary>
        /// Marks an action as pending. Without a genie it runs on the next tick. With one it waits
        /// for the genie's flight to _at.
        /// </summary>
        private void FlyThenAct(World _world, CinerariumGenieMotion _motion, Vector3i _at)
        {
            _zonePending = true;
            _zoneActAt = Time.time;
            if (_motion != null)
            {
                var tasks = new List<(Vector3 target, Vector3 land, bool fly)>
                {
                    (Stand(_world, _at, out bool beside) - Origin.position,
                        World.blockToTransformPos(_at) - Origin.position, beside)
                };
                _zoneActAt = Time.time + _motion.Visit(tasks);
            }
        }

        /// <summary>
        /// Walks the zone's columns from ZoneCursor on, checking every block from height 1 up to
        /// one above the column's height. Damaged, repairable, non-terrain blocks not claimed by
        /// any urn are queued. When the pass is done and nothing is left, the run stops.
        /// </summary>
        private void ScanColumns(World _world)
        {
            if (_queue.Count >= QueueMax)
            {
                return;
            }
            // The budget counter is shared by all urns and reset once per frame.
            if (Time.frameCount != _cellsFrame)
            {
                _cellsFrame = Time.frameCount;
                _cellsUsed = 0;
            }
            int side = ZoneSideNow;
            int half = side / 2;
            int cells = side * side;
            var c = ToWorldPos();
            // Stops at the end of the square, when the frame's budget is used up, or when the
            // queue is full. The next tick resumes at the cursor.
            while (ZoneCursor < cells && _cellsUsed < CellsPerFrame && _queue.Count < QueueMax)
            {
                int x = c.x - half + ZoneCursor % side;
                int z = c.z - half + ZoneCursor / side;
                ZoneCursor++;
                // With no sector switched off, every column of the square is in the zone, so the
                // check is skipped.
                if (ZoneOff != 0 && !InZone(x, z))
                {
                    continue;
                }
                // An unloaded column is passed over for this pass, because the cursor has already
                // moved on.
                if (!(_world.GetChunkFromWorldPos(x, 0, z) is Chunk ch))
                {
                    continue;
                }
                int bx = World.toBlockXZ(x), bz = World.toBlockXZ(z);
                // Capped at 254. The whole height counts against the budget even when most cells
                // are skipped.
                int hiWorld = Mathf.Min(254, ch.GetHeight(bx, bz) + 1);
                _cellsUsed += hiWorld;
                for (int y = 1; y <= hiWorld; y++)
                {
                    var bv = ch.GetBlock(bx, y, bz);
                    // Child cells of multi-block shapes, undamaged blocks and air are left out.
                    if (bv.isair || bv.ischild || bv.damage <= 0)
                    {
                        continue;
                    }
                    var block = bv.Block;
                    var shape = block?.shape;
                    if (block == null || shape.IsTerrain() || block.RepairItems == null || block.RepairItems.Count == 0)
                    {
                        continue;
                    }
                    var pos = new Vector3i(x, y, z);
                    // Only the first urn to claim a block queues it.
                    if (Claimed.Add(pos))
                    {
                        _queue.Add(pos);
                    }
                }
            }
            // A stopped repairer shows Wait until it is started again.
            if (ZoneCursor >= cells && _queue.Count == 0 && _lacking.Count == 0 && !_zonePending)
            {
                Debug.Log($"[NecromancerTome] Cinerarium: ремонтник {ToWorldPos()} обошёл зону - ожидание");
                ZoneStop(false);
                SetModified();
            }
        }

        /// <summary>
        /// Takes queued blocks in order. Gone or repaired blocks give up their claim. Blocks the
        /// chests cannot pay for go to _lacking. The first affordable block becomes the target.
        /// With the queue empty it looks for a waiting block that can now be paid for, and reports
        /// the first shortfall.
        /// </summary>
        private void RepairPick(World _world, CinerariumGenieMotion _motion)
        {
            while (_queue.Count > 0)
            {
                var p = _queue[0];
                _queue.RemoveAt(0);
                var bv = _world.GetBlock(p);
                // The block may have been fixed or broken since it was queued.
                if (bv.isair || bv.damage <= 0 || bv.Block?.RepairItems == null)
                {
                    Claimed.Remove(p);
                    continue;
                }
                // Only counts here. Materials are taken when the genie arrives.
                if (!HasMaterials(_world, bv, false))
                {
                    if (_lacking.Count < LackingMax) _lacking.Add(p); else Claimed.Remove(p);
                    continue;
                }
                Go(_world, _motion, p);
                return;
            }
            // HasMaterials overwrites LackType and LackCount on every failure, so the first
            // failure's values are kept in these locals.
            int firstLackType = 0, firstLackCount = 0;
            for (int i = 0; i < _lacking.Count; i++)
            {
                var p = _lacking[i];
                var bv = _world.GetBlock(p);
                if (bv.isair || bv.damage <= 0 || bv.Block?.RepairItems == null)
                {
                    _lacking.RemoveAt(i--);
                    Claimed.Remove(p);
                    continue;
                }
                if (HasMaterials(_world, bv, false))
                {
                    _lacking.RemoveAt(i);
                    Go(_world, _motion, p);
                    LackType = firstLackType;
                    LackCount = firstLackCount;
                    return;
                }
                // Only the first waiting block that fails sets the reported shortfall.
                if (firstLackType == 0) { firstLackType = LackType; firstLackCount = LackCount; }
            }
            // Still 0 when no waiting block was checked or all of them were gone.
            LackType = firstLackType;
            LackCount = firstLackCount;
            bool lacking = _lacking.Count > 0;
            // Logged only on the change into lacking, not on every pick.
            if (lacking && !ZoneLacking)
            {
                var iv = ItemClass.GetForId(LackType);
                Debug.Log($"[NecromancerTome] Cinerarium: ремонтнику {ToWorldPos()} нечего чинить без материалов: ждут {_lacking.Count} блок(ов), первым не хватает {LackCount} {iv?.GetItemName()}");
            }
            ZoneLacking = lacking;
        }

        private void Go(World _world, CinerariumGenieMotion _motion, Vector3i _p)
        {
            ZoneLacking = false;
            _zoneTarget = _p;
            FlyThenAct(_world, _motion, _p);
        }

        /// <summary>
        /// Runs when the genie arrives and checks everything again. A block that is gone or already
        /// fixed is simply dropped. If the materials ran out in the meantime, the block goes back
        /// to waiting under a claim. Otherwise the materials are taken and the damage is set to 0.
        /// </summary>
        private void RepairNow(World _world, Vector3i _p)
        {
            _queue.Remove(_p);
            Claimed.Remove(_p);
            var bv = _world.GetBlock(_p);
            // The claim was already removed above, so a dropped block is free for any urn.
            if (bv.isair || bv.damage <= 0 || bv.Block?.RepairItems == null)
            {
                return;
            }
            // With the last argument true, HasMaterials takes the items only after every type has
            // been found in full.
            if (!HasMaterials(_world, bv, true))
            {
                _lacking.Add(_p);
                Claimed.Add(_p);
                return;
            }
            int was = bv.damage;
            bv.damage = 0;
            _world.SetBlockRPC(_p, bv);
            Debug.Log($"[NecromancerTome] Cinerarium: ремонтник {ToWorldPos()} починил {bv.Block.GetBlockName()} в {_p} (было повреждение {was})");
        }

        /// <summary>
        /// Checks each repair item against the non-locked slots of the thread chests, then takes
        /// them when _take is true. The amount needed scales with damage: a count of 10 at 250 of
        /// 1000 damage needs ceil(2.5) = 3. Every type is checked before anything is taken, so a
        /// shortfall takes nothing.
        /// </summary>
        private bool HasMaterials(World _world, BlockValue _bv, bool _take)
        {
            var block = _bv.Block;
            // Clamped to 0..1, and the Max guards a MaxDamage of 0 from dividing by zero.
            float damageShare = Mathf.Clamp01(_bv.damage / (float)Mathf.Max(1, block.MaxDamage));
            var boxes = ThreadBoxes(_world);
            foreach (var repair in block.RepairItems)
            {
                var iv = ItemClass.GetItem(repair.ItemName, false);
                if (iv == null || iv.type == 0)
                {
                    continue;
                }
                // At least 1 of each item, even for a tiny amount of damage.
                int need = Mathf.Max(1, Mathf.CeilToInt(repair.Count * damageShare));
                int have = 0;
                foreach (var s in boxes) have += Count(s, iv);
                if (have < need)
                {
                    LackType = iv.type;
                    LackCount = need - have;
                    return false;
                }
            }
            // The check-only call stops here with nothing taken.
            if (!_take)
            {
                return true;
            }
            // Same amounts as the check above, taken chest by chest until each is covered.
            foreach (var repair in block.RepairItems)
            {
                var iv = ItemClass.GetItem(repair.ItemName, false);
                if (iv == null || iv.type == 0)
                {
                    continue;
                }
                int left = Mathf.Max(1, Mathf.CeilToInt(repair.Count * damageShare));
                foreach (var s in boxes)
                {
                    left -= TakeFrom(s, iv, left);
                    if (left <= 0)
                    {
                        break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Counts the item in the storage's grid, leaving out slots that CinerariumWork.Locked
        /// reports as locked.
        /// </summary>
        private static int Count(TEFeatureStorage _s, ItemValue _iv)
        {
            int n = 0;
            for (int i = 0; i < _s.ItemGrid.Length; i++)
            {
                var st = _s.ItemGrid[i];
                if (st != null && !st.IsEmpty() && st.itemValue.type == _iv.type && !CinerariumWork.Locked(_s, i))
                {
                    n += st.count;
                }
            }
            return n;
        }

        /// <summary>
        /// Takes up to _n from non-locked slots in grid order and returns how many were taken.
        /// Needing 7 from slots of 5 and 4 takes 5, then 2, and returns 7.
        /// </summary>
        private static int TakeFrom(TEFeatureStorage _s, ItemValue _iv, int _n)
        {
            int left = _n;
            for (int i = 0; i < _s.ItemGrid.Length && left > 0; i++)
            {
                var st = _s.ItemGrid[i];
                if (st != null && !st.IsEmpty() && st.itemValue.type == _iv.type && !CinerariumWork.Locked(_s, i))
                {
                    int take = Mathf.Min(st.count, left);
                    CinerariumWork.Take(_s, i, take);
                    left -= take;
                }
            }
            return _n - left;
        }

        /// <summary>
        /// Repairers draw materials only from their From chests. Looters put goods into the From,
        /// To and Out chests. A chest on several threads is listed once.
        /// </summary>
        private List<TEFeatureStorage> ThreadBoxes(World _world)
        {
            var l = new List<TEFeatureStorage>();
            void Add(Vector3i _p)
            {
                var b = CinerariumWork.BoxAt(_world, _p);
                if (b != null && !l.Contains(b))
                {
                    l.Add(b);
                }
            }
            foreach (var p in ThreadFrom) Add(p);
            // For repairers, the To and Out ends are never sources.
            if (IsLooter)
            {
                if (HasThreadTo) Add(ThreadTo);
                foreach (var p in ThreadOut) Add(p);
            }
            return l;
        }

        /// <summary>
        /// With no chest, the looter marks itself lacking. Otherwise it picks the best entity in
        /// the square: loose items first (rank 0), then loot containers (1), then searchable dead
        /// bodies (2). It skips switched-off sectors, emptied entities and locked ones. With
        /// nothing left, the run stops.
        /// </summary>
        private void LootPick(World _world, CinerariumGenieMotion _motion)
        {
            // Without a chest there is nowhere to put loot, so the buttons show Lacking.
            if (ThreadBoxes(_world).Count == 0)
            {
                ZoneLacking = true;
                return;
            }
            int side = ZoneSideNow;
            var c = World.blockToTransformPos(ToWorldPos());
            // The square's full side on x and z and 256 in height, centred at 128, so every height
            // is covered.
            var bounds = new Bounds(new Vector3(c.x, 128f, c.z), new Vector3(side, 256f, side));
            Entity best = null;
            int bestRank = int.MaxValue;
            _ents.Clear();
            _world.GetEntitiesInBounds(typeof(Entity), bounds, _ents);
            // Among entities of the same rank, the first one found is kept.
            foreach (var e in _ents)
            {
                int rank = LootRank(e);
                if (rank < bestRank)
                {
                    var bp = World.worldToBlockPos(e.GetPosition());
                    // Position, done and lock checks run only for entities that would beat the
                    // current best.
                    if ((ZoneOff == 0 || InZone(bp.x, bp.z)) && !_lootDone.Contains(e.entityId)
                        && !LockManager.Instance.IsLockedServer(e, 0))
                    {
                        best = e;
                        bestRank = rank;
                    }
                }
            }
            _ents.Clear();
            // Nothing left to loot in the zone, so the run ends and the buttons show Wait.
            if (best == null)
            {
                Debug.Log($"[NecromancerTome] Cinerarium: лутер {ToWorldPos()} собрал всё в зоне - ожидание");
                ZoneStop(false);
                SetModified();
                return;
            }
            ZoneLacking = false;
            _zoneTargetEntity = best.entityId;
            FlyThenAct(_world, _motion, World.worldToBlockPos(best.GetPosition()));
        }

        /// <summary>
        /// Lower ranks are looted first. int.MaxValue means the entity is not looted at all, which
        /// covers backpacks, supply crates, empty items and bags that are missing.
        /// </summary>
        private static int LootRank(Entity _e)
        {
            if (_e == null || _e.IsDespawned || _e is EntityBackpack || _e is EntitySupplyCrate)
            {
                return int.MaxValue;
            }
            // A loot container counts only while it has a bag.
            if (_e is EntityLootContainer lc)
            {
                return lc.bag != null ? 1 : int.MaxValue;
            }
            // Containers that are also items are left to the bag branch in LootNow, not taken as
            // loose items.
            if (_e is EntityItem item && !(_e is EntityContainerAbs))
            {
                return item.itemStack != null && !item.itemStack.IsEmpty() ? 0 : int.MaxValue;
            }
            // Only dead bodies that CorpseLoot.IsSearchable accepts and that have a bag.
            if (_e is EntityAlive alive && alive.IsDead() && CorpseLoot.IsSearchable(alive) && alive.bag != null)
            {
                return 2;
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Runs when the genie arrives and checks the entity again. A loose item is moved into the
        /// chests as far as it fits. A bag is filled by the loot manager on first opening, then
        /// emptied slot by slot. Leftovers keep the urn lacking. An entity emptied completely is
        /// not picked again this run.
        /// </summary>
        private void LootNow(World _world, int _id)
        {
            var e = _world.GetEntity(_id);
            // The entity may have been taken, changed or locked during the flight.
            if (e == null || LootRank(e) == int.MaxValue || LockManager.Instance.IsLockedServer(e, 0))
            {
                return;
            }
            var boxes = ThreadBoxes(_world);
            // A loose item is handled as a single stack.
            if (e is EntityItem ei && !(e is EntityContainerAbs))
            {
                var st = ei.itemStack.Clone();
                int was = st.count;
                CinerariumWork.Place(st, boxes);
                // Nothing fit, so the chests count as full and the item stays where it is.
                if (st.count == was)
                {
                    ZoneLacking = true;
                    return;
                }
                // Fully placed items are removed from the world. A partly placed item keeps the
                // remainder.
                if (st.count <= 0)
                {
                    _world.RemoveEntity(e.entityId, EnumRemoveEntityReason.Unloaded);
                }
                else
                {
                    ei.itemStack = st;
                }
                Debug.Log($"[NecromancerTome] Cinerarium: лутер {ToWorldPos()} подобрал {st.itemValue.ItemClass?.GetItemName()} x{was - st.count}");
                return;
            }
            // Dead bodies and loot containers both carry their items in a bag.
            var bag = (e as EntityAlive)?.bag ?? (e as EntityLootContainer)?.bag;
            if (bag == null)
            {
                return;
            }
            // An untouched bag has not been filled yet. The loot manager fills it on behalf of the
            // player who started the run, or the primary player, and a dead body also gets
            // NecroSkull's roll.
            if (!bag.Touched)
            {
                // -1 when the run was started with no player and there is no primary player.
                int openerId = ZonePressedBy >= 0 ? ZonePressedBy : _world.GetPrimaryPlayer()?.entityId ?? -1;
                GameManager.Instance.lootManager.LootBagOpened(bag, e, openerId);
                if (e is EntityAlive alive)
                {
                    NecroSkull.Roll(alive, bag);
                }
            }
            // Each slot is placed on its own. What does not fit goes back into the slot, and a
            // slot that was fully placed is emptied.
            bool left = false;
            for (int i = 0; i < bag.ItemGrid.Length; i++)
            {
                if (bag.ItemGrid[i] != null && !bag.ItemGrid[i].IsEmpty())
                {
                    var st = bag.ItemGrid[i].Clone();
                    CinerariumWork.Place(st, boxes);
                    if (st.count > 0)
                    {
                        left = true;
                    }
                    bag.SetSlot(i, st.count > 0 ? st : ItemStack.Empty.Clone());
                }
            }
            // Leftovers keep the buttons on Lacking, and the entity is not added to _lootDone, so
            // it can be picked again.
            ZoneLacking = left;
            if (!left)
            {
                _lootDone.Add(e.entityId);
            }
            Debug.Log($"[NecromancerTome] Cinerarium: лутер {ToWorldPos()} обыскал {e.GetType().Name} {e.entityId}{(left ? " - не всё влезло" : "")}");
        }

        /// <summary>
        /// Adds the buttons component to the model the first time it is needed, and updates its
        /// state on each ZoneWork call once the model exists.
        /// </summary>
        private void SyncButtons()
        {
            var t = ModelTransform();
            if (t == null)
            {
                return;
            }
            var b = t.GetComponent<CinerariumButtons>();
            if (b == null)
            {
                b = t.gameObject.AddComponent<CinerariumButtons>();
            }
            b.State = Buttons;
        }
    }
}
