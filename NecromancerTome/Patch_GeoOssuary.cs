/*
 * Reuses the collector block and its window to make a geo ossuary block. UI patches show only
 * three sample slots and one fuel slot, and they limit the sample slots to five resources with a
 * stack size of one. Tile-entity patches disable any output whose matching sample slot holds no
 * listed resource, and replace each output with a full stack of that resource. Other patches burn
 * blood spheres as fuel, deny the sky check, and move items out of hidden slots into storage on
 * the server. One patch also gives a custom model the vanilla dew collector's shader, tags and
 * layers.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
    // Коллектор, выдающий ресурс, вставленный в ячейку образца
    public static class GeoOssuary
    {
        public const string BlockName = "necroGeoOssuary";
        /// <summary>
        /// Lazy cache built from ResourceNames on the first read and kept afterwards, in the same
        /// order.
        /// </summary>
        static ItemClass[] resourceClasses;

        // видимые ячейки образцов и топлива
        public const int VisibleModSlots = 3;
        public const int VisibleFuelSlots = 1;

        public static ItemClass[] ResourceClasses
        {
            get
            {
                if (resourceClasses == null)
                {
                    resourceClasses = new ItemClass[ResourceNames.Length];
                    for (int i = 0; i < ResourceNames.Length; i++)
                    {
                        resourceClasses[i] = ItemClass.GetItemClass(ResourceNames[i], false);
                    }
                }
                return resourceClasses;
            }
        }

        // ресурсы, допустимые в ячейках образцов
        public static readonly string[] ResourceNames = new string[]
        {
            "resourceRockSmall", "resourceCoal", "resourcePotassiumNitratePowder", "resourceScrapIron", "resourceOilShale"
        };

        public static bool Is(Block block)
        {
            // A block is recognized only by its exact block name.
            return block != null && block.GetBlockName() == BlockName;
        }

        public static bool Is(TileEntityCollector te)
        {
            return te != null && Is(te.blockValue.Block);
        }

        // выходы os1..os9 -> ячейка образца (номер - 1) % 3
        public static int ModSlotOf(BlockCollector.OutputType outputType)
        {
            // Only three-character names that start with "os" are accepted; others give -1. For
            // example os5 gives ('5' - '1') % 3 = 4 % 3 = 1, so os2, os5 and os8 all read sample
            // slot 1.
            string n = outputType?.Name;
            if (n == null || n.Length != 3 || !n.StartsWith("os")) { return -1; }
            return (n[2] - '1') % VisibleModSlots;
        }

        // ресурс, вставленный в ячейку образца
        public static ItemClass ResourceIn(TileEntityCollector te, int modSlot)
        {
            ItemStack[] mods = te.ModSlots;
            // A -1 from ModSlotOf lands here, so an unrecognized output always counts as having no
            // resource.
            if (modSlot < 0 || mods == null || modSlot >= mods.Length) { return null; }
            ItemStack s = mods[modSlot];
            if (s == null || s.IsEmpty()) { return null; }
            ItemClass ic = s.itemValue.ItemClass;
            // An item that is not among ResourceNames counts as no resource, just like an empty
            // slot.
            return ic != null && Array.IndexOf(ResourceNames, ic.Name) >= 0 ? ic : null;
        }
    }

    // видимыми остаются только три ячейки образцов, в них допускаются только ресурсы
    [HarmonyPatch(typeof(XUiC_DewCollectorModGrid), "SetTileEntity")]
    public static class Patch_XUiC_DewCollectorModGrid_SetTileEntity_GeoOssuary
    {
        public static void Postfix(XUiC_DewCollectorModGrid __instance, TileEntityCollector te)
        {
            bool geo = GeoOssuary.Is(te);
            for (int i = 0; i < __instance.itemControllers.Length; i++)
            {
                XUiController c = __instance.itemControllers[i];
                // The grid is shared by all collectors, so for any other collector every slot is
                // made visible again.
                c.ViewComponent.IsVisible = !geo || i < GeoOssuary.VisibleModSlots;
                if (c is XUiC_RequiredItemStack req)
                {
                    // -1 restores the default stack count for other collectors. The allowed
                    // classes and RequiredItemOnly are set only for the geo ossuary.
                    req.OverrideStackCount = geo ? 1 : -1;
                    if (geo)
                    {
                        req.SetAllowedItemClasses(GeoOssuary.ResourceClasses);
                        req.RequiredItemOnly = true;
                    }
                }
            }
        }
    }

    // ванильный Update снова показывает ячейки - прячу их после ванили
    [HarmonyPatch(typeof(XUiC_ItemStackGrid), "Update")]
    public static class Patch_XUiC_ItemStackGrid_Update_GeoOssuary
    {
        public static void Postfix(XUiC_ItemStackGrid __instance)
        {
            if (__instance is XUiC_DewCollectorModGrid g)
            {
                // Vanilla Update makes the slots visible again on each update, so the extra sample
                // slots are hidden again after it every time.
                if (!GeoOssuary.Is(g.tileEntity)) { return; }
                for (int i = GeoOssuary.VisibleModSlots; i < g.itemControllers.Length; i++)
                {
                    g.itemControllers[i].ViewComponent.IsVisible = false;
                }
                return;
            }
            // The fuel grid of the geo ossuary gets the same slot rules, but only in Normal fuel
            // behavior.
            if (__instance is XUiC_CollectorFuelGrid f && f.fuelBehavior == XUiC_CollectorFuelGrid.FuelBehavior.Normal
                && GeoOssuary.Is(f.tileEntity))
            {
                GeoOssuaryFuelGrid.Apply(f);
            }
        }
    }

    /// <summary>
    /// Applies the same fuel-slot rules after XUiC_VariableHeightGrid.Update, using the same
    /// checks.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_VariableHeightGrid), "Update")]
    public static class Patch_XUiC_VariableHeightGrid_Update_GeoOssuary
    {
        public static void Postfix(XUiC_VariableHeightGrid __instance)
        {
            if (__instance is XUiC_CollectorFuelGrid f && f.fuelBehavior == XUiC_CollectorFuelGrid.FuelBehavior.Normal
                && GeoOssuary.Is(f.tileEntity))
            {
                GeoOssuaryFuelGrid.Apply(f);
            }
        }
    }

    // заголовок сетки образцов в окне коллектора
    [HarmonyPatch(typeof(XUiC_DewCollectorModGrid), "OnOpen")]
    public static class Patch_XUiC_DewCollectorModGrid_OnOpen_GeoOssuaryHeader
    {
        public static void Postfix(XUiC_DewCollectorModGrid __instance)
        {
            XUiController window = __instance;
            // Walks up the parents to the nearest XUiV_Window, or to the root if there is none,
            // and searches for the header from there.
            while (window.Parent != null && !(window.ViewComponent is XUiV_Window))
            {
                window = window.Parent;
            }
            XUiV_Label header = FindHeader(window);
            if (header != null)
            {
                // The header is set both ways, so a window first shown for the geo ossuary gets
                // the vanilla title back for a normal collector.
                header.Text = Localization.Get(GeoOssuary.Is(__instance.tileEntity) ? "necroGeoOssuarySamples" : "xuiTools");
            }
        }

        static XUiV_Label FindHeader(XUiController _c)
        {
            // Either title is accepted, so the header is still found after it was renamed. The
            // search is depth-first and returns the first match.
            if (_c.ViewComponent is XUiV_Label label
                && (label.Text == Localization.Get("xuiTools") || label.Text == Localization.Get("necroGeoOssuarySamples")))
            {
                return label;
            }
            foreach (XUiController child in _c.Children)
            {
                XUiV_Label found = FindHeader(child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    // выход без ресурса в своей ячейке образца не работает
    [HarmonyPatch(typeof(TileEntityCollector), "isDisabled")]
    public static class Patch_TileEntityCollector_isDisabled_GeoOssuary
    {
        public static void Postfix(TileEntityCollector __instance, BlockCollector.OutputType _outputType, ref bool __result)
        {
            // This only turns enabled outputs off; an output vanilla already disabled stays
            // disabled.
            if (__result || !GeoOssuary.Is(__instance))
            {
                return;
            }
            if (GeoOssuary.ResourceIn(__instance, GeoOssuary.ModSlotOf(_outputType)) == null)
            {
                __result = true;
            }
        }
    }

    // выход выдаёт полный стак ресурса из своей ячейки образца
    [HarmonyPatch(typeof(TileEntityCollector), "newItem")]
    public static class Patch_TileEntityCollector_newItem_GeoOssuary
    {
        public static void Postfix(TileEntityCollector __instance, BlockCollector.OutputType outputType, ref ItemStack __result)
        {
            // When vanilla produces nothing, no resource is produced either.
            if (__result == null || !GeoOssuary.Is(__instance))
            {
                return;
            }
            ItemClass ic = GeoOssuary.ResourceIn(__instance, GeoOssuary.ModSlotOf(outputType));
            if (ic == null)
            {
                Debug.LogWarning("[NecromancerTome] GeoOssuary: " + outputType.Name + " сработал без ресурса в ячейке модификации");
                return;
            }
            // Vanilla's item is discarded, and the output becomes the slot's resource at its full
            // MaxCount.
            __result = new ItemStack(new ItemValue(ic.Id, false), ic.MaxCount);
            Debug.Log("[NecromancerTome] GeoOssuary: " + outputType.Name + " -> " + ic.Name + " x" + ic.MaxCount
                + " в " + __instance.ToWorldPos());
        }
    }

    // материалам своей модели ставится шейдер ванильного коллектора росы, теги и слои копируются с него
    [HarmonyPatch(typeof(BlockShapeModelEntity), "getPrefab")]
    public static class Patch_BlockShapeModelEntity_getPrefab_GeoOssuaryShader
    {
        /// <summary>
        /// The vanilla dew collector prefab is the source of the shader and of the tags and layers.
        /// </summary>
        const string VanillaModel = "@:Entities/Furniture/collectorDewPrefab.prefab";
        static readonly HashSet<string> models = new HashSet<string> { "necroWardPrefab" };
        /// <summary>
        /// The name is added to done before the shader lookup, so each model is handled once, and a
        /// failed lookup is not retried.
        /// </summary>
        static readonly HashSet<string> done = new HashSet<string>();

        public static void Postfix(Transform __result)
        {
            if (__result == null || !models.Contains(__result.name) || !done.Add(__result.name))
            {
                return;
            }
            Transform vanilla = DataLoader.LoadAsset<Transform>(VanillaModel, false);
            Renderer vanillaRenderer = vanilla != null ? vanilla.GetComponentInChildren<Renderer>(true) : null;
            Shader shader = vanillaRenderer != null && vanillaRenderer.sharedMaterial != null ? vanillaRenderer.sharedMaterial.shader : null;
            if (shader == null)
            {
                Debug.LogWarning("[NecromancerTome] GeoOssuary: шейдер коллектора росы не найден - остаётся запасной");
                return;
            }
            int changed = 0;
            foreach (Renderer r in __result.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    // Shared materials are edited, so the change affects every instance of the
                    // model. Only materials whose shader differs are counted.
                    if (m != null && m.shader != shader)
                    {
                        m.shader = shader;
                        m.enableInstancing = true;
                        changed++;
                    }
                }
            }
            Debug.Log("[NecromancerTome] GeoOssuary: материалам модели (" + changed + ") поставлен шейдер '" + shader.name + "'");
            CopyTags(vanilla, __result);
        }

        static void CopyTags(Transform vanilla, Transform ours)
        {
            // Transforms are matched by name, and both roots are keyed as "<root>". When names
            // repeat, the last one found wins.
            Dictionary<string, Transform> byName = new Dictionary<string, Transform>();
            foreach (Transform t in vanilla.GetComponentsInChildren<Transform>(true))
            {
                byName[t == vanilla ? "<root>" : t.name] = t;
            }
            foreach (Transform t in ours.GetComponentsInChildren<Transform>(true))
            {
                // Only transforms whose name exists in the vanilla model and whose tag or layer
                // differs are changed.
                if (byName.TryGetValue(t == ours ? "<root>" : t.name, out Transform src)
                    && (t.tag != src.tag || t.gameObject.layer != src.gameObject.layer))
                {
                    Debug.Log("[NecromancerTome] GeoOssuary: '" + t.name + "' тег " + t.tag + " -> " + src.tag
                        + ", слой " + t.gameObject.layer + " -> " + src.gameObject.layer);
                    t.tag = src.tag;
                    t.gameObject.layer = src.gameObject.layer;
                }
            }
        }
    }

    // видимость ячеек топлива у коллекторов: у геостойки видна только первая, предпросмотр в остальных скрыт
    public static class GeoOssuaryFuelGrid
    {
        public static void Apply(XUiC_CollectorFuelGrid _grid)
        {
            // Does nothing for a null grid or tile entity, or for any fuel behavior other than
            // Normal.
            if (_grid?.tileEntity == null || _grid.fuelBehavior != XUiC_CollectorFuelGrid.FuelBehavior.Normal)
            {
                return;
            }
            if (!(_grid.tileEntity.blockValue.Block is BlockCollector))
            {
                return;
            }
            bool geo = GeoOssuary.Is(_grid.tileEntity);
            int fuelSlotCount = _grid.tileEntity.FuelGridLength;
            for (int i = 0; i < _grid.itemControllers.Length; i++)
            {
                // For example, a geo ossuary with FuelGridLength 3 shows slot 0 and hides slots 1
                // and 2. Slots past FuelGridLength are hidden for the geo ossuary.
                bool show = i < fuelSlotCount && (!geo || i < GeoOssuary.VisibleFuelSlots);
                // For other collectors only slots within FuelGridLength are touched, and any extra
                // slots are left as they are.
                if (_grid.itemControllers[i].ViewComponent.IsVisible != show && (geo || i < fuelSlotCount))
                {
                    _grid.itemControllers[i].ViewComponent.IsVisible = show;
                }
                // The geo ossuary's preview sprites for hidden fuel slots are turned off so they
                // do not show through.
                if (_grid.previewSprites != null && i < _grid.previewSprites.Length && _grid.previewSprites[i] != null
                    && geo && i >= GeoOssuary.VisibleFuelSlots)
                {
                    _grid.previewSprites[i].IsVisible = false;
                }
            }
        }
    }

    /// <summary>
    /// Applies the fuel-slot rules when the grid is bound to a tile entity.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_CollectorFuelGrid), "SetTileEntity")]
    public static class Patch_XUiC_CollectorFuelGrid_SetTileEntity_GeoOssuary
    {
        public static void Postfix(XUiC_CollectorFuelGrid __instance)
        {
            GeoOssuaryFuelGrid.Apply(__instance);
        }
    }

    /// <summary>
    /// Applies the rules again whenever the tile entity changes, since a change can make hidden
    /// slots visible again.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_CollectorFuelGrid), "OnTileEntityChanged")]
    public static class Patch_XUiC_CollectorFuelGrid_OnTileEntityChanged_GeoOssuary
    {
        public static void Postfix(XUiC_CollectorFuelGrid __instance)
        {
            GeoOssuaryFuelGrid.Apply(__instance);
        }
    }

    // топливо геостойки кладётся только в первую ячейку
    [HarmonyPatch(typeof(XUiC_CollectorFuelGrid), "TryAddFuel")]
    public static class Patch_XUiC_CollectorFuelGrid_TryAddFuel_GeoOssuary
    {
        public static bool Prefix(XUiC_CollectorFuelGrid __instance, ItemClass newItemClass, ItemStack newItemStack,
            ref bool __result)
        {
            // Any other block or fuel behavior keeps vanilla fuel placement.
            if (__instance.fuelBehavior != XUiC_CollectorFuelGrid.FuelBehavior.Normal
                || !GeoOssuary.Is(__instance.tileEntity))
            {
                return true;
            }
            // An item that is not a fuel for this block is not moved, so the result is false
            // unless its stack is already empty.
            if (Array.IndexOf(__instance.tileEntity.GetFuelTypes(), newItemClass.Name) >= 0)
            {
                XUiC_ItemStack fuelSlot = __instance.itemControllers[0];
                if (fuelSlot.ItemStack.IsEmpty())
                {
                    // An empty slot takes a copy of the whole stack, and the source count is set
                    // to zero.
                    fuelSlot.ItemStack = newItemStack.Clone();
                    newItemStack.count = 0;
                }
                else
                {
                    // An occupied slot takes only what StackTransferCount allows, and the
                    // remainder stays in the source stack.
                    int moved = fuelSlot.ItemStack.StackTransferCount(newItemStack);
                    fuelSlot.ItemStack.count += moved;
                    newItemStack.count -= moved;
                }
                // Writes the UI slots back to the tile entity so the fuel change is stored.
                __instance.UpdateBackend(__instance.getUISlots());
            }
            // True only when everything was moved. Returning false skips vanilla, so fuel never
            // spills into the hidden slots.
            __result = newItemStack.count == 0;
            return false;
        }
    }

    // расход топлива геостойки: при камне крови ничего не тратится, иначе первая сфера крови теряет заряд и исчезает, когда он выработан
    [HarmonyPatch(typeof(TileEntityCollector), "removeFuel")]
    public static class Patch_TileEntityCollector_removeFuel_GeoOssuary
    {
        /// <summary>
        /// The number of use-times a sphere loses each time fuel is consumed.
        /// </summary>
        public const int ChargePerStack = 50;

        public static bool Prefix(TileEntityCollector __instance)
        {
            if (!GeoOssuary.Is(__instance))
            {
                return true;
            }
            ItemStack[] fuel = __instance.FuelSlots;
            // A blood stone in any fuel slot stops all fuel use.
            for (int i = 0; i < fuel.Length; i++)
            {
                ItemStack s = fuel[i];
                if (s != null && !s.IsEmpty() && s.itemValue.ItemClass != null
                    && s.itemValue.ItemClass.Name == "resourceBloodStone")
                {
                    return false;
                }
            }
            // Only the first blood sphere is drained. For example, with MaxUseTimes 200, UseTimes
            // goes 50, 100, 150, 200, and the sphere disappears on the fourth use.
            for (int i = 0; i < fuel.Length; i++)
            {
                ItemStack s = fuel[i];
                if (s == null || s.IsEmpty() || s.itemValue.ItemClass == null
                    || s.itemValue.ItemClass.Name != "resourceBloodSphere")
                {
                    continue;
                }
                int max = s.itemValue.MaxUseTimes;
                // A sphere whose maximum is zero or less is removed at once on its first use.
                if (max <= 0)
                {
                    fuel[i] = ItemStack.Empty;
                    Debug.LogWarning("[NecromancerTome] GeoOssuary: у сферы MaxUseTimes 0 - списана целиком");
                    return false;
                }
                s.itemValue.UseTimes += ChargePerStack;
                if (s.itemValue.UseTimes >= max)
                {
                    fuel[i] = ItemStack.Empty;
                    Debug.Log("[NecromancerTome] GeoOssuary: сфера в ячейке " + i + " выработана и исчезла");
                }
                return false;
            }
            // With no sphere or stone present, vanilla is still skipped, so other fuel items are
            // never consumed.
            return false;
        }
    }

    // у геостойки HandleSkyCheck всегда false
    [HarmonyPatch(typeof(TileEntityCollector), "HandleSkyCheck")]
    public static class Patch_TileEntityCollector_HandleSkyCheck_GeoOssuary
    {
        public static void Postfix(TileEntityCollector __instance, ref bool __result)
        {
            // Only a true result is overridden, so the geo ossuary never reports open sky.
            if (__result && GeoOssuary.Is(__instance))
            {
                __result = false;
            }
        }
    }

    // предметы из скрытых ячеек образцов и топлива переносятся в хранилище (на сервере)
    [HarmonyPatch(typeof(TileEntityCollector), "UpdateTick")]
    public static class Patch_TileEntityCollector_UpdateTick_GeoOssuaryMigrate
    {
        public static void Postfix(TileEntityCollector __instance)
        {
            // Runs only on the server and only for the geo ossuary.
            if (!GeoOssuary.Is(__instance) || !SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
            {
                return;
            }
            // The non-short-circuit | makes both moves run even when the first one reports a
            // change.
            bool changed = Move(__instance, __instance.ModSlots, GeoOssuary.VisibleModSlots, "образца") | Move(__instance, __instance.FuelSlots, GeoOssuary.VisibleFuelSlots, "топлива");
            if (changed)
            {
                __instance.SetModified();
            }
        }

        static bool Move(TileEntityCollector _te, ItemStack[] _from, int _keep, string _what)
        {
            bool any = false;
            // Items go into the collector's own storage slots.
            ItemStack[] dst = _te.Items;
            for (int i = _keep; i < _from.Length; i++)
            {
                if (_from[i] == null || _from[i].IsEmpty())
                {
                    continue;
                }
                // Each item takes the first empty storage slot. When storage is full, moving stops
                // and the rest waits for a later tick.
                int free = Array.FindIndex(dst, s => s == null || s.IsEmpty());
                if (free < 0)
                {
                    return any;
                }
                dst[free] = _from[i].Clone();
                // The source slot is cleared with a copy of the empty stack.
                _from[i] = ItemStack.Empty.Clone();
                any = true;
                // Slot numbers in the log are counted from one.
                Debug.Log("[NecromancerTome] GeoOssuary: " + dst[free].itemValue.ItemClass?.Name
                    + " x" + dst[free].count + " из ячейки " + _what + " " + (i + 1) + " -> хранилище " + (free + 1)
                    + " в " + _te.ToWorldPos());
            }
            return any;
        }
    }
}
