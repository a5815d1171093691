// Part of the stand-in for the host game: blocks, block values, drops, activation and plants.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct BlockValue : IEquatable<BlockValue>
{
    public static readonly BlockValue Air = default;
    public int type;
    public byte rotation;
    public int damage;
    public bool ischild;
    /// <summary>Offset from a child cell to its parent.</summary>
    public Vector3i parent;

    public BlockValue(int _type) { this = default; type = _type; }
    public Block Block { get { return Block.list[type] ?? Block.list[0]; } }
    public bool isair { get { return type == 0; } }
    public bool Equals(BlockValue o) { return type == o.type && rotation == o.rotation && damage == o.damage && ischild == o.ischild; }
    public override bool Equals(object o) { return o is BlockValue b && Equals(b); }
    public override int GetHashCode() { return type; }
    public static bool operator ==(BlockValue a, BlockValue b) { return a.Equals(b); }
    public static bool operator !=(BlockValue a, BlockValue b) { return !a.Equals(b); }
    public override string ToString() { return Block.GetBlockName() + (damage > 0 ? " damage " + damage : ""); }
}

/// <summary>A block by its position in the world.</summary>
public struct BlockValueRef
{
    public Vector3i pos;
    public BlockValueRef(Vector3i _pos) { pos = _pos; }
}

public enum EnumDropEvent { Destroy, Harvest, Fall, Place }

public class MaterialBlock
{
    private static readonly Dictionary<string, MaterialBlock> all = new Dictionary<string, MaterialBlock>();
    public string id;
    public int FertileLevel;
    public string SurfaceCategory = "wood";
    public string ForgeCategory;
    public bool IsPlant;
    public bool CanDestroy = true;
    /// <summary>
    /// An id not seen before gets a material made up on first use from words in the id, unlike the
    /// game, which takes its materials from its material data; a null or empty id becomes Mwood.
    /// </summary>
    public static MaterialBlock Get(string _id)
    {
        if (string.IsNullOrEmpty(_id)) _id = "Mwood";
        if (!all.TryGetValue(_id, out MaterialBlock m))
        {
            string k = _id.ToLowerInvariant();
            m = all[_id] = new MaterialBlock
            {
                id = _id,
                FertileLevel = k.Contains("dirt") || k.Contains("ground") || k.Contains("fertile") ? 1 : 0,
                SurfaceCategory = k.StartsWith("m") ? k.Substring(1) : k,
                ForgeCategory = k.Contains("metal") || k.Contains("iron") ? "iron" : k.Contains("stone") ? "stone" : null,
                IsPlant = k.Contains("plant"),
            };
        }
        return m;
    }
}

public class BlockShape
{
    public enum MeshPurpose { World, Hold, Drop, Preview }
    public string Name = "Cube";
    public bool IsSolidCube { get { return Name == "Cube" || Name == "Terrain"; } }
    public virtual bool IsTerrain() { return Name == "Terrain"; }
}
public class BlockShapeModelEntity : BlockShape
{
    public string modelName;
    protected Transform getPrefab() { return new GameObject(modelName ?? "model").transform; }
}

public class BlockActivationCommand
{
    public string text;
    public string icon;
    public bool enabled;
    public bool highlighted;
    public BlockActivationCommand(string _text, string _icon, bool _enabled, bool _highlighted = false) { text = _text; icon = _icon; enabled = _enabled; highlighted = _highlighted; }
    public override string ToString() { return text + (enabled ? "" : " (off)"); }
}

public class BlockEntityData
{
    public Transform transform;
    public bool bHasTransform;
    public BlockValue blockValue;
    public Vector3i pos;
}

public class Block
{
    public static Block[] list = new Block[1] { new Block { blockName = "air", blockID = 0, IsCollideMovement = false } };
    private static readonly Dictionary<string, Block> byName = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase) { ["air"] = list[0] };

    public struct SItemDropProb
    {
        public string name;
        public int minCount, maxCount;
        public float prob;
        public string tag;
    }

    public int blockID;
    public string blockName;
    public DynamicProperties Properties = new DynamicProperties();
    public BlockShape shape = new BlockShape();
    public MaterialBlock blockMaterial = MaterialBlock.Get("Mwood");
    public int MaxDamage = 100;
    public bool IsCollideMovement = true;
    public FastTags<TagGroup.Global> Tags = FastTags<TagGroup.Global>.Parse("");
    public readonly Dictionary<EnumDropEvent, List<SItemDropProb>> itemsToDrop = new Dictionary<EnumDropEvent, List<SItemDropProb>>();
    public struct SItemNameCount { public string ItemName; public int Count; }
    public List<SItemNameCount> RepairItems;
    /// <summary>The class names of the features of a composite tile entity.</summary>
    public List<string> CompositeFeatures = new List<string>();
    public bool HasTileEntity { get { return CompositeFeatures.Count > 0 || Properties.Contains("TileEntity"); } }

    public static Block Register(Block _b)
    {
        if (byName.TryGetValue(_b.blockName, out Block old)) _b.blockID = old.blockID;
        else { _b.blockID = list.Length; Array.Resize(ref list, list.Length + 1); }
        list[_b.blockID] = _b;
        byName[_b.blockName] = _b;
        return _b;
    }
    public static Block GetBlockByName(string _name, bool _caseInsensitive = false) { return _name != null && byName.TryGetValue(_name, out Block b) && (_caseInsensitive || b.blockName == _name) ? b : null; }
    public static BlockValue GetBlockValue(string _name, bool _caseInsensitive = false) { Block b = GetBlockByName(_name, _caseInsensitive); return b == null ? BlockValue.Air : new BlockValue(b.blockID); }
    public static IEnumerable<Block> All { get { return byName.Values; } }

    /// <summary>Reads what the block's data gives it.</summary>
    public virtual void Init()
    {
        if (Properties.Contains("MaxDamage")) MaxDamage = Properties.GetInt("MaxDamage");
        if (Properties.Contains("Material")) blockMaterial = MaterialBlock.Get(Properties.GetString("Material"));
        if (Properties.Contains("Collide")) IsCollideMovement = Properties.GetBool("Collide");
        string sh = Properties.GetString("Shape");
        if (sh == "ModelEntity") shape = new BlockShapeModelEntity { Name = sh, modelName = Properties.GetString("Model") };
        else if (sh.Length > 0) shape = new BlockShape { Name = sh };
        Tags = FastTags<TagGroup.Global>.Parse(Properties.GetString("Tags"));
        if (Properties.Contains("RepairItems"))
        {
            RepairItems = new List<SItemNameCount>();
            foreach (string p in Properties.GetString("RepairItems").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] nc = p.Split(':');
                int n = nc.Length > 1 ? int.Parse(nc[1]) : 1;
                RepairItems.Add(new SItemNameCount { ItemName = nc[0].Trim(), Count = n });
            }
        }
    }

    public string GetBlockName() { return blockName; }
    public BlockValue ToBlockValue() { return new BlockValue(blockID); }
    public string GetLocalizedBlockName() { return Localization.Get(blockName); }
    public bool HasAnyFastTags(FastTags<TagGroup.Global> _tags) { return Tags.Test_AnySet(_tags); }
    public virtual bool IsPlant() { return blockMaterial.IsPlant; }
    public override string ToString() { return blockName; }

    public virtual bool CanPlaceBlockAt(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, bool _bOmitCollideCheck = false)
    {
        return _world.GetBlock(_blockPos).isair && _blockPos.y > 0;
    }
    public virtual bool CanPlantStay(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue)
    {
        return _world.GetBlock(_blockPos - Vector3i.up).Block.blockMaterial.FertileLevel > 0;
    }

    public virtual void OnBlockAdded(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue) { }
    public virtual void OnBlockRemoved(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue) { }

    public virtual bool HasBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) { return false; }
    public virtual BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) { return new BlockActivationCommand[0]; }
    public virtual bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player) { return false; }
    public virtual bool OnBlockActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player) { return false; }
    public virtual string GetActivationText(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) { return null; }
    public virtual void OnBlockEntityTransformBeforeActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd) { }
    public virtual void OnBlockEntityTransformAfterActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd) { }

    /// <summary>Adds damage to a block; at its max the block breaks and drops its destroy items. Returns the damage dealt.</summary>
    public virtual int DamageBlock(WorldBase _world, BlockValueRef _blockRef, BlockValue _blockValue, int _damagePoints, int _entityIdThatDamaged, ItemActionAttack.AttackHitInfo _attackHitInfo = null)
    {
        BlockValue bv = _blockValue;
        bv.damage += _damagePoints;
        // Breaking here only sets the cell to air and drops no items, unlike the game, which drops
        // the block's destroy items when it breaks.
        if (bv.damage >= MaxDamage) { ((World)_world).SetBlockRPC(_blockRef.pos, BlockValue.Air); return _damagePoints; }
        ((World)_world).SetBlockRPC(_blockRef.pos, bv);
        return _damagePoints;
    }

    /// <summary>Starts the pick-up timer; when it runs out, TakeItemWithTimerDone takes the block.</summary>
    public static void TakeItemWithTimer(Vector3i _blockPos, BlockValue _blockValue, EntityAlive _player, float _delay)
    {
        LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(_player as EntityPlayerLocal);
        TimerEventData data = new TimerEventData { Data = new object[] { _blockValue, _blockPos, _player } };
        data.FullTimeFinishEvent += _blockValue.Block.TakeItemWithTimerDone;
        if (ui?.xui != null) XUiC_Timer.Start(ui.xui, data, _delay);
    }
    /// <summary>Gives the block's item to the player (or drops it) and clears the block.</summary>
    public void TakeItemWithTimerDone(TimerEventData _timerData)
    {
        object[] d = (object[])_timerData.Data;
        BlockValue bv = (BlockValue)d[0];
        Vector3i pos = (Vector3i)d[1];
        EntityPlayerLocal pl = d[2] as EntityPlayerLocal;
        World w = GameManager.Instance.World;
        if (w == null || pl == null || w.GetBlock(pos).type != bv.type) return;
        ItemStack s = new ItemStack(ItemClass.GetItem(bv.Block.blockName), 1);
        if (!pl.inventory.AddItem(s) && !pl.bag.AddItem(s)) GameManager.Instance.ItemDropServer(s, pl.GetPosition(), Vector3.zero);
        w.SetBlockRPC(pos, BlockValue.Air);
    }
}

public class BlockPlant : Block
{
    public override bool IsPlant() { return true; }
}

/// <summary>A growing plant: each stage names the next one (PlantGrowing.Next).</summary>
public class BlockPlantGrowing : BlockPlant
{
    public BlockValue nextPlant = BlockValue.Air;
    public override void Init()
    {
        base.Init();
        blockMaterial.IsPlant = true;
    }
    internal void ResolveNext() { nextPlant = Block.GetBlockValue(Properties.GetString("PlantGrowing.Next")); }
    public BlockValue ForceNextGrowStage(World _world, Vector3i _blockPos, BlockValue _blockValue)
    {
        if (nextPlant.isair) return _blockValue;
        BlockValue n = nextPlant;
        n.rotation = _blockValue.rotation;
        return n;
    }
    public override bool CanPlaceBlockAt(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, bool _bOmitCollideCheck = false)
    {
        return base.CanPlaceBlockAt(_world, _blockPos, _blockValue, _bOmitCollideCheck) && CanPlantStay(_world, _blockPos, _blockValue);
    }
}
