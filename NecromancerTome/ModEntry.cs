using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Точка входа мода: игра находит этот класс по IModApi и вызывает InitMod при загрузке.
    public class ModEntry : IModApi
    {
        public const string HarmonyId = "com.necromancertome.mod";

        public static ModEntry Instance { get; private set; }

        /// <summary>Папка мода (Mods/NecromancerTome).</summary>
        public string Path { get; private set; }

        /// <summary>Версия мода из ModInfo.xml.</summary>
        public string VersionString { get; private set; }

        public void InitMod(Mod _modInstance)
        {
            Instance = this;
            Path = _modInstance.Path;
            VersionString = _modInstance.Version;
            new Harmony(HarmonyId).PatchAll(Assembly.GetExecutingAssembly());
            // Части, которые больше никто не запускает
            NecroMailbox.Init();
            PetFollowPatch.Init();
            HerbalistSpirit.Init();
            SnakeMode.Init();
            HandPose.Init();
            Debug.Log("[NecromancerTome] ModEntry: версия " + VersionString + " загружена");
        }
    }
}
