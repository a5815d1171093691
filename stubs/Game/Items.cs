// Part of the stand-in for the host game: item classes, item values and stacks, grids, inventory and bag.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ItemClass
{
    public static readonly List<ItemClass> list = new List<ItemClass> { null };
    private static readonly Dictionary<string, ItemClass> byName = new Dictionary<string, ItemClass>();
    private static readonly Dictionary<string, ItemClass> byNameNoCase = new Dictionary<string, ItemClass>(StringComparer.OrdinalIgnoreCase);

    public int Id;
    public string Name;
    public DynamicProperties Properties = new DynamicProperties();
    public ItemAction[] Actions = new ItemAction[5];
    public FastTags<TagGroup.Global> ItemTags = FastTags<TagGroup.Global>.Parse("");
    public DataItem<int> Stacknumber = new DataItem<int>(1);
    public MaterialBlock MadeOfMaterial = MaterialBlock.Get("Mwood");
    public int MaxUseTimes;
    public int FuelValue;
    public string CustomIcon;
    public string CustomIconTint;
    public bool HasQuality { get { return Properties.GetBool("ShowQuality"); } }
    public string DisplayType;
    public DataItem<int> HoldType = new DataItem<int>(0);
    public bool HoldingItemHidden;
    public Vector3 GetCorrectionScale() { return Vector3.zero; }
    /// <summary>A model of the item to hold (a blank placeholder object).</summary>
    public GameObject CloneModel(ItemValue _iv, Transform _parent, BlockShape.MeshPurpose _purpose) { GameObject go = new GameObject(Name); if (_parent != null) go.transform.SetParent(_parent, false); return go; }

    public static ItemClass Register(ItemClass _ic)
    {
        if (byName.TryGetValue(_ic.Name, out ItemClass old)) { _ic.Id = old.Id; list[old.Id] = _ic; }
        else { _ic.Id = list.Count; list.Add(_ic); }
        byName[_ic.Name] = _ic;
        byNameNoCase[_ic.Name] = _ic;
        return _ic;
    }

    /// <summary>Reads the properties an item's data gives it.</summary>
    public virtual void Init()
    {
        ItemTags = FastTags<TagGroup.Global>.Parse(Properties.GetString("Tags"));
        Stacknumber = new DataItem<int>(Properties.Contains("Stacknumber") ? Properties.GetInt("Stacknumber") : 1);
        MaxUseTimes = Properties.GetInt("DegradationMax");
        FuelValue = Properties.GetInt("FuelValue");
        CustomIcon = Properties.GetString("CustomIcon");
        CustomIconTint = Properties.GetString("CustomIconTint");
        DisplayType = Properties.GetString("DisplayType");
        HoldType = new DataItem<int>(Properties.GetInt("HoldType"));
        HoldingItemHidden = Properties.GetBool("HoldingItemHidden");
        if (Properties.Contains("Material")) MadeOfMaterial = MaterialBlock.Get(Properties.GetString("Material"));
        for (int i = 0; i < Actions.Length; i++)
        {
            DynamicProperties ap = Properties.Classes.TryGetValue("Action" + i, out DynamicProperties p) ? p : null;
            if (ap == null || !ap.Contains("Class")) continue;
            Type t = GameData.FindType("ItemAction" + ap.GetString("Class"));
            if (t == null) { Debug.LogWarning("[STAND-IN] item " + Name + ": no action class " + ap.GetString("Class")); continue; }
            ItemAction a = (ItemAction)Activator.CreateInstance(t);
            a.item = this;
            a.ActionIndex = i;
            a.Properties = ap;
            a.ReadFrom(ap);
            Actions[i] = a;
        }
    }

    public static ItemClass GetItemClass(string _name, bool _caseInsensitive = false)
    {
        if (_name == null) return null;
        return (_caseInsensitive ? byNameNoCase : byName).TryGetValue(_name, out ItemClass ic) ? ic : null;
    }
    public static ItemValue GetItem(string _name, bool _caseInsensitive = false)
    {
        ItemClass ic = GetItemClass(_name, _caseInsensitive);
        return ic == null ? ItemValue.None.Clone() : new ItemValue(ic.Id);
    }
    public static ItemClass GetForId(int _id) { return _id > 0 && _id < list.Count ? list[_id] : null; }
    public static IEnumerable<ItemClass> All { get { return byName.Values; } }

    public string GetItemName() { return Name; }
    public string GetLocalizedItemName() { return Localization.Get(Name); }
    public string GetIconName() { return string.IsNullOrEmpty(CustomIcon) ? Name : CustomIcon; }
    public Color GetIconTint(ItemValue _iv = null) { return Color.white; }
    public virtual bool IsBlock() { return false; }
    public virtual Block GetBlock() { return null; }
    public int MaxCount { get { return Stacknumber.Value; } }
    public bool HasAnyTags(FastTags<TagGroup.Global> _tags) { return ItemTags.Test_AnySet(_tags); }
    public static int GetFuelValue(ItemValue _iv) { return _iv?.ItemClass?.FuelValue ?? 0; }
    public bool IsGun() { return Actions[0] is ItemActionRanged; }
    public bool IsDynamicMelee() { return Actions[0] is ItemActionDynamicMelee; }

    /// <summary>Runs action _actionIdx of the held item (press, then release).</summary>
    public virtual void ExecuteAction(int _actionIdx, ItemInventoryData _data, bool _bReleased, PlayerActionsLocal _playerActions)
    {
        if (_actionIdx < 0 || _actionIdx >= Actions.Length || Actions[_actionIdx] == null) return;
        ItemActionData ad = _data.actionData[_actionIdx];
        Actions[_actionIdx].ExecuteAction(ad, _bReleased);
    }
    public override string ToString() { return Name; }
}

public class ItemClassBlock : ItemClass
{
    public Block block;
    public override bool IsBlock() { return true; }
    public override Block GetBlock() { return block; }
}

public class ItemClassModifier : ItemClass { }
public class ItemClassArmor : ItemClass { }

public class DataItem<T>
{
    public T Value;
    public DataItem(T _v) { Value = _v; }
}

public class ItemValue
{
    public static readonly ItemValue None = new ItemValue(0);
    public int type;
    public float UseTimes;
    public int Meta;
    public ushort Quality;
    public ushort Seed;
    public byte Activated;
    public ItemValue[] modifications = new ItemValue[0];
    public ItemValue[] CosmeticMods = new ItemValue[0];

    public ItemValue() { }
    public ItemValue(int _type, bool _bCreateDefaultParts = false) { type = _type; }
    /// <summary>
    /// In this stub the quality is always _minQuality, and _maxQuality and the mod-item flag are
    /// ignored, unlike the game's constructor, which picks a quality within the range.
    /// </summary>
    public ItemValue(int _type, int _minQuality, int _maxQuality, bool _bCreateDefaultModItems = false) { type = _type; Quality = (ushort)_minQuality; }

    public ItemClass ItemClass { get { return ItemClass.GetForId(type); } }
    public int ModificationCount { get { return modifications.Length; } }
    public ItemValue GetModification(int _i) { return modifications[_i]; }
    public bool IsEmpty() { return type == 0; }
    public int MaxUseTimes { get { return ItemClass?.MaxUseTimes ?? 0; } }
    public bool HasQuality { get { return ItemClass != null && ItemClass.HasQuality; } }
    public ItemValue Clone()
    {
        ItemValue c = (ItemValue)MemberwiseClone();
        c.modifications = Array.ConvertAll(modifications, m => m?.Clone());
        c.CosmeticMods = Array.ConvertAll(CosmeticMods, m => m?.Clone());
        return c;
    }
    public BlockValue ToBlockValue(bool _unused = false)
    {
        Block b = ItemClass?.GetBlock();
        return b == null ? BlockValue.Air : new BlockValue { type = b.blockID };
    }
    public bool Equals(ItemValue _o) { return _o != null && _o.type == type && _o.Meta == Meta && _o.UseTimes == UseTimes; }

    public void Write(BinaryWriter _bw)
    {
        _bw.Write(type); _bw.Write(UseTimes); _bw.Write(Meta); _bw.Write(Quality); _bw.Write(Activated);
        _bw.Write((byte)modifications.Length);
        foreach (ItemValue m in modifications) { _bw.Write(m != null); m?.Write(_bw); }
    }
    public void Read(BinaryReader _br)
    {
        type = _br.ReadInt32(); UseTimes = _br.ReadSingle(); Meta = _br.ReadInt32(); Quality = _br.ReadUInt16(); Activated = _br.ReadByte();
        modifications = new ItemValue[_br.ReadByte()];
        for (int i = 0; i < modifications.Length; i++) if (_br.ReadBoolean()) { modifications[i] = new ItemValue(); modifications[i].Read(_br); }
    }
    public override string ToString() { return (ItemClass?.Name ?? "none") + (UseTimes > 0 ? " used " + UseTimes : ""); }
}

public class ItemStack
{
    public static readonly ItemStack Empty = new ItemStack(ItemValue.None, 0);
    public ItemValue itemValue;
    public int count;

    public ItemStack() { itemValue = ItemValue.None.Clone(); }
    public ItemStack(ItemValue _iv, int _count) { itemValue = _iv ?? ItemValue.None.Clone(); count = _count; }

    public bool IsEmpty() { return count < 1 || itemValue == null || itemValue.type == 0; }
    public ItemStack Clone() { return new ItemStack(itemValue?.Clone(), count); }
    public void Clear() { itemValue = ItemValue.None.Clone(); count = 0; }
    /// <summary>Whether part of _count more fits; lowers _count to what fits.</summary>
    public bool CanStackPartly(ref int _count)
    {
        int room = (itemValue.ItemClass?.MaxCount ?? 1) - count;
        if (room <= 0) return false;
        _count = Math.Min(_count, room);
        return true;
    }
    /// <summary>How many of _o fit onto this stack (nothing is moved).</summary>
    public int StackTransferCount(ItemStack _o)
    {
        if (_o == null || _o.IsEmpty()) return 0;
        if (IsEmpty()) return Math.Min(_o.count, _o.itemValue.ItemClass?.MaxCount ?? 1);
        return _o.itemValue.type != itemValue.type ? 0 : Math.Max(0, Math.Min(itemValue.ItemClass.MaxCount - count, _o.count));
    }
    public static ItemStack[] CreateArray(int _n) { ItemStack[] a = new ItemStack[_n]; for (int i = 0; i < _n; i++) a[i] = Empty.Clone(); return a; }
    public void Write(BinaryWriter _bw) { _bw.Write((ushort)count); itemValue.Write(_bw); }
    public ItemStack Read(BinaryReader _br) { count = _br.ReadUInt16(); itemValue = new ItemValue(); itemValue.Read(_br); return this; }
    public static void WriteArray(BinaryWriter _bw, ItemStack[] _a) { _bw.Write((ushort)_a.Length); foreach (ItemStack s in _a) s.Write(_bw); }
    public static ItemStack[] ReadArray(BinaryReader _br) { ItemStack[] a = new ItemStack[_br.ReadUInt16()]; for (int i = 0; i < a.Length; i++) a[i] = new ItemStack().Read(_br); return a; }
    public override string ToString() { return IsEmpty() ? "empty" : count + "x " + itemValue; }
}

public class PackedBoolArray
{
    private bool[] bits;
    public PackedBoolArray(int _n = 0) { bits = new bool[_n]; }
    public int Length { get { return bits.Length; } }
    public bool this[int _i] { get { return _i >= 0 && _i < bits.Length && bits[_i]; } set { if (_i >= bits.Length) Array.Resize(ref bits, _i + 1); bits[_i] = value; } }
}

/// <summary>Slots of items shared by bags, belts and storage; counts for real.</summary>
public class ItemStackGrid
{
    public ItemStack[] items;
    public PackedBoolArray SlotLocks;
    public bool Touched;
    public event Action OnChanged;

    public ItemStackGrid(int _n) { items = ItemStack.CreateArray(_n); SlotLocks = new PackedBoolArray(_n); }
    public int Length { get { return items.Length; } }
    public ItemStack this[int _i] { get { return items[_i]; } set { items[_i] = value ?? ItemStack.Empty.Clone(); Changed(); } }
    public ItemStack GetItem(int _i) { return items[_i]; }
    public void Touch() { Touched = true; }
    public void Changed() { OnChanged?.Invoke(); }
    public void Resize(int _n) { Array.Resize(ref items, _n); for (int i = 0; i < _n; i++) items[i] ??= ItemStack.Empty.Clone(); }
    public bool IsEmpty() { foreach (ItemStack s in items) if (!s.IsEmpty()) return false; return true; }

    /// <summary>Adds the stack onto matching stacks, then into empty slots; lowers _s.count by what was added.</summary>
    public bool AddItem(ItemStack _s)
    {
        if (_s == null || _s.IsEmpty()) return true;
        ItemClass ic = _s.itemValue.ItemClass;
        int max = ic?.MaxCount ?? 1;
        for (int i = 0; i < items.Length && _s.count > 0; i++)
            if (!items[i].IsEmpty() && items[i].itemValue.type == _s.itemValue.type && !_s.itemValue.HasQuality && items[i].count < max)
            { int n = Math.Min(max - items[i].count, _s.count); items[i].count += n; _s.count -= n; }
        for (int i = 0; i < items.Length && _s.count > 0; i++)
            if (items[i].IsEmpty())
            { int n = Math.Min(max, _s.count); items[i] = new ItemStack(_s.itemValue.Clone(), n); _s.count -= n; }
        Changed();
        return _s.count == 0;
    }
    public int GetItemCount(ItemValue _iv)
    {
        int n = 0;
        foreach (ItemStack s in items) if (!s.IsEmpty() && s.itemValue.type == _iv.type) n += s.count;
        return n;
    }
    /// <summary>Removes up to _count items of _iv's type; returns how many were removed.</summary>
    public int DecItem(ItemValue _iv, int _count)
    {
        int left = _count;
        for (int i = 0; i < items.Length && left > 0; i++)
            if (!items[i].IsEmpty() && items[i].itemValue.type == _iv.type)
            {
                int n = Math.Min(left, items[i].count);
                items[i].count -= n; left -= n;
                if (items[i].count == 0) items[i] = ItemStack.Empty.Clone();
            }
        Changed();
        return _count - left;
    }
    public void Write(BinaryWriter _bw, StreamModeWrite _mode) { ItemStack.WriteArray(_bw, items); _bw.Write(Touched); }
    public void ReadInto(BinaryReader _br, StreamModeRead _mode)
    {
        ItemStack[] a = ItemStack.ReadArray(_br);
        Resize(a.Length);
        Array.Copy(a, items, a.Length);
        Touched = _br.ReadBoolean();
        Changed();
    }
}

public class Bag
{
    public readonly ItemStackGrid ItemGrid;
    public Entity entity;
    public string lootList;
    public Bag(Vector2i _size, XUiC_ItemStack.StackLocationTypes _where = XUiC_ItemStack.StackLocationTypes.Backpack, Entity _owner = null) { ItemGrid = new ItemStackGrid(_size.x * _size.y); entity = _owner; }
    public int SlotCount { get { return ItemGrid.Length; } }
    public bool Touched { get { return ItemGrid.Touched; } set { ItemGrid.Touched = value; } }
    public ItemStack[] GetSlots() { return ItemGrid.items; }
    public void SetSlots(ItemStack[] _s) { ItemGrid.Resize(_s.Length); Array.Copy(_s, ItemGrid.items, _s.Length); ItemGrid.Changed(); }
    public ItemStack GetSlot(int _i) { return ItemGrid[_i]; }
    public void SetSlot(int _i, ItemStack _s) { ItemGrid[_i] = _s; }
    public bool AddItem(ItemStack _s) { return ItemGrid.AddItem(_s); }
    /// <summary>
    /// In this stub _seed, _meta and _ignoreModdedItems are ignored and every stack of the same
    /// type is counted, unlike the game's bag, which applies those filters.
    /// </summary>
    public int GetItemCount(ItemValue _iv, int _seed = -1, int _meta = -1, bool _ignoreModdedItems = true) { return ItemGrid.GetItemCount(_iv); }
    public int DecItem(ItemValue _iv, int _count, bool _ignoreModdedItems = false) { return ItemGrid.DecItem(_iv, _count); }
    public bool IsEmpty() { return ItemGrid.IsEmpty(); }
    public void Clear() { for (int i = 0; i < ItemGrid.Length; i++) ItemGrid.items[i] = ItemStack.Empty.Clone(); ItemGrid.Changed(); }
    public void Resize(Vector2i _size) { ItemGrid.Resize(_size.x * _size.y); }
    public void onBackpackChanged() { ItemGrid.Changed(); }
    public void Resize(int _n) { ItemGrid.Resize(_n); }
}

/// <summary>The belt: slots with one held item.</summary>
public class Inventory
{
    public const int PUBLIC_SLOTS = 10;
    public readonly ItemStackGrid ItemGrid;
    public readonly EntityAlive entity;
    public int holdingItemIdx;
    private readonly ItemInventoryData[] slotData;
    private ItemInventoryData bareHand;

    public Inventory(EntityAlive _e, int _slots = PUBLIC_SLOTS)
    {
        entity = _e;
        ItemGrid = new ItemStackGrid(_slots);
        slotData = new ItemInventoryData[_slots];
    }
    public int SlotCount { get { return ItemGrid.Length; } }
    public ItemStack GetItem(int _i) { return _i >= 0 && _i < ItemGrid.Length ? ItemGrid[_i] : ItemStack.Empty; }
    public ItemStack[] GetSlots() { return ItemGrid.items; }
    public void SetItem(int _i, ItemStack _s)
    {
        ItemGrid[_i] = _s?.Clone();
        slotData[_i] = null;
    }
    public bool AddItem(ItemStack _s) { return ItemGrid.AddItem(_s); }
    public bool AddItem(ItemStack _s, out int _slot)
    {
        _slot = -1;
        for (int i = 0; i < ItemGrid.Length; i++) if (ItemGrid[i].IsEmpty() || ItemGrid[i].itemValue.type == _s.itemValue.type) { _slot = i; break; }
        return ItemGrid.AddItem(_s);
    }
    public int GetItemCount(ItemValue _iv, bool _bConsiderTexture = false, int _seed = -1, int _meta = -1, bool _ignoreModdedItems = true) { return ItemGrid.GetItemCount(_iv); }
    /// <summary>Removes up to _count; returns how many were removed.</summary>
    public int DecItem(ItemValue _iv, int _count, bool _ignoreModdedItems = false) { return ItemGrid.DecItem(_iv, _count); }

    public ItemStack holdingItemStack { get { return GetItem(holdingItemIdx); } }
    public ItemValue holdingItemItemValue { get { return holdingItemStack.itemValue; } }
    /// <summary>The held item's class; the bare hand when the slot is empty.</summary>
    public ItemClass holdingItem { get { return holdingItemStack.IsEmpty() ? ItemClass.GetItemClass("meleeHandPlayer") : holdingItemStack.itemValue.ItemClass; } }
    public ItemInventoryData holdingItemData { get { return GetData(holdingItemIdx); } }
    public ItemInventoryData GetData(int _slot)
    {
        if (holdingItemStack.IsEmpty() && _slot == holdingItemIdx) return bareHand ??= new ItemInventoryData(entity, holdingItem, ItemStack.Empty.Clone(), _slot);
        ItemStack s = GetItem(_slot);
        ItemInventoryData d = slotData[_slot];
        if (d == null || d.item != s.itemValue.ItemClass) d = slotData[_slot] = new ItemInventoryData(entity, s.itemValue.ItemClass, s, _slot);
        d.itemStack = s;
        return d;
    }
    public void SetHoldingItemIdx(int _i) { holdingItemIdx = Mathf.Clamp(_i, 0, ItemGrid.Length - 1); bareHand = null; }
    public void DecHoldingItem(int _n)
    {
        ItemStack s = holdingItemStack.Clone();
        s.count -= _n;
        SetItem(holdingItemIdx, s.count > 0 ? s : ItemStack.Empty.Clone());
    }
    public BlockValue GetHoldingBlock() { return holdingItemItemValue.ToBlockValue(); }
    public bool IsHoldingGun() { return holdingItem != null && holdingItem.IsGun(); }
    public bool IsHoldingDynamicMelee() { return holdingItem != null && holdingItem.IsDynamicMelee(); }
    public bool IsHandSwitching() { return false; }

    /// <summary>Uses the held item's action (press, then release).</summary>
    public void Execute(int _actionIdx, bool _bReleased, PlayerActionsLocal _playerActions = null)
    {
        ItemClass ic = holdingItem;
        ic?.ExecuteAction(_actionIdx, holdingItemData, _bReleased, _playerActions);
    }
    public void LogToolBeltUsageEvent() { }
    public Transform GetHoldingItemTransform() { return holdingItemData.model; }
    public bool IsHoldingItemActionRunning() { ItemClass ic = holdingItem; ItemInventoryData d = holdingItemData; for (int i = 0; ic != null && i < ic.Actions.Length; i++) if (ic.Actions[i] != null && ic.Actions[i].IsActionRunning(d.actionData[i])) return true; return false; }
}

public class ItemInventoryData
{
    public EntityAlive holdingEntity;
    public ItemClass item;
    public ItemStack itemStack;
    public ItemValue physicalItemValue;
    public int slotIdx;
    public List<ItemActionData> actionData = new List<ItemActionData>();
    public ItemValue itemValue { get { return itemStack.itemValue; } set { itemStack.itemValue = value; } }
    public Transform model;
    public ItemInventoryData(EntityAlive _e, ItemClass _item, ItemStack _stack, int _slot)
    {
        holdingEntity = _e; item = _item; itemStack = _stack; slotIdx = _slot;
        for (int i = 0; i < 5; i++)
            actionData.Add(_item?.Actions[i] != null ? _item.Actions[i].CreateModifierData(this, i) : new ItemActionData(this, i));
    }
    public World world { get { return holdingEntity?.world; } }
}
