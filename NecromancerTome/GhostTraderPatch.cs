using UnityEngine;

namespace NecromancerTome
{
    public static class GhostTraderPatch
    {
        // Имена основной текстуры цвета у разных шейдеров, по порядку.
        private static readonly string[] Albedo = { "_MainTex", "_BaseMap", "_BaseColorMap", "_Albedo", "_AlbedoMap", "_Diffuse", "_DiffuseMap" };

        /// <summary>
        /// The name of the material's albedo (base colour) texture property, or null when it has
        /// none. Known names are tried first, then any texture property named like one.
        /// </summary>
        public static string FindAlbedoProperty(Material _material)
        {
            if (_material == null)
                return null;
            foreach (string name in Albedo)
                if (_material.HasProperty(name))
                    return name;
            string[] names = _material.GetTexturePropertyNames();
            if (names == null)
                return null;
            foreach (string name in names)
            {
                string n = name.ToLowerInvariant();
                if (n.Contains("albedo") || n.Contains("basecolor") || n.Contains("maintex") || n.Contains("diffuse"))
                    return name;
            }
            return null;
        }
    }
}
