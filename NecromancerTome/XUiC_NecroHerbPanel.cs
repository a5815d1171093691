/*
 * Controls a row of ingredient icons on the vault screen, one for each entry in
 * HerbalistSpirit.CatNames, using child views with ids g0, g1… and frames f0, f1…. Clicking an
 * icon flips that category's bit in HerbalistSpirit.Mask and redraws the row. Opening sets
 * HerbalistWindow.VaultOpen and, when HerbalistWindow.ScrollFix is on, shortens the bag's scroll
 * view to the window's lower edge. It keeps the original size so that OnClose can restore it
 * before clearing VaultOpen. A console command in the same file switches ScrollFix.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;
using HarmonyLib;

namespace NecromancerTome
{
    /// <summary>
    /// Панель ингредиентов на экране резервуара - горизонтальный ряд иконок.
    /// Иконка горит - травы идут в резервуар, потушена - мимо.
    /// Клик - переключить.
    /// </summary>
    [Preserve]
    public class XUiC_NecroHerbPanel : XUiController
    {
        static readonly Color On = Color.white;
        static readonly Color Off = new Color(0.25f, 0.25f, 0.25f, 0.6f);
        static readonly Color FrameOn = new Color(0.45f, 0.85f, 0.55f, 1f);
        static readonly Color FrameOff = new Color(0.2f, 0.2f, 0.2f, 1f);

        /// <summary>
        /// Index i in both arrays is category i. A missing child id leaves null, and Refresh skips
        /// that slot.
        /// </summary>
        readonly XUiController[] _icons = new XUiController[HerbalistSpirit.CatNames.Length];
        readonly XUiController[] _frames = new XUiController[HerbalistSpirit.CatNames.Length];

        XUiV_ScrollView _vaultScroll;
        Vector2i _vaultScrollSize;

        public override void Init()
        {
            base.Init();
            for (int i = 0; i < HerbalistSpirit.CatNames.Length; i++)
            {
                // The copy gives each click handler its own category. The loop variable i is
                // shared by every iteration and would read CatNames.Length by the time a click
                // happens.
                int cat = i;
                _icons[i] = GetChildById("g" + i);
                _frames[i] = GetChildById("f" + i);
                if (_icons[i] != null) _icons[i].OnPress += (_s, _m) => Toggle(cat);
            }
        }

        public override void OnOpen()
        {
            base.OnOpen();
            HerbalistWindow.VaultOpen = true;
            Refresh();
            ApplyVaultScrollLimit();
        }

        public override void OnClose()
        {
            RestoreVaultScrollLimit();
            HerbalistWindow.VaultOpen = false;
            base.OnClose();
        }

        void Toggle(int _k)
        {
            HerbalistSpirit.ToggleCat(_k);
            Refresh();
        }

        void Refresh()
        {
            EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
            // The whole panel is hidden unless the vault is open and HerbalistSpirit.HasHerb
            // reports true for the primary player.
            bool vis = HerbalistWindow.VaultOpen && HerbalistSpirit.HasHerb(p);
            ViewComponent.IsVisible = vis;
            if (!vis) return;
            for (int i = 0; i < HerbalistSpirit.CatNames.Length; i++)
            {
                // Category i is on when bit i of the mask is set, for example mask 5 turns on
                // categories 0 and 2.
                bool on = (HerbalistSpirit.Mask & (1 << i)) != 0;
                XUiV_Sprite s = (_icons[i]?.ViewComponent) as XUiV_Sprite;
                if (s != null)
                {
                    string icon = HerbalistSpirit.CatIcon(i);
                    // When CatIcon returns null, the sprite keeps its existing atlas and name, and
                    // only its colour and tooltip change.
                    if (icon != null)
                    {
                        s.UIAtlas = "ItemIconAtlas";
                        s.SpriteName = icon;
                    }
                    s.Color = on ? On : Off;
                    s.ToolTip = HerbalistSpirit.CatLabel(i) + " - " + Localization.Get(on ? HerbalistSpirit.MsgGatherOn : HerbalistSpirit.MsgGatherOff);
                }
                XUiV_Sprite f = (_frames[i]?.ViewComponent) as XUiV_Sprite;
                if (f != null) f.Color = on ? FrameOn : FrameOff;
            }
        }

        // высоту скролла ячеек хранилища режем до нижнего края окна
        void ApplyVaultScrollLimit()
        {
            // Undoing any earlier shrink first means the size recorded below is the unshrunk one.
            RestoreVaultScrollLimit();
            if (!HerbalistWindow.VaultOpen || !HerbalistWindow.ScrollFix) return;
            XUiC_BagContainer bag = windowGroup?.Controller?.GetChildByType<XUiC_BagContainer>();
            XUiController queueGrid = bag?.GetChildById("queue");
            XUiController content = bag?.GetChildById("content");
            if (bag?.ViewComponent == null || content?.ViewComponent == null || queueGrid == null) return;
            if (!queueGrid.TryGetParentView(out XUiV_ScrollView scroll)) return;
            // The lower edge is the bag's height plus the content's y offset. For example, a
            // height of 600 and an offset of -40 give 560, so a 700-high scroll view is cut to
            // 560.
            int horizon = bag.ViewComponent.Size.y + content.ViewComponent.Position.y;
            // A scroll view that already fits is left alone and not recorded, so
            // RestoreVaultScrollLimit has nothing to undo.
            if (scroll.Size.y <= horizon) return;
            _vaultScroll = scroll;
            _vaultScrollSize = scroll.Size;
            scroll.Size = new Vector2i(scroll.Size.x, horizon);
        }

        void RestoreVaultScrollLimit()
        {
            if (_vaultScroll == null) return;
            if (_vaultScroll.Size != _vaultScrollSize)
                _vaultScroll.Size = _vaultScrollSize;
            _vaultScroll = null;
        }
    }

    /// <summary>включает и выключает обрезку ячеек хранилища по высоте окна.</summary>
    public class ConsoleCmdNecroVaultScroll : ConsoleCmdAbstract
    {
        public override bool IsExecuteOnClient { get { return false; } }
        public override bool AllowedInMainMenu { get { return false; } }

        public override string[] getCommands()
        {
            return new[] { "necrovaultscroll" };
        }

        public override string getDescription()
        {
            return "Necromancer's Tome: vault storage cells clipped to the window height with scrolling - switch.";
        }

        public override string getHelp()
        {
            return "necrovaultscroll          - status\n" +
                   "necrovaultscroll on|off   - off: vault cells spill below the window as before (#95)\n";
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            SdtdConsole con = SdtdConsole.Instance;
            // Any other argument only prints the current state.
            if (_params.Count >= 1 && (_params[0] == "on" || _params[0] == "off"))
                HerbalistWindow.ScrollFix = _params[0] == "on";
            con.Output("necrovaultscroll: " + (HerbalistWindow.ScrollFix ? "on" : "off"));
        }
    }
}
