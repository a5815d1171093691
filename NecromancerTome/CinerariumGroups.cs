/*
 * Sorts every item class into one of twenty-six urn storage groups numbered 0 to 25, and each
 * group can stand as one bit of a uint mask such as All. Of is the entry point: it resolves the
 * item's class, then reads the group from a per-class-id cache or computes it once with Classify.
 * Classify walks an ordered chain of name prefixes, fixed name sets, class types and tags, and the
 * first rule that matches decides the group. The mod's own item, block and modifier names are read
 * once from its Config XML files. Icons holds one icon item name per group index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace NecromancerTome {
  // Группы урны, которые она принимает и складывает отдельно.
  public static class CinerariumGroups {
    public const int Cooked = 0;
    public const int Canned = 1;
    public const int Raw = 2;
    public const int Harvest = 3;
    public const int Flowers = 4;
    public const int Seeds = 5;
    public const int Drinks = 6;
    public const int Medicine = 7;
    public const int Ore = 8;
    public const int Ingots = 9;
    public const int Parts = 10;
    public const int Materials = 11;
    public const int Chemicals = 12;
    public const int Tools = 13;
    public const int Weapons = 14;
    public const int Ammo = 15;
    public const int Armor = 16;
    public const int Mods = 17;
    public const int Books = 18;
    public const int Blocks = 19;
    public const int Necro = 20;
    public const int Other = 21;
    public const int ChickenFeed = 22;
    public const int Livestock = 23;
    public const int Vehicles = 24;
    public const int Building = 25;
    /// <summary>
    /// Count is the number of groups, not a group itself; with 26, All is (1 &lt;&lt; 26) - 1, the
    /// low 26 bits set, and Count has to stay below 32 for that shift to fit a uint.
    /// </summary>
    public const int Count = 26;

    // Все двадцать шесть бит разом.
    public const uint All = (1u << Count) - 1;

    /// <summary>
    /// Maps item class id to group and is filled lazily by Of; it is never cleared, so a change to
    /// the rules reaches only classes not yet looked up.
    /// </summary>
    private static readonly Dictionary<int, int> _cache = new Dictionary<int, int>();

    /// <summary>
    /// Null until ModNames first runs; after that the set is kept even if a file failed, so a
    /// failed file is not read again.
    /// </summary>
    private static HashSet<string> _modNames;

    /// <summary>
    /// Builds the localization key for a group's name: group 3 gives "necroGroup3".
    /// </summary>
    public static string NameKey(int _g) {
      return "necroGroup" + _g;
    }

    // Имена предметов, блоков и модификаторов самого мода - из его конфигов.
    private static HashSet<string> ModNames() {
      if (_modNames != null) {
        return _modNames;
      }
      _modNames = new HashSet<string>();
      // Each of the three files is loaded on its own, so a missing or malformed file only logs a
      // warning and the names from the other files still count.
      foreach (string _file in new string[] { "items.xml", "blocks.xml", "item_modifiers.xml" }) {
        try {
          XmlDocument _doc = new XmlDocument();
          // With no resolver, Load does not fetch external DTDs or entities referenced by the
          // file.
          _doc.XmlResolver = null;
          _doc.Load(Path.Combine(ModEntry.Instance.Path, "Config", _file));
          // The XPath matches item, block and item_modifier elements that have a name attribute,
          // at any depth.
          foreach (XmlNode _node in _doc.SelectNodes("//item[@name] | //block[@name] | //item_modifier[@name]")) {
            _modNames.Add(_node.Attributes["name"].Value);
          }
        } catch (Exception _e) {
          UnityEngine.Debug.LogWarning(
            "[NecromancerTome] CinerariumGroups: " + _file + " мода не прочитан (" + _e.Message + ")");
        }
      }
      return _modNames;
    }

    /// <summary>
    /// A null ItemValue or one with no class gives Other and is not cached.
    /// </summary>
    public static int Of(ItemValue _iv) {
      ItemClass _ic = _iv?.ItemClass;
      if (_ic == null) {
        return Other;
      }
      int group;
      // The cache key is the class id alone, so every ItemValue of the same class gets the group
      // computed for the first one.
      if (!_cache.TryGetValue(_ic.Id, out group)) {
        group = Classify(_ic, _iv);
        _cache[_ic.Id] = group;
      }
      return group;
    }

    private static bool Tag(ItemClass _ic, string _t) {
      // Parses the tag string on every call and is true when the class carries any of the parsed
      // tags.
      return _ic.ItemTags.Test_AnySet(FastTags<TagGroup.Global>.Parse(_t));
    }

    // Порядок важен - первое совпадение побеждает.
    private static int Classify(ItemClass _ic, ItemValue _iv) {
      // A null name becomes empty so the string tests below do not throw; an empty name reaches
      // Other unless a class type or tag rule matches first.
      string name = _ic.GetItemName() ?? "";
      // Growing-plant blocks are tested before everything else, so a seed whose name would also
      // match a later rule, such as one containing "necro", still lands in Seeds.
      if (_ic.IsBlock() && new ItemValue(_ic.Id, false).ToBlockValue(false).Block is BlockPlantGrowing) {
        return Seeds;
      }
      if (name.StartsWith("domesticated") || name == "wildRabbit") {
        return Livestock;
      }
      if (name.StartsWith("vehicle") && name.EndsWith("Placeable")) {
        return Vehicles;
      }
      if (name.StartsWith("tinCan")) {
        return Drinks;
      }
      // The "necro" test ignores case, so "necroSkull" and "NecroSkull" both go to Necro, as does
      // any name listed in the mod's config files.
      if (name.IndexOf("necro", StringComparison.OrdinalIgnoreCase) >= 0 || ModNames().Contains(name)) {
        return Necro;
      }
      if (name == "resourceChickenFeed") {
        return ChickenFeed;
      }
      if (_ic is ItemClassModifier) {
        return Mods;
      }
      // Any block that reaches here is Blocks unless it is a growing plant.
      if (_ic.IsBlock()) {
        return new ItemValue(_ic.Id, false).ToBlockValue(false).Block is BlockPlantGrowing ? Seeds : Blocks;
      }
      if (_ic is ItemClassArmor || name.StartsWith("armor") || name.StartsWith("clothing")) {
        return Armor;
      }
      // "Schematic" and "Magazine" match anywhere in the name and are case-sensitive.
      if (name.StartsWith("book") || name.Contains("Schematic") || name.Contains("Magazine") || Tag(_ic, "books")) {
        return Books;
      }
      // The fixed name sets are checked before the prefix rules below: "ammoGasCan" is in
      // ChemNames, so it becomes Chemicals and never reaches the "ammo" prefix test.
      if (BuildingNames.Contains(name)) {
        return Building;
      }
      if (OreNames.Contains(name)) {
        return Ore;
      }
      // Any name beginning "unit_" also counts as Ingots.
      if (IngotNames.Contains(name) || name.StartsWith("unit_")) {
        return Ingots;
      }
      if (ChemNames.Contains(name)) {
        return Chemicals;
      }
      if (PartNames.Contains(name)) {
        return Parts;
      }
      if (MaterialNames.Contains(name)) {
        return Materials;
      }
      if (AmmoParts.Contains(name) || name.StartsWith("ammo") || name.StartsWith("thrown") || Tag(_ic, "ammo")) {
        return Ammo;
      }
      // && binds tighter than ||, so the vehicle test is a third alternative: a "vehicle" prefix
      // without the "Placeable" suffix; placeable vehicles already returned as Vehicles.
      if (name.EndsWith("Parts") || name == "partsMaster" || name.StartsWith("vehicle") && !name.EndsWith("Placeable")) {
        return Parts;
      }
      // Melee tools are caught before the weapon test, so a "meleeTool" item tagged weapon is
      // still Tools.
      if (name.StartsWith("meleeTool")) {
        return Tools;
      }
      if (name.StartsWith("gun") || name.StartsWith("meleeWpn") || Tag(_ic, "weapon")) {
        return Weapons;
      }
      if (name.StartsWith("meleeTool") || name.StartsWith("tool") || name.StartsWith("bucket") || Tag(_ic, "tool")) {
        return Tools;
      }
      if (name.StartsWith("foodCan")) {
        return Canned;
      }
      if (name.StartsWith("foodCrop")) {
        return Harvest;
      }
      if (name.StartsWith("resourceCrop")) {
        return Flowers;
      }
      // RawNames includes "foodEgg" and "foodHoney", which would otherwise fall through to Cooked
      // through the "food" prefix.
      if (RawNames.Contains(name) || name.StartsWith("foodRaw")) {
        return Raw;
      }
      if (name.StartsWith("drink") || name.StartsWith("tinCan")) {
        return Drinks;
      }
      if (name.StartsWith("medical") || name.StartsWith("drug") || Tag(_ic, "medical")) {
        return Medicine;
      }
      if (name.StartsWith("food") || Tag(_ic, "food")) {
        return Cooked;
      }
      // Any "resource" name that none of the sets and earlier rules claimed ends up in Parts.
      if (name.StartsWith("resource") || name == "carBattery" || name == "smallEngine" || name == "solarCell") {
        return Parts;
      }
      // Whatever no rule matched, including an empty name, is Other.
      return Other;
    }

    // Иконки групп, по порядку номеров.
    public static readonly string[] Icons = new string[] {
      "foodMeatStew", "foodCanChili", "foodRawMeat", "foodCropCorn", "plantedChrysanthemum3Harvest",
      "plantedCorn1", "drinkJarBoiledWater", "medicalFirstAidKit", "resourceRockSmall", "resourceForgedSteel",
      "resourceMechanicalParts", "resourceCloth", "resourceGunPowder", "meleeToolPickT1IronPickaxe",
      "gunHandgunT1Pistol", "ammo9mmBulletBall", "armorMinerHelmet", "modGunLaserSight",
      "bookArtOfMiningLuckyStrike", "cobblestoneMaster", "necroSkull", "oldCash", "resourceChickenFeed",
      "domesticatedChicken", "vehicleMinibikePlaceable", "resourceConcreteMix"
    };

    /// <summary>
    /// All the name sets use exact, case-sensitive matches: "resourceRockSmall" is Ore, but a
    /// differently cased spelling would fall to a later rule.
    /// </summary>
    private static readonly HashSet<string> OreNames = new HashSet<string> {
      "resourceRockSmall", "resourceRockSmallBundle", "resourceScrapIron", "resourceScrapIronBundle",
      "resourceScrapLead", "resourceLeadBundle", "resourceCoal", "resourceCoalBundle",
      "resourcePotassiumNitratePowder", "resourcePotassiumNitratePowderBundle", "resourceOilShale",
      "resourceOilShaleBundle", "resourceClayLump", "resourceCrushedSand", "resourceGoldNugget",
      "resourceSilverNugget", "resourceRawDiamond", "resourceSnowBall"
    };

    private static readonly HashSet<string> BuildingNames = new HashSet<string> {
      "resourceCobblestones", "resourceCement", "resourceConcreteMix", "resourceWood", "resourceWoodBundle"
    };

    private static readonly HashSet<string> IngotNames = new HashSet<string> {
      "resourceForgedIron", "resourceForgedSteel"
    };

    private static readonly HashSet<string> ChemNames = new HashSet<string> {
      "resourceGunPowder", "resourceGunPowderBundle", "resourceOil", "ammoGasCan", "ammoGasCanBundle",
      "resourceAcid", "resourceGlue", "resourcePaint", "resourceTestosteroneExtract"
    };

    private static readonly HashSet<string> MaterialNames = new HashSet<string> {
      "resourceCloth", "resourceLeather", "resourceBone", "resourceFeather", "resourceYuccaFibers",
      "resourcePaper", "resourceBeeswax", "resourceCandleStick", "resourceAnimalFat"
    };

    private static readonly HashSet<string> PartNames = new HashSet<string> {
      "resourceNail"
    };

    /// <summary>
    /// These ammo components all start with "resource" and would otherwise reach Parts at the end
    /// of the chain; listing them here makes them Ammo.
    /// </summary>
    private static readonly HashSet<string> AmmoParts = new HashSet<string> {
      "resourceArrowHeadIron", "resourceArrowHeadSteelAP", "resourceBuckshot", "resourceBulletCasing",
      "resourceBulletTip", "resourceRocketCasing", "resourceRocketTip"
    };

    /// <summary>
    /// Raw foods that the "foodRaw" prefix alone would miss.
    /// </summary>
    private static readonly HashSet<string> RawNames = new HashSet<string> {
      "foodRawMeat", "foodRawMeatBundle", "foodEgg", "foodHoney", "foodRottingFlesh"
    };
  }
}
