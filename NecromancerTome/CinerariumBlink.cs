using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;

// Blinks the emissive eyes of an urn: while enabled the listed renderers flash
// the glow colour on and off, and get the steady glow back when it is disabled.
// The colour goes through a property block, so the shared material stays as it is.
namespace NecromancerTome
{
  [Preserve]
  public class CinerariumBlink : MonoBehaviour
  {
    private void Update()
    {
      // With the default 0.8 s period the glow is full for 0.4 s, then drops to 8% for 0.4 s.
      float brightness = Mathf.Repeat(Time.time, Period) < Period * 0.5f ? 1f : 0.08f;
      Set(TEFeatureCinerarium.GlowColor * brightness);
    }

    private void OnDisable() { Set(TEFeatureCinerarium.GlowColor); }

    private void Set(Color _c)
    {
      for (int i = 0; i < Renderers.Count; i++)
      {
        // A destroyed renderer compares equal to null through Unity's overloaded operator, so it
        // is skipped rather than throwing.
        Renderer r = Renderers[i]; // destroyed = fake null, skip it
        if (r == null)
          continue;

        // The block is read back first so other properties already set on this renderer survive;
        // it is shared and static, so it only works on the main thread.
        r.GetPropertyBlock(_block);
        _block.SetColor(EmissionColorId, _c);
        r.SetPropertyBlock(_block);
      }
    }

    public List<Renderer> Renderers = new List<Renderer>();

    public static float Period = .8f;
    static readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
    static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
  }
}
