using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Threads between cinerarium urns and the blocks they serve. The thread knife
// (or the carved bone) draws them: aim (RMB) sets the first end and then the
// second one, in either order; attack (LMB) cancels a half-drawn thread or
// removes the threads of the clicked block.
namespace NecromancerTome
{
  public static class CinerariumThreads
  {
    public const string KnifeName = "necroWpnBladeNecroKnife";
    public const string ThreadKnifeName = "necroWpnBladeNecroKnifeThread";
    public const string BoneName = "necroCarvedBone";
    public const float MaxLength = 15f;       // a thread's length, in metres
    /// <summary>
    /// The most "from" threads one urn takes.
    /// </summary>
    public const int MaxFrom = 8;
    public static readonly Color ThreadColor = new Color(.55f, .8f, 1f, .45f);
    public static readonly Color SparkColor = new Color(.8f, .95f, 1f, 1f);

    public const int GripNormal = 0;
    public const int GripThread = 1;

    public static bool IsKnife(ItemClass _i) { return _i != null && (_i.Name == KnifeName || _i.Name == ThreadKnifeName); }

    // the skull beacon's three models
    public static bool IsRelay(Block _b) { string n = _b?.GetBlockName(); return n == "necroSkullDecorCenter" || n == "necroSkullDecorBack" || n == "necroSkullDecor"; }

    public static bool IsThreadKnife(ItemClass _i) { return _i != null && _i.Name == ThreadKnifeName; }
    public static bool IsThreadTool(ItemClass _i) { return _i != null && IsThreadToolName(_i.Name); }
    public static bool IsThreadToolName(string _n) { return _n == ThreadKnifeName || _n == BoneName; }

    // swaps the held knife for the named one, keeping the rest of its item value
    public static void Convert(EntityPlayerLocal _pl, string _name)
    {
      ItemStack st = _pl?.inventory?.holdingItemStack;
      // Only the two knife items are swapped, and holding the target already is a no-op.
      if (st == null || st.IsEmpty() || !IsKnife(st.itemValue.ItemClass) || st.itemValue.ItemClass.Name == _name)
        return;
      ItemValue nv = ItemClass.GetItem(_name);
      if (nv == null || nv.IsEmpty())
        return;
      // Cloning and changing only the type keeps the rest of the item value, such as durability
      // and mods, and the stack count.
      ItemValue iv = st.itemValue.Clone();
      iv.type = nv.type;
      _pl.inventory.SetItem(_pl.inventory.holdingItemIdx, new ItemStack(iv, st.count));
      // A half-drawn thread is dropped whenever the knife changes form.
      Cancel();
    }

    // a half-drawn thread, held between the two clicks
    public static Vector3i? Start { get; private set; }
    public static bool StartIsUrn { get; private set; }             // the first end is an urn
    private static bool _startStation;                              // the first end is a workstation
    /// <summary>
    /// The last relay laid, or the first end when there are none; null when no thread is being
    /// drawn.
    /// </summary>
    public static Vector3i? LastPoint { get { return _via.Count > 0 ? (Vector3i?)_via[_via.Count - 1] : Start; } }
    public static bool LastIsRelay { get { return _via.Count > 0; } }
    private static readonly List<Vector3i> _via = new List<Vector3i>();
    private static GameObject _preview;
    private static Material _mat;

    public static void Cancel()
    {
      Start = null;
      _via.Clear();
      if (_preview != null) { UnityEngine.Object.Destroy(_preview); _preview = null; }
    }

    // the block's owner (a child block finds it through its parent) and the urn
    // in it; also true for a player-placed storage without an urn
    public static bool Resolve(World _w, Vector3i _p, out Vector3i _owner, out TEFeatureCinerarium _urn)
    {
      BlockValue bv = _w.GetBlock(_p);
      // For a child block the parent offset leads to the owner, which holds the tile entity.
      _owner = bv.ischild ? _p + bv.parent : _p;
      _urn = null;
      TileEntityComposite te = _w.GetTileEntity(_owner) as TileEntityComposite;
      if (te == null)
        return false;
      if (te.TryGetSelfOrFeature(out _urn))
        return true;
      TEFeatureStorage sto;
      // A storage counts only when player placed, so world loot containers cannot take a thread.
      return te.PlayerPlaced && te.TryGetSelfOrFeature(out sto);
    }

    // the workstation at a block, through its owner
    public static TileEntityWorkstation StationAt(World _w, Vector3i _p, out Vector3i _owner)
    {
      BlockValue bv = _w.GetBlock(_p);
      _owner = bv.ischild ? _p + bv.parent : _p;
      return _w.GetTileEntity(_owner) as TileEntityWorkstation;
    }

    public static TileEntityWorkstation StationAt(World _w, Vector3i _p) { return StationAt(_w, _p, out _); }

    public static TEFeatureCinerarium UrnAt(World _w, Vector3i _p)
    {
      TileEntityComposite te = _w.GetTileEntity(_p) as TileEntityComposite;
      TEFeatureCinerarium f;
      return te != null && te.TryGetSelfOrFeature(out f) ? f : null;
    }

    public static void Click(EntityPlayerLocal _pl, bool _connect)
    {
      World w = GameManager.Instance?.World;
      WorldRayHitInfo hit = _pl?.HitInfo;
      // Clicks more than 6 m away (distance squared above 36) are ignored.
      if (w == null || hit == null || !hit.bHitValid || !GameUtils.IsBlockOrTerrain(hit.tag) || hit.hit.distanceSq > 36f)
        return;
      ClickAt(_pl, w, hit.hit.blockPos, _connect);
    }

    public static void ClickAt(EntityPlayerLocal _pl, World w, Vector3i _pos, bool _connect)
    {
      // A skull relay clicked while a thread is drawn (within a thread's length of the last
      // point) is laid on its way; otherwise relays are skipped, before the owner is resolved.
      if (IsRelay(w.GetBlock(_pos).Block))
      {
        if (_connect && Start.HasValue && !_via.Contains(_pos) && Vector3.Distance(LastPoint.Value.ToVector3(), _pos.ToVector3()) <= MaxLength)
          _via.Add(_pos);
        return;
      }

      bool isEnd = Resolve(w, _pos, out var owner, out var urn);
      bool station = false;
      // A workstation is tried only when the block is neither urn nor storage, and then its owner
      // replaces the resolved one.
      if (!isEnd && StationAt(w, _pos, out var stationOwner) != null)
      { isEnd = true; station = true; owner = stationOwner; }

      if (!_connect) // attack: cancel a half-drawn thread, or remove the block's threads
      {
        if (Start.HasValue)
        { Cancel(); GameManager.ShowTooltip(_pl, Localization.Get("necroThreadCancel"), false, false, 0); }
        else if (isEnd && RemoveAll(w, owner, urn) > 0)
        { _pl.PlayOneShot("wiretool_grab"); GameManager.ShowTooltip(_pl, Localization.Get("necroThreadRemoved"), false, false, 0); }
        return;
      }

      if (!isEnd)
      { GameManager.ShowTooltip(_pl, Localization.Get("necroThreadNeedPair"), false, false, 0); return; }

      if (!Start.HasValue)
      {
        // Only a zoneless urn can start a thread; a storage or workstation can start one without
        // that check.
        if (urn != null && !urn.IsZoneless)
        { GameManager.ShowTooltip(_pl, Localization.Get("necroThreadNeedLogist"), false, false, 0); return; }
        Start = owner;
        StartIsUrn = urn != null;
        _startStation = station;
        _preview = new GameObject("NecroThreadPreview");
        _preview.AddComponent<CinerariumThreadPreview>();
        _pl.PlayOneShot("wiretool_grab");
        GameManager.ShowTooltip(_pl, Localization.Get("necroThreadStart"), false, false, 0);
        return;
      }

      // Everything needed is copied before Cancel clears Start and the relay list.
      Vector3i a = Start.Value, b = owner; bool aUrn = StartIsUrn, aStation = _startStation;
      Vector3i end = LastPoint.Value; List<Vector3i> via = new List<Vector3i>(_via);
      Cancel();
      // Clicking the first end again ends the thread without drawing anything.
      if (a == b)
      { GameManager.ShowTooltip(_pl, Localization.Get("necroThreadCancel"), false, false, 0); return; }

      // Relays are laid from the clicked start, so a thread begun at the box end has them reversed
      // to read from the urn.
      if (!aUrn) via.Reverse(); // threads always run urn -> ... -> owner

      // A workstation thread needs a worker urn at the other end; a worker stores it as an
      // outgoing thread.
      if (aStation || station)
      {
        // Starting at a workstation means the urn is the second click; otherwise it was the first.
        TEFeatureCinerarium worker = aStation ? urn : UrnAt(w, a);
        Vector3i st = aStation ? a : b;
        if (worker == null || !worker.IsWorker)
        { GameManager.ShowTooltip(_pl, Localization.Get("necroThreadNeedWorker"), false, false, 0); return; }
        // Length is measured only from the last relay (or the start) to the second end, so each
        // hop can be up to 15 m.
        if (Vector3.Distance(end.ToVector3(), b.ToVector3()) > MaxLength)
        { GameManager.ShowTooltip(_pl, Localization.Get("necroThreadTooFar"), false, false, 0); return; }
        if (!worker.AddThreadOut(st, via))
        { GameManager.ShowTooltip(_pl, Localization.Get("necroThreadLimit"), false, false, 0); return; }
        GameManager.ShowTooltip(_pl, Localization.Get("necroThreadStation"), false, false, 0);
      }
      else if (aUrn == (urn != null)) // two urns or two storages: nothing to draw
      { GameManager.ShowTooltip(_pl, Localization.Get("necroThreadNeedPair"), false, false, 0); return; }
      else
      {
        TEFeatureCinerarium logist = aUrn ? UrnAt(w, a) : urn;
        if (logist == null || !logist.IsZoneless)
        { GameManager.ShowTooltip(_pl, Localization.Get("necroThreadNeedLogist"), false, false, 0); return; }
        if (Vector3.Distance(end.ToVector3(), b.ToVector3()) > MaxLength)
        { GameManager.ShowTooltip(_pl, Localization.Get("necroThreadTooFar"), false, false, 0); return; }
        if (aUrn)
        {
          TEFeatureCinerarium from = UrnAt(w, a);
          if (from == null)
            return;
          // A worker urn can keep several outgoing threads up to its limit; any other urn gets its
          // single target replaced by SetThreadTo.
          if (from.IsWorker)
          {
            if (!from.AddThreadOut(b, via))
            { GameManager.ShowTooltip(_pl, Localization.Get("necroThreadLimit"), false, false, 0); return; }
            GameManager.ShowTooltip(_pl, Localization.Get("necroThreadOut"), false, false, 0);
          }
          else
          {
            from.SetThreadTo(b, via);
            GameManager.ShowTooltip(_pl, Localization.Get("necroThreadTo"), false, false, 0);
          }
        }
        else
        {
          // A storage-first thread is added to the urn as an incoming thread, which may be refused
          // by its limit.
          if (!urn.AddThreadFrom(a, via))
          { GameManager.ShowTooltip(_pl, Localization.Get("necroThreadLimit"), false, false, 0); return; }
          GameManager.ShowTooltip(_pl, Localization.Get("necroThreadFrom"), false, false, 0);
        }
      }
      _pl.PlayOneShot("wiretool_place");
    }

    // the segments of one thread: urn, the relays on the way, then the box end
    public static void AddPath(List<(Vector3, Vector3)> _pairs, Vector3i _urn, List<Vector3i> _via, Vector3i _end, bool _toUrn)
    {
      List<Vector3> pts = new List<Vector3> { UrnPoint(_urn) };
      if (_via != null)
        foreach (Vector3i s in _via)
          pts.Add(RelayPoint(s));
      // The box end faces the last relay, or the urn when there are none, so it sits on the side
      // the thread arrives from.
      Vector3i from = _via != null && _via.Count > 0 ? _via[_via.Count - 1] : _urn;
      pts.Add(BoxPoint(_end, from));
      for (int i = 0; i + 1 < pts.Count; i++)
        _pairs.Add(_toUrn ? (pts[i + 1], pts[i]) : (pts[i], pts[i + 1]));
    }

    public static Vector3 RelayPoint(Vector3i _skull)
    { return World.blockToTransformPos(_skull) - Origin.position + Vector3.up * .3f; }

    // an urn's own threads, or else every urn's threads that end at this block
    private static int RemoveAll(World _w, Vector3i _owner, TEFeatureCinerarium _urn)
    {
      // Clicking an urn clears all its threads; clicking any other block scans every registered
      // urn for threads ending there.
      if (_urn != null)
        return _urn.ClearThreads();
      int n = 0;
      foreach (Vector3i p in CinerariumRegistry.All())
      {
        TEFeatureCinerarium u = UrnAt(_w, p);
        if (u != null)
          n += u.RemoveThreadsTo(_owner);
      }
      return n;
    }

    public static Material Mat()
    {
      // One material is created on first use and shared by every line.
      if (_mat == null)
        _mat = new Material(Shader.Find("Sprites/Default")) { name = "NecroThread" };
      return _mat;
    }

    public static Vector3 UrnPoint(Vector3i _urn) { return World.blockToTransformPos(_urn) - Origin.position + Vector3.up * .5f; }

    // the box end sits on the side of the block that faces the urn
    public static Vector3 BoxPoint(Vector3i _box, Vector3i _urn)
    {
      Vector3 p = World.blockToTransformPos(_box) - Origin.position + Vector3.up * .6f;
      Vector3 d = World.blockToTransformPos(_urn) - World.blockToTransformPos(_box);
      d.y = 0f;
      // Blocks stacked straight above the urn keep the centre point, as there is no horizontal
      // side to face.
      if (d.sqrMagnitude > 0.01f) { d.Normalize(); p += d * .5f; }
      return p;
    }

    // a straight line that sags a little in the middle, more for longer threads
    public static Vector3 Curve(Vector3 _a, Vector3 _b, float _u)
    {
      // Sag is 5% of the length, capped at 0.6 m from 12 m on: a 10 m thread dips 0.5 m in the
      // middle.
      float sag = Mathf.Min(.6f, Vector3.Distance(_a, _b) * .05f);
      // 4u(1-u) is 0 at the ends and 1 at u = 0.5, so the curve meets both endpoints exactly.
      return Vector3.Lerp(_a, _b, _u) + Vector3.down * (sag * 4f * _u * (1f - _u));
    }

    public static LineRenderer NewLine(Transform _parent, string _name, float _width, Color _c)
    {
      GameObject go = new GameObject(_name);
      go.transform.SetParent(_parent, false);
      LineRenderer lr = go.AddComponent<LineRenderer>();
      // Points are in the parent's local space, so a moved parent carries its lines with it.
      lr.useWorldSpace = false;
      lr.widthMultiplier = _width;
      lr.sharedMaterial = Mat();
      lr.startColor = _c;
      lr.endColor = _c;
      lr.numCapVertices = 2;
      lr.shadowCastingMode = ShadowCastingMode.Off;
      lr.receiveShadows = false;
      return lr;
    }
  }

  // thread tools do not swing: a released action clicks a thread end instead
  [HarmonyPatch(typeof(ItemClass), nameof(ItemClass.ExecuteAction))]
  public static class Patch_ItemClass_ExecuteAction_ThreadKnife
  {
    public static bool Prefix(ItemClass __instance, int _actionIdx, ItemInventoryData _data, bool _bReleased)
    {
      if (!CinerariumThreads.IsThreadTool(__instance))
        return true;

      if (_bReleased)
      {
        EntityPlayerLocal pl = _data?.holdingEntity as EntityPlayerLocal;
        // Action index 1 is aim (RMB) and connects; any other index acts as the attack.
        if (pl != null)
          CinerariumThreads.Click(pl, _actionIdx == 1);
      }

      // Returning false skips the original ExecuteAction on press and release alike.
      return false; // nothing swings, whatever was released
    }
  }
}
