using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
    public static class CinerariumGenie
    {
        public const string ModelPath = "#@modfolder(NecromancerTome):Resources/necrotechnologist?necroTechnologistPrefab.prefab";

        public static float OffsetY = -0.15f;
        public static float WorkerDrop = -0.08f;
        public static float Forward = 0.07f;
        public static float TurnSpeed = 6f;
        public static float BobHeight = 0.04f;
        public static float BobPeriod = 4f;
        public static float Alpha = 0.3f;
        public static float SleepDistance = 40f;
        public static bool Hidden;

        public static float ArmOut = 3f;
        public static float Elbow = 0f;

        /// <summary>
        /// The model prefab from ModelPath; it stays null when loading failed and is reset to null
        /// by ReloadAll before it loads again.
        /// </summary>
        private static GameObject _prefab;
        /// <summary>
        /// Load sets this on its first attempt, so a prefab that fails to load is not requested
        /// again on every Spawn; only ReloadAll clears it.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// Time.time before which ReloadAll does nothing; ForceReload zeroes it to skip the wait.
        /// </summary>
        private static float _nextReload;

        /// <summary>
        /// Maps each source material to its ghost clone, so all renderers sharing one source also
        /// share one clone; Source searches it backwards, from clone to source.
        /// </summary>
        private static readonly Dictionary<Material, Material> _ghostMats = new Dictionary<Material, Material>();
        // клоны без текстуры - не было с рождения или исходник умер: Broken их сломанными не считает
        private static readonly HashSet<Material> _texless = new HashSet<Material>();

        // свои копии текстур: текстуры бандла умирают вместе с ним
        public static bool OwnTex = true;
        /// <summary>
        /// Maps a bundle texture to the copy made by Own, or to itself when copying failed;
        /// ReloadAll uses that difference to destroy only real copies.
        /// </summary>
        private static readonly Dictionary<Texture, Texture> _ownTex = new Dictionary<Texture, Texture>();

        // живые духи: им заново выдаются материалы после полной перезагрузки бандла
        public static readonly List<CinerariumGenieMotion> Live = new List<CinerariumGenieMotion>();

        // масштаб малого духа-логиста
        public static float LogistScale = 1f / 3f;

        public static Vector3 LogistHome = new Vector3(0, 0.25f, 0);

        public static Vector3 LogistWallHome = new Vector3(0, 0.35f, -0.22f);

        public static float LogistExit = 0.3f;

        public static float LootForward = 0.08f;

        // цвет и свечение клонов из Tint и Glow, яркость прозрачного режима из Alpha, Solid - непрозрачный режим
        public static Color Tint = new Color(0.55f, 0.75f, 1f, 1f);
        public static float Glow = 0.35f;
        public static bool Solid;
        /// <summary>
        /// Source-to-clone cache for Stuck, kept apart from the ghost clones because the same
        /// source can have both kinds.
        /// </summary>
        private static readonly Dictionary<Material, Material> _stuckMats = new Dictionary<Material, Material>();
        /// <summary>
        /// Source-to-clone cache for Eye; ReloadAll clears it, while Repair and Source never look
        /// at it.
        /// </summary>
        private static readonly Dictionary<Material, Material> _eyeMats = new Dictionary<Material, Material>();

        // материал, который клоном не починить - перезагрузить бандл целиком
        public static bool ReloadBroken = true;

        /// <summary>
        /// True when there is no primary player, so callers with no player also treat the spirit as
        /// far away.
        /// </summary>
        public static bool PlayerFar(Vector3 _scenePos)
        {
            EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
            if (player == null)
            {
                return true;
            }
            // Compares squared lengths to avoid a square root: with SleepDistance 40 the limit is
            // 1600, so an offset of (30, 0, 30) gives 1800 and counts as far.
            return (player.GetPosition() - Origin.position - _scenePos).sqrMagnitude > SleepDistance * SleepDistance;
        }

        /// <summary>
        /// Returns whether a prefab is available; after a failed first try it keeps returning false
        /// until ReloadAll resets _tried.
        /// </summary>
        private static bool Load()
        {
            if (!_tried)
            {
                _tried = true;
                _prefab = DataLoader.LoadAsset<GameObject>(ModelPath, false);
                Debug.Log("[NecromancerTome] CinerariumGenie: модель "
                    + (_prefab != null ? "загружена" : "НЕ загружена: " + ModelPath));
            }
            return _prefab != null;
        }

        /// <summary>
        /// Builds one spirit under the urn model: ghost materials, no shadows, no colliders, and a
        /// CinerariumGenieMotion that holds the drop and size mode. _logist 0 makes a full-size
        /// spirit, 1 a small one, 2 a small wall one. Returns null when there is no urn or no
        /// model.
        /// </summary>
        public static GameObject Spawn(Transform _urnModel, float _drop, int _logist = 0)
        {
            if (_urnModel == null || !Load())
            {
                return null;
            }
            // With worldPositionStays false the prefab's local pose is kept relative to the urn,
            // not to the world.
            GameObject genie = Object.Instantiate(_prefab, _urnModel, false);
            genie.name = "NecroCinerariumGenie";
            foreach (Renderer r in genie.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                if ((object)smr != null)
                {
                    smr.updateWhenOffscreen = false;
                }
                // sharedMaterials returns an array, so the clones only take effect when the array
                // is assigned back to the renderer.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Renderers whose name contains "eye" keep their look through a plain copy;
                    // every other slot gets the tinted ghost clone.
                    mats[i] = r.name.Contains("eye") ? Eye(mats[i]) : Ghost(mats[i]);
                }
                r.sharedMaterials = mats;
            }
            // Destroy is deferred to the end of the frame, so the colliders are gone before the
            // next physics step.
            foreach (Collider c in genie.GetComponentsInChildren<Collider>(true))
            {
                Object.Destroy(c);
            }
            CinerariumGenieMotion motion = genie.AddComponent<CinerariumGenieMotion>();
            motion.Drop = _drop;
            // Any nonzero value shrinks the spirit to LogistScale, by default one third; only the
            // value 2 sets Wall as well.
            if (_logist > 0)
            {
                motion.Small = true;
                motion.Wall = _logist == 2;
                genie.transform.localScale = Vector3.one * LogistScale;
            }
            // Pose runs last, after Drop, Small and Wall are set, so it uses the final settings.
            motion.Pose();
            return genie;
        }

        // исходный материал клона, либо сам материал, если он не наш
        public static Material Source(Material _ghost)
        {
            // Linear reverse search over both clone caches, ghost first; for a material that
            // neither cache produced it returns the same material, which Repair reads as "not
            // ours".
            foreach (KeyValuePair<Material, Material> p in _ghostMats)
            {
                if (p.Value == _ghost)
                {
                    return p.Key;
                }
            }
            foreach (KeyValuePair<Material, Material> p in _stuckMats)
            {
                if (p.Value == _ghost)
                {
                    return p.Key;
                }
            }
            return _ghost;
        }

        // сломан: шейдера нет или он не поддерживается, либо пропала текстура у клона, что был с ней
        public static bool Broken(Material _m)
        {
            // A missing material counts as not broken, so callers never try to repair an empty
            // slot.
            if (_m == null)
            {
                return false;
            }
            // The internal error shader is what Unity assigns when a shader fails, so it counts as
            // broken just like a missing or unsupported shader.
            if (_m.shader == null || !_m.shader.isSupported
                || _m.shader.name == "Hidden/InternalErrorShader")
            {
                return true;
            }
            // A missing main texture counts as a break only for clones that had one when they were
            // made; clones listed in _texless were already empty at creation.
            return _m.HasProperty("_MainTex") && _m.mainTexture == null && !_texless.Contains(_m);
        }

        /// <summary>
        /// Rebuilds a broken clone from its source. Returns true when _fixed can be used: either
        /// the material was not ours and stays unchanged, or a fresh clone came out whole. Returns
        /// false when the fresh clone is still broken, and then it may start a full bundle reload.
        /// </summary>
        public static bool Repair(Material _broken, bool _stuck, out Material _fixed)
        {
            Material raw = Source(_broken);
            bool texLost = _broken.HasProperty("_MainTex") && _broken.mainTexture == null;
            Debug.Log("[NecromancerTome] CinerariumGenie: материал духа сломан ("
                + (texLost ? "текстура пропала, шейдер '" + (_broken.shader != null ? _broken.shader.name : "null") + "' жив"
                : "шейдер " + (_broken.shader != null ? _broken.shader.name : "null"))
                + ", исходный материал '" + (raw != null ? raw.name : "null") + "' - шейдер "
                + (raw != null && raw.shader != null ? raw.shader.name + (raw.shader.isSupported ? "" : " НЕ поддерживается") : "null")
                + ", текстура " + (raw != null && raw.HasProperty("_MainTex") && raw.mainTexture != null ? "есть" : "НЕТ")
                + ", Standard " + (Shader.Find("Standard") != null ? "есть" : "НЕ найден") + ")");

            // Nothing to rebuild from, so the caller keeps its material as it is and gets true.
            if (raw == null || raw == _broken)
            {
                _fixed = _broken;
                return true;
            }
            // исходник сам остался без текстуры: новый клон его не спасет
            bool texGone = raw.HasProperty("_MainTex") && raw.mainTexture == null;

            // The cached clone is the broken one, so removing it makes Ghost or Stuck build a new
            // clone instead of returning the old one.
            _ghostMats.Remove(raw);
            _stuckMats.Remove(raw);
            // _stuck picks the same kind of clone as the one being replaced.
            _fixed = _stuck ? Stuck(raw) : Ghost(raw);
            if (!texGone && !Broken(_fixed))
            {
                return true;
            }
            // A source that lost its texture, or a new clone that is still broken, means the
            // bundle assets themselves are gone, so only a reload can help; that reload may still
            // be skipped by the 60-second pause.
            if (ReloadBroken)
            {
                ReloadAll();
            }
            return false;
        }

        /// <summary>
        /// Drops every cached clone and texture copy, loads the prefab again and hands each live
        /// spirit new source materials through Wear. It runs at most once per 60 seconds of
        /// Time.time.
        /// </summary>
        public static void ReloadAll()
        {
            if (Time.time < _nextReload)
            {
                return;
            }
            _nextReload = Time.time + 60f;

            Debug.Log("[NecromancerTome] CinerariumGenie: модель умерла целиком - перезагружаю бандл, духов на сцене " + Live.Count);
            // Entries whose value equals the key are bundle textures kept after a failed copy;
            // they are not ours to destroy.
            foreach (KeyValuePair<Texture, Texture> t in _ownTex)
            {
                if (t.Value != null && t.Value != t.Key)
                {
                    Object.Destroy(t.Value);
                }
            }
            _ownTex.Clear();

            // Clearing the caches leaves the old clones on scene renderers until Wear replaces
            // them.
            _eyeMats.Clear();
            _ghostMats.Clear();
            _stuckMats.Clear();
            _texless.Clear();
            _prefab = null;
            _tried = false;
            if (!Load())
            {
                Debug.Log("[NecromancerTome] CinerariumGenie: ПЕРЕЗАГРУЗКА НЕ УДАЛАСЬ - модель не грузится: " + ModelPath);
                return;
            }

            // чистый инстанс только чтобы взять исходные shared-материалы: у духов на сцене они уже заменены клонами
            GameObject pristine = Object.Instantiate(_prefab);
            // Deactivating the throwaway instance keeps its components from running during the
            // frame before Destroy takes effect.
            pristine.SetActive(false);
            Dictionary<string, Material[]> fresh = new Dictionary<string, Material[]>();
            foreach (Renderer r in pristine.GetComponentsInChildren<Renderer>(true))
            {
                // Keyed by renderer name, so if two renderers share a name, the later one's
                // materials win.
                fresh[r.name] = r.sharedMaterials;
            }
            Object.Destroy(pristine);

            // Going backwards keeps the loop valid if Wear removes its spirit from Live.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Live[i].Wear(fresh);
            }
        }

        // перезагрузка руками, без ожидания паузы
        public static void ForceReload()
        {
            // Zeroing the deadline lets the next ReloadAll pass the check; that call then sets a
            // new 60-second pause.
            _nextReload = 0;
            ReloadAll();
        }

        /// <summary>
        /// Makes a copy of a texture that we own, by blitting it through a temporary RenderTexture
        /// and reading the pixels back, so the source does not need to be readable. The result is
        /// cached per source; on failure the source itself is cached, so a failed copy is not tried
        /// again.
        /// </summary>
        private static Texture Own(Texture _src)
        {
            if (_src == null || !OwnTex)
            {
                return _src;
            }
            Texture cached;
            // A cached copy that Unity has destroyed compares equal to null and is made again.
            if (_ownTex.TryGetValue(_src, out cached) && cached != null)
            {
                return cached;
            }

            Texture2D copy = null;
            RenderTexture tmp = null;
            RenderTexture prev = RenderTexture.active;
            try
            {
                // Limits the longer side to 1024 and rounds both sides down to a multiple of 4, at
                // least 4. For 2048x1024, k is 0.5, giving 1024x512. For 1022x10, k is 1, giving
                // 1020x8.
                float k = Mathf.Min(1f, 1024f / Mathf.Max(_src.width, _src.height));
                int w = Mathf.Max(4, (int)(_src.width * k) / 4 * 4);
                int h = Mathf.Max(4, (int)(_src.height * k) / 4 * 4);
                // sRGB read-write keeps color values the same through the blit and the read-back.
                tmp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(_src, tmp);
                RenderTexture.active = tmp;
                copy = new Texture2D(w, h, TextureFormat.RGBA32, true);
                copy.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                copy.name = _src.name + "_own";
                // Compressing before Apply(true, true) builds the mipmaps, then frees the CPU
                // copy, so the texture can no longer be read.
                copy.Compress(false);
                copy.Apply(true, true);
            }
            catch (System.Exception e)
            {
                Debug.LogError("[NecromancerTome] CinerariumGenie: не вышло скопировать текстуру '" + _src.name + "': " + e.Message);
                if (copy != null)
                {
                    Object.Destroy(copy);
                }
                copy = null;
            }
            finally
            {
                // Puts back the render target the caller had, even after an exception, and returns
                // the temporary texture to Unity's pool.
                RenderTexture.active = prev;
                if (tmp != null)
                {
                    RenderTexture.ReleaseTemporary(tmp);
                }
            }

            Texture result = copy != null ? copy : _src;
            _ownTex[_src] = result;
            return result;
        }

        /// <summary>
        /// Swaps every texture on the material for our own copy, so the clone no longer depends on
        /// the bundle's textures.
        /// </summary>
        private static void OwnTextures(Material _m)
        {
            if (_m == null)
            {
                return;
            }
            foreach (string prop in _m.GetTexturePropertyNames())
            {
                Texture t = _m.GetTexture(prop);
                if (t != null)
                {
                    _m.SetTexture(prop, Own(t));
                }
            }
        }

        /// <summary>
        /// Returns the cached ghost clone of a source, or builds one: Standard shader when it can
        /// be found, no gloss or metal, the main texture reused as emission, colors from SetLook. A
        /// clone that ends up without a main texture is added to _texless.
        /// </summary>
        public static Material Ghost(Material _src)
        {
            if (_src == null)
            {
                return null;
            }
            Material g;
            if (_ghostMats.TryGetValue(_src, out g) && g != null)
            {
                return g;
            }

            g = new Material(_src);
            g.name = _src.name + "_ghost";

            // If Standard cannot be found, the clone keeps the source shader, and the property and
            // keyword calls below only take effect where that shader has them.
            Shader std = Shader.Find("Standard");
            if (std != null && g.shader != std)
            {
                g.shader = std;
            }
            g.SetFloat("_Mode", 2);
            g.SetOverrideTag("RenderType", "Transparent");
            // Unity blend values One/One make the blend additive; SetLook sets these again from
            // Solid.
            g.SetInt("_SrcBlend", 1);
            g.SetInt("_DstBlend", 1);
            g.SetInt("_ZWrite", 0);
            g.DisableKeyword("_ALPHATEST_ON");
            g.DisableKeyword("_ALPHABLEND_ON");
            g.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            if (g.HasProperty("_Glossiness"))
            {
                g.SetFloat("_Glossiness", 0f);
            }
            if (g.HasProperty("_Metallic"))
            {
                g.SetFloat("_Metallic", 0f);
            }

            // Textures are swapped before the emission map is set below, so emission uses the
            // owned copy.
            OwnTextures(g);

            // свечение по той же текстуре, что и альбедо
            if (g.HasProperty("_EmissionMap") && g.HasProperty("_MainTex"))
            {
                g.SetTexture("_EmissionMap", g.GetTexture("_MainTex"));
                g.EnableKeyword("_EMISSION");
                // With no global illumination flags, the glow only lights the spirit itself, not
                // the baked lighting around it.
                g.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }

            SetLook(g);

            // Recording this lets Broken tell a clone that was always without a texture from one
            // that lost it.
            if (g.HasProperty("_MainTex") && g.mainTexture == null)
            {
                _texless.Add(g);
                Debug.Log("[NecromancerTome] CinerariumGenie: клон '" + g.name + "' без текстуры - не было с рождения или исходник умер (#70)");
            }

            _ghostMats[_src] = g;
            return g;
        }

        // перекрасить готовые клоны после смены Tint/Glow/Alpha/Solid
        public static void ApplyLook()
        {
            // Only ghost clones are restyled; stuck and eye clones keep their look.
            foreach (Material g in _ghostMats.Values)
            {
                SetLook(g);
            }
        }

        /// <summary>
        /// Solid makes the clone opaque: blend One/Zero, depth write on, queue 2000, full tint,
        /// emission at half strength. Otherwise it stays additive with no depth write at queue
        /// 3000. With the default Tint and Alpha 0.3, the color is (0.165, 0.225, 0.3) and the
        /// emission is (0.1925, 0.2625, 0.35).
        /// </summary>
        private static void SetLook(Material _m)
        {
            if (_m == null)
            {
                return;
            }
            _m.SetInt("_SrcBlend", 1);
            // An alpha of 1 does not fade anything under additive blending; transparency comes
            // from scaling the RGB values by Alpha.
            _m.SetInt("_DstBlend", Solid ? 0 : 1);
            _m.SetInt("_ZWrite", Solid ? 1 : 0);
            _m.SetOverrideTag("RenderType", Solid ? "Opaque" : "Transparent");
            _m.renderQueue = Solid ? 2000 : 3000;
            if (Solid)
            {
                if (_m.HasProperty("_Color"))
                {
                    _m.color = new Color(Tint.r, Tint.g, Tint.b, 1f);
                }
                if (_m.HasProperty("_EmissionColor"))
                {
                    _m.SetColor("_EmissionColor", new Color(Tint.r * Glow * 0.5f, Tint.g * Glow * 0.5f, Tint.b * Glow * 0.5f, 1f));
                }
            }
            else
            {
                if (_m.HasProperty("_Color"))
                {
                    _m.color = new Color(Tint.r * Alpha, Tint.g * Alpha, Tint.b * Alpha, 1f);
                }
                if (_m.HasProperty("_EmissionColor"))
                {
                    _m.SetColor("_EmissionColor", new Color(Tint.r * Glow, Tint.g * Glow, Tint.b * Glow, 1f));
                }
            }
        }

        // темный полупрозрачный клон: alpha blend с записью глубины
        public static Material Stuck(Material _src)
        {
            if (_src == null)
            {
                return null;
            }
            Material g;
            if (_stuckMats.TryGetValue(_src, out g) && g != null)
            {
                return g;
            }

            g = new Material(_src);
            g.name = _src.name + "_stuck";
            Shader std = Shader.Find("Standard");
            if (std != null && g.shader != std)
            {
                g.shader = std;
            }
            g.SetFloat("_Mode", 2);
            g.SetOverrideTag("RenderType", "Transparent");
            // Unity blend values SrcAlpha/OneMinusSrcAlpha, together with depth writing, give the
            // alpha blend the comment above describes.
            g.SetInt("_SrcBlend", 5);
            g.SetInt("_DstBlend", 10);
            g.SetInt("_ZWrite", 1);
            g.DisableKeyword("_ALPHATEST_ON");
            g.EnableKeyword("_ALPHABLEND_ON");
            g.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            g.renderQueue = 3000;
            if (g.HasProperty("_Color"))
            {
                // This near-black color with alpha 0.8 is set only here; SetLook and ApplyLook
                // never change stuck clones.
                g.color = new Color(0.04f, 0.035f, 0.045f, 0.8f);
            }

            OwnTextures(g);

            // как в Ghost: клон без текстуры запоминаем
            if (g.HasProperty("_MainTex") && g.mainTexture == null)
            {
                _texless.Add(g);
                Debug.Log("[NecromancerTome] CinerariumGenie: клон '" + g.name + "' без текстуры - не было с рождения или исходник умер (#70)");
            }

            _stuckMats[_src] = g;
            return g;
        }

        /// <summary>
        /// Eye clones are plain copies with owned textures; they keep the source shader and colors
        /// and are never tinted.
        /// </summary>
        public static Material Eye(Material _src)
        {
            if (_src == null)
            {
                return null;
            }
            Material m;
            if (_eyeMats.TryGetValue(_src, out m) && m != null)
            {
                return m;
            }
            m = new Material(_src) { name = _src.name + "_eye" };
            OwnTextures(m);
            _eyeMats[_src] = m;
            return m;
        }
    }
}
