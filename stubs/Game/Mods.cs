// Part of the stand-in for the host game: mods, their loader and the events they subscribe to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
    public string Name;
    public string DisplayName;
    public string Version;
    /// <summary>The mod's folder.</summary>
    public string Path;
    public Assembly Assembly;
}

/// <summary>Finds Mods/&lt;name&gt;/ModInfo.xml, loads each mod's dll and calls InitMod on its IModApi classes.</summary>
public static class ModManager
{
    public static readonly List<Mod> Mods = new List<Mod>();

    public static List<Mod> LoadMods(string _modsDir)
    {
        List<Mod> loaded = new List<Mod>();
        if (!Directory.Exists(_modsDir)) return loaded;
        foreach (string dir in Directory.GetDirectories(_modsDir).OrderBy(d => d, StringComparer.Ordinal))
        {
            string info = System.IO.Path.Combine(dir, "ModInfo.xml");
            if (!File.Exists(info)) continue;
            Mod mod = ReadInfo(info);
            mod.Path = dir;
            if (Mods.Any(m => m.Name == mod.Name)) continue;
            foreach (string dll in Directory.GetFiles(dir, "*.dll"))
            {
                Assembly asm = Load(dll);
                if (!asm.GetTypes().Any(t => typeof(IModApi).IsAssignableFrom(t))) continue;
                mod.Assembly = asm;
                foreach (Type t in asm.GetTypes().Where(t => typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    UnityEngine.Debug.Log("[MODS] Initializing mod " + mod.Name + " (" + t.FullName + ")");
                    ((IModApi)Activator.CreateInstance(t)).InitMod(mod);
                }
            }
            Mods.Add(mod);
            loaded.Add(mod);
        }
        return loaded;
    }

    private static Mod ReadInfo(string _file)
    {
        XElement root = XDocument.Load(_file).Root;
        string Value(string _n) => root.Descendants(_n).FirstOrDefault()?.Attribute("value")?.Value;
        return new Mod { Name = Value("Name"), DisplayName = Value("DisplayName") ?? Value("Name"), Version = Value("Version") };
    }

    private static Assembly Load(string _dll)
    {
        // An assembly already loaded under the same name (e.g. referenced by a test) is the mod's.
        string name = AssemblyName.GetAssemblyName(_dll).Name;
        Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
        return asm ?? Assembly.LoadFrom(_dll);
    }

    public static IEnumerable<Assembly> Assemblies { get { return Mods.Where(m => m.Assembly != null).Select(m => m.Assembly); } }
}

public static class ModEvents
{
    public struct SUnityUpdateData { }
    public struct SWorldShuttingDownData { }

    public delegate void ModEventHandlerDelegate<T>(ref T _data) where T : struct;

    public class ModEvent<T> where T : struct
    {
        private readonly List<ModEventHandlerDelegate<T>> handlers = new List<ModEventHandlerDelegate<T>>();
        public void RegisterHandler(ModEventHandlerDelegate<T> _h) { handlers.Add(_h); }
        public void UnregisterHandler(ModEventHandlerDelegate<T> _h) { handlers.Remove(_h); }
        public void Invoke(ref T _data)
        {
            foreach (ModEventHandlerDelegate<T> h in handlers.ToArray())
            {
                try { h(ref _data); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }
    }

    public static readonly ModEvent<SUnityUpdateData> UnityUpdate = new ModEvent<SUnityUpdateData>();
    public static readonly ModEvent<SWorldShuttingDownData> WorldShuttingDown = new ModEvent<SWorldShuttingDownData>();
}
