/*
 * Harmony patches give beds, water coolers and cardboard boxes a "take" activation on both Block
 * and BlockCompositeTileEntity. For each class three hooks work together.
 * HasBlockActivationCommands is forced true, and GetBlockActivationCommands gets the command
 * appended. An OnBlockActivated prefix intercepts "take" to start the game's timed pickup and skip
 * the original. Blocks are matched by name prefix in IsTargetBlock, and every other command or
 * block falls through unchanged.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace NecromancerTome
{
    // Beds, water coolers and cardboard boxes: add a "take" activation and reuse the vanilla timed pickup.
    public static class BlockPickupPatch
    {
        public const float TakeDelay = 8f;

        /// <summary>
        /// Each prefix is matched at the start of the block name in any letter case, so any name
        /// beginning with one of these is a target, whatever its suffix.
        /// </summary>
        public static readonly string[] TargetPrefixes =
        {
            "bedMadeNoFrame", "bedMessyNoFrame", "bed02", "bunkBed",
            "cntWaterCooler", "cntCardboardBox",
        };

        /// <summary>
        /// A null block or an empty name is never a target.
        /// </summary>
        public static bool IsTargetBlock(BlockValue _blockValue)
        {
            var block = _blockValue.Block;
            if (block == null)
                return false;
            var name = block.GetBlockName();
            if (string.IsNullOrEmpty(name))
                return false;
            for (var i = 0; i < TargetPrefixes.Length; i++)
            {
                if (name.StartsWith(TargetPrefixes[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // Adds the "take" command to the target blocks' activation list.
        public static void AppendTakeCommand(BlockValue _blockValue, ref BlockActivationCommand[] __result)
        {
            if (!IsTargetBlock(_blockValue))
                return;
            // A new list copies the existing commands (or none when null) and "take" goes last, so
            // the incoming array itself is left as it was.
            var list = new List<BlockActivationCommand>(__result ?? Array.Empty<BlockActivationCommand>());
            // This name must match the one HandleTakeActivation checks.
            list.Add(new BlockActivationCommand("take", "hand", true));
            __result = list.ToArray();
        }

        /// <summary>
        /// Returns a Harmony prefix result: true lets the original OnBlockActivated run, and false
        /// skips it with __result set to true.
        /// </summary>
        public static bool HandleTakeActivation(string _commandName, Vector3i _blockPos, BlockValue _blockValue,
            EntityPlayerLocal _player, ref bool __result)
        {
            if (_commandName != "take" || !IsTargetBlock(_blockValue))
                return true;
            UnityEngine.Debug.Log("[NecromancerTome] BlockPickupPatch: take activated on "
                + _blockValue.Block.GetBlockName() + " at " + _blockPos);
            // Pickup uses the game's own timed pickup, waiting TakeDelay seconds.
            Block.TakeItemWithTimer(_blockPos, _blockValue, _player, TakeDelay);
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(Block), nameof(Block.HasBlockActivationCommands))]
        public static class Patch_Block_HasBlockActivationCommands
        {
            /// <summary>
            /// This only ever sets true, so a target block with no commands of its own still offers
            /// the prompt, and other blocks keep the original answer.
            /// </summary>
            public static void Postfix(BlockValue _blockValue, ref bool __result)
            {
                if (IsTargetBlock(_blockValue))
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(Block), nameof(Block.GetBlockActivationCommands))]
        public static class Patch_Block_GetBlockActivationCommands
        {
            public static void Postfix(BlockValue _blockValue, ref BlockActivationCommand[] __result)
            {
                AppendTakeCommand(_blockValue, ref __result);
            }
        }

        /// <summary>
        /// The parameter types select the overload that takes a command name.
        /// </summary>
        [HarmonyPatch(typeof(Block), nameof(Block.OnBlockActivated), typeof(string), typeof(WorldBase), typeof(Vector3i), typeof(BlockValue), typeof(EntityPlayerLocal))]
        public static class Patch_Block_OnBlockActivated
        {
            public static bool Prefix(string _commandName, Vector3i _blockPos, BlockValue _blockValue,
                EntityPlayerLocal _player, ref bool __result)
            {
                return HandleTakeActivation(_commandName, _blockPos, _blockValue, _player, ref __result);
            }
        }

        // Composite blocks handle their own activation, so mirror the block hooks.
        [HarmonyPatch(typeof(BlockCompositeTileEntity), nameof(Block.HasBlockActivationCommands))]
        public static class Patch_Composite_HasBlockActivationCommands
        {
            public static void Postfix(BlockValue _blockValue, ref bool __result)
            {
                if (IsTargetBlock(_blockValue))
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(BlockCompositeTileEntity), nameof(Block.GetBlockActivationCommands))]
        public static class Patch_Composite_GetBlockActivationCommands
        {
            public static void Postfix(BlockValue _blockValue, ref BlockActivationCommand[] __result)
            {
                AppendTakeCommand(_blockValue, ref __result);
            }
        }

        /// <summary>
        /// The composite hooks reuse the same helpers, so both paths behave alike.
        /// </summary>
        [HarmonyPatch(typeof(BlockCompositeTileEntity), nameof(Block.OnBlockActivated), typeof(string), typeof(WorldBase), typeof(Vector3i), typeof(BlockValue), typeof(EntityPlayerLocal))]
        public static class Patch_Composite_OnBlockActivated
        {
            public static bool Prefix(string _commandName, Vector3i _blockPos, BlockValue _blockValue,
                EntityPlayerLocal _player, ref bool __result)
            {
                return HandleTakeActivation(_commandName, _blockPos, _blockValue, _player, ref __result);
            }
        }
    }
}
