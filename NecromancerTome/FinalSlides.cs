/*
 * Runs the paged finale: Begin pauses the game and opens page 1, and each page pairs a slide
 * window with a message box whose buttons move back, forward, or to one of two endings. The first
 * time a page is reached, a coroutine zooms its art for a few seconds before the text appears; a
 * page seen before shows its text at once. The static openSlide holds the one slide window
 * currently open, and the reveal coroutine watches it to stop when the player has moved on. On the
 * last page the player picks an ending: one disconnects from the game, the other takes a stone
 * from the player and unpauses.
 */
using System.Collections;
using System.Collections.Generic;
using InControl;
using UnityEngine;

namespace NecromancerTome
{
    //paged slideshow of the finale
    //pages are message boxes shown over a slide window; changing page swaps the slide window, the game stays paused meanwhile
    public static class FinalSlides
    {
        /// <summary>
        /// Pages run from 1 to PageCount, and the page number builds both the window name and the
        /// localization keys, so page 3 opens "necroFinalSlide3" and reads "necroFinalPage3Title"
        /// and "necroFinalPage3Text".
        /// </summary>
        public const int PageCount = 6;
        public const string SlideWindowPrefix = "necroFinalSlide";
        public const string BlackWindow = "necroFinalBlack";
        public const string BlackStoneName = "thrownStonePortalBlack";
        public const string SlideArtId = "slideArt"; //view with the background image
        /// <summary>
        /// At the end of the reveal the art scale is 1 + SlideZoomAmount, i.e. 1.1 on x and y.
        /// </summary>
        public const float SlideRevealSeconds = 5f;
        public const float SlideZoomAmount = 0.1f; //slight zoom while the slide is revealed
                                                   
        //currently open slide page, 0 none
        private static int openSlide = 0;
    
        /// <summary>
        /// Clears revealedPages so a repeated finale reveals every page again, and pauses the game
        /// before the first page opens.
        /// </summary>
        public static void Begin(EntityPlayerLocal player)
        {
            Debug.Log("[NecromancerTome] FinalSlides: starting finale for owner=" + player.entityId);
            GameManager.Instance.Pause(true);
            openSlide = 0;
            revealedPages.Clear();
            ShowPage(player, 1);
        }

        //pages already revealed show their text right away
        private static readonly HashSet<int> revealedPages = new HashSet<int>();

        /// <summary>
        /// Every page change passes through here: the slide window is swapped first, and then the
        /// text comes either after the reveal or at once.
        /// </summary>
        private static void ShowPage(EntityPlayerLocal player, int page)
        {
            LocalPlayerUI playerUI = LocalPlayerUI.GetUIForPlayer(player);
            ShowSlideWindow(playerUI, page);
            // HashSet.Add returns false when the page is already in the set, so only the first
            // visit starts the timed reveal.
            if (revealedPages.Add(page)) //first time reaching this page
                GameManager.Instance.StartCoroutine(RevealPage(player, page));
            else
                ShowText(player, page);
        }

        /// <summary>
        /// Coroutine that scales the art up over SlideRevealSeconds and then shows the text,
        /// provided the same slide is still open.
        /// </summary>
        private static IEnumerator RevealPage(EntityPlayerLocal player, int page)
        {
            Transform art = FindSlideArt(player, page);
            if (art != null)
                art.localScale = Vector3.one;
            float elapsed = 0f;
            // Unscaled delta time does not depend on Time.timeScale, so the reveal keeps advancing
            // while the game is paused.
            while (elapsed < SlideRevealSeconds)
            {
                if (openSlide != page) //left this page early, no text popup
                    yield break;
                elapsed += Time.unscaledDeltaTime; 
                if (art != null)
                {
                    // Worked example: at elapsed 2.5 s the scale is 1 + 0.1 * 0.5 = 1.05, and
                    // Clamp01 holds it at 1.1 once elapsed passes 5 s.
                    float scale = 1 + SlideZoomAmount * Mathf.Clamp01(elapsed / SlideRevealSeconds);
                    art.localScale = new Vector3(scale, scale, 1f);
                }
                yield return null;
            }
            // Checked again after the loop, because the frame that pushed elapsed past the limit
            // yielded without the check at the top of the loop.
            if (openSlide == page)
                ShowText(player, page);
        }

        /// <summary>
        /// Returns null, and logs a warning, when the slide's window group or its art view is
        /// missing; callers then skip the scaling.
        /// </summary>
        private static Transform FindSlideArt(EntityPlayerLocal player, int page)
        {
            XUiController group = LocalPlayerUI.GetUIForPlayer(player).xui.FindWindowGroupByName(SlideWindowPrefix + page);
            XUiController view = group?.GetChildById(SlideArtId);
            if (view?.ViewComponent == null)
            {
                Debug.LogWarning($"[NecromancerTome] FinalSlides: no \"{SlideArtId}\" view on slide {page}, zoom skipped");
                return null;
            }
            return view.ViewComponent.UiTransform;
        }

        private static void ShowText(EntityPlayerLocal player, int page)
        {
            LocalPlayerUI playerUI = LocalPlayerUI.GetUIForPlayer(player);
            // Uses >= so that any page number at or above PageCount gets the ending buttons and
            // not Next.
            bool lastPage = page >= PageCount;
            XUiC_MessageBoxWindowGroup.ShowCustom(
                 playerUI.xui, Localization.Get($"necroFinalPage{page}Title", false, null), Localization.Get($"necroFinalPage{page}Text", false, null),
                "", delegate (XUiC_MessageBoxWindowGroup mb) {
                    // Back goes in slot 0, and only from page 2 onward.
                    if (page > 1)
                        mb.Buttons[0].Set("necroFinalBtnBack", null, delegate () { ShowPage(player, page - 1); });
                    // On every page but the last, slot 2 holds Next as the default confirm, and
                    // the initial action passed below is Confirm.
                    if (!lastPage)
                        mb.Buttons[2].DefaultConfirm("necroFinalBtnNext", delegate () { ShowPage(player, page + 1); });
                    else
                    {
                        // On the last page, slots 1 and 2 hold the two endings, and the initial
                        // action is Cancel, so no default confirm leads into an ending.
                        mb.Buttons[1].Set("necroFinalBtnStay", null, delegate () { ShowEpilogue(player, true); });
                        mb.Buttons[2].Set("necroFinalBtnReturn", null, delegate () { ShowEpilogue(player, false); });
                    }
                }, false, true, -1, lastPage ? XUiC_MessageBoxWindowGroup.InitialAction.Cancel : XUiC_MessageBoxWindowGroup.InitialAction.Confirm);
        }

        //swaps the open slide window without closing the message box
        private static void ShowSlideWindow(LocalPlayerUI playerUI, int page)
        {
            // Reshowing the page that is already open leaves its window as it is, so it is not
            // closed and reopened.
            if (openSlide == page)
                return;
            // Closing first keeps at most one slide window open and keeps openSlide in step with
            // that window.
            CloseSlideWindow(playerUI);
            playerUI.windowManager.Open(SlideWindowPrefix + page, false);
            openSlide = page;
        }

        private static void CloseSlideWindow(LocalPlayerUI playerUI)
        {
            // openSlide is 0 when nothing is open, so a second call closes nothing.
            if (openSlide > 0)
            {
                playerUI.windowManager.Close(SlideWindowPrefix + openSlide);
                openSlide = 0;
            }
        }

        //final message box over a black cover
        private static void ShowEpilogue(EntityPlayerLocal player, bool _stay)
        {
            string end = _stay ? "stay" : "return";
            Debug.Log("[NecromancerTome] FinalSlides: ending chosen (" + end + ") by owner=" + player.entityId);
            LocalPlayerUI playerUI = LocalPlayerUI.GetUIForPlayer(player);
            // Setting openSlide to 0 here also makes any reveal coroutine still running stop at
            // its next check without showing text.
            CloseSlideWindow(playerUI);
            playerUI.windowManager.Open(BlackWindow, false);
            string baseKey = _stay ? "necroFinalStay" : "necroFinalReturn"; //localization key prefix for title and text
            XUiC_MessageBoxWindowGroup.ShowCustom(
                playerUI.xui, Localization.Get($"{baseKey}Title", false, null), Localization.Get($"{baseKey}Text", false, null),
                "", delegate (XUiC_MessageBoxWindowGroup mb) {
                    // Both endings get the same single button; only the _stay value it passes to
                    // FinishEnding differs.
                    mb.Buttons[0].DefaultConfirm("necroFinalBtnTheEnd", delegate() { FinishEnding(player, _stay); }); //one option for both endings
                }, false, true, -1, XUiC_MessageBoxWindowGroup.InitialAction.Cancel);
        }

        /// <summary>
        /// Closes the black cover and then carries out the chosen ending.
        /// </summary>
        private static void FinishEnding(EntityPlayerLocal player, bool _stay)
        {
            LocalPlayerUI playerUI = LocalPlayerUI.GetUIForPlayer(player);
            playerUI.windowManager.Close(BlackWindow);
            // This branch disconnects without unpausing and without consuming the stone.
            if (_stay) //leaves the game
            {
                Debug.Log("[NecromancerTome] FinalSlides: staying - exiting to main menu");
                GameManager.Instance.Disconnect();
                return;
            }
            Debug.Log("[NecromancerTome] FinalSlides: returning to the game");
            ConsumeBlackStone(player); //stone is consumed only when this ending is taken
            // The game is unpaused only on this path, after the stone is taken.
            GameManager.Instance.Pause(false);
        }

        //takes one stone from the player
        private static void ConsumeBlackStone(EntityPlayerLocal player)
        {
            // A null or empty ItemValue means no item class by that name exists, so nothing is
            // searched.
            ItemValue stone = ItemClass.GetItem(BlackStoneName, false);
            if (stone == null || stone.IsEmpty())
            {
                Debug.LogWarning("[NecromancerTome] FinalSlides: item \"" + BlackStoneName + "\" not found, nothing consumed");
                return;
            }
            // count is the amount still owed; each DecItem returns how many it removed, so
            // the bag is searched only if the inventory fell short.
            int count = 1;
            // Example: if the inventory holds no stone, DecItem returns 0, count stays 1, and the
            // bag is tried next.
            if (player.inventory != null)
                count -= player.inventory.DecItem(stone, count);
            if (count > 0 && player.bag != null)
                count -= player.bag.DecItem(stone, count);
            if (count > 0)
                Debug.LogWarning("[NecromancerTome] FinalSlides: no " + BlackStoneName + " found on owner=" + player.entityId + " to consume");
            else
                Debug.Log("[NecromancerTome] FinalSlides: consumed one " + BlackStoneName + " from owner=" + player.entityId);
        }
    }
}
