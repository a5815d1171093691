// Part of the stand-in for the host game's engine (animation, playables, joints): inert, holds values; a trigger runs its state for the state's length.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public int nameHash;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
    }

    public struct AnimatorClipInfo { public AnimationClip clip; public float weight; }
    public struct AnimatorStateInfo { public int shortNameHash; public float length, normalizedTime; }

    /// <summary>A controller: its parameters and, per trigger, a state of some length whose behaviours are entered and left.</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        internal readonly Dictionary<int, (float length, StateMachineBehaviour[] behaviours)> triggerStates = new Dictionary<int, (float, StateMachineBehaviour[])>();
        public RuntimeAnimatorController(string _name) { name = _name; }
        public void AddParameter(string _name, AnimatorControllerParameterType _type, float _default = 0f)
        {
            List<AnimatorControllerParameter> l = new List<AnimatorControllerParameter>(parameters);
            l.Add(new AnimatorControllerParameter { name = _name, nameHash = Animator.StringToHash(_name), type = _type, defaultFloat = _default, defaultInt = (int)_default, defaultBool = _default != 0f });
            parameters = l.ToArray();
        }
        public void AddTriggerState(string _trigger, float _length, params StateMachineBehaviour[] _behaviours) { triggerStates[Animator.StringToHash(_trigger)] = (_length, _behaviours); }
    }

    /// <summary>Keeps the parameter values set on it, layer weights and speed; a trigger with a state in the controller enters and later leaves that state.</summary>
    public partial class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        private List<AnimatorControllerParameter> pars = new List<AnimatorControllerParameter>();
        private Dictionary<int, float> values = new Dictionary<int, float>();
        private List<float> layerWeights = new List<float> { 1f };
        private RuntimeAnimatorController controller;
        private int stateHash;
        internal AnimationClip playingClip;
        public float speed = 1f;
        public AnimatorCullingMode cullingMode;

        public static int StringToHash(string _name)
        {
            uint h = 2166136261;
            foreach (char c in _name ?? "") h = (h ^ c) * 16777619;
            names[(int)h] = _name;
            return (int)h;
        }
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return controller; }
            set { controller = value; pars.Clear(); values.Clear(); if (value != null) foreach (AnimatorControllerParameter p in value.parameters) { pars.Add(p); values[p.nameHash] = Default(p); } }
        }
        public AnimatorControllerParameter[] parameters { get { return pars.ToArray(); } }
        /// <summary>
        /// Always one layer in this stub, whatever the controller holds, while Unity counts the
        /// controller's layers.
        /// </summary>
        public int layerCount { get { return layerWeights.Count; } }
        private static float Default(AnimatorControllerParameter _p) { return _p.type == AnimatorControllerParameterType.Float ? _p.defaultFloat : _p.type == AnimatorControllerParameterType.Int ? _p.defaultInt : _p.defaultBool ? 1f : 0f; }
        private float Get(int _h) { return values.TryGetValue(_h, out float v) ? v : 0f; }
        private void Set(int _h, float _v, AnimatorControllerParameterType _t)
        {
            // An unknown parameter is added to the list here, while Unity keeps the parameter list
            // as the controller defines it and logs a warning instead.
            if (!values.ContainsKey(_h)) pars.Add(new AnimatorControllerParameter { name = names.TryGetValue(_h, out string n) ? n : _h.ToString(), nameHash = _h, type = _t });
            values[_h] = _v;
        }
        public float GetFloat(string _name) { return Get(StringToHash(_name)); }
        public float GetFloat(int _id) { return Get(_id); }
        public void SetFloat(string _name, float _v) { Set(StringToHash(_name), _v, AnimatorControllerParameterType.Float); }
        public void SetFloat(int _id, float _v) { Set(_id, _v, AnimatorControllerParameterType.Float); }
        public int GetInteger(string _name) { return (int)Get(StringToHash(_name)); }
        public int GetInteger(int _id) { return (int)Get(_id); }
        public void SetInteger(string _name, int _v) { Set(StringToHash(_name), _v, AnimatorControllerParameterType.Int); }
        public void SetInteger(int _id, int _v) { Set(_id, _v, AnimatorControllerParameterType.Int); }
        public bool GetBool(string _name) { return Get(StringToHash(_name)) != 0f; }
        public bool GetBool(int _id) { return Get(_id) != 0f; }
        public void SetBool(string _name, bool _v) { Set(StringToHash(_name), _v ? 1f : 0f, AnimatorControllerParameterType.Bool); }
        public void SetBool(int _id, bool _v) { Set(_id, _v ? 1f : 0f, AnimatorControllerParameterType.Bool); }
        public void SetTrigger(string _name) { SetTrigger(StringToHash(_name)); }
        public void SetTrigger(int _id)
        {
            Set(_id, 1f, AnimatorControllerParameterType.Trigger);
            // Here the trigger enters its state at once, inside this call, and is cleared only
            // when the controller has a state for it, while Unity records the trigger and consumes
            // it when a transition fires during its own update.
            if (controller == null || !controller.triggerStates.TryGetValue(_id, out var st) || stateHash == _id) return;
            values[_id] = 0f;
            stateHash = _id;
            AnimatorStateInfo info = new AnimatorStateInfo { shortNameHash = _id, length = st.length };
            foreach (StateMachineBehaviour b in st.behaviours) b.OnStateEnter(this, info, 0);
            ThreadManager.StartCoroutine(LeaveState(_id, info, st.behaviours));
        }
        private IEnumerator LeaveState(int _id, AnimatorStateInfo _info, StateMachineBehaviour[] _bs)
        {
            for (float t = 0f; t < _info.length && !destroyed; t += Time.deltaTime * speed)
            {
                _info.normalizedTime = _info.length > 0f ? t / _info.length : 1f;
                foreach (StateMachineBehaviour b in _bs) b.OnStateUpdate(this, _info, 0);
                yield return null;
            }
            if (stateHash == _id) stateHash = 0;
            foreach (StateMachineBehaviour b in _bs) b.OnStateExit(this, _info, 0);
        }
        public float GetLayerWeight(int _layer) { return _layer >= 0 && _layer < layerWeights.Count ? layerWeights[_layer] : 0f; }
        /// <summary>
        /// Fixed names here, while Unity returns the name the controller gives the layer.
        /// </summary>
        public string GetLayerName(int _layer) { return _layer == 0 ? "Base Layer" : "Layer " + _layer; }
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int _layer)
        {
            // Reports only a clip set through an AnimationPlayableOutput, on layer 0 with full
            // weight, while Unity reports the clips of the current state with their blend weights.
            return _layer == 0 && playingClip != null ? new[] { new AnimatorClipInfo { clip = playingClip, weight = 1f } } : new AnimatorClipInfo[0];
        }
        /// <summary>
        /// Always false here, while Unity reports whether the layer is in a transition.
        /// </summary>
        public bool IsInTransition(int _layer) { return false; }
        internal override Object Clone()
        {
            Animator a = (Animator)base.Clone();
            a.pars = new List<AnimatorControllerParameter>(pars); a.values = new Dictionary<int, float>(values); a.layerWeights = new List<float>(layerWeights); a.stateHash = 0;
            return a;
        }
        /// <summary>Puts every parameter back to its default and leaves the current state.</summary>
        public void Rebind() { stateHash = 0; foreach (AnimatorControllerParameter p in pars) values[p.nameHash] = Default(p); }
    }

    public partial class AnimationClip : Object
    {
        public float length = 1f;
        public bool isLooping, humanMotion = true;
    }

    public partial class StateMachineBehaviour : Object
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public class Rigidbody : Component { }
    public class HingeJoint : Component { public Rigidbody connectedBody; }
}
namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    /// <summary>A graph of playables: valid from Create to Destroy; while playing, its clip playables advance with game time.</summary>
    public partial struct PlayableGraph
    {
        internal class Data { public string name; public bool valid = true, playing; public DirectorUpdateMode mode = DirectorUpdateMode.GameTime; public Animator target; }
        internal Data data;
        public static PlayableGraph Create(string _name = null) { return new PlayableGraph { data = new Data { name = _name } }; }
        public bool IsValid() { return data != null && data.valid; }
        public bool IsPlaying() { return IsValid() && data.playing; }
        public void Play() { if (IsValid()) data.playing = true; }
        public void SetTimeUpdateMode(DirectorUpdateMode _mode) { if (IsValid()) data.mode = _mode; }
        public void Destroy()
        {
            if (!IsValid()) return;
            data.valid = data.playing = false;
            if (data.target != null) data.target.playingClip = null;
        }
    }
}
namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public partial struct AnimationClipPlayable
    {
        internal class Data { public PlayableGraph graph; public AnimationClip clip; public double time, speed = 1; public float last; }
        internal Data data;
        public static AnimationClipPlayable Create(PlayableGraph _graph, AnimationClip _clip) { return new AnimationClipPlayable { data = new Data { graph = _graph, clip = _clip, last = Time.time } }; }
        public AnimationClip GetAnimationClip() { return data?.clip; }
        public void SetSpeed(double _speed) { Advance(); if (data != null) data.speed = _speed; }
        public void SetTime(double _time) { Advance(); if (data != null) data.time = _time; }
        public double GetTime() { Advance(); return data != null ? data.time : 0; }
        private void Advance()
        {
            if (data == null) return;
            float now = data.graph.IsValid() && data.graph.data.mode == DirectorUpdateMode.UnscaledGameTime ? Time.unscaledTime : Time.time;
            if (data.graph.IsPlaying()) data.time += (now - data.last) * data.speed;
            data.last = now;
        }
    }

    public struct AnimationPlayableOutput
    {
        private PlayableGraph graph;
        public static AnimationPlayableOutput Create(PlayableGraph _graph, string _name, Animator _target)
        {
            if (_graph.IsValid()) _graph.data.target = _target;
            return new AnimationPlayableOutput { graph = _graph };
        }
        public Animator GetTarget() { return graph.IsValid() ? graph.data.target : null; }
        public void SetSourcePlayable(AnimationClipPlayable _playable) { if (GetTarget() != null) graph.data.target.playingClip = _playable.GetAnimationClip(); }
    }
}
