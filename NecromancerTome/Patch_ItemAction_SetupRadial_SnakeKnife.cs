/*
 * Replaces the radial menu for two knife items before the game's own setup runs. The thread knife
 * gets two entries: the plain grip at 0 and the thread grip at GripThreadIdx. The plain knife gets
 * four entries: human, snake, mind palace and thread grip. At night entries 1 and 2 show their own
 * icons; by day they show DayIcon and a day label. Both layouts send choices to
 * SnakeMode.OnRadialCommand, which acts on the entry index. Any other item falls through to the
 * original method.
 */
using HarmonyLib;
using GUI_2;
using InControl;

namespace NecromancerTome
{
    [HarmonyPatch(typeof(ItemAction), nameof(ItemAction.SetupRadial))]
    public static class Patch_ItemAction_SetupRadial_SnakeKnife
    {
        /// <summary>
        /// Shown only on entry 2 at night; by day SnakeMode.DayIcon takes its place.
        /// </summary>
        public const string MindPalaceIcon = "ui_game_symbol_book";

        public static bool Prefix(ItemAction __instance, XUiC_Radial _xuiRadialWindow, EntityPlayerLocal _epl)
        {
            // The thread knife gets its own two-entry menu, and its grip entry is preselected
            // (index 3).
            if (CinerariumThreads.IsThreadKnife(__instance.item))
            {
                _xuiRadialWindow.ResetRadialEntries();
                _xuiRadialWindow.CreateRadialEntry(0, "NecromancersKnife",
                    "ItemIconAtlas", string.Empty, Localization.Get("necroKnifeGripNormal"), false);
                _xuiRadialWindow.CreateRadialEntry(SnakeMode.GripThreadIdx, "resourceSewingKit",
                    "ItemIconAtlas", string.Empty, Localization.Get("necroKnifeGripThread"), true);
                _xuiRadialWindow.SetCommonData(UIUtils.GetButtonIconForAction(_epl.playerInput.Reload),
                    SnakeMode.OnRadialCommand, null, SnakeMode.GripThreadIdx, false, null);
                // Returning false skips the original SetupRadial, so its entries do not overwrite
                // these.
                return false;
            }
            // Returning true lets the original SetupRadial build the menu for every other item.
            if (!SnakeMode.IsKnife(__instance.item)) return true;

            _xuiRadialWindow.ResetRadialEntries();
            // Index 0 here is the human entry, but on the thread-knife layout index 0 converts
            // back to the plain knife.
            _xuiRadialWindow.CreateRadialEntry(0, "ui_game_symbol_player",
                "UIAtlas", string.Empty, Localization.Get("necroSnakeModeHuman"), true);
            // By day entries 1 and 2 show a clock and a day label; choosing one still calls Enter,
            // which refuses by day.
            _xuiRadialWindow.CreateRadialEntry(1,
                SnakeMode.IsNight() ? "ui_game_symbol_tracking_snake" : SnakeMode.DayIcon,
                "UIAtlas", string.Empty,
                Localization.Get(SnakeMode.IsNight()
                    ? "necroSnakeModeSnake" : "necroSnakeModeDay"), false);
            _xuiRadialWindow.CreateRadialEntry(2,
                SnakeMode.IsNight() ? MindPalaceIcon : SnakeMode.DayIcon,
                "UIAtlas", string.Empty,
                Localization.Get(SnakeMode.IsNight()
                    ? "necroMindModePalace" : "necroSnakeModeDay"), false);
            _xuiRadialWindow.CreateRadialEntry(SnakeMode.GripThreadIdx, "resourceSewingKit",
                "ItemIconAtlas", string.Empty,
                Localization.Get("necroKnifeGripThread"), false);
            // The preselected index is 0, the human entry, unlike the thread-knife layout.
            _xuiRadialWindow.SetCommonData(UIUtils.GetButtonIconForAction(_epl.playerInput.Reload),
                SnakeMode.OnRadialCommand, null, 0, false, null);
            return false;
        }
    }
}
