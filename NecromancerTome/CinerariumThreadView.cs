/*
 * Draws the threads of a workshop with the sparks running along them, plus the preview line shown
 * while a thread is being laid. CinerariumThreadView is rebuilt from a list of segment end pairs.
 * Each frame it moves its sparks along the same sagging curve the static line follows, and it
 * polls its sleep and visibility state four times a second. CinerariumThreadPreview sits on the
 * object CinerariumThreads creates at the first click, and cancels the half-drawn thread as soon
 * as its conditions fail.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;

// the strings drawn across the workshop, and the spark that runs along each
// one so they look as if they are charged
namespace NecromancerTome
{
  [Preserve]
  public class CinerariumThreadView : MonoBehaviour
  {
    private const int Segments = 16;
    private const int SparksPerThread = 3;

    /// <summary>
    /// Destroy only takes effect at the end of the frame, so the old children still exist while the
    /// new lines are added. The pair points are moved into this object's local space because
    /// NewLine makes local-space lines. Resetting _shown to -1 makes the next check apply
    /// visibility to the new renderers.
    /// </summary>
    public void Build(List<(Vector3, Vector3)> _pairs)
    {
      foreach (Transform v in transform)
        Destroy(v.gameObject);
      _threads.Clear();
      Transform root = transform;
      foreach ((Vector3 a, Vector3 b) in _pairs)
      {
        Thread t = new Thread { A = root.InverseTransformPoint(a), B = root.InverseTransformPoint(b),
                                Sparks = new LineRenderer[SparksPerThread] };
        LineRenderer lr = CinerariumThreads.NewLine(root, "thread", .025f, CinerariumThreads.ThreadColor);
        lr.positionCount = Segments + 1;
        for (int i = 0; i <= Segments; i++)
          lr.SetPosition(i, CinerariumThreads.Curve(t.A, t.B, i / (float)Segments));
        for (int k = 0; k < SparksPerThread; k++)
        {
          t.Sparks[k] = CinerariumThreads.NewLine(root, "spark", .06f, CinerariumThreads.SparkColor);
          t.Sparks[k].positionCount = 2;
        }
        _threads.Add(t);
      }
      _shown = -1;
    }

    public static float SparkSpeed = 1.2f;

    // whether the local player holds a thread tool
    public static bool ToolInHand() { EntityPlayerLocal pl = GameManager.Instance?.World?.GetPrimaryPlayer(); return pl != null && CinerariumThreads.IsThreadTool(pl.inventory?.holdingItem); }

    private float _nextSleepCheck;
    private bool _asleep;
    private void Update()
    {
      if (Time.time >= _nextSleepCheck) // four times a second is plenty
      {
        _nextSleepCheck = Time.time + .25f;
        // While asleep the sparks stop moving, but the renderers keep the visibility they already
        // had.
        _asleep = CinerariumGenie.PlayerFar(transform.position);
        int h = ToolInHand() ? 1 : 0;
        if (h != _shown)
        {
          _shown = h;
          foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            r.enabled = h == 1;
        }
      }
      if (_asleep || _shown != 1)
        return;
      foreach (Thread t in _threads)
      {
        // Length is floored at 0.5. Speed is divided by length, so a spark covers about SparkSpeed
        // units a second on any thread, and the k/3 offset spaces the three sparks evenly. For
        // example, len 4 gives w 0.05, and d advances 0.3 a second. The tail is clamped at 0, so a
        // spark just past the start is shorter.
        float len = Mathf.Max(.5f, Vector3.Distance(t.A, t.B));
        float w = .2f / len; // 0.2 world units long, whatever the length is
        for (int k = 0; k < t.Sparks.Length; k++)
        {
          float d = Mathf.Repeat(Time.time * SparkSpeed / len + k / (float)t.Sparks.Length, 1f);
          t.Sparks[k].SetPosition(0, CinerariumThreads.Curve(t.A, t.B, Mathf.Max(0f, d - w)));
          t.Sparks[k].SetPosition(1, CinerariumThreads.Curve(t.A, t.B, d));
        }
      }
    }

    private readonly List<Thread> _threads = new List<Thread>();
    private int _shown = -1;

    private struct Thread
    {
      public Vector3 A, B;
      public LineRenderer[] Sparks;
    }
  }

  // the line from the last point laid to the player's hand while a thread is being drawn
  [Preserve]
  public class CinerariumThreadPreview : MonoBehaviour
  {
    private LineRenderer _lr;

    private void Start()
    {
      _lr = CinerariumThreads.NewLine(transform, "line", .025f, CinerariumThreads.ThreadColor);
      _lr.useWorldSpace = true; // the end follows the turn, the world point never moves
      _lr.positionCount = 17;
    }

    private void Update()
    {
      EntityPlayerLocal pl = GameManager.Instance?.World?.GetPrimaryPlayer();
      // Cancel also destroys the preview object this component sits on, so the line goes away as
      // soon as the tool is put down or the thread is dropped.
      if (pl == null || !CinerariumThreads.Start.HasValue || !CinerariumThreads.IsThreadTool(pl.inventory?.holdingItem))
      {
        CinerariumThreads.Cancel();
        return;
      }
      if (_lr == null)
        return;
      Vector3i last = CinerariumThreads.LastPoint.Value;
      // The heights 0.5 and 0.6 match UrnPoint and BoxPoint, without BoxPoint's sideways shift, so
      // the preview starts near where the finished thread will.
      Vector3 from = CinerariumThreads.LastIsRelay
        ? CinerariumThreads.RelayPoint(last)
        : World.blockToTransformPos(last) - Origin.position + Vector3.up * (CinerariumThreads.StartIsUrn ? .5f : .6f);
      Transform cam = pl.playerCamera != null ? pl.playerCamera.transform : null;
      Vector3 hand = cam != null
        ? cam.position + cam.forward * .6f + cam.right * .2f - cam.up * .25f
        : pl.GetPosition() - Origin.position + Vector3.up * 1.2f;
      Color c = Vector3.Distance(last.ToVector3(), pl.GetPosition()) > CinerariumThreads.MaxLength ? new Color(1f, .3f, .3f, .7f) : CinerariumThreads.ThreadColor; // ThreadColor keeps its own alpha
      _lr.startColor = c; _lr.endColor = c;
      for (int i = 0; i <= 16; i++)
        _lr.SetPosition(i, CinerariumThreads.Curve(from, hand, i / 16f));
    }
  }
}
