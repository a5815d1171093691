/*
 * Sets the emission colour of each child renderer whose name contains "button", based on the
 * public State field, once per frame in Update. The renderer list is built on the first Update,
 * including inactive children, and then kept. The colour goes through a shared
 * MaterialPropertyBlock. It is written only when the chosen colour differs from the last one
 * applied.
 */
namespace NecromancerTome
{
    /// <summary>
    /// Подсветка кнопок урны. Кнопки — рендеры с «button» в имени; свечение задаётся
    /// через блок свойств, материал не меняется.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public class CinerariumButtons : UnityEngine.MonoBehaviour
    {
        private static readonly UnityEngine.MaterialPropertyBlock _block = new UnityEngine.MaterialPropertyBlock();
        private static readonly int EmissionColorId = UnityEngine.Shader.PropertyToID("_EmissionColor");

        public TEFeatureCinerarium.ButtonState State;
        /// <summary>
        /// A red of -1 matches none of the colours Update can pick, so the first Update always
        /// writes the block.
        /// </summary>
        private UnityEngine.Color _last = new UnityEngine.Color(-1f, 0f, 0f);
        private System.Collections.Generic.List<UnityEngine.Renderer> _buttons;

        public static UnityEngine.Color Yellow = new UnityEngine.Color(2.2f, 1.6f, 0.15f);
        public static UnityEngine.Color Green = new UnityEngine.Color(0.3f, 2.2f, 0.4f);
        public static UnityEngine.Color Red = new UnityEngine.Color(2.4f, 0.15f, 0.1f);

        public static bool IsButton(UnityEngine.Renderer _r)
        {
            return _r != null && _r.name.ToLowerInvariant().Contains("button");
        }

        private void Update()
        {
            if (_buttons == null)
            {
                _buttons = new System.Collections.Generic.List<UnityEngine.Renderer>();
                foreach (UnityEngine.Renderer r in GetComponentsInChildren<UnityEngine.Renderer>(true))
                    if (IsButton(r))
                        _buttons.Add(r);
            }
            UnityEngine.Color c;
            switch (State)
            {
                case TEFeatureCinerarium.ButtonState.Wait: c = Yellow; break;
                // Blinks with a 0.8 s period. At time 1.1 Repeat gives 0.3, which is under 0.4, so
                // the buttons are yellow. At time 1.5 it gives 0.7, so they are black.
                case TEFeatureCinerarium.ButtonState.Lacking: c = UnityEngine.Mathf.Repeat(UnityEngine.Time.time, 0.8f) < 0.4f ? Yellow : UnityEngine.Color.black; break;
                case TEFeatureCinerarium.ButtonState.Busy: c = Green; break;
                case TEFeatureCinerarium.ButtonState.Tide: c = Red; break;
                default: c = UnityEngine.Color.black; break;
            }
            if (c == _last)
                return;
            _last = c;
            foreach (UnityEngine.Renderer r in _buttons)
            {
                if (r == null)
                    continue;
                // Reading the renderer's current block first keeps its other properties. The
                // static block is only scratch space shared by all instances.
                r.GetPropertyBlock(_block);
                _block.SetColor(EmissionColorId, c);
                r.SetPropertyBlock(_block);
            }
        }
    }
}
