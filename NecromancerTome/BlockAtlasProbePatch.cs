/*
 * A Harmony postfix on MeshDescription.ReloadTextureArrays logs one report per reload, for at most
 * the first four reloads. Each report describes the opaque mesh's TextureAtlasBlocks: the
 * uvMapping length, the diffuse, normal and specular texture arrays, and used versus free slots in
 * BlockTextureData.list. LogOpaqueAtlas builds the whole report in a StringBuilder and logs it
 * once, stopping early with a partial report when a stage is not ready yet. Postfix counts the
 * reports and catches any exception.
 */
using System;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Research probe: on a texture-array reload, prints the opaque block atlas
    // state (uv mapping, texture array formats) and the paint table slots.
    // Read-only; behaviour remains unchanged.
    [HarmonyPatch(typeof(MeshDescription), nameof(MeshDescription.ReloadTextureArrays))]
    public static class BlockAtlasProbePatch
    {
        private const int MaxReports = 4;
        private static int reports;

        private static void Postfix()
        {
            // Several measurement points by design: the first reload can happen
            // before the opaque atlas textures exist; later ones are the real
            // ground truth.
            if (reports >= MaxReports)
                return;
            // The counter rises before the measurement, so a measurement that throws still uses up
            // one of the four, and report numbers start at 1.
            reports++;
            try
            {
                LogOpaqueAtlas(reports);
            }
            catch (Exception ex)
            {
                // A broken research probe must never take the atlas reload with it.
                Debug.LogWarning("[NecromancerTome] BlockAtlasProbe: measurement #" + reports
                    + " failed harmlessly: " + ex.Message);
            }
        }

        public static void LogOpaqueAtlas(int report)
        {
            var sb = new StringBuilder();
            sb.AppendLine("[NecromancerTome] BlockAtlasProbe #" + report + ": opaque block atlas");

            var meshes = MeshDescription.meshes;
            if (meshes == null)
            {
                sb.AppendLine("  MeshDescription.meshes is null - too early");
                Debug.Log(sb.ToString());
                return;
            }
            // The MESH_OPAQUE index is read through reflection as a static field. When this runs
            // from Postfix, an exception here is caught there.
            var md = meshes[(int)AccessTools.Field(typeof(MeshDescription), "MESH_OPAQUE").GetValue(null)];
            if (md == null)
            {
                sb.AppendLine("  MESH_OPAQUE is null - too early");
                Debug.Log(sb.ToString());
                return;
            }
            // The as cast yields null for any other atlas type, and the message then names the
            // actual type.
            var atlas = md.textureAtlas as TextureAtlasBlocks;
            if (atlas == null)
            {
                sb.AppendLine("  textureAtlas is " +
                    (md.textureAtlas == null ? "null" : md.textureAtlas.GetType().Name)
                    + ", expected TextureAtlasBlocks");
                Debug.Log(sb.ToString());
                return;
            }

            sb.AppendLine("  uvMapping entries: " + (atlas.uvMapping == null ? "null" : atlas.uvMapping.Length.ToString()));
            Describe(sb, "diffuse ", atlas.diffuseTexture);
            Describe(sb, "normal  ", atlas.normalTexture);
            Describe(sb, "specular", atlas.specularTexture);

            var list = BlockTextureData.list; // public field
            if (list == null)
            {
                sb.AppendLine("  paint table: not built yet (painting.xml loads later)");
            }
            else
            {
                var used = 0;
                var free = 0;
                // A null entry counts as free, so used plus free always equals the table length.
                for (var i = 0; i < list.Length; i++)
                {
                    if (list[i] == null)
                        free++;
                    else
                        used++;
                }
                sb.AppendLine("  paint slots: " + used + " used, " + free + " free, " + list.Length + " total");
            }
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Appends one line per texture, in one of three forms. A null texture is reported as null,
        /// and any other non-array texture gives its type and size. A Texture2DArray gives its
        /// depth as slices, plus its formats, mip count and readability.
        /// </summary>
        private static void Describe(StringBuilder sb, string label, Texture texture)
        {
            if (texture == null)
            {
                sb.AppendLine("  " + label + ": null");
                return;
            }
            if (!(texture is Texture2DArray array))
            {
                sb.AppendLine("  " + label + ": " + texture.GetType().Name
                    + " (expected Texture2DArray) " + texture.width + "x" + texture.height);
                return;
            }
            sb.AppendLine("  " + label + ": " + array.width + "x" + array.height + " slices=" + array.depth
                + " format=" + array.format + " graphicsFormat=" + array.graphicsFormat
                + " mips=" + array.mipmapCount + " readable=" + array.isReadable);
        }
    }
}
