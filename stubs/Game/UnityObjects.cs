// Part of the stand-in for the host game and its engine (Unity objects, components, coroutines): not the real thing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class PreserveAttribute : Attribute { }
}

namespace UnityEngine
{
    /// <summary>Components added with the one that carries this attribute.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute { public readonly Type Type; public RequireComponent(Type _t) { Type = _t; } }

    public class Object
    {
        private string objName = "";
        public virtual string name { get { return objName; } set { objName = value; } }
        internal bool destroyed;

        public static implicit operator bool(Object _o) { return !ReferenceEquals(_o, null) && !_o.destroyed; }
        public static bool operator ==(Object _a, Object _b)
        {
            bool an = ReferenceEquals(_a, null) || _a.destroyed, bn = ReferenceEquals(_b, null) || _b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(_a, _b);
        }
        public static bool operator !=(Object _a, Object _b) { return !(_a == _b); }
        public override bool Equals(object _o) { return _o is Object o ? this == o : (_o == null && destroyed); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public int GetInstanceID() { return base.GetHashCode(); }

        public static void Destroy(Object _o, float _t = 0f)
        {
            if (ReferenceEquals(_o, null) || _o.destroyed) return;
            if (_t > 0f) { ThreadManager.StartCoroutine(DestroyLater(_o, _t)); return; }
            // With no delay the object is torn down at once here, unlike Unity, which defers
            // Destroy to the end of the current frame.
            _o.OnDestroyObject();
        }
        private static IEnumerator DestroyLater(Object _o, float _t) { yield return new WaitForSeconds(_t); Destroy(_o); }
        public static void DestroyImmediate(Object _o) { Destroy(_o); }
        /// <summary>
        /// Empty body in this stub, unlike Unity, which keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object _o) { }
        internal virtual void OnDestroyObject() { destroyed = true; }

        /// <summary>A copy; a component is copied with its whole game object.</summary>
        public static T Instantiate<T>(T _original) where T : Object
        {
            // The copy keeps the original's name here, unlike Unity, which appends "(Clone)" to
            // it.
            if (!(_original is Component c)) return (T)_original.Clone();
            GameObject go = (GameObject)c.gameObject.Clone();
            return c is Transform ? (T)(Object)go.transform : (T)(Object)go.GetComponent(c.GetType());
        }
        public static T Instantiate<T>(T _original, Transform _parent) where T : Object
        {
            T c = Instantiate(_original);
            ((c as GameObject)?.transform ?? (c as Component)?.transform)?.SetParent(_parent, false);
            return c;
        }
        /// <summary>
        /// _worldPositionStays is ignored and the clone always keeps its local values under the new
        /// parent, unlike Unity, which keeps the world position when it is true.
        /// </summary>
        public static T Instantiate<T>(T _original, Transform _parent, bool _worldPositionStays) where T : Object { return Instantiate(_original, _parent); }
        public static T Instantiate<T>(T _original, Vector3 _pos, Quaternion _rot) where T : Object
        {
            T c = Instantiate(_original);
            // Position and rotation are applied only when the original is a GameObject; for a
            // component original Unity places the copy's transform too, but this stub leaves it
            // unmoved.
            if (c is GameObject go) { go.transform.position = _pos; go.transform.rotation = _rot; }
            return c;
        }
        internal virtual Object Clone() { Object c = (Object)MemberwiseClone(); c.destroyed = false; return c; }

        public static T FindObjectOfType<T>() where T : Object
        {
            // Only live MonoBehaviours are searched, so GameObjects, Transforms and other
            // component types are never found, and behaviours on inactive game objects are
            // returned; Unity searches all loaded objects of the type and skips inactive ones by
            // default.
            foreach (Behaviour b in Behaviour.Live) if (b is T t) return t;
            return null;
        }
        /// <summary>
        /// _includeInactive is ignored here, unlike Unity; inactive objects are always included.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool _includeInactive) where T : Object { return FindObjectsOfType<T>(); }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> l = new List<T>();
            foreach (Behaviour b in Behaviour.Live) if (b is T t) l.Add(t);
            return l.ToArray();
        }
        public override string ToString() { return name; }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public override string name { get { return gameObject?.name ?? base.name; } set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public Transform transform { get { return gameObject?.transform; } }
        public string tag { get { return gameObject?.tag; } set { if (gameObject != null) gameObject.tag = value; } }
        public T GetComponent<T>() where T : class { return gameObject?.GetComponent<T>(); }
        public Component GetComponent(Type _t) { return gameObject?.GetComponent(_t); }
        public T GetComponentInChildren<T>(bool _inactive = false) where T : class { return gameObject?.GetComponentInChildren<T>(_inactive); }
        public T[] GetComponentsInChildren<T>(bool _inactive = false) where T : class { return gameObject?.GetComponentsInChildren<T>(_inactive) ?? new T[0]; }
        public T GetComponentInParent<T>() where T : class { return gameObject?.GetComponentInParent<T>(); }
        public bool TryGetComponent<T>(out T _c) where T : class { _c = GetComponent<T>(); return _c != null; }
        public T AddComponent<T>() where T : Component, new() { return gameObject.AddComponent<T>(); }
        public bool CompareTag(string _tag) { return tag == _tag; }
        internal override void OnDestroyObject()
        {
            base.OnDestroyObject();
            gameObject?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal static readonly List<Behaviour> Live = new List<Behaviour>();
        private bool _enabled = true;
        /// <summary>
        /// OnEnable and OnDisable fire only after Start has run in this stub; Unity calls them on
        /// each toggle while the game object is active, even before Start.
        /// </summary>
        public bool enabled { get { return _enabled; } set { if (_enabled == value) return; _enabled = value; if (this is MonoBehaviour m && m.started) m.Call(value ? "OnEnable" : "OnDisable"); } }
        public bool isActiveAndEnabled { get { return _enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;
        private readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal void Call(string _name)
        {
            Type t = GetType();
            if (!Methods.TryGetValue((t, _name), out MethodInfo mi))
            {
                for (Type k = t; k != null && k != typeof(MonoBehaviour) && mi == null; k = k.BaseType)
                    mi = k.GetMethod(_name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(t, _name)] = mi;
            }
            if (mi == null) return;
            object r = mi.Invoke(this, null);
            if (r is IEnumerator e) StartCoroutine(e);
        }

        internal void Tick(string _phase)
        {
            if (destroyed || !isActiveAndEnabled) return;
            if (!started) { started = true; Call("Start"); }
            if (!destroyed) Call(_phase);
        }

        public Coroutine StartCoroutine(IEnumerator _routine)
        {
            Coroutine c = Coroutine.Start(_routine, this);
            coroutines.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine _c) { if (_c != null) _c.Stop(); }
        public void StopCoroutine(IEnumerator _e) { foreach (Coroutine c in coroutines) if (c.Routine == _e) c.Stop(); }
        public void StopAllCoroutines() { foreach (Coroutine c in coroutines) c.Stop(); coroutines.Clear(); }
        public void Invoke(string _method, float _t) { ThreadManager.StartCoroutine(InvokeLater(_method, _t)); }
        private IEnumerator InvokeLater(string _method, float _t) { yield return new WaitForSeconds(_t); if (!destroyed) Call(_method); }
        public static void print(object _m) { Debug.Log(_m); }

        internal override void OnDestroyObject()
        {
            if (destroyed) return;
            StopAllCoroutines();
            if (started && enabled) Call("OnDisable");
            Call("OnDestroy");
            Live.Remove(this);
            base.OnDestroyObject();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public string tag = "Untagged";
        public int layer;
        private bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string _name, params Type[] _components)
        {
            name = _name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            foreach (Type t in _components) AddComponent(t);
        }

        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is called on the object's behaviours,
        /// unlike Unity's SetActive.
        /// </summary>
        public void SetActive(bool _v) { active = _v; }

        public T AddComponent<T>() where T : Component, new() { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type _t)
        {
            foreach (RequireComponent r in _t.GetCustomAttributes(typeof(RequireComponent), true)) if (GetComponent(r.Type) == null) AddComponent(r.Type);
            Component c = (Component)Activator.CreateInstance(_t, true);
            c.gameObject = this;
            components.Add(c);
            // Awake and OnEnable run even when the game object is inactive, unlike Unity, which
            // holds them until the object first becomes active.
            if (c is MonoBehaviour m)
            {
                Behaviour.Live.Add(m);
                m.Call("Awake");
                if (m.enabled) m.Call("OnEnable");
            }
            return c;
        }
        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (c is T t && !c.destroyed) return t;
            return null;
        }
        public Component GetComponent(Type _t)
        {
            foreach (Component c in components) if (_t.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T _c) where T : class { _c = GetComponent<T>(); return _c != null; }
        public T[] GetComponents<T>() where T : class
        {
            List<T> l = new List<T>();
            foreach (Component c in components) if (c is T t && !c.destroyed) l.Add(t);
            return l.ToArray();
        }
        public T GetComponentInChildren<T>(bool _inactive = false) where T : class
        {
            T[] all = GetComponentsInChildren<T>(_inactive);
            return all.Length > 0 ? all[0] : null;
        }
        public T[] GetComponentsInChildren<T>(bool _inactive = false) where T : class
        {
            List<T> l = new List<T>();
            Collect(transform, l, _inactive);
            return l.ToArray();
        }
        private static void Collect<T>(Transform _t, List<T> _l, bool _inactive) where T : class
        {
            if (!_inactive && !_t.gameObject.activeSelf) return;
            _l.AddRange(_t.gameObject.GetComponents<T>());
            foreach (Transform c in _t.children) Collect(c, _l, _inactive);
        }
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return null;
        }
        public bool CompareTag(string _tag) { return tag == _tag; }
        public static GameObject Find(string _name)
        {
            // Only game objects holding a live MonoBehaviour can be found, inactive ones included;
            // Unity's Find searches all active game objects by name.
            foreach (Behaviour b in Behaviour.Live) if (b.gameObject != null && b.gameObject.name == _name) return b.gameObject;
            return null;
        }

        internal override void OnDestroyObject()
        {
            if (destroyed) return;
            foreach (Transform c in transform.children.ToArray()) c.gameObject.OnDestroyObject();
            foreach (Component c in components.ToArray()) if (!(c is Transform)) c.OnDestroyObject();
            transform.SetParent(null);
            base.OnDestroyObject();
        }

        internal override Object Clone()
        {
            GameObject c = new GameObject(name) { tag = tag, layer = layer, active = active };
            c.transform.localPosition = transform.localPosition;
            c.transform.localRotation = transform.localRotation;
            c.transform.localScale = transform.localScale;
            foreach (Component k in components)
            {
                if (k is Transform || k.destroyed) continue;
                Component n = (Component)k.Clone();
                n.gameObject = c;
                c.components.Add(n);
                // Cloned behaviours get no Awake or OnEnable call here, unlike Unity, which calls
                // them on instantiated active objects.
                if (n is MonoBehaviour m) { m.started = false; Behaviour.Live.Add(m); }
            }
            foreach (Transform ch in transform.children.ToArray()) ((GameObject)ch.gameObject.Clone()).transform.SetParent(c.transform, false);
            return c;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentT;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentT; } set { SetParent(value); } }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int _i) { return children[_i]; }
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }
        public void SetParent(Transform _p) { SetParent(_p, true); }
        public void SetParent(Transform _p, bool _worldStays)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            parentT?.children.Remove(this);
            parentT = _p;
            _p?.children.Add(this);
            if (_worldStays) { position = wp; rotation = wr; }
        }
        public Transform Find(string _path)
        {
            Transform t = this;
            foreach (string part in _path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public Transform FindInChildren(string _name)
        {
            foreach (Transform c in children) { if (c.gameObject.name == _name) return c; Transform r = c.FindInChildren(_name); if (r != null) return r; }
            return null;
        }
        public Transform FindInChilds(string _name, bool _onlyActive = false) { return FindInChildren(_name); }
        public void SetLocalPositionAndRotation(Vector3 _p, Quaternion _r) { localPosition = _p; localRotation = _r; }
        public bool IsChildOf(Transform _p) { for (Transform t = this; t != null; t = t.parentT) if (t == _p) return true; return false; }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale { get { Vector3 s = localScale; for (Transform t = parentT; t != null; t = t.parentT) s = Vector3.Scale(s, t.localScale); return s; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 TransformPoint(Vector3 _p) { return position + rotation * Vector3.Scale(_p, lossyScale); }
        public Vector3 InverseTransformPoint(Vector3 _p)
        {
            Vector3 s = lossyScale, d = Quaternion.Inverse(rotation) * (_p - position);
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 _d) { return rotation * _d; }
        public void Rotate(Vector3 _euler) { localRotation = localRotation * Quaternion.Euler(_euler); }
        public void Rotate(float _x, float _y, float _z) { Rotate(new Vector3(_x, _y, _z)); }
        public void LookAt(Vector3 _p) { Vector3 d = _p - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform _t) { LookAt(_t.position); }
        public void SetPositionAndRotation(Vector3 _p, Quaternion _r) { position = _p; rotation = _r; }
        internal override void OnDestroyObject() { gameObject?.OnDestroyObject(); }
    }

    public class YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float _s) { seconds = _s; } }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float _s) { until = Time.realtimeSinceStartup + _s; }
        public override bool keepWaiting { get { return Time.realtimeSinceStartup < until; } }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> f;
        public WaitUntil(Func<bool> _f) { f = _f; }
        public override bool keepWaiting { get { return !f(); } }
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> f;
        public WaitWhile(Func<bool> _f) { f = _f; }
        public override bool keepWaiting { get { return f(); } }
    }

    /// <summary>A running coroutine, stepped once a frame by the game loop.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        internal readonly IEnumerator Routine;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private readonly MonoBehaviour owner;
        private float waitUntil = -1f;
        private Coroutine waitFor;
        public bool Done { get; private set; }

        private Coroutine(IEnumerator _r, MonoBehaviour _owner) { Routine = _r; owner = _owner; stack.Push(_r); }
        internal static Coroutine Start(IEnumerator _r, MonoBehaviour _owner)
        {
            Coroutine c = new Coroutine(_r, _owner);
            Running.Add(c);
            c.Step();
            return c;
        }
        internal void Stop() { Done = true; Running.Remove(this); }

        internal void Step()
        {
            if (Done) return;
            if (!ReferenceEquals(owner, null) && owner.destroyed) { Stop(); return; }
            if (waitUntil >= 0f && Time.time < waitUntil) return;
            if (waitFor != null && !waitFor.Done) return;
            waitUntil = -1f; waitFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Stop(); return; }
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds w) { waitUntil = Time.time + w.seconds; return; }
                if (y is Coroutine c) { waitFor = c; return; }
                if (y is IEnumerator e) { stack.Push(e); continue; }
                return;
            }
            Stop();
        }

        internal static void StepAll()
        {
            foreach (Coroutine c in Running.ToArray()) c.Step();
        }
    }

    public static class Application
    {
        public static bool isQuitting;
        public static int targetFrameRate = -1;
        public static event Action quitting;
        public static void Quit()
        {
            if (isQuitting) return;
            isQuitting = true;
            Debug.Log("Application.Quit");
            quitting?.Invoke();
        }
    }


    public static class Debug
    {
        public static void Log(object _m) { Console.Error.WriteLine(_m); }
        public static void LogWarning(object _m) { Console.Error.WriteLine("WRN " + _m); }
        public static void LogError(object _m) { Console.Error.WriteLine("ERR " + _m); }
        public static void LogException(Exception _e) { Console.Error.WriteLine("EXC " + _e); }
        public static void LogFormat(string _f, params object[] _a) { Log(string.Format(_f, _a)); }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
        public static float unscaledTime;
        public static float unscaledDeltaTime;
        public static float realtimeSinceStartup;
        public static float timeScale = 1f;
        public static int frameCount;

        /// <summary>Advances the clocks by one frame of _dt seconds (scaled game time stops while paused).</summary>
        internal static void Advance(float _dt, bool _paused)
        {
            frameCount++;
            unscaledDeltaTime = _dt;
            unscaledTime += _dt;
            realtimeSinceStartup += _dt;
            deltaTime = _paused ? 0f : _dt * timeScale;
            time += deltaTime;
        }
    }

    public static class ScreenCapture
    {
        // A blank 1x1 PNG: the stand-in renders nothing.
        private static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGNgYGD4DwABBAEAwS2OUAAAAABJRU5ErkJggg==");
        /// <summary>
        /// _superSize is ignored and the file is written at once, unlike Unity, which writes the
        /// capture after the frame is rendered.
        /// </summary>
        public static void CaptureScreenshot(string _path, int _superSize = 1) { System.IO.File.WriteAllBytes(_path, BlankPng); }
    }
}

public class SingletonMonoBehaviour<T> : UnityEngine.MonoBehaviour where T : SingletonMonoBehaviour<T>, new()
{
    private static T instance;
    public static T Instance
    {
        get
        {
            if (ReferenceEquals(instance, null)) instance = new UnityEngine.GameObject(typeof(T).Name).AddComponent<T>();
            return instance;
        }
    }
}
