// Part of the stand-in for the host game: the player's UI and its windows.
using System.Collections.Generic;

public class LocalPlayerUI
{
    public static readonly List<LocalPlayerUI> PlayerUIs = new List<LocalPlayerUI>();
    public EntityPlayerLocal entityPlayer;
    public XUi xui;

    internal static LocalPlayerUI Create(EntityPlayerLocal _player)
    {
        LocalPlayerUI ui = new LocalPlayerUI { entityPlayer = _player };
        ui.xui = new XUi { playerUI = ui };
        PlayerUIs.Add(ui);
        return ui;
    }
    public static LocalPlayerUI GetUIForPrimaryPlayer() { return PlayerUIs.Count > 0 ? PlayerUIs[PlayerUIs.Count - 1] : null; }
    public static LocalPlayerUI GetUIForPlayer(EntityPlayerLocal _p) { return PlayerUIs.Find(u => u.entityPlayer == _p); }
}

public class XUi
{
    public LocalPlayerUI playerUI;
    public readonly List<XUiController> Windows = new List<XUiController>();
    public T GetWindowByType<T>() where T : XUiController
    {
        foreach (XUiController c in Windows) if (c is T t) return t;
        return null;
    }
}

public class XUiController
{
    public XUi xui;
    public bool IsOpen;
}

public enum SpawnMethod { Invalid, NewPlayer, Respawn, OnBedRoll, NearBackpack }

public class XUiC_SpawnSelectionWindow : XUiController
{
    public SpawnMethod Pressed = SpawnMethod.Invalid;
    public void SpawnButtonPressed(SpawnMethod _method, int _spawnPointIdx) { Pressed = _method; IsOpen = false; }
}
