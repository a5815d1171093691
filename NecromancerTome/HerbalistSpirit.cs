/*
 * Runs a wisp that flies to chosen plants near the local player, harvests them and replants one
 * seed. OnUnityUpdate calls Look every 0.5 s to check that the player has a bracelet with the mod,
 * is alive and no Cinerarium tide is active, and then calls Drive every frame. Drive moves Sweep
 * forward by a fixed block budget, which fills _found; Pick takes the nearest entry; BeginWork
 * shows the wisp; Harvest runs once _actAt passes. All state sits in static fields, and Despawn
 * clears the wisp and the work state. The plant selection is a bit mask, saved to a player CVar
 * with a +1 offset and changed through ConsoleCmdNecroHerb.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>Дух браслета: огонёк (клон огонька оссуария) подлетает к выбранному растению в радиусе,
    /// зависает над ним и собирает урожай, заново сажая семя. Выбор растений - CVar necroHerbMask (со сдвигом +1),
    /// меняется командой necroherb cat X. В зоне торговца не собирает.</summary>
    public static class HerbalistSpirit
    {
        /// <summary>
        /// HasMod matches the bracelet by this item class name and the fitted modification by
        /// ModName.
        /// </summary>
        public const string BraceletName = "braceletSpatialVault";
        public const string ModName = "necroModBraceletHerbalist";
        /// <summary>
        /// Localization key for the tooltip that Hint shows when the first harvest stack has no
        /// room.
        /// </summary>
        public const string MsgBagFull = "necroHerbBagFull";
        public const string MsgGatherOn = "necroHerbGatherOn";
        public const string MsgGatherOff = "necroHerbGatherOff";
        /// <summary>
        /// Player CVar that holds Mask + 1; LoadMask reads it and SaveMask writes it.
        /// </summary>
        public const string MaskCVar = "necroHerbMask";

        /// <summary>высота огонька над блоком растения</summary>
        public const float Hover = 1.1f;
        /// <summary>
        /// Hover time over the plant before the harvest, added after the fade-in in BeginWork;
        /// StepPause is the gap after the wisp fades out before the next target is picked.
        /// </summary>
        public const float GatherSeconds = 0.5f;
        public const float StepPause = 0.15f;
        /// <summary>категории для поиска/меню: бит = 1 << индекс (0 - волокно, дальше - растения по Kinds)</summary>
        public static readonly string[] CatNames = new string[] { "fibers", "mushroom", "yucca", "cotton", "coffee", "goldenrod", "aloe", "blueberry", "potato", "chrysanthemum", "corn", "gracecorn", "hop", "snowberry", "pumpkin" };
        /// <summary>
        /// Bit 0 is fibers, so Kinds[k] maps to bit k+1 and to CatNames[k+1]; the two arrays must
        /// stay in the same order.
        /// </summary>
        public const int CatFibers = 1 << 0;
        /// <summary>
        /// Block names come from "planted" + kind plus a suffix, so these strings must match the
        /// block names in spelling and case.
        /// </summary>
        static readonly string[] Kinds = new string[] { "Mushroom", "Yucca", "Cotton", "Coffee", "Goldenrod", "Aloe", "Blueberry", "Potato", "Chrysanthemum", "Corn", "GraceCorn", "Hop", "Snowberry", "Pumpkin" };

        /// <summary>
        /// Maps each harvestable block name to its category bit. Example: k = 0 gives "Mushroom",
        /// bit 1 &lt;&lt; 1 = 2, and the keys plantedMushroom3Harvest,
        /// plantedMushroom3HarvestPlayer and plantedMushroomRandomHelper. The indexer overwrites a
        /// duplicate key instead of throwing.
        /// </summary>
        static Dictionary<string, int> BuildCats()
        {
            var d = new Dictionary<string, int>();
            foreach (string b in new string[] { "treeGrassMaster", "treeSnowyGrassDiagonal", "treeBrownGrassDiagonal", "treeTallGrassDiagonal", "treeShortGrass", "treeDesertShrub", "treeForestGrassDiagonal", "treeGreenBrownGrassDiagonal", "forestFlower", "plantedtreeGrassSeedRandomHelper", "plantedtreeGrassAirRandomHelper" })
                d[b] = CatFibers;
            for (int k = 0; k < Kinds.Length; k++)
            {
                int bit = 1 << (k + 1);
                string v = "planted" + Kinds[k];
                d[v + "3Harvest"] = bit;
                d[v + "3HarvestPlayer"] = bit;
                d[v + "RandomHelper"] = bit;
            }
            return d;
        }
        /// <summary>имя блока → бит категории</summary>
        public static readonly Dictionary<string, int> BlockCat = BuildCats();
        /// <summary>выбрано к сбору; по умолчанию - волокно</summary>
        public static int Mask = CatFibers;
        /// <summary>
        /// Lives only for this session; the console command changes it and nothing saves it.
        /// </summary>
        public static bool Enabled = true;
        public static int Radius = 30;
        /// <summary>
        /// Sweep reads at most this many blocks per frame. Example: radius 30 gives a 61 × 17 × 61
        /// box, or 63,257 blocks, so one sweep takes about 32 frames.
        /// </summary>
        const int BudgetPerFrame = 2000;
        /// <summary>
        /// Upper limit on stored targets; Sweep skips further matches once it is reached.
        /// </summary>
        const int FoundCap = 128;
        const float SweepPause = 2f;
        /// <summary>
        /// Half-height of the search box in blocks, used by both Sweep and Probe.
        /// </summary>
        const int Vertical = 8;
        /// <summary>
        /// The large negative value makes the first update run Look at once; OnWorldShuttingDown
        /// resets it for the same reason.
        /// </summary>
        static float _nextLook = -999f;

        static EntityPlayerLocal _player;
        static GameObject _anchor, _go;
        static Renderer[] _rs;
        static Color[] _rsBase;
        static TrailRenderer _trail;
        static readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        static readonly int TintId = Shader.PropertyToID("_TintColor"), ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Chosen once per session; it offsets the bob and the flicker waves.
        /// </summary>
        static readonly float _phase = UnityEngine.Random.Range(0f, 6.28f);
        static float _nextStep;
        static bool _pending;       // летит к растению, сбор - по _actAt
        static float _actAt;
        static Vector3i _target;
        /// <summary>
        /// Set by Harvest when the first stack has no room; the wisp then stays shown and Drive
        /// checks again.
        /// </summary>
        static bool _full;
        static bool _shown;         // огонёк в сцене
        static bool _leaving;       // растворяется после сбора
        /// <summary>длительность появления/исчезания огонька, сек; 0 - резко</summary>
        public static float Fade = 0.25f;
        static float _fadeK = 1f;   // 0..1, множитель цвета
        static ItemStack _waitingStack;    // что не влезло; огонёк ждёт, пока освободится место
        static GameRandom _rnd;
        /// <summary>
        /// Origin.position as of the last anchor placement; Rebase compares against it.
        /// </summary>
        static Vector3 _originSeen;

        /// <summary>
        /// Sweep cursor and box bounds; x advances fastest, then y, then z.
        /// </summary>
        static Vector3i _cur, _min, _max;
        static bool _sweeping;
        static float _nextSweep;
        static readonly List<Vector3i> _found = new List<Vector3i>(FoundCap);

        /// <summary>
        /// Created lazily on first use, then reused for every drop roll and seed rotation.
        /// </summary>
        static GameRandom Rnd { get { return _rnd ?? (_rnd = GameRandomManager.Instance.CreateGameRandom()); } }

        public static void Init()
        {
            ModEvents.UnityUpdate.RegisterHandler(OnUnityUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
        }

        /// <summary>
        /// Clearing _maskFor makes the next Look reload the mask from the player of the new world.
        /// </summary>
        public static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData _data)
        {
            Despawn();
            _player = null;
            _maskFor = null;
            _sweeping = false;
            _nextLook = -999f;
        }

        /// <summary>
        /// Look runs first so that _player is current before Drive uses it. When disabled, the wisp
        /// is destroyed only if it exists.
        /// </summary>
        public static void OnUnityUpdate(ref ModEvents.SUnityUpdateData _data)
        {
            if (!Enabled) { if (_anchor != null) Despawn(); return; }
            World world = GameManager.Instance?.World;
            if (world == null) return;
            if (Time.time >= _nextLook) { _nextLook = Time.time + 0.5f; Look(world); }
            if (_shown) { Rebase(); VisualTick(Time.deltaTime); }
            Drive(world);
        }

        /// <summary>раз в 0.5 с: нужен ли огонёк - браслет с модом у игрока; прилив Cinerarium его убирает</summary>
        static void Look(World _world)
        {
            EntityPlayerLocal pl = _world.GetPrimaryPlayer();
            // The mask is reloaded only when the primary player object changes, not on every
            // check.
            if (pl != null && pl != _maskFor) { _maskFor = pl; LoadMask(pl); }
            // Despawn also sets _player to null, which stops Drive until a later Look passes these
            // checks.
            if (pl == null || pl.IsDead() || !HasModdedBracelet(pl) || CinerariumLoad.Tide) { Despawn(); return; }
            _player = pl;
        }
        /// <summary>браслет с модом ищется в рюкзаке и в инвентаре</summary>
        static bool HasModdedBracelet(EntityPlayerLocal _pl)
        {
            return HasMod(_pl.bag?.ItemGrid) || HasMod(_pl.inventory?.ItemGrid);
        }
        /// <summary>
        /// Returns true at the first bracelet stack that has the mod in any modification slot;
        /// other items and empty slots are skipped.
        /// </summary>
        static bool HasMod(ItemStackGrid _grid)
        {
            if (_grid == null) return false;
            for (int i = 0; i < _grid.Length; i++)
            {
                ItemStack s = _grid.GetItem(i);
                if (s == null || s.IsEmpty()) continue;
                ItemValue iv = s.itemValue;
                if (iv.ItemClass == null || iv.ItemClass.Name != BraceletName) continue;
                for (int m = 0; m < iv.ModificationCount; m++)
                {
                    ItemValue mod = iv.GetModification(m);
                    if (mod != null && mod.ItemClass != null && mod.ItemClass.Name == ModName) return true;
                }
            }
            return false;
        }
        /// <summary>есть ли у игрока браслет с модом травника</summary>
        public static bool HasHerb(EntityPlayerLocal _pl) { return _pl != null && HasModdedBracelet(_pl); }

        /// <summary>огонёк = клон префаба огонька оссуария; исходные цвета материалов запоминаются для затухания.</summary>
        static bool SpawnAt(Vector3 _hoverScene)
        {
            // Without the prefab this returns false, and BeginWork then waits 5 s before the next
            // try.
            GameObject prefab = OssuaryGlow.WispPrefab();
            if (prefab == null) { Debug.LogWarning("[NecromancerTome] Herbalist: префаб огонька не загрузился - огонька не будет"); return false; }
            // The plain anchor carries the scene position and is what Rebase shifts; the clone
            // sits under it so VisualTick can bob it through its local position alone.
            _anchor = new GameObject("NecroHerbalistWisp");
            _originSeen = Origin.position;
            _anchor.transform.position = _hoverScene;
            _go = UnityEngine.Object.Instantiate(prefab, _anchor.transform, false);
            _go.name = "NecroHerbalistWisp";
            _go.transform.localPosition = Vector3.zero;
            _trail = _go.GetComponent<TrailRenderer>();
            _rs = _go.GetComponentsInChildren<Renderer>(true);
            _rsBase = new Color[_rs.Length];
            for (int i = 0; i < _rs.Length; i++)
            {
                Material m = _rs[i].sharedMaterial;
                // _TintColor is preferred over _Color; a material with neither, or a missing
                // material, counts as white.
                _rsBase[i] = m == null ? Color.white : m.HasProperty(TintId) ? m.GetColor(TintId) : m.HasProperty(ColorId) ? m.GetColor(ColorId) : Color.white;
            }
            // Stays hidden until Show places it over the target.
            _go.SetActive(false);
            Debug.Log("[NecromancerTome] Herbalist: огонёк готов (префаб оссуария)");
            return true;
        }

        /// <summary>
        /// Destroying the anchor also destroys the clone under it. Every work flag goes back to
        /// idle, so the next BeginWork spawns a new wisp.
        /// </summary>
        public static void Despawn()
        {
            if (_anchor != null) UnityEngine.Object.Destroy(_anchor);
            _anchor = null;
            _go = null;
            _rs = null;
            _rsBase = null;
            _trail = null;
            _player = null;
            _pending = false;
            _full = false;
            _waitingStack = null;
            _shown = false;
            _leaving = false;
            _fadeK = 1f;
            _sweeping = false;
            _found.Clear();
        }

        /// <summary>движок сдвигает начало координат сцены - якорь сдвигается вместе с ним, иначе огонёк отстаёт</summary>
        static void Rebase()
        {
            // Example: the origin moves from x = 0 to x = 100, so the anchor moves by −100 in x
            // and keeps its world position.
            if (Origin.position == _originSeen) return;
            _anchor.transform.position += _originSeen - Origin.position;
            _originSeen = Origin.position;
        }

        static void Show()
        {
            // Origin is captured here so that Rebase measures later shifts from this placement.
            _anchor.transform.position = HoverScene(_target);
            _originSeen = Origin.position;
            if (_trail != null) _trail.Clear();   // хвост со старого места не рисуем
            _go.SetActive(true);
            _shown = true;
            _leaving = false;
            _fadeK = Fade > 0f ? 0f : 1f;    // с проявлением - с нуля
            VisualTick(0f);
        }

        static Vector3 HoverScene(Vector3i _at)
        {
            // Scene position = world block position − scene origin, raised by Hover.
            return World.blockToTransformPos(_at) - Origin.position + Vector3.up * Hover;
        }

        /// <summary>затухание/появление и покачивание огонька; _dt - время кадра</summary>
        static void VisualTick(float _dt)
        {
            // Bob of ±0.06 at 4.5 rad/s, phase-shifted by _phase.
            _go.transform.localPosition = new Vector3(0f, 0.06f * Mathf.Sin(Time.time * 4.5f + _phase), 0f);
            float target = _leaving ? 0f : 1f, a;
            // With Fade ≤ 0, _fadeK is left as it is and the target value is used directly, so a
            // leaving wisp reaches FinishLeave in the same tick.
            if (Fade <= 0f) a = target;
            else
            {
                // Linear ramp. Example: Fade 0.25 and a 0.02 s frame give a step of 0.08, so a
                // full fade takes about 13 frames.
                float step = _dt / Fade;
                a = _leaving ? Mathf.Max(0f, _fadeK - step) : Mathf.Min(1f, _fadeK + step);
                _fadeK = a;
            }
            // A flicker of 0.15 is added on top of a 0.85 base. The peak can reach 1.0
            // times the material's starting colour, scaled by the fade factor.
            Alpha(a * (0.85f + 0.15f * Mathf.Sin(Time.time * 12f + _phase)));
            if (_leaving && a <= 0f) FinishLeave();
        }

        /// <summary>свечение - через цвет материала в MaterialPropertyBlock: исходный цвет, умноженный на _k</summary>
        static void Alpha(float _k)
        {
            // Per-renderer property blocks change only this clone's colours and leave the shared
            // materials untouched; renderers without a material are skipped.
            for (int i = 0; i < _rs.Length; i++)
            {
                Material m = _rs[i].sharedMaterial;
                if (m == null) continue;
                Color c = _rsBase[i] * _k;
                _rs[i].GetPropertyBlock(_mpb);
                if (m.HasProperty(TintId)) _mpb.SetColor(TintId, c);
                if (m.HasProperty(ColorId)) _mpb.SetColor(ColorId, c);
                _rs[i].SetPropertyBlock(_mpb);
            }
        }

        /// <summary>конец растворения - спрятать и ставить паузу перед следующим огоньком</summary>
        static void FinishLeave()
        {
            // The anchor stays, so the next BeginWork reuses it and skips the spawn.
            _go.SetActive(false);
            _shown = false;
            _nextStep = Time.time + StepPause;
        }

        /// <summary>каждый кадр: порция обхода; затем сбор при долёте или ожидание места; иначе выбор новой цели.</summary>
        static void Drive(World _world)
        {
            // _player is set only by Look, so a player that fails its checks stops all work.
            if (_player == null) return;
            // The sweep keeps running while the wisp is busy, so targets are ready when it
            // finishes.
            Sweep(_world, BudgetPerFrame);
            if (_shown)
            {
                // над растением: сбор - по _actAt, затем огонёк растворяется
                if (_pending && Time.time >= _actAt) { _pending = false; Harvest(_world, _target); if (!_full) _leaving = true; }
                else if (_full && Time.time >= _nextStep) // ждёт место в рюкзаке/инвентаре
                {
                    _nextStep = Time.time + 0.5f;
                    // Rechecks only the saved _waitingStack stack, at most every 0.5 s. Harvest then runs
                    // again from scratch and may roll a different amount.
                    if (_waitingStack != null && RoomFor(_waitingStack)) { _full = false; Debug.Log("[NecromancerTome] Herbalist: место появилось - огонёк собирает"); Harvest(_world, _target); if (!_full) _leaving = true; }
                }
                return;
            }
            // Waits StepPause after a fade-out, or 0.5 s after finding no target.
            if (Time.time < _nextStep) return;
            Vector3i? it = Pick(_world);
            if (it == null) { _nextStep = Time.time + 0.5f; return; } // целей нет - проверить позже
            BeginWork(it.Value);
        }

        /// <summary>начать облёт и сбор растения: при первом разе создаётся якорь огонька.</summary>
        static void BeginWork(Vector3i _at)
        {
            // Spawns on first use. Example: with Fade 0.25 the harvest happens 0.75 s after Show,
            // once the fade-in and GatherSeconds have passed; a negative Fade adds nothing.
            _target = _at;
            if (_anchor == null && !SpawnAt(HoverScene(_at))) { _nextStep = Time.time + 5f; return; }
            Show();
            _pending = true;
            _actAt = Time.time + (Fade > 0f ? Fade : 0f) + GatherSeconds;
        }

        // ---------------------------------------------------------------- поиск и сбор

        /// <summary>обход куба вокруг игрока порциями не более _budget блоков за кадр; подходящие растения копятся в _found</summary>
        static void Sweep(World _world, int _budget)
        {
            // Starting a new sweep clears _found, so Pick only sees the targets this sweep has
            // reached so far.
            if (!_sweeping)
            {
                if (Time.time < _nextSweep || _player == null) return;
                Vector3 p = _player.GetPosition();
                Vector3i c = new Vector3i(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z));
                _min = new Vector3i(c.x - Radius, c.y - Vertical, c.z - Radius);
                _max = new Vector3i(c.x + Radius, c.y + Vertical, c.z + Radius);
                _cur = _min;
                _found.Clear();
                _sweeping = true;
            }
            // Distance is measured from the player's position at each call, not from the sweep
            // centre.
            Vector3 from = _player.GetPosition();
            // The trader-area lookup runs only when trader areas are enabled.
            bool traderAreasOn = World.SandboxUseTraderArea != TraderAreaStates.None;
            while (_budget-- > 0)
            {
                BlockValue bv = _world.GetBlock(_cur);
                Block b = bv.Block;
                int cat;
                // A block is added only if its category is in Mask, its material is destroyable or
                // absent, it lies outside trader areas, it is at least 3 blocks away (squared
                // distance 9) and the cap is not reached.
                if (!bv.isair && b != null && BlockCat.TryGetValue(b.GetBlockName(), out cat) && (Mask & cat) != 0 && (b.blockMaterial == null || b.blockMaterial.CanDestroy) && (!traderAreasOn || !_world.IsWithinTraderArea(_cur)) && ((World.blockToTransformPos(_cur) - from).sqrMagnitude >= 9f) && _found.Count < FoundCap) _found.Add(_cur);
                // Advances the cursor like an odometer; wrapping past the last z ends the sweep
                // and schedules the next one after SweepPause.
                if (++_cur.x > _max.x) { _cur.x = _min.x; if (++_cur.y > _max.y) { _cur.y = _min.y; if (++_cur.z > _max.z) { _sweeping = false; _nextSweep = Time.time + SweepPause; return; } } }
            }
        }

        /// <summary>ближайшее из найденных растений; исчезнувшие и слишком близкие выбрасываются</summary>
        static Vector3i? Pick(World _world)
        {
            // Walks backwards so that RemoveAt does not skip entries. It drops blocks that changed
            // or left the mask, and blocks now within 3 blocks, and returns the entry nearest the
            // player, or null.
            Vector3 from = _player.GetPosition();
            float best = float.MaxValue;
            Vector3i? res = null;
            for (int i = _found.Count - 1; i >= 0; i--)
            {
                Vector3i p = _found[i];
                BlockValue bv = _world.GetBlock(p);
                int cat;
                if (bv.isair || bv.Block == null || !BlockCat.TryGetValue(bv.Block.GetBlockName(), out cat) || (Mask & cat) == 0) { _found.RemoveAt(i); continue; }
                float d = (World.blockToTransformPos(p) - from).sqrMagnitude;
                if (d < 9f) { _found.RemoveAt(i); continue; }   // ближе 3 блоков к игроку - не цель
                if (d < best) { best = d; res = p; }
            }
            return res;
        }

        /// <summary>сбор: урожай в рюкзак/инвентарь (иначе на землю), блок убирается, одно семя сажается снова</summary>
        static void Harvest(World _world, Vector3i _p)
        {
            // The block is checked again because it may have changed since Pick chose it.
            BlockValue bv = _world.GetBlock(_p);
            Block b = bv.Block;
            int cat;
            if (bv.isair || b == null || !BlockCat.TryGetValue(b.GetBlockName(), out cat) || (Mask & cat) == 0) return;
            List<Block.SItemDropProb> list;
            // A block with no harvest drops is left as it is.
            if (!b.itemsToDrop.TryGetValue(EnumDropEvent.Harvest, out list) || list.Count == 0) return;
            var stacks = new List<ItemStack>();
            BlockValue sprout = BlockValue.Air;
            foreach (Block.SItemDropProb s in list)
            {
                ItemValue iv = ItemClass.GetItem(s.name, false);
                if (iv == null || iv.type == ItemValue.None.type) continue;
                BlockValue seed;
                bool haveSeed = IsSeed(iv, out seed);
                // Drops tagged Bonus or bonus always pass; other drops with prob below 1 are
                // rolled against RandomFloat.
                if (!(s.tag != null && (s.tag.Contains("Bonus") || s.tag.Contains("bonus"))) && s.prob < 1f && Rnd.RandomFloat > s.prob) continue;
                int count = Rnd.RandomRange(s.minCount, s.maxCount + 1);
                // Example: a count of 3 with a modifier of 1.5 gives 4.5, which RoundToInt turns
                // into 4.
                count = Mathf.RoundToInt(count * (haveSeed ? (float)XUiM_Recipes.SeedDropOutputModifier : (float)XUiM_Recipes.CropOutputModifier));
                // The first seed drop with a count above zero gives up one unit for replanting.
                // Example: 2 seeds give 1 to the player and 1 planted; 1 seed gives none to the
                // player.
                if (haveSeed && sprout.isair && count > 0) { sprout = seed; count--; }   // одно семя на посадку
                if (count > 0) stacks.Add(new ItemStack(iv, count));
            }
            // With nothing to hand over, the block is not touched.
            if (stacks.Count == 0) return;
            // место проверяется до сбора: если первый стак некуда положить, огонёк ждёт
            if (!RoomFor(stacks[0]))
            {
                // Drive later checks only this clone, so the other stacks are not checked here;
                // any that do not fit are dropped on the ground below.
                _waitingStack = stacks[0].Clone();
                _full = true;
                Hint();
                Debug.Log("[NecromancerTome] Herbalist: некуда класть - огонёк ждёт места");
                return;
            }
            // The block is cleared first, then the seed's growing block is placed with a random
            // rotation.
            _world.SetBlockRPC(_p, BlockValue.Air);
            if (!sprout.isair)
            {
                sprout.rotation = (byte)Rnd.RandomRange(0, 4);
                _world.SetBlockRPC(_p, sprout);
            }
            // Tries the bag, then the inventory; anything left goes on the ground half a block
            // above the plant.
            foreach (ItemStack item in stacks)
                if (!(_player.bag != null && _player.bag.AddItem(item)) && !(_player.inventory != null && _player.inventory.AddItem(item)) && item.count > 0)
                    GameManager.Instance.ItemDropServer(item.Clone(), World.blockToTransformPos(_p) + Vector3.up * 0.5f, Vector3.zero, -1, 60f, false);
            Debug.Log("[NecromancerTome] Herbalist: собрал " + b.GetBlockName() + " в " + _p + (sprout.isair ? "" : ", посадил снова"));
        }

        /// <summary>
        /// An item counts as a seed only if it is a block whose block is BlockPlantGrowing; that
        /// block value is what gets planted.
        /// </summary>
        static bool IsSeed(ItemValue _iv, out BlockValue _bv) { _bv = BlockValue.Air; if (_iv == null || _iv.type == ItemValue.None.type || !_iv.ItemClass.IsBlock()) return false; _bv = _iv.ToBlockValue(false); return _bv.Block is BlockPlantGrowing; }

        static bool RoomFor(ItemStack _s) { return Fits(_player.bag?.ItemGrid, _s) || Fits(_player.inventory?.ItemGrid, _s); }
        /// <summary>
        /// True at the first empty slot, or at a same-type slot where CanStackPartly reports room.
        /// left is a copy, so _s.count stays unchanged.
        /// </summary>
        static bool Fits(ItemStackGrid _g, ItemStack _s)
        {
            if (_g == null) return false;
            for (int i = 0; i < _g.Length; i++)
            {
                ItemStack s = _g.GetItem(i);
                if (s == null || s.IsEmpty()) return true;                       // пустая ячейка
                int left = _s.count;
                if (s.itemValue.type == _s.itemValue.type && s.CanStackPartly(ref left)) return true; // а в занятую влезет часть
            }
            return false;
        }

        static void Hint()
        {
            // Shows the bag-full tooltip with the denied sound; nothing happens without a player.
            if (_player != null) GameManager.ShowTooltip(_player, Localization.Get(MsgBagFull, false), string.Empty, "ui_denied", null, false, false, 0f);
        }

        // ---------------------------------------------------------------- выбор растений (CVar игрока)

        static EntityPlayerLocal _maskFor;
        /// <summary>новый игрок - маска читается из CVar, по умолчанию только волокно</summary>
        static void LoadMask(EntityPlayerLocal _pl)
        {
            // Example: a stored value of 3 gives mask 2, which is mushroom only. An empty
            // selection is stored as 1. A stored value of 0 or less, or one beyond 15 bits, falls
            // back to fibers.
            if (_pl != null && _pl.Buffs != null && _pl.Buffs.HasCustomVar(MaskCVar))
            {
                int v = (int)_pl.Buffs.GetCustomVar(MaskCVar) - 1;
                Mask = v >= 0 && v < (1 << CatNames.Length) ? v : CatFibers;
            }
            else Mask = CatFibers;
        }
        /// <summary>маска хранится в CVar игрока со сдвигом +1</summary>
        public static void SaveMask(EntityPlayerLocal _pl)
        {
            if (_pl != null) _pl.Buffs?.SetCustomVar(MaskCVar, Mask + 1);
        }
        /// <summary>
        /// Flips bit _k, ignores an index out of range and saves the result to the current player.
        /// </summary>
        public static void ToggleCat(int _k)
        {
            if (_k < 0 || _k >= CatNames.Length) return;
            Mask ^= 1 << _k;
            SaveMask(GameManager.Instance?.World?.GetPrimaryPlayer());
        }
        static string[] _catItem;
        /// <summary>имя предмета урожая категории: первый не-блочный предмет из дропа её блока; кэшируется</summary>
        public static string CatItem(int _k)
        {
            if (_catItem == null)
            {
                _catItem = new string[CatNames.Length];
                for (int k = 0; k < CatNames.Length; k++)
                    foreach (string bName in k == 0 ? new string[] { "treeGrassMaster" } : new string[] { "planted" + Kinds[k - 1] + "3Harvest", "planted" + Kinds[k - 1] + "3HarvestPlayer" })
                    {
                        Block block = Block.GetBlockByName(bName, false);
                        List<Block.SItemDropProb> drops;
                        if (block == null || !block.itemsToDrop.TryGetValue(EnumDropEvent.Harvest, out drops)) continue;
                        foreach (Block.SItemDropProb drop in drops)
                        {
                            ItemValue dropItem = ItemClass.GetItem(drop.name, false);
                            if (dropItem != null && dropItem.type != ItemValue.None.type && dropItem.ItemClass != null && !dropItem.ItemClass.IsBlock()) { _catItem[k] = drop.name; break; }
                        }
                        if (_catItem[k] != null) break;
                    }
            }
            // An index outside the range gives null.
            return _k >= 0 && _k < _catItem.Length ? _catItem[_k] : null;
        }
        /// <summary>иконка категории - иконка её урожая</summary>
        public static string CatIcon(int _k)
        {
            string nm = CatItem(_k);
            // Null when the category has no harvest item.
            return nm == null ? null : ItemClass.GetItem(nm, false).ItemClass.GetIconName();
        }
        public static string CatLabel(int _k)
        {
            string nm = CatItem(_k);
            // Falls back to the plain category name when no harvest item is known.
            return nm == null ? CatNames[_k] : ItemClass.GetItem(nm, false).ItemClass.GetLocalizedItemName();
        }

        public static string Status()
        {
            EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
            bool has = p != null && HasModdedBracelet(p);
            // The wisp state is: no object, hidden (sleeping), fading out, waiting for room, or
            // else gathering.
            return "necroherb: " + (Enabled ? "вкл" : "выкл") + ", радиус " + Radius + ", прилив " + (CinerariumLoad.Tide ? "да" : "нет") + ", мод у игрока " + (has ? "есть" : "нет") + ", огонёк " + (_go == null ? "нет" : !_shown ? "спит" : _leaving ? "растворяется" : _full ? "ждёт места" : "собирает") + ", целей " + _found.Count + "; собирает: " + MaskNames();
        }

        /// <summary>
        /// Lists the names of the set bits in bit order, or "ничего" for an empty mask.
        /// </summary>
        public static string MaskNames()
        {
            if (Mask == 0) return "ничего";
            var sb = new StringBuilder();
            for (int k = 0; k < CatNames.Length; k++)
                if ((Mask & (1 << k)) != 0) { if (sb.Length > 0) sb.Append(", "); sb.Append(CatNames[k]); }
            return sb.ToString();
        }

        /// <summary>диагностика из консоли: ближайшие выбранные растения вокруг игрока</summary>
        public static List<string> Probe(int _r)
        {
            var lines = new List<string>();
            World world = GameManager.Instance?.World;
            EntityPlayerLocal pl = world?.GetPrimaryPlayer();
            if (world == null || pl == null) { lines.Add("игрока нет"); return lines; }
            Vector3 p = pl.GetPosition();
            Vector3i c = new Vector3i(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z));
            var hits = new List<(float, string)>();
            for (int x = c.x - _r; x <= c.x + _r; x++)
                for (int y = c.y - Vertical; y <= c.y + Vertical; y++)
                    for (int z = c.z - _r; z <= c.z + _r; z++)
                    {
                        Vector3i at = new Vector3i(x, y, z);
                        BlockValue bv = world.GetBlock(at);
                        int cat;
                        if (bv.isair || bv.Block == null || !BlockCat.TryGetValue(bv.Block.GetBlockName(), out cat) || (Mask & cat) == 0) continue;
                        Vector3 d = World.blockToTransformPos(at);
                        hits.Add(((d - p).magnitude, bv.Block.GetBlockName() + " " + at));
                    }
            hits.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            for (int i = 0; i < hits.Count && i < 8; i++) lines.Add(hits[i].Item2 + " - " + hits[i].Item1.ToString("0.#") + " м");
            if (lines.Count == 0) lines.Add("в радиусе " + _r + " ничего из выбранного");
            return lines;
        }
    }

    /// <summary>necroherb - on/off, радиус, выбранные растения, огонёк, состояние, проба</summary>
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroHerb : ConsoleCmdAbstract
    {
        /// <summary>
        /// Runs on the client, because the wisp state belongs to the local player.
        /// </summary>
        public override bool IsExecuteOnClient { get { return true; } }
        public override bool AllowedInMainMenu { get { return false; } }
        public override string[] getCommands() { return new string[] { "necroherb" }; }
        public override string getDescription() { return "Necromancer's Tome: the bracelet's herbalist wisp - on/off, search radius, plant selection, fade."; }
        public override string getHelp() { return "Использование:\n  necroherb - состояние\n  necroherb on|off - выключатель на эту сессию\n  necroherb radius <8-64> - радиус поиска, блоков\n  necroherb fade <0-2> - плавность появления и исчезания огонька, секунд (0 - мгновенно)\n  necroherb cat <имя> - переключить растение: fibers, mushroom, yucca, cotton, coffee, goldenrod,\n      aloe, blueberry, potato, chrysanthemum, corn, gracecorn, hop, snowberry, pumpkin; all|none\n  necroherb probe - ближайшие выбранные растения вокруг игрока"; }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // No arguments means status; the subcommand is lowercased.
            string sub = _params.Count > 0 ? _params[0].ToLower() : "status";
            if (sub == "status") { SdtdConsole.Instance.Output(HerbalistSpirit.Status()); return; }
            if (sub == "on" || sub == "off")
            {
                HerbalistSpirit.Enabled = sub == "on";
                if (!HerbalistSpirit.Enabled) HerbalistSpirit.Despawn();
                SdtdConsole.Instance.Output("necroherb: " + (HerbalistSpirit.Enabled ? "включён" : "выключен (до перезапуска)"));
                return;
            }
            if (sub == "radius")
            {
                int radius;
                // A missing or non-numeric value leaves the radius unchanged and prints the
                // current one; other values are clamped to 8–64.
                if (_params.Count > 1 && int.TryParse(_params[1], out radius)) HerbalistSpirit.Radius = Mathf.Clamp(radius, 8, 64);
                SdtdConsole.Instance.Output("necroherb: радиус поиска " + HerbalistSpirit.Radius + " блоков");
                return;
            }
            if (sub == "fade")
            {
                float fade;
                // Invariant culture makes "0.5" parse the same on any locale; the result is
                // clamped to 0–2 s.
                if (_params.Count > 1 && float.TryParse(_params[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fade)) HerbalistSpirit.Fade = Mathf.Clamp(fade, 0f, 2f);
                SdtdConsole.Instance.Output("necroherb: плавность появления/исчезания " + HerbalistSpirit.Fade.ToString("0.#") + " с (0 - мгновенно)");
                return;
            }
            if (sub == "cat")
            {
                if (_params.Count > 1)
                {
                    string catName = _params[1].ToLower();
                    // With 15 categories, "all" sets (1 << 15) − 1 = 32767.
                    if (catName == "all") HerbalistSpirit.Mask = (1 << HerbalistSpirit.CatNames.Length) - 1;
                    else if (catName == "none") HerbalistSpirit.Mask = 0;
                    else
                    {
                        int k = System.Array.IndexOf(HerbalistSpirit.CatNames, catName);
                        if (k < 0) { SdtdConsole.Instance.Output("necroherb: нет такой категории: " + _params[1] + " (см. help necroherb)"); return; }
                        HerbalistSpirit.Mask ^= 1 << k;
                    }
                }
                // Runs even when no name is given, so "cat" alone saves the mask again and prints
                // it.
                HerbalistSpirit.SaveMask(GameManager.Instance?.World?.GetPrimaryPlayer());
                SdtdConsole.Instance.Output("necroherb: собирает: " + HerbalistSpirit.MaskNames());
                return;
            }
            if (sub == "probe")
            {
                // Uses a fixed radius of 12 blocks.
                foreach (string line in HerbalistSpirit.Probe(12)) SdtdConsole.Instance.Output("  " + line);
                return;
            }
            SdtdConsole.Instance.Output("necroherb: неизвестная подкоманда, см. help necroherb");
        }
    }
}
