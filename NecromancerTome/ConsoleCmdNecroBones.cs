/*
 * Implements the "necrobones" console command, which writes diagnostics about the local player's
 * first-person arm rig to the Unity log. Execute finds the rig on the primary player's EModelSDCS
 * model and logs the held item and the rig's full scene path. It then logs a depth-first dump of
 * every transform under the rig, and the state of the nearest Animator: each parameter's value,
 * and each layer's weight with its playing clips. The console itself only gets a short error or
 * the bone count.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome
{
    [Preserve]
    public class ConsoleCmdNecroBones : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new string[] { "necrobones" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: дерево костей рук от первого лица и параметры аниматора - в лог";
        }

        /// <summary>
        /// Prefix on every log line, so this command's output can be filtered out of the shared
        /// game log.
        /// </summary>
        private const string Tag = "[NecromancerTome] necrobones: ";

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            EntityPlayerLocal _player = GameManager.Instance.World?.GetPrimaryPlayer();
            // No world or no local player gives silent exit with no console message.
            if (_player == null) return;
            EModelSDCS _em = _player.emodel as EModelSDCS;
            if (_em == null || _em.baseRigFP == null)
            {
                SdtdConsole.Instance.Output("риг рук от первого лица не найден (EModelSDCS.baseRigFP)");
                return;
            }
            Transform _rig = _em.baseRigFP.transform;
            ItemClass _held = _player.inventory?.holdingItem;
            // HoldType is logged via .Value, so it assumes a held item always has a HoldType set.
            Debug.Log(Tag + "в руке " + (_held == null ? "ничего" : _held.GetItemName() + ", HoldType " + _held.HoldType.Value)
                + ", вид от первого лица " + _em.IsFPV);
            Debug.Log(Tag + "путь рига: " + PathOf(_rig));
            int _count = 0;
            StringBuilder _sb = new StringBuilder();
            // Dump fills one builder and increments _count once per transform, the rig root
            // included, so a rig with 40 descendants reports 41.
            Dump(_rig, 0, _sb, ref _count);
            // Each dump line is logged separately so every line carries Tag; the trailing newline
            // yields an empty last piece, which is skipped.
            foreach (string _line in _sb.ToString().Split('\n'))
                if (_line.Length > 0) Debug.Log(Tag + _line);
            // Searches the rig and its children, inactive ones included, first; only if none is
            // found does it walk up the parents.
            Animator _anim = _rig.GetComponentInChildren<Animator>(true) ?? _rig.GetComponentInParent<Animator>();
            if (_anim != null)
            {
                Debug.Log(Tag + "аниматор на " + _anim.name + ", контроллер "
                    + (_anim.runtimeAnimatorController != null ? _anim.runtimeAnimatorController.name : "нет"));
                foreach (AnimatorControllerParameter _p in _anim.parameters)
                {
                    // Trigger parameters have no readable stored value here, so they print the
                    // literal "trigger".
                    string _v = _p.type == AnimatorControllerParameterType.Float ? _anim.GetFloat(_p.nameHash).ToString("0.###")
                        : _p.type == AnimatorControllerParameterType.Int ? _anim.GetInteger(_p.nameHash).ToString()
                        : _p.type == AnimatorControllerParameterType.Bool ? _anim.GetBool(_p.nameHash).ToString() : "trigger";
                    Debug.Log(Tag + "  параметр " + _p.name + " (" + _p.type + ") = " + _v);
                }
                for (int _layer = 0; _layer < _anim.layerCount; _layer++)
                {
                    AnimatorClipInfo[] _clips = _anim.GetCurrentAnimatorClipInfo(_layer);
                    string _names = "";
                    foreach (AnimatorClipInfo _c in _clips)
                        _names += (_names.Length > 0 ? ", " : "") + (_c.clip != null ? _c.clip.name : "?") + " x" + _c.weight.ToString("0.##");
                    Debug.Log(Tag + "  слой " + _layer + " " + _anim.GetLayerName(_layer) + " вес "
                        + _anim.GetLayerWeight(_layer).ToString("0.##") + ": " + _names);
                }
            }
            else Debug.Log(Tag + "аниматор не найден");
            SdtdConsole.Instance.Output("костей рук: " + _count + " - дерево и параметры аниматора в логе (строки necrobones)");
        }

        /// <summary>
        /// Recursive pre-order walk: indents by two spaces per depth level, marks locally inactive
        /// objects, and writes local Euler rotation to one decimal and local position to three.
        /// </summary>
        private static void Dump(Transform _t, int _depth, StringBuilder _sb, ref int _count)
        {
            _count++;
            Vector3 _rot = _t.localEulerAngles;
            Vector3 _pos = _t.localPosition;
            _sb.Append(new string(' ', _depth * 2)).Append(_t.name)
                .Append(_t.gameObject.activeSelf ? "" : " [выкл]")
                .Append("  пов. ").Append(_rot.x.ToString("0.#")).Append(' ').Append(_rot.y.ToString("0.#"))
                .Append(' ').Append(_rot.z.ToString("0.#"))
                .Append("  поз. ").Append(_pos.x.ToString("0.###")).Append(' ').Append(_pos.y.ToString("0.###"))
                .Append(' ').Append(_pos.z.ToString("0.###")).Append('\n');
            for (int _i = 0; _i < _t.childCount; _i++) Dump(_t.GetChild(_i), _depth + 1, _sb, ref _count);
        }

        private static string PathOf(Transform _t)
        {
            string _path = _t.name;
            // Prepends each ancestor's name until the scene root, so a rig under A/B yields
            // "A/B/rig".
            for (Transform _p = _t.parent; _p != null; _p = _p.parent) _path = _p.name + "/" + _path;
            return _path;
        }
    }
}
