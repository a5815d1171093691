// Part of the stand-in for the host game: the game manager, its frame loop, folders and coroutine threads.
using System;
using System.Collections;
using System.Collections.Generic;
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
        GameData.LoadAll();
        MeshDescription.ReloadTextureArrays(false);
        SdtdConsole.Instance.RegisterCommands();
        instance.OpenMainMenu();
        return instance;
    }

    public void OpenMainMenu()
    {
        if (MenuUI == null) MenuUI = LocalPlayerUI.Create(null);
        MenuUI.windowManager.Close(XUiC_MainMenu.ID);
        MenuUI.windowManager.Open(XUiC_MainMenu.ID, true);
    }

    /// <summary>Starts a single-player world with the local player at _pos.</summary>
    public EntityPlayerLocal StartWorld(string _worldName = "Navezgane", string _saveName = "NecroSave")
    {
        return StartWorld(new Vector3(0.5f, World.GroundY + 1, 0.5f), _worldName, _saveName);
    }
    public EntityPlayerLocal StartWorld(Vector3 _playerPos, string _worldName = "Navezgane", string _saveName = "NecroSave")
    {
        if (World != null) Disconnect();
        GameIO.WorldName = _worldName;
        GameIO.SaveName = _saveName;
        Directory.CreateDirectory(GameIO.GetSaveGameDir());
        MenuUI?.windowManager.Close(XUiC_MainMenu.ID);
        World = new World();
        EntityPlayerLocal player = World.CreateLocalPlayer(_playerPos);
        World.Load();
        player.SpawnPos = _playerPos;
        player.PlayerUI.windowManager.Open(XUiC_SpawnSelectionWindow.ID, false);
        Debug.Log("[STAND-IN] world " + _worldName + "/" + _saveName + " started, player " + player.entityId);
        return player;
    }

    /// <summary>Saves and leaves the world, back to the main menu.</summary>
    public void Disconnect()
    {
        if (World == null) return;
        ModEvents.SWorldShuttingDownData data = default;
        ModEvents.WorldShuttingDown.Invoke(ref data);
        World.Save();
        World.Unload();
        World = null;
        IsPaused = false;
        Debug.Log("[STAND-IN] world closed");
        OpenMainMenu();
    }

    public void Pause(bool _pause) { IsPaused = _pause; }

    // --- tooltips: each one shown is kept (and logged) so a user and a test can read it
    public static readonly List<string> Tooltips = new List<string>();
    public static void ShowTooltip(EntityPlayerLocal _player, string _text, bool _playSound = false, bool _pinTooltip = false, float _timeout = 0f)
    {
        ShowTooltip(_player, _text, string.Empty, _playSound ? "ui_tip" : null);
    }
    /// <summary>
    /// The localized text is only recorded and logged. _alt, _sound, _handler, _pinTooltip,
    /// _bIgnoreDuplicate and _timeout are ignored, and nothing appears on screen, unlike the game,
    /// which shows the tooltip on the player's HUD.
    /// </summary>
    public static void ShowTooltip(EntityPlayerLocal _player, string _text, string _alt, string _sound = null, ToolTipEvent _handler = null, bool _pinTooltip = false, bool _bIgnoreDuplicate = false, float _timeout = 0f)
    {
        string text = Localization.Get(_text);
        Tooltips.Add(text);
        Debug.Log("[TOOLTIP] " + text);
    }
    public static void ShowTooltipMP(EntityPlayer _player, string _text, string _alt = "", string _sound = null)
    {
        if (_player is EntityPlayerLocal local) ShowTooltip(local, _text, _alt, _sound);
    }

    /// <summary>Drops an item stack into the world as an item entity.</summary>
    public void ItemDropServer(ItemStack _itemStack, Vector3 _dropPos, Vector3 _randomPosAdd, int _entityId = -1, float _lifetime = 60f, bool _bDropPosIsRelativeToHead = false)
    {
        if (World == null || _itemStack == null || _itemStack.IsEmpty()) return;
        EntityItem e = EntityItem.Create(_itemStack.Clone(), _dropPos + new Vector3(UnityEngine.Random.Range(-1f, 1f) * _randomPosAdd.x, _randomPosAdd.y, UnityEngine.Random.Range(-1f, 1f) * _randomPosAdd.z), _lifetime);
        World.SpawnEntityInWorld(e);
    }
    public readonly LootManager lootManager = new LootManager();
    public static bool IsDedicatedServer;
    public readonly ChunkManager chunkManager = new ChunkManager();
    public ChunkManager.ChunkObserver AddChunkObserver(Vector3 _initialPosition, bool _bBuildVisualMeshAround, int _viewDim, int _entityIdToSendChunksTo) { return chunkManager.AddChunkObserver(_initialPosition, _bBuildVisualMeshAround, _viewDim, _entityIdToSendChunksTo); }
    public void RemoveChunkObserver(ChunkManager.ChunkObserver _observer) { chunkManager.RemoveChunkObserver(_observer); }
    public readonly PersistentPlayerList persistentPlayers = new PersistentPlayerList();

    /// <summary>One frame of the game loop: clocks, mod update event, behaviours, coroutines, world tick.</summary>
    public void RunFrame(float _dt)
    {
        Time.Advance(_dt, IsPaused);
        ModEvents.SUnityUpdateData data = default;
        ModEvents.UnityUpdate.Invoke(ref data);
        // Unity calls Update, LateUpdate and OnGUI on its behaviours by itself. Here this method
        // calls them in a fixed order: Update, then coroutines, then the world tick, then
        // LateUpdate and OnGUI. Each call goes through Guard, so an exception is logged and the
        // rest of the frame still runs. The snapshot taken with ToArray lets a behaviour be
        // created or destroyed during its own tick.
        foreach (Behaviour b in Behaviour.Live.ToArray()) if (b is MonoBehaviour m) Guard(() => m.Tick("Update"));
        Coroutine.StepAll();
        if (World != null && !IsPaused) Guard(() => { World.Tick(_dt); chunkManager.DetermineChunksToLoad(); });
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
}
