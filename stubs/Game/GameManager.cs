// Part of the stand-in for the host game: the game manager, its frame loop, folders and coroutine threads.
using System;
using System.Collections;
using System.IO;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    private static GameManager instance;
    public static GameManager Instance { get { return instance; } }

    public World World;
    public bool IsPaused { get; private set; }
    /// <summary>The local player's UI while the main menu (no world) is shown.</summary>
    public LocalPlayerUI MenuUI;

    /// <summary>Starts the stand-in game: folders, data, the mods in _modsDir, then the main menu.</summary>
    public static GameManager StartGame(string _userDataDir, string _modsDir)
    {
        if (instance != null) return instance;
        GameIO.UserDataDir = _userDataDir;
        Directory.CreateDirectory(_userDataDir);
        instance = new GameObject("GameManager").AddComponent<GameManager>();
        ModManager.LoadMods(_modsDir);
        SdtdConsole.Instance.RegisterCommands();
        instance.OpenMainMenu();
        return instance;
    }

    public void OpenMainMenu()
    {
        if (MenuUI == null) MenuUI = LocalPlayerUI.Create(null);
    }

    /// <summary>Starts a single-player world with the local player at _pos.</summary>
    public EntityPlayerLocal StartWorld(string _worldName = "Navezgane", string _saveName = "NecroSave")
    {
        if (World != null) Disconnect();
        GameIO.WorldName = _worldName;
        GameIO.SaveName = _saveName;
        Directory.CreateDirectory(GameIO.GetSaveGameDir());
        World = new World();
        EntityPlayerLocal player = World.CreateLocalPlayer();
        Debug.Log("[STAND-IN] world " + _worldName + "/" + _saveName + " started, player " + player.entityId);
        return player;
    }

    /// <summary>Saves and leaves the world, back to the main menu.</summary>
    public void Disconnect()
    {
        if (World == null) return;
        ModEvents.SWorldShuttingDownData data = default;
        ModEvents.WorldShuttingDown.Invoke(ref data);
        World.Unload();
        World = null;
        IsPaused = false;
        Debug.Log("[STAND-IN] world closed");
        OpenMainMenu();
    }

    public void Pause(bool _pause) { IsPaused = _pause; }
    public bool IsEditMode() { return false; }

    /// <summary>One frame of the game loop: clocks, mod update event, behaviours, coroutines, world tick.</summary>
    public void RunFrame(float _dt)
    {
        Time.Advance(_dt, IsPaused);
        ModEvents.SUnityUpdateData data = default;
        ModEvents.UnityUpdate.Invoke(ref data);
        foreach (Behaviour b in Behaviour.Live.ToArray()) if (b is MonoBehaviour m) Guard(() => m.Tick("Update"));
        Coroutine.StepAll();
        if (World != null && !IsPaused) Guard(() => World.Tick(_dt));
        foreach (Behaviour b in Behaviour.Live.ToArray()) if (b is MonoBehaviour m) Guard(() => m.Tick("LateUpdate"));
        foreach (Behaviour b in Behaviour.Live.ToArray()) if (b is MonoBehaviour m) Guard(() => m.Tick("OnGUI"));
    }

    /// <summary>Runs frames of _dt seconds until _seconds of game time have passed.</summary>
    public void RunFor(float _seconds, float _dt = 0.05f)
    {
        for (float t = 0f; t < _seconds - 1e-4f; t += _dt) RunFrame(_dt);
    }

    private static void Guard(Action _a)
    {
        try { _a(); }
        catch (Exception e) { Debug.LogException(e); }
    }
}

public static class ThreadManager
{
    public static Coroutine StartCoroutine(IEnumerator _routine) { return Coroutine.Start(_routine, null); }
    public static void StopCoroutine(Coroutine _c) { _c?.Stop(); }
    public static bool IsMainThread() { return true; }
    public static int RunningCoroutines { get { return Coroutine.Running.Count; } }
}

public static class GameIO
{
    public static string UserDataDir = Path.Combine(Path.GetTempPath(), "NecroGame");
    public static string WorldName = "Navezgane";
    public static string SaveName = "NecroSave";

    public static string GetUserGameDataDir() { return UserDataDir; }
    public static string GetSaveGameRootDir() { return Path.Combine(UserDataDir, "Saves"); }
    public static string GetSaveGameDir() { return Path.Combine(GetSaveGameRootDir(), WorldName, SaveName); }
    public static string GetGameDir(string _sub) { return Path.Combine(AppContext.BaseDirectory, _sub); }
}
