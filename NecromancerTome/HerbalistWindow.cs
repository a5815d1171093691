/*
 * Two shared static flags: whether the vault window is open, and ScrollFix, which starts on.
 */
using HarmonyLib;
using InControl;
using UnityEngine;

namespace NecromancerTome
{
    public static class HerbalistWindow
    {
        public static bool VaultOpen;     // окно хранилища открыто
        public static bool ScrollFix = true;
    }
}
