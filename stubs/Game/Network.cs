// Part of the stand-in for the host game (network packages, connection, chunk loading and entity distribution).
using System.Collections.Generic;
using UnityEngine;

public abstract partial class NetPackage
{
    /// <summary>The client that sent the package; null for one made by the server or this process.</summary>
    public ClientInfo Sender;
    public abstract void ProcessPackage(World _world, GameManager _callbacks);
    protected static void MoveEntity(World _world, int _entityId, Vector3? _pos, Vector3? _rot, bool _relative = false)
    {
        Entity e = _world?.GetEntity(_entityId);
        if (e == null) return;
        if (_pos.HasValue) e.SetPosition(_relative ? e.position + _pos.Value : _pos.Value);
        if (_rot.HasValue) e.SetRotation(_rot.Value);
    }
}

public partial class NetPackageAddRemoveBuff : NetPackage
{
    private string buffName;
    private int entityId, instigatorId;
    private Vector3i instigatorPos;
    private float duration;
    private bool adding;
    public NetPackageAddRemoveBuff Setup(int _entityId, string _buffName, float _duration, bool _adding, int _instigatorId, Vector3i _instigatorPos)
    {
        entityId = _entityId; buffName = _buffName; duration = _duration; adding = _adding; instigatorId = _instigatorId; instigatorPos = _instigatorPos;
        return this;
    }
    /// <summary>Adds or removes the named buff on the entity.</summary>
    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        EntityAlive e = _world?.GetEntity(entityId) as EntityAlive;
        if (e?.Buffs == null) return;
        if (adding) e.Buffs.AddBuff(buffName, instigatorPos, instigatorId, false, false, duration > 0f ? duration : -1f);
        else e.Buffs.RemoveBuff(buffName, instigatorId, false);
    }
}

public partial class NetPackageEntityPosAndRot : NetPackage
{
    public int entityId; public Vector3 pos, rot;
    public NetPackageEntityPosAndRot Setup(Entity _entity) { entityId = _entity.entityId; pos = _entity.position; rot = _entity.rotation; return this; }
    public override void ProcessPackage(World _world, GameManager _callbacks) { MoveEntity(_world, entityId, pos, rot); }
}

public partial class NetPackageEntityRelPosAndRot : NetPackage
{
    public int entityId; public Vector3 relPos, rot;
    public NetPackageEntityRelPosAndRot Setup(int _entityId, Vector3 _relPos, Vector3 _rot) { entityId = _entityId; relPos = _relPos; rot = _rot; return this; }
    public override void ProcessPackage(World _world, GameManager _callbacks) { MoveEntity(_world, entityId, relPos, rot, true); }
}

public partial class NetPackageEntityRotation : NetPackage
{
    public int entityId; public Vector3 rot;
    public NetPackageEntityRotation Setup(int _entityId, Vector3 _rot) { entityId = _entityId; rot = _rot; return this; }
    public override void ProcessPackage(World _world, GameManager _callbacks) { MoveEntity(_world, entityId, null, rot); }
}

public partial class NetPackageEntityTeleport : NetPackage
{
    public int entityId; public Vector3 pos, rot;
    public NetPackageEntityTeleport Setup(Entity _entity) { entityId = _entity.entityId; pos = _entity.position; rot = _entity.rotation; return this; }
    public override void ProcessPackage(World _world, GameManager _callbacks) { MoveEntity(_world, entityId, pos, rot); }
}

public partial class NetPackageParticleEffect : NetPackage
{
    public ParticleEffect pe; public int entityThatCausedIt; public bool forceCreation, worldSpawn;
    public NetPackageParticleEffect Setup(ParticleEffect _pe, int _entityThatCausedIt, bool _forceCreation = false, bool _worldSpawn = false)
    {
        pe = _pe; entityThatCausedIt = _entityThatCausedIt; forceCreation = _forceCreation; worldSpawn = _worldSpawn;
        return this;
    }
    /// <summary>
    /// The body is empty in this stub, so no effect is spawned on receipt, unlike the game's
    /// package, which creates the particle effect.
    /// </summary>
    public override void ProcessPackage(World _world, GameManager _callbacks) { }
}

public partial class NetPackageTeleportPlayer : NetPackage
{
    public Vector3 pos; public Vector3? viewDirection; public bool onlyIfNotFlying;
    public NetPackageTeleportPlayer Setup(Vector3 _pos, Vector3? _viewDirection = null, bool _onlyIfNotFlying = false) { pos = _pos; viewDirection = _viewDirection; onlyIfNotFlying = _onlyIfNotFlying; return this; }
    /// <summary>Moves the local player.</summary>
    public override void ProcessPackage(World _world, GameManager _callbacks) { _world?.GetPrimaryPlayer()?.TeleportToPosition(pos, onlyIfNotFlying, viewDirection); }
}

public static partial class NetPackageManager
{
    public static T GetPackage<T>() where T : NetPackage, new() { return new T(); }
}

/// <summary>Decides whether an entity is sent to a player: within trackingDistanceThreshold (horizontal) of the player.</summary>
public partial class NetEntityDistributionEntry
{
    public Entity trackedEntity;
    public int trackingDistanceThreshold;
    public readonly HashSet<EntityPlayer> trackedPlayers = new HashSet<EntityPlayer>();
    public NetEntityDistributionEntry(Entity _trackedEntity, int _trackingDistanceThreshold) { trackedEntity = _trackedEntity; trackingDistanceThreshold = _trackingDistanceThreshold; }
    public void updatePlayerEntity(EntityPlayer _ep)
    {
        if (_ep == trackedEntity) return;
        Vector3 d = _ep.position - trackedEntity.position;
        if (d.x * d.x + d.z * d.z <= (float)trackingDistanceThreshold * trackingDistanceThreshold) trackedPlayers.Add(_ep);
        else trackedPlayers.Remove(_ep);
    }
}

/// <summary>Chunk observers: each keeps the chunks within viewDim rings of its position loaded.</summary>
public partial class ChunkManager
{
    public partial class ChunkObserver
    {
        public Vector3 position;
        public bool bBuildVisualMeshAround;
        public int viewDim, entityIdToSendChunksTo;
        /// <summary>The chunk the view was last computed for; y = -1 forces a recalculation.</summary>
        public Vector3i curChunkPos = new Vector3i(0, -1, 0);
        public readonly BucketHashSetList chunksAround = new BucketHashSetList();
        public void SetPosition(Vector3 _position) { position = _position; }
    }

    public const int MaxRings = 32;
    public readonly List<ChunkObserver> m_ObservedEntities = new List<ChunkObserver>();
    /// <summary>Ring r: the chunk offsets at distance r (square rings).</summary>
    public readonly List<Vector2i>[] rectanglesAroundPlayers = new List<Vector2i>[MaxRings];
    public readonly HashSet<long> chunksToLoad = new HashSet<long>();

    public ChunkManager()
    {
        for (int r = 0; r < MaxRings; r++)
        {
            rectanglesAroundPlayers[r] = new List<Vector2i>();
            for (int x = -r; x <= r; x++) for (int z = -r; z <= r; z++) if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) == r) rectanglesAroundPlayers[r].Add(new Vector2i(x, z));
        }
    }

    public ChunkObserver AddChunkObserver(Vector3 _pos, bool _bBuildVisualMeshAround, int _viewDim, int _entityIdToSendChunksTo)
    {
        ChunkObserver o = new ChunkObserver { position = _pos, bBuildVisualMeshAround = _bBuildVisualMeshAround, viewDim = _viewDim, entityIdToSendChunksTo = _entityIdToSendChunksTo };
        m_ObservedEntities.Add(o);
        return o;
    }
    public void RemoveChunkObserver(ChunkObserver _observer) { m_ObservedEntities.Remove(_observer); }

    /// <summary>Recomputes the view of each observer whose chunk changed (rings 0 .. viewDim+1) and gathers all views into chunksToLoad.</summary>
    public void DetermineChunksToLoad()
    {
        chunksToLoad.Clear();
        foreach (ChunkObserver o in m_ObservedEntities)
        {
            Vector3i c = new Vector3i(World.toChunkXZ(o.position.x), 0, World.toChunkXZ(o.position.z));
            if (c != o.curChunkPos)
            {
                o.curChunkPos = c;
                o.chunksAround.Clear();
                for (int r = 0; r < Mathf.Min(o.viewDim + 2, MaxRings); r++)
                    foreach (Vector2i d in rectanglesAroundPlayers[r]) o.chunksAround.Add(r, WorldChunkCache.MakeChunkKey(c.x + d.x, c.z + d.y));
                o.chunksAround.RecalcHashSetList();
            }
            chunksToLoad.UnionWith(o.chunksAround.list);
        }
    }
}

/// <summary>One process is the host: a package for the server is processed at once; packages for clients are recorded in Sent.</summary>
public partial class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    /// <summary>One process is the single-player host; a test switches this to reach client paths.</summary>
    public bool IsServer = true;
    public bool IsSinglePlayer = true;
    public readonly List<NetPackage> Sent = new List<NetPackage>();

    public void SendToServer(NetPackage _package, bool _flush = false)
    {
        if (IsServer) _package.ProcessPackage(GameManager.Instance?.World, GameManager.Instance);
        else Sent.Add(_package);
    }

    /// <summary>Records the package unless the receiving entity is farther than _range from the range centre.</summary>
    public void SendPackage(NetPackage _package, bool _onlyClientsAttachedToAnEntity = false, int _attachedToEntityId = -1, int _allButAttachedToEntityId = -1,
        int _entitiesInRangeOfEntity = -1, Vector3? _entitiesInRangeOfWorldPos = null, int _range = 192, bool _onlyClientsNotAttachedToAnEntity = false)
    {
        World w = GameManager.Instance?.World;
        Entity to = w?.GetEntity(_attachedToEntityId), centre = w?.GetEntity(_entitiesInRangeOfEntity);
        Vector3? c = centre != null ? centre.position : _entitiesInRangeOfWorldPos;
        if (to != null && c.HasValue && (to.position - c.Value).sqrMagnitude > (float)_range * _range) return;
        Sent.Add(_package);
    }
}
