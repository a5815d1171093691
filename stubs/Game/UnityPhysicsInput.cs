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

    /// <summary>The world's blocks that stop movement are the only colliders (layer 16, one shared "Terrain" collider): casts and capsule checks test their cells.</summary>
    public static class Physics
    {
        private const int TerrainMask = 1 << 16;
        private static Collider terrain;
        private static bool Solid(int _x, int _y, int _z)
        {
            BlockValue bv = GameManager.Instance?.World?.GetBlock(new Vector3i(_x, _y, _z)) ?? BlockValue.Air;
            return !bv.isair && bv.Block.IsCollideMovement;
        }
        private static float Entry(float _o, float _d, int _c) { return _d > 0f ? (_c - _o) / _d : _d < 0f ? (_c + 1 - _o) / _d : float.NegativeInfinity; }
        public static bool Raycast(Vector3 _origin, Vector3 _direction, float _maxDistance, int _layerMask, QueryTriggerInteraction _queryTriggerInteraction) { return Raycast(_origin, _direction, out _, _maxDistance, _layerMask, _queryTriggerInteraction); }
        public static bool Raycast(Vector3 _origin, Vector3 _direction, out RaycastHit _hitInfo, float _maxDistance, int _layerMask, QueryTriggerInteraction _queryTriggerInteraction)
        {
            _hitInfo = default;
            if ((_layerMask & TerrainMask) == 0 || _direction.sqrMagnitude == 0f) return false;
            Vector3 o = _origin + Origin.position, d = _direction.normalized;
            // Unlike Unity, which casts against colliders, this only walks world block cells in
            // 0.05 steps, so it can miss a cell the ray only clips at a corner. It never sets the
            // hit normal, which stays zero, and it ignores the trigger setting.
            for (float t = 0f; t < _maxDistance + 0.05f; t += 0.05f)
            {
                Vector3i c = World.worldToBlockPos(o + d * Mathf.Min(t, _maxDistance));
                if (!Solid(c.x, c.y, c.z)) continue;
                float tIn = Mathf.Max(0f, Mathf.Max(Entry(o.x, d.x, c.x), Mathf.Max(Entry(o.y, d.y, c.y), Entry(o.z, d.z, c.z))));
                if (tIn > _maxDistance) return false;
                if (terrain == null) { GameObject go = new GameObject("Terrain") { layer = 16 }; terrain = go.AddComponent<Collider>(); }
                _hitInfo.point = _origin + d * tIn;
                _hitInfo.distance = tIn;
                _hitInfo.collider = terrain;
                return true;
            }
            return false;
        }
        /// <summary>True when the capsule's box overlaps a solid cell.</summary>
        public static bool CheckCapsule(Vector3 _start, Vector3 _end, float _radius, int _layerMask, QueryTriggerInteraction _queryTriggerInteraction)
        {
            if ((_layerMask & TerrainMask) == 0) return false;
            Vector3 lo = Vector3.Min(_start, _end) - Vector3.one * _radius + Origin.position, hi = Vector3.Max(_start, _end) + Vector3.one * _radius + Origin.position;
            for (int x = Mathf.FloorToInt(lo.x); x < hi.x; x++)
                for (int y = Mathf.FloorToInt(lo.y); y < hi.y; y++)
                    for (int z = Mathf.FloorToInt(lo.z); z < hi.z; z++)
                        if (Solid(x, y, z)) return true;
            return false;
        }
        /// <summary>
        /// Always returns an empty array, unlike Unity, which returns the colliders the capsule
        /// overlaps.
        /// </summary>
        public static Collider[] OverlapCapsule(Vector3 _point0, Vector3 _point1, float _radius, int _layerMask, QueryTriggerInteraction _queryTriggerInteraction) { return Array.Empty<Collider>(); }
        /// <summary>
        /// Does nothing, unlike Unity, which stops collisions between the two colliders.
        /// </summary>
        public static void IgnoreCollision(Collider _collider1, Collider _collider2, bool _ignore = true) { }
    }


    public enum KeyCode { None, A, C, D, S, W, Space, LeftShift, LeftControl, End, Keypad2, Keypad4, Keypad5, Keypad6, Keypad8, KeypadMinus, KeypadPlus, Mouse0, Mouse1, Mouse2 }

    /// <summary>Nothing is pressed unless a test puts keys into Keys (mouse buttons as Mouse0..2) or values into Axes.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();
        public static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();
        public static bool GetKey(KeyCode _key) { return Keys.Contains(_key); }
        /// <summary>
        /// True on every frame the key is in Keys, unlike Unity, which is true only in the frame
        /// the key went down.
        /// </summary>
        public static bool GetKeyDown(KeyCode _key) { return Keys.Contains(_key); }
        public static bool GetMouseButtonDown(int _button) { return Keys.Contains(KeyCode.Mouse0 + _button); }
        public static float GetAxis(string _axisName) { return Axes.TryGetValue(_axisName, out float v) ? v : 0f; }
    }
}
