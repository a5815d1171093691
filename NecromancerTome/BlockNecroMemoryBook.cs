using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome
{
    // The reading place: the "read" command opens the Necromancer's journal
    // (NecroTomeBook). The cover carries the local player's name as author.
    [Preserve]
    public class BlockNecroMemoryBook : Block
    {
        /// <summary>
        /// Built once and shared by every book block, so callers must not modify the array.
        /// </summary>
        private static readonly BlockActivationCommand[] Commands = new BlockActivationCommand[]
        {
            new BlockActivationCommand(ReadCommand, "book", true),
        };

        public const string ReadCommand = "read";

        public override bool HasBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
        {
            return true;
        }

        public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
        {
            return Commands;
        }

        public override string GetActivationText(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
        {
            return string.Format(Localization.Get("necroMemoryBookPrompt"), (_entityFocusing as EntityPlayerLocal)?.playerInput?.Activate.GetBindingString(false) ?? "E");
        }

        public override bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
        {
            // Only the "read" command is handled; any other command name returns false.
            return _commandName == ReadCommand && OnBlockActivated(_world, _blockPos, _blockValue, _player);
        }

        public override bool OnBlockActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
        {
            Open(_player);
            return true;
        }

        public static void Open(EntityPlayerLocal _player)
        {
            var ui = LocalPlayerUI.GetUIForPlayer(_player);
            // Without a UI for the player the journal is not opened.
            if (ui == null)
                return;
            NecroTomeBook.Open(_player);
        }

        public override void OnBlockEntityTransformAfterActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd)
        {
            base.OnBlockEntityTransformAfterActivated(_world, _blockPos, _blockValue, _ebcd);
            // Author signature on the cover: the local player's name, refreshed every time
            // this world's block entity is created - each world shows its own author.
            try
            {
                if (_ebcd?.transform != null)
                    PlaceAuthor(_ebcd.transform);
            }
            catch (System.Exception ex)
            {
                // A failure to place the name is logged and never stops the block entity from
                // being set up.
                Debug.LogWarning("[NecromancerTome] книга памяти: автор не встал - " + ex.Message);
            }
        }

        // Author signature. Coordinates are mesh-local and can be tuned in game with
        // `necroauthor x y z | h N | w N`.
        public static Vector3 AuthorPos = new Vector3(0.0944f, 0.0885f, -0.1534f);
        /// <summary>
        /// Normalized before use, so only its direction matters.
        /// </summary>
        public static Vector3 AuthorUp = new Vector3(-0.4226f, 0f, 0.9063f);
        // Target glyph height and maximum width of the name, in mesh units.
        public static float AuthorHeight = 0.03f;
        public static float AuthorMaxWidth = 0.21f;
        // Deep red lettering.
        public static Color AuthorColor = new Color(0.85f, 0.06f, 0.05f, 1f);

        // Lettering font, loaded from the mod folder.
        private static readonly string FontAsset =
            "#@modfolder(NecromancerTome):Resources/necrobooks?UnifrakturMaguntia-Book.ttf";
        // Name object on the cover; PlaceAuthor reuses it.
        private const string AuthorChild = "NecroAuthor";

        /// <summary>
        /// Loaded on first use and cached for every book after that.
        /// </summary>
        private static Font _font;

        // One place that writes the cover: the name on the plate, lying flat, unmirrored.
        public static void PlaceAuthor(Transform _root)
        {
            var player = GameManager.Instance?.World?.GetPrimaryPlayer();
            string name = player != null ? player.PlayerDisplayName : null;
            var existing = _root.Find(AuthorChild);
            // With no player or an empty name, a name left from an earlier world is removed
            // instead of being kept.
            if (string.IsNullOrEmpty(name))
            {
                if (existing != null)
                    Object.Destroy(existing.gameObject);
                return;
            }
            if (_font == null)
                _font = DataLoader.LoadAsset<Font>(FontAsset);

            // Reuses the existing child, so repeated calls never stack several name objects.
            var go = existing != null ? existing.gameObject : new GameObject(AuthorChild);
            go.layer = _root.gameObject.layer;
            var t = go.transform;
            t.SetParent(_root, false);
            t.localPosition = AuthorPos;
            // +Y is "top of the text" for TextMesh, -Z looks into the card from outside - no mirror on either model side.
            t.localRotation = Quaternion.LookRotation(Vector3.down, AuthorUp.normalized);
            // Scale is reset to 1 here; NecroAuthorFit sets the final scale next frame.
            t.localScale = Vector3.one;

            var tm = go.GetComponent<TextMesh>() ?? go.AddComponent<TextMesh>();
            var mr = go.GetComponent<MeshRenderer>();
            if (_font != null)
            {
                tm.font = _font;
                // The font material is shared, so the shader fallback below changes it for every
                // user of this font.
                mr.sharedMaterial = _font.material;
                // If the font material's shader is missing or unsupported, fall back to
                // the built-in GUI/Text Shader.
                if (mr.sharedMaterial != null)
                {
                    var sh = mr.sharedMaterial.shader;
                    if (sh == null || !sh.isSupported)
                    {
                        var guiText = Shader.Find("GUI/Text Shader");
                        if (guiText != null)
                            mr.sharedMaterial.shader = guiText;
                    }
                }
            }
            tm.text = name;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            // Fixed size keeps character units / height constants comparable across names and scales.
            tm.fontSize = 96;
            tm.color = AuthorColor;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Reapplied whenever a new world builds its block entities, so every world reads its player's name.
            tm.characterSize = 1f;
            var fit = go.GetComponent<NecroAuthorFit>() ?? go.AddComponent<NecroAuthorFit>();
            // Re-enabling the fitter makes it measure and rescale again after the text changes.
            fit.enabled = true;
        }
    }

    // Scales the name to fit the plate next frame - the real bounds are only known after the
    // font has rasterized the name. Runs once, then switches itself off.
    public class NecroAuthorFit : MonoBehaviour
    {
        private void LateUpdate()
        {
            var mr = GetComponent<MeshRenderer>();
            Bounds b = mr != null ? mr.localBounds : default;
            // Bounds stay empty until the font has built the mesh; it keeps trying each frame
            // until then.
            if (b.size.y < 0.0001f)
                return;
            // Uniform scale that brings the glyph height to AuthorHeight; if the name would then
            // be wider than AuthorMaxWidth, width decides instead. For example, bounds 2×0.5 give
            // 0.06, width 0.12, under 0.21, so 0.06 is kept.
            float scale = BlockNecroMemoryBook.AuthorHeight / b.size.y;
            if (b.size.x * scale > BlockNecroMemoryBook.AuthorMaxWidth)
                scale = BlockNecroMemoryBook.AuthorMaxWidth / b.size.x;
            transform.localScale = new Vector3(scale, scale, scale);
            enabled = false;
        }
    }

    // Console command for tuning the author signature in game:
    //   necroauthor x y z     position
    //   necroauthor h N       glyph height
    //   necroauthor w N       maximum width
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroAuthor : ConsoleCmdAbstract
    {
        public override string[] getCommands() => new string[] { "necroauthor" };
        public override string getDescription() => "NecromancerTome: ник на книге памяти - x y z | h N | w N";
        public override void Execute(System.Collections.Generic.List<string> _params, CommandSenderInfo _senderInfo)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Three numbers set the position; "h N" or "w N" set height or width. A non-numeric
            // value makes float.Parse throw, and unknown forms change nothing but still refresh.
            if (_params.Count == 3)
                BlockNecroMemoryBook.AuthorPos = new UnityEngine.Vector3(
                    float.Parse(_params[0], inv), float.Parse(_params[1], inv), float.Parse(_params[2], inv));
            else if (_params.Count == 2 && _params[0] == "h")
                BlockNecroMemoryBook.AuthorHeight = float.Parse(_params[1], inv);
            else if (_params.Count == 2 && _params[0] == "w")
                BlockNecroMemoryBook.AuthorMaxWidth = float.Parse(_params[1], inv);

            var rebuilt = 0;
            // Includes inactive objects; every existing name is rebuilt from its parent with the
            // new values.
            foreach (var f in UnityEngine.Object.FindObjectsOfType<NecroAuthorFit>(true))
            {
                BlockNecroMemoryBook.PlaceAuthor(f.transform.parent);
                rebuilt++;
            }
            var p = BlockNecroMemoryBook.AuthorPos;
            SdtdConsole.Instance.Output(string.Format(inv,
                "автор: {0:0.####} {1:0.####} {2:0.####}, h {3}, w {4}; надписей {5}",
                p.x, p.y, p.z, BlockNecroMemoryBook.AuthorHeight, BlockNecroMemoryBook.AuthorMaxWidth, rebuilt));
        }
    }
}
