// Part of the stand-in for the host game: the world, its entities and its tick.
using System.Collections.Generic;
using UnityEngine;

public class DictionaryList<TKey, TValue>
{
    public readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
    public readonly List<TValue> list = new List<TValue>();
    public int Count { get { return list.Count; } }
    public void Add(TKey _k, TValue _v) { if (dict.TryGetValue(_k, out TValue old)) list.Remove(old); dict[_k] = _v; list.Add(_v); }
    public bool Remove(TKey _k) { if (!dict.TryGetValue(_k, out TValue v)) return false; dict.Remove(_k); list.Remove(v); return true; }
    public void Clear() { dict.Clear(); list.Clear(); }
}

public class World
{
    public readonly DictionaryList<int, Entity> Entities = new DictionaryList<int, Entity>();
    public readonly DictionaryList<int, EntityPlayer> Players = new DictionaryList<int, EntityPlayer>();
    public ulong worldTime;
    private int nextEntityId = 171;
    private EntityPlayerLocal primary;

    public EntityPlayerLocal GetPrimaryPlayer() { return primary; }
    public int GetPrimaryPlayerId() { return primary != null ? primary.entityId : -1; }
    public bool IsRemote() { return !ConnectionManager.Instance.IsServer; }
    public Entity GetEntity(int _id) { return Entities.dict.TryGetValue(_id, out Entity e) ? e : null; }

    internal EntityPlayerLocal CreateLocalPlayer()
    {
        primary = new GameObject("Player").AddComponent<EntityPlayerLocal>();
        primary.entityId = nextEntityId++;
        primary.world = this;
        Entities.Add(primary.entityId, primary);
        Players.Add(primary.entityId, primary);
        LocalPlayerUI.Create(primary);
        return primary;
    }

    internal void Tick(float _dt)
    {
        worldTime += (ulong)Mathf.Max(1, Mathf.RoundToInt(_dt * 20f));
    }

    internal void Unload()
    {
        foreach (Entity e in Entities.list.ToArray()) Object.Destroy(e.gameObject);
        Entities.Clear();
        Players.Clear();
        LocalPlayerUI.PlayerUIs.RemoveAll(u => u.entityPlayer != null);
        primary = null;
    }
}

public class ConnectionManager
{
    public static readonly ConnectionManager Instance = new ConnectionManager();
    /// <summary>One process is the single-player host; a test switches this to reach client paths.</summary>
    public bool IsServer = true;
    public bool IsClient { get { return !IsServer; } }
    public bool IsSinglePlayer = true;
}
