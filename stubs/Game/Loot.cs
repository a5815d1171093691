// Part of the stand-in for the host game: loot containers and their rolls, recipes and crafting, persistent players.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

public class LootContainer
{
    public static float LootBagChance = 1f;
    public static bool NoLoot;
    private static readonly Dictionary<string, LootContainer> all = new Dictionary<string, LootContainer>(StringComparer.OrdinalIgnoreCase);
    public string Name;
    public Vector2i size = new Vector2i(6, 3);
    public string[] BuffActions = new string[0];
    public readonly List<(string item, int min, int max, float prob)> Items = new List<(string, int, int, float)>();

    public static LootContainer GetLootContainer(string _name, bool _errorOnMiss = true) { return _name != null && all.TryGetValue(_name, out LootContainer lc) ? lc : null; }
    internal static void Load(XElement _e)
    {
        LootContainer lc = new LootContainer { Name = (string)_e.Attribute("name") };
        string[] sz = ((string)_e.Attribute("size") ?? "6,3").Split(',');
        lc.size = new Vector2i(int.Parse(sz[0]), int.Parse(sz[1]));
        lc.BuffActions = ((string)_e.Attribute("buff") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (XElement i in _e.Elements("item"))
        {
            string[] c = ((string)i.Attribute("count") ?? "1").Split(',');
            lc.Items.Add(((string)i.Attribute("name"), int.Parse(c[0]), int.Parse(c[c.Length - 1]), float.Parse((string)i.Attribute("prob") ?? "1", CultureInfo.InvariantCulture)));
        }
        all[lc.Name] = lc;
    }
    /// <summary>Rolls each entry by its chance and count into the bag.</summary>
    public void FillBag(Bag _bag, GameRandom _rand)
    {
        foreach ((string item, int min, int max, float prob) in Items)
        {
            if (_rand.RandomFloat > prob) continue;
            ItemValue iv = ItemClass.GetItem(item);
            if (!iv.IsEmpty()) _bag.AddItem(new ItemStack(iv, _rand.RandomRange(min, max + 1)));
        }
    }
    public void ExecuteBuffActions(int _instigatorId, EntityAlive _target)
    {
        foreach (string b in BuffActions) _target.Buffs.AddBuff(b.Trim(), _instigatorId);
    }
}

public class LootManager
{
    /// <summary>The first open of a loot bag rolls its loot list into it.</summary>
    public void LootBagOpened(Bag _bag, Entity _entity, int _entityIdThatOpenedIt)
    {
        if (_bag == null || _bag.Touched) return;
        string list = (_entity as EntityAlive)?.GetLootList() ?? _bag.lootList;
        LootContainer.GetLootContainer(list)?.FillBag(_bag, GameRandomManager.Instance.CreateGameRandom());
        _bag.Touched = true;
    }
}

public class Recipe
{
    public int itemValueType;
    public int count = 1;
    public string craftingArea = "";
    public int craftingToolType;
    public float craftingTime = 1f;
    public bool materialBasedRecipe;
    public bool wildcardForgeCategory;
    public bool IsScrap;
    public List<ItemStack> ingredients = new List<ItemStack>();
    public string GetName() { return ItemClass.GetForId(itemValueType)?.Name; }
    /// <summary>
    /// In this stub every recipe counts as unlocked for any player, unlike the game, which checks
    /// what the player has unlocked.
    /// </summary>
    public bool IsUnlocked(EntityPlayer _player) { return true; }
    public override string ToString() { return GetName() + " x" + count; }
}

public class RecipeQueueItem
{
    public Recipe Recipe;
    public short Multiplier;
    public float CraftingTimeLeft;
    public bool IsCrafting;
    public float OneItemCraftTime;
    public byte Quality;
    public int StartingEntityId = -1;
}

public static class CraftingManager
{
    private static readonly List<Recipe> recipes = new List<Recipe>();
    public static List<Recipe> GetRecipes(string _itemName) { return recipes.Where(r => r.GetName() == _itemName).ToList(); }
    internal static void Load(XElement _e)
    {
        Recipe r = new Recipe
        {
            itemValueType = ItemClass.GetItem((string)_e.Attribute("name")).type,
            count = (int?)_e.Attribute("count") ?? 1,
            craftingArea = (string)_e.Attribute("craft_area") ?? "",
            craftingTime = float.Parse((string)_e.Attribute("craft_time") ?? "1", CultureInfo.InvariantCulture),
            craftingToolType = ItemClass.GetItem((string)_e.Attribute("craft_tool")).type,
            materialBasedRecipe = (bool?)_e.Attribute("material_based") ?? false,
        };
        foreach (XElement i in _e.Elements("ingredient")) r.ingredients.Add(new ItemStack(ItemClass.GetItem((string)i.Attribute("name")), (int?)i.Attribute("count") ?? 1));
        recipes.Add(r);
    }
}

public class PlatformUserIdentifierAbs
{
    public readonly string CombinedString;
    public PlatformUserIdentifierAbs(string _combined) { CombinedString = _combined; }
    public static PlatformUserIdentifierAbs FromCombinedString(string _s) { return new PlatformUserIdentifierAbs(_s); }
    public override bool Equals(object _o) { return _o is PlatformUserIdentifierAbs p && p.CombinedString == CombinedString; }
    public override int GetHashCode() { return CombinedString.GetHashCode(); }
    public override string ToString() { return CombinedString; }
}

public class PersistentPlayerData
{
    public int EntityId;
    public Vector3i BedrollPos;
    public bool HasBedrollPos;
}

public class PersistentPlayerList
{
    public readonly Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData> Players = new Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData>();
    public PersistentPlayerData GetPlayerData(PlatformUserIdentifierAbs _id) { return _id != null && Players.TryGetValue(_id, out PersistentPlayerData d) ? d : null; }
    public PersistentPlayerData GetPlayerDataFromEntityID(int _id) { return Players.Values.FirstOrDefault(p => p.EntityId == _id); }
}
