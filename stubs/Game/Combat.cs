// Part of the stand-in for the host game: attacks (melee, dynamic, ranged), hits on entities and blocks, passive effects.
using System.Collections.Generic;
using UnityEngine;

public enum PassiveEffects { None, MaxRange, BlockRange, DismemberChance, DegradationPerUse, LootDropProb, EntityDamage, BlockDamage, AttacksPerMinute, RunSpeed, WalkSpeed }

public static class EffectManager
{
    /// <summary>A passive value: the base value (no buffs or mods change it in the stand-in).</summary>
    public static float GetValue(PassiveEffects _effect, ItemValue _originalItemValue = null, float _originalValue = 0f, EntityAlive _entity = null, Recipe _recipe = null, FastTags<TagGroup.Global> _tags = default, bool _calcEquipment = true, bool _calcHoldingItem = true, bool _calcProgression = true, bool _calcBuffs = true, bool _calcChallenges = true, int _craftingTier = 1, bool _useMods = true, bool _useDurability = false)
    {
        return _originalValue;
    }
}

public class DamageMultiplier
{
    /// <summary>
    /// Every group gives 1 in this stub, unlike the game's class, which looks up a multiplier per
    /// group; so Hit's entity damage is just the rounded argument.
    /// </summary>
    public float Get(string _group) { return 1f; }
}

public class ItemActionAttack : ItemAction
{
    public static readonly FastTags<TagGroup.Global> PrimaryTag = FastTags<TagGroup.Global>.Parse("primary");
    public static readonly FastTags<TagGroup.Global> MeleeTag = FastTags<TagGroup.Global>.Parse("melee");
    public enum EnumAttackMode { RealAndHarvesting, RealNoHarvesting, Simulate, RealNoHarvestingOrEffects }
    public class Bonuses { }
    public class AttackHitInfo
    {
        public FastTags<TagGroup.Global> WeaponTypeTag;
        public bool bKilled;
        public bool bBlockHit;
        public int hitEntityId = -1;
        public float damageGiven;
    }

    public EnumDamageTypes DamageType = EnumDamageTypes.Bashing;
    public float RangeDefault = 2f;
    public float SphereRadius = 0.1f;
    public float DamageEntity = 10f, DamageBlock = 10f;
    public Dictionary<string, Bonuses> ToolBonuses = new Dictionary<string, Bonuses>();
    public Dictionary<string, string> HitSoundOverrides = new Dictionary<string, string>();

    public override void ReadFrom(DynamicProperties _props)
    {
        base.ReadFrom(_props);
        if (_props.Contains("Range")) RangeDefault = _props.GetFloat("Range");
        if (_props.Contains("Sphere")) SphereRadius = _props.GetFloat("Sphere");
        if (_props.Contains("DamageEntity")) DamageEntity = _props.GetFloat("DamageEntity");
        if (_props.Contains("DamageBlock")) DamageBlock = _props.GetFloat("DamageBlock");
        if (_props.Contains("DamageType") && System.Enum.TryParse(_props.GetString("DamageType"), out EnumDamageTypes t)) DamageType = t;
    }
    /// <summary>
    /// Both return the values read by ReadFrom and ignore the item and the holder, unlike the game,
    /// which runs them through the EntityDamage and BlockDamage passive effects.
    /// </summary>
    public float GetDamageEntity(ItemValue _itemValue, EntityAlive _holdingEntity = null, int _actionIndex = 0) { return DamageEntity; }
    public float GetDamageBlock(ItemValue _itemValue, BlockValue _blockValue, EntityAlive _holdingEntity = null, int _actionIndex = 0) { return DamageBlock; }

    public static Entity GetEntityFromHit(WorldRayHitInfo _hitInfo)
    {
        if (_hitInfo == null || _hitInfo.transform == null || !_hitInfo.tag.StartsWith("E_")) return null;
        return _hitInfo.transform.GetComponentInParent<Entity>();
    }
    public static Entity FindHitEntityNoTagCheck(WorldRayHitInfo _hitInfo, out string _hitTransformPath)
    {
        _hitTransformPath = _hitInfo?.transform?.name;
        return _hitInfo?.transform?.GetComponentInParent<Entity>();
    }
    public static BlockValue GetBlockHit(World _world, WorldRayHitInfo _hitInfo) { return _hitInfo.tag.StartsWith("E_") ? BlockValue.Air : _world.GetBlock(_hitInfo.hit.blockPos); }

    /// <summary>Applies a hit: damage to the entity hit (with the attacker as source), or to the block hit.</summary>
    public static void Hit(WorldRayHitInfo hitInfo, int _attackerEntityId, EnumDamageTypes _damageType, float _blockDamage, float _entityDamage, float _staminaDamageMultiplier, float _weaponCondition, float _criticalHitChanceOLD, float _dismemberChance, string _attackingDeviceMadeOf, DamageMultiplier _damageMultiplier, List<string> _buffActions, AttackHitInfo _attackDetails, int _flags = 1, int _actionExp = 0, float _actionExpBonus = 0f, ItemActionAttack rangeCheckedAction = null, Dictionary<string, Bonuses> _toolBonuses = null, EnumAttackMode _attackMode = EnumAttackMode.RealAndHarvesting, Dictionary<string, string> _hitSoundOverrides = null, int ownedEntityId = -1, ItemValue damagingItemValue = null, bool _ignoreHitTagCheck = false, bool _isDamageOverTime = false, bool _isMelee = true, object _customData = null)
    {
        World world = GameManager.Instance.World;
        if (world == null || hitInfo == null || !hitInfo.bHitValid) return;
        // _ignoreHitTagCheck is never read, so only a hit whose tag starts with E_ reaches an
        // entity; the stamina, critical, dismember, buff and experience arguments are ignored too,
        // unlike the game.
        if (GetEntityFromHit(hitInfo) is EntityAlive victim)
        {
            int dmg = Mathf.RoundToInt(_entityDamage * _damageMultiplier.Get(victim.EntityClass?.entityClassName));
            DamageSourceEntity src = new DamageSourceEntity(EnumDamageSource.External, _damageType, _attackerEntityId, hitInfo.ray.direction) { AttackingItem = damagingItemValue };
            if (_attackDetails != null) _attackDetails.damageGiven = victim.DamageEntity(src, dmg, false);
            else victim.DamageEntity(src, dmg, false);
            if (_attackDetails != null) { _attackDetails.hitEntityId = victim.entityId; _attackDetails.bKilled = victim.IsDead(); }
            return;
        }
        BlockValue bv = world.GetBlock(hitInfo.hit.blockPos);
        if (bv.isair || _blockDamage <= 0f) return;
        bv.Block.DamageBlock(world, new BlockValueRef(hitInfo.hit.blockPos), bv, Mathf.RoundToInt(_blockDamage), _attackerEntityId, _attackDetails);
        if (_attackDetails != null) _attackDetails.bBlockHit = true;
    }

    /// <summary>On release: a hit along the holder's look ray within range.</summary>
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        EntityAlive holder = _actionData.invData.holdingEntity;
        if (!_bReleased || holder == null || holder.world == null) return;
        Ray ray = holder is EntityPlayerLocal pl ? pl.GetLookRay() : new Ray(holder.position + Vector3.up * 1.5f, holder.GetLookVector());
        if (!Voxel.Raycast(holder.world, ray, RangeDefault, -538767389, 128, SphereRadius)) return;
        Hit(Voxel.voxelRayHitInfo.Clone(), holder.entityId, DamageType, GetDamageBlock(_actionData.invData.itemValue, BlockValue.Air), GetDamageEntity(_actionData.invData.itemValue), 1f, 1f, 0f, 0f, item.MadeOfMaterial.SurfaceCategory, new DamageMultiplier(), new List<string>(), new AttackHitInfo(), damagingItemValue: _actionData.invData.itemValue);
    }
}

public class ItemActionMelee : ItemActionAttack
{
    public class InventoryDataMelee : ItemActionData
    {
        public bool bAttackStarted;
        public InventoryDataMelee(ItemInventoryData _inv, int _idx) : base(_inv, _idx) { }
    }
    public override ItemActionData CreateModifierData(ItemInventoryData _invData, int _indexInEntityOfAction) { return new InventoryDataMelee(_invData, _indexInEntityOfAction); }
    public override void OnHoldingUpdate(ItemActionData _actionData) { }
}

public class ItemActionDynamic : ItemActionAttack { }
public class ItemActionDynamicMelee : ItemActionDynamic
{
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased) { base.ExecuteAction(_actionData, _bReleased); }
}
public class ItemActionRanged : ItemActionAttack { }

public delegate void ToolTipEvent();
