// Part of the stand-in for the host game: living entities (health, damage, death, targets, activation, loot) and players.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class EntityAlive : Entity
{
    public EntityBuffs Buffs;
    public Inventory inventory;
    public string EntityName = "";
    public int Health = 100;
    public int maxHealth = 100;
    public bool bDead;
    public int timeStayAfterDeath = 100;
    public float lootDropProb = 1f;
    public EntityAlive entityThatKilledMe;
    public int deathTime;
    public readonly List<OwnedEntityData> ownedEntities = new List<OwnedEntityData>();
    public MinEventParams MinEventContext = new MinEventParams();
    private EntityAlive attackTarget;
    private int attackTargetTime;
    private EntityAlive revengeTarget;

    public string LocalizedEntityName { get { return EntityClass?.entityClassName ?? EntityName; } }
    public string GetLootList() { return lootList; }
    public override bool IsDead() { return bDead || Health <= 0; }
    public int GetMaxHealth() { return maxHealth; }
    public void AddHealth(int _v) { Health = Mathf.Clamp(Health + _v, 0, maxHealth); }

    public override void InitFromClass(EntityClass _ec)
    {
        Buffs = new EntityBuffs(this);
        maxHealth = Health = Mathf.RoundToInt(_ec.MaxHealth);
        EntityName = _ec.entityClassName;
        lootList = _ec.LootListOnDeath;
        inventory = new Inventory(this);
        moveHelper = new EntityMoveHelper(this);
        navigator = new PathNavigate(this);
        aiManager = new EAIManager(this);
        physicsBaseHeight = physicsHeight = height = _ec.Properties.Contains("PhysicsHeight") ? _ec.Properties.GetFloat("PhysicsHeight") : 1.8f;
        crouchType = _ec.Properties.GetInt("CrouchType");
        hasAI = !(this is EntityPlayer) && !(this is EntityLootContainer);
        emodel = EModelBase.Create(this);
        foreach (string b in _ec.Properties.GetString("Buffs").Split(',', StringSplitOptions.RemoveEmptyEntries)) Buffs.AddBuff(b.Trim());
        bag = new Bag(new Vector2i(_ec.Properties.Contains("BagSize") ? _ec.Properties.GetInt("BagSize") : 0, 1), XUiC_ItemStack.StackLocationTypes.Backpack, this);
        if (hasAI) { EAIApproachAndAttackTarget attack = new EAIApproachAndAttackTarget(); attack.Init(this); aiManager.tasks.AddTask(2, attack); }
    }

    // --- targets
    public virtual void SetAttackTarget(EntityAlive _attackTarget, int _attackTargetTime) { attackTarget = _attackTarget; attackTargetTime = _attackTargetTime; }
    public EntityAlive GetAttackTarget() { return attackTarget; }
    public void SetRevengeTarget(EntityAlive _e) { revengeTarget = _e; }
    public EntityAlive GetRevengeTarget() { return revengeTarget; }

    // --- ownership
    public OwnedEntityData[] GetOwnedEntities() { return ownedEntities.ToArray(); }
    public List<OwnedEntityData> GetOwnedEntities(int _classId) { return ownedEntities.Where(o => o.ClassId == _classId).ToList(); }
    public void AddOwnedEntity(Entity _e) { if (!HasOwnedEntity(_e.entityId)) ownedEntities.Add(new OwnedEntityData(_e.entityId, _e.entityClass)); }
    public void AddOwnedEntity(OwnedEntityData _d) { if (!HasOwnedEntity(_d.Id)) ownedEntities.Add(_d); }
    public void RemoveOwnedEntity(int _id) { ownedEntities.RemoveAll(o => o.Id == _id); }
    public void RemoveOwnedEntity(Entity _e) { RemoveOwnedEntity(_e.entityId); }
    public bool HasOwnedEntity(int _id) { return ownedEntities.Any(o => o.Id == _id); }

    // --- damage and death
    /// <summary>Takes damage; at zero health the entity dies (server: kill XP, loot bag).</summary>
    public virtual int DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale = 1f)
    {
        if (IsDead() || _strength <= 0) return 0;
        Entity src = world?.GetEntity(_damageSource.getEntityId());
        if (src is EntityAlive a && a != this) SetRevengeTarget(a);
        Health -= _strength;
        if (Health <= 0) Kill(_damageSource);
        return _strength;
    }
    public void Kill(DamageSource _src)
    {
        Health = 0;
        bDead = true;
        entityThatKilledMe = world?.GetEntity(_src?.getEntityId() ?? -1) as EntityAlive;
        deathTime = 0;
        if (ConnectionManager.Instance.IsServer)
        {
            AwardKillXPServer(_src, entityThatKilledMe);
            dropItemOnDeath();
        }
        ClientKill(_src);
    }
    public virtual void ClientKill(DamageSource _dmgSource) { bDead = true; }
    protected virtual void AwardKillXPServer(DamageSource _source, EntityAlive _killingEntity)
    {
        (_killingEntity as EntityPlayer)?.AddKillXP(this, _source?.AttackingItem, _source != null && _source.KillXPScale > 0f ? _source.KillXPScale : 1f);
    }
    /// <summary>Rolls the death loot into a dropped bag.</summary>
    protected virtual void dropItemOnDeath()
    {
        if (!string.IsNullOrEmpty(lootList) && lootDropProb > 0f) DropBagServer();
    }

    // --- activation by a player looking at the entity
    public EntityActivationCommand[] GetActivationCommands(Vector3i _tePos, EntityAlive _entityFocusing)
    {
        List<EntityActivationCommand> l = new List<EntityActivationCommand>();
        InitLocalActivationCommands(l.Add);
        foreach (EntityActivationCommand c in l) c.enabled = AllowActivationCommand(c.commandId.AsSpan());
        return l.ToArray();
    }
    protected virtual void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback)
    {
        _addCallback(new EntityActivationCommand("grab", "hand", EntityClass?.PickupItem != null));
    }
    protected virtual bool AllowActivationCommand(ReadOnlySpan<char> _commandName)
    {
        return !_commandName.SequenceEqual("grab") || (EntityClass?.PickupItem != null && !IsDead());
    }
    public virtual string GetActivationText(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing)
    {
        return EntityClass?.PickupItem != null ? Localization.Get("lootTooltipNew") : null;
    }
    /// <summary>The "grab" of an animal puts its pickup item in the player's hand; other commands do nothing.</summary>
    public virtual bool OnEntityActivated(EntityActivationCommand _command, Vector3i _tePos, EntityPlayerLocal _playerFocusing)
    {
        if (_command.commandId != "grab" || EntityClass?.PickupItem == null || _playerFocusing == null) return false;
        ItemStack s = new ItemStack(ItemClass.GetItem(EntityClass.PickupItem), 1);
        _playerFocusing.inventory.SetItem(_playerFocusing.inventory.holdingItemIdx, s);
        Collect(_playerFocusing.entityId);
        return true;
    }
    public void Collect(int _playerId) { world?.RemoveEntity(entityId, EnumRemoveEntityReason.Despawned); }

    // --- locks (searching a corpse)
    public override bool OnLockRequestServer(int _lockingPlayerID) { return bag != null; }
    public override void WriteLockContext(PooledBinaryWriter _bw) { _bw.Write(false); bag.ItemGrid.Write(_bw, StreamModeWrite.ToClient); }
    public override bool OnLockResponseLocal(bool _success, PooledBinaryReader _brServerContext) { return _success; }
    public void OnBagModified() { }

    // --- events
    public void FireEvent(MinEventTypes _type, bool _useInventory = true) { }
    public virtual void PlayOneShot(string _sound, bool _sound_in_head = false, bool _serverSignalOnly = false, bool _isUnique = false, object _source = null, float _volumeScale = 1f) { Audio.Manager.Play(this, _sound); }

    // --- per-tick life: buffs run out, AI and movement, corpses go away after their stay
    public override void OnUpdateEntity()
    {
        Buffs?.Update(0.05f);
        if (bodyDamage.StunDuration > 0f && (bodyDamage.StunDuration -= 0.05f) <= 0f) bodyDamage.CurrentStun = EnumEntityStunType.None;
        if (IsDead())
        {
            if (!(this is EntityPlayer) && ++deathTime > timeStayAfterDeath) world?.RemoveEntity(entityId, EnumRemoveEntityReason.Killed);
            return;
        }
        if (hasAI && !IsSleeping) updateTasks();
        MoveEntityHeaded(moveDirection, false);
        if (crouchType != 0) CrouchHeightFixedUpdate();
    }
    protected virtual void updateTasks() { aiManager?.Update(); moveHelper.Update(); }

    // --- movement: the AI or a controller sets motion; each tick moves the entity by it
    public EntityMoveHelper moveHelper;
    public PathNavigate navigator;
    public EAIManager aiManager;
    public EntityBodyDamage bodyDamage = new EntityBodyDamage();
    public GameRandom rand = GameRandomManager.Instance.CreateGameRandom();
    public Vector3 moveDirection;
    public bool hasAI = true, IsSleeping, IsStuck, Jumping, RootMotion, onGround = true, Electrocuted, IsDancing, IsIgnoredByAI;
    public readonly DataItem<bool> IsFlyMode = new DataItem<bool>(false), IsNoCollisionMode = new DataItem<bool>(false);
    public float physicsBaseHeight = 1.8f, physicsHeight = 1.8f, crouchBendPer, crouchBendPerTarget, jumpDistance, jumpHeight, speedForward = 0.1f;
    public int walkType, walkTypeBeforeCrouch, crouchType, modelLayer;
    public Vector3 lookPosition;
    public Vector3i homePosition; public int homeRadius = -1;
    public EntityActivationCommand[] activationCommands;
    public readonly List<string> NavObjects = new List<string>();

    protected virtual void MoveEntityHeaded(Vector3 _direction, bool _isDirAbsolute)
    {
        if (Jumping && jumpDistance > 0f) { SetPosition(position + GetForwardVector() * jumpDistance); jumpDistance = 0f; }
        if (motion.sqrMagnitude < 1e-8f) return;
        SetPosition(position + motion);
        if (!IsFlyMode.Value) { Vector3i b = World.worldToBlockPos(position); if (world != null && !world.GetBlock(b).isair) position.y = b.y + 1; }
        motion *= 0.5f;
    }
    protected virtual void CrouchHeightFixedUpdate() { SetHeight(Mathf.MoveTowards(physicsHeight, physicsBaseHeight, 0.1f)); }
    public void MakeMotionMoveToward(float _x, float _z, float _speed, float _maxSpeed)
    {
        Vector2 v = new Vector2(_x, _z);
        if (v.magnitude > _maxSpeed) v = v.normalized * _maxSpeed;
        motion.x = v.x * _speed; motion.z = v.y * _speed;
    }
    /// <summary>Sends the entity toward _pos (a straight path).</summary>
    public void FindPath(Vector3 _pos, float _speed, bool _canBreak, EAIBase _behavior) { GamePath.PathFinderThread.Instance.FindPath(this, _pos, _speed, _canBreak, _behavior); }
    public void SetHeight(float _h) { physicsHeight = height = _h; }
    public virtual void SetWalkType(int _t) { walkType = _t; }
    public void SetJumpDistance(float _dist, float _height) { jumpDistance = _dist; jumpHeight = _height; Jumping = true; }
    public void SetLookPosition(Vector3 _p) { lookPosition = _p; }
    public void SetDancing(bool _on) { IsDancing = _on; }
    public void SetStun(EnumEntityStunType _t) { bodyDamage.CurrentStun = _t; }
    public bool IsInElevator() { return false; }
    public Vector3 GetForwardVector() { return Quaternion.Euler(0f, rotation.y, 0f) * Vector3.forward; }
    public float GetMoveSpeedAggro() { return speedForward * 2f; }
    public float GetSeeDistance() { return IsSleeping ? 3f : 48f; }
    public bool CanSee(EntityAlive _e) { return _e != null && GetDistance(_e) <= GetSeeDistance(); }
    public int GetModelLayer() { return modelLayer; }
    /// <summary>
    /// Only the layer number is stored: _force and _excludeTags are ignored and no object of the
    /// model changes layer, whereas the game moves the model's objects to that layer.
    /// </summary>
    public void SetModelLayer(int _layer, bool _force = false, string[] _excludeTags = null) { modelLayer = _layer; }
    public void ConditionalTriggerSleeperWakeUp() { IsSleeping = false; }
    public bool hasHome() { return homeRadius >= 0; }
    public void setHomeArea(Vector3i _pos, int _radius) { homePosition = _pos; homeRadius = _radius; }
    public void detachHome() { homeRadius = -1; }
    public void AddNavObject(string _class, string _override = null, string _hover = null) { if (!NavObjects.Contains(_class)) NavObjects.Add(_class); }
    public void RemoveNavObject(string _class) { NavObjects.Remove(_class); }
    public string GetSoundAlert() { return EntityClass?.Properties.GetString("SoundAlert"); }
    public string GetSoundHurt() { return EntityClass?.Properties.GetString("SoundHurt"); }
    public string GetSoundHurtSmall() { return GetSoundHurt(); }
    public bool HasAnyTags(FastTags<TagGroup.Global> _tags) { return EntityClass != null && EntityClass.Tags.Test_AnySet(_tags); }
    public OwnedEntityData GetOwnedEntity(int _id) { return ownedEntities.FirstOrDefault(o => o.Id == _id); }
    public Ray GetLookRay() { return new Ray(getHeadPosition(), GetLookVector()); }
    public Vector3 getHeadPosition() { return position + new Vector3(0f, height * 0.9f, 0f); }
    public Vector3 getChestPosition() { return position + new Vector3(0f, height * 0.65f, 0f); }
    /// <summary>An attack can be made: alive, not electrocuted, not stunned.</summary>
    public virtual bool IsAttackValid() { return !IsDead() && !Electrocuted && bodyDamage.CurrentStun == EnumEntityStunType.None; }
    public virtual bool IsAttackImpact() { return false; }
}

public partial class EntityPlayer : EntityAlive
{
    public ChunkManager.ChunkObserver ChunkObserver;
    public int KillCount;
    public int XP;
    public void AddKillXP(EntityAlive _killedEntity, ItemValue _item = null, float _xpModifier = 1f)
    {
        KillCount++;
        XP += Mathf.RoundToInt((_killedEntity.EntityClass?.ExperienceValue ?? 0) * _xpModifier);
        // A buff with KillCVar counts the kills of entities tagged KillTags in that cvar.
        foreach (BuffValue b in Buffs.ActiveBuffs)
        {
            DynamicProperties bp = b.BuffClass.Properties;
            if (bp.Contains("KillCVar") && _killedEntity.HasAnyTags(FastTags<TagGroup.Global>.Parse(bp.GetString("KillTags")))) Buffs.SetCustomVar(bp.GetString("KillCVar"), Buffs.GetCustomVar(bp.GetString("KillCVar")) + 1f);
        }
        Debug.Log("[STAND-IN] player " + entityId + " killed " + _killedEntity.EntityName + " " + _killedEntity.entityId + ": XP " + XP + ", kills " + KillCount);
    }
    public override void InitFromClass(EntityClass _ec)
    {
        base.InitFromClass(_ec);
        bag.Resize(45);
        bag.entity = this;
    }
}

public enum EnumEntityStunType { None, Kneel, Prone, Stumble, Getup }

public class EntityBodyDamage
{
    public EnumEntityStunType CurrentStun;
    public float StunDuration;
}

/// <summary>Walks an entity toward a point it was given.</summary>
public class EntityMoveHelper
{
    private readonly EntityAlive entity;
    public Vector3 moveToPos;
    public bool IsActive;
    public float moveSpeed;
    public EntityMoveHelper(EntityAlive _e) { entity = _e; }
    public void SetMoveTo(Vector3 _pos, bool _canBreakBlocks) { moveToPos = _pos; IsActive = true; }
    public void Stop() { IsActive = false; entity.motion = Vector3.zero; }
    public void CalcIfUnreachablePos() { }
    public void Update()
    {
        if (!IsActive) return;
        Vector3 d = moveToPos - entity.position; d.y = 0f;
        if (d.magnitude < 0.3f) { Stop(); return; }
        float s = moveSpeed > 0f ? moveSpeed : entity.speedForward * 2f;
        entity.motion = d.normalized * Mathf.Min(s, d.magnitude);
        entity.rotation.y = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
    }
}

/// <summary>The path an entity follows (straight lines here).</summary>
public class PathNavigate
{
    private readonly EntityAlive entity;
    private PathEntity path;
    public PathNavigate(EntityAlive _e) { entity = _e; }
    public PathEntity getPath() { return path; }
    public void SetTarget(Vector3 _target, float _speed) { path = new PathEntity(_target); entity.moveHelper.moveSpeed = _speed; entity.moveHelper.SetMoveTo(_target, false); }
    public void clearPath() { path = null; }
}

public class MinEventParams
{
    public EntityAlive Self;
    public EntityAlive Other;
    public ItemValue ItemValue;
    public Vector3 Position;
}

public enum MinEventTypes { onSelfCollectedEntity, onSelfOpenedByEntity, onSelfPrimaryActionEnd, onSelfSecondaryActionEnd }
