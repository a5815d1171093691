/*
 * Lets the player switch a held logist urn between its centre form and its wall form from the
 * block shape radial menu. The SetupBlockShapeData prefix raises the Building flag when the held
 * item is one of the four logist items. While the flag is up, the SetCommonData prefix clears it,
 * adds one entry for the other form and replaces the menu handler with OnBlockMenu. OnBlockMenu
 * swaps the held stack for the chosen form and passes every other command to the game's own shape
 * handler, and the postfix clears the flag once setup ends.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace NecromancerTome {
  // Смена формы урны-логиста (в центре блока или на стене) через радиальное меню блока.
  public static class CinerariumLogistForm {
    /// <summary>
    /// These command indices share the index space with the shape commands that the default branch
    /// of OnBlockMenu forwards.
    /// </summary>
    public const int MenuCenter = 43;
    public const int MenuWall = 44;

    // Имя предмета -> (форма в центре, форма на стене).
    private static readonly Dictionary<string, (string, string)> Pairs = new Dictionary<string, (string, string)> {
      { "necroCinerariumLogist", ("necroCinerariumLogist", "necroCinerariumLogistWall") },
      { "necroCinerariumLogistWall", ("necroCinerariumLogist", "necroCinerariumLogistWall") },
      { "necroCinerariumLogistSkull", ("necroCinerariumLogistSkull", "necroCinerariumLogistWallSkull") },
      { "necroCinerariumLogistWallSkull", ("necroCinerariumLogistSkull", "necroCinerariumLogistWallSkull") }
    };

    public static bool IsLogistItem(ItemClass _item) {
      return _item != null && Pairs.ContainsKey(_item.Name);
    }

    private static void Convert(EntityPlayerLocal _pl, bool _wall) {
      ItemStack _stack = _pl != null ? _pl.inventory?.holdingItemStack : null;
      (string, string) _pair;
      // A null player, an empty hand or a non-logist item leaves the inventory unchanged.
      if (_stack == null || _stack.IsEmpty() || !Pairs.TryGetValue(_stack.itemValue.ItemClass.Name, out _pair)) {
        return;
      }
      string _target = _wall ? _pair.Item2 : _pair.Item1;
      // Already in the chosen form: nothing to swap.
      if (_stack.itemValue.ItemClass.Name == _target) {
        return;
      }
      ItemValue _iv = ItemClass.GetItem(_target, false);
      if (_iv == null || _iv.IsEmpty()) {
        return;
      }
      // The stack count is kept; the item value is the one GetItem returned for the target name.
      _pl.inventory.SetItem(_pl.inventory.holdingItemIdx, new ItemStack(_iv, _stack.count));
    }

    public static void OnBlockMenu(XUiC_Radial _sender, int _commandIndex, XUiC_Radial.RadialContextAbs _context) {
      EntityPlayerLocal _pl = _sender != null ? _sender.xui?.playerUI?.entityPlayer : null;
      switch (_commandIndex) {
        case MenuCenter:
          Convert(_pl, false);
          return;
        case MenuWall:
          Convert(_pl, true);
          return;
        default:
          // Any other command goes to the game's own block shape handler.
          _sender.handleBlockShapeCommand(_sender, _commandIndex, _context);
          return;
      }
    }
  }

  [HarmonyPatch(typeof(XUiC_Radial), "SetupBlockShapeData")]
  public static class Patch_XUiC_Radial_SetupBlockShapeData_LogistForm {
    /// <summary>
    /// Raised only while SetupBlockShapeData runs and read by the SetCommonData prefix.
    /// </summary>
    public static bool Building;

    public static void Prefix(XUiC_Radial __instance) {
      // A null link anywhere in the chain yields null, which IsLogistItem treats as not a logist
      // item.
      Building = CinerariumLogistForm.IsLogistItem(__instance.xui?.playerUI?.entityPlayer?.inventory?.holdingItem);
    }

    public static void Postfix() {
      Building = false;
    }
  }

  [HarmonyPatch(typeof(XUiC_Radial), "SetCommonData")]
  public static class Patch_XUiC_Radial_SetCommonData_LogistForm {
    public static void Prefix(XUiC_Radial __instance, ref XUiC_Radial.CommandHandlerDelegate _commandHandlerFunc) {
      if (!Patch_XUiC_Radial_SetupBlockShapeData_LogistForm.Building) {
        return;
      }
      // Cleared on first use, so only one form entry is added per setup.
      Patch_XUiC_Radial_SetupBlockShapeData_LogistForm.Building = false;
      ItemClass _held = __instance.xui.playerUI.entityPlayer.inventory.holdingItem;
      // A wall form gets the "centre" entry; every other logist item gets the "wall" entry.
      if (_held.Name == "necroCinerariumLogistWall" || _held.Name == "necroCinerariumLogistWallSkull") {
        __instance.CreateRadialEntry(CinerariumLogistForm.MenuCenter, "necroCinerariumLogist", "ItemIconAtlas", "",
          Localization.Get("necroCinerariumLogistFormCenter"), false);
      } else {
        __instance.CreateRadialEntry(CinerariumLogistForm.MenuWall, "necroCinerariumLogistWall", "ItemIconAtlas", "",
          Localization.Get("necroCinerariumLogistFormWall"), false);
      }
      // Because the parameter is passed by ref, the menu uses OnBlockMenu instead of the handler
      // it was given.
      _commandHandlerFunc = CinerariumLogistForm.OnBlockMenu;
    }
  }
}
