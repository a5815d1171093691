// Part of the stand-in for the host game: the data registries loaded from the game's Data folder and each mod's Config.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using UnityEngine;

/// <summary>Named values of a data entry, with nested classes (e.g. Action0).</summary>
public class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
    public readonly Dictionary<string, DynamicProperties> Classes = new Dictionary<string, DynamicProperties>();

    public bool Contains(string _name) { return Values.ContainsKey(_name); }
    public bool Contains(string _class, string _name) { return Classes.TryGetValue(_class, out DynamicProperties p) && p.Contains(_name); }
    public string GetString(string _name) { return Values.TryGetValue(_name, out string v) ? v : ""; }
    public string GetString(string _class, string _name) { return Classes.TryGetValue(_class, out DynamicProperties p) ? p.GetString(_name) : ""; }
    public int GetInt(string _name) { return int.TryParse(GetString(_name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0; }
    public float GetFloat(string _name) { return float.TryParse(GetString(_name), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f; }
    public bool GetBool(string _name, bool _default = false) { return Values.TryGetValue(_name, out string v) ? v.Equals("true", StringComparison.OrdinalIgnoreCase) : _default; }
    public void SetValue(string _name, string _value) { Values[_name] = _value; }

    /// <summary>Reads &lt;property name value/&gt; and &lt;property class&gt; children of an element.</summary>
    public static DynamicProperties Read(XElement _e, DynamicProperties _into = null)
    {
        DynamicProperties p = _into ?? new DynamicProperties();
        foreach (XElement c in _e.Elements("property"))
        {
            string cls = (string)c.Attribute("class");
            if (cls != null) p.Classes[cls] = Read(c, p.Classes.TryGetValue(cls, out DynamicProperties old) ? old : null);
            else p.Values[(string)c.Attribute("name")] = (string)c.Attribute("value") ?? "";
        }
        return p;
    }
}

public static class Localization
{
    private static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

    /// <summary>The text of a key; a missing key gives the key back.</summary>
    public static string Get(string _key, bool _caseInsensitive = false, string _language = null)
    {
        if (_key == null) return "";
        // _caseInsensitive and _language are ignored here, so the lookup is always case-sensitive
        // in the one loaded table. The game's Localization honours both arguments.
        return texts.TryGetValue(_key, out string t) ? t : _key;
    }
    public static bool Exists(string _key) { return _key != null && texts.ContainsKey(_key); }

    /// <summary>Reads a CSV table whose first line names the columns (Key, english).</summary>
    internal static void Load(string _file)
    {
        string[] lines = File.ReadAllLines(_file);
        for (int i = 1; i < lines.Length; i++)
        {
            List<string> f = SplitCsv(lines[i]);
            if (f.Count >= 2 && f[0].Length > 0) texts[f[0]] = f[f.Count - 1].Replace("\\n", "\n");
        }
    }
    private static List<string> SplitCsv(string _line)
    {
        List<string> r = new List<string>();
        StringBuilder b = new StringBuilder();
        bool q = false;
        for (int i = 0; i < _line.Length; i++)
        {
            char c = _line[i];
            if (q) { if (c == '"') { if (i + 1 < _line.Length && _line[i + 1] == '"') { b.Append('"'); i++; } else q = false; } else b.Append(c); }
            else if (c == '"') q = true;
            else if (c == ',') { r.Add(b.ToString()); b.Clear(); }
            else b.Append(c);
        }
        r.Add(b.ToString());
        return r;
    }
}

/// <summary>Loads the data of the game, then of each mod (a mod's entry adds to or replaces the game's).</summary>
public static class GameData
{
    public static string GameDataDir { get { return Path.Combine(Path.GetDirectoryName(typeof(GameData).Assembly.Location), "Data"); } }

    /// <summary>A type of the game or of a loaded mod, by full or simple name.</summary>
    public static Type FindType(string _name)
    {
        foreach (Assembly a in new[] { typeof(GameData).Assembly }.Concat(ModManager.Assemblies))
        {
            Type t = a.GetType(_name) ?? a.GetTypes().FirstOrDefault(x => x.Name == _name);
            if (t != null) return t;
        }
        return null;
    }

    public static void LoadAll()
    {
        List<string> dirs = new List<string> { GameDataDir };
        dirs.AddRange(ModManager.Mods.Select(m => Path.Combine(m.Path, "Config")));
        foreach (string d in dirs.Where(Directory.Exists))
        {
            string f(string _n) => Path.Combine(d, _n);
            if (File.Exists(f("Localization.txt"))) Localization.Load(f("Localization.txt"));
            Each(f("materials.xml"), "material", e => { });
            Each(f("blocks.xml"), "block", LoadBlock);
            Each(f("items.xml"), "item", LoadItem);
            Each(f("item_modifiers.xml"), "item_modifier", LoadItem);
            Each(f("entityclasses.xml"), "entity_class", e => EntityClass.Load(e));
            Each(f("entitygroups.xml"), "entitygroup", e => EntityGroups.Load(e));
            Each(f("buffs.xml"), "buff", e => BuffManager.Load(e));
            Each(f("loot.xml"), "lootcontainer", e => LootContainer.Load(e));
            Each(f("recipes.xml"), "recipe", e => CraftingManager.Load(e));
            Each(Path.Combine(d, "XUi", "windows.xml"), "window", e => XUi.LoadWindow(e));
        }
        foreach (Block b in Block.All) if (b is BlockPlantGrowing p) p.ResolveNext();
        Debug.Log("[STAND-IN] data: " + (ItemClass.list.Count - 1) + " items, " + (Block.list.Length - 1) + " blocks, " + EntityClass.list.Count + " entity classes");
    }

    private static void Each(string _file, string _element, Action<XElement> _load)
    {
        if (!File.Exists(_file)) return;
        foreach (XElement e in XDocument.Load(_file).Root.Descendants(_element)) _load(e);
    }

    private static void LoadBlock(XElement _e)
    {
        DynamicProperties props = DynamicProperties.Read(_e);
        string cls = props.GetString("Class");
        Type t = cls.Length == 0 ? typeof(Block) : FindType("Block" + cls) ?? FindType(cls) ?? typeof(Block);
        Block b = (Block)Activator.CreateInstance(t);
        b.blockName = (string)_e.Attribute("name");
        b.Properties = props;
        if (props.Classes.TryGetValue("CompositeFeatures", out DynamicProperties cf)) b.CompositeFeatures = cf.Classes.Keys.ToList();
        foreach (XElement d in _e.Elements("drop"))
        {
            EnumDropEvent ev = Enum.TryParse((string)d.Attribute("event") ?? "Destroy", out EnumDropEvent x) ? x : EnumDropEvent.Destroy;
            string[] count = ((string)d.Attribute("count") ?? "1").Split(',');
            if (!b.itemsToDrop.TryGetValue(ev, out List<Block.SItemDropProb> l)) b.itemsToDrop[ev] = l = new List<Block.SItemDropProb>();
            l.Add(new Block.SItemDropProb
            {
                name = (string)d.Attribute("name"),
                minCount = int.Parse(count[0]),
                maxCount = int.Parse(count[count.Length - 1]),
                prob = float.Parse((string)d.Attribute("prob") ?? "1", CultureInfo.InvariantCulture),
                tag = (string)d.Attribute("tag"),
            });
        }
        Block.Register(b);
        b.Init();
        // Every block is also an item that places it.
        ItemClassBlock ic = new ItemClassBlock { Name = b.blockName, block = b, Properties = props };
        ItemClass.Register(ic);
        ic.Init();
        if (ic.Actions[0] == null) { ic.Actions[0] = new ItemActionPlaceAsBlock { item = ic }; ic.Actions[0].ReadFrom(new DynamicProperties()); }
    }

    private static void LoadItem(XElement _e)
    {
        DynamicProperties props = DynamicProperties.Read(_e);
        ItemClass ic = _e.Name.LocalName == "item_modifier" ? new ItemClassModifier() : props.GetString("Tags").Contains("armor") ? new ItemClassArmor() : new ItemClass();
        ic.Name = (string)_e.Attribute("name");
        ic.Properties = props;
        ItemClass.Register(ic);
        ic.Init();
    }
}
