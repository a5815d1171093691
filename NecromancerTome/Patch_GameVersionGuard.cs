/*
 * Blocks play on game versions other than the one the mod targets. IsSupported runs Check once and
 * caches the answer. Check accepts major version 3 when the minor number divided by ten equals 4.
 * Each time the main menu opens, the postfix clears the list of unreadable vaults and, if the
 * version is unsupported, shows a window whose only button quits the game. Debug files placed in
 * the mod folder can force the unsupported path or the vault-unread path.
 */
using HarmonyLib;
using System;
using System.IO;
using UnityEngine;

namespace NecromancerTome
{
    // Проверка версии игры: мод собран под 3.4. На другой версии при открытии главного меню
    // показывается окно с одной кнопкой "Выйти".

    public static class GameVersionGuard
    {
        public const int SupportedMajor = 3;
        public const int SupportedMinorTens = 4;    // 3.4.x
        public const string SupportedText = "3.4";

        static bool? supported;
        /// <summary>
        /// The nullable field is filled on the first read, so later reads never re-check the
        /// version or the debug file.
        /// </summary>
        public static bool IsSupported => supported ?? (supported = Check()).Value;

        /// <summary>
        /// Falls back to "?" when the game exposes no version information.
        /// </summary>
        public static string GameVersionText => Constants.cVersionInformation != null ? Constants.cVersionInformation.LongStringNoBuild : "?";

        static bool Check()
        {
            // для тестов: рядом с модом файл FORCE_VERSION_GUARD -> действуем как на новой версии (кнопка выхода)
            if (ForcedByFile())
            {
                Debug.LogWarning("[NecromancerTome] GameVersionGuard: FORCE_VERSION_GUARD file present - acting as if the game version were unsupported");
                return false;
            }

            VersionInformation v = Constants.cVersionInformation;
            // Integer division groups the minor number by tens: a minor of 41 gives 4 and passes,
            // while a minor of 4 gives 0 and fails.
            bool ok = v != null && v.Major == SupportedMajor && v.Minor / 10 == SupportedMinorTens;
            Debug.Log("[NecromancerTome] GameVersionGuard: game " + GameVersionText
                + " (Major " + (v?.Major ?? -1) + ", Minor " + (v?.Minor ?? -1)
                + "), mod built for 3.4 -> " + (ok ? "supported" : "NOT SUPPORTED"));
            return ok;
        }

        // отладочные файлы рядом с модом:
        // FORCE_VERSION_GUARD - несовместимая версия. FORCE_VAULT_UNREAD - чужой ключ хранилища.
        static bool ForcedByFile() => DebugFileExists("FORCE_VERSION_GUARD");
        /// <summary>
        /// Not cached, unlike IsSupported: every read checks the file on disk again.
        /// </summary>
        public static bool ForceVaultUnread => DebugFileExists("FORCE_VAULT_UNREAD");

        /// <summary>
        /// A missing mod path or any exception during the file check counts as the file being
        /// absent.
        /// </summary>
        static bool DebugFileExists(string _name)
        {
            try
            {
                string dir = ModEntry.Instance?.Path;
                return dir != null && File.Exists(Path.Combine(dir, _name));
            }
            catch (Exception)
            {
                return false;
            }
        }

        // окно на ванильных стилях: одна кнопка "Выйти"
        public static void ShowIncompatibleWindow(XUi _xui)
        {
            string mine = ModEntry.Instance != null ? ModEntry.Instance.VersionString : "?";
            // The localized text receives, in order, the mod's version, the supported version and
            // the game's version.
            string body = string.Format(Localization.Get("necroVersionGuardText"), mine, SupportedText, GameVersionText);
            // The callback sets up the box's first button as the confirm button, and pressing it
            // quits the application.
            XUiC_MessageBoxWindowGroup.ShowCustom(_xui, Localization.Get("necroVersionGuardTitle"), body, "", delegate(XUiC_MessageBoxWindowGroup _box)
            {
                _box.Buttons[0].DefaultConfirm("necroVersionGuardQuit", delegate
                {
                    Debug.Log("[NecromancerTome] GameVersionGuard: player pressed Quit");
                    Application.Quit();
                });
            }, false, true);
            Debug.LogWarning("[NecromancerTome] GameVersionGuard: incompatible game version, quit window shown");
        }
    }

    // при открытии главного меню
    [HarmonyPatch(typeof(XUiC_MainMenu), "OnOpen")]
    public static class Patch_XUiC_MainMenu_OnOpen_VersionGuard
    {
        public static void Postfix(XUiC_MainMenu __instance)
        {
            try
            {
                // This runs on every main menu open, before the version check, so vaults marked
                // unreadable are tried again in the next game.
                SpatialVaultPersistence.UnreadableByEntity.Clear();    // нечитаемые хранилища пробуем снова
                if (!GameVersionGuard.IsSupported)
                {
                    GameVersionGuard.ShowIncompatibleWindow(__instance.xui);
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[NecromancerTome] GameVersionGuard: main menu postfix failed: " + e);
            }
        }
    }
}
