/*
 * Links an item grid to a cinerarium tile entity so its first slot mirrors whether the urn holds a
 * skull. Open stores the urn in a static field before opening the window, OnOpen limits slots to
 * the skull item and seeds slot 0 from the urn, UpdateBackend writes changes back, and closing
 * clears the field.
 */
using System; using System.Collections.Generic; using UnityEngine;
namespace NecromancerTome
{
public class XUiC_NecroCinerariumSkullGrid : XUiC_ItemStackGrid
{
  public const string WindowGroup = "necroCinerariumTrunk";
  public static TEFeatureCinerarium Urn;
  public override void UpdateBackend(ItemStack[] stackList)
  {
    base.UpdateBackend(stackList);
    // Only slot 0 counts; a null or empty array reports no skull.
    bool hasSkull = stackList != null && stackList.Length > 0 && stackList[0] != null && !stackList[0].IsEmpty();
    Urn?.SetSkull(hasSkull);
  }
  public static void CloseIfShowing(TEFeatureCinerarium _urn)
  {
    // Requests for any urn other than the bound one are ignored.
    if (Urn == null || Urn != _urn)
      return;
    LocalPlayerUI playerUI = GameManager.Instance?.World?.GetPrimaryPlayer()?.PlayerUI;
    if (playerUI != null && playerUI.windowManager.IsWindowOpen(WindowGroup))
      playerUI.windowManager.Close(WindowGroup);
    Urn = null;
  }
  public static void Open(EntityPlayerLocal _player, TEFeatureCinerarium _urn)
  {
    LocalPlayerUI playerUI = _player?.PlayerUI;
    if (playerUI == null || _urn == null)
      return;
    // Set before opening because OnOpen reads it to fill the slots.
    Urn = _urn;
    playerUI.windowManager.Open(WindowGroup, true);
  }
  public override void OnOpen()
  {
    base.OnOpen();
    ItemValue skullItem = ItemClass.GetItem("necroSkull", false);
    for (int index = 0; index < this.itemControllers.Length; ++index)
    {
      if (this.itemControllers[index] is XUiC_RequiredItemStack itemController)
      {
        itemController.SetAllowedItemClassSingle("necroSkull");
        itemController.RequiredItemOnly = true;
        itemController.StackLocation = XUiC_ItemStack.StackLocationTypes.Merge;
      }
    }
    ItemStack[] stackList = new ItemStack[this.itemControllers.Length];
    for (int index = 0; index < stackList.Length; ++index)
      stackList[index] = ItemStack.Empty.Clone();
    // A skull is placed only when the item resolves to a positive type id.
    if (stackList.Length != 0 && Urn != null && Urn.HasSkull && skullItem != null && skullItem.type > 0)
      stackList[0] = new ItemStack(skullItem, 1);
    this.SetStacks(stackList);
  }
  public override void OnClose()
  {
    base.OnClose();
    Urn = null;
  }
}
}
