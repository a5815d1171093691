using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Журнал некроманта (книга памяти): страницы necroTomePage{n}Title/Text в окне сообщения,
    /// листаются Назад/Далее, закрываются OK.
    /// </summary>
    public static class NecroTomeBook
    {
        public const string PageKey = "necroTomePage";
        // закладка: книга открывается там, где её закрыли
        private static int _page = 1;

        public static void Open(EntityPlayerLocal _player)
        {
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(_player);
            if (ui == null) return;
            // страниц столько, сколько их в локализации; первая есть всегда
            int count = 1;
            while (Localization.Exists(PageKey + (count + 1) + "Text")) count++;
            int page = _page = Mathf.Clamp(_page, 1, count);
            XUiC_MessageBoxWindowGroup.ShowCustom(ui.xui,
                Localization.Get(PageKey + page + "Title"), Localization.Get(PageKey + page + "Text"), "",
                mb =>
                {
                    if (page > 1) mb.Buttons[0].Set("necroFinalBtnBack", null, () => { _page = page - 1; Open(_player); });
                    mb.Buttons[1].DefaultCancel("xuiOk", null);
                    if (page < count) mb.Buttons[2].DefaultConfirm("necroFinalBtnNext", () => { _page = page + 1; Open(_player); });
                }, false, true, -1, page < count ? XUiC_MessageBoxWindowGroup.InitialAction.Confirm : XUiC_MessageBoxWindowGroup.InitialAction.Cancel);
            Debug.Log($"[NecromancerTome] NecroTomeBook: страница {page} из {count}");
        }
    }
}
