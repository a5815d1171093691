/*
 * Implements the "necrobody" console command, a live debugging tool for the player body's
 * Animator. Execute fetches the animator from NecroBody and branches on the first argument. Some
 * verbs only print state: parameters, layers and clips, the bone tree, the held item or the game's
 * grip offsets. Others write into NecroBody's shared static state (Params, Pose, Speed, Freeze,
 * ItemPos, ItemRot) or call its play, mimic and reset helpers. Num and Vec parse numeric arguments
 * without regard to culture, and Out sends every reply both to the game console and to the Unity
 * log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Audio;
using UnityEngine;
using NecromancerTome;

namespace NecromancerTome
{
    // команда "necrobody" - живая отладка тела: аниматор, его параметры, кости, анимации
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroBody : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new string[] { "necrobody" }; }
        public override string getDescription() { return "NecromancerTome: аниматор тела - params [ф]|clips|set п v|unset п|trigger п|speed k|freeze [off]|bones [ф]|show к|pose к x y z|add к dx dy dz|unpose к|item pos|rot|off|show|holdoffset [N]|anims [слово]|play имя [скорость]|play off|zdance [off]|mimic [id]|mimic off|save|off"; }

        /// <summary>
        /// Reads argument _i as a float. Commas become dots and parsing uses the invariant culture,
        /// so "1,5" and "1.5" both give 1.5. Returns false when the argument is absent or
        /// unparsable, and _v is then 0.
        /// </summary>
        static bool Num(List<string> _p, int _i, out float _v)
        {
            _v = 0f;
            return _p.Count > _i && float.TryParse(_p[_i].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out _v);
        }

        /// <summary>
        /// Reads three consecutive arguments starting at _i as x, y and z. If any one of them is
        /// missing or unparsable, the result is false and _v stays Vector3.zero, so a partial
        /// vector is never returned.
        /// </summary>
        static bool Vec(List<string> _p, int _i, out Vector3 _v)
        {
            _v = Vector3.zero;
            if (Num(_p, _i, out float x) && Num(_p, _i + 1, out float y) && Num(_p, _i + 2, out float z))
            {
                _v = new Vector3(x, y, z);
                return true;
            }
            return false;
        }

        static void Out(string _s)
        {
            SdtdConsole.Instance.Output(_s);
            // The console gets the whole multi-line text in one call, while the Unity log gets one
            // prefixed entry per line, so every line of a long dump carries the tag.
            foreach (string line in _s.Split('\n'))
                Debug.Log("[NecromancerTome] necrobody: " + line);
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            Animator anim = NecroBody.Anim();
            // A missing animator stops every verb, including the ones that only touch NecroBody's
            // stored state, such as unset, unpose, save and off.
            if (anim == null)
            {
                Out("нет аниматора тела (игрок не в мире?)");
                return;
            }
            // A missing verb or argument becomes an empty string. An empty verb falls to the
            // default help text, and an empty filter matches every name.
            string verb = _params.Count > 0 ? _params[0] : "";
            string arg = _params.Count > 1 ? _params[1] : "";
            switch (verb)
            {
                case "params":
                {
                    // все параметры аниматора тела: тип, значение, держим ли его
                    var sb = new System.Text.StringBuilder(
                        "аниматор " + anim.name + ", контроллер " + (anim.runtimeAnimatorController != null ? anim.runtimeAnimatorController.name : "нет"));
                    foreach (AnimatorControllerParameter p in anim.parameters)
                    {
                        // The optional filter is a case-insensitive substring of the parameter
                        // name, so "spe" matches a parameter named "Speed".
                        if (arg.Length > 0 && p.name.IndexOf(arg, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        // Triggers have no readable value and are shown as the word trigger, while
                        // bools print as 1 or 0.
                        string v = p.type == AnimatorControllerParameterType.Float ? NecroBody.F(anim.GetFloat(p.nameHash))
                            : p.type == AnimatorControllerParameterType.Int ? anim.GetInteger(p.nameHash).ToString()
                            : p.type == AnimatorControllerParameterType.Bool ? (anim.GetBool(p.nameHash) ? "1" : "0")
                            : "trigger";
                        // The "held" mark is shown for names present in NecroBody.Params, which
                        // only the set verb fills.
                        sb.Append("\n  ").Append(p.name).Append(" (").Append(p.type).Append(") = ").Append(v)
                          .Append(NecroBody.Params.ContainsKey(p.name) ? "  [держим]" : "");
                    }
                    Out(sb.ToString());
                    break;
                }
                case "clips":
                {
                    // на каких слоях что играет и с каким весом
                    var sb = new System.Text.StringBuilder("слоёв " + anim.layerCount);
                    // For each layer this lists the current clips with their weights, formatted to
                    // at most two decimals: 0.333 prints as 0.33 and 1 prints as 1.
                    for (int l = 0; l < anim.layerCount; l++)
                    {
                        string clips = "";
                        foreach (AnimatorClipInfo c in anim.GetCurrentAnimatorClipInfo(l))
                            clips += (clips.Length > 0 ? ", " : "") + (c.clip != null ? c.clip.name : "?") + " x" + c.weight.ToString("0.##");
                        sb.Append("\n  ").Append(l).Append(' ').Append(anim.GetLayerName(l)).Append(" вес ").Append(anim.GetLayerWeight(l).ToString("0.##"))
                          .Append(": ").Append(clips);
                    }
                    Out(sb.ToString());
                    break;
                }
                case "set":
                {
                    // The value is argument 2, as in "set Speed 2". Without a parsable number, the
                    // usage text is printed and nothing changes.
                    if (!Num(_params, 2, out float v))
                    {
                        Out(getDescription());
                        break;
                    }
                    // The value is recorded in Params only after SetParam reports success, so an
                    // unknown name never ends up held.
                    if (NecroBody.SetParam(anim, arg, v))
                    {
                        // держим значение параметра, пока не отпустят
                        NecroBody.Params[arg] = v;
                        Out(arg + " = " + NecroBody.F(v) + " (держим; unset - отпустить)");
                    }
                    else
                        Out("нет параметра " + arg + " (necrobody params)");
                    break;
                }
                case "unset":
                    // Remove's result tells a held name apart from one that was never set.
                    Out(NecroBody.Params.Remove(arg) ? arg + " отпущен" : arg + " не был задан");
                    break;
                case "trigger":
                    // A trigger is sent once as the value 1 and is not recorded in Params, so it
                    // is never held or listed by save.
                    Out(NecroBody.SetParam(anim, arg, 1f) ? "сработал " + arg : "нет параметра " + arg);
                    break;
                case "speed":
                    // The speed is written both to NecroBody.Speed and to the live animator, so it
                    // takes effect at once and is reported by save.
                    if (Num(_params, 1, out float sp))
                    {
                        NecroBody.Speed = sp;
                        anim.speed = sp;
                        Out("скорость аниматора тела " + NecroBody.F(sp));
                    }
                    else
                        Out(getDescription());
                    break;
                case "freeze":
                    // Any argument other than "off", including none, turns freezing on. Unfreeze
                    // is called in both cases, before the reply is printed.
                    NecroBody.Freeze = arg != "off";
                    NecroBody.Unfreeze();
                    Out("заморозка тела " + (NecroBody.Freeze ? "включена (снимок - в этом кадре)" : "выключена"));
                    break;
                case "bones":
                {
                    var sb = new System.Text.StringBuilder();
                    int n = 0;
                    // The walk starts at the animator's own transform, and n counts only the bones
                    // that pass the filter.
                    Dump(anim.transform, 0, arg, sb, ref n);
                    // Each entry in sb already begins with a newline, so the tree follows the
                    // count line directly.
                    Out("костей " + n + (arg.Length > 0 ? " (фильтр " + arg + ")" : "") + sb);
                    break;
                }
                case "show":
                {
                    Transform t = NecroBody.Bone(arg);
                    // "(задана)" means the bone has an entry in Pose. Otherwise the angles shown
                    // are whatever the animator left on the bone.
                    Out(t != null ? arg + " = " + NecroBody.F(t.localEulerAngles) + (NecroBody.Pose.ContainsKey(arg) ? " (задана)" : " (от аниматора)") + ", поз. " + NecroBody.F(t.localPosition) : "нет кости " + arg);
                    break;
                }
                case "pose":
                    // The bone name is argument 1 and the angles are arguments 2 to 4, so "pose
                    // Head 10 0 -5" stores (10, 0, -5) for Head. The bone must exist before
                    // anything is stored.
                    if (!Vec(_params, 2, out Vector3 pv))
                    {
                        Out(getDescription());
                        break;
                    }
                    if (NecroBody.Bone(arg) == null)
                        Out("нет кости " + arg);
                    else
                    {
                        NecroBody.Pose[arg] = pv;
                        Out(arg + " = " + NecroBody.F(pv));
                    }
                    break;
                case "add":
                {
                    if (!Vec(_params, 2, out Vector3 d))
                    {
                        Out(getDescription());
                        break;
                    }
                    Transform t = NecroBody.Bone(arg);
                    if (t == null)
                        Out("нет кости " + arg);
                    else
                    {
                        // Adding starts from the held pose if there is one, else from the bone's
                        // current local angles. For example, a held (10, 0, 0) with "add Head 5 0
                        // 0" becomes (15, 0, 0). Either way the bone is held afterwards.
                        Vector3 from = NecroBody.Pose.TryGetValue(arg, out Vector3 p) ? p : t.localEulerAngles;
                        NecroBody.Pose[arg] = from + d;
                        Out(arg + " = " + NecroBody.F(NecroBody.Pose[arg]));
                    }
                    break;
                }
                case "unpose":
                    Out(NecroBody.Pose.Remove(arg) ? arg + " отпущена" : arg + " не была задана");
                    break;
                case "item":
                {
                    EntityAlive player = NecroBody.Player();
                    // host is only found when the avatar controller is an
                    // AvatarMultiBodyController; otherwise it is null and the report says "нет".
                    AvatarController av = player != null ? player.emodel?.avatarController : null;
                    Transform host = (av as AvatarMultiBodyController)?.heldItemTransform;
                    // Positions are typed in centimetres and stored in metres: "item pos 5 0 -2"
                    // stores (0.05, 0, -0.02). Rotation is stored as typed. Any other argument, or
                    // a pos or rot with bad numbers, changes nothing and only prints the report.
                    if (arg == "pos" && Vec(_params, 2, out Vector3 ip))
                        NecroBody.ItemPos = ip / 100f;
                    else if (arg == "rot" && Vec(_params, 2, out Vector3 ir))
                        NecroBody.ItemRot = ir;
                    else if (arg == "off")
                    {
                        // Clearing both values breaks out before the report, so "off" prints only
                        // its own message.
                        NecroBody.ItemPos = null;
                        NecroBody.ItemRot = null;
                        Out("место предмета - как у игры (при следующем доставании)");
                        break;
                    }
                    Out("предмет в руке тела " + (host != null ? host.name + ": поз. (см) " + NecroBody.F(host.localPosition * 100f) + ", пов. " + NecroBody.F(host.localEulerAngles) : "нет") + (NecroBody.ItemPos != null || NecroBody.ItemRot != null ? " [держим]" : ""));
                    break;
                }
                case "holdoffset":
                {
                    // смещение, которое игра задаёт для хвата предмета в руке
                    int holdType;
                    // An explicit number is truncated, so "holdoffset 3.7" uses grip 3. Without a
                    // number, the held item's HoldType is used, or 0 when the player, inventory or
                    // item is missing.
                    if (Num(_params, 1, out float holdArg))
                        holdType = (int)holdArg;
                    else
                    {
                        EntityAlive holder = NecroBody.Player();
                        holdType = holder?.inventory?.holdingItem?.HoldType.Value ?? 0;
                    }
                    // An index outside the offset table gets a message instead of the offset.
                    if (holdType < 0 || holdType >= AnimationGunjointOffsetData.AnimationGunjointOffset.Length) { Out("нет хвата " + holdType); break; }
                    // The offset's position is multiplied by 100 so it is shown in centimetres,
                    // the same unit that item pos accepts.
                    AnimationGunjointOffsetData.AnimationGunjointOffsets offset = AnimationGunjointOffsetData.AnimationGunjointOffset[holdType];
                    Out("хват " + holdType + ": смещение игры поз. (см) " + NecroBody.F(offset.position * 100f) + ", пов. " + NecroBody.F(offset.rotation));
                    break;
                }
                case "save":
                {
                    // строки для вставки в код - когда поза найдена
                    var sb = new System.Text.StringBuilder("заданное:");
                    // Held parameters print as plain lines, while held poses print in the form of
                    // C# Pose assignments with f suffixes, ready to copy.
                    foreach (KeyValuePair<string, float> p in NecroBody.Params)
                        sb.Append("\n  param ").Append(p.Key).Append(" = ").Append(NecroBody.F(p.Value));
                    foreach (KeyValuePair<string, Vector3> p in NecroBody.Pose)
                        sb.Append("\n  Pose[\"").Append(p.Key).Append("\"] = new Vector3(").Append(NecroBody.F(p.Value.x)).Append("f, ").Append(NecroBody.F(p.Value.y)).Append("f, ").Append(NecroBody.F(p.Value.z)).Append("f);");
                    // ItemPos is stored in metres and printed back in centimetres, matching what
                    // item pos accepted.
                    if (NecroBody.ItemPos != null)
                        sb.Append("\n  item pos (см) ").Append(NecroBody.F(NecroBody.ItemPos.Value * 100f));
                    if (NecroBody.ItemRot != null)
                        sb.Append("\n  item rot ").Append(NecroBody.F(NecroBody.ItemRot.Value));
                    sb.Append("\n  speed ").Append(NecroBody.F(NecroBody.Speed)).Append(", freeze ").Append(NecroBody.Freeze);
                    Out(sb.ToString());
                    break;
                }
                case "anims":
                {
                    // анимации в памяти: выбираем для play
                    List<AnimationClip> found = NecroBody.FindClips(arg);
                    // The header shows the full match count, even when the list below is cut
                    // short.
                    var sb = new System.Text.StringBuilder("анимаций в памяти" + (arg.Length > 0 ? " со словом " + arg : "") + ": " + found.Count);
                    int n = 0;
                    foreach (AnimationClip c in found)
                    {
                        // At most 200 clips are listed. When a 201st exists, a hint to narrow the
                        // word is added instead.
                        if (n++ >= 200)
                        {
                            sb.Append("\n  ... (уточните слово)");
                            break;
                        }
                        // The clip length is printed in seconds, and clips without humanoid motion
                        // are marked.
                        sb.Append("\n  ").Append(c.name).Append("  ").Append(NecroBody.F(c.length)).Append(" с").Append(c.humanMotion ? "" : " [не гуманоид]");
                    }
                    Out(sb.ToString());
                    break;
                }
                case "play":
                {
                    if (arg == "off")
                    {
                        NecroBody.StopPlay();
                        Out("анимация снята");
                        break;
                    }
                    // The playback speed is argument 2 and defaults to 1 when it is missing or
                    // unparsable. Play's returned text is printed as the reply.
                    if (arg.Length > 0)
                        Out(NecroBody.Play(arg, Num(_params, 2, out float speed) ? speed : 1f));
                    else
                        Out(getDescription());
                    break;
                }
                case "zdance":
                {
                    // The reply treats the search as zombies within 30 m; with no result, nothing
                    // changes.
                    EntityAlive z = NecroBody.Nearest(30f, true);
                    if (z == null)
                    {
                        Out("рядом (30 м) нет зомби");
                        break;
                    }
                    // Any argument other than "off", including none, starts the dance.
                    z.SetDancing(arg != "off");
                    Out(z.EntityName + " (id " + z.entityId + ") " + (arg != "off" ? "танцует" : "перестал танцевать"));
                    break;
                }
                case "mimic":
                {
                    if (arg == "off")
                    {
                        NecroBody.StopMimic();
                        Out("тело больше не повторяет");
                        break;
                    }
                    EntityAlive src = null;
                    // A numeric id is truncated and looked up in the world. A missing id or a
                    // non-living entity gives null. Without an id, the nearest entity from
                    // NecroBody.Nearest(30f, false) is used.
                    if (Num(_params, 1, out float id))
                        src = GameManager.Instance.World.GetEntity((int)id) as EntityAlive;
                    else
                        src = NecroBody.Nearest(30f, false);
                    Out(src == null ? "нет источника (id или существо в 30 м)" : NecroBody.Mimic(src));
                    break;
                }
                case "off":
                    // Reset drops everything held through this command; the reply says the body
                    // now behaves as the game's own.
                    NecroBody.Reset();
                    Out("тело - как у игры");
                    break;
                default: Out(getDescription()); break;
            }
        }

        // дерево костей с углами и позициями, с фильтром по имени
        static void Dump(Transform _t, int _depth, string _filter, System.Text.StringBuilder _sb, ref int _n)
        {
            // The walk is depth-first with parents first. A bone that fails the filter is skipped,
            // but its children are still searched, so matches keep the indentation of their real
            // depth, two spaces per level. Bones whose own GameObject is inactive are marked
            // "[выкл]".
            if (_filter.Length == 0 || _t.name.IndexOf(_filter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _n++;
                _sb.Append('\n').Append(new string(' ', _depth * 2)).Append(_t.name).Append(_t.gameObject.activeSelf ? "" : " [выкл]")
                   .Append("  пов. ").Append(NecroBody.F(_t.localEulerAngles)).Append("  поз. ").Append(NecroBody.F(_t.localPosition));
            }
            for (int i = 0; i < _t.childCount; i++)
                Dump(_t.GetChild(i), _depth + 1, _filter, _sb, ref _n);
        }
    }
}
