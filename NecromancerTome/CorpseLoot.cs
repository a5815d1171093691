/*
 * Turns dead zombies into searchable, red-tinted loot corpses, and drives a nine-sector toggle
 * panel for the current urn. MarkCorpse registers a corpse's id, gives it a loot bag, lengthens
 * its stay and tints its textures. The Harmony patches let players search it, and the server fills
 * the bag on first open. RetryPendingTints is the periodic pass: it re-registers corpses found
 * after loading, removes looted and emptied ones, frees tint resources of vanished ones and
 * retries tints that failed. All shared state lives in static collections keyed by entity id or
 * texture, with tinted textures reference-counted across corpses.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Panel of nine sector cells, each with a frame, bound to children named "s0".."s8" and
    /// "f0".."f8"; it is shown only while the current urn reports IsBigZone.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public class XUiC_NecroUrnZone : XUiController
    {
        public override void Init()
        {
            base.Init();
            // The loop index is copied into sector because a lambda capturing s itself would see
            // its final value, 9, on every press.
            for (int s = 0; s < _cells.Length; s++)
            {
                var sector = s;
                _cells[s] = GetChildById("s" + s);
                _frames[s] = GetChildById("f" + s);
                // A missing cell child is skipped, so no handler is attached and Refresh leaves
                // that slot alone.
                if (_cells[s] != null)
                    _cells[s].OnPress += (_x, _m) => Toggle(sector);
            }
        }

        public override void OnOpen()
        {
            base.OnOpen();
            Refresh();
        }

        private void Toggle(int _s)
        {
            // With no urn, a press does nothing and the panel is not redrawn.
            var urn = CinerariumContents.Urn;
            if (urn == null)
                return;

            urn.ToggleSector(_s);
            Refresh();
        }

        /// <summary>
        /// Reads the urn afresh on every call, so it reflects changes made elsewhere between opens.
        /// </summary>
        private void Refresh()
        {
            var urn = CinerariumContents.Urn;
            bool big = urn != null && urn.IsBigZone;
            // Hiding the whole view and returning early means sector colours are only updated
            // while the panel is visible.
            ViewComponent.IsVisible = big;
            if (!big)
                return;

            for (int s = 0; s < _cells.Length; s++)
            {
                bool on = urn.SectorOn(s);
                var cell = _cells[s]?.ViewComponent as XUiV_Sprite;
                if (cell != null)
                {
                    // Cell fill and tooltip key both follow the same SectorOn result, so colour
                    // and text always agree.
                    cell.Color = on ? On : Off;
                    cell.ToolTip = Localization.Get(on ? "necroZoneSectorOn" : "necroZoneSectorOff");
                }
                var frame = _frames[s]?.ViewComponent as XUiV_Sprite;
                if (frame != null)
                    frame.Color = on ? FrameOn : FrameOff;
            }
        }

        /// <summary>
        /// Both arrays have a fixed length of nine, and Init and Refresh loop over _cells.Length,
        /// so the count of sectors comes from here.
        /// </summary>
        private readonly XUiController[] _cells = new XUiController[9];
        private readonly XUiController[] _frames = new XUiController[9];
        private static readonly Color On = new Color(0.30f, 0.60f, 0.45f, 0.90f);
        private static readonly Color Off = new Color(0.12f, 0.12f, 0.12f, 0.90f);
        private static readonly Color FrameOn = new Color(0.55f, 0.90f, 0.75f, 1.00f);
        private static readonly Color FrameOff = new Color(0.95f, 0.30f, 0.25f, 1.00f);
    }


    /// <summary>
    /// Static registry and helpers for searchable corpses; every collection at the bottom is shared
    /// process-wide and keyed by entity id or texture.
    /// </summary>
    public static class CorpseLoot
    {
        /// <summary>
        /// Multiplied into each pixel's RGB in Tint; alpha is left unchanged.
        /// </summary>
        public static readonly Color CorpseTint = new Color(0.55f, 0.12f, 0.16f);

        /// <summary>
        /// Scaled by 20 when written to timeStayAfterDeath, so 300 becomes 6000.
        /// </summary>
        public const float CorpseSecondsAfterDeath = 300f;

        public const string SearchCommand = "search";
        public const string SearchIcon = "hand";
        public const string VictimLootList = "zPackVictim";

        /// <summary>
        /// Used once a corpse has been opened: 3600 * 20 = 72000.
        /// </summary>
        public const float OpenedCorpseSecondsAfterDeath = 3600f;

        /// <summary>
        /// Upper bound on the longer side of a tinted copy; larger sources are scaled down in Tint.
        /// </summary>
        public const int MaxTintSize = 1024;

        /// <summary>
        /// Window after MarkCorpse during which RetryPendingTints re-tints the corpse on every
        /// pass.
        /// </summary>
        public const float RetintSeconds = 30f;

        /// <summary>
        /// Order matters: corpses present after load are registered first, emptied ones are removed
        /// next, and only then are vanished corpses released, so a corpse removed in this pass can
        /// be released in the same pass once its renderers are gone.
        /// </summary>
        public static void RetryPendingTints(World _world)
        {
            if (_world != null)
            {
                RestoreLoadedCorpses(_world);
                RemoveEmptiedCorpses(_world);
            }

            // Runs even with a null world, and returns at once in that case.
            ReleaseGoneCorpses(_world);

            if (PendingTint.Count == 0 || _world == null)
                return;

            // Finished ids are collected and removed after the loop because a HashSet cannot be
            // changed while it is being enumerated.
            var done = new List<int>();
            foreach (var id in PendingTint)
            {
                var entity = _world.GetEntity(id);
                // An entity that no longer exists is dropped as well; otherwise the id stays
                // pending until TintCorpse returns true.
                if (entity == null || TintCorpse(entity))
                    done.Add(id);
            }
            foreach (var id in done)
                PendingTint.Remove(id);

            foreach (var id in SearchableCorpses)
            {
                // Only corpses with a record whose RetintUntil is still in the future are
                // re-tinted; e.g. marked at time 100, they are revisited until time 130.
                if (!Tinted.TryGetValue(id, out var record) || Time.time >= record.RetintUntil)
                    continue;

                var corpse = _world.GetEntity(id);
                if (corpse != null)
                {
                    // Repeating the tint is cheap for parts already done, because TintRenderers
                    // skips materials whose albedo is already a tinted texture.
                    TintCorpse(corpse);
                    TintDismemberedParts(corpse);
                }
            }
        }

        /// <summary>
        /// A record is released only when its entity is gone from the world and every renderer it
        /// collected reports null, which for Unity objects also covers destroyed ones.
        /// </summary>
        public static void ReleaseGoneCorpses(World _world)
        {
            if (Tinted.Count == 0 || _world == null)
                return;

            List<int> gone = null;
            foreach (var pair in Tinted)
            {
                if (_world.GetEntity(pair.Key) != null)
                    continue;

                bool alive = false;
                foreach (var r in pair.Value.Renderers)
                {
                    if (r != null)
                    {
                        alive = true;
                        break;
                    }
                }
                if (alive)
                    continue;

                if (gone == null)
                    gone = new List<int>();
                gone.Add(pair.Key);
            }

            if (gone == null)
                return;

            // The record is deleted from both id collections before its resources are freed, so
            // later passes no longer see it.
            foreach (var id in gone)
            {
                var record = Tinted[id];
                Tinted.Remove(id);
                SearchableCorpses.Remove(id);

                // These are the per-renderer material instances collected in TintRenderers, so
                // destroying them does not touch shared assets.
                foreach (var material in record.Materials)
                {
                    if (material != null)
                        UnityEngine.Object.Destroy(material);
                }
                foreach (var tex in record.Textures)
                    ReleaseTexture(tex);
            }

            Debug.Log("[NecromancerTome] CorpseLoot: убрано за исчезнувшими трупами: " + gone.Count
                + ", осталось трупов " + Tinted.Count + ", текстур " + TextureUsers.Count);
        }

        /// <summary>
        /// Reference-counted release: each corpse record holding the texture adds one use, and the
        /// texture is destroyed only when the last use goes, e.g. 3 uses becomes 2 and returns.
        /// </summary>
        public static void ReleaseTexture(Texture2D _texture)
        {
            // Null or untracked textures are ignored, so a second release of an already destroyed
            // texture does nothing.
            if (_texture == null || !TextureUsers.TryGetValue(_texture, out int uses))
                return;

            if (uses > 1)
            {
                TextureUsers[_texture] = uses - 1;
                return;
            }

            TextureUsers.Remove(_texture);

            // Every cache entry pointing to this result is removed, so a later Tint of the same
            // source builds a new copy instead of returning the destroyed one.
            var sources = new List<Texture>();
            foreach (var pair in TintedTextures)
            {
                if (pair.Value == _texture)
                    sources.Add(pair.Key);
            }
            foreach (var source in sources)
                TintedTextures.Remove(source);
            TintedTextureSet.Remove(_texture);

            UnityEngine.Object.Destroy(_texture);
        }

        public static bool IsSearchable(Entity _entity)
            => _entity != null && SearchableCorpses.Contains(_entity.entityId);

        /// <summary>
        /// Registers the victim, gives it a bag, sets its stay to 6000 and opens a 30-second
        /// re-tint window; if nothing could be tinted yet, the id is queued for RetryPendingTints.
        /// </summary>
        public static void MarkCorpse(EntityAlive _victim)
        {
            if (_victim == null)
                return;

            SearchableCorpses.Add(_victim.entityId);
            GiveBag(_victim);

            _victim.timeStayAfterDeath = (int)(CorpseSecondsAfterDeath * 20f);

            _victim.activationCommands = null;

            // An existing record is reused so its renderers, materials and texture counts carry
            // over.
            if (!Tinted.TryGetValue(_victim.entityId, out var record))
            {
                record = new TintedCorpse();
                Tinted[_victim.entityId] = record;
            }
            record.RetintUntil = Time.time + RetintSeconds;

            if (!TintCorpse(_victim))
                PendingTint.Add(_victim.entityId);

            Debug.Log("[NecromancerTome] CorpseLoot: труп " + _victim.entityId
                + " помечен как обыскиваемый, лежит " + CorpseSecondsAfterDeath + " с");
        }

        /// <summary>
        /// Returns false when the entity has no renderers yet, which is what keeps it in
        /// PendingTint.
        /// </summary>
        public static bool TintCorpse(Entity _corpse)
        {
            var renderers = _corpse.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0)
                return false;

            if (!Tinted.TryGetValue(_corpse.entityId, out var record))
            {
                record = new TintedCorpse();
                Tinted[_corpse.entityId] = record;
            }

            int changed = TintRenderers(renderers, record);
            if (changed > 0)
                Debug.Log("[NecromancerTome] CorpseLoot: труп " + _corpse.entityId + " перекрашен, материалов " + changed);

            // True also when nothing changed this time but the record already holds tinted
            // textures, so a corpse tinted earlier counts as done.
            return changed > 0 || record.Textures.Count > 0;
        }

        /// <summary>
        /// Returns the number of material slots given a tinted texture and records every renderer
        /// and material touched for later cleanup.
        /// </summary>
        private static int TintRenderers(Renderer[] _renderers, TintedCorpse _record)
        {
            int changed = 0;

            foreach (var renderer in _renderers)
            {
                // Particle renderers are skipped, so effects on the corpse keep their colours.
                if (renderer == null || renderer is ParticleSystemRenderer)
                    continue;

                var shared = renderer.sharedMaterials;
                if (shared == null || shared.Length == 0)
                    continue;

                // Reading materials gives this renderer its own instances, so the tint does not
                // spread to other entities sharing the same material.
                var materials = renderer.materials;
                if (!_record.Renderers.Contains(renderer))
                    _record.Renderers.Add(renderer);

                // Bounded by both arrays so a slot present in only one of them is never indexed.
                for (int m = 0; m < materials.Length && m < shared.Length; m++)
                {
                    var material = materials[m];
                    if (material == null)
                        continue;

                    if (!_record.Materials.Contains(material))
                        _record.Materials.Add(material);

                    // A null result means the material has no recognised albedo property and is
                    // left untouched.
                    string property = GhostTraderPatch.FindAlbedoProperty(material);
                    if (property == null)
                        continue;

                    // Prevents tinting twice: a texture already produced by Tint would otherwise
                    // be darkened again on every retint pass.
                    if (material.GetTexture(property) is Texture2D current && TintedTextureSet.Contains(current))
                        continue;

                    var tinted = Tint(material.GetTexture(property));
                    if (tinted == null)
                        continue;

                    material.SetTexture(property, tinted);

                    // A corpse adds only one use per distinct tinted texture, however many
                    // materials share it, matching the single ReleaseTexture call per texture in
                    // ReleaseGoneCorpses.
                    if (!_record.Textures.Contains(tinted))
                    {
                        _record.Textures.Add(tinted);
                        TextureUsers.TryGetValue(tinted, out int uses);
                        TextureUsers[tinted] = uses + 1;
                    }
                    changed++;
                }
            }

            return changed;
        }

        /// <summary>
        /// Tints the renderers of both the in-place and the detached piece of each severed limb,
        /// using the same record as the body so cleanup covers them too.
        /// </summary>
        public static void TintDismemberedParts(Entity _corpse)
        {
            var victim = _corpse as EntityAlive;
            // Non-zombie avatars and entities without a model are skipped.
            if (!(victim?.emodel?.avatarController is AvatarZombieController avatar))
                return;

            var parts = avatar.dismemberedParts;
            if (parts == null || parts.Count == 0)
                return;

            if (!Tinted.TryGetValue(_corpse.entityId, out var record))
            {
                record = new TintedCorpse();
                Tinted[_corpse.entityId] = record;
            }

            int changed = 0;
            foreach (var part in parts)
            {
                if (part == null)
                    continue;
                if (part.prefabT != null)
                    changed += TintRenderers(part.prefabT.GetComponentsInChildren<Renderer>(true), record);
                if (part.detachT != null)
                    changed += TintRenderers(part.detachT.GetComponentsInChildren<Renderer>(true), record);
            }

            if (changed > 0)
                Debug.Log("[NecromancerTome] CorpseLoot: расчленённая часть трупа " + _corpse.entityId + " перекрашена, материалов " + changed);
        }

        /// <summary>
        /// Returns a cached, darkened, possibly downscaled copy of a texture; each source is
        /// processed at most once, and a failure is cached as null, so that source is not retried.
        /// </summary>
        public static Texture2D Tint(Texture _source)
        {
            if (_source == null)
                return null;

            if (TintedTextures.TryGetValue(_source, out var cached))
                return cached;

            Texture2D result = null;
            RenderTexture render = null;
            var restore = RenderTexture.active;
            try
            {
                // Example: a 4096x2048 source gives ratio 1024/4096 = 0.25 and a 1024x512 copy; a
                // 600x300 source keeps ratio 1.
                float ratio = Mathf.Min(1f, MaxTintSize / (float)Mathf.Max(_source.width, _source.height));
                // Sizes are rounded down to a multiple of 4 with a minimum of 4, since Compress
                // works on 4x4 blocks: 1023 becomes 1020, and 2 becomes 4.
                int width = Mathf.Max(4, ((int)(_source.width * ratio)) / 4 * 4);
                int height = Mathf.Max(4, ((int)(_source.height * ratio)) / 4 * 4);

                // Blitting into a temporary target resizes the source and also reads textures that
                // are not CPU-readable; the previous active target is restored in finally.
                render = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(_source, render);
                RenderTexture.active = render;

                result = new Texture2D(width, height, TextureFormat.RGBA32, false);
                result.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);

                var pixels = result.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    var pixel = pixels[i];
                    // Each channel is scaled and truncated: red 200 becomes 110, green 200 becomes
                    // 24.
                    pixel.r = (byte)(pixel.r * CorpseTint.r);
                    pixel.g = (byte)(pixel.g * CorpseTint.g);
                    pixel.b = (byte)(pixel.b * CorpseTint.b);
                    pixels[i] = pixel;
                }
                result.SetPixels32(pixels);
                // Apply with makeNoLongerReadable true frees the CPU-side copy once the pixels are
                // uploaded.
                result.Compress(false);
                result.Apply(false, true);
            }
            catch (Exception ex)
            {
                Debug.LogError("[NecromancerTome] CorpseLoot: не удалось перекрасить текстуру '" + _source.name + "': " + ex.Message);
                if (result != null)
                    UnityEngine.Object.Destroy(result);
                result = null;
            }
            finally
            {
                RenderTexture.active = restore;
                if (render != null)
                    RenderTexture.ReleaseTemporary(render);
            }

            // Stored even when result is null, recording the failure for this source.
            TintedTextures[_source] = result;
            if (result != null)
                TintedTextureSet.Add(result);

            return result;
        }

        /// <summary>
        /// Sets the victim loot list, then makes sure there is a bag with slots; a bag that already
        /// has slots keeps its size and contents.
        /// </summary>
        public static void GiveBag(EntityAlive _corpse)
        {
            _corpse.lootList = VictimLootList;

            if (_corpse.bag != null && _corpse.bag.SlotCount > 0)
                return;

            var container = LootContainer.GetLootContainer(VictimLootList, false);
            if (container == null)
            {
                Debug.LogWarning("[NecromancerTome] CorpseLoot: нет списка добычи 'zPackVictim' - труп " + _corpse.entityId + " откроется пустым");
                return;
            }

            // Bag size comes from the loot container definition, whether the bag is new or
            // resized.
            if (_corpse.bag == null)
                _corpse.bag = new Bag(container.size, XUiC_ItemStack.StackLocationTypes.LooseLootList, _corpse);
            else
                _corpse.bag.Resize(container.size);
        }

        /// <summary>
        /// Finds dead zombies with a non-empty bag that are not yet registered, as after a world
        /// load, and marks them again.
        /// </summary>
        public static void RestoreLoadedCorpses(World _world)
        {
            var entities = _world.Entities.list;
            for (int i = 0; i < entities.Count; i++)
            {
                if (!(entities[i] is EntityAlive entity) || !entity.IsDead())
                    continue;
                if (SearchableCorpses.Contains(entity.entityId))
                    continue;
                if (entity.bag == null || entity.bag.SlotCount == 0)
                    continue;
                if (!entity.HasAnyTags(ZombieTag))
                    continue;

                MarkCorpse(entity);

                // A bag already touched means the corpse was opened before, so it gets the longer
                // stay instead of the 6000 set by MarkCorpse.
                bool opened = entity.bag != null && entity.bag.Touched;
                if (opened)
                    entity.timeStayAfterDeath = (int)(OpenedCorpseSecondsAfterDeath * 20f);

                Debug.Log("[NecromancerTome] CorpseLoot: труп " + entity.entityId + " восстановлен после загрузки" + (opened ? " (уже открывали)" : ""));
            }
        }

        /// <summary>
        /// Server-only removal of corpses whose bag has been opened, emptied and is no longer
        /// locked by a player.
        /// </summary>
        public static void RemoveEmptiedCorpses(World _world)
        {
            if (SearchableCorpses.Count == 0 || !ConnectionManager.Instance.IsServer)
                return;

            List<int> empty = null;
            foreach (var id in SearchableCorpses)
            {
                // Ids whose entity is not loaded are kept, so they can be checked again later.
                var corpse = _world.GetEntity(id) as EntityAlive;
                if (corpse == null)
                    continue;

                if (corpse.bag != null && corpse.bag.Touched && corpse.bag.IsEmpty() && !LockManager.Instance.IsLockedServer(corpse,0))
                {
                    if (empty == null)
                        empty = new List<int>();
                    empty.Add(id);
                }
            }

            if (empty == null)
                return;

            // Removal happens after enumeration because it changes SearchableCorpses.
            foreach (var id in empty)
            {
                SearchableCorpses.Remove(id);

                var corpse = _world.GetEntity(id) as EntityAlive;
                if (corpse != null)
                {
                    // Severed limbs are cleaned up before the entity is removed.
                    if (corpse.emodel?.avatarController is AvatarZombieController avatar)
                        avatar.CleanupDismemberedLimbs();
                }

                _world.RemoveEntity(id, EnumRemoveEntityReason.Unloaded);
                Debug.Log("[NecromancerTome] CorpseLoot: труп " + id + " опустошён и убран");
            }
        }

        /// <summary>
        /// Entity ids of corpses that can be searched; every patch checks this set through
        /// IsSearchable.
        /// </summary>
        public static readonly HashSet<int> SearchableCorpses = new HashSet<int>();

        /// <summary>
        /// Ids whose tint found no renderers yet and is retried by RetryPendingTints.
        /// </summary>
        public static readonly HashSet<int> PendingTint = new HashSet<int>();

        public static readonly Dictionary<int, TintedCorpse> Tinted = new Dictionary<int, TintedCorpse>();

        /// <summary>
        /// Number of corpse records holding each tinted texture; ReleaseTexture destroys a texture
        /// when its count would drop to zero.
        /// </summary>
        public static readonly Dictionary<Texture2D, int> TextureUsers = new Dictionary<Texture2D, int>();

        public static readonly FastTags<TagGroup.Global> ZombieTag = FastTags<TagGroup.Global>.Parse("zombie");

        /// <summary>
        /// Everything created or changed for one corpse, kept until ReleaseGoneCorpses frees it.
        /// </summary>
        public class TintedCorpse
        {
            public float RetintUntil;
            public readonly List<Renderer> Renderers = new List<Renderer>();
            public readonly List<Material> Materials = new List<Material>();
            public readonly List<Texture2D> Textures = new List<Texture2D>();
        }

        /// <summary>
        /// Source texture to tinted copy, including null for sources that failed.
        /// </summary>
        public static readonly Dictionary<Texture, Texture2D> TintedTextures = new Dictionary<Texture, Texture2D>();

        /// <summary>
        /// Every tinted texture produced, used to recognise slots that are already tinted.
        /// </summary>
        public static readonly HashSet<Texture2D> TintedTextureSet = new HashSet<Texture2D>();
    }

    [HarmonyPatch(typeof(EntityAlive), "InitLocalActivationCommands")]
    public static class Patch_EntityAlive_InitLocalActivationCommands_Corpse
    {
        /// <summary>
        /// Adds the search action only for registered corpses.
        /// </summary>
        public static void Postfix(EntityAlive __instance, Action<EntityActivationCommand> _addCallback)
        {
            if (!CorpseLoot.IsSearchable(__instance))
                return;

            _addCallback(new EntityActivationCommand(CorpseLoot.SearchCommand, CorpseLoot.SearchIcon));
        }
    }

    [HarmonyPatch(typeof(EntityAlive), "AllowActivationCommand")]
    public static class Patch_EntityAlive_AllowActivationCommand_Corpse
    {
        /// <summary>
        /// Only the search command is affected; for any other command the original result stands.
        /// </summary>
        public static void Postfix(EntityAlive __instance, ReadOnlySpan<char> _commandName, ref bool __result)
        {
            if (!MemoryExtensions.Equals(_commandName, CorpseLoot.SearchCommand.AsSpan(), StringComparison.Ordinal))
                return;

            __result = CorpseLoot.IsSearchable(__instance);
        }
    }

    [HarmonyPatch(typeof(EntityAlive), "GetActivationText")]
    public static class Patch_EntityAlive_GetActivationText_Corpse
    {
        /// <summary>
        /// Replaces the prompt for registered corpses; the format gets the activation key bindings
        /// as argument 0 and the localized name as argument 1.
        /// </summary>
        public static void Postfix(EntityAlive __instance, ref string __result)
        {
            if (!CorpseLoot.IsSearchable(__instance))
                return;

            var player = GameManager.Instance?.World?.GetPrimaryPlayer();
            if (player == null)
                return;

            var actions = player.playerInput;
            string key = XUiUtils.GetBindingXuiMarkupString(actions.Activate)
                       + XUiUtils.GetBindingXuiMarkupString(actions.PermanentActions.Activate);

            // A null or untouched bag shows the new-loot text, a touched empty bag the empty text,
            // and anything else the touched text.
            string state = __instance.bag == null || !__instance.bag.Touched ? "lootTooltipNew"
                         : __instance.bag.IsEmpty() ? "lootTooltipEmpty"
                         : "lootTooltipTouched";

            __result = string.Format(
                Localization.Get(state),
                key,
                Localization.Get(__instance.LocalizedEntityName));
        }
    }

    [HarmonyPatch(typeof(EntityAlive), "OnEntityActivated")]
    public static class Patch_EntityAlive_OnEntityActivated_Corpse
    {
        public static void Postfix(EntityAlive __instance, EntityActivationCommand _command)
        {
            // Search on a registered corpse asks for a lock; opening follows in the lock response
            // patches.
            if (_command.commandId != CorpseLoot.SearchCommand || !CorpseLoot.IsSearchable(__instance))
                return;

            LockRequestHelper.RequestLocal(__instance);
        }
    }


    [HarmonyPatch(typeof(EntityAlive), "OnLockRequestServer")]
    public static class Patch_EntityAlive_OnLockRequestServer_Corpse
    {
        /// <summary>
        /// Returning false skips the original method and returns __result instead; living or
        /// unregistered entities go to the original.
        /// </summary>
        public static bool Prefix(EntityAlive __instance, int _lockingPlayerID, ref bool __result)
        {
            if (!__instance.IsDead() || !CorpseLoot.IsSearchable(__instance))
                return true;

            if (__instance.bag == null)
            {
                __result = false;
                return false;
            }

            // The first open fills the bag through the loot manager and then calls
            // NecroSkull.Roll; later opens keep whatever the bag holds.
            if (!__instance.bag.Touched)
            {
                GameManager.Instance.lootManager.LootBagOpened(__instance.bag, __instance, _lockingPlayerID);
                NecroSkull.Roll(__instance, __instance.bag);
            }

            // Any open, first or later, sets the 72000 stay.
            __instance.timeStayAfterDeath = (int)(CorpseLoot.OpenedCorpseSecondsAfterDeath * 20f);

            Debug.Log("[NecromancerTome] CorpseLoot: труп " + __instance.entityId + " открыт");

            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(EntityAlive), "OnLockResponseLocal")]
    public static class Patch_EntityAlive_OnLockResponseLocal_Corpse
    {
        /// <summary>
        /// Takes over the client side of a granted lock for registered corpses and opens the bag
        /// window instead of the original handling.
        /// </summary>
        public static bool Prefix(EntityAlive __instance, bool _success, PooledBinaryReader _brServerContext, ref bool __result)
        {
            if (!__instance.IsDead() || !CorpseLoot.IsSearchable(__instance))
                return true;

            __result = false;

            var playerUI = LocalPlayerUI.GetUIForPrimaryPlayer();
            var bag = __instance.bag;
            // A denied lock or missing bag shows the denial tooltip and leaves __result false.
            if (bag == null || !_success)
            {
                if (playerUI != null)
                    GameManager.ShowTooltip(playerUI.entityPlayer, Localization.Get("ttNoInteractItem"), string.Empty, "ui_denied", null, false);
                return false;
            }

            // The flag is read before the item grid; this order has to match how the server
            // context was written.
            bool allowCreativeExpand = _brServerContext.ReadBoolean();
            bag.ItemGrid.ReadInto(_brServerContext, StreamModeRead.Persistency);

            var container = LootContainer.GetLootContainer(__instance.GetLootList(), true);

            var corpse = __instance;
            // The window's callbacks save changes through OnBagModified, release the lock on
            // close, and stay open only while the squared distance is within the squared
            // interaction range.
            XUiC_BagStorageWindowGroup.Open(playerUI.xui, corpse, bag, container,
                Localization.Get(corpse.LocalizedEntityName),
                corpse.OnBagModified,
                () => LockManager.Instance.UnlockRequestLocal(),
                () => corpse.GetDistanceSq(playerUI.entityPlayer) <= Constants.cPlayerInteractDistance * Constants.cPlayerInteractDistance,
                allowCreativeExpand);

            if (container != null && playerUI.entityPlayer != null)
                container.ExecuteBuffActions(corpse.entityId, playerUI.entityPlayer);

            // Marking the grid touched is what the tooltip, restore and removal code later read as
            // opened.
            bag.ItemGrid.Touch();
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(AvatarZombieController), "MakeDismemberedPart")]
    public static class Patch_AvatarZombieController_MakeDismemberedPart_Corpse
    {
        /// <summary>
        /// Each limb created on a registered corpse is tinted right away, so severed parts match
        /// the body.
        /// </summary>
        public static void Postfix(AvatarZombieController __instance)
        {
            var corpse = __instance.entity;
            if (corpse == null || !CorpseLoot.IsSearchable(corpse))
                return;

            CorpseLoot.TintDismemberedParts(corpse);
        }
    }
}
