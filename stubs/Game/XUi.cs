// Part of the stand-in for the host game: the player's UI, windows built from XUi data, controllers and views.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

public class LocalPlayerUI : MonoBehaviour
{
    public static readonly List<LocalPlayerUI> PlayerUIs = new List<LocalPlayerUI>();
    public EntityPlayerLocal entityPlayer;
    public XUi xui;
    public GUIWindowManager windowManager;
    public PlayerActionsLocal playerInput { get { return entityPlayer?.playerInput; } }

    internal static LocalPlayerUI Create(EntityPlayerLocal _player)
    {
        LocalPlayerUI ui = new GameObject("LocalPlayerUI").AddComponent<LocalPlayerUI>();
        ui.entityPlayer = _player;
        ui.windowManager = new GUIWindowManager(ui);
        ui.xui = new XUi(ui);
        PlayerUIs.Add(ui);
        if (_player != null) { ui.windowManager.Open("HUD", false); ui.windowManager.Open("toolbelt", false); }
        return ui;
    }
    public static LocalPlayerUI GetUIForPrimaryPlayer() { return PlayerUIs.Count > 0 ? PlayerUIs[PlayerUIs.Count - 1] : null; }
    public static LocalPlayerUI GetUIForPlayer(EntityPlayerLocal _p) { return PlayerUIs.Find(u => u.entityPlayer == _p); }
    private void Update() { xui?.Update(Time.deltaTime); }
}

public class XUiM_PlayerInventory
{
    private readonly XUi xui;
    public XUiM_PlayerInventory(XUi _xui) { xui = _xui; }
    private EntityPlayerLocal P { get { return xui.playerUI.entityPlayer; } }
    /// <summary>Into the bag, then the belt.</summary>
    public bool AddItem(ItemStack _s) { return P != null && (P.bag.AddItem(_s) || P.inventory.AddItem(_s)); }
    public void DropItem(ItemStack _s) { GameManager.Instance.ItemDropServer(_s, P.GetPosition(), Vector3.zero); }
    public int GetItemCount(ItemValue _iv) { return P.bag.GetItemCount(_iv) + P.inventory.GetItemCount(_iv); }
}

/// <summary>Opens and closes the windows of one player's UI by name.</summary>
public class GUIWindowManager
{
    private readonly LocalPlayerUI ui;
    private readonly List<(string name, bool modal)> open = new List<(string, bool)>();
    public GUIWindowManager(LocalPlayerUI _ui) { ui = _ui; }

    public void Open(string _name, bool _bModal, bool _bIsNotEscClosable = false, bool _bCloseAllOpenWindows = true)
    {
        XUiWindowGroup g = ui.xui.FindWindowGroupByName(_name);
        if (g == null) { Debug.LogWarning("[STAND-IN] no window " + _name); return; }
        if (IsWindowOpen(_name)) return;
        open.Add((_name, _bModal));
        g.Controller.DoOpen();
    }
    public void Open(XUiWindowGroup _g, bool _bModal, bool _bIsNotEscClosable = false, bool _bCloseAllOpenWindows = true) { Open(_g.ID, _bModal); }
    public void Close(string _name)
    {
        int i = open.FindIndex(o => o.name == _name);
        if (i < 0) return;
        open.RemoveAt(i);
        ui.xui.FindWindowGroupByName(_name)?.Controller.DoClose();
    }
    public void Close(XUiWindowGroup _g) { if (_g != null) Close(_g.ID); }
    public bool IsWindowOpen(string _name) { return open.Any(o => o.name == _name); }
    public bool IsModalWindowOpen() { return open.Any(o => o.modal); }
    public void CloseAllOpenModalWindows() { foreach ((string n, bool m) in open.ToArray()) if (m) Close(n); }
    public IEnumerable<string> OpenWindows { get { return open.Select(o => o.name); } }
}

/// <summary>A named window made from the XUi data; its root controller (its only child) holds the tree.</summary>
public class XUiWindowGroup : XUiController
{
    public string ID;
    public XUiController Controller;
}

public class XUi
{
    private static readonly Dictionary<string, XElement> definitions = new Dictionary<string, XElement>();
    public LocalPlayerUI playerUI;
    public XUiM_PlayerInventory PlayerInventory;
    private readonly Dictionary<string, XUiWindowGroup> groups = new Dictionary<string, XUiWindowGroup>();

    public XUi(LocalPlayerUI _ui)
    {
        playerUI = _ui;
        PlayerInventory = new XUiM_PlayerInventory(this);
        foreach (string name in definitions.Keys) FindWindowGroupByName(name);
    }

    internal static void LoadWindow(XElement _e) { definitions[(string)_e.Attribute("name")] = _e; }

    /// <summary>The window group of that name, built (controllers and views, then Init) the first time.</summary>
    public XUiWindowGroup FindWindowGroupByName(string _name)
    {
        if (_name == null) return null;
        if (groups.TryGetValue(_name, out XUiWindowGroup g)) return g;
        if (!definitions.TryGetValue(_name, out XElement def)) return null;
        g = groups[_name] = new XUiWindowGroup { ID = _name, xui = this };
        g.Controller = Build(def, g, g);
        g.Children.Add(g.Controller);
        g.Controller.InitTree();
        return g;
    }

    private XUiController Build(XElement _e, XUiController _parent, XUiWindowGroup _g)
    {
        string cls = (string)_e.Attribute("controller");
        Type ct = cls == null ? typeof(XUiController) : GameData.FindType("XUiC_" + cls) ?? GameData.FindType(cls) ?? typeof(XUiController);
        XUiController c = (XUiController)Activator.CreateInstance(ct);
        c.xui = this;
        c.Parent = _parent;
        c.windowGroup = _g;
        string id = (string)_e.Attribute("name") ?? "";
        c.ViewComponent = XUiView.Create(_e.Name.LocalName, id, c);
        foreach (XAttribute a in _e.Attributes()) { c.ViewComponent.SetAttribute(a.Name.LocalName, a.Value); c.ParseAttribute(a.Name.LocalName, a.Value); }
        foreach (XElement ch in _e.Elements()) c.Children.Add(Build(ch, c, _g));
        return c;
    }

    public T GetWindowByType<T>() where T : XUiController
    {
        foreach (XUiWindowGroup g in groups.Values) { T t = g.Controller.GetChildByType<T>(); if (t != null) return t; }
        return null;
    }
    public XUiC_Radial RadialWindow { get { return GetWindowByType<XUiC_Radial>(); } }
    /// <summary>No atlases are loaded here: null.</summary>
    public INGUIAtlas GetAtlasByName(string _atlasName, string _spriteName) { return null; }
    internal void Update(float _dt)
    {
        foreach (string n in playerUI.windowManager.OpenWindows.ToArray()) FindWindowGroupByName(n)?.Controller.UpdateTree(_dt);
    }
}

public delegate void XUiEvent_OnPressEventHandler(XUiController _sender, int _mouseButton);

public class XUiController
{
    public XUi xui;
    public XUiController Parent;
    public readonly List<XUiController> Children = new List<XUiController>();
    public XUiView ViewComponent;
    public XUiWindowGroup windowGroup;
    public bool IsDirty;
    public bool IsOpen;
    public event XUiEvent_OnPressEventHandler OnPress;

    public virtual void Init() { }
    public virtual void ParseAttribute(string _name, string _value) { }
    public virtual void OnOpen() { IsOpen = true; foreach (XUiController c in Children) c.OnOpen(); }
    public virtual void OnClose() { IsOpen = false; foreach (XUiController c in Children) c.OnClose(); }
    public virtual void Update(float _dt) { }
    internal void InitTree() { foreach (XUiController c in Children) c.InitTree(); Init(); }
    internal void UpdateTree(float _dt) { Update(_dt); foreach (XUiController c in Children.ToArray()) c.UpdateTree(_dt); }
    internal void DoOpen() { OnOpen(); }
    internal void DoClose() { OnClose(); }

    /// <summary>A click on the view (fires OnPress).</summary>
    public void Pressed(int _mouseButton = -1) { OnPress?.Invoke(this, _mouseButton); }
    public XUiController GetChildById(string _id)
    {
        foreach (XUiController c in Children)
        {
            if (c.ViewComponent?.ID == _id) return c;
            XUiController r = c.GetChildById(_id);
            if (r != null) return r;
        }
        return null;
    }
    public T GetChildByType<T>() where T : XUiController
    {
        if (this is T t) return t;
        foreach (XUiController c in Children) { T r = c.GetChildByType<T>(); if (r != null) return r; }
        return null;
    }
    public T[] GetChildrenByType<T>() where T : XUiController
    {
        List<T> l = new List<T>();
        foreach (XUiController c in Children) { if (c is T t) l.Add(t); l.AddRange(c.GetChildrenByType<T>()); }
        return l.ToArray();
    }
    public bool TryGetParentView<T>(out T _view) where T : XUiView
    {
        for (XUiController p = Parent; p != null; p = p.Parent) if (p.ViewComponent is T v) { _view = v; return true; }
        _view = null;
        return false;
    }
    public T GetParentByType<T>() where T : XUiController
    {
        for (XUiController p = Parent; p != null; p = p.Parent) if (p is T t) return t;
        return null;
    }
    public void SetAllChildrenDirty(bool _includeViewComponents = false) { IsDirty = true; foreach (XUiController c in Children) c.SetAllChildrenDirty(); }
}

public class XUiView
{
    public string ID;
    public XUiController Controller;
    public bool IsVisible = true;
    public string ToolTip;
    public Vector2i Position;
    public Vector2i Size;
    public Transform UiTransform = new GameObject("view").transform;
    public readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();
    public virtual void SetAttribute(string _name, string _value) { Attributes[_name] = _value; if (_name == "visible") IsVisible = _value != "false"; if (_name == "tooltip") ToolTip = _value; if (_name == "size" || _name == "pos") { int[] v = Array.ConvertAll(_value.Split(','), int.Parse); if (_name == "size") Size = new Vector2i(v[0], v[1]); else Position = new Vector2i(v[0], v[1]); } }
    internal static XUiView Create(string _element, string _id, XUiController _c)
    {
        XUiView v = _element switch
        {
            "sprite" => new XUiV_Sprite(),
            "label" => new XUiV_Label(),
            "button" => new XUiV_Button(),
            "scrollview" => new XUiV_ScrollView(),
            "texture" => new XUiV_Texture(),
            "window" => new XUiV_Window(),
            "grid" => new XUiV_Grid(),
            _ => new XUiV_Panel(),
        };
        v.ID = _id;
        v.Controller = _c;
        return v;
    }
}
public class XUiV_Panel : XUiView { }
public class XUiV_Window : XUiView { }
public class XUiV_Grid : XUiView { public int Columns, Rows; public override void SetAttribute(string _name, string _value) { base.SetAttribute(_name, _value); if (_name == "cols") int.TryParse(_value, out Columns); } }
public class XUiV_ScrollView : XUiView { }
public class XUiV_Texture : XUiView { public Texture Texture; public Color Color = Color.white; }
public class XUiV_Button : XUiView { public bool Selected; }
public class XUiV_Sprite : XUiView
{
    public string UIAtlas;
    public string SpriteName;
    public Color Color = Color.white;
    public override void SetAttribute(string _name, string _value) { base.SetAttribute(_name, _value); if (_name == "sprite") SpriteName = _value; if (_name == "atlas") UIAtlas = _value; }
}
public class XUiV_Label : XUiView
{
    public string Text = "";
    public Color Color = Color.white;
    public override void SetAttribute(string _name, string _value) { base.SetAttribute(_name, _value); if (_name == "text") Text = _value; if (_name == "text_key") Text = Localization.Get(_value); }
}

public static class XUiM_Recipes
{
    public static float CropOutputModifier = 1f, SeedDropOutputModifier = 1f;
}

public static class XUiUtils
{
    public static string GetBindingXuiMarkupString(InControl.PlayerAction _action) { return "[action:" + _action?.Name + "]"; }
}
