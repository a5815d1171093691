/*
 * The development command necrotide overrides the blood tide: "on" forces it, "off" suppresses it,
 * and anything else, including no argument, clears the override so the clock decides; it then
 * prints the override and the current state.
 */
using System.Collections.Generic;
using UnityEngine.Scripting;

namespace NecromancerTome {
  [Preserve]
  public class ConsoleCmdNecroTide : ConsoleCmdAbstract {
    public override string[] getCommands() {
      return new string[] { "necrotide" };
    }

    public override string getDescription() {
      return "NecromancerTome (разработка): прилив on|off|auto";
    }

    public override bool AllowedInMainMenu {
      get { return false; }
    }

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) {
      string _mode = _params.Count > 0 ? _params[0] : "";
      // Null means no override.
      SnakeMode.ForceTide = _mode == "on" ? true : _mode == "off" ? false : (bool?)null;
      SingletonMonoBehaviour<SdtdConsole>.Instance.Output("necrotide: "
        + (SnakeMode.ForceTide.HasValue ? (SnakeMode.ForceTide.Value ? "прилив" : "нет прилива") : "по часам")
        + ", сейчас " + (SnakeMode.IsBloodTide() ? "прилив" : "не прилив"));
    }
  }
}
