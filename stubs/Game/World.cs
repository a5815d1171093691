// Part of the stand-in for the host game: the world, its blocks, chunks, tile entities, entities, raycasts and its tick.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

public abstract class WorldBase
{
    public abstract BlockValue GetBlock(Vector3i _pos);
    public BlockValue GetBlock(int _x, int _y, int _z) { return GetBlock(new Vector3i(_x, _y, _z)); }
    public abstract TileEntity GetTileEntity(Vector3i _pos);
    public TileEntity GetTileEntity(int _clrIdx, Vector3i _pos) { return GetTileEntity(_pos); }
    public abstract Entity GetEntity(int _id);
    public abstract bool IsRemote();
}

/// <summary>A 16x16 column of the world: holds the tile entities placed in it.</summary>
public class Chunk
{
    public readonly int X, Z;
    public readonly Dictionary<Vector3i, TileEntity> tileEntities = new Dictionary<Vector3i, TileEntity>();
    public readonly Dictionary<Vector3i, BlockEntityData> blockEntities = new Dictionary<Vector3i, BlockEntityData>();
    public Chunk(int _x, int _z) { X = _x; Z = _z; }
    public long Key { get { return WorldChunkCache.MakeChunkKey(X, Z); } }
    public BlockEntityData GetBlockEntity(Vector3i _worldPos) { return blockEntities.TryGetValue(_worldPos, out BlockEntityData d) ? d : null; }
    public TileEntity GetTileEntity(Vector3i _worldPos) { return tileEntities.TryGetValue(_worldPos, out TileEntity t) ? t : null; }
    public int GetHeight(int _x, int _z) { return GameManager.Instance.World.GetHeight(X * 16 + _x, Z * 16 + _z); }
    public BlockValue GetBlock(int _x, int _y, int _z) { return GameManager.Instance.World.GetBlock(new Vector3i(X * 16 + _x, _y, Z * 16 + _z)); }
}

public static class WorldChunkCache
{
    public static long MakeChunkKey(int _x, int _z) { return ((long)_x << 32) | (uint)_z; }
}

public partial class World : WorldBase
{
    /// <summary>Top of the flat ground: cells at or below it are terrain unless set.</summary>
    public const int GroundY = 60;
    public readonly DictionaryList<int, Entity> Entities = new DictionaryList<int, Entity>();
    public readonly DictionaryList<int, EntityPlayer> Players = new DictionaryList<int, EntityPlayer>();
    public readonly List<EntityAlive> EntityAlives = new List<EntityAlive>();
    private readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();
    private readonly Dictionary<long, Chunk> chunks = new Dictionary<long, Chunk>();
    public ulong worldTime = 8000;
    public float DawnHour = 4f, DuskHour = 22f;
    public GameManager gameManager { get { return GameManager.Instance; } }
    private int nextEntityId = 171;
    private EntityPlayerLocal primary;
    private readonly GameRandom rand = GameRandomManager.Instance.CreateGameRandom(42);
    private BlockValue ground;

    public World() { ground = Block.GetBlockValue("terrForestGround"); }

    public EntityPlayerLocal GetPrimaryPlayer() { return primary; }
    public int GetPrimaryPlayerId() { return primary != null ? primary.entityId : -1; }
    public override bool IsRemote() { return !ConnectionManager.Instance.IsServer; }
    public override Entity GetEntity(int _id) { return Entities.dict.TryGetValue(_id, out Entity e) ? e : null; }

    // --- positions
    public static Vector3i worldToBlockPos(Vector3 _p) { return new Vector3i(Mathf.FloorToInt(_p.x), Mathf.FloorToInt(_p.y), Mathf.FloorToInt(_p.z)); }
    public static Vector3 blockToTransformPos(Vector3i _p) { return new Vector3(_p.x + 0.5f, _p.y, _p.z + 0.5f); }
    public static int toBlockXZ(int _v) { return _v & 15; }
    public static int toChunkXZ(int _v) { return _v >> 4; }
    public static int toChunkXZ(float _v) { return Mathf.FloorToInt(_v) >> 4; }
    public bool IsPositionInBounds(Vector3 _p) { return _p.y > 0f && _p.y < 255f && Mathf.Abs(_p.x) < 10000f && Mathf.Abs(_p.z) < 10000f; }

    // --- time of day: 1000 ticks an hour, a day of 24000 ticks
    public bool IsDark() { float h = worldTime % 24000 / 1000f; return h < DawnHour || h >= DuskHour; }
    public float GetLightBrightness(Vector3i _p) { return IsDark() ? 0.1f : 1f; }

    // --- blocks
    public override BlockValue GetBlock(Vector3i _pos)
    {
        if (blocks.TryGetValue(_pos, out BlockValue bv)) return bv;
        return _pos.y <= GroundY ? ground : BlockValue.Air;
    }
    public int GetHeight(int _x, int _z)
    {
        for (int y = 254; y > 0; y--) if (!GetBlock(new Vector3i(_x, y, _z)).isair) return y;
        return 0;
    }
    public Chunk GetChunkFromWorldPos(Vector3i _p) { return GetChunkSync(toChunkXZ(_p.x), toChunkXZ(_p.z)); }
    public Chunk GetChunkFromWorldPos(int _x, int _y, int _z) { return GetChunkFromWorldPos(new Vector3i(_x, _y, _z)); }
    public Chunk GetChunkSync(int _cx, int _cz)
    {
        long k = WorldChunkCache.MakeChunkKey(_cx, _cz);
        if (!chunks.TryGetValue(k, out Chunk c)) chunks[k] = c = new Chunk(_cx, _cz);
        return c;
    }
    public IEnumerable<Chunk> Chunks { get { return chunks.Values; } }

    /// <summary>Sets a block: the old block's tile entity is removed, the new block's is created.</summary>
    public void SetBlockRPC(Vector3i _pos, BlockValue _bv) { SetBlockRPC(_pos, _bv, -1); }
    public void SetBlockRPC(int _clrIdx, Vector3i _pos, BlockValue _bv) { SetBlockRPC(_pos, _bv, -1); }
    public void SetBlockRPC(Vector3i _pos, BlockValue _bv, sbyte _density) { Densities[_pos] = _density; SetBlockRPC(_pos, _bv, -1); }
    public readonly Dictionary<Vector3i, sbyte> Densities = new Dictionary<Vector3i, sbyte>();
    public void SetBlockRPC(Vector3i _pos, BlockValue _bv, int _changingEntityId)
    {
        BlockValue old = GetBlock(_pos);
        Chunk c = GetChunkFromWorldPos(_pos);
        bool sameBlock = old.type == _bv.type;
        if (!sameBlock && c.tileEntities.TryGetValue(_pos, out TileEntity te))
        {
            te.OnRemove(this);
            c.tileEntities.Remove(_pos);
        }
        if (!sameBlock) { c.blockEntities.Remove(_pos); old.Block.OnBlockRemoved(this, _pos, old); }
        if (_bv.isair && _pos.y > GroundY) blocks.Remove(_pos); else blocks[_pos] = _bv;
        if (sameBlock) return;
        AddBlockEntity(c, _pos, _bv);
        if (AddTileEntity(c, _pos, _bv) is TileEntityComposite comp)
        {
            EntityPlayer placer = GetEntity(_changingEntityId) as EntityPlayer;
            comp.PlayerPlaced = placer != null;
            if (placer != null) comp.Owner = Platform.PlatformManager.InternalLocalUserIdentifier;
            comp.OnAdded(_pos, _bv);
        }
        _bv.Block.OnBlockAdded(this, _pos, _bv);
    }
    /// <summary>The model transform of a block shown as an entity.</summary>
    private void AddBlockEntity(Chunk c, Vector3i _pos, BlockValue _bv)
    {
        Block b = _bv.Block;
        if (!(b.shape is BlockShapeModelEntity) || _bv.isair) return;
        BlockEntityData d = new BlockEntityData { pos = _pos, blockValue = _bv, bHasTransform = true, transform = new GameObject(b.blockName).transform };
        d.transform.position = blockToTransformPos(_pos) - Origin.position;
        c.blockEntities[_pos] = d;
        b.OnBlockEntityTransformBeforeActivated(this, _pos, _bv, d);
        b.OnBlockEntityTransformAfterActivated(this, _pos, _bv, d);
    }
    /// <summary>A new tile entity of the kind the block names, or null when it has none.</summary>
    private TileEntity AddTileEntity(Chunk c, Vector3i _pos, BlockValue _bv)
    {
        Block b = _bv.Block;
        if (!b.HasTileEntity || _bv.isair || _bv.ischild) return null;
        TileEntity te = b.CompositeFeatures.Count > 0 ? new TileEntityComposite(b) : TileEntity.Create(b);
        te.localChunkPos = _pos;
        te.chunk = c;
        te.blockValue = _bv;
        return c.tileEntities[_pos] = te;
    }
    public override TileEntity GetTileEntity(Vector3i _pos) { return GetChunkFromWorldPos(_pos).GetTileEntity(_pos); }
    public IEnumerable<TileEntity> TileEntities { get { return chunks.Values.SelectMany(c => c.tileEntities.Values); } }
    public static TraderAreaStates SandboxUseTraderArea = TraderAreaStates.Protected;
    public bool IsWithinTraderArea(Vector3i _pos) { return TraderAreas.Any(b => b.Contains(_pos)); }
    public readonly List<Bounds> TraderAreas = new List<Bounds>();

    /// <summary>The first free standing position at or above _pos (a solid block below, two air cells).</summary>
    public Vector3 FindSupportingBlockPos(Vector3 _pos)
    {
        Vector3i p = worldToBlockPos(_pos);
        for (int i = 0; i < 64; i++, p.y--)
            if (GetBlock(p).isair && !GetBlock(p - Vector3i.up).isair) return new Vector3(_pos.x, p.y, _pos.z);
        return _pos;
    }
    public bool GetMobRandomSpawnPosWithWater(Vector3 _center, int _minRange, int _maxRange, int _minPlayerRange, bool _checkBedrolls, out Vector3 _position)
    {
        // This stub ignores _minPlayerRange and _checkBedrolls and checks neither players,
        // bedrolls nor water, so it always returns true. The game returns false when it finds no
        // fitting spawn position.
        float a = rand.RandomRange(0f, Mathf.PI * 2f), d = rand.RandomRange((float)_minRange, _maxRange);
        Vector3 p = _center + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
        Vector3i bp = worldToBlockPos(p);
        _position = new Vector3(p.x, GetHeight(bp.x, bp.z) + 1, p.z);
        return true;
    }

    // --- entities
    internal EntityPlayerLocal CreateLocalPlayer(Vector3 _pos)
    {
        int cls = EntityClass.GetId("playerMale");
        primary = (EntityPlayerLocal)EntityFactory.CreateEntity(cls, _pos);
        primary.entityId = nextEntityId++;
        LocalPlayerUI.Create(primary);
        SpawnEntityInWorld(primary);
        return primary;
    }
    public void SpawnEntityInWorld(Entity _e)
    {
        if (_e == null) return;
        _e.world = this;
        if (_e.transform != null) _e.transform.position = _e.position - Origin.position;
        Entities.Add(_e.entityId, _e);
        if (_e is EntityAlive a) EntityAlives.Add(a);
        if (_e is EntityPlayer p) Players.Add(p.entityId, p);
        _e.OnAddedToWorld();
    }
    public void RemoveEntity(int _id, EnumRemoveEntityReason _reason)
    {
        Entity e = GetEntity(_id);
        if (e != null) unloadEntity(e, _reason);
    }
    protected virtual void unloadEntity(Entity _e, EnumRemoveEntityReason _reason)
    {
        Entities.Remove(_e.entityId);
        if (_e is EntityAlive a) EntityAlives.Remove(a);
        if (_e is EntityPlayer p) Players.Remove(p.entityId);
        _e.IsDespawned = true;
        _e.OnEntityUnload();
        UnityEngine.Object.Destroy(_e.gameObject);
    }
    public List<Entity> GetEntitiesInBounds(Type _type, Bounds _bb, List<Entity> _list)
    {
        foreach (Entity e in Entities.list) if ((_type == null || _type.IsInstanceOfType(e)) && _bb.Contains(e.position)) _list.Add(e);
        return _list;
    }
    public List<Entity> GetEntitiesInBounds(Entity _excluded, Bounds _bb) { return Entities.list.Where(e => e != _excluded && _bb.Contains(e.position)).ToList(); }
    public List<T> GetEntitiesInBounds<T>(Bounds _bb) where T : Entity { return Entities.list.OfType<T>().Where(e => _bb.Contains(e.position)).ToList(); }
    public EntityPlayer GetClosestPlayer(Vector3 _p, float _maxDist, bool _isDead)
    {
        return Players.list.Where(p => p.IsDead() == _isDead && (_maxDist <= 0 || Vector3.Distance(p.position, _p) <= _maxDist)).OrderBy(p => Vector3.Distance(p.position, _p)).FirstOrDefault();
    }

    // --- tick: twenty a second
    private float tickAcc;
    internal void Tick(float _dt)
    {
        tickAcc += _dt;
        while (tickAcc >= 0.05f)
        {
            tickAcc -= 0.05f;
            OnUpdateTick(0.05f, null);
        }
    }
    /// <summary>One world tick: time, tile entities, entities.</summary>
    public void OnUpdateTick(float _partialTicks, ArraySegment<long> _activeChunks)
    {
        worldTime++;
        foreach (TileEntity te in TileEntities.ToArray()) te.UpdateTick(this);
        foreach (Entity e in Entities.list.ToArray()) if (!e.IsDespawned) e.OnUpdateEntity();
    }

    /// <summary>Writes the world time, the changed blocks and the tile entities to the save folder.</summary>
    public void Save()
    {
        using (FileStream fs = File.Create(Path.Combine(GameIO.GetSaveGameDir(), "world.bin")))
        using (PooledBinaryWriter bw = new PooledBinaryWriter(fs))
        {
            bw.Write(worldTime);
            bw.Write(blocks.Count);
            foreach (KeyValuePair<Vector3i, BlockValue> kv in blocks)
            {
                BlockValue bv = kv.Value;
                bw.Write(kv.Key.x); bw.Write(kv.Key.y); bw.Write(kv.Key.z);
                bw.Write(bv.Block.blockName); bw.Write(bv.rotation); bw.Write(bv.damage); bw.Write(bv.ischild);
                bw.Write(bv.parent.x); bw.Write(bv.parent.y); bw.Write(bv.parent.z);
            }
            TileEntity[] tes = TileEntities.ToArray();
            bw.Write(tes.Length);
            foreach (TileEntity te in tes)
            {
                bw.Write(te.localChunkPos.x); bw.Write(te.localChunkPos.y); bw.Write(te.localChunkPos.z);
                te.write(bw, StreamModeWrite.Persistency);
            }
        }
    }

    /// <summary>Reads back a save of the save folder, if it holds one, as its chunks load: blocks, tile entities through their own read, world time.</summary>
    internal void Load()
    {
        string file = Path.Combine(GameIO.GetSaveGameDir(), "world.bin");
        if (!File.Exists(file)) return;
        using (FileStream fs = File.OpenRead(file))
        using (PooledBinaryReader br = new PooledBinaryReader(fs))
        {
            worldTime = br.ReadUInt64();
            int nb = br.ReadInt32();
            for (int i = 0; i < nb; i++)
            {
                Vector3i p = new Vector3i(br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
                BlockValue bv = Block.GetBlockValue(br.ReadString());
                bv.rotation = br.ReadByte(); bv.damage = br.ReadInt32(); bv.ischild = br.ReadBoolean();
                bv.parent = new Vector3i(br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
                blocks[p] = bv;
                AddBlockEntity(GetChunkFromWorldPos(p), p, bv);
            }
            int nt = br.ReadInt32();
            for (int i = 0; i < nt; i++)
            {
                Vector3i p = new Vector3i(br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
                AddTileEntity(GetChunkFromWorldPos(p), p, GetBlock(p)).read(br, StreamModeRead.Persistency);
            }
            Debug.Log("[STAND-IN] save " + GameIO.SaveName + " loaded: " + nb + " blocks, " + nt + " tile entities, world time " + worldTime);
        }
    }

    internal void Unload()
    {
        foreach (TileEntity te in TileEntities.ToArray()) te.OnUnload(this);
        foreach (Entity e in Entities.list.ToArray()) UnityEngine.Object.Destroy(e.gameObject);
        Entities.Clear();
        Players.Clear();
        EntityAlives.Clear();
        LocalPlayerUI.PlayerUIs.RemoveAll(u => !ReferenceEquals(u.entityPlayer, null));
        primary = null;
    }
}

public static class Origin
{
    public static Vector3 position = Vector3.zero;
}
