// Part of the stand-in for the host game: tile entities, composite features, storage, collectors, workstations.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum TileEntityType { None, Composite, Loot, Collector, Workstation }

public partial class TileEntity : ILockTarget
{
    public Vector3i localChunkPos;
    public Chunk chunk;
    public int entityId = -1;
    public BlockValue blockValue;
    private int accessingEntity = -1;
    public event Action<TileEntity> TileEntityChanged;

    /// <summary>
    /// Gives back the local chunk position unchanged in this stub, unlike the game, whose tile
    /// entity adds its chunk's world origin to the local position.
    /// </summary>
    public Vector3i ToWorldPos() { return localChunkPos; }
    public virtual TileEntityType GetTileEntityType() { return TileEntityType.None; }
    public bool IsUserAccessing() { return accessingEntity != -1; }
    public void SetUserAccessing(bool _access, int _entityId = -1) { accessingEntity = _access ? Math.Max(0, _entityId) : -1; }
    public virtual void SetModified() { TileEntityChanged?.Invoke(this); }
    public virtual void UpdateTick(World _world) { }
    public virtual void OnRemove(World _world) { }
    public virtual void OnUnload(World _world) { }
    /// <summary>
    /// The base write and read carry no data in this stub; in the game, the base tile entity saves
    /// and loads its own header, such as its local chunk position and entity id, before the
    /// subclass data.
    /// </summary>
    public virtual void write(PooledBinaryWriter _bw, StreamModeWrite _mode) { }
    public virtual void read(PooledBinaryReader _br, StreamModeRead _mode) { }

    // Locks are taken by the lock manager for a player opening the tile entity.
    public virtual bool OnLockRequestServer(int _lockingPlayerID) { return true; }
    public virtual void WriteLockContext(PooledBinaryWriter _bw) { }
    public virtual bool OnLockResponseLocal(bool _success, PooledBinaryReader _brServerContext) { SetUserAccessing(_success); return _success; }
}

public class TileEntityFeatureData
{
    public string Name;
    public DynamicProperties Props = new DynamicProperties();
}

/// <summary>A feature of a composite tile entity; its commands are named "Feature:command".</summary>
public abstract class TEFeatureAbs
{
    public TileEntityComposite Parent;
    public TileEntityFeatureData FeatureData;

    public Vector3i ToWorldPos() { return Parent.ToWorldPos(); }
    public void SetModified() { Parent.SetModified(); }
    public virtual void Init(TileEntityComposite _parent, TileEntityFeatureData _featureData) { Parent = _parent; FeatureData = _featureData; }
    public virtual void OnAdded(Vector3i _blockPos, BlockValue _blockValue) { }
    public virtual void OnRemove(World _world) { }
    public virtual void OnUnload(World _world) { }
    public virtual void UpdateTick(World _world) { }
    public virtual void CopyFromInternal(TileEntityComposite _other) { }
    public virtual void Write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode) { }
    public virtual void Read(PooledBinaryReader _br, StreamModeRead _eStreamMode) { }
    public virtual void InitBlockActivationCommands(Action<BlockActivationCommand, TileEntityComposite.EBlockCommandOrder, TileEntityFeatureData> _addCallback) { }
    public virtual void UpdateBlockActivationCommands(ref BlockActivationCommand _command, ReadOnlySpan<char> _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing) { }
    public virtual bool OnBlockActivated(ReadOnlySpan<char> _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player) { return false; }
    public virtual string GetActivationText(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing, string _activateHotkeyMarkup, string _focusedTileEntityName) { return null; }
}

public class TileEntityComposite : TileEntity
{
    public enum EBlockCommandOrder { First, Normal, Last }
    public readonly List<TEFeatureAbs> Features = new List<TEFeatureAbs>();
    public PlatformUserIdentifierAbs Owner;
    public bool PlayerPlaced;
    private List<(BlockActivationCommand cmd, TEFeatureAbs feature)> commands;

    public override TileEntityType GetTileEntityType() { return TileEntityType.Composite; }
    public bool LocalPlayerIsOwner { get { return Owner != null && Owner.Equals(Platform.PlatformManager.InternalLocalUserIdentifier); } }
    public void SetOwner(PlatformUserIdentifierAbs _owner) { Owner = _owner; PlayerPlaced = _owner != null; SetModified(); }

    /// <summary>Builds the features the block's data names.</summary>
    public TileEntityComposite(Block _block)
    {
        foreach (string name in _block.CompositeFeatures)
        {
            Type t = GameData.FindType(name);
            if (t == null) { Debug.LogWarning("[STAND-IN] composite feature not found: " + name); continue; }
            TEFeatureAbs f = (TEFeatureAbs)Activator.CreateInstance(t);
            f.Init(this, new TileEntityFeatureData { Name = t.Name, Props = _block.Properties.Classes.TryGetValue("CompositeFeatures", out DynamicProperties cf) && cf.Classes.TryGetValue(name, out DynamicProperties p) ? p : new DynamicProperties() });
            Features.Add(f);
        }
    }

    public bool TryGetSelfOrFeature<T>(out T _result) where T : class
    {
        _result = this as T ?? Features.OfType<T>().FirstOrDefault();
        return _result != null;
    }
    public T GetFeature<T>() where T : class { return Features.OfType<T>().FirstOrDefault(); }

    public BlockActivationCommand[] InitBlockActivationCommands()
    {
        if (commands == null)
        {
            List<(BlockActivationCommand, TEFeatureAbs, EBlockCommandOrder)> l = new List<(BlockActivationCommand, TEFeatureAbs, EBlockCommandOrder)>();
            foreach (TEFeatureAbs f in Features)
                f.InitBlockActivationCommands((c, o, d) => { c.text = d.Name + ":" + c.text; l.Add((c, f, o)); });
            commands = l.OrderBy(x => (int)x.Item3).Select(x => (x.Item1, x.Item2)).ToList();
        }
        return commands.Select(c => c.cmd).ToArray();
    }

    /// <summary>Each feature sets its commands' state for the player looking at the block.</summary>
    public void UpdateBlockActivationCommands(BlockActivationCommand[] _commands, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing)
    {
        for (int i = 0; i < _commands.Length; i++)
        {
            (BlockActivationCommand cmd, TEFeatureAbs f) = commands.First(c => c.cmd == _commands[i]);
            string text = cmd.text;
            f.UpdateBlockActivationCommands(ref _commands[i], text.AsSpan(text.IndexOf(':') + 1), _world, _blockPos, _blockValue, _entityFocusing);
        }
    }

    public bool OnBlockActivated(BlockActivationCommand[] _commands, string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        InitBlockActivationCommands();
        foreach ((BlockActivationCommand cmd, TEFeatureAbs f) in commands)
            if (cmd.text == _commandName) return f.OnBlockActivated(_commandName.AsSpan(_commandName.IndexOf(':') + 1), _world, _blockPos, _blockValue, _player);
        return false;
    }

    public string GetActivationText(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing)
    {
        foreach (TEFeatureAbs f in Features)
        {
            string s = f.GetActivationText(_world, _blockPos, _blockValue, _entityFocusing, "[E]", Localization.Get(_blockValue.Block.blockName));
            if (!string.IsNullOrEmpty(s)) return s;
        }
        return null;
    }

    public override void UpdateTick(World _world) { foreach (TEFeatureAbs f in Features.ToArray()) f.UpdateTick(_world); }
    public override void OnRemove(World _world) { foreach (TEFeatureAbs f in Features) f.OnRemove(_world); }
    public override void OnUnload(World _world) { foreach (TEFeatureAbs f in Features) f.OnUnload(_world); }
    public void OnAdded(Vector3i _blockPos, BlockValue _blockValue) { foreach (TEFeatureAbs f in Features) f.OnAdded(_blockPos, _blockValue); }
    public override void write(PooledBinaryWriter _bw, StreamModeWrite _mode)
    {
        _bw.Write(PlayerPlaced);
        _bw.Write(Owner?.CombinedString ?? "");
        foreach (TEFeatureAbs f in Features) f.Write(_bw, _mode);
    }
    public override void read(PooledBinaryReader _br, StreamModeRead _mode)
    {
        PlayerPlaced = _br.ReadBoolean();
        string owner = _br.ReadString();
        Owner = owner.Length > 0 ? PlatformUserIdentifierAbs.FromCombinedString(owner) : null;
        foreach (TEFeatureAbs f in Features) f.Read(_br, _mode);
    }
    public void CopyFrom(TileEntityComposite _other) { foreach (TEFeatureAbs f in Features) f.CopyFromInternal(_other); }
}

/// <summary>The storage feature: a grid of slots ("Search" opens it, "Take" picks up the empty block).</summary>
public class TEFeatureStorage : TEFeatureAbs
{
    public ItemStackGrid ItemGrid = new ItemStackGrid(0);
    public string lootListName;

    public override void Init(TileEntityComposite _parent, TileEntityFeatureData _featureData)
    {
        base.Init(_parent, _featureData);
        lootListName = _featureData.Props.GetString("LootList");
        LootContainer lc = LootContainer.GetLootContainer(lootListName);
        ItemGrid = new ItemStackGrid(lc != null ? lc.size.x * lc.size.y : Math.Max(1, _featureData.Props.GetInt("Slots")));
    }
    public bool IsEmpty() { return ItemGrid.IsEmpty(); }
    public void UpdateSlot(int _idx, ItemStack _item) { ItemGrid[_idx] = _item; SetModified(); }
    public bool AddItem(ItemStack _item) { bool r = ItemGrid.AddItem(_item); SetModified(); return r; }
    /// <summary>Stacks as much of _item as fits; returns whether all of it went in and how much is left in _item.count.</summary>
    public (bool anyMoved, bool allMoved) TryStackItem(int _startIdx, ItemStack _item)
    {
        int before = _item.count;
        bool all = ItemGrid.AddItem(_item);
        SetModified();
        return (_item.count < before, all);
    }
    public override void InitBlockActivationCommands(Action<BlockActivationCommand, TileEntityComposite.EBlockCommandOrder, TileEntityFeatureData> _addCallback)
    {
        _addCallback(new BlockActivationCommand("Search", "search", true), TileEntityComposite.EBlockCommandOrder.First, FeatureData);
        _addCallback(new BlockActivationCommand("Take", "hand", false), TileEntityComposite.EBlockCommandOrder.Last, FeatureData);
    }
    public override void UpdateBlockActivationCommands(ref BlockActivationCommand _command, ReadOnlySpan<char> _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing)
    {
        if (_commandName.SequenceEqual("Take")) _command.enabled = IsEmpty();
    }
    public override bool OnBlockActivated(ReadOnlySpan<char> _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        if (_commandName.SequenceEqual("Search"))
        {
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(_player);
            if (ui != null) XUiC_LootWindowGroup.Open(ui.xui, Parent, ItemGrid, lootListName);
            return true;
        }
        if (_commandName.SequenceEqual("Take") && IsEmpty())
        {
            Block.TakeItemWithTimer(_blockPos, _blockValue, _player, 2f);
            return true;
        }
        return false;
    }
    public override void Write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode) { ItemGrid.Write(_bw, _eStreamMode); }
    public override void Read(PooledBinaryReader _br, StreamModeRead _eStreamMode) { ItemGrid.ReadInto(_br, _eStreamMode); }
}

/// <summary>A block whose tile entity is a composite of features named in its data.</summary>
public class BlockCompositeTileEntity : Block
{
    private TileEntityComposite Te(WorldBase _world, Vector3i _pos) { return _world.GetTileEntity(_pos) as TileEntityComposite; }
    public override bool HasBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) { return Te(_world, _blockPos) != null; }
    public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        TileEntityComposite te = Te(_world, _blockPos);
        if (te == null) return new BlockActivationCommand[0];
        BlockActivationCommand[] cmds = te.InitBlockActivationCommands();
        te.UpdateBlockActivationCommands(cmds, _world, _blockPos, _blockValue, _entityFocusing);
        return cmds;
    }
    public override bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        TileEntityComposite te = Te(_world, _blockPos);
        return te != null && te.OnBlockActivated(null, _commandName, _world, _blockPos, _blockValue, _player);
    }
    public override string GetActivationText(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        return Te(_world, _blockPos)?.GetActivationText(_world, _blockPos, _blockValue, _entityFocusing);
    }
}

public partial class TileEntity
{
    /// <summary>The tile entity a block's data names ("TileEntity": Loot, Collector, Workstation).</summary>
    public static TileEntity Create(Block _b)
    {
        switch (_b.Properties.GetString("TileEntity"))
        {
            case "Collector": return new TileEntityCollector(_b);
            case "Workstation": return new TileEntityWorkstation(_b);
            default: return new TileEntityLootContainer(_b);
        }
    }
}

/// <summary>A plain storage container (chests, boxes).</summary>
public class TileEntityLootContainer : TileEntity
{
    public ItemStackGrid ItemGrid;
    public string lootListName;
    public TileEntityLootContainer(Block _b)
    {
        lootListName = _b.Properties.GetString("LootList");
        LootContainer lc = LootContainer.GetLootContainer(lootListName);
        ItemGrid = new ItemStackGrid(lc != null ? lc.size.x * lc.size.y : 18);
    }
    public override TileEntityType GetTileEntityType() { return TileEntityType.Loot; }
    public ItemStack[] items { get { return ItemGrid.items; } }
    public bool IsEmpty() { return ItemGrid.IsEmpty(); }
    public void UpdateSlot(int _idx, ItemStack _item) { ItemGrid[_idx] = _item; SetModified(); }
    public override void write(PooledBinaryWriter _bw, StreamModeWrite _mode) { ItemGrid.Write(_bw, _mode); }
    public override void read(PooledBinaryReader _br, StreamModeRead _mode) { ItemGrid.ReadInto(_br, _mode); }
}

/// <summary>A collector: each output of its block fills the storage every so often while enabled, fuelled and under the sky.</summary>
public partial class TileEntityCollector : TileEntity
{
    public ItemStack[] ModSlots, FuelSlots, CatalystSlots, Items;
    private readonly BlockCollector block;
    private readonly Dictionary<string, float> progress = new Dictionary<string, float>();
    public TileEntityCollector(Block _b)
    {
        block = _b as BlockCollector;
        ModSlots = ItemStack.CreateArray(Mathf.Max(0, _b.Properties.GetInt("ModSlots")));
        FuelSlots = ItemStack.CreateArray(Mathf.Max(0, _b.Properties.GetInt("FuelSlots")));
        CatalystSlots = ItemStack.CreateArray(Mathf.Max(0, _b.Properties.GetInt("CatalystSlots")));
        Items = ItemStack.CreateArray(Mathf.Max(1, _b.Properties.GetInt("OutputSlots")));
    }
    public override TileEntityType GetTileEntityType() { return TileEntityType.Collector; }
    public int FuelGridLength { get { return FuelSlots.Length; } }
    public string[] GetFuelTypes() { return Split(blockValue.Block.Properties.GetString("FuelTypes")); }
    public string[] GetCatalystTypes() { return Split(blockValue.Block.Properties.GetString("CatalystTypes")); }
    private static string[] Split(string _s) { return _s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries); }
    private bool HasFuel() { return FuelSlots.Length == 0 || FuelSlots.Any(s => s != null && !s.IsEmpty()); }
    public bool anyEnabled() { return block != null && block.Outputs.Any(o => !isDisabled(o)); }

    protected bool isDisabled(BlockCollector.OutputType _outputType) { return _outputType.RequiredMod != null && !ModSlots.Any(s => !s.IsEmpty() && s.itemValue.ItemClass?.Name == _outputType.RequiredMod); }
    protected ItemStack newItem(BlockCollector.OutputType outputType) { return new ItemStack(ItemClass.GetItem(outputType.Item), outputType.Count); }
    /// <summary>Burns one fuel item.</summary>
    protected void removeFuel()
    {
        for (int i = 0; i < FuelSlots.Length; i++)
            if (!FuelSlots[i].IsEmpty()) { FuelSlots[i] = FuelSlots[i].Clone(); if (--FuelSlots[i].count <= 0) FuelSlots[i] = ItemStack.Empty.Clone(); return; }
    }
    /// <summary>True when the collector needs the sky and a block covers it.</summary>
    protected bool HandleSkyCheck()
    {
        if (!blockValue.Block.Properties.GetBool("RequireSky")) return false;
        Vector3i p = ToWorldPos();
        World w = GameManager.Instance.World;
        for (int y = p.y + 1; y < p.y + 64; y++) if (!w.GetBlock(new Vector3i(p.x, y, p.z)).isair) return true;
        return false;
    }
    public override void UpdateTick(World _world)
    {
        if (block == null || !HasFuel() || HandleSkyCheck()) return;
        foreach (BlockCollector.OutputType o in block.Outputs)
        {
            if (isDisabled(o)) continue;
            progress.TryGetValue(o.Name, out float t);
            t += 0.05f;
            if (t >= o.Seconds)
            {
                t = 0f;
                ItemStack s = newItem(o);
                int free = Array.FindIndex(Items, x => x == null || x.IsEmpty());
                if (s != null && !s.IsEmpty() && free >= 0) { Items[free] = s; removeFuel(); SetModified(); }
            }
            progress[o.Name] = t;
        }
    }
    public override void write(PooledBinaryWriter _bw, StreamModeWrite _mode) { foreach (ItemStack[] a in new[] { ModSlots, FuelSlots, CatalystSlots, Items }) ItemStack.WriteArray(_bw, a); }
    public override void read(PooledBinaryReader _br, StreamModeRead _mode) { ModSlots = ItemStack.ReadArray(_br); FuelSlots = ItemStack.ReadArray(_br); CatalystSlots = ItemStack.ReadArray(_br); Items = ItemStack.ReadArray(_br); }
}

/// <summary>A workstation: burns fuel, smelts raw input into material units (forge) and crafts its queue (last entry first) into the output.</summary>
public partial class TileEntityWorkstation : TileEntity
{
    public static readonly string[] ModuleNames = { "tools", "input", "output", "fuel", "material" };
    public ItemStack[] Input, Output, Fuel, Tools;
    public RecipeQueueItem[] Queue;
    public bool[] isModuleUsed = new bool[5];
    public string[] materialNames = new string[0];
    private float burnLeft;
    /// <summary>The burn time left: the fuel burning now and the fuel in the slots.</summary>
    public float BurnTotalTimeLeft { get { return burnLeft + Fuel.Sum(f => f.IsEmpty() ? 0 : ItemClass.GetFuelValue(f.itemValue) * f.count); } }
    public bool IsBurning;
    private float smeltTimer;
    public TileEntityWorkstation(Block _b)
    {
        string[] modules = _b.Properties.GetString("Modules").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (int i = 0; i < ModuleNames.Length; i++) isModuleUsed[i] = modules.Contains(ModuleNames[i]);
        materialNames = _b.Properties.GetString("Materials").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Input = ItemStack.CreateArray(Mathf.Max(1, _b.Properties.GetInt("InputSlots")) + materialNames.Length);
        Output = ItemStack.CreateArray(Mathf.Max(1, _b.Properties.GetInt("OutputSlots")));
        Fuel = ItemStack.CreateArray(Mathf.Max(0, _b.Properties.GetInt("FuelSlots")));
        Tools = ItemStack.CreateArray(Mathf.Max(0, _b.Properties.GetInt("ToolSlots")));
        Queue = new RecipeQueueItem[4];
        for (int i = 0; i < Queue.Length; i++) Queue[i] = new RecipeQueueItem();
    }
    public override TileEntityType GetTileEntityType() { return TileEntityType.Workstation; }
    public bool hasRecipeInQueue() { return Queue.Any(q => q != null && q.Recipe != null && q.Multiplier > 0); }

    public override void UpdateTick(World _world)
    {
        const float dt = 0.05f;
        if (isModuleUsed[3])
        {
            if (IsBurning && burnLeft <= 0f) burnLeft += TakeFuel();
            if (burnLeft <= 0f) { IsBurning = false; return; }
            if (!IsBurning) return;
            burnLeft -= dt;
        }
        if (isModuleUsed[4] && (smeltTimer += dt) >= 1f) { smeltTimer = 0f; Smelt(); }
        Craft(dt);
    }
    private float TakeFuel()
    {
        for (int i = 0; i < Fuel.Length; i++)
        {
            int v = ItemClass.GetFuelValue(Fuel[i].itemValue);
            if (Fuel[i].IsEmpty() || v <= 0) continue;
            Fuel[i] = Fuel[i].Clone();
            if (--Fuel[i].count <= 0) Fuel[i] = ItemStack.Empty.Clone();
            SetModified();
            return v;
        }
        return 0f;
    }
    /// <summary>One raw item of a material the forge knows becomes one unit of that material.</summary>
    private void Smelt()
    {
        for (int i = 0; i < 3 && i < Input.Length; i++)
        {
            string cat = Input[i].itemValue.ItemClass?.MadeOfMaterial.ForgeCategory;
            int m = Array.FindIndex(materialNames, n => n.EqualsCaseInsensitive(cat));
            if (Input[i].IsEmpty() || m < 0 || 3 + m >= Input.Length) continue;
            ItemValue unit = ItemClass.GetItem("unit_" + materialNames[m]);
            if (unit.IsEmpty()) continue;
            if (Input[3 + m].IsEmpty()) Input[3 + m] = new ItemStack(unit, 0);
            Input[3 + m].count++;
            if (--Input[i].count <= 0) Input[i] = ItemStack.Empty.Clone();
            SetModified();
            return;
        }
    }
    private void Craft(float _dt)
    {
        RecipeQueueItem q = Queue[Queue.Length - 1];
        if (q?.Recipe == null || q.Multiplier <= 0) return;
        q.IsCrafting = true;
        if ((q.CraftingTimeLeft -= _dt) > 0f) return;
        ItemStack made = new ItemStack(new ItemValue(q.Recipe.itemValueType), q.Recipe.count);
        int slot = Array.FindIndex(Output, o => o.IsEmpty() || (o.itemValue.type == made.itemValue.type && o.count + made.count <= o.itemValue.ItemClass.MaxCount));
        if (slot < 0) return;
        if (Output[slot].IsEmpty()) Output[slot] = made; else Output[slot].count += made.count;
        q.CraftingTimeLeft = q.OneItemCraftTime;
        if (--q.Multiplier <= 0)
        {
            Array.Copy(Queue, 0, Queue, 1, Queue.Length - 1);
            Queue[0] = new RecipeQueueItem();
        }
        SetModified();
    }
    public override void write(PooledBinaryWriter _bw, StreamModeWrite _mode)
    {
        foreach (ItemStack[] a in new[] { Input, Output, Fuel, Tools }) ItemStack.WriteArray(_bw, a);
        _bw.Write(burnLeft); _bw.Write(IsBurning);
    }
    public override void read(PooledBinaryReader _br, StreamModeRead _mode)
    {
        Input = ItemStack.ReadArray(_br); Output = ItemStack.ReadArray(_br); Fuel = ItemStack.ReadArray(_br); Tools = ItemStack.ReadArray(_br);
        burnLeft = _br.ReadSingle(); IsBurning = _br.ReadBoolean();
    }
}

/// <summary>A collector block: its outputs (Outputs/name: Item, Count, Seconds, Mod) come from its data.</summary>
public partial class BlockCollector : Block
{
    public partial class OutputType { public string Name, Item, RequiredMod; public int Count = 1; public float Seconds = 60f; }
    public readonly List<OutputType> Outputs = new List<OutputType>();
    public override void Init()
    {
        base.Init();
        if (!Properties.Classes.TryGetValue("Outputs", out DynamicProperties outs)) return;
        foreach (KeyValuePair<string, DynamicProperties> o in outs.Classes)
            Outputs.Add(new OutputType { Name = o.Key, Item = o.Value.GetString("Item"), Count = Math.Max(1, o.Value.GetInt("Count")), Seconds = o.Value.Contains("Seconds") ? o.Value.GetFloat("Seconds") : 60f, RequiredMod = o.Value.Contains("Mod") ? o.Value.GetString("Mod") : null });
    }
    public override void OnBlockEntityTransformBeforeActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd) { }
    public override bool HasBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) { return true; }
    public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) { return new[] { new BlockActivationCommand("open", "hand", true) }; }
    /// <summary>Opens the collector window over its tile entity.</summary>
    public override bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(_player);
        if (ui == null || !(_world.GetTileEntity(_blockPos) is TileEntityCollector te)) return false;
        XUiC_CollectorWindowGroup.Open(ui.xui, te);
        return true;
    }
    public override bool OnBlockActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player) { return OnBlockActivated("open", _world, _blockPos, _blockValue, _player); }
}
