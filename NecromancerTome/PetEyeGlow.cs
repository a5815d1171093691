/*
 * Makes a summoned pet's eyes glow violet by finding its eye renderers and rewriting their
 * materials, and can log each pet class's materials once. Eye detection looks for "eye" in a
 * renderer's name or in the name of the albedo texture found through
 * GhostTraderPatch.FindAlbedoProperty. PetFollowPatch calls DumpMaterialsOnce before TryLightEyes,
 * and retries TryLightEyes each second until it reports at least one lit material.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
namespace NecromancerTome
{
    public static class PetEyeGlow
    {
        /// <summary>
        /// Multiplied by EmissionIntensity to form the emission colour, about (0.88, 0.29, 1.6),
        /// where blue goes above 1. _Color gets the unscaled RGB.
        /// </summary>
        public static readonly Color EyeColour = new Color(0.55f, 0.18f, 1f);
        public const float EmissionIntensity = 1.6f;
        /// <summary>
        /// Class names already dumped; HashSet.Add returns false for a name already present, so a
        /// second call for the same class returns at once.
        /// </summary>
        public static readonly HashSet<string> Dumped = new HashSet<string>();
        public static void DumpMaterialsOnce(Entity _pet, string _className)
        {
            if (_className == null || !Dumped.Add(_className)) return;
            // Passing true includes inactive child renderers.
            Renderer[] renderers = _pet.GetComponentsInChildren<Renderer>(true);
            Debug.Log($"[NecromancerTome] PetEyeGlow: ДАМП материалов {_className} - {(renderers == null ? 0 : renderers.Length)} рендерер(ов)");
            if (renderers == null) return;
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;
                // sharedMaterials is read so that logging does not create per-renderer material
                // copies.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; materials != null && i < materials.Length; i++)
                {
                    Material mat = materials[i];
                    if (mat == null) continue;
                    string albedo = GhostTraderPatch.FindAlbedoProperty(mat);
                    Texture tex = albedo != null ? mat.GetTexture(albedo) : null;
                    Debug.Log($"[NecromancerTome] PetEyeGlow:   {renderer.name}[{i}] shader='{(mat.shader != null ? mat.shader.name : "null")}' albedo={albedo ?? "-"} texture={(tex != null ? tex.name : "-")} _EmissionColor={mat.HasProperty("_EmissionColor")} _EmissionMap={(mat.HasProperty("_EmissionMap") && mat.GetTexture("_EmissionMap") != null)} _EmissionIntensity={mat.HasProperty("_EmissionIntensity")} _Color={mat.HasProperty("_Color")}");
                }
            }
        }
        // Детекция глаз - по имени рендерера или по имени текстуры его материала.
        public static bool IsEyeRenderer(Renderer _renderer)
        {
            // Particle renderers are never treated as eyes, even when their name matches.
            if (_renderer == null || _renderer is ParticleSystemRenderer) return false;
            // The name match is case-insensitive through ToLower; for example, "Eyes_L" matches.
            if (_renderer.name != null && _renderer.name.ToLower().Contains("eye")) return true;
            Material[] materials = _renderer.sharedMaterials;
            if (materials == null) return false;
            foreach (Material material in materials)
                if (IsEyeMaterial(material)) return true;
            return false;
        }
        public static bool IsEyeMaterial(Material _material)
        {
            if (_material == null) return false;
            string albedo = GhostTraderPatch.FindAlbedoProperty(_material);
            if (albedo == null) return false;
            Texture texture = _material.GetTexture(albedo);
            return texture != null && texture.name != null && texture.name.ToLower().Contains("eye");
        }
        /// <summary>
        /// Returns true only when at least one eye material had _EmissionColor. Tinting _Color
        /// alone does not count, so a pet whose eye shaders lack emission is reported unlit and the
        /// caller tries again next second.
        /// </summary>
        public static bool TryLightEyes(Entity _pet)
        {
            if (_pet == null) return false;
            Renderer[] renderers = _pet.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0) return false;
            int litMaterials = 0;
            foreach (Renderer renderer in renderers)
            {
                if (!IsEyeRenderer(renderer)) continue;
                // renderer.materials returns instances owned by this renderer, so the changes
                // affect only this pet and not others that share the same material.
                Material[] materials = renderer.materials;
                foreach (Material mat in materials)
                {
                    if (mat == null) continue;
                    if (mat.HasProperty("_EmissionColor"))
                    {
                        // The _EMISSION keyword and the realtime-emissive flag are set along with
                        // the colour, because standard-style shaders ignore _EmissionColor while
                        // the keyword is off.
                        mat.EnableKeyword("_EMISSION");
                        mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                        mat.SetColor("_EmissionColor", EyeColour * EmissionIntensity);
                        if (mat.HasProperty("_EmissionIntensity")) mat.SetFloat("_EmissionIntensity", EmissionIntensity);
                        litMaterials++;
                    }
                    if (mat.HasProperty("_Color"))
                    {
                        Color c = mat.GetColor("_Color");
                        // Keeps the material's original alpha while replacing the colour.
                        mat.SetColor("_Color", new Color(EyeColour.r, EyeColour.g, EyeColour.b, c.a));
                    }
                }
                Debug.Log($"[NecromancerTome] PetEyeGlow:   рендерер глаз '{renderer.name}', материалов {materials.Length}");
            }
            if (litMaterials > 0)
                Debug.Log($"[NecromancerTome] PetEyeGlow: pet {_pet.entityId} - {litMaterials} eye material(s) lit");
            return litMaterials > 0;
        }
    }
}
