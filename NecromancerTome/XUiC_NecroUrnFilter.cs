/*
 * Drives the cinerarium's group-filter panel. Init binds one icon ("g" + index) and one frame ("f"
 * + index) per group and makes each icon press toggle that group on the urn that is currently
 * open. Refresh, called on open and after every toggle, hides the whole panel unless the urn is a
 * logist. For a logist urn it colours each icon and frame by whether its group is on and sets a
 * localized tooltip.
 */
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome
{
    [Preserve]
    public class XUiC_NecroUrnFilter : XUiController
    {
        /// <summary>
        /// Indexed by group number; entries stay null when the layout lacks the matching child.
        /// </summary>
        private readonly XUiController[] _icons = new XUiController[CinerariumGroups.Count];
        private readonly XUiController[] _frames = new XUiController[CinerariumGroups.Count];

        private static readonly Color On = Color.white;
        private static readonly Color Off = new Color(0.25f, 0.25f, 0.25f, 0.6f);
        private static readonly Color FrameOn = new Color(0.45f, 0.85f, 0.55f, 1f);
        private static readonly Color FrameOff = new Color(0.20f, 0.20f, 0.20f, 1f);

        public override void Init()
        {
            base.Init();
            for (int g = 0; g < CinerariumGroups.Count; g++)
            {
                // The loop variable is copied so that each press handler captures its own group
                // index instead of the shared counter.
                int group = g;
                _icons[g] = GetChildById("g" + g);
                _frames[g] = GetChildById("f" + g);
                // A group without an icon gets no press handler; its frame, if any, is still
                // coloured by Refresh.
                if (_icons[g] == null)
                    continue;
                _icons[g].OnPress += delegate { Toggle(group); };
                if (_icons[g].ViewComponent is XUiV_Sprite sprite)
                {
                    sprite.UIAtlas = "ItemIconAtlas";
                    sprite.SpriteName = CinerariumGroups.Icons[group];
                }
            }
        }

        public override void OnOpen()
        {
            base.OnOpen();
            Refresh();
        }

        private void Toggle(int _g)
        {
            TEFeatureCinerarium urn = CinerariumContents.Urn;
            // Pressing does nothing while no urn is open.
            if (urn == null)
                return;
            urn.ToggleGroup(_g);
            Refresh();
        }

        private void Refresh()
        {
            TEFeatureCinerarium urn = CinerariumContents.Urn;
            bool logist = urn != null && urn.IsLogist;
            // Non-logist urns hide the panel and skip the colour update.
            ViewComponent.IsVisible = logist;
            if (!logist)
                return;
            for (int g = 0; g < CinerariumGroups.Count; g++)
            {
                bool on = urn.GroupOn(g);
                if (_icons[g]?.ViewComponent is XUiV_Sprite s)
                {
                    s.Color = on ? On : Off;
                    s.ToolTip = Localization.Get(CinerariumGroups.NameKey(g), false) + " - " + Localization.Get(on ? "necroGroupOn" : "necroGroupOff", false);
                }
                if (_frames[g]?.ViewComponent is XUiV_Sprite f)
                    f.Color = on ? FrameOn : FrameOff;
            }
        }
    }
}
