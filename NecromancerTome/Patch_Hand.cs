/*
 * Drives the necromancer's hand "holds": an empty-hand mode chosen from the item radial menu that
 * turns melee swings into spells. HandHolds keeps the chosen hold and other static state. Update
 * runs per frame to switch hand-pose presets and fire a delayed possession shot. Current decides
 * the effective mode from the held item and the other game modes. Four Harmony patches connect
 * this to the game. The radial patches make the hand item offer a three-entry menu. The melee
 * patch swallows hand swings and calls Cast. The crosshair patch tints the crosshair red while a
 * valid target is aimed at.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    public static class HandHolds
    {
        public const string HandItem = "meleeHandPlayer";

        /// <summary>
        /// Mode ids; None, Deny and PifPaf double as radial entry indices, while Thread is never
        /// chosen by the menu and comes only from Current.
        /// </summary>
        public const int None = 0;
        public const int Deny = 1;
        public const int PifPaf = 2;
        public const int Thread = 3;

        /// <summary>
        /// Seconds a thread tool must be held in first person before Current reports Thread.
        /// </summary>
        private const float ThreadDelay = 0.6f;

        public const float DenyRange = 25f;
        public const float DenyConeDeg = 12f;
        public const float DenyFarDistance = 40f;
        public const float DenyMaxSeconds = 25f;
        public const float DenySpeed = 2.2f;

        public const float Cooldown = 0.6f;

        public const string DenySound = "snakeattack";
        public const string PifPafFailSound = "glassdestroy";
        public const string PifPafPossessSound = "lockpick_success";

        /// <summary>
        /// Hold chosen in the radial; it only takes effect while the hand item is held.
        /// </summary>
        public static int Hold;
        private static float _nextCast;
        /// <summary>
        /// Last mode whose pose preset was applied; -1 differs from every mode id, so the first
        /// Update applies one.
        /// </summary>
        private static int _applied = -1;
        private static int _playerId = -1;
        private static EntityAlive _pifPafVictim;
        /// <summary>
        /// Game time at which the pending pif-paf shot fires; -1 means none is pending.
        /// </summary>
        private static float _pifPafAt = -1f;
        private static readonly FastTags<TagGroup.Global> ZombieTag = FastTags<TagGroup.Global>.Parse("zombie");
        private static readonly FastTags<TagGroup.Global> FlyerTag = FastTags<TagGroup.Global>.Parse("vulture");
        /// <summary>
        /// Frame number of the cached _target, so the target search runs at most once per frame
        /// however many callers ask.
        /// </summary>
        private static int _targetFrame = -1;
        private static EntityAlive _target;
        /// <summary>
        /// Time the thread tool became eligible, or -1 when the timer is reset.
        /// </summary>
        private static float _threadSince = -1f;

        public static bool IsHand(ItemClass _item)
        {
            return _item != null && _item.Name == HandItem;
        }

        /// <summary>
        /// Has a side effect: it starts or clears the thread timer, so it is called every frame
        /// from Update as well as from the patches.
        /// </summary>
        public static int Current(EntityPlayerLocal _player)
        {
            if (_player != null && CinerariumThreads.IsThreadToolName(_player.inventory?.holdingItem?.Name))
            {
                if ((_player.emodel as EModelSDCS)?.IsFPV == true && !SnakeMode.Active && !MindPalace.Active
                    && !Possession.Active && !_player.IsDead())
                {
                    // Example: eligible first at t=10.0, Thread is returned from t=10.6 on, unless
                    // the hand is mid-switch.
                    if (_threadSince < 0f) _threadSince = Time.time;
                    if (Time.time - _threadSince >= ThreadDelay && _player.Hand?.isSwitching != true) return Thread;
                    return None;
                }
            }
            // Any other state resets the timer, so leaving first person restarts the 0.6 s delay.
            _threadSince = -1f;
            if (_player == null || _player.Buffs == null || !IsHand(_player.inventory?.holdingItem)
                || SnakeMode.Active || MindPalace.Active || Possession.Active || _player.IsDead())
                return None;
            return Hold;
        }

        public static void Update()
        {
            EntityPlayerLocal _player = GameManager.Instance?.World?.GetPrimaryPlayer();
            int _id = _player != null ? _player.entityId : -1;
            // A changed or vanished player clears all per-player state and poses, and skips this
            // frame's work.
            if (_id != _playerId)
            {
                _playerId = _id;
                Hold = None;
                _applied = None;
                _target = null;
                _targetFrame = -1;
                _pifPafVictim = null;
                _pifPafAt = -1f;
                HandPose.ResetAll();
                return;
            }
            // Fires the shot queued by Cast once its delay has passed.
            if (_pifPafAt >= 0f && Time.time >= _pifPafAt)
                PifPafShot(_player);
            int _mode = Current(_player);
            // Pose presets are applied only on a mode change, not every frame.
            if (_mode == _applied) return;
            _applied = _mode;
            if (_mode == Deny) HandPose.PresetDeny();
            else if (_mode == PifPaf) HandPose.PresetPifPaf();
            else if (_mode == Thread) HandPose.PresetThread();
            else
            {
                HandPose.Enabled = false;
                HandPose.KnifeToLeft = false;
            }
        }

        /// <summary>
        /// Clears the pending shot before any check, so each queued shot runs at most once. It is
        /// dropped silently if the mode has left PifPaf during the delay.
        /// </summary>
        private static void PifPafShot(EntityPlayerLocal _player)
        {
            EntityAlive _victim = _pifPafVictim;
            _pifPafVictim = null;
            _pifPafAt = -1f;
            if (Current(_player) != PifPaf) return;
            // Failure covers no target, a dead target, an unpossessable one, or Enter returning
            // false; all give the fail sound.
            if (_victim != null && !_victim.IsDead() && Possession.CanPossess(_victim) && Possession.Enter(_player, _victim))
            {
                _player.PlayOneShot(PifPafPossessSound);
                return;
            }
            _player.PlayOneShot(PifPafFailSound);
            Debug.Log("[NecromancerTome] HandHolds: пиф-паф - "
                + (_victim == null ? "в прицеле нет зомби" : _victim.EntityName + " не гуманоид"));
        }

        public static void OnRadialCommand(XUiC_Radial _sender, int _commandIndex, XUiC_Radial.RadialContextAbs _context)
        {
            // Only indices 0 to 2 are accepted, so Thread can never be stored as Hold.
            if (_commandIndex >= None && _commandIndex <= PifPaf) Hold = _commandIndex;
        }

        public static void Cast(EntityPlayerLocal _player, int _hold)
        {
            // The cooldown is shared by all holds and is set before any further check, so a
            // refused cast (blood tide or remote world) still costs 0.6 s.
            if (Time.time < _nextCast) return;
            _nextCast = Time.time + Cooldown;
            if (_hold == PifPaf)
            {
                HandPose.Jab();
                // The target is captured at the jab; the possession is resolved 0.125 s later in
                // Update.
                _pifPafVictim = Target(_player);
                _pifPafAt = Time.time + 0.125f;
                return;
            }
            HandPose.Jab();
            _player.PlayOneShot(DenySound);
            World _world = _player.world;
            if (SnakeMode.IsBloodTide())
            {
                SnakeMode.BloodTideHint(_player);
                return;
            }
            if (_world.IsRemote())
            {
                GameManager.ShowTooltip(_player, "necroMpUnavailable");
                return;
            }
            EntityAlive _victim = Target(_player);
            if (_victim != null)
            {
                // Vultures are made to drop the player as target instead of being scared away.
                if (_victim.HasAnyTags(FlyerTag))
                {
                    NecroFleeSnakeTask.ForgetNow(_victim, _player);
                    Debug.Log("[NecromancerTome] HandHolds: стервятник " + _victim.entityId + " отрицание - потерял цель");
                    return;
                }
                NecroFleeSnakeTask.ScareFrom(_victim, _player, DenyRange, DenySpeed, DenyFarDistance);
            }
        }

        public static bool IsZombie(EntityAlive _e)
        {
            return _e != null && _e.HasAnyTags(ZombieTag);
        }

        public static EntityAlive Target(EntityPlayerLocal _player)
        {
            // Cached per frame: the crosshair patch and Cast can ask in the same frame without
            // rescanning the world.
            if (_targetFrame != Time.frameCount)
            {
                _targetFrame = Time.frameCount;
                _target = FindTarget(_player.world, _player);
            }
            return _target;
        }

        private static bool Visible(Vector3 _eye, Vector3 _to)
        {
            Vector3 _dir = _to - _eye;
            // The ray starts from the eye converted back by Origin.position and stops 0.3 short of
            // the chest point; any hit on the given layers before that counts as blocked.
            return !Physics.Raycast(_eye - Origin.position, _dir.normalized, _dir.magnitude - 0.3f, 1073807360,
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Picks the living zombie-tagged entity whose chest is within 25 units and closest in
        /// angle to the camera forward, inside a 12 degree cone. Example: zombies at 5 and 8
        /// degrees give the 5 degree one, whatever their distances.
        /// </summary>
        private static EntityAlive FindTarget(World _world, EntityPlayerLocal _player)
        {
            Transform _look = _player.cameraTransform;
            if (_look == null) return null;
            // Camera position plus Origin.position gives world coordinates comparable with entity
            // positions.
            Vector3 _eye = _look.position + Origin.position;
            Vector3 _fwd = _look.forward;
            EntityAlive _best = null;
            float _bestAngle = DenyConeDeg;
            for (int _i = 0; _i < _world.EntityAlives.Count; _i++)
            {
                EntityAlive _e = _world.EntityAlives[_i];
                if (_e == null || _e.IsDead() || !IsZombie(_e)) continue;
                Vector3 _to = _e.getChestPosition() - _eye;
                float _dist = _to.magnitude;
                if (_dist > DenyRange || _dist < 0.1f) continue;
                float _angle = Vector3.Angle(_fwd, _to);
                // The cheap angle test runs before the raycast, so only candidates better than the
                // current best are ray-checked.
                if (_angle >= _bestAngle || !Visible(_eye, _e.getChestPosition())) continue;
                _bestAngle = _angle;
                _best = _e;
            }
            return _best;
        }
    }

    [HarmonyPatch(typeof(ItemAction), "HasRadial")]
    public static class Patch_ItemAction_HasRadial_HandHolds
    {
        public static void Postfix(ItemAction __instance, ref bool __result)
        {
            // Forces a radial for the hand item only, and not while snake mode or the mind palace
            // is active.
            if (!__result && !SnakeMode.Active && !MindPalace.Active && HandHolds.IsHand(__instance.item))
                __result = true;
        }
    }

    [HarmonyPatch(typeof(ItemAction), "SetupRadial")]
    public static class Patch_ItemAction_SetupRadial_HandHolds
    {
        /// <summary>
        /// Returning false skips the game's own setup and replaces the radial with the three hold
        /// entries, highlighting the current one.
        /// </summary>
        public static bool Prefix(ItemAction __instance, XUiC_Radial _xuiRadialWindow, EntityPlayerLocal _epl)
        {
            if (!HandHolds.IsHand(__instance.item)) return true;
            int _hold = HandHolds.Hold;
            _xuiRadialWindow.ResetRadialEntries();
            _xuiRadialWindow.CreateRadialEntry(HandHolds.None, "ui_game_symbol_hand", "UIAtlas", "", Localization.Get("necroHoldNone"), _hold == HandHolds.None);
            _xuiRadialWindow.CreateRadialEntry(HandHolds.Deny, "ui_game_symbol_run", "UIAtlas", "", Localization.Get("necroHoldDeny"), _hold == HandHolds.Deny);
            _xuiRadialWindow.CreateRadialEntry(HandHolds.PifPaf, "ui_game_symbol_pistol", "UIAtlas", "", Localization.Get("necroHoldPifPaf"), _hold == HandHolds.PifPaf);
            _xuiRadialWindow.SetCommonData(GUI_2.UIUtils.GetButtonIconForAction(_epl.playerInput.Reload), HandHolds.OnRadialCommand,
                null, _hold, false, null);
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemActionDynamicMelee), "ExecuteAction")]
    public static class Patch_ItemActionDynamicMelee_ExecuteAction_HandHolds
    {
        public static bool Prefix(ItemActionData _actionData, bool _bReleased)
        {
            EntityPlayerLocal _player = _actionData?.invData?.holdingEntity as EntityPlayerLocal;
            if (_player == null) return true;
            int _hold = HandHolds.Current(_player);
            // Normal melee runs when no hold is in effect or the item is not the hand item.
            if (_hold == HandHolds.None || !HandHolds.IsHand(_actionData.invData.item)) return true;
            // Casts only on press of action 0; releases and other actions are swallowed too.
            if (!_bReleased && _actionData.indexInEntityOfAction == 0)
                HandHolds.Cast(_player, _hold);
            return false;
        }
    }

    [HarmonyPatch(typeof(EntityPlayerLocal), "guiDrawCrosshair")]
    public static class Patch_EntityPlayerLocal_guiDrawCrosshair_HandHolds
    {
        private static readonly Color Red = new Color(1f, 0.15f, 0.1f);

        /// <summary>
        /// Temporarily overwrites the shared crosshair color slot selected in preferences with red;
        /// __state carries the old color to Postfix. With PifPaf, red is shown only for a
        /// possessable target.
        /// </summary>
        public static void Prefix(EntityPlayerLocal __instance, out Color? __state)
        {
            __state = null;
            if (Possession.Active) return;
            int _hold = HandHolds.Current(__instance);
            EntityAlive _victim = _hold == HandHolds.None ? null : HandHolds.Target(__instance);
            if (_victim == null || (_hold == HandHolds.PifPaf && !Possession.CanPossess(_victim))) return;
            int _i = GamePrefs.GetInt(EnumGamePrefs.CrosshairColor);
            // An out-of-range preference index falls back to slot 0, matching Postfix so the same
            // slot is restored.
            if (_i < 0 || _i >= EntityPlayerLocal.crosshairColors.Count) _i = 0;
            __state = EntityPlayerLocal.crosshairColors[_i];
            EntityPlayerLocal.crosshairColors[_i] = Red;
        }

        public static void Postfix(Color? __state)
        {
            if (__state == null) return;
            int _i = GamePrefs.GetInt(EnumGamePrefs.CrosshairColor);
            if (_i < 0 || _i >= EntityPlayerLocal.crosshairColors.Count) _i = 0;
            EntityPlayerLocal.crosshairColors[_i] = __state.Value;
        }
    }
}
