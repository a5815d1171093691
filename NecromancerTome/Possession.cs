using HarmonyLib;
using System;
using UnityEngine;

namespace NecromancerTome
{
    // While possessed, the player camera's own input is skipped.
    [HarmonyPatch(typeof(vp_FPCamera), "UpdateInput")]
    public static class Patch_vpFPCamera_UpdateInput_Possession
    {
        public static bool Prefix() { return !Possession.Active; }
    }

    // The third-person camera update is skipped the same way.
    [HarmonyPatch(typeof(vp_FPCamera), "Update3rdPerson")]
    public static class Patch_vpFPCamera_Update3rdPerson_Possession
    {
        public static bool Prefix() { return !Possession.Active; }
    }

    [HarmonyPatch(typeof(EntityAlive), "IsAttackValid")]
    public static class Patch_EntityAlive_IsAttackValid_Possession
    {
        public static void Postfix(EntityAlive __instance, ref bool __result)
        {
            // A strike of the possessed body counts unless it is dead,
            // electrocuted, kneeling or prone.
            if (__result || !Possession.Striking || __instance != Possession.Zombie
                || __instance.IsDead() || __instance.Electrocuted)
                return;
            // Reached only when the original check refused, a possessed body is striking, and it
            // is alive and not electrocuted; the stun state alone then decides.
            var _stun = __instance.bodyDamage.CurrentStun;
            // Any stun other than kneel or prone lets the strike through, so a staggered body can
            // still attack.
            __result = _stun != EnumEntityStunType.Kneel && _stun != EnumEntityStunType.Prone;
        }
    }

    // While the possessed body strikes, its own playing attack animation does
    // not block the next attack.
    [HarmonyPatch(typeof(AvatarZombieController), "IsAnimationAttackPlaying")]
    public static class Patch_AvatarZombieController_IsAnimationAttackPlaying_Possession
    {
        public static void Postfix(AvatarZombieController __instance, ref bool __result)
        {
            // Only the possessed body's own controller is overridden; other zombies keep the
            // playing-attack block even during a strike.
            if (__result && Possession.Striking && Possession.Zombie != null
                && Possession.Zombie.emodel != null
                && Possession.Zombie.emodel.avatarController == __instance)
                __result = false;
        }
    }

    // Possessed or carried bodies run no AI tasks.
    [HarmonyPatch(typeof(EntityAlive), "updateTasks")]
    public static class Patch_EntityAlive_updateTasks_Possession
    {
        public static bool Prefix(EntityAlive __instance)
        {
            // Skipping the tasks keeps the AI from steering a body the player moves or one being
            // carried.
            return !Possession.IsPossessed(__instance) && !Possession.IsCarried(__instance);
        }
    }

    // A possessed vulture skips its tasks and flies by the possession's flight tick.
    [HarmonyPatch(typeof(EntityVulture), "updateTasks")]
    public static class Patch_EntityVulture_updateTasks_Possession
    {
        public static bool Prefix(EntityVulture __instance)
        {
            if (!Possession.IsPossessed(__instance))
                return true;
            // The vulture's flight comes from the possession tick every update while possessed,
            // since its own tasks never run.
            Possession.FlyTick(__instance);
            return false;
        }
    }

    // While scouting, the map opens centred on the possessed body.
    [HarmonyPatch(typeof(XUiC_MapArea), "OnOpen")]
    public static class Patch_XUiC_MapArea_OnOpen_Possession
    {
        public static void Postfix(XUiC_MapArea __instance)
        {
            if (Possession.Scouts && Possession.Zombie != null)
                __instance.PositionMapAt(Possession.Zombie.GetPosition());
        }
    }

    // While scouting, pressing the player icon centres on the possessed body.
    [HarmonyPatch(typeof(XUiC_MapArea), "onPlayerIconPressed")]
    public static class Patch_XUiC_MapArea_onPlayerIconPressed_Possession
    {
        public static bool Prefix(XUiC_MapArea __instance)
        {
            // Falls back to the normal player-centring unless scouting with a live body.
            if (!Possession.Scouts || Possession.Zombie == null)
                return true;
            __instance.PositionMapAt(Possession.Zombie.GetPosition());
            return false;
        }
    }

    // While a zoom is set, the player camera takes its field of view.
    [HarmonyPatch(typeof(EntityPlayerLocal), "LateUpdate")]
    public static class Patch_EntityPlayerLocal_LateUpdate_Possession
    {
        public static void Postfix(EntityPlayerLocal __instance)
        {
            // A zero or negative zoom leaves the camera's own field of view; the value is written
            // after the player's LateUpdate, so it wins that frame.
            if (Possession.ZoomFov > 0f && __instance == Possession.Player && __instance.playerCamera != null)
                __instance.playerCamera.fieldOfView = Possession.ZoomFov;
        }
    }

    // While possessed, the crosshair is drawn at the crosshair position with
    // the player's color, size and alpha settings.
    [HarmonyPatch(typeof(EntityPlayerLocal), "guiDrawCrosshair")]
    public static class Patch_EntityPlayerLocal_guiDrawCrosshair_Possession
    {
        public static bool Prefix(EntityPlayerLocal __instance, NGuiWdwInGameHUD _guiInGame, bool bModalWindowOpen)
        {
            if (!Possession.Active || __instance != Possession.Player)
                return true;
            // Returning false here draws nothing yet still suppresses the stock crosshair while
            // possessed.
            if (!_guiInGame.showCrosshair || Event.current.type != EventType.Repaint
                || __instance.IsDead() || !GamePrefs.GetBool(EnumGamePrefs.ShowCrosshair)
                || bModalWindowOpen || _guiInGame.CrosshairTexture == null)
                return false;
            int index = GamePrefs.GetInt(EnumGamePrefs.CrosshairColor);
            // An out-of-range color preference falls back to the first color instead of throwing.
            if (index < 0 || index >= EntityPlayerLocal.crosshairColors.Count)
                index = 0;
            Color crosshairColor = EntityPlayerLocal.crosshairColors[index];
            Vector2 crosshairPosition2D = __instance.GetCrosshairPosition2D();
            // GUI space is Y-down while the crosshair position is Y-up, so the Y is flipped.
            crosshairPosition2D.y = Screen.height - crosshairPosition2D.y;
            // Crosshair side is 5.9% of the screen height times the size preference, e.g. 1080 ×
            // 0.059 × 1 ≈ 63.7 pixels.
            float size = Screen.height * 0.059f * GamePrefs.GetFloat(EnumGamePrefs.CrosshairSize);
            Color prevColor = GUI.color;
            // The alpha comes from the scale preference, matching the player's own setting.
            GUI.color = new Color(crosshairColor.r, crosshairColor.g, crosshairColor.b, GamePrefs.GetFloat(EnumGamePrefs.CrosshairScale));
            GUI.DrawTexture(new Rect(crosshairPosition2D.x - size / 2f, crosshairPosition2D.y - size / 2f, size, size), _guiInGame.CrosshairTexture);
            // The previous GUI color is restored so later GUI draws are not tinted.
            GUI.color = prevColor;
            return false;
        }
    }

    // While possessed, the player's move controller only stops moving.
    [HarmonyPatch(typeof(PlayerMoveController), "Update")]
    public static class Patch_PlayerMoveController_Update_Possession
    {
        public static bool Prefix(PlayerMoveController __instance)
        {
            if (!Possession.Active)
                return true;
            // Stopping each frame keeps the player from drifting on input meant for the body.
            __instance.stopMoving();
            return false;
        }
    }

    // The live health and stamina bars register, so the possession HUD can
    // sit right beside them.
    [HarmonyPatch(typeof(XUiC_HUDStatBar), "Update")]
    public static class Patch_XUiC_HUDStatBar_Update_PossessionHud
    {
        public static void Postfix(XUiC_HUDStatBar __instance)
        {
            // Only health and stamina bars are kept; other stat bars pass by.
            if (__instance.statType == HUDStatTypes.Health || __instance.statType == HUDStatTypes.Stamina)
                PossessionHud.Remember(__instance);
        }
    }

    public class PossessionHud : MonoBehaviour
    {
        private const float Width = 420f;  // design pixels (1080 high)
        private const float Height = 16f;  // design pixels
        private const float Bottom = 150f; // design pixels from the screen bottom
        private static readonly Color Back = new Color(0f, 0f, 0f, 0.85f);
        private static readonly Color Fill = new Color(0.55f, 0.08f, 0.06f, 0.95f);
        private static readonly Color CdReady = new Color(0.75f, 0.62f, 0.95f, 0.95f);
        private static readonly Color CdCharging = new Color(0.35f, 0.3f, 0.45f, 0.95f);
        private static readonly Color CdActive = new Color(0.55f, 0.2f, 0.85f, 0.95f);
        private static readonly Color Danger = new Color(1f, 0.15f, 0.1f, 1f);
        private static GUIStyle _style;
        private static GUIStyle _dangerStyle;
        private static XUiC_HUDStatBar _healthBar;
        private static XUiC_HUDStatBar _staminaBar;
        private static Rect _healthRect;
        private static Rect _staminaRect;
        private static bool _healthKnown;
        private static bool _staminaKnown;
        private static readonly Possession.Cooldown[] _cd = new Possession.Cooldown[2];
        private static readonly string[] _cdText = new string[2];
        private static readonly int[] _cdSec = { -1, -1 };
        /// <summary>
        /// If the body's key switches between the right mouse button and E, the cached text is
        /// rebuilt even when the seconds stay the same.
        /// </summary>
        private static readonly bool[] _cdRmb = new bool[2]; // key flag the cached text was built with
        private static int _hpId = -1;
        private static int _hpCur = -1;
        private static int _hpMax = -1;
        private static string _hpText;

        public static void Remember(XUiC_HUDStatBar _bar)
        {
            if (_bar.statType == HUDStatTypes.Health) _healthBar = _bar;
            else if (_bar.statType == HUDStatTypes.Stamina) _staminaBar = _bar;
        }

        public static void Forget()
        {
            // Drops the bar references and cached texts so the next body starts fresh; resetting
            // the seconds to -1 forces every cooldown label to rebuild.
            _staminaBar = _healthBar = null;
            _healthKnown = _staminaKnown = false;
            _hpText = null;
            _hpId = -1;
            for (int i = 0; i < _cdText.Length; i++)
            {
                _cdText[i] = null;
                _cdSec[i] = -1;
            }
        }

        // The stat bar's span in GUI space (Y-down), known once its widget
        // has laid out; a bar that lost its widget is dropped for good.
        private static bool ScreenRect(ref XUiC_HUDStatBar _bar, ref Rect _rect, ref bool _known)
        {
            Transform _t = _bar?.ViewComponent?.UiTransform;
            if (_t == null)
            {
                _bar = null;
                // A destroyed widget clears the reference, so later passes return the last known
                // span without touching it.
                return _known; // keep the last known span
            }
            if (!_t.gameObject.activeInHierarchy)
                return _known; // hidden: keep the last known span
            Camera _camera = NGUITools.FindCameraForLayer(_t.gameObject.layer);
            if (_camera == null)
                return _known;
            Vector2i _size = _bar.ViewComponent.Size;
            Vector3 _a = _camera.WorldToScreenPoint(_t.position);
            // The far corner is the widget's size with Y negated, since the widget grows downward
            // from its top-left origin.
            Vector3 _b = _camera.WorldToScreenPoint(_t.TransformPoint(new Vector3(_size.x, -_size.y, 0f)));
            // Screen space is Y-up, so both Ys are flipped and min and max swap to give a Y-down
            // GUI rect.
            Rect _new = Rect.MinMaxRect(
                Mathf.Min(_a.x, _b.x),
                Screen.height - Mathf.Max(_a.y, _b.y),
                Mathf.Max(_a.x, _b.x),
                Screen.height - Mathf.Min(_a.y, _b.y));
            // A rect smaller than 8×4 pixels, such as one mid-layout, is ignored and the previous
            // span is kept.
            if (_new.width < 8f || _new.height < 4f)
                return _known; // degenerate, not a bar to stack on
            _rect = _new;
            _known = true;
            return true;
        }

        private void OnGUI()
        {
            EntityAlive _zombie = Possession.Active ? Possession.Zombie : null;
            // Drawing only on Repaint avoids handling the same layout in every event pass.
            if (_zombie == null || Event.current.type != EventType.Repaint)
                return;

            // Body-danger warning first; the bar scale is 1 on a 1080-pixel-high screen.
            if (Possession.BodyDanger)
                DrawBodyDanger();
            float _scale = Screen.height / 1080f;
            // The style is built lazily because GUI.skin is only reachable inside OnGUI.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    clipping = TextClipping.Clip
                };
                _style.normal.textColor = new Color(0.95f, 0.9f, 0.85f);
            }
            if (Possession.FirstPerson)
                DrawBelt(_scale);
            Rect _rect;
            float _gap = 0f;
            if (ScreenRect(ref _healthBar, ref _healthRect, ref _healthKnown))
            {
                // The gap is the health bar's width plus 8 scaled pixels, so the possession bar
                // sits just right of the health bar; the cooldowns reuse it to line up.
                _gap = _healthRect.width + 8f * _scale;
                _rect = _healthRect;
                _rect.x += _gap;
            }
            else
            {
                // With no health bar known, the bar is centred: 420 × 1.0 wide and 16 × 1.6 = 25.6
                // high at 1080p, with its bottom 150 pixels above the screen's.
                float _w = PossessionHud.Width * _scale;
                float _h = PossessionHud.Height * _scale * 1.6f;
                _rect = new Rect(
                    (Screen.width - _w) / 2f,
                    Screen.height - PossessionHud.Bottom * _scale - _h,
                    _w,
                    _h);
            }
            // The text builds once per change, never per OnGUI pass.
            int _cur = _zombie.Health;
            int _max = _zombie.GetMaxHealth();
            // The text is rebuilt on a new body, a health change or a max change, e.g. "37/120".
            if (_hpText == null || _hpId != _zombie.entityId || _hpCur != _cur || _hpMax != _max)
            {
                _hpId = _zombie.entityId;
                _hpCur = _cur;
                _hpMax = _max;
                _hpText = _cur + "/" + _max;
            }
            // Max is floored at 1, so a zero max health gives an empty bar instead of dividing by
            // zero.
            DrawBar(_rect, Mathf.Clamp01(_cur / (float)Mathf.Max(1, _max)), Fill, _hpText);
            int _n = Possession.Cooldowns(_cd);
            // With no cooldowns, the cooldown row is skipped entirely.
            if (_n == 0)
                return;
            if (ScreenRect(ref _staminaBar, ref _staminaRect, ref _staminaKnown))
            {
                _rect = _staminaRect;
                _rect.x += _gap;
            }
            else
            {
                // Without a stamina bar, the cooldown row stacks one bar height plus 4 scaled
                // pixels above the health bar.
                _rect = new Rect(_rect.x, _rect.y - _rect.height - 4f * _scale, _rect.width, _rect.height);
            }
            float _seg = 4f * _scale;
            // Segments share the row with 4-pixel gaps, e.g. 420 wide and two segments gives (420
            // − 4) / 2 = 208 each.
            float _segWidth = (_rect.width - _seg * (_n - 1)) / _n;
            for (int _i = 0; _i < _n; _i++)
            {
                Possession.Cooldown _c = _cd[_i];
                // Seconds round up, so 0.2 s left shows 1 and only reaching zero hides the number.
                int _sec = _c.Left > 0f ? Mathf.CeilToInt(_c.Left) : 0;
                if (_cdText[_i] == null || _cdSec[_i] != _sec || _cdRmb[_i] != _c.Rmb)
                {
                    _cdSec[_i] = _sec;
                    _cdRmb[_i] = _c.Rmb;
                    string _key = _c.Rmb ? Localization.Get("necroPossessKeyRmb") : "E";
                    _cdText[_i] = _sec > 0 ? _key + "  " + _sec : _key;
                }
                float _frac;
                Color _color;
                if (_c.Active)
                {
                    // An active ability drains from full toward empty; a zero total shows empty
                    // instead of dividing by zero.
                    _frac = _c.Total > 0f ? Mathf.Clamp01(_c.Left / _c.Total) : 0f;
                    _color = CdActive;
                }
                else if (_c.Left > 0f)
                {
                    // A charging cooldown fills as the time left falls.
                    _frac = _c.Total > 0f ? 1f - Mathf.Clamp01(_c.Left / _c.Total) : 0f;
                    _color = CdCharging;
                }
                else
                {
                    _frac = 1f;
                    _color = CdReady;
                }
                DrawBar(new Rect(_rect.x + _i * (_segWidth + _seg), _rect.y, _segWidth, _rect.height), _frac, _color, _cdText[_i]);
            }
        }

        // The two belt slots at the bottom centre: selection ring, icon (dimmed
        // when the body can't use it), wear bar, stack count and slot number.
        private static void DrawBelt(float _scale)
        {
            float _icon = 64f * _scale;
            float _gap = 6f * _scale;
            float _ring = 3f * _scale;
            // Two icons of 64 plus one 6 gap are centred, 134 pixels wide at 1080p.
            float _left = (Screen.width - (_icon * 2f + _gap)) / 2f;
            float _top = Screen.height - 14f * _scale - _icon;
            Color _prev = GUI.color;
            for (int _slot = 0; _slot < ZombieBag.DefaultSlots; _slot++)
            {
                Rect _r = new Rect(_left + _slot * (_icon + _gap), _top, _icon, _icon);
                // The selection ring is drawn first, 3 pixels larger on each side, so the dark
                // slot background covers its middle.
                if (_slot == Possession.BeltSlot)
                {
                    GUI.color = CdReady;
                    GUI.DrawTexture(new Rect(_r.x - _ring, _r.y - _ring, _r.width + _ring * 2f, _r.height + _ring * 2f), Texture2D.whiteTexture);
                }
                GUI.color = Back;
                GUI.DrawTexture(_r, Texture2D.whiteTexture);
                GUI.color = _prev;
                ItemStack _stack = ZombieBag.Belt(_slot);
                if (_stack != null)
                {
                    // Items the body cannot use, or any item while body weapons are off, draw at
                    // 30% alpha.
                    bool _usable = ZombieWeapons.Enabled && ZombieWeapons.Check(Possession.Zombie, _stack.itemValue) == ZombieWeapons.Fit.Ok;
                    DrawIcon(new Rect(_r.x + 6f * _scale, _r.y + 6f * _scale, _r.width - 12f * _scale, _r.height - 12f * _scale), _stack.itemValue, _usable ? 1f : 0.3f);
                    if (_stack.itemValue.MaxUseTimes > 0)
                    {
                        // Wear goes from green when new to red when worn out; the bar only appears
                        // for items with a use limit.
                        float _frac = 1f - Mathf.Clamp01(_stack.itemValue.UseTimes / _stack.itemValue.MaxUseTimes);
                        GUI.color = Color.Lerp(new Color(0.85f, 0.2f, 0.15f), new Color(0.35f, 0.8f, 0.3f), _frac);
                        GUI.DrawTexture(new Rect(_r.x + 4f * _scale, _r.yMax - 6f * _scale, (_r.width - 8f * _scale) * _frac, 3f * _scale), Texture2D.whiteTexture);
                        GUI.color = _prev;
                    }
                    // A single item shows no count.
                    if (_stack.count > 1)
                        GUI.Label(new Rect(_r.x, _r.yMax - 22f * _scale, _r.width - 4f * _scale, 18f * _scale), _stack.count.ToString(), _style);
                }
                GUI.Label(new Rect(_r.x + 4f * _scale, _r.y + 2f * _scale, _r.width, 18f * _scale), (_slot + 1).ToString(), _style);
            }
            GUI.color = _prev;
        }

        // The slot's icon from the item icon atlas, tinted by its item class
        // and letterboxed into the slot.
        private static void DrawIcon(Rect _r, ItemValue _iv, float _alpha)
        {
            string _name = _iv?.ItemClass?.GetIconName();
            INGUIAtlas _atlas = !string.IsNullOrEmpty(_name) ? LocalPlayerUI.GetUIForPrimaryPlayer()?.xui?.GetAtlasByName("ItemIconAtlas", _name) : null;
            UISpriteData _sprite = _atlas?.GetSprite(_name);
            Texture _texture = _atlas != null ? _atlas.texture : null;
            if (_sprite == null || _texture == null || _texture.width == 0 || _texture.height == 0)
                return;
            // The atlas sprite rect is in top-down pixels while UV space is bottom-up, so Y is
            // flipped: v = 1 − (y + height) / textureHeight.
            Rect _src = new Rect((float)_sprite.x / _texture.width, 1f - (float)(_sprite.y + _sprite.height) / _texture.height, (float)_sprite.width / _texture.width, (float)_sprite.height / _texture.height);
            // The smaller ratio keeps the sprite's aspect, e.g. a 160×80 sprite in a 52×52 box
            // scales by 0.325 to 52×26, centred.
            float _scale = Mathf.Min(_r.width / _sprite.width, _r.height / _sprite.height);
            Rect _box = new Rect(
                _r.center.x - _sprite.width * _scale / 2f,
                _r.center.y - _sprite.height * _scale / 2f,
                _sprite.width * _scale,
                _sprite.height * _scale);
            Color _prev = GUI.color;
            Color _tint = _iv.ItemClass.GetIconTint(_iv);
            GUI.color = new Color(_tint.r, _tint.g, _tint.b, _tint.a * _alpha);
            GUI.DrawTextureWithTexCoords(_box, _texture, _src);
            GUI.color = _prev;
        }

        private static void DrawBar(Rect _r, float _frac, Color _fill, string _text)
        {
            Color _prev = GUI.color;
            GUI.color = Back;
            GUI.DrawTexture(_r, Texture2D.whiteTexture);
            GUI.color = _fill;
            // The fill is inset by 2 pixels per side so the dark back shows as a border.
            GUI.DrawTexture(new Rect(_r.x + 2f, _r.y + 2f, (_r.width - 4f) * _frac, _r.height - 4f), Texture2D.whiteTexture);
            GUI.color = _prev;
            // Font size is 62% of the bar height, never below 8.
            _style.fontSize = Mathf.Max(8, Mathf.RoundToInt(_r.height * 0.62f));
            GUI.Label(new Rect(_r.x + 6f, _r.y, _r.width - 8f, _r.height), _text, _style);
        }

        // The body-danger warning, shadowed, just below the screen centre.
        private static void DrawBodyDanger()
        {
            if (_dangerStyle == null)
                _dangerStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter,
                    fontStyle = FontStyle.Bold
                };
            // The text scales with screen height: 26 points at 1080p.
            _dangerStyle.fontSize = Mathf.RoundToInt(26f * Screen.height / 1080f);
            string _msg = Localization.Get("necroSnakeBodyDanger");
            float _y = Screen.height * 0.5f + 40f * Screen.height / 1080f;
            Rect _r = new Rect(0f, _y, Screen.width, 60f * Screen.height / 1080f);
            Color _prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            // The shadow is drawn first, offset 2 pixels, so the red text sits over it.
            GUI.Label(new Rect(_r.x + 2f, _r.y + 2f, _r.width, _r.height), _msg, _dangerStyle);
            GUI.color = Danger;
            GUI.Label(_r, _msg, _dangerStyle);
            GUI.color = _prev;
        }
    }

    // Entities that run away also flee from the possessed body once it is
    // within their range and either seen or within 8 m.
    [HarmonyPatch(typeof(EAIRunawayFromEntity), "FindEnemy")]
    public static class Patch_EAIRunawayFromEntity_FindEnemy_Possession
    {
        public static void Postfix(EAIRunawayFromEntity __instance)
        {
            EntityAlive _zombie = Possession.Zombie;
            EntityAlive _runner = __instance.theEntity;
            // A fleeing entity that already has an enemy keeps it; necro entities and the body
            // itself never flee from it.
            if (__instance.enemy != null || !Possession.Active || _zombie == null
                || _zombie.IsDead() || _runner == null || _runner == _zombie || SnakeControl.IsNecroEntity(_runner))
                return;
            // The trigger range is 80% of the shorter of sight and safe distance, e.g. min(30, 20)
            // × 0.8 = 16 m.
            float _range = Utils.FastMin(_runner.GetSeeDistance(), __instance.safeDistance) * 0.8f;
            // Squared distance avoids the square root; close bodies skip the line of sight.
            float _distSq = _runner.GetDistanceSq(_zombie);
            if (_distSq > _range * _range)
                return;
            // 64 is 8 m squared; within it no line of sight is needed.
            if (_distSq <= 64f || _runner.CanSee(_zombie))
                __instance.enemy = _zombie;
        }
    }

    // Possessed bodies: ladder climb, elevator lift, and root motion steered
    // along the possession's move direction while not jumping.
    [HarmonyPatch(typeof(EntityAlive), "MoveEntityHeaded")]
    public static class Patch_EntityAlive_MoveEntityHeaded_Possession
    {
        public static void Prefix(EntityAlive __instance)
        {
            // Ladder value 2 means climbing; the lift floor of 0.1 keeps the body from sliding
            // down.
            if (Possession.Ladder == 2 && Possession.IsPossessed(__instance))
            {
                // Ladder: lift floor plus a small pull along the move direction.
                __instance.motion.y = Mathf.Max(__instance.motion.y, 0.1f);
                __instance.motion += Possession.MoveDir * 0.05f;
            }
            else if (Possession.Ladder != 0 && Possession.IsPossessed(__instance)
                && __instance.IsInElevator())
            {
                // Elevator: the rise/descent value drives the lift directly.
                __instance.motion.y = Possession.Ladder * 0.1f;
            }
            Vector3 _moveDir = Possession.MoveDir;
            // Jumping bodies keep their own motion so the jump arc is not bent.
            if (_moveDir == Vector3.zero || !__instance.RootMotion || !Possession.IsPossessed(__instance) || __instance.Jumping)
                return;
            __instance.MakeMotionMoveToward(_moveDir.x * 10f, _moveDir.z * 10f, 0.02f, 1f);
        }
    }

    // A crouching possessed body taller than 1.3 eases toward 60% of its base
    // height (at most 0.7); once at or below 70% it takes the crouch walk type.
    [HarmonyPatch(typeof(EntityAlive), "CrouchHeightFixedUpdate")]
    public static class Patch_EntityAlive_CrouchHeightFixedUpdate_Possession
    {
        public static bool Prefix(EntityAlive __instance)
        {
            // A body with no crouch type, or at most 1.3 tall, crouches the normal way.
            if (!Possession.Crouching || !Possession.IsPossessed(__instance) || __instance.crouchType == 0
                || __instance.physicsBaseHeight <= 1.3f)
                return true;
            // 60% of base height, capped at 0.7, e.g. base 1.8 gives min(1.08, 0.7) = 0.7.
            float _target = Mathf.Min(__instance.physicsBaseHeight * 0.6f, 0.7f);
            float _height = Utils.FastMoveTowards(__instance.physicsHeight, _target, 0.099999994f);
            __instance.SetHeight(_height);
            // With base 1.8 the crouch walk starts at heights of 1.26 or less, so it switches on
            // during the first step down.
            if (_height <= __instance.physicsBaseHeight * 0.7f)
            {
                __instance.crouchBendPerTarget = 0f;
                // Walk types 8 and 21 are left alone so the crouch walk is not reapplied and its
                // saved type is not overwritten.
                if (__instance.walkType != 8 && __instance.walkType != 21)
                {
                    int _saved = __instance.walkType;
                    __instance.SetWalkType(8);
                    // The old walk type is saved after SetWalkType so it survives that call.
                    __instance.walkTypeBeforeCrouch = _saved;
                }
            }
            __instance.crouchBendPer = Mathf.MoveTowards(__instance.crouchBendPer, __instance.crouchBendPerTarget, 0.099999994f);

            // Skipping the original keeps it from restoring the standing height.
            return false;
        }
    }

    // Одержимость: управление местного игрока переходит в гуманоидного зомби или своего питомца.
    // ИИ тела стоит, камера у тела, тело игрока остаётся на месте и видно от третьего лица.
    public static class Possession
    {
        /// <summary>
        /// One cooldown bar of the HUD: Left/Total seconds, Active while the ability runs, Rmb when
        /// its key is the right mouse button (else E).
        /// </summary>
        public struct Cooldown
        {
            public float Left, Total;
            public bool Active, Rmb;
        }

        public const float ThirdPersonDistance = 3f;
        public const float ZoomFovValue = 25f;
        public const float CarryReach = 3f;
        public const float CarryTime = 12f;
        public const float CarryCooldown = 4f;
        public const float DangerRange = 12f;
        public const float HurtSeconds = 5f;

        public static bool Active { get; private set; }
        public static EntityAlive Zombie { get; private set; }
        public static EntityPlayerLocal Player { get; private set; }
        public static bool Striking { get; private set; }
        public static bool Crouching { get; private set; }
        public static bool BodyDanger { get; private set; }
        public static bool FirstPerson { get; private set; }
        public static float ZoomFov { get; private set; }
        /// <summary>0 none, 2 climbing a ladder, 1 or -1 lift up or down in an elevator.</summary>
        public static int Ladder { get; private set; }
        public static Vector3 MoveDir { get; private set; }
        /// <summary>Set by the strike, cleared by FpArms.OnZombieHit or when the swing ends.</summary>
        public static bool ForceImpact;
        /// <summary>Gap under a flyer to its load (minus: higher), necrocarry gap.</summary>
        public static float CarryGap;
        /// <summary>No running while carrying a load, necrocarry run.</summary>
        public static bool CarryNoRun = true;

        // карта центрируется на теле, пока оно живо
        public static bool Scouts
        {
            get { return Active && Zombie != null && !Zombie.IsDead(); }
        }

        private static bool _bodyIsPet;
        private static float _yaw, _pitch, _bodyYaw;
        private static int _beltSlot;
        private static PossessionHud _hud;
        private static bool _wasFirstPerson;
        private static Vector3 _camPos;
        private static Quaternion _camRot;
        private static float _fov;
        private static float _strikeEnd, _hitAt, _jumpEnd;
        private static bool _hitPending;
        private static float _leapReady, _rearReady, _roarReady;
        private static bool _flying, _flyUp, _flyDown, _run;
        private static EntityAlive _carried;
        private static float _carryUntil, _carryReady;
        private static float _nextCheck, _hurtUntil;
        private static int _playerHealth;
        // зомби, которым разрешено нападать на тело (рёв медведя)
        private static readonly System.Collections.Generic.HashSet<int> _allowed = new System.Collections.Generic.HashSet<int>();

        public static int BeltSlot
        {
            get { return _beltSlot; }
            set
            {
                int _slot = Mathf.Clamp(value, 0, ZombieBag.DefaultSlots - 1);
                if (_slot == _beltSlot)
                    return;
                _beltSlot = _slot;
                // предмет, которым тело не владеет, - подсказка
                ItemStack _s = ZombieBag.Belt(_slot);
                if (Active && _s != null)
                    ZombieWeapons.Hint(Player, Zombie, _s.itemValue);
            }
        }

        /// <summary>necropossess fp: first-person view (with arms when the body has a rig).</summary>
        public static bool DevView
        {
            set { if (Active) SetView(value); }
        }

        /// <summary>necropossess hit: one strike now.</summary>
        public static bool DevAttack
        {
            set { if (value && Active && !Striking) StartStrike(Player, Zombie); }
        }

        public static bool IsPossessed(EntityAlive _e)
        {
            return Active && _e != null && _e == Zombie;
        }

        public static bool IsCarried(EntityAlive _e)
        {
            return _e != null && _e == _carried;
        }

        // гуманоид - живой зомби-человек (не собака, не птица, не зверь) и не питомец
        public static bool CanPossess(EntityAlive _e)
        {
            return _e is EntityZombie && !_e.IsDead() && !SnakeControl.IsNecroEntity(_e);
        }

        public static bool Enter(EntityPlayerLocal _player, EntityAlive _zombie)
        {
            if (!CanPossess(_zombie))
            {
                Debug.Log("[NecromancerTome] Possession: " + (_zombie == null || _zombie.IsDead() ? "живого тела нет" : _zombie.EntityName + " - не гуманоид") + ", вселиться нельзя");
                return false;
            }
            if (!CanStart(_player))
                return false;
            Begin(_player, _zombie, false);
            return true;
        }

        // свой живой питомец из книги призыва
        public static bool EnterPet(EntityPlayerLocal _player, EntityAlive _pet)
        {
            if (_pet == null || _pet.IsDead() || _player == null || !_player.HasOwnedEntity(_pet.entityId) || !CanStart(_player))
                return false;
            Begin(_player, _pet, true);
            return true;
        }

        // нельзя: уже одержимость, змея, чертоги, транспорт, мёртвый игрок, клиент сетевой игры
        private static bool CanStart(EntityPlayerLocal _player)
        {
            if (Active || SnakeMode.Active || MindPalace.Active || _player == null || _player.IsDead()
                || _player.AttachedToEntity != null || _player.world == null)
                return false;
            if (_player.world.IsRemote())
            {
                GameManager.ShowTooltip(_player, Localization.Get("necroMpUnavailable"), false);
                return false;
            }
            return true;
        }

        private static void Begin(EntityPlayerLocal _player, EntityAlive _body, bool _isPet)
        {
            Player = _player;
            Zombie = _body;
            _bodyIsPet = _isPet;
            Active = true;
            // ИИ тела стоит: цель и путь сброшены, задачи пропускает патч updateTasks
            _body.SetAttackTarget(null, 0);
            _body.moveHelper?.Stop();
            _body.navigator?.clearPath();
            _body.ConditionalTriggerSleeperWakeUp();
            _yaw = _bodyYaw = _body.rotation.y;
            _pitch = 0f;
            _beltSlot = 0;
            Striking = ForceImpact = _hitPending = Crouching = BodyDanger = false;
            _flying = _body is EntityVulture && !_body.onGround;
            _carried = null;
            _allowed.Clear();
            _jumpEnd = _nextCheck = _hurtUntil = 0f;
            _playerHealth = _player.Health;
            // камера свободна: игрок виден от третьего лица, камеру ставит тик
            _wasFirstPerson = _player.bFirstPersonView;
            _player.SetFirstPersonView(false, false);
            if (_player.cameraTransform != null)
            {
                _camPos = _player.cameraTransform.localPosition;
                _camRot = _player.cameraTransform.localRotation;
            }
            _fov = _player.playerCamera != null ? _player.playerCamera.fieldOfView : 0f;
            _player.PlayerUI?.windowManager.Close("toolbelt");
            if (ZombieBag.Has(_body, _isPet))
                ZombieBag.Begin(_player, _body);
            SetView(!_isPet && FpArms.Allows(_body));
            _hud = _player.gameObject.AddComponent<PossessionHud>();
            ModEvents.UnityUpdate.RegisterHandler(OnUnityUpdate);
            NecroChallenges.Award(_isPet ? NecroChallenges.PossessPet : NecroChallenges.PossessZombie);
            Debug.Log("[NecromancerTome] Possession: вселение в " + _body.EntityName + " (" + _body.entityId + ")"
                + (_isPet ? ", питомец" : "") + ", от первого лица " + FirstPerson + ", сумка " + ZombieBag.Active);
        }

        // Выход: всё возвращается игроку; вызывать до удаления тела.
        public static void Exit(string _reason)
        {
            if (!Active)
                return;
            EntityAlive _body = Zombie;
            EntityPlayerLocal _p = Player;
            ModEvents.UnityUpdate.UnregisterHandler(OnUnityUpdate);
            DropCarried("выход");
            if (WolfControl.Is(_body))
                WolfControl.Clear();
            VultureNeck.Reset();
            // при закрытом мире сумка остаётся в файле до следующего вселения
            if (GameManager.Instance?.World != null)
                ZombieBag.End(_body);
            else
            {
                ZombieBag.SaveNow();
                ZombieBag.Forget();
            }
            FpArms.Hide(_p);
            if (_body != null)
            {
                _body.motion = Vector3.zero;
                if (Crouching && _body.walkType == 8)
                    _body.SetWalkType(_body.walkTypeBeforeCrouch);
            }
            if (_p != null)
            {
                _p.cameraTransform?.SetLocalPositionAndRotation(_camPos, _camRot);
                if (_p.playerCamera != null && _fov > 0f)
                    _p.playerCamera.fieldOfView = _fov;
                _p.SetFirstPersonView(_wasFirstPerson, false);
                _p.PlayerUI?.windowManager.Open("toolbelt", false);
            }
            if (_hud != null)
                UnityEngine.Object.Destroy(_hud);
            _hud = null;
            PossessionHud.Forget();
            Active = Striking = ForceImpact = _hitPending = Crouching = BodyDanger = FirstPerson = false;
            Zombie = null;
            Player = null;
            ZoomFov = 0f;
            Ladder = 0;
            MoveDir = Vector3.zero;
            _allowed.Clear();
            Debug.Log("[NecromancerTome] Possession: выход (" + _reason + ")"
                + (_body != null ? " из " + _body.EntityName + " (" + _body.entityId + ")" : ""));
        }

        private static void SetView(bool _fp)
        {
            FirstPerson = _fp;
            // руки от первого лица - только у тел, для которых есть риг
            if (_fp && FpArms.Allows(Zombie))
            {
                FpArms.Show(Player, Zombie);
                FpArms.SetWeapon(ZombieWeapons.Current(Zombie));
            }
            else
                FpArms.Hide(Player);
        }

        private static void OnUnityUpdate(ref ModEvents.SUnityUpdateData _data)
        {
            World _world = GameManager.Instance?.World;
            EntityPlayerLocal _p = Player;
            EntityAlive _z = Zombie;
            if (_world == null || _p == null || _z == null)
            {
                Exit("мир закрыт");
                return;
            }
            if (_p.IsDead() || _world.GetEntity(_p.entityId) != _p)
            {
                Exit("тело игрока погибло");
                return;
            }
            if (_z.IsDead() || _world.GetEntity(_z.entityId) != _z)
            {
                Exit(_z.IsDead() ? "тело убито" : "тело пропало");
                return;
            }
            float _now = Time.time;
            PlayerActionsLocal _pa = _p.playerInput;
            // при открытом окне (сумка) тело стоит
            bool _input = _pa != null && !(_p.PlayerUI != null && _p.PlayerUI.windowManager.IsModalWindowOpen());
            if (_input && (_pa.Reload.WasPressed || _pa.PermanentActions.Reload.WasPressed))
            {
                bool _wasPet = _bodyIsPet;
                Exit("клавиша перезарядки");
                // питомец вдали от хозяина отзывается сразу
                if (_wasPet)
                    PetFarRecall.TryRecall(_p, _z);
                return;
            }
            Vector2 _move = Vector2.zero;
            if (_input)
            {
                PlayerMoveController _pmc = PlayerMoveController.Instance;
                Vector2 _sens = _pmc != null ? _pmc.mouseLookSensitivity : Vector2.one * 5f;
                int _inv = _pmc != null && _pmc.invertMouse != 0 ? _pmc.invertMouse : 1;
                // в приближении взгляд поворачивается медленнее
                float _slow = ZoomFov > 0f && _fov > 0f ? ZoomFov / _fov : 1f;
                _yaw += _pa.Look.X * _sens.x * _slow;
                _pitch = Mathf.Clamp(_pitch + _pa.Look.Y * _sens.y * _inv * _slow, -85f, 85f);
                _move = _pa.Move.Vector;
            }
            _run = _input && _pa.Run.IsPressed && !(CarryNoRun && _carried != null);
            _flyUp = _input && _pa.Jump.IsPressed;
            _flyDown = _input && _pa.Crouch.IsPressed;
            Vector3 _dir = Quaternion.Euler(0f, _yaw, 0f) * new Vector3(_move.x, 0f, _move.y);
            if (_dir.sqrMagnitude > 1f)
                _dir.Normalize();
            MoveDir = _dir;
            bool _vulture = _z is EntityVulture;
            // полёт ведёт FlyTick из задач стервятника
            if (!_vulture)
                Walk(_world, _z, _dir, _input && _pa.Jump.WasPressed, _now);
            if (FirstPerson || Striking)
                _bodyYaw = _yaw;
            else if (_dir.sqrMagnitude > 0.01f)
                _bodyYaw = Mathf.Atan2(_dir.x, _dir.z) * Mathf.Rad2Deg;

            bool _rmb = _input && _pa.Secondary.WasPressed;
            bool _key = _input && (_pa.Activate.WasPressed || _pa.PermanentActions.Activate.WasPressed);
            if (WolfControl.Is(_z))
            {
                bool _wasJumping = _z.Jumping;
                WolfControl.Tick(_world, _p, _z, _rmb, ref _bodyYaw);
                // бросок начался: откат для полосы и конец прыжка
                if (_rmb && !_wasJumping && _z.Jumping)
                {
                    _leapReady = _now + WolfControl.LeapCooldown;
                    _jumpEnd = _now + 0.6f;
                }
            }
            else if (BearControl.Is(_z))
            {
                // правая кнопка - на дыбы, E - рёв; откат считает и BearControl
                if (_rmb)
                {
                    if (_now >= _rearReady)
                        _rearReady = _now + BearControl.RearCooldown;
                    BearControl.RearUp(_world, _z);
                }
                if (_key)
                {
                    if (_now >= _roarReady)
                        _roarReady = _now + BearControl.RoarCooldown;
                    BearControl.Roar(_world, _z);
                }
            }
            else if (_vulture)
            {
                if (_rmb)
                    ToggleCarry(_world, _z);
            }
            else
            {
                // гуманоид и прочие: правая кнопка - приближение, колесо - ячейка пояса, инвентарь - сумка
                ZoomFov = _input && _pa.Secondary.IsPressed ? ZoomFovValue : 0f;
                if (_input && Input.GetAxis("Mouse ScrollWheel") != 0f)
                    BeltSlot = 1 - BeltSlot;
                if (_input && _pa.Inventory.WasPressed && ZombieBag.Active)
                    ZombieBag.OpenWindow(_p, _z);
            }
            _z.SetRotation(new Vector3(0f, _bodyYaw, 0f));

            // удар: момент попадания - по рукам (FpImpact) или запасной по времени
            if (_input && _pa.Primary.WasPressed && !Striking)
                StartStrike(_p, _z);
            if (_hitPending && _now >= _hitAt)
                Hit();
            if (Striking && _now >= _strikeEnd)
                Striking = ForceImpact = false;
            if (FirstPerson)
            {
                FpArms.SetWeapon(ZombieWeapons.Current(_z));
                FpArms.Tick(_p.playerCamera);
            }
            PlaceCamera(_p, _z);
            if (_now >= _nextCheck)
            {
                _nextCheck = _now + 0.5f;
                Watch(_world, _p, _z, _now);
            }
        }

        // шаг, присед, лестница и прыжок тела на земле
        private static void Walk(World _world, EntityAlive _z, Vector3 _dir, bool _jump, float _now)
        {
            bool _crouch = _flyDown;
            if (Crouching && !_crouch && _z.walkType == 8)
                _z.SetWalkType(_z.walkTypeBeforeCrouch);
            Crouching = _crouch;
            Ladder = _dir.sqrMagnitude > 0.01f && OnLadder(_world, _z) ? 2 : _flyUp ? 1 : _crouch ? -1 : 0;
            float _speed = (_run ? _z.GetMoveSpeedAggro() : _z.speedForward) * (_crouch ? 0.5f : 1f);
            // тела с корневым движением ведёт по MoveDir патч MoveEntityHeaded
            if (!_z.RootMotion)
            {
                _z.motion.x = _dir.x * _speed;
                _z.motion.z = _dir.z * _speed;
            }
            if (_jump && _z.onGround && !_z.Jumping && Ladder != 2)
            {
                _z.Jumping = true;
                _z.SetJumpDistance(_dir.magnitude * 1.5f, 1f);
                _jumpEnd = _now + 0.6f;
            }
            if (_jumpEnd > 0f && _now >= _jumpEnd && _z.onGround)
            {
                _z.Jumping = false;
                _jumpEnd = 0f;
            }
        }

        private static bool OnLadder(World _world, EntityAlive _z)
        {
            Vector3 _at = _z.position + Vector3.up * 0.5f;
            return IsLadder(_world, _at) || IsLadder(_world, _at + _z.GetForwardVector() * 0.6f);
        }

        private static bool IsLadder(World _world, Vector3 _pos)
        {
            string _name = _world.GetBlock(World.worldToBlockPos(_pos)).Block?.GetBlockName();
            return _name != null && _name.IndexOf("ladder", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void StartStrike(EntityPlayerLocal _p, EntityAlive _z)
        {
            // IsAttackValid с патчем: удар проходит, если тело не сбито с ног
            Striking = true;
            if (!_z.IsAttackValid())
            {
                Striking = false;
                return;
            }
            ItemValue _weapon = ZombieWeapons.Current(_z);
            ItemStack _held = ZombieBag.Belt(BeltSlot);
            if (_weapon == null && _held != null)
                ZombieWeapons.Hint(_p, _z, _held.itemValue);
            float _swing = _weapon != null ? ZombieWeapons.SwingTime(_weapon) : FpArms.SwingTime;
            float _now = Time.time;
            _strikeEnd = _now + _swing;
            // с руками попадание обычно раньше - по анимации; запасной момент позже
            _hitAt = _now + _swing * (FpArms.Active ? 0.9f : 0.5f);
            _hitPending = true;
            _z.emodel?.avatarController?.StartAnimationAttack();
            FpArms.Punch();
        }

        /// <summary>Called by FpArms.Tick at the predicted first-person hit.</summary>
        public static void FpImpact()
        {
            if (_hitPending)
                Hit();
        }

        private static void Hit()
        {
            _hitPending = false;
            EntityAlive _z = Zombie;
            World _world = _z?.world;
            if (!Active || _world == null || _z.IsDead())
                return;
            // оружие из пояса бьёт лучом из глаз тела по взгляду
            if (ZombieWeapons.Current(_z) != null)
            {
                ZombieWeapons.Strike(_world, _z, new Ray(_z.getHeadPosition(), Quaternion.Euler(-_pitch, _yaw, 0f) * Vector3.forward));
                return;
            }
            // своя атака тела; момент удара засчитывается через IsAttackImpact
            ForceImpact = true;
            _z.inventory?.Execute(0, false);
            _z.inventory?.Execute(0, true);
            if (BearControl.Is(_z))
                BearControl.Smash(_world, Player, _z);
        }

        private static void PlaceCamera(EntityPlayerLocal _p, EntityAlive _z)
        {
            Transform _cam = _p.cameraTransform;
            if (_cam == null)
                return;
            Quaternion _rot = Quaternion.Euler(-_pitch, _yaw, 0f);
            Vector3 _eye = _z.getHeadPosition();
            // от третьего лица - за спиной тела (крупное тело - дальше) и чуть выше
            if (!FirstPerson)
                _eye += Vector3.up * 0.4f - _rot * Vector3.forward * (ThirdPersonDistance * Mathf.Max(1f, _z.height / 1.8f));
            _cam.SetPositionAndRotation(_eye - Origin.position, _rot);
            if (ZoomFov <= 0f && _p.playerCamera != null && _fov > 0f)
                _p.playerCamera.fieldOfView = _fov;
        }

        // Раз в полсекунды: опасность для тела игрока; зомби не трогают тело без повода.
        private static void Watch(World _world, EntityPlayerLocal _p, EntityAlive _z, float _now)
        {
            if (_p.Health < _playerHealth)
                _hurtUntil = _now + HurtSeconds;
            _playerHealth = _p.Health;
            bool _threat = false;
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive _e = _world.EntityAlives[i];
                if (_e == null || _e == _z || _e.IsDead())
                    continue;
                EntityAlive _t = _e.GetAttackTarget();
                if (_t == _p && _e.GetDistanceSq(_p) < DangerRange * DangerRange)
                    _threat = true;
                else if (_t == _z && _e is EntityZombie && !_allowed.Contains(_e.entityId) && _e.GetRevengeTarget() != _z)
                    _e.SetAttackTarget(null, 0);
            }
            bool _danger = _threat || _now < _hurtUntil;
            if (_danger && !BodyDanger)
                Debug.Log("[NecromancerTome] Possession: тело игрока в опасности");
            BodyDanger = _danger;
        }

        /// <summary>Lets the zombie target the possessed body (the bear's roar).</summary>
        public static void AllowZombieTarget(EntityAlive _z, EntityAlive _body)
        {
            if (_z != null && IsPossessed(_body))
                _allowed.Add(_z.entityId);
        }

        /// <summary>Flight of a possessed vulture, from its skipped AI tick.</summary>
        public static void FlyTick(EntityVulture _v)
        {
            if (!IsPossessed(_v))
                return;
            bool _ground = _v.world != null && !_v.world.GetBlock(World.worldToBlockPos(_v.position + Vector3.down * 0.5f)).isair;
            // взлёт прыжком, посадка приседом у земли
            if (!_flying && _flyUp)
                _flying = true;
            else if (_flying && _flyDown && _ground)
                _flying = false;
            _v.IsFlyMode.Value = _flying;
            if (_flying)
            {
                // вперёд по взгляду: подъём носом вверх, прыжок - выше, присед - ниже
                Vector3 _fly = MoveDir;
                _fly.y = Mathf.Sin(_pitch * Mathf.Deg2Rad) * MoveDir.magnitude + (_flyUp ? 1f : 0f) - (_flyDown ? 1f : 0f);
                _v.motion = _fly * _v.speedForward * (_run ? 3f : 2f);
            }
            else
                _v.motion = MoveDir * _v.speedForward;
            _v.SetRotation(new Vector3(0f, _bodyYaw, 0f));
            VultureNeck.Apply(_v, !_flying, true);
            Carry(_v);
        }

        // ноша стервятника: ближайший живой под ним, не игрок и не свой
        private static void ToggleCarry(World _world, EntityAlive _v)
        {
            if (_carried != null)
            {
                DropCarried("отпустил");
                return;
            }
            if (Time.time < _carryReady)
                return;
            EntityAlive _best = null;
            float _bestDistSq = CarryReach * CarryReach;
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive _e = _world.EntityAlives[i];
                if (_e == null || _e == _v || _e.IsDead() || _e is EntityPlayer || _e is EntityVulture
                    || _e.position.y > _v.position.y + 0.5f || SnakeControl.IsNecroEntity(_e))
                    continue;
                float _d = (_e.getHeadPosition() - _v.position).sqrMagnitude;
                if (_d < _bestDistSq)
                {
                    _bestDistSq = _d;
                    _best = _e;
                }
            }
            if (_best == null)
                return;
            _carried = _best;
            _carryUntil = Time.time + CarryTime;
            _best.SetAttackTarget(null, 0);
            _best.moveHelper?.Stop();
            Debug.Log("[NecromancerTome] Possession: стервятник несёт " + _best.EntityName + " (" + _best.entityId + ")");
        }

        private static void Carry(EntityAlive _v)
        {
            EntityAlive _e = _carried;
            if (_e == null)
                return;
            if (_e.IsDead() || _e.world?.GetEntity(_e.entityId) != _e || Time.time > _carryUntil)
            {
                DropCarried(_e.IsDead() ? "ноша мертва" : "время вышло");
                return;
            }
            // ноша висит под птицей с зазором CarryGap
            _e.SetPosition(_v.position + Vector3.down * (_e.height + CarryGap));
            _e.motion = Vector3.zero;
        }

        private static void DropCarried(string _why)
        {
            EntityAlive _e = _carried;
            if (_e == null)
                return;
            _carried = null;
            _carryReady = Time.time + CarryCooldown;
            _e.motion = Vector3.zero;
            Debug.Log("[NecromancerTome] Possession: ноша " + _e.EntityName + " брошена - " + _why);
        }

        /// <summary>Fills the HUD cooldown bars of the body's special moves; returns how many.</summary>
        public static int Cooldowns(Cooldown[] _buf)
        {
            EntityAlive _z = Active ? Zombie : null;
            if (_z == null || _buf == null)
                return 0;
            float _now = Time.time;
            if (WolfControl.Is(_z))
                return Put(_buf, 0, _leapReady - _now, WolfControl.LeapCooldown, false, true);
            if (BearControl.Is(_z))
                return Put(_buf, Put(_buf, 0, _rearReady - _now, BearControl.RearCooldown, false, true),
                    _roarReady - _now, BearControl.RoarCooldown, false, false);
            if (_z is EntityVulture)
                return _carried != null
                    ? Put(_buf, 0, _carryUntil - _now, CarryTime, true, true)
                    : Put(_buf, 0, _carryReady - _now, CarryCooldown, false, true);
            return 0;
        }

        private static int Put(Cooldown[] _buf, int _n, float _left, float _total, bool _active, bool _rmb)
        {
            if (_n >= _buf.Length)
                return _n;
            _buf[_n] = new Cooldown { Left = Mathf.Max(0f, _left), Total = _total, Active = _active, Rmb = _rmb };
            return _n + 1;
        }

        /// <summary>necropossess look: turns the body's view to the point.</summary>
        public static void DevLookAt(Vector3 _pos)
        {
            if (!Active)
                return;
            Vector3 _d = _pos - Zombie.getHeadPosition();
            _yaw = _bodyYaw = Mathf.Atan2(_d.x, _d.z) * Mathf.Rad2Deg;
            _pitch = Mathf.Clamp(Mathf.Atan2(_d.y, new Vector2(_d.x, _d.z).magnitude) * Mathf.Rad2Deg, -85f, 85f);
            Zombie.SetRotation(new Vector3(0f, _bodyYaw, 0f));
            Debug.Log("[NecromancerTome] Possession: взгляд на " + _pos + ", поворот " + _yaw.ToString("F0") + ", наклон " + _pitch.ToString("F0"));
        }
    }
}
