using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome {
  [Preserve]
  public class ConsoleCmdNecroFps : ConsoleCmdAbstract {
    public override string[] getCommands() {
      return new string[] { "necrofps" };
    }

    public override string getDescription() {
      return "NecromancerTome (разработка): средний и худший кадр за N секунд";
    }

    public override bool AllowedInMainMenu {
      get { return false; }
    }

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) {
      // Seconds are parsed in invariant culture ("2.5"); a value that cannot be parsed throws
      // here.
      float _sec = _params.Count > 0 ? float.Parse(_params[0], CultureInfo.InvariantCulture) : 5f;
      bool _uncap = _params.Count > 1 && _params[1] == "uncap";
      SingletonMonoBehaviour<SdtdConsole>.Instance.Output(
        "necrofps: замер " + _sec + " с" + (_uncap ? " без ограничения кадров" : ""));
      ThreadManager.StartCoroutine(Measure(_sec, _uncap));
    }

    private static IEnumerator Measure(float _sec, bool _uncap) {
      // Saved so the frame cap can be restored after an uncapped measurement.
      int _vSync = QualitySettings.vSyncCount;
      int _frameRate = Application.targetFrameRate;
      if (_uncap) {
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = -1;
        // Waits half a second so the new settings take effect before counting starts.
        yield return new WaitForSecondsRealtime(0.5f);
      }
      float _end = Time.realtimeSinceStartup + _sec;
      int _frames = 0;
      float _worst = 0f;
      float _sum = 0f;
      // Only generation-0 collections during the measurement are counted.
      long _gc0 = System.GC.CollectionCount(0);
      while (Time.realtimeSinceStartup < _end) {
        yield return null;
        _frames++;
        _sum += Time.unscaledDeltaTime;
        _worst = Mathf.Max(_worst, Time.unscaledDeltaTime);
      }
      if (_uncap) {
        QualitySettings.vSyncCount = _vSync;
        Application.targetFrameRate = _frameRate;
      }
      // Example: 300 frames over 5 s gives an average of 16.7 ms, which is 60 fps.
      float _avg = _frames > 0 ? _sum / _frames * 1000f : 0f;
      Debug.Log("[NecromancerTome] mailbox: necrofps: кадров " + _frames
        + ", средний " + _avg.ToString("F1")
        + " мс (" + (_avg > 0f ? 1000f / _avg : 0f).ToString("F0")
        + " fps), худший " + (_worst * 1000f).ToString("F1")
        + " мс, сборок мусора " + (System.GC.CollectionCount(0) - _gc0)
        + ", духов " + CinerariumGenie.Live.Count
        + ", урн в сейве " + CinerariumRegistry.All().Count);
    }
  }
}
