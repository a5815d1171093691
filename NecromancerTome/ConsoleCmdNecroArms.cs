/*
 * Adds a console command that tunes the possessed zombie's first-person arms while the game runs.
 * Execute reads the first parameter and picks a branch. Some branches write static settings on
 * FpArms or ZombieWeapons and usually call FpArms.Rebuild, then fall through to a final
 * FpArms.Dump. Other branches print the result of an FpArms query and return early. Numbers are
 * parsed with the invariant culture after commas are turned into dots, so both decimal styles
 * work. Unknown or malformed input changes nothing and only prints the dump.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NecromancerTome
{
    // Ручная подгонка рук одержимого от первого лица (консоль f1).
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroArms : ConsoleCmdAbstract
    {
        /// <summary>
        /// Only the single name "necroarms" is registered, so every subcommand arrives as a
        /// parameter.
        /// </summary>
        public override string[] getCommands() { return new string[] { "necroarms" }; }

        public override string getDescription()
        {
            return "NecromancerTome: руки одержимого от первого лица - "
                + "[pos x y z | parent cam|ufps | anim | mat | set <param> <value> | trigger <name> | tint r g b | albedo on|off | punch <trigger> | fov <deg> | weapon [on|off]]";
        }

        /// <summary>
        /// Sends every message both to the in-game console and to the Unity log under a common
        /// prefix.
        /// </summary>
        void Out(string _s)
        {
            SdtdConsole.Instance.Output(_s);
            Debug.Log("[NecromancerTome] necroarms: " + _s);
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // With no parameters cmd is empty, no branch matches, and only the final dump is
            // printed.
            string cmd = _params.Count > 0 ? _params[0] : "";
            // If any of the three numbers fails to parse, the whole condition is false and no
            // later branch matches "pos", so Offset stays unchanged and only the dump is shown.
            // For example "0,1" is read as 0.1.
            if (cmd == "pos" && _params.Count >= 4
                && float.TryParse(_params[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float px)
                && float.TryParse(_params[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float py)
                && float.TryParse(_params[3].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float pz))
            {
                FpArms.Offset = new Vector3(px, py, pz);
                FpArms.Rebuild();
            }
            else if (cmd == "parent" && _params.Count >= 2)
            {
                // Any value other than "ufps", including "cam" or a typo, selects camera
                // parenting.
                FpArms.ParentCamera = _params[1] != "ufps";
                FpArms.Rebuild();
            }
            else if (cmd == "albedo" && _params.Count >= 2)
            {
                // Only the exact word "on" enables albedo; any other value disables it.
                FpArms.Albedo = _params[1] == "on";
                FpArms.Rebuild();
            }
            else if (cmd == "punch" && _params.Count >= 2)
            {
                // The trigger name is stored before Punch runs, so Punch uses it, and the branch
                // returns without the dump.
                FpArms.PunchTrigger = _params[1];
                FpArms.Punch();    // ручной удар для подгонки анимки
                Out("удар - " + FpArms.PunchTrigger);
                return;
            }
            else if (cmd == "fov" && _params.Count >= 2
                && float.TryParse(_params[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
            {
                // Unlike pos, parent, albedo and tint, this branch sets ArmsFov without calling
                // Rebuild.
                FpArms.ArmsFov = f;
            }
            else if (cmd == "weapon")
            {
                // Without an argument the branch only reports the state; any argument other than
                // "off" turns weapons on.
                if (_params.Count >= 2)
                {
                    ZombieWeapons.Enabled = _params[1] != "off";
                }
                // The per-zombie weapon dump needs an active possession with a zombie; otherwise
                // only the on/off flag is printed.
                Out(Possession.Active && Possession.Zombie != null
                    ? ZombieWeapons.Dump(Possession.Zombie)
                    : "оружие " + (ZombieWeapons.Enabled ? "вкл" : "ВЫКЛ") + " (не в одержимости)");
                return;
            }
            else if (cmd == "anim")
            {
                Out(FpArms.DumpAnim());
                return;
            }
            else if (cmd == "mat")
            {
                Out(FpArms.DumpMat());    // только дамп материала
                return;
            }
            else if (cmd == "set" && _params.Count >= 3
                && float.TryParse(_params[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float sv))
            {
                // The parameter name and the parsed value go to FpArms.Set, and its returned text
                // is printed.
                Out(FpArms.Set(_params[1], sv));
                return;
            }
            else if (cmd == "trigger" && _params.Count >= 2)
            {
                Out(FpArms.Trigger(_params[1]));
                return;
            }
            else if (cmd == "tint" && _params.Count >= 4
                && float.TryParse(_params[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float tr)
                && float.TryParse(_params[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float tg)
                && float.TryParse(_params[3].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float tb))
            {
                // Alpha is always fixed at 1; only red, green and blue come from input.
                FpArms.Tint = new Color(tr, tg, tb, 1f);
                FpArms.Rebuild();
            }
            // Reached after pos, parent, albedo, fov and tint, and also for unmatched or malformed
            // input.
            Out(FpArms.Dump());
        }
    }
}
