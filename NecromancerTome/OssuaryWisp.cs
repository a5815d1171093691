/*
 * Animates one wisp per ossuary model; Tick receives the model transform and whether the ossuary
 * is working. A state machine in _phase cycles through idle (-1), flying out (0), waiting outside
 * (1) and flying back in (2), with _t0 and _until bounding each phase in Time.time. Paths are
 * six-point polylines built from the lid and body renderer bounds and sampled as a Catmull-Rom
 * curve by distance; an optional debug trace draws them with LineRenderers. The wisp object is
 * instantiated lazily from OssuaryGlow.WispPrefab and faded through a MaterialPropertyBlock, and
 * Destroy removes every object this class created.
 */
using HarmonyLib;
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace NecromancerTome
{
  // Огонёк оссуария: пока оссуарий работает и игрок рядом, огонёк вылетает из-под крышки в одну из шести
  // сторон и опускается к земле, а после паузы возвращается с противоположной стороны.
  public class OssuaryWisp
  {
    /// <summary>
    /// Radius in world units around the model within which the wisp animates; Tick compares it
    /// squared.
    /// </summary>
    public const float WispViewRange = 60f;
    /// <summary>
    /// WindowAngle offsets the six exits in degrees, WindowUp is the window height as a fraction of
    /// the lid diameter, and WindowR is the window radius as a fraction of the lid radius; Clear,
    /// BelowWindow and Under are world distances, and FlyTime is seconds per flight.
    /// </summary>
    private const float WindowAngle = 30f, WindowUp = 0.15550238f, WindowR = 0.8851674f,
      Clear = 0.25f, BelowWindow = 0.1f, Under = 0.35f, FlyTime = 2.4f;

    private GameObject _go;
    private Renderer[] _rs;
    private Color[] _base;
    private TrailRenderer _trail;
    /// <summary>
    /// _phase -1 is idle and hidden; _t0 and _until are the start and end times of the current
    /// phase, or of the idle wait.
    /// </summary>
    private int _phase = -1;
    private float _t0, _until;
    private LineRenderer _traceOut, _traceIn;
    private Vector3[] _pathOut, _pathIn;

    private static readonly int TintId = Shader.PropertyToID("_TintColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    /// <summary>
    /// A single property block is shared by all instances; Alpha loads each renderer's block into
    /// it before writing, so values from different renderers do not mix.
    /// </summary>
    private static readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();

    /// <summary>
    /// Smoothstep: maps 0 to 0, 0.5 to 0.5 and 1 to 1, with zero slope at both ends.
    /// </summary>
    private static float Ease(float k) { return k * k * (3f - 2f * k); }

    public void Tick(Transform _model, bool _work)
    {
      EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
      // The wisp only runs within WispViewRange units; Origin.position is subtracted
      // to bring the player into the model's shifted world space.
      bool near = player != null && (player.position - Origin.position - _model.position).sqrMagnitude < WispViewRange * WispViewRange;
      float now = Time.time;
      // Losing work or range hides the wisp even mid-flight and pushes _until at least 1 to 4 s
      // ahead, keeping any later time already set, so it does not pop out the moment conditions
      // return.
      if (!_work || !near)
      {
        if (_phase >= 0) { Hide(); _phase = -1; }
        _until = Mathf.Max(_until, now + Random.Range(1f, 4f));
        return;
      }
      // Spawn fails while no prefab is available, and the next Tick tries again.
      if (_go == null && !Spawn(_model)) return;
      // With tracing off, the existing lines are hidden; with tracing on and no paths yet, the
      // paths are built, which also draws the trace.
      if (!OssuaryGlow.WispTrace && _traceOut != null && _traceOut.enabled)
        _traceOut.enabled = _traceIn.enabled = false;
      else if (OssuaryGlow.WispTrace && _pathOut == null)
        BuildPaths(_model);

      // k is phase progress from 0 to 1, and the 0.01 s floor avoids dividing by zero; e.g.
      // _t0=10, _until=12.4 and now=11.2 give k=0.5.
      float k = Mathf.Clamp01((now - _t0) / Mathf.Max(0.01f, _until - _t0));
      switch (_phase)
      {
        case -1:
          // Every new flight rebuilds the paths and so picks a fresh direction; without a lid
          // renderer the wisp stays idle.
          if (now < _until || !BuildPaths(_model)) return;
          Show(_pathOut[0]);
          if (OssuaryGlow.WispLog) Debug.Log("[NecromancerTome] OssuaryWisp: вылет " + _pathOut[1]);
          Next(0, FlyTime);
          break;
        case 0:
          Fly(_pathOut, k);
          // Fully opaque for the first 45% of the flight, then eases to transparent by the time it
          // lands.
          Alpha(1f - Ease(Mathf.InverseLerp(0.45f, 1f, k)));
          // After landing it stays hidden for 12 to 20 s before returning.
          if (k >= 1f) { Hide(); Next(1, Random.Range(12f, 20f)); }
          break;
        case 1:
          if (now < _until) break;
          Alpha(0f);
          // _phase is still 1 here, so Show does not reset alpha to 1, and the wisp stays
          // invisible from the Alpha(0) above until phase 2 fades it in.
          Show(_pathIn[0]);
          // The reversed inbound path ends at the inner point, so index Length-2 is the window rim
          // point it enters through, matching _pathOut[1] on the way out.
          if (OssuaryGlow.WispLog) Debug.Log("[NecromancerTome] OssuaryWisp: влёт " + _pathIn[_pathIn.Length - 2]);
          Next(2, FlyTime);
          break;
        case 2:
          Fly(_pathIn, k);
          // Fades in over the first 55% of the return flight.
          Alpha(Ease(Mathf.InverseLerp(0f, 0.55f, k)));
          // Back to idle, with a 3 to 6 s pause before the next flight.
          if (k >= 1f) { Hide(); _phase = -1; _until = now + Random.Range(3f, 6f); }
          break;
      }
    }

    private void Next(int _p, float _dur) { _phase = _p; _t0 = Time.time; _until = _t0 + _dur; }

    private void Fly(Vector3[] _path, float _k)
    {
      Vector3 p = At(_path, Ease(_k));
      // Adds a small bob of ±0.015 units at 7 rad/s on top of the eased path position.
      p.y += 0.015f * Mathf.Sin(Time.time * 7f);
      _go.transform.position = p;
    }

    // равномерное прохождение пути (сплайн Катмулла-Рома)
    private static Vector3 At(Vector3[] _path, float _s01)
    {
      // Sums the segment lengths so that _s01 maps to a distance along the polyline; e.g. segments
      // of 1 and 3 with _s01=0.5 give s=2, which lands 1 unit into the second segment (u=1/3).
      float total = 0f;
      for (int i = 1; i < _path.Length; i++) total += Vector3.Distance(_path[i - 1], _path[i]);
      float s = _s01 * total;
      int k = 0;
      float len = 0f;
      // The bound keeps k at most Length-2, so p2 always exists; any s left past the end clamps u
      // to 1.
      for (; k < _path.Length - 2; k++)
      {
        len = Vector3.Distance(_path[k], _path[k + 1]);
        if (s <= len) break;
        s -= len;
      }
      len = Vector3.Distance(_path[k], _path[k + 1]);
      // A zero-length segment jumps to its end instead of dividing by zero.
      float u = len > 0.0001f ? Mathf.Clamp01(s / len) : 1f;
      // At the path's ends the first or last point is repeated to stand in for the missing
      // neighbour.
      Vector3 p0 = _path[Mathf.Max(0, k - 1)], p1 = _path[k], p2 = _path[k + 1], p3 = _path[Mathf.Min(_path.Length - 1, k + 2)];
      // Catmull-Rom form: u=0 gives p1 and u=1 gives p2, so the curve passes through every path
      // point.
      return 0.5f * (2f * p1 + (p2 - p0) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u * u
                     + (3f * p1 - p0 - 3f * p2 + p3) * u * u * u);
    }

    // пути вылета и влёта от крышки в случайную из шести сторон
    private bool BuildPaths(Transform _model)
    {
      // Needs a child named lid with a renderer; body is optional, and its radius falls back to
      // 1.1 times the lid's.
      Transform lid = _model.Find("lid"), body = _model.Find("body");
      Renderer rl = lid != null ? lid.GetComponent<Renderer>() : null;
      Renderer rb = body != null ? body.GetComponent<Renderer>() : null;
      if (rl == null) return false;
      Bounds bl = rl.bounds;
      // r is half the mean of the lid's x and z sizes, roughly its radius.
      float r = (bl.size.x + bl.size.z) * 0.25f;
      float bodyR = rb != null ? (rb.bounds.size.x + rb.bounds.size.z) * 0.25f : r * 1.1f;
      float half = r * WindowR;
      // axis is the window centre: on the lid's vertical centre line, WindowUp times the lid
      // diameter above the lid's bottom.
      Vector3 axis = new Vector3(bl.center.x, bl.min.y + WindowUp * r * 2f, bl.center.z);
      // v picks one of six exits 60 degrees apart, offset by WindowAngle and turned with the lid;
      // zeroing y keeps the direction horizontal.
      int v = Random.Range(0, 6);
      Vector3 dir = lid.rotation * Quaternion.Euler(0f, WindowAngle + v * 60f, 0f) * Vector3.right;
      dir.y = 0f;
      dir.Normalize();
      // Both paths clear the wider of body and lid by Clear; the inbound path uses the opposite
      // side and is reversed so that it runs from the ground up to the window.
      _pathOut = Path(axis, dir, half, Mathf.Max(bodyR, r) + Clear);
      _pathIn = Path(axis, -dir, half, Mathf.Max(bodyR, r) + Clear);
      Array.Reverse(_pathIn);
      // Redraws the trace only if tracing is on.
      Trace(_model);
      return true;
    }

    private Vector3[] Path(Vector3 _axis, Vector3 _dir, float _half, float _rOut)
    {
      // Points run from inside the window at 45% of its radius, to the rim, to 55% of the way out
      // to the edge, to just below the edge, halfway down, and finally Under below the ground
      // beneath the edge; e.g. _half=0.4 and _rOut=1.2 put the third point 0.84 from the axis.
      float rIn = _half * 0.45f;
      Vector3 edge = _axis + _dir * _rOut + Vector3.down * BelowWindow;
      Vector3 edgeG = Ground(_axis + _dir * _rOut) + Vector3.down * Under;
      return new[]
      {
        _axis + _dir * rIn,
        _axis + _dir * _half,
        _axis + _dir * (_half + (_rOut - _half) * 0.55f),
        edge,
        new Vector3(edge.x, Mathf.Lerp(edge.y, edgeG.y, 0.5f), edge.z),
        edgeG
      };
    }

    // путь разбит на 60 сегментов, параметр линеен по пути (тот же At)
    private void Trace(Transform _model)
    {
      // The lines borrow the trail's material, so nothing is traced without a trail renderer.
      if (!OssuaryGlow.WispTrace || _trail == null) return;
      if (_traceOut == null)
      {
        _traceOut = Line(_model, "NecroWispTraceOut", new Color(1f, 0.6f, 0.1f));
        _traceIn = Line(_model, "NecroWispTraceIn", new Color(0.2f, 0.8f, 1f));
      }
      Fill(_traceOut, _pathOut);
      Fill(_traceIn, _pathIn);
    }

    private LineRenderer Line(Transform _model, string _name, Color _c)
    {
      GameObject go = new GameObject(_name);
      // Parented to the model, but with world-space positions, so the parent transform does not
      // shift the drawn points.
      go.transform.SetParent(_model, false);
      LineRenderer l = go.AddComponent<LineRenderer>();
      l.sharedMaterial = _trail.sharedMaterial;
      l.useWorldSpace = true;
      l.widthMultiplier = 0.015f;
      l.startColor = l.endColor = _c;
      l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      l.receiveShadows = false;
      return l;
    }

    private void Fill(LineRenderer _l, Vector3[] _path)
    {
      // 61 points sample 60 equal steps of the same parameter that Fly passes to At after easing.
      Vector3[] pts = new Vector3[61];
      for (int i = 0; i <= 60; i++) pts[i] = At(_path, i / 60f);
      _l.positionCount = pts.Length;
      _l.SetPositions(pts);
      _l.enabled = true;
    }

    private Vector3 Ground(Vector3 _p)
    {
      RaycastHit hit;
      // Casts 8 units down from 1.5 above the point against two fixed physics layers, ignoring
      // triggers; on a miss the point simply drops by 1 unit.
      if (Physics.Raycast(_p + Vector3.up * 1.5f, Vector3.down, out hit, 8f,
            1 << 30 | 1 << 16, QueryTriggerInteraction.Ignore))
        _p.y = hit.point.y;
      else
        _p.y -= 1f;
      return _p;
    }

    private bool Spawn(Transform _model)
    {
      GameObject prefab = OssuaryGlow.WispPrefab();
      if (prefab == null) return false;
      _go = UnityEngine.Object.Instantiate(prefab, _model, false);
      _go.name = "NecroOssuaryWisp";
      _trail = _go.GetComponent<TrailRenderer>();
      // Includes inactive children, so every renderer gets a base colour.
      _rs = _go.GetComponentsInChildren<Renderer>(true);
      _base = new Color[_rs.Length];
      for (int i = 0; i < _rs.Length; i++)
      {
        Material m = _rs[i].sharedMaterial;
        // The base colour comes from _TintColor if present, else _Color, else white; Alpha later
        // scales it.
        _base[i] = m == null ? Color.white : m.HasProperty(TintId) ? m.GetColor(TintId)
          : m.HasProperty(ColorId) ? m.GetColor(ColorId) : Color.white;
      }
      // Starts hidden until Show is called.
      _go.SetActive(false);
      return true;
    }

    private void Alpha(float _a)
    {
      for (int i = 0; i < _rs.Length; i++)
      {
        Material m = _rs[i].sharedMaterial;
        if (m == null) continue;
        // Scales all four channels, so at 0 the colour is transparent black.
        Color c = _base[i] * _a;
        _rs[i].GetPropertyBlock(_mpb);
        if (m.HasProperty(TintId)) _mpb.SetColor(TintId, c);
        if (m.HasProperty(ColorId)) _mpb.SetColor(ColorId, c);
        _rs[i].SetPropertyBlock(_mpb);
      }
    }

    private void Show(Vector3 _at)
    {
      _go.transform.position = _at;
      // Clearing the trail avoids a streak from the previous position to the new start.
      if (_trail != null) _trail.Clear();
      _go.SetActive(true);
      if (_phase != 1) Alpha(1f);
    }

    private void Hide()
    {
      if (_go != null) _go.SetActive(false);
    }

    public void Destroy()
    {
      // The trace lines are destroyed as well, while the path arrays are kept; a later Tick spawns
      // a new wisp because _go is null.
      if (_go != null) { UnityEngine.Object.Destroy(_go); _go = null; }
      foreach (LineRenderer l in new[] { _traceOut, _traceIn })
        if (l != null) UnityEngine.Object.Destroy(l.gameObject);
      _traceOut = _traceIn = null;
    }
  }
}
