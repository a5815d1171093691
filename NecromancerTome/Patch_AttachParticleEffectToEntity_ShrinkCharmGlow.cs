/*
 * Harmony postfix on MinEventActionAttachParticleEffectToEntity.Execute. After the
 * RadiatedParticlesOnMesh effect is attached, it restyles the effect for entities carrying one of
 * four necromancer buffs. A GlowConfig is chosen by priority (portal channel, then snake sight,
 * then victim with charm, victim, charm) and applied to the Ptl_ child under the entity's mesh:
 * its scale, and each particle system's start size, particle cap, emission rates and start colour.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
  // Charm/victim halo: smaller and softer. Target is found by buff; spawned particle name RadiatedParticlesOnMesh.
  [HarmonyPatch(typeof(MinEventActionAttachParticleEffectToEntity), nameof(MinEventActionAttachParticleEffectToEntity.Execute))]
  public static class Patch_AttachParticleEffectToEntity_ShrinkCharmGlow
  {
    /// <summary>
    /// Multipliers on the stock particle settings, where a factor of 1 leaves a setting unchanged;
    /// Tint replaces the RGB while AlphaFactor scales the original alpha.
    /// </summary>
    public class GlowConfig
    {
      public Color Tint;
      public float SizeFactor;
      public float AlphaFactor;
      public float DensityFactor;
    }

    public static readonly GlowConfig CharmGlow = new GlowConfig
      { Tint = new Color(0.2f, 1f, 0.3f), SizeFactor = 0.2f, AlphaFactor = 0.5f, DensityFactor = 1f };
    public static readonly GlowConfig VictimGlow = new GlowConfig
      { Tint = new Color(0.55f, 0.05f, 0.85f), SizeFactor = 0.2f, AlphaFactor = 0.5f, DensityFactor = 1f };
    public static readonly GlowConfig SnakeSightGlow = new GlowConfig
      // HDR yellow-green tint, denser cloud
      { Tint = new Color(1.1f, 1.5f, 0.15f), SizeFactor = 0.4f, AlphaFactor = 1.0f, DensityFactor = 3f };
    public static readonly GlowConfig PortalChannelGlow = new GlowConfig
      { Tint = new Color(0.1f, 0.85f, 0.8f), SizeFactor = 0.9f, AlphaFactor = 0.9f, DensityFactor = 5f };

    public const string ParticleName = "RadiatedParticlesOnMesh";

    public const string SnakeSightBuffName = "buffNecroSnakeSight";

    public static void Postfix(MinEventActionAttachParticleEffectToEntity __instance, MinEventParams _params)
    {
      if (_params.Self == null || __instance.goToInstantiate == null) return;
      // Only this one effect is changed; every other particle attachment is left as is.
      if (__instance.goToInstantiate.name != ParticleName) return;

      EntityAlive entityAlive = _params.Self;
      if (entityAlive?.Buffs == null) return;
      bool isPortalCaster = entityAlive.Buffs.HasBuff("buffNecroPortalChannel");
      bool isVictim = entityAlive.Buffs.HasBuff("buffNecroVictim");
      bool isCharmed = entityAlive.Buffs.HasBuff("buffNecroDeviatorCharm");
      bool isSnakeSight = entityAlive.Buffs.HasBuff(SnakeSightBuffName);
      if (!isPortalCaster && !isVictim && !isCharmed && !isSnakeSight) return;

      // Portal channel wins over everything and snake sight over victim or charm; the mixed case
      // builds a new config on each call, with a tint halfway between the two, e.g.
      // R=(0.2+0.55)/2=0.375.
      GlowConfig config =
        isPortalCaster ? PortalChannelGlow
        : isSnakeSight ? SnakeSightGlow
        : // жертва и очарование вместе - смешанный оттенок
        isVictim && isCharmed ? new GlowConfig { Tint = Color.Lerp(CharmGlow.Tint, VictimGlow.Tint, 0.5f), SizeFactor = CharmGlow.SizeFactor, AlphaFactor = CharmGlow.AlphaFactor, DensityFactor = 1f }
        : isVictim ? VictimGlow : CharmGlow;

      Transform mesh = entityAlive.emodel != null ? entityAlive.emodel.meshTransform : null;
      if (mesh == null) return;

      // The spawned instance is found by its child name directly under meshTransform; if it is not
      // there, nothing changes.
      Transform glow = mesh.Find("Ptl_" + ParticleName);
      if (glow == null) return;

      // SizeFactor is applied twice: to this child's scale here, and to each system's start size
      // below.
      glow.localScale = Vector3.one * config.SizeFactor;

      ParticleSystem[] systems = glow.GetComponentsInChildren<ParticleSystem>(true);
      foreach (ParticleSystem ps in systems)
      {
        // config.SizeFactor: mult = base * size * sizeFactor
        var main = ps.main;
        main.startSizeMultiplier *= config.SizeFactor;
        // density factor: maximal count of live particles - more puffs close in a dense cloud
        main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(main.maxParticles * config.DensityFactor));
        // Emission rates change only when density does, so that the spawn rate keeps up with the
        // larger cap.
        if (config.DensityFactor != 1f)
        {
          var emission = ps.emission;
          emission.rateOverTimeMultiplier *= config.DensityFactor;
          emission.rateOverDistanceMultiplier *= config.DensityFactor;
        }
        ParticleSystem.MinMaxGradient startColor = main.startColor;
        // Gradient modes keep their colours; only single-colour and two-colour starts are tinted.
        switch (startColor.mode)
        {
          case ParticleSystemGradientMode.Color:
            Color col = config.Tint;
            col.a = startColor.color.a * config.AlphaFactor;
            startColor.color = col;
            break;
          case ParticleSystemGradientMode.TwoColors:
            Color c1 = config.Tint, c2 = config.Tint;
            c1.a = startColor.colorMin.a * config.AlphaFactor;
            c2.a = startColor.colorMax.a * config.AlphaFactor;
            startColor.colorMin = c1; startColor.colorMax = c2;
            break;
        }
        main.startColor = startColor;
      }
    }
  }
}
