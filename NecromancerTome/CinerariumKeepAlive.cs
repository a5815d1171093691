/*
 * Keeps the areas around placed urns loaded on the server by adding a chunk observer for each
 * 64-block grid cell that holds at least one urn. A Harmony postfix on World.OnUpdateTick calls
 * Tick on every world tick, but Tick does real work only once every SyncSeconds. Each sync
 * rebuilds the set of occupied cells from CinerariumRegistry, removes observers whose cell is
 * empty or whose size no longer matches ViewDim, and adds observers for new cells. The
 * necrournkeep command changes Enabled or ViewDim and forces an immediate sync through SyncNow.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome {
  // Держит области с урнами загруженными на сервере, чтобы урны работали, пока рядом никого нет.
  [HarmonyPatch(typeof(World), nameof(World.OnUpdateTick))]
  public static class Patch_World_OnUpdateTick_CinerariumKeepAlive {
    public static void Postfix() {
      CinerariumKeepAlive.Tick();
    }
  }

  // Один наблюдатель на клетку с урнами; раз в несколько секунд сверяется с реестром урн.
  public static class CinerariumKeepAlive {
    public const int CellSize = 64;
    private const float SyncSeconds = 10f;

    /// <summary>
    /// When false, Tick collects no cells, so every observer is removed on the next sync.
    /// </summary>
    public static bool Enabled = true;
    /// <summary>
    /// Observer view dimension; changing it makes the next sync remove every existing observer and
    /// add a new one with the new size.
    /// </summary>
    public static int ViewDim = 1;

    /// <summary>
    /// Keyed by grid cell; holds only the observers this class added.
    /// </summary>
    private static readonly Dictionary<Vector2i, ChunkManager.ChunkObserver> _observers =
      new Dictionary<Vector2i, ChunkManager.ChunkObserver>();
    /// <summary>
    /// The world the stored observers belong to.
    /// </summary>
    private static World _world;
    private static float _nextSync;

    public static int Count {
      get { return _observers.Count; }
    }

    public static void Tick() {
      if (Time.time < _nextSync) {
        return;
      }
      _nextSync = Time.time + SyncSeconds;
      GameManager _gm = GameManager.Instance;
      World _w = _gm?.World;
      // On a world change the entries are dropped without calling RemoveChunkObserver.
      if (_w != _world) {
        _observers.Clear();
        _world = _w;
      }
      // On a client, or with no world, Tick stops after the reset, so observers are only created
      // on the server.
      if (_w == null || !SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer) {
        return;
      }
      // Сумма высот и число урн в каждой клетке.
      Dictionary<Vector2i, (int, int)> _cells = new Dictionary<Vector2i, (int, int)>();
      if (Enabled) {
        foreach (Vector3i _pos in CinerariumRegistry.All()) {
          // Floor division puts negative coordinates in the right cell: x = -1 gives cell -1 and x
          // = 130 gives cell 2; z becomes the cell's y.
          Vector2i _cell = new Vector2i(
            Mathf.FloorToInt(_pos.x / (float)CellSize), Mathf.FloorToInt(_pos.z / (float)CellSize));
          (int, int) _acc;
          _cells.TryGetValue(_cell, out _acc);
          // A missing cell reads as (0, 0), so the first urn starts the height sum at its y with a
          // count of 1.
          _cells[_cell] = (_acc.Item1 + _pos.y, _acc.Item2 + 1);
        }
      }
      // Removals are collected first because the dictionary cannot change while it is being
      // enumerated.
      List<Vector2i> _gone = null;
      foreach (KeyValuePair<Vector2i, ChunkManager.ChunkObserver> _o in _observers) {
        if (!_cells.ContainsKey(_o.Key) || _o.Value.viewDim != ViewDim) {
          if (_gone == null) {
            _gone = new List<Vector2i>();
          }
          _gone.Add(_o.Key);
        }
      }
      if (_gone != null) {
        foreach (Vector2i _cell in _gone) {
          _gm.RemoveChunkObserver(_observers[_cell]);
          _observers.Remove(_cell);
          Debug.Log("[NecromancerTome] CinerariumKeepAlive: группа урн " + _cell
            + " - наблюдатель снят, всего " + _observers.Count);
        }
      }
      foreach (KeyValuePair<Vector2i, (int, int)> _c in _cells) {
        if (!_observers.ContainsKey(_c.Key)) {
          // The centre is the middle of the cell horizontally and the average urn height
          // vertically: cell (2, -1) with urns at y 40 and 60 gives (160, 50, -32).
          Vector3 _center = new Vector3(
            (_c.Key.x + 0.5f) * CellSize,
            (float)_c.Value.Item1 / _c.Value.Item2,
            (_c.Key.y + 0.5f) * CellSize);
          _observers[_c.Key] = _gm.AddChunkObserver(_center, false, ViewDim, -1);
          Debug.Log("[NecromancerTome] CinerariumKeepAlive: группа урн " + _c.Key
            + " (" + _c.Value.Item2 + " шт.) - наблюдатель в " + _center + ", всего " + _observers.Count);
        }
      }
    }

    public static void SyncNow() {
      // Zeroing the timer lets the time check in Tick pass at once.
      _nextSync = 0f;
      Tick();
    }
  }

  public class ConsoleCmdNecroUrnKeep : ConsoleCmdAbstract {
    public override bool IsExecuteOnClient {
      get { return false; }
    }

    public override bool AllowedInMainMenu {
      get { return false; }
    }

    public override string[] getCommands() {
      return new string[] { "necrournkeep" };
    }

    public override string getDescription() {
      return "Necromancer's Tome: keep urn areas loaded so urns work while you are away - switch.";
    }

    public override string getHelp() {
      return "necrournkeep          - status\n"
        + "necrournkeep on|off   - off: urns stop when you are far (areas unload), as before\n"
        + "necrournkeep dim <n>  - observer size: (n+2) chunks each way around a 64-block group (default 1)";
    }

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) {
      SdtdConsole _console = SingletonMonoBehaviour<SdtdConsole>.Instance;
      int _dim;
      // "on" or "off" switches; "dim" accepts 0 to 6; anything else changes nothing and only
      // prints the status.
      if (_params.Count >= 1 && (_params[0] == "on" || _params[0] == "off")) {
        CinerariumKeepAlive.Enabled = _params[0] == "on";
      } else if (_params.Count >= 2 && _params[0] == "dim" && int.TryParse(_params[1], out _dim)
        && _dim >= 0 && _dim <= 6) {
        CinerariumKeepAlive.ViewDim = _dim;
      }
      // Syncs even for a plain status query, so the printed observer count is current.
      CinerariumKeepAlive.SyncNow();
      _console.Output("necrournkeep: " + (CinerariumKeepAlive.Enabled ? "on" : "off")
        + ", dim " + CinerariumKeepAlive.ViewDim + ", observers " + CinerariumKeepAlive.Count);
    }
  }
}
