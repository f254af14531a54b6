/*
 * Exercises the settings presenter, the two-factor code and phone number presenters and the system
 * dialogs presenter against scripted host seams. A few tests instead build real managers and
 * views, reaching non-public members by reflection. Most settings tests go through the Settings
 * helper, whose store answers Get and Set from a shared dictionary, so a test can seed a value
 * before acting and read what was written afterwards. Seams answer each member by name and record
 * every call, so asserts count or list calls such as ReloadHome or Confirm. Tests that replace a
 * static instance or field put it back in a finally block, so later tests see the earlier state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.PhoneNumberInput;
using UR.Game.Screens.Settings;
using UR.Game.Screens.SystemDialogs;
using UR.Game.Screens.TwoFACodeInput;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 23: the settings panel, language, 2FA code and phone number, the system dialogs and account deletion.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Returns an opened presenter with its store, host and value dictionary. Fps offers 30, 60
        /// and 120, resolutions offer two sizes, and every other list is empty. The host starts out
        /// able to reload home.
        /// </summary>
        static (SettingsPresenter, Seam<ISettingsStore>, Seam<ISettingsHost>, Dictionary<SettingId, int>) Settings(SettingsCapabilities caps = null)
        {
            // Shared with the caller: Get reads from it and falls back to 0 for an unset id, and
            // Set writes into it.
            var values = new Dictionary<SettingId, int>();
            var store = Seam<ISettingsStore>.Make()
                .On("Get", a => values.TryGetValue((SettingId)a[0], out var v) ? v : 0)
                .On("Set", a => { values[(SettingId)a[0]] = (int)a[1]; return null; })
                .On("SupportedFps", new List<int> { 30, 60, 120 })
                .On("Resolutions", new List<string> { "800x600", "1280x720" })
                .On("Languages", new List<string>()).On("AntiAliasingKeys", new List<string>()).On("PostProcessKeys", new List<string>())
                .On("ShadowsKeys", new List<string>()).On("Displays", new List<string>());
            var host = Seam<ISettingsHost>.Make().On("CanReloadHome", true);
            // Called before the presenter is made, so a section left open by an earlier test does
            // not carry into this one.
            SettingsPresenter.ForgetOpenSection();
            var p = new SettingsPresenter(store.It, host.It, caps);
            p.Open();
            return (p, store, host, values);
        }

        /// <summary>
        /// Cases: a new language outside a fight, with reload allowed, reloads home and closes the
        /// panel. Picking the stored language 1 again, being mid-fight, or a host that cannot
        /// reload each keep the panel open with no reload. In every case the pick is still stored.
        /// </summary>
        [Theory]
        [InlineData(2, false, true, true)]
        [InlineData(1, false, true, false)]   // the current language again
        [InlineData(2, true, true, false)]    // mid-fight: stored only
        [InlineData(2, false, false, false)]
        public void PickingAnotherLanguageReloadsHomeWhenItCan(int picked, bool inFight, bool canReload, bool reloaded)
        {
            var (p, _, host, values) = Settings();
            // The current language is 1, so picking 1 in the second case is no change.
            values[SettingId.Language] = 1;
            host.On("InFight", inFight).On("CanReloadHome", canReload);
            p.ShowChoice("Language");
            p.Pick("Language", picked);
            Assert.Equal(picked, values[SettingId.Language]);
            Assert.Null(p.OpenChoice);
            // In these cases, reloading home and the panel staying open are always opposites.
            Assert.Equal(reloaded ? 1 : 0, host.Count("ReloadHome"));
            Assert.Equal(!reloaded, p.IsOpen);
        }

        [Fact]
        public void GraphicsPicksStoreTheOfferedValueAndMarkTheQualityCustom()
        {
            var (p, store, _, values) = Settings();
            // Fps picks are indices into the offered 30, 60, 120 list, so index 2 stores 120.
            // Index 3 is past the end and leaves 120 in place.
            p.Pick("Fps", 2);
            Assert.Equal(120, values[SettingId.Fps]);
            p.Pick("Fps", 3);
            Assert.Equal(120, values[SettingId.Fps]);
            p.Pick("Shadows", 1);
            // The three picks above are expected to have produced exactly two MarkQualityCustom
            // calls.
            Assert.Equal(2, store.Count("MarkQualityCustom"));
            // Picking the custom tier applies nothing, so only the tier 1 pick reaches
            // ApplyQualityTier.
            p.PickQuality(SettingsPresenter.QualityCustom);
            p.PickQuality(1);
            Assert.Equal(new[] { "ApplyQualityTier(1)" }, store.Calls("ApplyQualityTier"));
            values[SettingId.Fps] = 45;   // a rate no longer offered shows as the first
            // Closing and reopening the settings section rebuilds its rows from the store. The
            // seeded 45 is read again and shows as index 0.
            p.ToggleSection(SettingsPresenter.SettingsSection);
            p.ToggleSection(SettingsPresenter.SettingsSection);
            Assert.Equal(0, p.Find("Fps").Value);
            // Volumes are clamped to 0..100: 140 is stored as 100 and -5 as 0.
            p.SetVolume("MusicVolume", 140);
            p.SetVolume("SoundVolume", -5);
            Assert.Equal((100, 0), (values[SettingId.MusicVolume], values[SettingId.SoundVolume]));
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void TheHdSwitchAsksFirstAndAppliesNowOnlyOnTheHomeScreen(bool home, bool confirmed)
        {
            var (p, store, host, values) = Settings();
            host.On("OnHomeScene", home);
            p.Toggle("HDCharacters", true);
            // The switch writes nothing until the Confirm dialog is answered.
            Assert.False(values.ContainsKey(SettingId.HDCharacters));
            // The Confirm call's argument at position 2 is invoked as the accept action and the
            // one at position 3 as the decline action.
            var confirm = host.Last("Confirm");
            ((Action)confirm[confirmed ? 2 : 3])();
            // Accepted on the home screen, the value 1 is stored at once. Accepted elsewhere, it
            // is only deferred through DeferHDCharacters(1). Declined, neither happens.
            Assert.Equal(confirmed && home ? 1 : 0, values.GetValueOrDefault(SettingId.HDCharacters));
            Assert.Equal(confirmed && !home ? new[] { "DeferHDCharacters(1)" } : new string[0], store.Calls("DeferHDCharacters"));
            if (confirmed && home)
            {
                Assert.True(p.IsOpen);
                host.Complete("ReloadBundlesThenHome");
                Assert.False(p.IsOpen);
                Assert.Equal(1, host.Count("ReloadHome"));
            }
        }

        [Fact]
        public void OpponentEmotesAreStoredAsTheMuteInverted()
        {
            var (p, store, _, values) = Settings();
            // Switching the row off stores 1 and saves the profile flag as True, while the row
            // reads back as not on.
            p.Toggle("MuteOpponentEmotes", false);
            Assert.Equal(1, values[SettingId.MuteOpponentEmotes]);
            Assert.Equal(new[] { "SaveProfileFlag(mute_emotes,True)" }, store.Calls("SaveProfileFlag"));
            Assert.False(p.Find("MuteOpponentEmotes").On);
        }

        [Fact]
        public void OneAccordionIsOpenAtATimeAndTheRowsFollowTheScene()
        {
            // With the quit capability, the settings section opens first, holding Fps and quit but
            // no bug row.
            var (p, _, host, _) = Settings(new SettingsCapabilities { QuitButton = true });
            Assert.NotNull(p.Find("Fps"));
            Assert.NotNull(p.Find("quit"));
            Assert.Null(p.Find("bug"));
            // Opening misc closes settings, so the Fps row is gone. Toggling misc a second time
            // leaves no section open.
            p.ToggleSection("misc");
            Assert.Null(p.Find("Fps"));
            Assert.NotNull(p.Find("faq"));
            p.ToggleSection("misc");
            Assert.Null(p.OpenSection);

            // In a rift with bug reports allowed, misc begins with forfeit-rift, drops quit and
            // gains the bug row.
            host.On("InRift", true).On("CanReportBugs", true);
            p.ToggleSection("misc");
            Assert.Equal("forfeit-rift", p.Entries[0].Id);
            Assert.Null(p.Find("quit"));
            Assert.NotNull(p.Find("bug"));
            p.Activate("forfeit-rift");   // not forfeitable: just closes
            Assert.False(p.IsOpen);
            Assert.Empty(host.Calls("Confirm"));
            // A site: entry passes the text after its prefix to OpenSitePage.
            p.Activate("site:/game/rules/");
            Assert.Equal(new[] { "OpenSitePage(/game/rules/)" }, host.Calls("OpenSitePage"));
        }

        [Theory]
        [InlineData(0, "Resolution=1")]
        [InlineData(1, null)]   // only windowed offers sizes
        public void TheResolutionListShowsOnlyWindowed(int mode, string row)
        {
            // Mode 0 is the windowed case here, and only it shows a Resolution row. That row's
            // value is 1, the index of 1280x720 in the offered list.
            var (p, store, _, values) = Settings(new SettingsCapabilities { DisplaySettings = true });
            values[SettingId.WindowMode] = mode;
            store.On("Resolution", "1280x720");
            // Toggling misc and then settings rebuilds the settings rows after the mode and
            // resolution are seeded.
            p.ToggleSection("misc");
            p.ToggleSection(SettingsPresenter.SettingsSection);
            var found = p.Find("Resolution");
            Assert.Equal(row, found == null ? null : "Resolution=" + found.Value);
        }

        // --- 2FA code and phone number

        [Fact]
        public void TheTwoFaCodeIsSkippedWithout2FaAndTheSendWaitsForTheCooldown()
        {
            // The presenter reads time from the host's Now, fixed at 100 for now.
            var host = Seam<ITwoFAHost>.Make().On("Now", 100L);
            var twoFa = new TwoFACodeInputPresenter(host.It);
            var skipped = 0;
            // Without 2FA, Show returns false and runs the skip action at once.
            Assert.False(twoFa.Show(null, () => skipped++, null, false, "+1"));
            Assert.Equal(1, skipped);

            string validated = null;
            // With 2FA on, Show returns true, and the validate action later receives the typed
            // code.
            Assert.True(twoFa.Show(c => validated = c, null, null, true, "+1555"));
            twoFa.SendCode();
            Assert.False(twoFa.SendEnabled);
            // The send completes with 130 as the cooldown's end, but sending stays disabled while
            // Now is still 100.
            host.Complete("SendCode", 130L);
            Assert.False(twoFa.SendEnabled);
            host.On("Now", 130L);
            // Once Now reaches 130, a Tick enables sending again.
            twoFa.Tick();
            Assert.True(twoFa.SendEnabled);
            // Ok with an empty input shows an error and leaves the dialog visible.
            twoFa.Ok();
            Assert.Equal(new[] { "ShowError(Wait!,Please enter the 2FA code you received)" }, host.Calls("ShowError"));
            Assert.True(twoFa.Visible);
            twoFa.SetInput("1234");
            twoFa.Ok();
            Assert.Equal("1234", validated);
            // After a successful Ok the dialog is hidden and stops ticking, while the input and
            // the cooldown end are kept.
            Assert.Equal("visible=False|ticking=False|input=1234|send=True|until=130", twoFa.Snapshot());
        }

        [Fact]
        public void ThePlayersOwnTwoFaHostAsksTheCodeOnceAPhoneNumberIsSet()
        {
            // The host's answer here depends on the player held by PlayerMng.Instance, so the test
            // installs one and restores the saved instance in finally.
            var saved = PlayerMng.Instance;
            try
            {
                new UnityEngine.GameObject("Managers").AddComponent<PlayerMng>().Player = Given.Player(1, "number", "******1234");
                // The host type is a non-public nested class, so it is created through reflection.
                var host = (ITwoFAHost)Activator.CreateInstance(typeof(TWOFACodeInputUITKView).GetNestedType("TwoFAHost", System.Reflection.BindingFlags.NonPublic));
                Assert.True(new TwoFACodeInputPresenter(host).Show(null, null, null, false, "+1"));
                PlayerMng.Instance.Player.Number = "";          // as PlayerMng.Revoke2FA leaves it
                // With the number emptied, a fresh presenter over the same host skips the code.
                Assert.False(new TwoFACodeInputPresenter(host).Show(null, null, null, false, "+1"));
            }
            finally { PlayerMng.Instance = saved; }
        }

        [Fact]
        public void MsaaPickedInTheSettingsIsStillMsaaAfterARestart()
        {
            TestServer.RunHooksBeforeScene();
            var saved = SettingsMng.Instance;
            var go = new UnityEngine.GameObject("Managers");
            // A TranslationMng is added only when none exists yet.
            if (TranslationMng.Instance == null) go.AddComponent<TranslationMng>();
            try
            {
                // The first SettingsMng is set to 0 and then to 2. A second component added
                // afterwards must read 2 back from storage.
                go.AddComponent<SettingsMng>().CurrentAntiAliasingIndex = 0;
                SettingsMng.Instance.CurrentAntiAliasingIndex = 2;
                Assert.Equal(2, go.AddComponent<SettingsMng>().CurrentAntiAliasingIndex);   // the next start reads what was saved
            }
            finally { SaveHandler.RemoveValue("CURRENT_ANTI_ALIASING_INDEX"); SettingsMng.Instance = saved; }
        }

        // A mistyped code only tells the error; the 15-minute lockout follows the server's throttle answer (22).
        [Theory]
        [InlineData(4, false)]
        [InlineData(22, true)]
        public void OnlyTheServersThrottleLocksTheTwoFaActions(int errorCode, bool locked)
        {
            // A private static timestamp. After the failure handler runs, only error 22 should
            // leave it later than now.
            var lockedUntil = typeof(ProfileUITKView).GetField("twoFALockedUntil", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var savedPopup = GenericPopupView.Instance;
            var go = new UnityEngine.GameObject("Profile");
            go.SetActive(false);
            try
            {
                // The shared popup instance is pointed at a component on the test object; the
                // previous one is restored in finally.
                GenericPopupView.Instance = go.AddComponent<GenericPopupView>();
                var view = go.AddComponent<ProfileUITKView>();
                // The non-public handler is called with the error code, a message, the code, a
                // password and two callbacks that do nothing.
                typeof(ProfileUITKView).GetMethod("Handle2FAFailure", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(view,
                    new object[] { errorCode, "Wrong code", "1234", "pw", (Action<string, string>)((c, p) => { }), (Func<Action<string>, Action>)(a => null) });
                Assert.Equal(locked, (long)lockedUntil.GetValue(null) > AcuteUtils.Timestamp);
            }
            finally
            {
                // The lock is reset to 0 so later tests are not locked out of 2FA actions.
                lockedUntil.SetValue(null, 0L);
                GenericPopupView.Instance = savedPopup;
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        /// <summary>
        /// FR matches the host's fr at index 1 regardless of case, so the number takes +33. fr_FR
        /// matches neither ISO and keeps the default 231, whose prefix is +0. The prefix is joined
        /// to the typed text as typed.
        /// </summary>
        [Theory]
        [InlineData("fr_FR", "06 12", "+006 12", 231)]   // no country matches: the default
        [InlineData("FR", "06 12", "+3306 12", 1)]
        [InlineData("fr", " - ", null, 1)]               // no digit: refused
        public void APhoneNumberTakesTheLocalesCountryAndNeedsADigit(string locale, string typed, string sent, int country)
        {
            var isos = new[] { "US", "fr" };
            // CountryIso answers XX for any index past the two listed, and CountryPrefix gives +33
            // only for index 1.
            var host = Seam<IPhoneNumberHost>.Make().On("CountryCount", 2).On("LocaleIso", locale)
                .On("CountryIso", a => (int)a[0] < 2 ? isos[(int)a[0]] : "XX").On("CountryPrefix", a => (int)a[0] == 1 ? "+33" : "+0");
            var phone = new PhoneNumberInputPresenter(host.It);
            string number = null;
            phone.Show(n => number = n, null);
            Assert.Equal(country, phone.Country);
            phone.SetInput(typed);
            phone.Ok();
            Assert.Equal(sent, number);
            // A refused number shows one error and keeps the dialog visible, and the callback
            // never runs.
            Assert.Equal(sent == null ? 1 : 0, host.Count("ShowError"));
            Assert.Equal(sent == null, phone.Visible);
        }

        // --- System dialogs and account deletion

        [Theory]
        [InlineData(true, false, 0, "Discord|Ok|")]
        [InlineData(false, true, 1000, "EfcVote|EfcInfos|Ok|")]
        [InlineData(false, false, 0, "EfcInfos|Ok|")]
        public void ASeasonNoticeOffersItsButtonsAndAStaleEfcPlayerIsReloaded(bool missions, bool votes, long lastRefresh, string buttons)
        {
            // FormatDate prefixes d, so the mission end shows as d5 and the EFC end as d7. Now is
            // 1000, and an EFC notice reloads the player only when the last refresh is under 400:
            // 0 reloads, 1000 does not.
            var host = Seam<ISystemDialogsHost>.Make().On("HasEfcVotes", votes).On("Now", 1000L).On("LastPlayerRefresh", lastRefresh)
                .On("FormatDate", a => "d" + a[0]).On("MissionSeasonEndTime", 5L).On("EfcSeasonEndTime", 7L);
            var dialogs = new SystemDialogsPresenter(host.It);
            dialogs.ShowNewSeason(missions);
            Assert.EndsWith(";date=d" + (missions ? 5 : 7) + ";buttons=" + buttons, dialogs.Snapshot());
            Assert.Equal(!missions && lastRefresh < 400 ? 1 : 0, host.Count("ReloadPlayer"));
        }

        [Fact]
        public void ALatePlayerReloadDoesNotTouchTheDeleteDialog()
        {
            var host = Seam<ISystemDialogsHost>.Make().On("Now", 1000L).On("HasEfcVotes", true);
            var dialogs = new SystemDialogsPresenter(host.It);
            // The EFC notice starts a player reload. The delete dialog opens before that reload
            // completes.
            dialogs.ShowNewSeason(false);
            dialogs.ShowDeleteAccount(null, null);
            host.Complete("ReloadPlayer");
            // The late completion must not put the notice's buttons onto the delete dialog.
            Assert.Empty(dialogs.Buttons);
        }

        [Theory]
        [InlineData(false, "", true)]
        [InlineData(true, "", false)]
        [InlineData(true, "pw", true)]
        public void DeletingTheAccountNeedsConsentAndTheOwnPassword(bool hasPassword, string typed, bool enabled)
        {
            // Without a password an empty entry is enough. With one, the typed password must be
            // non-empty.
            var host = Seam<ISystemDialogsHost>.Make().On("HasPassword", hasPassword);
            var dialogs = new SystemDialogsPresenter(host.It);
            (string, bool)? deleted = null;
            var cancelled = 0;
            dialogs.ShowDeleteAccount((pw, consent) => deleted = (pw, consent), () => cancelled++);
            dialogs.SetPassword(typed);
            // Submitting before consent deletes nothing.
            dialogs.SubmitPassword();
            Assert.Null(deleted);
            dialogs.ToggleConsent();
            Assert.Equal(enabled, dialogs.DeleteYesEnabled);
            dialogs.SubmitPassword();
            // Once enabled, the delete action receives the typed password and consent set to true.
            Assert.Equal(enabled ? (typed, true) : null, deleted);
            dialogs.ShowDeleteAccount((pw, consent) => deleted = (pw, consent), () => cancelled++);
            // Reopening the dialog clears the earlier consent.
            Assert.False(dialogs.Consent);
            dialogs.Dismiss();
            // Dismiss runs the cancel action once.
            Assert.Equal(1, cancelled);
        }
    }
}
