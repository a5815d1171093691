// Part of the stand-in for the host game: entity groups, AI tasks and paths, turrets, vultures and blood moon spawning.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

public class EntityGroups
{
    public static readonly Dictionary<string, List<(int classId, float prob)>> list = new Dictionary<string, List<(int, float)>>();

    internal static void Load(XElement _e)
    {
        List<(int, float)> l = new List<(int, float)>();
        foreach (XElement m in _e.Elements("entity"))
        {
            int id = EntityClass.GetId((string)m.Attribute("name"));
            if (id != -1) l.Add((id, float.Parse((string)m.Attribute("prob") ?? "1", CultureInfo.InvariantCulture)));
        }
        list[(string)_e.Attribute("name")] = l;
    }

    /// <summary>A class id drawn from the group by the members' weights; 0 when the group is unknown or empty.</summary>
    public static int GetRandomEntityFromGroupMaxTier(string _groupName, ref int _lastClassId, int _maxTier, GameRandom _random = null)
    {
        if (!list.TryGetValue(_groupName, out List<(int classId, float prob)> l) || l.Count == 0) return 0;
        GameRandom r = _random ?? GameRandomManager.Instance.CreateGameRandom();
        float total = l.Sum(x => x.prob), pick = r.RandomFloat * total;
        foreach ((int classId, float prob) in l) { if ((pick -= prob) <= 0f) { _lastClassId = classId; return classId; } }
        _lastClassId = l[l.Count - 1].classId;
        return _lastClassId;
    }
}

public abstract partial class EAIBase
{
    public EntityAlive theEntity;
    /// <summary>Tasks whose bits overlap do not run together; the one with the lower priority number wins.</summary>
    public int MutexBits;
    /// <summary>Seconds between two runs of the task.</summary>
    public float executeDelay = 0.05f;
    public virtual void Init(EntityAlive _theEntity) { theEntity = _theEntity; }
    public abstract bool CanExecute();
    public virtual void Start() { }
    public virtual void Reset() { }
    public virtual bool Continue() { return CanExecute(); }
    public virtual void Update() { }
    public int GetRandom(int _maxExclusive) { return theEntity.rand.RandomRange(_maxExclusive); }
    public override string ToString() { return GetType().Name; }
}

public class EAITaskEntry
{
    public int priority;
    public EAIBase action;
    public bool isExecuting;
    public float executeTime;
}

/// <summary>Tasks by priority (lower number first); each runs every executeDelay seconds: CanExecute/Start, then Continue/Update until Reset.</summary>
public class EAITaskList
{
    public const float Tick = 0.05f;
    public readonly List<EAITaskEntry> Tasks = new List<EAITaskEntry>();
    public void AddTask(int _priority, EAIBase _task)
    {
        int i = Tasks.FindIndex(e => e.priority > _priority);
        Tasks.Insert(i < 0 ? Tasks.Count : i, new EAITaskEntry { priority = _priority, action = _task });
    }
    public T GetTask<T>() where T : class { return Tasks.Select(e => e.action).OfType<T>().FirstOrDefault(); }
    public void OnUpdateTasks()
    {
        foreach (EAITaskEntry e in Tasks.ToArray())
        {
            if ((e.executeTime -= Tick) > 0f) continue;
            e.executeTime = e.action.executeDelay;
            if (e.isExecuting && !e.action.Continue()) { e.action.Reset(); e.isExecuting = false; }
            else if (!e.isExecuting && Tasks.All(o => !o.isExecuting || (o.action.MutexBits & e.action.MutexBits) == 0 || o.priority > e.priority) && e.action.CanExecute())
            {
                foreach (EAITaskEntry o in Tasks) if (o.isExecuting && (o.action.MutexBits & e.action.MutexBits) != 0) { o.action.Reset(); o.isExecuting = false; }
                e.action.Start();
                e.isExecuting = true;
            }
            if (e.isExecuting) e.action.Update();
        }
    }
}

public partial class EAIManager
{
    public readonly EntityAlive entity;
    public readonly EAITaskList tasks = new EAITaskList(), targetTasks = new EAITaskList();
    public EAIManager(EntityAlive _entity) { entity = _entity; }
    /// <summary>One AI tick: a requested path arrives, then target tasks and tasks run.</summary>
    public void Update()
    {
        GamePath.PathFinderThread.Instance.FinishPathFor(entity);
        targetTasks.OnUpdateTasks();
        tasks.OnUpdateTasks();
    }
}

/// <summary>Goes for a living attack target and, within reach, strikes it once per interval; reach, interval and damage from the class (AttackReach, AttackInterval, AttackDamage).</summary>
public class EAIApproachAndAttackTarget : EAIBase
{
    public float reach = 1.5f, interval = 1f, cooldown;
    public int damage = 10;
    public override void Init(EntityAlive _theEntity)
    {
        base.Init(_theEntity);
        MutexBits = 3;
        DynamicProperties p = _theEntity.EntityClass?.Properties ?? new DynamicProperties();
        if (p.Contains("AttackReach")) reach = p.GetFloat("AttackReach");
        if (p.Contains("AttackInterval")) interval = p.GetFloat("AttackInterval");
        if (p.Contains("AttackDamage")) damage = p.GetInt("AttackDamage");
    }
    public override bool CanExecute() { EntityAlive t = theEntity.GetAttackTarget(); return t != null && !t.IsDead(); }
    public override void Update()
    {
        EntityAlive t = theEntity.GetAttackTarget();
        cooldown -= executeDelay;
        if (theEntity.GetDistance(t) > reach)
        {
            theEntity.moveHelper.moveSpeed = theEntity.GetMoveSpeedAggro();
            theEntity.moveHelper.SetMoveTo(t.position, false);
            return;
        }
        theEntity.moveHelper.Stop();
        if (cooldown > 0f || !theEntity.IsAttackValid()) return;
        cooldown = interval;
        t.DamageEntity(new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Bashing, theEntity.entityId, (t.position - theEntity.position).normalized), damage, false);
    }
    public override void Reset() { theEntity.moveHelper.Stop(); }
}

/// <summary>Flees from the nearest player it can see within safeDistance.</summary>
public partial class EAIRunawayFromEntity : EAIBase
{
    public EntityAlive enemy;
    public float safeDistance = 20f;
    public override bool CanExecute() { FindEnemy(); return enemy != null; }
    public override bool Continue() { return enemy != null && !enemy.IsDead() && theEntity.GetDistanceSq(enemy) < safeDistance * safeDistance; }
    public override void Update()
    {
        Vector3 away = theEntity.position - enemy.position;
        away.y = 0f;
        theEntity.moveHelper.SetMoveTo(theEntity.position + away.normalized * safeDistance, false);
    }
    public override void Reset() { enemy = null; theEntity.moveHelper.Stop(); }
    protected void FindEnemy()
    {
        EntityPlayer p = theEntity.world?.GetClosestPlayer(theEntity.position, safeDistance, false);
        enemy = p != null && theEntity.CanSee(p) ? p : null;
    }
}

/// <summary>Straight path to a target point.</summary>
public class PathEntity
{
    public Vector3 target;
    public readonly List<Vector3> points = new List<Vector3>();
    public int currentPathIndex;
    public PathEntity(Vector3 _target) { target = _target; points.Add(_target); }
    public int NodeCountRemaining() { return points.Count - currentPathIndex; }
}

/// <summary>Spots that need their walkable areas rescanned (size in blocks).</summary>
public class AstarManager
{
    public static AstarManager Instance = new AstarManager();
    public readonly List<(Vector3 pos, int size)> Locations = new List<(Vector3, int)>();
    public void AddLocation(Vector3 _pos, int _size) { Locations.Add((_pos, _size)); }
}

public static class RandomPositionGenerator
{
    /// <summary>A supported point _distance away along _dir turned by up to ±_angle/2 degrees; zero when the entity has no world.</summary>
    public static Vector3 CalcPositionInDirection(EntityAlive _entity, Vector3 _startPos, Vector3 _dir, float _distance, float _angle)
    {
        if (_entity?.world == null) return Vector3.zero;
        Vector3 d = Quaternion.Euler(0f, _entity.rand.RandomRange(-_angle * 0.5f, _angle * 0.5f), 0f) * _dir.normalized;
        return _entity.world.FindSupportingBlockPos(_startPos + d * _distance);
    }
}

/// <summary>Spawns blood moon zombies drawn from partyGroupName near the target.</summary>
public partial class AIDirectorBloodMoonParty
{
    public string partyGroupName = "ZombiesBloodMoon";
    public readonly List<EntityAlive> zombies = new List<EntityAlive>();
    public bool SpawnZombie(World _world, EntityPlayer _target, Vector3 _focusPos, Vector3 _radiatePos)
    {
        int last = 0;
        int cls = EntityGroups.GetRandomEntityFromGroupMaxTier(partyGroupName, ref last, 6);
        if (cls <= 0 || _world == null || !_world.GetMobRandomSpawnPosWithWater(_radiatePos, 10, 30, 10, false, out Vector3 pos)) return false;
        EntityAlive z = EntityFactory.CreateEntity(cls, pos) as EntityAlive;
        if (z == null) return false;
        _world.SpawnEntityInWorld(z);
        z.SetAttackTarget(_target, 1200);
        zombies.Add(z);
        return true;
    }
}

public static class TurretTargets
{
    /// <summary>The nearest entity within _max of _pos that the turret does not ignore.</summary>
    public static Entity Nearest(Vector3 _pos, float _max, Func<Entity, bool> _ignore)
    {
        return GameManager.Instance?.World?.Entities.list.Where(e => !_ignore(e) && (e.position - _pos).sqrMagnitude <= _max * _max).OrderBy(e => (e.position - _pos).sqrMagnitude).FirstOrDefault();
    }
}

/// <summary>Picks the nearest living target within MaxDistance that it does not ignore.</summary>
public partial class AutoTurretFireController : MonoBehaviour
{
    public bool TargetPlayers, TargetEnemies = true;
    public float MaxDistance = 16f;
    public Entity currentEntityTarget;
    protected bool shouldIgnoreTarget(Entity _target) { return !(_target is EntityAlive a) || a.IsDead() || (a is EntityPlayer ? !TargetPlayers : !TargetEnemies); }
    public void findTarget() { currentEntityTarget = TurretTargets.Nearest(transform.position + Origin.position, MaxDistance, shouldIgnoreTarget); }
}

/// <summary>Picks the nearest living target within MaxDistance that it does not ignore.</summary>
public partial class MiniTurretFireController : MonoBehaviour
{
    public bool TargetPlayers, TargetEnemies = true;
    public float MaxDistance = 12f;
    public Entity currentEntityTarget;
    protected bool shouldIgnoreTarget(Entity _target) { return !(_target is EntityAlive a) || a.IsDead() || (a is EntityPlayer ? !TargetPlayers : !TargetEnemies); }
    public void findTarget() { currentEntityTarget = TurretTargets.Nearest(transform.position + Origin.position, MaxDistance, shouldIgnoreTarget); }
}

/// <summary>Flies: without a living attack target it takes the nearest living player within 40 m (checked once a second); runs its tasks, then heads for its attack target.</summary>
public partial class EntityVulture : EntityEnemy
{
    private float targetCheck;
    protected override void updateTasks()
    {
        IsFlyMode.Value = true;
        EntityAlive t = GetAttackTarget();
        if ((t == null || t.IsDead()) && (targetCheck -= 0.05f) <= 0f)
        {
            targetCheck = 1f;
            EntityPlayer p = world?.GetClosestPlayer(position, 40f, false);
            if (p != null) SetAttackTarget(p, 1200);
        }
        base.updateTasks();
        t = GetAttackTarget();
        if (t != null) motion = (t.getChestPosition() - position).normalized * speedForward * 2f;
    }
}

namespace GamePath
{
    /// <summary>Path requests by entity; a request is answered on the entity's next AI tick with a straight path.</summary>
    public partial class PathFinderThread
    {
        public static PathFinderThread Instance = new PathFinderThread();
        private readonly Dictionary<int, (Vector3 target, float speed)> requests = new Dictionary<int, (Vector3, float)>();
        public bool IsCalculatingPath(int _entityId) { return requests.ContainsKey(_entityId); }
        public void RemovePathsFor(int _entityId) { requests.Remove(_entityId); }
        public void FindPath(EntityAlive _entity, Vector3 _target, float _speed, bool _canBreakBlocks, EAIBase _aiTask) { requests[_entity.entityId] = (_target, _speed); }
        public void FinishPathFor(EntityAlive _entity)
        {
            if (!requests.Remove(_entity.entityId, out (Vector3 target, float speed) r)) return;
            _entity.navigator.SetTarget(r.target, r.speed);
        }
    }
}
