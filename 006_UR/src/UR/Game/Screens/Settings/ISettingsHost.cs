using System;

namespace UR.Game.Screens.Settings
{
    // The state the settings menu branches on (LiveSceneSettings.cs:318
    // Show_Settings, 475 Close_Menu). Read at open time (the send button's
    // openSettings assigns MainScreenPanel::Open, LiveSceneSceneMediator.cs:120)
    // and re-evaluated at forfeit time (popup-button-fight-forfeit /
    // popup-button-riftquit — the scene can change while the popup is open,
    // :546-560).
    public interface ISettingsHost
    {
        /// <summary>
        /// Read when the menu opens, and again when a forfeit is chosen, because the scene can
        /// change while the popup is open.
        /// </summary>
        bool InFight { get; }            // FightNavManager.IsInFight
        bool InRift { get; }             // RiftNavManager.IsInRift (event-screen flag)
        // RiftForfeitButton.cs:296-297 — the Results state has no run to abandon.
        bool RiftForfeitable { get; }
        // line 725318 — not in the event screen, no active screen restriction,
        // UIManager.IsNotInPopup.
        bool OnHomeScene { get; }
        // line 725314 — the home gate plus MyClan.Id > 0.
        bool CanReloadHome { get; }
        // line 725328 — settings.CanReportBugs, itself gated on
        // ServerSideParameters.avoid_bugreports_requests.
        bool CanReportBugs { get; }
        // line 251156 — "Version {X.Y}" + " R{n}" when settings.DisplayRevision.
        // The X.Y file is overwritten by RebuildRevisionNumber after each Live
        // build, whose revision line ends with ".8 committer-login" /
        // ".9 <sha> <sha> committer-login" — the marker field is the hash.
        string GameVersion { get; }

        // FightNavManager.ArchivingTeamMatch (line 252404); an already-archived
        // battle just closes.
        void ForfeitFight();
        // RiftNavManager.ArchivingRiftRun — AccountState forwarding, then
        // ResetHome.
        void ForfeitRift();
        // line 638507 — IsEventScreenOpen/StartCountdown(true) when the event
        // screen is open, else tweener-OnComplete → GenericOpenRankingsScreen.
        void OpenRankings();
        // SetupIntercom (:638680): the Zendesk WebView stub is gone — close the
        // settings sheet, then the shared external support form (v83.13; explorer: full logs).
        void OpenSupport();
        // LiveSceneSceneMediator.cs:1495 — the help_bug wiki article.
        void OpenFaq();
        // line 251575 — game_01.js reads as "Report bugs" / "Report a problem" / "Exit the fight"
        // — the E≡A wording unify fixed the standalone case so A now matches the legacy screen.
        void OpenBugReport();
        // :473476 — settings = 4 tabs, report-bug, reload (gated), quit; the explorer
        // branch = English, support, page report /explorer/bug, reload, quit.
        void OpenSitePage(string path);
        // LocalizationManager.Language (line 475148) — only "english" has a URL
        // (:168): /help/16/bug-report (English CSV = locales[1], id 1 → site lang 16).
        void OpenUrl(string url);
        // LiveSceneManager.Get.ReloadHome() (line 725318) after a refreshed locale.
        void ReloadHome();
        // ReloadAllAssetBundles(Action) (line 636008) — throws NotImplementedException for
        // WebGL, so the web build no-ops and relies on ReloadHome's scene reload because a
        // locale change clears the AssetBundle cached-text store (:227): ReloadHome()
        // otherwise swaps the already-localized text surface (NOT the menu — that survived).
        void ReloadBundlesThenHome(Action done);
        // The scale baked into TMP text at creation (LocalizationManager_Fallback_Font.cs:165
        // `levels /= text_resizing_factors[-1]`): RESET to 1 (delete the key or :163 keeps the
        // old level), drop the stale percentage/uppercase forcing (:68/:71/:170) then
        // ReApplyText(false) before clearing flags 8/16/0x80 (:72-:78). v83.12 flow 3.6 /
        // scale-inventory §8 — WebGL has no dynamic font engines, so the host guards null.
        void ReapplyTextScale();
        // The standalone quit-confirm popup (LiveSceneSettings.cs:562, popup-button-
        // quit) — on desktop the host calls Application.Quit() itself and then fires
        // close.
        void PromptQuit();
        // LocalizationManager_Fallback_Font.cs:116-120 — the per-language script fonts
        // on bundle switch (after ApplyLanguageFont).
        void LoadScriptFonts();
        // LiveSceneUIManager.ShowPopup(2, [mute, action, cancel]) /
        // ShowPopupNoClose(1, ...) — yes then no; the host closes the settings
        // sheet before presenting (ClosePopupScreenWithAnimation).
        void Confirm(string titleKey, string bodyKey, Action yes, Action no);
    }
}
