// Part of the stand-in for the host game: what items do when used (eat, place, spawn, attack).
using System.Collections.Generic;
using UnityEngine;

public class ItemActionData
{
    public ItemInventoryData invData;
    public int indexInEntityOfAction;
    public ItemActionData(ItemInventoryData _inv, int _idx) { invData = _inv; indexInEntityOfAction = _idx; }
}

public class ItemAction
{
    public static float ItemDegradationModifier = 1f;
    public ItemClass item;
    public int ActionIndex;
    public DynamicProperties Properties = new DynamicProperties();
    public float Delay;
    public string soundStart;

    public virtual void ReadFrom(DynamicProperties _props)
    {
        Delay = _props.GetFloat("Delay");
        soundStart = _props.GetString("Sound_start");
    }
    public virtual ItemActionData CreateModifierData(ItemInventoryData _invData, int _indexInEntityOfAction) { return new ItemActionData(_invData, _indexInEntityOfAction); }
    public virtual void ExecuteAction(ItemActionData _actionData, bool _bReleased) { }
    public virtual bool IsActionRunning(ItemActionData _actionData) { return false; }
    public virtual void OnHoldingUpdate(ItemActionData _actionData) { }
    public virtual bool HasRadial() { return false; }
    public virtual void SetupRadial(XUiC_Radial _xuiRadialWindow, EntityPlayerLocal _epl) { }
}

public class ItemActionEat : ItemAction
{
    public string[] BuffsToAdd = new string[0];
    public override void ReadFrom(DynamicProperties _props)
    {
        base.ReadFrom(_props);
        BuffsToAdd = _props.GetString("Buff").Split(',', System.StringSplitOptions.RemoveEmptyEntries);
    }
    /// <summary>On release the held item is used up: one of the stack is taken and its buffs applied.</summary>
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        if (!_bReleased || _actionData.invData.holdingEntity == null) return;
        consume(_actionData);
    }
    protected virtual void consume(ItemActionData _actionData)
    {
        EntityAlive e = _actionData.invData.holdingEntity;
        foreach (string b in BuffsToAdd) e.Buffs.AddBuff(b.Trim());
        if (e.inventory != null && _actionData.invData.slotIdx == e.inventory.holdingItemIdx) e.inventory.DecHoldingItem(1);
    }
}

public class ItemActionPlaceAsBlock : ItemAction
{
    public BlockValue blockToPlace = BlockValue.Air;
    public override void ReadFrom(DynamicProperties _props)
    {
        base.ReadFrom(_props);
        blockToPlace = Block.GetBlockValue(_props.Contains("Block") ? _props.GetString("Block") : item.Name);
    }
    /// <summary>On release the held block is placed on the face the player looks at, if the block allows it there.</summary>
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        if (!_bReleased || !(_actionData.invData.holdingEntity is EntityPlayerLocal pl)) return;
        WorldRayHitInfo hit = pl.HitInfo;
        if (!hit.bHitValid || blockToPlace.isair) return;
        Vector3i pos = hit.lastBlockPos;
        World world = pl.world;
        if (!blockToPlace.Block.CanPlaceBlockAt(world, pos, blockToPlace))
        {
            GameManager.ShowTooltip(pl, "blockCantPlaced");
            return;
        }
        BlockValue bv = blockToPlace;
        world.SetBlockRPC(pos, bv, pl.entityId);
        pl.inventory.DecHoldingItem(1);
    }
}

public class ItemActionSpawnEntity : ItemAction
{
    public string entityToSpawn;
    public Vector3 entityOffset;
    public string soundAttack, soundWarn;
    public class ItemActionDataSpawnEntity : ItemActionData
    {
        public int state;
        public ItemActionDataSpawnEntity(ItemInventoryData _inv, int _idx) : base(_inv, _idx) { }
    }
    public override void ReadFrom(DynamicProperties _props)
    {
        base.ReadFrom(_props);
        entityToSpawn = _props.GetString("Entity");
        soundAttack = _props.GetString("Sound_attack");
        soundWarn = _props.GetString("Sound_warning");
    }
    public override ItemActionData CreateModifierData(ItemInventoryData _invData, int _indexInEntityOfAction) { return new ItemActionDataSpawnEntity(_invData, _indexInEntityOfAction); }
    public override bool IsActionRunning(ItemActionData _actionData) { return ((ItemActionDataSpawnEntity)_actionData).state != 0; }
    /// <summary>On release the entity is spawned (the spawn finishes after its delay).</summary>
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        if (!_bReleased || string.IsNullOrEmpty(entityToSpawn)) return;
        ItemActionDataSpawnEntity d = (ItemActionDataSpawnEntity)_actionData;
        d.state = 1;
        Spawn(_actionData);
        d.state = 0;
    }
    /// <summary>Creates the entity two metres in front of the holder, uses up the item and sets the owner.</summary>
    public void Spawn(ItemActionData _actionData)
    {
        EntityAlive holder = _actionData.invData.holdingEntity;
        int classId = EntityClass.GetId(entityToSpawn);
        if (holder == null || classId == -1) return;
        Vector3 fwd = holder.GetLookVector(); fwd.y = 0f;
        Vector3 pos = holder.GetPosition() + fwd.normalized * 2f;
        Entity e = EntityFactory.CreateEntity(classId, pos, new Vector3(0f, holder.rotation.y, 0f));
        if (e is EntityAlive a) a.SetSpawnerSource(EnumSpawnerSource.StaticSpawner);
        holder.world.SpawnEntityInWorld(e);
        if (holder.inventory != null && _actionData.invData.slotIdx == holder.inventory.holdingItemIdx && Properties.GetBool("ConsumeItem", true)) holder.inventory.DecHoldingItem(1);
    }
}
