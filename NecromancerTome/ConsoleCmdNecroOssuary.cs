/*
 * Registers the client-side console command necroossuary. It dispatches on its first argument
 * either to inspect, open, fill or remove an ossuary at given coordinates, or to toggle and tune
 * the static settings on OssuaryGlow that drive the sphere, glow and wisp. Execute first resolves
 * the world and the primary player, and prints the help text instead if either is missing or no
 * argument was given. Coordinate subcommands move a multi-block child position to its parent
 * before acting. Settings subcommands write statics that OssuaryWisp and the glow code read on
 * their next update.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
  // Console command for ossuary debugging.
  public class ConsoleCmdNecroOssuary : ConsoleCmdAbstract
  {
    /// <summary>
    /// Runs on the client because it reads the local primary player and changes local visuals; it
    /// is refused in the main menu, where there is no world to act on.
    /// </summary>
    public override bool IsExecuteOnClient { get { return true; } }
    public override bool AllowedInMainMenu { get { return false; } }

    public override string[] getCommands()
    {
      return new[] { "necroossuary" };
    }

    public override string getDescription()
    {
      return "Necromancer's Tome: cauldron ossuary - find, remove, sphere/glow switch.";
    }

    public override string getHelp()
    {
      return
        "necroossuary find [r]       - ossuaries around the player (r blocks, default 30)\n" +
        "necroossuary remove x y z   - remove the ossuary at x y z (only if it is an ossuary)\n" +
        "necroossuary on|off         - off: sphere and glow no longer follow the ossuary state\n" +
        "necroossuary wisp on|off    - wild spirit wisp flying while the ossuary works\n" +
        "necroossuary wisp trace|log - dev: draw the wisp paths / log take-off and return\n" +
        "necroossuary open x y z     - dev: open the ossuary window as with E\n" +
        "necroossuary info x y z     - slots of the ossuary (samples, fuel, storage) and whether it works\n" +
        "necroossuary put x y z mod|fuel <slot 1..> <item|none> [count] - dev: put an item into a slot (none - empty it)\n" +
        "necroossuary color r g b    - glow color (HDR, e.g. 6 1.4 0.35)\n" +
        "necroossuary pulse a [speed] - glow pulse amplitude (0 - steady) and speed";
    }

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
      var console = SdtdConsole.Instance;
      var world = GameManager.Instance?.World;
      var player = world?.GetPrimaryPlayer();
      if (world == null || player == null || _params.Count == 0)
      {
        console.Output(getHelp());
        return;
      }
      // The player's block position is the centre for find; every other subcommand takes explicit
      // coordinates instead.
      var pos = World.worldToBlockPos(player.position);

      // Formats a slot array as comma-separated "Name xCount" entries, with "-" for null or empty
      // stacks; e.g. two slots, the first empty and the second holding 3 of an item, give "-, Name
      // x3".
      string Stacks(ItemStack[] _a)
      {
        var l = new List<string>();
        for (int i = 0; i < _a.Length; i++)
          l.Add(_a[i] == null || _a[i].IsEmpty()
            ? "-" : _a[i].itemValue.ItemClass?.Name + " x" + _a[i].count);
        return string.Join(", ", l);
      }

      switch (_params[0])
      {
        case "find":
        {
          // Radius defaults to 30 blocks; a non-numeric radius makes int.Parse throw out of
          // Execute.
          int r = _params.Count > 1 ? int.Parse(_params[1]) : 30;
          var found = OssuaryGlow.Find(world, pos, r, 20);
          console.Output("necroossuary: найдено " + found.Count +
                      (found.Count > 0 ? ": " + string.Join("; ", found) : ""));
          break;
        }

        case "remove":
        {
          // Coordinates come from arguments 1 to 3; fewer than three, or non-integers, throw
          // before any block is read.
          var p = new Vector3i(int.Parse(_params[1]), int.Parse(_params[2]), int.Parse(_params[3]));
          var bv = world.GetBlock(p);
          // Only an ossuary may be removed, so the command cannot be used to erase an arbitrary
          // block.
          if (!GeoOssuary.Is(bv.Block))
          {
            console.Output("necroossuary: в " + p + " не оссуарий (" + bv.Block?.GetBlockName() + ") - не трогаю");
            break;
          }
          // A child cell of a multi-block stores its offset to the parent, so adding it moves p to
          // the parent cell and the whole block is replaced with air.
          if (bv.ischild) p += bv.parent;
          world.SetBlockRPC(p, BlockValue.Air);
          console.Output("necroossuary: убран оссуарий в " + p);
          break;
        }

        case "open":
        {
          var p = new Vector3i(int.Parse(_params[1]), int.Parse(_params[2]), int.Parse(_params[3]));
          var bv = world.GetBlock(p);
          // The block value is re-read at the parent because activation is given the parent's
          // position and value.
          if (bv.ischild)
          {
            p += bv.parent;
            bv = world.GetBlock(p);
          }
          // Short-circuit: OnBlockActivated, the same call as pressing E, runs only for an
          // ossuary, and its return value is printed.
          bool opened = GeoOssuary.Is(bv.Block) && bv.Block.OnBlockActivated(world, p, bv, player);
          console.Output("necroossuary: открыть " + p + " - " + opened);
          break;
        }

        case "info":
        case "put":
        {
          var p = new Vector3i(int.Parse(_params[1]), int.Parse(_params[2]), int.Parse(_params[3]));
          var bv = world.GetBlock(p);
          if (bv.ischild) p += bv.parent;
          // Slots live on the tile entity at the parent position; if there is no collector entity
          // or GeoOssuary.Is rejects it, the command stops.
          var tec = world.GetTileEntity(p) as TileEntityCollector;
          if (tec == null || !GeoOssuary.Is(tec))
          {
            console.Output("necroossuary: в " + p + " не оссуарий");
            break;
          }
          if (_params[0] == "put")
          {
            // Syntax is x y z mod|fuel slot item [count]; any word other than fuel selects
            // ModSlots, and the slot is 1-based, so slot 1 becomes index 0.
            var slots = _params[4] == "fuel" ? tec.FuelSlots : tec.ModSlots;
            int n = int.Parse(_params[5]) - 1;
            bool none = _params[6] == "none";
            var item = none ? ItemValue.None : ItemClass.GetItem(_params[6], false);
            // Rejects an out-of-range slot or an unknown item; "none" skips the IsEmpty test so
            // that a slot can be cleared.
            if (n < 0 || n >= slots.Length || item == null || (!none && item.IsEmpty()))
            {
              console.Output("necroossuary: нет ячейки " + (n + 1) + " или предмета " + _params[6]);
              break;
            }
            // Clearing stores a fresh clone of ItemStack.Empty rather than the shared static
            // itself; the count defaults to 1, and SetModified flags the tile entity as changed.
            slots[n] = none ? ItemStack.Empty.Clone() : new ItemStack(item,_params.Count > 7 ? int.Parse(_params[7]) : 1);
            tec.SetModified();
          }
          // info and put both end here, printing the sample (mod) slots, fuel, storage and the
          // anyEnabled() result.
          console.Output("necroossuary " + p + ": образцы [" + Stacks(tec.ModSlots) + "]; топливо [" +
                      Stacks(tec.FuelSlots) + "]; хранилище [" + Stacks(tec.Items) + "]; работает " + tec.anyEnabled());
          break;
        }

        case "on":
        case "off":
          // Only the literal "on" enables; "off" sets false.
          OssuaryGlow.Enabled = _params[0] == "on";
          console.Output("necroossuary: сфера и свечение по работе " +
                      (OssuaryGlow.Enabled ? "включены" : "выключены (модель как в префабе)"));
          break;

        case "wisp":
          // trace and log flip their flag rather than set it; any other second word sets
          // WispEnabled to whether it equals "on", and with no second word the current state is
          // only printed.
          if (_params.Count > 1 && _params[1] == "trace")
          {
            OssuaryGlow.WispTrace = !OssuaryGlow.WispTrace;
            console.Output("necroossuary: трассер огонька " +
                        (OssuaryGlow.WispTrace ? "включён (оранжевый - вылет, голубой - влёт)" : "выключен"));
            break;
          }
          if (_params.Count > 1 && _params[1] == "log")
          {
            OssuaryGlow.WispLog = !OssuaryGlow.WispLog;
            console.Output("necroossuary: лог огонька " + (OssuaryGlow.WispLog ? "включён" : "выключен"));
            break;
          }
          if (_params.Count > 1) OssuaryGlow.WispEnabled = _params[1] == "on";
          console.Output("necroossuary: огонёк " + (OssuaryGlow.WispEnabled ? "летает" : "выключен"));
          break;

        case "color":
          // With fewer than three components the colour is left unchanged and just printed. The
          // invariant culture makes "1.4" parse the same under any locale, and values above 1 are
          // kept for the HDR glow.
          if (_params.Count > 3)
            OssuaryGlow.GlowColor = new Color(
              float.Parse(_params[1], System.Globalization.CultureInfo.InvariantCulture),
              float.Parse(_params[2], System.Globalization.CultureInfo.InvariantCulture),
              float.Parse(_params[3], System.Globalization.CultureInfo.InvariantCulture));
          console.Output("necroossuary: цвет свечения " + OssuaryGlow.GlowColor);
          break;

        case "pulse":
          // Each argument is optional: "pulse 0" sets the amplitude to 0 and keeps the current
          // speed.
          if (_params.Count > 1) OssuaryGlow.GlowPulse = float.Parse(
            _params[1], System.Globalization.CultureInfo.InvariantCulture);
          if (_params.Count > 2) OssuaryGlow.GlowPulseSpeed = float.Parse(
            _params[2], System.Globalization.CultureInfo.InvariantCulture);
          console.Output("necroossuary: пульсация " + OssuaryGlow.GlowPulse +
                      ", скорость " + OssuaryGlow.GlowPulseSpeed);
          break;

        default:
          console.Output(getHelp());
          break;
      }
    }
  }
}
