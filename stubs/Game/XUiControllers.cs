// Part of the stand-in for the host game: the game's own window controllers (menu, message box, timer, loot, spawn).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class XUiC_MainMenu : XUiController
{
    public const string ID = "mainMenu";
    public override void OnOpen() { base.OnOpen(); }
}

/// <summary>Shown at world entry and after the local player's death; its button puts the player into play.</summary>
public class XUiC_SpawnSelectionWindow : XUiController
{
    public const string ID = "spawnSelection";
    /// <summary>A dead player comes back alive, at full health, at its bedroll (OnBedRoll, when set) or its spawn position.</summary>
    public void SpawnButtonPressed(SpawnMethod _method, int _spawnPointIdx)
    {
        EntityPlayerLocal p = xui.playerUI.entityPlayer;
        if (p != null && p.IsDead())
        {
            PersistentPlayerData d = p.PersistentPlayerData;
            p.bDead = false;
            p.Health = p.maxHealth;
            p.TeleportToPosition(_method == SpawnMethod.OnBedRoll && d != null && d.HasBedrollPos ? World.blockToTransformPos(d.BedrollPos) + Vector3.up : p.SpawnPos);
        }
        xui.playerUI.windowManager.Close(windowGroup);
    }
}

public enum SpawnMethod { Invalid, NewPlayer, Respawn, OnBedRoll, NearBackpack }

/// <summary>A message box with up to three buttons; a test or the host presses one with Press.</summary>
public class XUiC_MessageBoxWindowGroup : XUiController
{
    public const string ID = "messageBox";
    public enum InitialAction { None, Confirm, Cancel }
    public class Button
    {
        public string Label;
        public Action OnPressed;
        public bool Closes = true;
        public bool Visible;
        public XUiC_MessageBoxWindowGroup Box;
        public void Set(string _labelKey, string _icon, Action _onPressed, bool _closes = true) { Label = Localization.Get(_labelKey); OnPressed = _onPressed; Closes = _closes; Visible = true; }
        public void DefaultConfirm(string _labelKey, Action _onPressed, bool _closes = true) { Set(_labelKey, null, _onPressed, _closes); }
        public void DefaultCancel(string _labelKey, Action _onPressed, bool _closes = true) { Set(_labelKey, null, _onPressed, _closes); }
        public void Press()
        {
            if (Closes) Box.xui.playerUI.windowManager.Close(ID);
            OnPressed?.Invoke();
        }
    }
    public readonly Button[] Buttons = new Button[3];
    public string Title = "", Text = "";

    public XUiC_MessageBoxWindowGroup() { for (int i = 0; i < Buttons.Length; i++) Buttons[i] = new Button { Box = this }; }

    /// <summary>
    /// In this stub the icon, the open-main-menu-on-close flag, the timeout and the initial action
    /// are accepted and then ignored. The box shows no icon, never closes on its own, and presses
    /// no button for the user. It stays open until a Button.Press closes it or something calls
    /// Close(ID). The title and text are also written to the Unity log with a [MESSAGEBOX] prefix.
    /// </summary>
    public static XUiC_MessageBoxWindowGroup ShowCustom(XUi _xui, string _title, string _text, string _icon, Action<XUiC_MessageBoxWindowGroup> _setup, bool _openMainMenuOnClose = false, bool _modal = true, int _timeout = -1, InitialAction _initialAction = InitialAction.None)
    {
        XUiC_MessageBoxWindowGroup mb = _xui.GetWindowByType<XUiC_MessageBoxWindowGroup>();
        _xui.playerUI.windowManager.Close(ID);
        mb.Title = _title;
        mb.Text = _text;
        for (int i = 0; i < mb.Buttons.Length; i++) mb.Buttons[i] = new Button { Box = mb };
        _setup?.Invoke(mb);
        _xui.playerUI.windowManager.Open(ID, _modal);
        Debug.Log("[MESSAGEBOX] " + _title + ": " + _text);
        return mb;
    }
    public static XUiC_MessageBoxWindowGroup ShowCustom(XUi _xui, string _title, string _text, string _icon, Action<XUiC_MessageBoxWindowGroup> _setup, bool _openMainMenuOnClose, bool _modal, int _timeout, int _initialButton)
    {
        return ShowCustom(_xui, _title, _text, _icon, _setup, _openMainMenuOnClose, _modal, _timeout, (InitialAction)Math.Clamp(_initialButton, 0, 2));
    }
    public static void ShowOkCancel(XUi _xuiInstance, string _title, string _text, string _icon = "", Action _onOk = null, Action _onCancel = null, bool _openMainMenuOnClose = false, bool _modal = true, bool _cancelOnOutsideClick = true)
    {
        ShowCustom(_xuiInstance, _title, _text, _icon, mb =>
        {
            mb.Buttons[0].DefaultConfirm("xuiOk", _onOk);
            mb.Buttons[2].DefaultCancel("xuiCancel", _onCancel);
        }, _openMainMenuOnClose, _modal);
    }
}

public class TimerEventData
{
    public object Data;
    public bool CloseOnHit;
    public bool CancelWithActivateButton;
    public event Action<TimerEventData> FullTimeFinishEvent;
    public event Action<TimerEventData> CloseEvent;
    internal void Finish() { FullTimeFinishEvent?.Invoke(this); }
    internal void Cancel() { CloseEvent?.Invoke(this); }
}

/// <summary>The timer window: counts down, then fires the finish event; closed early (hit, activate key) it fires the close event.</summary>
public class XUiC_Timer : XUiController
{
    public const string ID = "timer";
    public TimerEventData eventData;
    public float totalTime, currentTime;
    public string Label;
    private bool finished;
    private int healthAtStart;

    public static void OpenTimer(XUi _xui, float _time, TimerEventData _eventData, float _alternateTime = -1f, string _label = "", bool _closeOnDamage = false)
    {
        XUiC_Timer t = _xui.GetWindowByType<XUiC_Timer>();
        _xui.playerUI.windowManager.Close(ID);
        t.eventData = _eventData;
        t.totalTime = t.currentTime = _time;
        t.Label = _label;
        t.finished = false;
        t.healthAtStart = _xui.playerUI.entityPlayer?.Health ?? 0;
        _xui.playerUI.windowManager.Open(ID, false);
    }
    internal static void Start(XUi _xui, TimerEventData _data, float _time) { OpenTimer(_xui, _time, _data); }

    public override void Update(float _dt)
    {
        base.Update(_dt);
        if (eventData == null || finished) return;
        EntityPlayerLocal p = xui.playerUI.entityPlayer;
        if ((eventData.CloseOnHit && p != null && p.Health < healthAtStart) || (eventData.CancelWithActivateButton && p != null && p.playerInput.Activate.WasPressed))
        {
            xui.playerUI.windowManager.Close(windowGroup);
            return;
        }
        currentTime -= _dt;
        if (currentTime > 0f) return;
        finished = true;
        xui.playerUI.windowManager.Close(windowGroup);
        eventData.Finish();
    }
    public override void OnClose()
    {
        base.OnClose();
        if (!finished && eventData != null) { finished = true; eventData.Cancel(); }
    }
}

/// <summary>The loot window over a storage grid.</summary>
public class XUiC_LootWindowGroup : XUiController
{
    public const string ID = "looting";
    public TileEntity te;
    public ItemStackGrid Grid;
    public string LootListName;
    public static void Open(XUi _xui, TileEntity _te, ItemStackGrid _grid, string _lootList)
    {
        XUiC_LootWindowGroup w = _xui.GetWindowByType<XUiC_LootWindowGroup>();
        w.te = _te; w.Grid = _grid; w.LootListName = _lootList;
        _te.SetUserAccessing(true);
        _xui.playerUI.windowManager.Open(ID, true);
    }
    public override void OnClose() { base.OnClose(); te?.SetUserAccessing(false); te = null; }
}

/// <summary>The radial menu of the held item; SelectEntry stands for the player choosing an entry.</summary>
public partial class XUiC_Radial : XUiController
{
    public const string ID = "radial";
    public class RadialEntry { public int CommandIndex; public string Icon, Atlas, Text, Title; public bool Selected; }
    public partial class RadialContextAbs { }
    public delegate void CommandHandlerDelegate(XUiC_Radial _sender, int _commandIndex, RadialContextAbs _context);
    public delegate bool RadialStillValidDelegate(XUiC_Radial _sender, RadialContextAbs _context);
    public readonly List<RadialEntry> Entries = new List<RadialEntry>();
    public CommandHandlerDelegate CommandHandler;
    public RadialContextAbs Context;
    public RadialStillValidDelegate ValidCallback;
    public string ButtonIcon;
    public int SelectedIndex = -1, BlockShapeIndex;
    public bool HasSpecialAction;

    /// <summary>Opens the radial of the held item (its action's menu, or the shape menu of a held block), as holding Reload does.</summary>
    public static XUiC_Radial Open(LocalPlayerUI _ui)
    {
        XUiC_Radial r = _ui.xui.GetWindowByType<XUiC_Radial>();
        EntityPlayerLocal p = _ui.entityPlayer;
        ItemClass ic = p.inventory.holdingItem;
        ItemAction a = ic?.Actions[0];
        if (a != null && a.HasRadial()) a.SetupRadial(r, p);
        else if (ic != null && ic.IsBlock()) r.SetupBlockShapeData();
        else return null;
        _ui.windowManager.Open(ID, true);
        return r;
    }
    public void ResetRadialEntries() { Entries.Clear(); SelectedIndex = -1; CommandHandler = null; Context = null; }
    public void CreateRadialEntry(int _commandIdx, string _icon, string _atlas = "UIAtlas", string _text = "", string _title = "", bool _selected = false)
    {
        Entries.Add(new RadialEntry { CommandIndex = _commandIdx, Icon = _icon, Atlas = _atlas, Text = _text, Title = _title, Selected = _selected });
    }
    public void SetCommonData(string _buttonIcon, CommandHandlerDelegate _commandHandlerFunc, RadialContextAbs _context = null, int _preSelectedCommandIndex = -1, bool _hasSpecialActionPriorToRadialVisibility = false, RadialStillValidDelegate _radialValidityCallback = null)
    {
        ButtonIcon = _buttonIcon;
        CommandHandler = _commandHandlerFunc;
        Context = _context;
        SelectedIndex = _preSelectedCommandIndex;
        HasSpecialAction = _hasSpecialActionPriorToRadialVisibility;
        ValidCallback = _radialValidityCallback;
    }
    /// <summary>The shape menu of the held block: one entry for its current shape.</summary>
    public void SetupBlockShapeData()
    {
        ResetRadialEntries();
        ItemClass held = xui.playerUI.entityPlayer.inventory.holdingItem;
        CreateRadialEntry(0, held.GetIconName(), "ItemIconAtlas", "", held.GetLocalizedItemName(), true);
        SetCommonData(null, handleBlockShapeCommand, null, 0, false, null);
    }
    public void handleBlockShapeCommand(XUiC_Radial _sender, int _commandIndex, RadialContextAbs _context) { BlockShapeIndex = _commandIndex; }
    /// <summary>Chooses the entry with that command index: the handler runs with the menu's context and the menu closes.</summary>
    public bool SelectEntry(int _commandIndex)
    {
        if (!Entries.Exists(e => e.CommandIndex == _commandIndex)) return false;
        SelectedIndex = _commandIndex;
        xui.playerUI.windowManager.Close(ID);
        CommandHandler?.Invoke(this, _commandIndex, Context);
        return true;
    }
}

/// <summary>The window over a collector's sample and fuel slots.</summary>
public class XUiC_CollectorWindowGroup : XUiController
{
    public const string ID = "collector";
    public TileEntityCollector te;
    public static void Open(XUi _xui, TileEntityCollector _te)
    {
        XUiC_CollectorWindowGroup w = _xui.GetWindowByType<XUiC_CollectorWindowGroup>();
        w.te = _te;
        _te.SetUserAccessing(true);
        foreach (XUiC_DewCollectorModGrid g in w.GetChildrenByType<XUiC_DewCollectorModGrid>()) g.SetTileEntity(_te);
        foreach (XUiC_CollectorFuelGrid g in w.GetChildrenByType<XUiC_CollectorFuelGrid>()) g.SetTileEntity(_te);
        _xui.playerUI.windowManager.Open(ID, true);
    }
    public override void OnClose() { base.OnClose(); te?.SetUserAccessing(false); te = null; }
}

public partial interface IItemStackController
{
    ItemStack ItemStack { get; set; }
    XUiWindowGroup WindowGroup { get; }
}

/// <summary>One slot of a grid, holding a stack.</summary>
public partial class XUiC_ItemStack : XUiController, IItemStackController
{
    public enum StackLocationTypes { Backpack, ToolBelt, LootContainer, Workstation, Vehicle, Creative, Equipment, LooseLootList, Merge }
    public StackLocationTypes StackLocation;
    private ItemStack itemStack = ItemStack.Empty.Clone();
    public ItemStack ItemStack { get { return itemStack; } set { itemStack = value ?? ItemStack.Empty.Clone(); IsDirty = true; } }
    XUiWindowGroup IItemStackController.WindowGroup { get { return windowGroup; } }
    /// <summary>The player clicks the slot with _cursor on the mouse: a like stack takes what fits, else the two swap
    /// (an empty cursor takes the stack up). Returns the cursor after; the slot tells its grid.</summary>
    public ItemStack Click(ItemStack _cursor)
    {
        ItemStack cursor = _cursor?.Clone() ?? ItemStack.Empty.Clone();
        int n = itemStack.IsEmpty() || cursor.IsEmpty() ? 0 : itemStack.StackTransferCount(cursor);
        if (n > 0) { itemStack.count += n; cursor.count -= n; if (cursor.count <= 0) cursor = ItemStack.Empty.Clone(); }
        else { ItemStack was = itemStack; itemStack = cursor; cursor = was; }
        IsDirty = true;
        GetParentByType<XUiC_ItemStackGrid>()?.HandleSlotChanged(this);
        return cursor;
    }
}

/// <summary>A slot that takes only the item classes set on it.</summary>
public partial class XUiC_RequiredItemStack : XUiC_ItemStack
{
    public ItemClass[] AllowedItemClasses = new ItemClass[0];
    public bool RequiredItemOnly;
    public int OverrideStackCount = -1;
    public void SetAllowedItemClasses(ItemClass[] _itemClasses) { AllowedItemClasses = _itemClasses ?? new ItemClass[0]; }
    public void SetAllowedItemClassSingle(string _itemClassName) { ItemClass ic = ItemClass.GetItemClass(_itemClassName, false); SetAllowedItemClasses(ic != null ? new[] { ic } : null); }
}

/// <summary>A grid of slots (its XUiC_ItemStack children) over a backend array of stacks.</summary>
public partial class XUiC_ItemStackGrid : XUiController
{
    public XUiC_ItemStack[] itemControllers = new XUiC_ItemStack[0];
    protected virtual ItemStack[] BackendSlots { get { return null; } }
    public override void Init() { base.Init(); itemControllers = GetChildrenByType<XUiC_ItemStack>(); }
    /// <summary>Shows the slots the backend has, hides the rest.</summary>
    public override void Update(float _dt)
    {
        base.Update(_dt);
        ItemStack[] b = BackendSlots;
        if (b != null) for (int i = 0; i < itemControllers.Length; i++) itemControllers[i].ViewComponent.IsVisible = i < b.Length;
    }
    public ItemStack[] getUISlots() { return itemControllers.Select(c => c.ItemStack).ToArray(); }
    /// <summary>Hears of a slot the player changed: the backend takes the slots, then SlotChanged fires.</summary>
    public event Action<int, ItemStack> SlotChanged;
    public void HandleSlotChanged(XUiC_ItemStack _slot) { UpdateBackend(getUISlots()); SlotChanged?.Invoke(Array.IndexOf(itemControllers, _slot), _slot.ItemStack); }
    public void SetStacks(ItemStack[] _stackList)
    {
        for (int i = 0; i < itemControllers.Length; i++) itemControllers[i].ItemStack = _stackList != null && i < _stackList.Length && _stackList[i] != null ? _stackList[i].Clone() : ItemStack.Empty.Clone();
    }
    /// <summary>Writes the slots back into the backend array.</summary>
    public virtual void UpdateBackend(ItemStack[] stackList)
    {
        ItemStack[] b = BackendSlots;
        if (b == null || stackList == null) return;
        for (int i = 0; i < b.Length && i < stackList.Length; i++) b[i] = stackList[i].Clone();
    }
}
public partial class XUiC_VariableHeightGrid : XUiC_ItemStackGrid
{
    public override void Update(float _dt)
    {
        base.Update(_dt);
        ItemStack[] b = BackendSlots;
        if (b != null && ViewComponent is XUiV_Grid g && g.Columns > 0) g.Rows = (b.Length + g.Columns - 1) / g.Columns;
    }
}

/// <summary>The sample (mod) slots of a collector.</summary>
public partial class XUiC_DewCollectorModGrid : XUiC_ItemStackGrid
{
    public TileEntityCollector tileEntity;
    protected override ItemStack[] BackendSlots { get { return tileEntity?.ModSlots; } }
    public void SetTileEntity(TileEntityCollector te)
    {
        if (tileEntity != null) tileEntity.TileEntityChanged -= onChanged;
        tileEntity = te;
        if (te != null) te.TileEntityChanged += onChanged;
        SetStacks(te?.ModSlots);
    }
    private void onChanged(TileEntity _te) { SetStacks(tileEntity?.ModSlots); }
    public override void UpdateBackend(ItemStack[] stackList) { base.UpdateBackend(stackList); tileEntity?.SetModified(); }
    public override void OnOpen() { base.OnOpen(); SetStacks(tileEntity?.ModSlots); }
}

/// <summary>The fuel (or catalyst) slots of a collector.</summary>
public partial class XUiC_CollectorFuelGrid : XUiC_VariableHeightGrid
{
    public enum FuelBehavior { Normal, Catalyst }
    public FuelBehavior fuelBehavior;
    public TileEntityCollector tileEntity;
    public XUiV_Sprite[] previewSprites = new XUiV_Sprite[0];
    protected override ItemStack[] BackendSlots { get { return tileEntity == null ? null : fuelBehavior == FuelBehavior.Normal ? tileEntity.FuelSlots : tileEntity.CatalystSlots; } }
    public override void Init() { base.Init(); previewSprites = itemControllers.Select(c => c.GetChildById("preview")?.ViewComponent as XUiV_Sprite).ToArray(); }
    public override void ParseAttribute(string _name, string _value) { if (_name == "fuel_behavior") Enum.TryParse(_value, true, out fuelBehavior); }
    public void SetTileEntity(TileEntityCollector te)
    {
        if (tileEntity != null) tileEntity.TileEntityChanged -= OnTileEntityChanged;
        tileEntity = te;
        if (te != null) te.TileEntityChanged += OnTileEntityChanged;
        SetStacks(BackendSlots);
    }
    public void OnTileEntityChanged(TileEntity _te) { SetStacks(BackendSlots); }
    public override void UpdateBackend(ItemStack[] stackList) { base.UpdateBackend(stackList); tileEntity?.SetModified(); }
    /// <summary>Puts as much of newItemStack as fits into the slots (if it is a fuel of the collector); true when all of it went in.</summary>
    public bool TryAddFuel(ItemClass newItemClass, ItemStack newItemStack)
    {
        ItemStack[] b = BackendSlots;
        string[] types = tileEntity == null ? null : fuelBehavior == FuelBehavior.Normal ? tileEntity.GetFuelTypes() : tileEntity.GetCatalystTypes();
        if (b == null || Array.IndexOf(types, newItemClass.Name) < 0) return false;
        for (int i = 0; i < itemControllers.Length && i < b.Length && newItemStack.count > 0; i++)
        {
            XUiC_ItemStack s = itemControllers[i];
            int n = s.ItemStack.StackTransferCount(newItemStack);
            if (n <= 0) continue;
            if (s.ItemStack.IsEmpty()) s.ItemStack = new ItemStack(newItemStack.itemValue.Clone(), n); else s.ItemStack.count += n;
            newItemStack.count -= n;
        }
        UpdateBackend(getUISlots());
        return newItemStack.count == 0;
    }
}

public enum HUDStatTypes { Health, Stamina, Water, Food, Stealth, ActiveItem, Vehicle }

/// <summary>A stat bar of the HUD ("stat_type" in the data); Fill is the stat's share of its maximum.</summary>
public partial class XUiC_HUDStatBar : XUiController
{
    public HUDStatTypes statType;
    public float Fill;
    public override void ParseAttribute(string _name, string _value) { if (_name == "stat_type") Enum.TryParse(_value, true, out statType); }
    public override void Update(float _dt)
    {
        base.Update(_dt);
        EntityPlayerLocal p = xui.playerUI.entityPlayer;
        if (p != null && statType == HUDStatTypes.Health) Fill = p.GetMaxHealth() > 0 ? (float)p.Health / p.GetMaxHealth() : 0f;
    }
}

/// <summary>The map: it keeps the world position it is centred on.</summary>
public partial class XUiC_MapArea : XUiController
{
    public const string ID = "map";
    public Vector3 MapCenter;
    public override void OnOpen() { base.OnOpen(); EntityPlayerLocal p = xui.playerUI.entityPlayer; if (p != null) PositionMapAt(p.GetPosition()); }
    public void PositionMapAt(Vector3 _worldPos) { MapCenter = _worldPos; }
    public void onPlayerIconPressed(XUiController _sender, int _mouseButton) { EntityPlayerLocal p = xui.playerUI.entityPlayer; if (p != null) PositionMapAt(p.GetPosition()); }
}

public class VideoData { public string url; }

/// <summary>Plays a video; a video has no length here, so it ends on the next UI update.</summary>
public partial class XUiC_VideoPlayer : XUiController
{
    public const string ID = "videoPlayer";
    public VideoData Video;
    public bool Skippable;
    private Action<bool> onFinished;
    public static void PlayVideo(XUi _xui, VideoData _videoData, bool _skippable, Action<bool> _onVideoFinished = null)
    {
        XUiC_VideoPlayer v = _xui.GetWindowByType<XUiC_VideoPlayer>();
        v.Video = _videoData;
        v.Skippable = _skippable;
        v.onFinished = _onVideoFinished;
        Debug.Log("[STAND-IN] video: " + _videoData?.url);
        _xui.playerUI.windowManager.Open(ID, true);
    }
    /// <summary>
    /// In this stub a video has no length: the first Update after PlayVideo closes the window and
    /// reports false (not skipped) to the callback. The callback is cleared before it runs, so it
    /// fires at most once per PlayVideo. In the game, by contrast, the player window stays open
    /// while the video plays. Tests that wait on a video therefore only need one UI update.
    /// </summary>
    public override void Update(float _dt)
    {
        base.Update(_dt);
        Action<bool> f = onFinished;
        onFinished = null;
        xui.playerUI.windowManager.Close(ID);
        f?.Invoke(false);
    }
}

public partial class XUiC_BagContainer : XUiController { }

/// <summary>The scrap entry of an item's action list.</summary>
public partial class ItemActionEntryScrap
{
    public XUiController ItemController;
    public ItemActionEntryScrap(XUiController _itemController) { ItemController = _itemController; }
    /// <summary>Scraps the stack of its slot: the slot is emptied.</summary>
    public void OnActivated()
    {
        if (!(ItemController is IItemStackController c) || c.ItemStack.IsEmpty()) return;
        c.ItemStack = ItemStack.Empty.Clone();
        c.WindowGroup?.Controller?.SetAllChildrenDirty();
    }
}
