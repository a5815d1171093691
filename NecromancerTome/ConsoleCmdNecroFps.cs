/*
 * The development console command necrofps measures frame times for N seconds, 5 by default, in a
 * coroutine. It then logs the frame count, the average and worst frame time, the number of gen-0
 * garbage collections, the live spirits and the registered urns. With "uncap" it turns off vsync
 * and the frame cap for the measurement, waits half a second first, and restores the old settings
 * afterwards.
 */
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
      // Invariant culture makes "2.5" parse the same in every locale; text that is not a number
      // makes float.Parse throw.
      float sec = _params.Count > 0 ? float.Parse(_params[0], CultureInfo.InvariantCulture) : 5f;
      bool uncap = _params.Count > 1 && _params[1] == "uncap";
      SingletonMonoBehaviour<SdtdConsole>.Instance.Output(
        "necrofps: замер " + sec + " с" + (uncap ? " без ограничения кадров" : ""));
      // Execute returns at once; the result goes to the log, not to the console.
      ThreadManager.StartCoroutine(Measure(sec, uncap));
    }

    private static IEnumerator Measure(float _sec, bool _uncap) {
      int vSync = QualitySettings.vSyncCount;
      int frameRate = Application.targetFrameRate;
      if (_uncap) {
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = -1;
        yield return new WaitForSecondsRealtime(0.5f);
      }
      float end = Time.realtimeSinceStartup + _sec;
      int frames = 0;
      float worst = 0f;
      float sum = 0f;
      long gc0 = System.GC.CollectionCount(0);
      while (Time.realtimeSinceStartup < end) {
        // Each yield waits one frame; unscaled time keeps the time scale from affecting the
        // measurement.
        yield return null;
        frames++;
        sum += Time.unscaledDeltaTime;
        worst = Mathf.Max(worst, Time.unscaledDeltaTime);
      }
      if (_uncap) {
        QualitySettings.vSyncCount = vSync;
        Application.targetFrameRate = frameRate;
      }
      // For example, 300 frames summing to 5 s give an average of 16.7 ms, which is 60 fps.
      float avg = frames > 0 ? sum / frames * 1000f : 0f;
      Debug.Log("[NecromancerTome] mailbox: necrofps: кадров " + frames
        + ", средний " + avg.ToString("F1")
        + " мс (" + (avg > 0f ? 1000f / avg : 0f).ToString("F0")
        + " fps), худший " + (worst * 1000f).ToString("F1")
        + " мс, сборок мусора " + (System.GC.CollectionCount(0) - gc0)
        + ", духов " + CinerariumGenie.Live.Count
        + ", урн в сейве " + CinerariumRegistry.All().Count);
    }
  }
}
