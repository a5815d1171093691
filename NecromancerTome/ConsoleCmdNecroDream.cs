/*
 * Console command that sets the strength of one of MindControl's three sleep effects (hot, blur or
 * drunk) from a parsed number, then prints all three values. While possession is active it applies
 * the new values at once through MindControl.Dream. Otherwise MindControl only applies them the
 * next time Begin runs.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Scripting;

namespace NecromancerTome
{
    /// <summary>necrodream hot|blur|drunk 0..1 - сила эффектов сна: ставит сразу,
    /// если уже спишь, иначе - на следующий вход в сон.</summary>
    [Preserve]
    public class ConsoleCmdNecroDream : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necrodream" }; }
        public override string getDescription() { return "NecromancerTome: сила эффектов сна - hot|blur|drunk N (0-1)"; }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // The number is parsed with the invariant culture, so "0.5" works on any locale. A
            // wrong argument count or an unparsable number changes nothing, and the command just
            // prints the current values.
            if (_params.Count == 2 && float.TryParse(_params[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                // An unknown effect name matches no case and changes nothing, but the effects are
                // still reapplied below if possession is active.
                switch (_params[0])
                {
                    case "hot": MindControl.Hot = v; break;
                    case "blur": MindControl.Blur = v; break;
                    case "drunk": MindControl.Drunk = v; break;
                }
                if (MindControl.Controlling) MindControl.Dream(GameManager.Instance.World.GetPrimaryPlayer(), true);
            }
            SdtdConsole.Instance.Output($"сон: hot {MindControl.Hot}, blur {MindControl.Blur}, drunk {MindControl.Drunk}");
        }
    }
}
