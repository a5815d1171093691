/*
 * Harmony postfix on BlockCollector.OnBlockEntityTransformBeforeActivated. For ossuary blocks
 * whose model has a body child, it reuses an existing OssuaryVisual component or adds one, and
 * gives it the block position.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
  [HarmonyPatch(typeof(BlockCollector), nameof(BlockCollector.OnBlockEntityTransformBeforeActivated))]
  public static class Patch_BlockCollector_OnBlockEntityTransformBeforeActivated_OssuaryVisual
  {
    public static void Postfix(Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd)
    {
      if (!GeoOssuary.Is(_blockValue.Block) ||
          (_ebcd?.transform == null) ||
          _ebcd.transform.Find("body") == null) return;

      (_ebcd.transform.GetComponent<OssuaryVisual>() ??
        _ebcd.transform.gameObject.AddComponent<OssuaryVisual>()).Pos = _blockPos;
    }
  }
}
