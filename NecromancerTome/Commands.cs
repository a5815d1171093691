/*
 * Adds the necroprospector console command and a panel showing what a repairer urn lacks. The
 * command changes the static prospector settings on TEFeatureCinerarium and then prints them. It
 * follows them with one line for each registered position that resolves to a prospector urn.
 * XUiC_NecroRepairNeed polls the urn whose contents are open every half second and shows the icon
 * and count of the ingredient it lacks, hiding itself when nothing is lacking.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Scripting;

// Console command for the prospector cinerarium: switch, extra trip, yield
// multiplier, status of every prospector urn.
namespace NecromancerTome
{
  [Preserve]
  public class ConsoleCmdNecroProspector : ConsoleCmdAbstract
  {
    public override bool IsExecuteOnClient { get { return true; } }
    public override bool AllowedInMainMenu { get { return false; } }

    public override string[] getCommands() { return new string[] { "necroprospector" }; }
    public override string getDescription() { return "Necromancer's Tome: Prospector Cinerarium - switch, extra trip, yield multiplier, status."; }
    public override string getHelp()
    {
      return "necroprospector              - status of every loaded prospector urn\n" +
             "necroprospector on|off       - off: spirits stay home, no trips\n" +
             "necroprospector trip         - every digging spirit comes back with a trip right now\n" +
             "necroprospector yield <x>    - trip size multiplier (1 = as designed)\n" +
             "necroprospector spread <x>   - random spread of a trip (0.2 = ±20%)\n" +
             "necroprospector depth <n>    - how many blocks the spirit sinks";
    }

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
      SdtdConsole con = SdtdConsole.Instance;
      World world = GameManager.Instance?.World;

      if (_params.Count >= 1)
      {
        string arg = _params[0].ToLowerInvariant();
        float value = 0f;
        // Parsing is invariant, so "1.5" works whatever the machine's locale; a missing or bad
        // value leaves hasValue false.
        bool hasValue = _params.Count >= 2 &&
                    float.TryParse(_params[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        // Each known keyword jumps to Done to print the new status. Yield, spread and depth
        // without a parsable value break out instead and fall through to the unknown message, like
        // any other word. Each trip raises ForceTrip by one, so repeated calls add up rather than
        // set a flag.
        switch (arg)
        {
          case "on": TEFeatureCinerarium.ProspectorOn = true; goto Done;
          case "off": TEFeatureCinerarium.ProspectorOn = false; goto Done;
          case "trip": TEFeatureCinerarium.ForceTrip++; goto Done;
          case "yield": if (hasValue) { TEFeatureCinerarium.ProspectorYield = Mathf.Max(0f, value); goto Done; } break;
          case "spread": if (hasValue) { TEFeatureCinerarium.ProspectorSpread = Mathf.Clamp01(value); goto Done; } break;
          // The value is truncated and then clamped, so "depth 45.7" gives 45 and then 30, and
          // "depth 0" gives 1.
          case "depth": if (hasValue) { TEFeatureCinerarium.ProspectorDepth = Mathf.Clamp((int)value, 1, 30); goto Done; } break;
        }
        con.Output("necroprospector: unknown '" + _params[0] + "' - see 'help necroprospector'");
        return;
      }

    // With no parameters the if is skipped and control reaches here directly, so a bare
    // necroprospector just prints the status.
    Done:
      con.Output("necroprospector: " + (TEFeatureCinerarium.ProspectorOn ? "on" : "OFF") +
                 ", yield x" + TEFeatureCinerarium.ProspectorYield.ToString("F2", CultureInfo.InvariantCulture) +
                 ", spread " + TEFeatureCinerarium.ProspectorSpread.ToString("F2", CultureInfo.InvariantCulture) +
                 ", depth " + TEFeatureCinerarium.ProspectorDepth);
      if (world == null)
        return;

      foreach (Vector3i pos in CinerariumRegistry.All())
      {
        TEFeatureCinerarium urn = CinerariumThreads.UrnAt(world, pos);
        if (urn == null || !urn.IsProspector)
          continue;
        // A negative result leaves out the trip time. The sample shows "-" when it is null or
        // empty, and the carried count appears only when above zero.
        int left = urn.TripMinutesLeft(world);
        con.Output("  " + pos + ": " + urn.ProspectorNow(world) +
                   ", sample " + (urn.Sample == null || urn.Sample.IsEmpty() ? "-" : urn.Sample.itemValue.ItemClass?.GetItemName()) +
                   (left >= 0 ? ", trip in " + left + " game min" : "") +
                   (urn.CarryCount > 0 ? ", carrying " + urn.CarryCount : ""));
      }
    }
  }

  // Shows the ingredient the open repairer urn is missing, and how many of it.
  [Preserve]
  public class XUiC_NecroRepairNeed : XUiController
  {
    private XUiV_Sprite _icon;
    private XUiV_Label _count;
    private float _nextRefresh;

    public override void Init()
    {
      base.Init();
      _icon = GetChildById("icon")?.ViewComponent as XUiV_Sprite;
      _count = GetChildById("count")?.ViewComponent as XUiV_Label;
    }

    public override void OnOpen()
    {
      base.OnOpen();
      _nextRefresh = 0f;
      // Refreshing at once shows the current need as soon as the panel opens, instead of after the
      // first half second.
      Refresh();
    }

    public override void Update(float _dt)
    {
      base.Update(_dt);
      if (Time.time >= _nextRefresh)
        Refresh();
    }

    private void Refresh()
    {
      _nextRefresh = Time.time + .5f;
      TEFeatureCinerarium urn = CinerariumContents.Urn;
      // Only a repairer urn with a positive LackType counts. Every other case, including no open
      // urn, hides the panel.
      ItemClass lackItem = urn != null && urn.IsRepairer && urn.LackType > 0 ? ItemClass.GetForId(urn.LackType) : null;
      // the whole panel disappears along with the ingredient
      ViewComponent.IsVisible = lackItem != null;
      if (lackItem == null)
        return;
      // A missing child view is left null by Init and is simply skipped here.
      if (_icon != null)
      {
        _icon.SpriteName = lackItem.GetIconName();
        _icon.Color = lackItem.GetIconTint(null);
      }
      if (_count != null)
        _count.Text = urn.LackCount.ToString();
    }
  }
}
