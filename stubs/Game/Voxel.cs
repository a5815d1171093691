// Part of the stand-in for the host game: raycasts through the world's blocks and entities.
using UnityEngine;

public class HitInfoDetails
{
    public Vector3 pos;
    public Vector3i blockPos;
    public BlockValue blockValue;
    public float distanceSq;
    public HitInfoDetails Clone() { return (HitInfoDetails)MemberwiseClone(); }
}

public class WorldRayHitInfo
{
    public bool bHitValid;
    public Ray ray;
    public HitInfoDetails hit = new HitInfoDetails();
    public HitInfoDetails fmcHit = new HitInfoDetails();
    /// <summary>The air cell in front of the hit block (where a placed block goes).</summary>
    public Vector3i lastBlockPos;
    /// <summary>"E_BP_Body" when an entity was hit, "T_Block" for a block.</summary>
    public string tag = "";
    public Transform transform;
    public Collider hitCollider;
    public Vector3 point { get { return hit.pos; } }
    public float distanceSq { get { return hit.distanceSq; } }
    public Vector3i blockPos { get { return hit.blockPos; } }
    public Vector3 pos { get { return hit.pos; } }
    public WorldRayHitInfo Clone()
    {
        WorldRayHitInfo c = (WorldRayHitInfo)MemberwiseClone();
        c.hit = hit.Clone();
        c.fmcHit = fmcHit.Clone();
        return c;
    }
    public void Clear() { bHitValid = false; tag = ""; transform = null; hitCollider = null; hit = new HitInfoDetails(); fmcHit = new HitInfoDetails(); }
}

public static class Voxel
{
    public static WorldRayHitInfo voxelRayHitInfo = new WorldRayHitInfo();

    /// <summary>Walks the ray in small steps; the first living entity (not one the ray starts in) or non-air block stops it.</summary>
    public static bool Raycast(World _world, Ray _ray, float _distance, int _layerMask, int _hitMask, float _sphereRadius)
    {
        // This stub ignores _layerMask and _hitMask and steps along the ray 0.05 units at a time
        // against block values and entity boxes. The game instead casts against colliders filtered
        // by the layer mask, so layer settings here never change what is hit.
        WorldRayHitInfo h = voxelRayHitInfo = new WorldRayHitInfo { ray = _ray };
        if (_world == null) return false;
        Vector3 dir = _ray.direction.normalized;
        Vector3i last = World.worldToBlockPos(_ray.origin);
        for (float d = 0f; d <= _distance; d += 0.05f)
        {
            Vector3 p = _ray.origin + dir * d;
            foreach (Entity e in _world.Entities.list)
            {
                if (!(e is EntityAlive) || e.IsDespawned || Inside(e, _ray.origin, _sphereRadius) || !Inside(e, p, _sphereRadius)) continue;
                h.bHitValid = true;
                h.tag = "E_BP_Body";
                h.transform = e.transform;
                h.hit.pos = p;
                h.hit.blockPos = World.worldToBlockPos(p);
                h.hit.distanceSq = d * d;
                h.hit.blockValue = _world.GetBlock(h.hit.blockPos);
                h.lastBlockPos = last;
                return true;
            }
            Vector3i bp = World.worldToBlockPos(p);
            BlockValue bv = _world.GetBlock(bp);
            if (!bv.isair)
            {
                h.bHitValid = true;
                h.tag = "T_Block";
                h.hit.pos = p;
                h.hit.blockPos = bv.ischild ? bp + bv.parent : bp;
                h.hit.blockValue = _world.GetBlock(h.hit.blockPos);
                h.hit.distanceSq = d * d;
                h.fmcHit = h.hit.Clone();
                h.lastBlockPos = last;
                return true;
            }
            last = bp;
        }
        return false;
    }

    private static bool Inside(Entity _e, Vector3 _p, float _r)
    {
        float hw = _e.width * 0.5f + _r;
        Vector3 d = _p - _e.position;
        return Mathf.Abs(d.x) <= hw && Mathf.Abs(d.z) <= hw && d.y >= -_r && d.y <= _e.height + _r;
    }
}
