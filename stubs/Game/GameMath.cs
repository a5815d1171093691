// Part of the stand-in for the host game: integer vectors, tags and random numbers.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector3i : IEquatable<Vector3i>
{
    public int x, y, z;
    public Vector3i(int _x, int _y, int _z) { x = _x; y = _y; z = _z; }
    public Vector3i(Vector3 _v) { x = Mathf.FloorToInt(_v.x); y = Mathf.FloorToInt(_v.y); z = Mathf.FloorToInt(_v.z); }
    public Vector3i(float _x, float _y, float _z) : this(new Vector3(_x, _y, _z)) { }
    public static readonly Vector3i zero = new Vector3i(0, 0, 0);
    public static readonly Vector3i one = new Vector3i(1, 1, 1);
    public static readonly Vector3i up = new Vector3i(0, 1, 0);
    public static readonly Vector3i down = new Vector3i(0, -1, 0);
    public static readonly Vector3i left = new Vector3i(-1, 0, 0);
    public static readonly Vector3i right = new Vector3i(1, 0, 0);
    public static readonly Vector3i forward = new Vector3i(0, 0, 1);
    public static readonly Vector3i back = new Vector3i(0, 0, -1);
    public static readonly Vector3i min = new Vector3i(int.MinValue, int.MinValue, int.MinValue);
    public static Vector3i operator +(Vector3i a, Vector3i b) { return new Vector3i(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3i operator -(Vector3i a, Vector3i b) { return new Vector3i(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3i operator -(Vector3i a) { return new Vector3i(-a.x, -a.y, -a.z); }
    public static Vector3i operator *(Vector3i a, int d) { return new Vector3i(a.x * d, a.y * d, a.z * d); }
    public static bool operator ==(Vector3i a, Vector3i b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
    public static bool operator !=(Vector3i a, Vector3i b) { return !(a == b); }
    public static implicit operator Vector3(Vector3i v) { return new Vector3(v.x, v.y, v.z); }
    public static explicit operator Vector3i(Vector3 v) { return new Vector3i(v); }
    public Vector3 ToVector3() { return new Vector3(x, y, z); }
    public static float Distance(Vector3i a, Vector3i b) { return Vector3.Distance(a, b); }
    public bool Equals(Vector3i o) { return this == o; }
    public override bool Equals(object o) { return o is Vector3i v && this == v; }
    public override int GetHashCode() { return (x * 73856093) ^ (y * 19349663) ^ (z * 83492791); }
    public override string ToString() { return x + ", " + y + ", " + z; }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int _x, int _y) { x = _x; y = _y; }
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public static bool operator ==(Vector2i a, Vector2i b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vector2i a, Vector2i b) { return !(a == b); }
    public bool Equals(Vector2i o) { return this == o; }
    public override bool Equals(object o) { return o is Vector2i v && this == v; }
    public override int GetHashCode() { return x * 397 ^ y; }
    public override string ToString() { return x + ", " + y; }
}

public class TagGroup
{
    public class Global { }
}

/// <summary>A set of tag names; tags are compared without case.</summary>
public struct FastTags<T>
{
    private HashSet<string> tags;
    public static readonly FastTags<T> none = default;
    public static FastTags<T> Parse(string _csv)
    {
        FastTags<T> t = new FastTags<T> { tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) };
        if (!string.IsNullOrEmpty(_csv))
            foreach (string s in _csv.Split(',')) if (s.Trim().Length > 0) t.tags.Add(s.Trim());
        return t;
    }
    public bool IsEmpty { get { return tags == null || tags.Count == 0; } }
    public bool Test_AnySet(FastTags<T> _o) { if (tags == null || _o.tags == null) return false; foreach (string s in _o.tags) if (tags.Contains(s)) return true; return false; }
    public static FastTags<T> operator |(FastTags<T> a, FastTags<T> b)
    {
        FastTags<T> r = Parse(null);
        if (a.tags != null) r.tags.UnionWith(a.tags);
        if (b.tags != null) r.tags.UnionWith(b.tags);
        return r;
    }
    public override string ToString() { return tags == null ? "" : string.Join(",", tags); }
}

public class GameRandom
{
    private System.Random rng;
    public GameRandom(int _seed) { rng = new System.Random(_seed); }
    public float RandomFloat { get { return (float)rng.NextDouble(); } }
    public int RandomRange(int _max) { return _max <= 0 ? 0 : rng.Next(_max); }
    public int RandomRange(int _min, int _maxExclusive) { return _maxExclusive <= _min ? _min : rng.Next(_min, _maxExclusive); }
    public float RandomRange(float _min, float _max) { return _min + (_max - _min) * RandomFloat; }
    public int Next(int _max) { return RandomRange(_max); }
}

public class GameRandomManager
{
    public static readonly GameRandomManager Instance = new GameRandomManager();
    private int seed = 12345;
    public GameRandom CreateGameRandom() { return new GameRandom(seed++); }
    public GameRandom CreateGameRandom(int _seed) { return new GameRandom(_seed); }
}

public static class StringExtensions
{
    public static bool EqualsCaseInsensitive(this string _a, string _b) { return string.Equals(_a, _b, StringComparison.OrdinalIgnoreCase); }
    public static string ToCultureInvariantString(this float _v, string _format = null) { return _v.ToString(_format, System.Globalization.CultureInfo.InvariantCulture); }
}
