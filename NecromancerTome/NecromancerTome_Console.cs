/*
 * Two console commands edit shared static state and echo it back. necropose keeps per-bone
 * rotation settings in HandPose: fixed parent-relative angles in Overrides and camera-relative
 * ones in CamOverrides. Its aim and the bone-name form remove a bone from the other dictionary, so
 * those two never leave a bone in both. necroheld writes the offset, rotation and scale fields of
 * HeldTweak, and HeldTweak.Apply later copies them onto the children of the held model, starting
 * from transforms it recorded earlier. Every message goes to both the game console and the Unity
 * log.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Preserve keeps Unity's code stripping from removing this class.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroPose : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new[] { "necropose" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: поза рук от первого лица - on|off|clear|deny|pifpaf|freeze [off]|open|<кость> x y z|aim <кость> " +
                   "наклон от_себя разворот|unaim <кость>|add <кость> dx dy dz|fingers Right|Left сгиб [веер]|show <кость>|save";
        }

        /// <summary>
        /// Commas are turned into periods and the text is parsed with the invariant culture, so
        /// both "1,5" and "1.5" give 1.5. If parsing fails, the method returns false and _v is 0.
        /// </summary>
        private static bool Num(string _s, out float _v)
        {
            return float.TryParse(_s.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _v);
        }

        private void Out(string _s)
        {
            SdtdConsole.Instance.Output(_s);
            Debug.Log("[NecromancerTome] necropose: " + _s);
        }

        /// <summary>
        /// The first word picks the subcommand. An empty list becomes "", which matches no case, so
        /// the help text at the end is printed.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            switch (_params.Count > 0 ? _params[0] : "")
            {
                case "on":
                    HandPose.Enabled = true;
                    Out("поза включена, костей " + HandPose.Overrides.Count);
                    return;
                case "off":
                    HandPose.Enabled = false;
                    Out("поза выключена");
                    return;
                case "clear":
                    HandPose.Overrides.Clear();
                    HandPose.CamOverrides.Clear();
                    Out("поза очищена");
                    return;
                case "deny":
                    HandPose.PresetDeny();
                    Out("хват «отрицание»");
                    return;
                case "pifpaf":
                    HandPose.PresetPifPaf();
                    Out("хват «пиф-паф»");
                    return;
                case "freeze":
                    // Freeze is turned on unless the second word is exactly "off", so both
                    // "freeze" and "freeze 1" turn it on. Unfreeze runs in either case.
                    HandPose.Freeze = _params.Count < 2 || _params[1] != "off";
                    HandPose.Unfreeze();
                    Out("заморозка остальных костей " + (HandPose.Freeze
                        ? "включена (снимок - в покое)"
                        : "выключена"));
                    return;
                case "open":
                    HandPose.PresetOpen();
                    Out("заготовка «ладонь» включена, костей " + HandPose.Overrides.Count);
                    return;
                // Prints each bone as a C# assignment line. Camera-relative bones print their
                // current local Euler angles, taken at the moment of the command, and are written
                // as Overrides entries too, so pasting them back gives fixed angles.
                case "save":
                    foreach (var _kvp in HandPose.Overrides)
                        Out("Overrides[\"" + _kvp.Key + "\"] = new Vector3(" +
                            HandPose.F(_kvp.Value.x) + "f, " + HandPose.F(_kvp.Value.y) + "f, " +
                            HandPose.F(_kvp.Value.z) + "f);");
                    foreach (var _kvp in HandPose.CamOverrides)
                    {
                        var _t = HandPose.Bone(_kvp.Key);
                        if (_t != null)
                            Out("Overrides[\"" + _kvp.Key + "\"] = new Vector3(" +
                                HandPose.F(_t.localEulerAngles.x) + "f, " + HandPose.F(_t.localEulerAngles.y) +
                                "f, " + HandPose.F(_t.localEulerAngles.z) + "f);   // от камеры (aim)");
                    }
                    Out("всего костей " + HandPose.Overrides.Count + " + от камеры " +
                        HandPose.CamOverrides.Count + ", включена " + HandPose.Enabled);
                    return;
                // поворот кости относительно камеры: наклон, от себя, разворот
                case "aim" when _params.Count >= 2:
                    {
                        var _pitch = 0f;
                        var _yaw = 0f;
                        var _roll = 0f;
                        if (_params.Count >= 3) Num(_params[2], out _pitch);
                        if (_params.Count >= 4) Num(_params[3], out _yaw);
                        if (_params.Count >= 5) Num(_params[4], out _roll);
                        if (HandPose.Bone(_params[1]) == null) { Out("нет кости " + _params[1]); return; }
                        HandPose.Overrides.Remove(_params[1]);
                        HandPose.CamOverrides[_params[1]] = HandPose.PalmToCamera(_pitch, _yaw, _roll);
                        HandPose.Enabled = true;
                        Out(_params[1] + " от камеры: наклон " + HandPose.F(_pitch) + ", от себя " +
                            HandPose.F(_yaw) + ", разворот " + HandPose.F(_roll));
                        return;
                    }
                // The Remove call runs inside the guard, so this case matches only if the bone
                // really was camera-relative. Otherwise control reaches the bare "unaim" label and
                // the help text is printed.
                case "unaim" when _params.Count >= 2 && HandPose.CamOverrides.Remove(_params[1]):
                    Out(_params[1] + " - снова от родителя (от аниматора или заданная)");
                    return;
                case "show" when _params.Count >= 2:
                    {
                        var _t = HandPose.Bone(_params[1]);
                        // The source is reported in order of precedence: camera first, then a set
                        // override, then the animator.
                        Out(_t != null
                            ? _params[1] + " = " + HandPose.F(_t.localEulerAngles) +
                              (HandPose.CamOverrides.ContainsKey(_params[1]) ? " (от камеры)" : HandPose.Overrides.ContainsKey(_params[1]) ? " (задана)" : " (от аниматора)")
                            : "нет кости " + _params[1]);
                        return;
                    }
                // сгиб и веер пальцев правой или левой руки
                case "fingers" when _params.Count >= 3 && (_params[1] == "Right" || _params[1] == "Left") &&
                                    Num(_params[2], out var _curl):
                    {
                        var _spread = 0f;
                        if (_params.Count >= 4) Num(_params[3], out _spread);
                        HandPose.SetFingers(_params[1], _curl, _spread);
                        HandPose.Enabled = true;
                        Out("пальцы " + _params[1] + ": сгиб " + HandPose.F(_curl) + ", веер " + HandPose.F(_spread));
                        return;
                    }
                // поправка к повороту кости - add <кость> dx dy dz
                case "add" when _params.Count >= 5 && Num(_params[2], out var _dx) &&
                                Num(_params[3], out var _dy) && Num(_params[4], out var _dz):
                    {
                        var _name = _params[1];
                        var _bone = HandPose.Bone(_name);
                        if (_bone == null) { Out("нет кости " + _name); return; }
                        var _cur = HandPose.Overrides.TryGetValue(_name, out var _v) ? _v : _bone.localEulerAngles;
                        HandPose.Overrides[_name] = _cur + new Vector3(_dx, _dy, _dz);
                        HandPose.Enabled = true;
                        Out(_name + " = " + HandPose.F(HandPose.Overrides[_name]));
                        return;
                    }
                // These bare labels catch the keyword subcommands whose guards failed and send
                // them to the help text. Without them, "add 1 2 3" (only four words, too few for
                // add) would reach the catch-all below and be read as a bone named "add".
                case "aim":
                case "unaim":
                case "show":
                case "fingers":
                case "add":
                    break;
                // This catch-all treats the first word as a bone name and sets its absolute local
                // angles. Words already matched above, such as "on", can never be used as bone
                // names here.
                case var _name when _params.Count >= 4 && Num(_params[1], out var _x) &&
                                    Num(_params[2], out var _y) && Num(_params[3], out var _z):
                    {
                        if (HandPose.Bone(_name) == null) { Out("нет кости " + _name); return; }
                        HandPose.CamOverrides.Remove(_name);  // заданный поворот главнее наклона от камеры
                        HandPose.Overrides[_name] = new Vector3(_x, _y, _z);
                        HandPose.Enabled = true;
                        Out(_name + " = " + HandPose.F(HandPose.Overrides[_name]));
                        return;
                    }
            }

            // Reached on empty input, unknown words, or any guard that failed.
            Out(getDescription());
        }
    }

    // посадка модели в руке
    public static class HeldTweak
    {
        public static bool Enabled;
        public static Vector3 Pos;            // метры
        public static Vector3 Rot;
        public static float Scale = 1f;
        public static string Item;            // для чего задано

        // исходный локальный трансформ каждого ребенка модели, чтобы повороты не копились
        private static readonly Dictionary<int, (Vector3 Pos, Quaternion Rot, Vector3 Scale)> _base =
            new Dictionary<int, (Vector3 Pos, Quaternion Rot, Vector3 Scale)>();

        /// <summary>
        /// Returns null if any link in the chain is missing: game manager, world, player or
        /// inventory.
        /// </summary>
        public static Transform Model()
        {
            return GameManager.Instance?.World?.GetPrimaryPlayer()?.inventory?.GetHoldingItemTransform();
        }

        public static string HeldName()
        {
            return GameManager.Instance?.World?.GetPrimaryPlayer()?.inventory?.holdingItem?.Name;
        }

        // модифицируем дочерние трансформы модели, а не саму модель
        public static void Apply()
        {
            var _model = Model();
            if (_model == null || (Enabled && HeldName() != Item))
                return;
            for (var _i = 0; _i < _model.childCount; _i++)
            {
                var _child = _model.GetChild(_i);
                var _id = _child.GetInstanceID();
                if (!_base.TryGetValue(_id, out var _b))
                {
                    if (!Enabled)
                        continue;
                    _b = (_child.localPosition, _child.localRotation, _child.localScale);
                    _base[_id] = _b;
                }
                if (Enabled)
                {
                    // Position is scaled around the model origin and then shifted. For example, a
                    // base of (0.1,0,0) with Scale 2 and Pos (0,0.05,0) gives (0.2,0.05,0). Rot is
                    // multiplied on the left, so it turns the child in the model's space.
                    _child.localPosition = Scale * _b.Pos + Pos;
                    _child.localRotation = Quaternion.Euler(Rot) * _b.Rot;
                    _child.localScale = _b.Scale * Scale;
                }
                else
                {
                    _child.localPosition = _b.Pos;
                    _child.localRotation = _b.Rot;
                    _child.localScale = _b.Scale;
                    // Dropping the entry means the next enable records a fresh base from whatever
                    // transform the child has at that time.
                    _base.Remove(_id);
                }
            }
        }

        // меняет хват предмета в руке и заново берет предмет - копия значения с Seed + 1
        public static string SetHold(int _hold)
        {
            var _player = GameManager.Instance?.World?.GetPrimaryPlayer();
            var _inv = _player?.inventory;
            var _data = _inv?.holdingItemData;
            if (_data?.item == null)
                return "в руке ничего";
            if ((_player.Hand != null && _player.Hand.isSwitching) || _inv.IsHoldingItemActionRunning())
                return "рука занята - повторите";
            var _old = _data.item.HoldType.Value;
            _data.item.HoldType.Value = _hold;
            var _value = (_data.physicalItemValue ?? _data.itemValue).Clone();
            _value.Seed = (ushort)(_value.Seed + 1);
            _data.physicalItemValue = _value;
            _inv.SetHoldingItemIdx(_inv.holdingItemIdx);
            return _data.item.Name + ": хват " + _old + " -> " + _hold;
        }

        /// <summary>
        /// Writes up to three decimals, drops trailing zeros and uses the invariant culture. For
        /// example, 2 gives "2" and 0.12345 gives "0.123".
        /// </summary>
        public static string F(float _v)
        {
            return _v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string F(Vector3 _v)
        {
            return F(_v.x) + " " + F(_v.y) + " " + F(_v.z);
        }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroHeld : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new[] { "necroheld" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: посадка модели в руке - pos x y z (см)|add x y z (см)|rot x y z|scale s|hold N|off|show";
        }

        /// <summary>
        /// Returns false with _v = 0 when index _i is past the end of the list.
        /// </summary>
        private static bool Num(List<string> _p, int _i, out float _v)
        {
            _v = 0f;
            return _p.Count > _i && float.TryParse(_p[_i].Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _v);
        }

        /// <summary>
        /// The non-short-circuit &amp; makes all three values get parsed. The result is true only
        /// if all three parse; any missing value is 0.
        /// </summary>
        private static bool Vec(List<string> _p, out Vector3 _v)
        {
            var _ok = Num(_p, 1, out var _x) & Num(_p, 2, out var _y) & Num(_p, 3, out var _z);
            _v = new Vector3(_x, _y, _z);
            return _ok;
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // With no arguments, the command acts as show.
            var _cmd = _params.Count > 0 ? _params[0] : "show";
            switch (_cmd)
            {
                // Input is in centimeters, so "pos 5 0 -2" sets Pos to (0.05, 0, -0.02).
                case "pos" when Vec(_params, out var _p):
                    HeldTweak.Pos = _p / 100f;
                    break;
                case "add" when Vec(_params, out var _a):
                    HeldTweak.Pos += _a / 100f;
                    break;
                case "rot" when Vec(_params, out var _r):
                    HeldTweak.Rot = _r;
                    break;
                // Zero or a negative scale fails the guard and falls through to the help text.
                case "scale" when Num(_params, 1, out var _s) && _s > 0:
                    HeldTweak.Scale = _s;
                    break;
                // The cast truncates toward zero, so "hold 2.7" uses 2.
                case "hold" when Num(_params, 1, out var _h):
                    Out(HeldTweak.SetHold((int)_h));
                    return;
                // Reached by a bare "hold" or by one with a non-number. It reports the current
                // hold type, or "нет" if no item is held.
                case "hold":
                    Out("хват предмета в руке: " +
                        (GameManager.Instance?.World?.GetPrimaryPlayer()?.inventory?.holdingItem?.HoldType.Value.ToString() ?? "нет"));
                    return;
                // Returns before the enable block below, so Item is kept. The next Apply restores
                // the recorded children.
                case "off":
                    HeldTweak.Enabled = false;
                    HeldTweak.Pos = HeldTweak.Rot = Vector3.zero;
                    HeldTweak.Scale = 1f;
                    Out("посадка сброшена");
                    return;
                // хват тела для ножа-для-нитей - 0 выключено (как у рук), иначе номер как у hold
                case "tphold" when Num(_params, 1, out var _v):
                    ThreadKnifeBody.TpHold = (int)_v;
                    Out("хват тела для ножа-для-нитей: " + ThreadKnifeBody.TpHold +
                        (ThreadKnifeBody.TpHold > 0 ? "" : " (выкл - как у рук)") + "; место в руке - при следующем доставании");
                    return;
                case "show":
                    break;
                default:
                    Out(getDescription());
                    return;
            }
            // Each successful edit enables the tweak. Item is captured only when moving from
            // disabled to enabled, so later edits keep targeting the first item even while another
            // one is held.
            if (_cmd != "show")
            {
                if (!HeldTweak.Enabled)
                    HeldTweak.Item = HeldTweak.HeldName();
                HeldTweak.Enabled = true;
            }
            // Pos is multiplied by 100 so it is shown in centimeters again, as it was typed.
            var _model = HeldTweak.Model();
            Out("предмет " + HeldTweak.Item + ", модель " + (_model != null ? _model.name : "нет") +
                ": сдвиг (см) " + HeldTweak.F(HeldTweak.Pos * 100f) + ", поворот " + HeldTweak.F(HeldTweak.Rot) +
                ", масштаб " + HeldTweak.F(HeldTweak.Scale) + (HeldTweak.Enabled ? "" : " (выключено)"));
        }

        /// <summary>
        /// Same output path as necropose, but with a different log prefix.
        /// </summary>
        private static void Out(string _s)
        {
            SdtdConsole.Instance.Output(_s);
            Debug.Log("[NecromancerTome] necroheld: " + _s);
        }
    }
}
