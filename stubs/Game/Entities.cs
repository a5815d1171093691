// Part of the stand-in for the host game: entities, their classes, factory, buffs, damage and ownership.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

public class EntityClass
{
    public static readonly Dictionary<int, EntityClass> list = new Dictionary<int, EntityClass>();
    public string entityClassName;
    public Type classname = typeof(EntityAlive);
    public DynamicProperties Properties = new DynamicProperties();
    public FastTags<TagGroup.Global> Tags = FastTags<TagGroup.Global>.Parse("");
    public string PickupItem;
    public float MaxHealth = 100f;
    public string LootListOnDeath;
    public int ExperienceValue;

    /// <summary>A stable id from the class name.</summary>
    public static int FromString(string _name)
    {
        uint h = 2166136261;
        foreach (char c in _name ?? "") h = (h ^ c) * 16777619;
        return (int)(h & 0x7fffffff);
    }
    public static int GetId(string _name) { int id = FromString(_name); return list.ContainsKey(id) ? id : -1; }
    public static EntityClass GetEntityClass(int _id) { return list.TryGetValue(_id, out EntityClass ec) ? ec : null; }

    internal static void Load(XElement _e)
    {
        string name = (string)_e.Attribute("name");
        DynamicProperties props = DynamicProperties.Read(_e);
        string ext = (string)_e.Attribute("extends");
        if (ext != null && list.TryGetValue(FromString(ext), out EntityClass parent))
        {
            DynamicProperties merged = new DynamicProperties();
            foreach (KeyValuePair<string, string> kv in parent.Properties.Values) merged.Values[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, string> kv in props.Values) merged.Values[kv.Key] = kv.Value;
            props = merged;
        }
        EntityClass ec = new EntityClass { entityClassName = name, Properties = props };
        Type t = GameData.FindType(props.GetString("Class"));
        if (t != null) ec.classname = t;
        ec.Tags = FastTags<TagGroup.Global>.Parse(props.GetString("Tags"));
        ec.PickupItem = props.Contains("PickupItem") ? props.GetString("PickupItem") : null;
        if (props.Contains("MaxHealth")) ec.MaxHealth = props.GetFloat("MaxHealth");
        ec.LootListOnDeath = props.Contains("LootListOnDeath") ? props.GetString("LootListOnDeath") : null;
        ec.ExperienceValue = props.GetInt("ExperienceGain");
        list[FromString(name)] = ec;
    }
}

public static class EntityFactory
{
    private static int nextId = 1000;
    internal static int NextId() { return nextId++; }
    public static Entity CreateEntity(int _et, Vector3 _position) { return CreateEntity(_et, _position, Vector3.zero); }
    /// <summary>Builds the entity of the class its data names, not yet in the world.</summary>
    public static Entity CreateEntity(int _et, Vector3 _position, Vector3 _rotation)
    {
        if (!EntityClass.list.TryGetValue(_et, out EntityClass ec)) return null;
        Entity e = (Entity)new GameObject(ec.entityClassName).AddComponent(ec.classname);
        e.entityId = nextId++;
        e.entityClass = _et;
        e.position = _position;
        e.rotation = _rotation;
        e.InitFromClass(ec);
        return e;
    }
}

public enum EnumRemoveEntityReason { Default, Killed, Despawned, Unloaded, Undef }
public enum EnumSpawnerSource { Unknown, StaticSpawner, Dynamic, Biome, Delete }
public enum EnumDamageSource { Internal, External }
public enum EnumDamageTypes { None, Piercing, Bashing, Slashing, Crushing, Suicide, Bleeding, Heat, Cold, Radiation, Falling, Disease, Electrical }
public enum EnumBodyPartHit { None, Torso, Head, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg }

public class DamageSource
{
    public EnumDamageSource damageSource;
    public EnumDamageTypes damageType;
    public int ownerEntityId = -1;
    public ItemValue AttackingItem;
    public Vector3 hitDirection;
    public BuffClass BuffClass;
    public float KillXPScale = 1f;
    public DamageSource(EnumDamageSource _src, EnumDamageTypes _type) { damageSource = _src; damageType = _type; }
    public DamageSource(EnumDamageSource _src, EnumDamageTypes _type, Vector3 _dir) : this(_src, _type) { hitDirection = _dir; }
    public virtual int getEntityId() { return ownerEntityId; }
}

public class DamageSourceEntity : DamageSource
{
    public DamageSourceEntity(EnumDamageSource _src, EnumDamageTypes _type, int _entityId) : base(_src, _type) { ownerEntityId = _entityId; }
    public DamageSourceEntity(EnumDamageSource _src, EnumDamageTypes _type, int _entityId, Vector3 _dir) : base(_src, _type, _dir) { ownerEntityId = _entityId; }
}

public class EntityActivationCommand
{
    public string commandId;
    public string icon;
    public bool enabled;
    public EntityActivationCommand(string _commandId, string _icon, bool _enabled = true) { commandId = _commandId; icon = _icon; enabled = _enabled; }
}

public class OwnedEntityData
{
    public int Id;
    public int ClassId;
    public OwnedEntityData(int _id, int _classId) { Id = _id; ClassId = _classId; }
}

public class BuffClass
{
    public string Name;
    public float DurationMax;
    public DynamicProperties Properties = new DynamicProperties();
}

public static class BuffManager
{
    public static readonly Dictionary<string, BuffClass> Buffs = new Dictionary<string, BuffClass>(StringComparer.OrdinalIgnoreCase);
    public static BuffClass GetBuff(string _name) { return _name != null && Buffs.TryGetValue(_name, out BuffClass b) ? b : null; }
    internal static void Load(XElement _e)
    {
        BuffClass b = new BuffClass { Name = (string)_e.Attribute("name"), Properties = DynamicProperties.Read(_e) };
        b.DurationMax = b.Properties.GetFloat("Duration");
        Buffs[b.Name] = b;
    }
}

public class BuffValue
{
    public BuffClass BuffClass;
    public string BuffName { get { return BuffClass.Name; } }
    public int InstigatorId;
    public Vector3i InstigatorPos;
    public float DurationInSeconds;
    public float Duration;
    public bool Remove;
}

/// <summary>An entity's buffs (timed, from data) and its custom variables.</summary>
public class EntityBuffs
{
    public enum BuffStatus { Added, FailedInvalidName, FailedImmune, FailedFriendlyFire, FailedEditor }
    public readonly EntityAlive parent;
    public readonly List<BuffValue> ActiveBuffs = new List<BuffValue>();
    public readonly Dictionary<string, float> CVars = new Dictionary<string, float>();
    public EntityBuffs(EntityAlive _parent) { parent = _parent; }

    public BuffStatus AddBuff(string _name, int _instigatorId = -1, bool _netSync = true, bool _fromElectrical = false, float _buffDuration = -1f)
    {
        return AddBuff(_name, Vector3i.zero, _instigatorId, _netSync, _fromElectrical, _buffDuration);
    }
    public BuffStatus AddBuff(string _name, Vector3i _instigatorPos, int _instigatorId = -1, bool _netSync = true, bool _fromElectrical = false, float _buffDuration = -1f)
    {
        BuffClass bc = BuffManager.GetBuff(_name);
        if (bc == null) return BuffStatus.FailedInvalidName;
        if (_netSync && parent.world != null && parent.world.IsRemote())
            ConnectionManager.Instance.SendToServer(NetPackageManager.GetPackage<NetPackageAddRemoveBuff>().Setup(parent.entityId, _name, _buffDuration, true, _instigatorId, _instigatorPos));
        BuffValue bv = ActiveBuffs.FirstOrDefault(b => b.BuffClass == bc);
        if (bv == null) ActiveBuffs.Add(bv = new BuffValue { BuffClass = bc });
        bv.InstigatorId = _instigatorId;
        bv.InstigatorPos = _instigatorPos;
        bv.DurationInSeconds = 0f;
        bv.Duration = _buffDuration > 0f ? _buffDuration : bc.DurationMax;
        bv.Remove = false;
        if (bc.Properties.Contains("AttachParticle")) new MinEventActionAttachParticleEffectToEntity(bc.Properties.GetString("AttachParticle")).Execute(new MinEventParams { Self = parent });
        return BuffStatus.Added;
    }
    public void RemoveBuff(string _name, int _instigatorId = -1, bool _netSync = true)
    {
        if (_netSync && parent.world != null && parent.world.IsRemote())
            ConnectionManager.Instance.SendToServer(NetPackageManager.GetPackage<NetPackageAddRemoveBuff>().Setup(parent.entityId, _name, 0f, false, _instigatorId, Vector3i.zero));
        ActiveBuffs.RemoveAll(b => string.Equals(b.BuffName, _name, StringComparison.OrdinalIgnoreCase));
    }
    public bool HasBuff(string _name) { return ActiveBuffs.Any(b => string.Equals(b.BuffName, _name, StringComparison.OrdinalIgnoreCase)); }
    public BuffValue GetBuff(string _name) { return ActiveBuffs.FirstOrDefault(b => string.Equals(b.BuffName, _name, StringComparison.OrdinalIgnoreCase)); }
    public float GetCustomVar(string _name, float _default = 0f) { return CVars.TryGetValue(_name, out float v) ? v : _default; }
    /// <summary>
    /// _netSync is ignored here, so the value stays on this entity only. The game sends cvar
    /// changes over the network when _netSync is true.
    /// </summary>
    public void SetCustomVar(string _name, float _value, bool _netSync = true) { CVars[_name] = _value; }
    public bool HasCustomVar(string _name) { return CVars.ContainsKey(_name); }

    /// <summary>Buffs with a duration run out.</summary>
    public void Update(float _dt)
    {
        foreach (BuffValue b in ActiveBuffs.ToArray())
        {
            b.DurationInSeconds += _dt;
            if (b.Duration > 0f && b.DurationInSeconds >= b.Duration) ActiveBuffs.Remove(b);
        }
    }
}

public partial class Entity : MonoBehaviour, ILockTarget
{
    public virtual bool OnLockRequestServer(int _lockingPlayerID) { return false; }
    public virtual void WriteLockContext(PooledBinaryWriter _bw) { }
    public virtual bool OnLockResponseLocal(bool _success, PooledBinaryReader _brServerContext) { return _success; }
    public int entityId = -1;
    public int entityClass;
    public World world;
    public Vector3 position;
    public Vector3 rotation;
    public Vector3 motion;
    public Quaternion qrotation { get { return Quaternion.Euler(rotation); } }
    public bool IsDespawned;
    public bool isEntityRemote;
    public Entity AttachedToEntity;
    public float width = 0.6f, height = 1.8f;
    public int lifetime = int.MaxValue;
    public EModelBase emodel;
    public Bag bag;
    public string lootList;
    public EnumSpawnerSource spawnerSource;
    public void SetSpawnerSource(EnumSpawnerSource _s) { spawnerSource = _s; }

    public EntityClass EntityClass { get { return EntityClass.GetEntityClass(entityClass); } }
    public virtual void InitFromClass(EntityClass _ec) { }
    public virtual bool IsDead() { return false; }
    public virtual bool IsAlive() { return !IsDead(); }
    public Vector3 GetPosition() { return position; }
    public Vector3i GetBlockPosition() { return World.worldToBlockPos(position); }
    public virtual void SetPosition(Vector3 _pos, bool _bUpdatePhysics = true) { position = _pos; if (transform != null) transform.position = _pos - Origin.position; }
    public void SetRotation(Vector3 _rot) { rotation = _rot; }
    public float GetDistance(Entity _o) { return Vector3.Distance(position, _o.position); }
    public float GetDistanceSq(Entity _o) { return (position - _o.position).sqrMagnitude; }
    public float GetDistanceSq(Vector3 _p) { return (position - _p).sqrMagnitude; }
    /// <summary>The look direction; rotation.x is the pitch, positive looking up.</summary>
    public virtual Vector3 GetLookVector() { return Quaternion.Euler(-rotation.x, rotation.y, 0f) * Vector3.forward; }
    public virtual void OnEntityUnload() { }
    /// <summary>One world tick of the entity.</summary>
    public virtual void OnUpdateEntity() { }
    public virtual void OnAddedToWorld() { }
    /// <summary>Rolls the death loot into a dropped bag.</summary>
    public virtual void DropBagServer()
    {
        int cls = EntityClass.FromString("DroppedLootContainer");
        if (!EntityClass.list.ContainsKey(cls) || world == null) return;
        EntityLootContainer bagEntity = EntityFactory.CreateEntity(cls, position + Vector3.up * 0.9f) as EntityLootContainer;
        if (bagEntity == null) return;
        LootContainer lc = LootContainer.GetLootContainer(lootList);
        bagEntity.bag.Resize(lc != null ? lc.size : new Vector2i(6, 3));
        lc?.FillBag(bagEntity.bag, GameRandomManager.Instance.CreateGameRandom());
        world.SpawnEntityInWorld(bagEntity);
    }
    public override string ToString() { return GetType().Name + " " + entityId; }
}

/// <summary>An item lying on the ground.</summary>
public class EntityItem : Entity
{
    public ItemStack itemStack = ItemStack.Empty.Clone();
    public float lifeTime = 60f;
    public static EntityItem Create(ItemStack _s, Vector3 _pos, float _lifetime)
    {
        EntityItem e = new GameObject("item " + _s.itemValue.ItemClass?.Name).AddComponent<EntityItem>();
        e.entityId = EntityFactory.NextId();
        e.itemStack = _s;
        e.position = _pos;
        e.lifeTime = _lifetime;
        return e;
    }
    public override void OnUpdateEntity() { lifeTime -= 0.05f; if (lifeTime <= 0f) world?.RemoveEntity(entityId, EnumRemoveEntityReason.Despawned); }
}

public abstract class EntityContainerAbs : EntityItem { }
public class EntityBackpack : EntityContainerAbs { }
public class EntitySupplyCrate : EntityContainerAbs { }
public partial class EntityTrader : EntityAlive { }

/// <summary>A dropped bag or container entity holding loot.</summary>
public class EntityLootContainer : EntityAlive
{
    public override void InitFromClass(EntityClass _ec)
    {
        base.InitFromClass(_ec);
        bag.Resize(18);
        lootList = _ec.Properties.GetString("LootList");
        bag.lootList = lootList;
        height = 0.5f;
    }
}

public partial class EntityZombie : EntityEnemy { }
public partial class EntityAnimal : EntityAlive { }
public partial class EntityEnemy : EntityAlive { }
