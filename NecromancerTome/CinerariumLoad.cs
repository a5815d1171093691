/*
 * Rations movement steps across all urn spirits with one token bucket, and chooses which spirit
 * motions get animated. NewFrame runs at most once per frame, from TryTakeStep or Tide: it refills
 * tokens by elapsed time, drops waiters not heard from for QueueForget seconds, and caches the
 * tide flag. A caller that is not yet queued waits behind those already queued. Budget reports and
 * resets per-position grant and refusal counts. Animated re-ranks live motions by distance to the
 * local player at most twice a second.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome {
  // Общий бюджет шагов духов на кадр и выбор ближайших духов для анимации.
  public static class CinerariumLoad {
    /// <summary>
    /// Refill rate; the bucket holds at most StepsPerSecond * BurstSeconds tokens, 60 with the
    /// defaults.
    /// </summary>
    public static float StepsPerSecond = 30f;

    /// <summary>
    /// Waiting position mapped to the time of its last refusal.
    /// </summary>
    private static readonly Dictionary<Vector3i, float> _queue = new Dictionary<Vector3i, float>();
    private static readonly List<Vector3i> _stale = new List<Vector3i>();
    private const float QueueForget = 10f;
    private static float _tokens;
    private static float _lastRefill;
    public const float BurstSeconds = 2f;
    private static bool _tide;

    private static int _frame = -1;

    private static void NewFrame() {
      if (Time.frameCount != _frame) {
        _frame = Time.frameCount;
        float _now = Time.time;
        // At 30 per second, 0.1 s since the last refill adds 3 tokens, capped at 60; Max keeps a
        // negative interval from removing tokens.
        _tokens = Mathf.Min(
          StepsPerSecond * BurstSeconds,
          _tokens + StepsPerSecond * Mathf.Max(0f, _now - _lastRefill));
        _lastRefill = _now;
        _stale.Clear();
        foreach (KeyValuePair<Vector3i, float> _q in _queue) {
          if (_now - _q.Value > QueueForget) {
            _stale.Add(_q.Key);
          }
        }
        foreach (Vector3i _o in _stale) {
          _queue.Remove(_o);
        }
        // The tide is read once per frame, so every caller in the same frame sees the same value.
        _tide = SnakeMode.IsBloodTide();
      }
    }

    // Шаг получает тот, кто уже ждёт в очереди, а новичок - только если жетонов хватает
    // и на всю очередь впереди него.
    public static bool TryTakeStep(Vector3i _who) {
      NewFrame();
      bool _queued = _queue.ContainsKey(_who);
      // With 3 tokens and 2 waiters, a queued caller gets a step, and a new caller needs 1 + 2 = 3
      // tokens, so it gets one too; with 2.5 tokens the new caller is refused and queued.
      if (_tokens < 1f || !_queued && _tokens < 1f + _queue.Count) {
        // Each refusal renews the waiter's time, so one still asking is not forgotten.
        _queue[_who] = Time.time;
        Count(_denied, _who);
        return false;
      }
      _tokens -= 1f;
      // A caller that gets a step leaves the queue.
      _queue.Remove(_who);
      Count(_granted, _who);
      return true;
    }

    /// <summary>
    /// Per-position counts since the last Budget call.
    /// </summary>
    private static readonly Dictionary<Vector3i, int> _granted = new Dictionary<Vector3i, int>();
    private static readonly Dictionary<Vector3i, int> _denied = new Dictionary<Vector3i, int>();

    private static void Count(Dictionary<Vector3i, int> _d, Vector3i _who) {
      int _c;
      _d.TryGetValue(_who, out _c);
      _d[_who] = _c + 1;
    }

    /// <summary>
    /// Reports the span since the previous call and then resets the counters, so each call covers
    /// only its own interval.
    /// </summary>
    public static string Budget() {
      float _span = Time.time - _countSince;
      int _frames = Time.frameCount - _countSinceFrame;
      string _s = "за " + _span.ToString("0") + " с, кадров " + _frames + ", лимит "
        + StepsPerSecond + "/с, в очереди " + _queue.Count + "; дано:";
      foreach (KeyValuePair<Vector3i, int> _kv in _granted) {
        _s += " " + _kv.Key + "=" + _kv.Value;
      }
      _s += "; отказано:";
      foreach (KeyValuePair<Vector3i, int> _kv in _denied) {
        _s += " " + _kv.Key + "=" + _kv.Value;
      }
      _granted.Clear();
      _denied.Clear();
      _countSince = Time.time;
      _countSinceFrame = Time.frameCount;
      return _s;
    }

    public static bool Tide {
      get {
        NewFrame();
        return _tide;
      }
    }

    private static float _countSince;
    private static int _countSinceFrame;
    /// <summary>
    /// How many of the nearest spirits are animated.
    /// </summary>
    public static int AnimateNearest = 16;
    private static float _nextRank;
    private static readonly HashSet<CinerariumGenieMotion> _animated =
      new HashSet<CinerariumGenieMotion>();
    private static readonly List<CinerariumGenieMotion> _sorted = new List<CinerariumGenieMotion>();

    public static bool Animated(CinerariumGenieMotion _m) {
      // The ranking is kept for 0.5 s, so every Animated call in between reads the same set.
      if (Time.time >= _nextRank) {
        _nextRank = Time.time + 0.5f;
        Rank();
      }
      return _animated.Contains(_m);
    }

    // Анимируются только ближайшие к игроку духи.
    private static void Rank() {
      _animated.Clear();
      EntityPlayerLocal _player = GameManager.Instance?.World?.GetPrimaryPlayer();
      // With no local player the set stays empty and no spirit is animated.
      if (_player == null) {
        return;
      }
      // Subtracting Origin.position puts the player in the same space as the spirits' transform
      // positions.
      Vector3 _me = _player.GetPosition() - Origin.position;
      _sorted.Clear();
      _sorted.AddRange(CinerariumGenie.Live);
      // Sorting is skipped when all spirits fit within the limit.
      if (_sorted.Count > AnimateNearest) {
        _sorted.Sort((_a, _b) =>
          (_a.transform.position - _me).sqrMagnitude.CompareTo((_b.transform.position - _me).sqrMagnitude));
      }
      for (int _i = 0; _i < _sorted.Count && _i < AnimateNearest; _i++) {
        _animated.Add(_sorted[_i]);
      }
    }
  }
}
