// Part of the stand-in for the engine (physics queries, layers, keyboard and mouse input): not the real thing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public struct LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int NameToLayer(string _layerName) { return Array.IndexOf(names, _layerName); }
        public static string LayerToName(int _layer) { return _layer >= 0 && _layer < names.Length ? names[_layer] : ""; }
    }

    /// <summary>No colliders are simulated: casts hit nothing, overlaps find nothing.</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 _origin, Vector3 _direction, float _maxDistance, int _layerMask, QueryTriggerInteraction _queryTriggerInteraction) { return false; }
        public static bool Raycast(Vector3 _origin, Vector3 _direction, out RaycastHit _hitInfo, float _maxDistance, int _layerMask, QueryTriggerInteraction _queryTriggerInteraction) { _hitInfo = default; return false; }
        public static bool CheckCapsule(Vector3 _start, Vector3 _end, float _radius, int _layerMask, QueryTriggerInteraction _queryTriggerInteraction) { return false; }
        public static Collider[] OverlapCapsule(Vector3 _point0, Vector3 _point1, float _radius, int _layerMask, QueryTriggerInteraction _queryTriggerInteraction) { return Array.Empty<Collider>(); }
        public static void IgnoreCollision(Collider _collider1, Collider _collider2, bool _ignore = true) { }
    }


    public enum KeyCode { None, A, C, D, S, W, Space, LeftShift, LeftControl, End, Keypad2, Keypad4, Keypad5, Keypad6, Keypad8, KeypadMinus, KeypadPlus, Mouse0, Mouse1, Mouse2 }

    /// <summary>Nothing is pressed unless a test puts keys into Keys (mouse buttons as Mouse0..2) or values into Axes.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();
        public static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();
        public static bool GetKey(KeyCode _key) { return Keys.Contains(_key); }
        public static bool GetKeyDown(KeyCode _key) { return Keys.Contains(_key); }
        public static bool GetMouseButtonDown(int _button) { return Keys.Contains(KeyCode.Mouse0 + _button); }
        public static float GetAxis(string _axisName) { return Axes.TryGetValue(_axisName, out float v) ? v : 0f; }
    }
}
