using System;
using System.Collections.Generic;
using System.Text;
using UR.Game.Screens.Settings;

namespace UR.Game.Screens.Settings
{
    /// <summary>One row of the list: a section, a control, or an accordion containing
    /// nested child rows, which are present only while it is open.</summary>
    public sealed class SettingsEntry
    {
        /// <summary>Which row this is.</summary>
        public SettingsEntryKind Kind;

        /// <summary>Stable identity, by which the presenter finds a row.</summary>
        public string Id;

        /// <summary>Localization key of the row's label.</summary>
        public string TextKey;

        /// <summary>Whether an accordion's children are laid out in.</summary>
        public bool Open;

        /// <summary>Toggle state.</summary>
        public bool On;

        /// <summary>Selected option index for a choice, 0..100 for a slider.</summary>
        public int Value;

        /// <summary>Button only: the leading icon.</summary>
        public string Prefix = "";

        /// <summary>Trailing text after the label, such as the version number.</summary>
        public string Suffix = "";

        /// <summary>Link and accordion only: an icon before the text.</summary>
        public string Glyph = "";

        /// <summary>Button only: the style variant (<c>opt-forfeit</c>, <c>opt-quit</c>).</summary>
        public string Variant = "";

        /// <summary>Link only: whether it leads outside the game.</summary>
        public bool External;

        /// <summary>The choice's selectable labels, in order.</summary>
        public List<string> Options;

        /// <summary>Whether <see cref="Options"/> are localization keys to resolve at
        /// display time rather than already-localized text.</summary>
        public bool OptionsAreKeys;

        /// <summary>An accordion's nested rows, only when open.</summary>
        public List<SettingsEntry> Children;
    }

    /// <summary>
    /// The settings panel's state and its one rule — only one accordion is open at a time.
    ///
    /// <para>Which accordion is open lives in a static, so it outlives any one presenter.</para>
    ///
    /// <para>A settings change is applied and persisted at once; only the HD characters
    /// switch asks for confirmation first.</para>
    /// </summary>
    public sealed class SettingsPresenter : IDisposable
    {
        /// <summary>The value that means the quality slice is in its hand-tuned state.</summary>
        public const int QualityCustom = 3;

        /// <summary>The accordion holding the settings controls.</summary>
        public const string SettingsSection = "settings";

    /// <summary>
    /// The subtitle keys, one per section.
    /// </summary>
    public IReadOnlyList<string> SubtitleKeys { get; } = new[] { T._TAG("Settings"), T._TAG("Lore"), T._TAG("Game"), T._TAG("Community") };

    /// <summary>
    /// Labels for the window sizes, in the order the store lists them.
    /// </summary>
    static readonly string[] WindowSizeKeys =
    {
        T._TAG("Small"),
        T._TAG("Medium"),
        T._TAG("Large"),
        T._TAG("Extra large"),
    };

    /// <summary>
    /// Which accordion is open, held process-wide rather than per presenter so a
    /// reopened panel restores it.
    /// </summary>
    static string openSection;
    /// <summary>
    /// Owned by the caller; Dispose leaves it alone.
    /// </summary>
    readonly ISettingsStore store;
    readonly ISettingsHost host;
    readonly SettingsCapabilities caps;

    /// <summary>
    /// The display-mode index for windowed, the only mode that offers a resolution list.
    /// </summary>
    const int WindowedMode = 0;

    /// <summary>
    /// Rebuilt from scratch on every Rebuild, so an id resolves only to a row in the current
    /// Entries, and a collapsed accordion's children are not findable.
    /// </summary>
    readonly Dictionary<string, SettingsEntry> byId = new Dictionary<string, SettingsEntry>();

    /// <summary>
    /// Set by Open and cleared by Close; nothing here reads it back except Snapshot.
    /// </summary>
    public bool IsOpen { get; private set; }
    /// <summary>
    /// The id of the choice row whose dropdown is showing, or null when none is.
    /// </summary>
    public string OpenChoice { get; private set; }

    /// <summary>Which accordion is open, or <c>null</c> when all are collapsed.</summary>
    public string OpenSection => openSection;

    /// <summary>
    /// Replaced wholesale by Rebuild rather than edited in place, so a surface holding the old list
    /// keeps a consistent, stale copy.
    /// </summary>
    public IReadOnlyList<SettingsEntry> Entries { get; private set; } = new List<SettingsEntry>();

    /// <inheritdoc cref="SettingsChange"/>
    public event Action<SettingsChange> Changed;

    /// <param name="caps">The platform's capabilities. Null means the defaults.</param>
    public SettingsPresenter(ISettingsStore store, ISettingsHost host, SettingsCapabilities caps)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.host = host ?? throw new ArgumentNullException(nameof(host));
        // A null caps falls back to a default instance so later reads of QuitButton, TextSize and
        // DisplaySettings never need a null check.
        this.caps = caps ?? new SettingsCapabilities();
    }

    /// <summary>
    /// Forgets which accordion was open.
    /// </summary>
    public static void ForgetOpenSection() => openSection = null;

    public SettingsEntry Find(string id)
        => id != null && byId.TryGetValue(id, out var e) ? e : null;

    public void Open()
    {
        // Opening always lands on the settings accordion, overriding whatever section was
        // remembered from a previous panel.
        openSection = SettingsSection;
        IsOpen = true;
        // Rebuild runs before Opened is raised so listeners see the fresh Entries when they react.
        Rebuild();
        Raise(SettingsChange.Opened);
    }

    public void Close()
    {
        // Any open dropdown is dismissed first, so its Choice change is raised before Closed.
        CloseChoice();
        IsOpen = false;
        Raise(SettingsChange.Closed);
    }

    public void ToggleSection(string key)
    {
        // Only one open at a time — expanding another collapses this one.
        openSection = openSection == key ? null : key;
        // Passing the open key collapses it, leaving every accordion shut; any other key,
        // including an unknown one, becomes the open section.
        Refresh();
    }

    public void ShowChoice(string id)
    {
        var e = Find(id);
        // Ignores ids that are not registered or not choices, so an out-of-date surface cannot
        // open a dropdown on a button or toggle.
        if (e == null || e.Kind != SettingsEntryKind.Choice) return;
        OpenChoice = id;
        Raise(SettingsChange.Choice);
    }

    public void CloseChoice()
    {
        // Returns early so no Choice change is raised when nothing was open, which keeps Close
        // from emitting a spurious event.
        if (OpenChoice == null) return;
        OpenChoice = null;
        Raise(SettingsChange.Choice);
    }

    /// <summary>Runs a row's action — the host opens the page, confirms, or reloads.</summary>
    public void Activate(string id)
    {
        switch (id)
        {
            case "forfeit-fight":
                host.ForfeitFight();
                Close();
                return;

            case "forfeit-rift":
                // When the host says the run cannot be forfeited, the row only closes the panel
                // and nothing is confirmed.
                if (host.RiftForfeitable)
                {
                    host.Confirm(
                        T._TAG("Forfeit current rift"),
                        T._TAG("Are you sure you want to forfeit your current run? You will be able to spend your rewards but you won't be able to progress any further in this run"),
                        ConfirmForfeitRift, null);
                }
                else
                {
                    Close();
                }
                return;

            case "quit":
                // The confirm steps aside itself, so the panel is still standing behind it.
                host.PromptQuit();
                return;

            case "rankings":
                Close();
                host.OpenRankings();
                return;

            case "support":
                Close();
                host.OpenSupport();
                return;

            case "faq":
                Close();
                host.OpenFaq();
                return;

            case "bug":
                Close();
                host.OpenBugReport();
                return;

            case "credits":
                // Unlike the other links, credits leaves the panel open.
                host.OpenUrl("https://www.publisher.example/");
                return;
        }

        // Site links carry their path after the five-character "site:" prefix, so
        // "site:/game/rules/" opens "/game/rules/". Ids matching nothing do nothing.
        if (id != null && id.StartsWith("site:", StringComparison.Ordinal))
            host.OpenSitePage(id.Substring(5));
    }

    /// <summary>Forfeits the current run once the player has confirmed losing it.</summary>
    void ConfirmForfeitRift() { host.ForfeitRift(); Close(); }

    /// <summary>Commits an option to a choice row and closes its dropdown.</summary>
    public void Pick(string id, int index)
    {
        if (id == "quality")
        {
            // Quality is not a SettingId, so it is routed before the enum parse, which would
            // otherwise drop it.
            PickQuality(index);
            return;
        }

        CloseChoice();
        // Ids that are not SettingId names are ignored silently; the dropdown is still closed.
        if (!Enum.TryParse(id, out SettingId setting)) return;

        switch (setting)
        {
            case SettingId.Language:
                // Compared before writing so re-picking the current language does not trigger a
                // reload.
                var switching = store.Get(setting) != index;
                store.Set(setting, index);
                // The reload is skipped mid-fight, mid-run or when the host cannot reload, and the
                // choice is simply stored and the panel refreshed.
                if (switching && !host.InFight && !host.InRift && host.CanReloadHome)
                {
                    // Dropped behind the cover, so go back now — the word the player
                    // just picked would flash in the old language before catching up.
                    Close();
                    host.ReloadHome();
                    return;
                }
                break;

            case SettingId.Fps:
                var rates = store.SupportedFps;
                // The index is into the list of offered rates, not a rate itself; the rate value
                // is what gets stored. Out of range leaves everything unchanged, including no
                // Refresh.
                if (index < 0 || index >= rates.Count) return;
                store.Set(setting, rates[index]);
                // Changing any setting that belongs to a tier means the tier no longer describes
                // the current values.
                store.MarkQualityCustom();
                break;

            case SettingId.AntiAliasing:
            case SettingId.PostProcess:
            case SettingId.Shadows:
                store.Set(setting, index);
                store.MarkQualityCustom();
                break;

            case SettingId.TextSize:
                store.Set(setting, index);
                host.ReapplyTextScale();
                break;

            case SettingId.Resolution:
                var sizes = store.Resolutions();
                // Out-of-range picks return before Refresh, so the panel keeps showing the
                // previous size.
                if (index < 0 || index >= sizes.Count) return;
                store.Resolution = sizes[index];
                break;

            default:
                store.Set(setting, index);
                break;
        }
        Refresh();
    }

    /// <summary>
    /// Applies a whole graphics tier at once — the tiers are bundles of settings, not
    /// independent values, so this sets several and persists them together.
    /// </summary>
    public void PickQuality(int index)
    {
        CloseChoice();
        // Indices at or above QualityCustom apply nothing; picking Custom only closes the dropdown
        // and refreshes.
        if (index < QualityCustom)
        {
            store.ApplyQualityTier(index);
        }
        Refresh();
    }

    public void Toggle(string id, bool on)
    {
        if (!Enum.TryParse(id, out SettingId setting)) return;

        switch (setting)
        {
            case SettingId.MuteOpponentEmotes:
                // Stored inverted: the row reads as "emotes on", so on writes 0 and off writes 1
                // to the mute setting.
                store.Set(setting, on ? 0 : 1);
                store.SaveProfileFlag("mute_emotes", !on);
                break;

            case SettingId.HDCharacters:
                // A loaded bundle cannot be swapped out, so the change needs a reload.
                host.Confirm(
                    T._TAG("Information"),
                    host.OnHomeScene
                        ? T._TAG("The application needs to reload to apply the change, do you really want to change this setting?")
                        : T._TAG("The change will apply when you are back on the home screen. Do you really want to change this setting?"),
                    () => ConfirmHD(on),
                    // Cancel leaves the switch where it was.
                    Refresh);
                // Returns without Refresh; the row is rebuilt only once the confirm resolves,
                // through ConfirmHD or the cancel callback.
                return;

            default:
                // Toggles are stored as 1 for on and 0 for off; reads elsewhere treat any value
                // above 0 as on.
                store.Set(setting, on ? 1 : 0);
                break;
        }
        Refresh();
    }

    /// <summary>Applies the HD characters switch once confirmed: at once with a reload on
    /// the home screen, otherwise deferred until the player is back there.</summary>
    void ConfirmHD(bool on)
    {
        if (!host.OnHomeScene)
        {
            // Off the home screen the value is handed to the store to apply later rather than
            // written now.
            store.DeferHDCharacters(on ? 1 : 0);
            Refresh();
            return;
        }

        store.Set(SettingId.HDCharacters, on ? 1 : 0);
        // The panel is closed only after the bundles reload and home is reloaded, inside the
        // callback.
        host.ReloadBundlesThenHome(() =>
        {
            host.ReloadHome();
            Close();
        });
    }

    /// <summary>A slider is continuous, so it writes as it goes — no confirm, since a
    /// percentage dropped at the wrong moment costs nothing.</summary>
    public void SetVolume(string id, int percent)
    {
        if (!Enum.TryParse(id, out SettingId setting)) return;
        // Clamped to 0..100, so -5 stores 0 and 140 stores 100. No Refresh or event follows, so
        // the row's Value stays as last built until something else rebuilds.
        store.Set(setting, percent < 0 ? 0 : percent > 100 ? 100 : percent);
    }

    void Refresh() { Rebuild(); Raise(SettingsChange.Entries); }

    void Rebuild()
    {
        // Cleared before rows are built, since every factory re-registers its row by id.
        byId.Clear();
        var rows = new List<SettingsEntry>();

        var inFight = host.InFight;
        var inRift = host.InRift;

        // In passing, so it sits at the top where it is in reach.
        if (inFight) rows.Add(Button("forfeit-fight", "\uF024", T._TAG("Forfeit the fight"), "opt-forfeit"));
        if (inRift) rows.Add(Button("forfeit-rift", "\uF024", T._TAG("Forfeit the run"), "opt-forfeit"));

        // Each accordion builds its children only if it is the open section, so only one subtree
        // exists at a time.
        rows.Add(Accordion(SettingsSection, "\uF013", T._TAG("Settings"), SettingsRows));

        rows.Add(Accordion("lore", "\uF02D", T._TAG("Lore"), box =>
        {
            box.Add(Site("\uF017", T._TAG("Character timeline"), "/game/timeline/"));
            box.Add(Site("\uF518", T._TAG("Clint City Chronicles"), "/game/chronicles/"));
            box.Add(Site("\uF0C0", T._TAG("Clans & Characters"), "/game/characters/list.php"));
            box.Add(Site("\uF02D", T._TAG("ComiXzone"), "/community/comixzone/"));
            box.Add(Site("\uF279", T._TAG("Clint City map"), "/game/citymap/"));
        }));
        rows.Add(Accordion("game", "\uF11B", T._TAG("Game"), box =>
        {
            box.Add(Site("\uF02D", T._TAG("Game rules"), "/game/rules/"));
            box.Add(Site("\uF11B", T._TAG("Game modes"), "/game/gamemodes/"));
            box.Add(Link("rankings", "\uF091", T._TAG("Rankings"), false));
            box.Add(Site("\uF681", T._TAG("EFC format election"), "/game/gamemodes/elo_vote.php"));
            box.Add(Site("\uF1DA", T._TAG("Past seasons"), "/game/seasons/"));
            box.Add(Site("\uF0E7", T._TAG("Boosted characters"), "/game/boosted-characters.php"));
        }));
        rows.Add(Accordion("community", "\uF086", T._TAG("Community"), box =>
        {
            box.Add(Site("\uF086", T._TAG("Forums"), "/community/forum/"));
            box.Add(Site("\uF073", T._TAG("Events"), "/events/list.php"));
            box.Add(Site("\uF53F", T._TAG("Fandom"), "/community/fandom/"));
            box.Add(Site("\uF5FD", T._TAG("Showcases"), "/community/showcases/"));
            box.Add(Site("\uF26C", T._TAG("RUSH TV"), "/community/rushtv/"));
            box.Add(Site("\uF5DA", T._TAG("Dev diary"), "/game/devdiary/"));
            box.Add(Link("support", "\uF1CD", T._TAG("Support"), false));
        }));
        rows.Add(Accordion("misc", "\uF05A", T._TAG("Misc"), box =>
        {
            box.Add(Site("\uF3ED", T._TAG("Privacy policy"), "/privacy_policy.php"));
            box.Add(Site("\uF15C", T._TAG("Terms of use"), "/cgv.php"));
            box.Add(Link("credits", "\uF004", T._TAG("Credits"), true));
            box.Add(Link("faq", "\uF059", T._TAG("FAQ"), false));
            // Omitted entirely when the host cannot take bug reports, so "bug" is then not
            // findable.
            if (host.CanReportBugs) box.Add(Link("bug", "\uF188", T._TAG("Report a bug"), false));
        }));

        // Quitting to desktop is hidden during a fight or run, where the forfeit buttons take the
        // top instead.
        if (caps.QuitButton && !inFight && !inRift)
            rows.Add(Button("quit", "\uF2F5", T._TAG("Back to desktop"), "opt-quit"));

        rows.Add(new SettingsEntry
        {
            Kind = SettingsEntryKind.Version,
            Id = "version",
            TextKey = T._TAG("Version"),
            Suffix = " " + host.GameVersion + "-ZERO",
        });

        Entries = rows;
    }

    /// <summary>The settings accordion's content, built fresh from the store's current
    /// values on every rebuild.</summary>
    void SettingsRows(List<SettingsEntry> box)
    {
        box.Add(Section(T._TAG("General")));
        box.Add(Choice(SettingId.MissionsPopup, T._TAG("Missions popup"),
            Keys(T._TAG("All"), T._TAG("Finished"), T._TAG("None")),
            store.Get(SettingId.MissionsPopup)));

        box.Add(Toggle(SettingId.MuteOpponentEmotes, T._TAG("Opponent emotes"),
            store.Get(SettingId.MuteOpponentEmotes) == 0));
        box.Add(Toggle(SettingId.FreePillz, T._TAG("Free Pillz visible"),
            store.Get(SettingId.FreePillz) > 0));
        box.Add(Choice(SettingId.PillzboxStyle, T._TAG("Pillzbox"),
            Keys(T._TAG("Simple"), T._TAG("Custom")),
            store.Get(SettingId.PillzboxStyle)));
        box.Add(Toggle(SettingId.Notifications, T._TAG("Notifications"),
            store.Get(SettingId.Notifications) > 0));

        host.LoadScriptFonts();
        // Fonts are loaded before the language row so each language's name can render in its own
        // script; the names are shown as given, not as keys.
        box.Add(Choice(SettingId.Language, T._TAG("Language"), store.Languages, store.Get(SettingId.Language), keys: false));

        box.Add(Section(T._TAG("Fights")));
        box.Add(Toggle(SettingId.FightParallax, T._TAG("Fight parallax"),
            store.Get(SettingId.FightParallax) > 0));
        box.Add(Toggle(SettingId.GGButton, T._TAG("GG button"),
            store.Get(SettingId.GGButton) > 0));
        box.Add(Toggle(SettingId.FightClock, T._TAG("Clint City Time"),
            store.Get(SettingId.FightClock) > 0));
        box.Add(Toggle(SettingId.RiftGlitches, T._TAG("Rift glitch effects"),
            store.Get(SettingId.RiftGlitches) > 0));
        box.Add(Toggle(SettingId.UltraFinisher, T._TAG("Ultra Finisher"),
            store.Get(SettingId.UltraFinisher) > 0));

        box.Add(Section(T._TAG("Audio")));
        box.Add(Slider(SettingId.SoundVolume, T._TAG("Sound effects volume")));
        box.Add(Slider(SettingId.AmbienceVolume, T._TAG("Ambience volume")));
        box.Add(Slider(SettingId.MusicVolume, T._TAG("Music volume")));
        box.Add(Toggle(SettingId.ChatSound, T._TAG("Chat notification sound"),
            store.Get(SettingId.ChatSound) > 0));

        box.Add(Section(T._TAG("Video")));

        // The tiers are bundles of other settings, so they are offered first and the
        // individual controls below sit where a player reads them as overrides of that
        // choice. Custom is listed only when the store says one is in force.
        var qualityTier = store.QualityTier;
        var qualityChoices = Keys(
            T._TAG("High"),
            T._TAG("Medium"),
            T._TAG("Low"));
        // Custom is appended only while it is the current tier, so its index is QualityCustom only
        // if the three keys above come first.
        if (qualityTier == QualityCustom) qualityChoices.Add(T._TAG("Custom"));

        var quality = new SettingsEntry
        {
            Kind = SettingsEntryKind.Choice,
            Id = "quality",
            TextKey = T._TAG("Graphics quality"),
            Options = qualityChoices,
            OptionsAreKeys = true,
            Value = qualityTier,
        };
        // Built directly rather than through Choice, because "quality" has no SettingId.
        box.Add(Reg(quality));
        var rates = new List<string>();
        foreach (var r in store.SupportedFps) rates.Add(r.ToString());
        // A persisted rate the panel no longer offers is represented as the first option.
        var rateAt = store.SupportedFps.IndexOf(store.Get(SettingId.Fps));
        box.Add(Choice(SettingId.Fps, T._TAG("Frames per second"), rates,
            rateAt < 0 ? 0 : rateAt, keys: false));

        box.Add(Choice(SettingId.AntiAliasing, T._TAG("Anti-aliasing"),
            store.AntiAliasingKeys, store.Get(SettingId.AntiAliasing)));
        box.Add(Toggle(SettingId.HDCharacters, T._TAG("HD characters"),
            store.Get(SettingId.HDCharacters) > 0));
        box.Add(Choice(SettingId.PostProcess, T._TAG("Post-processing quality"),
            store.PostProcessKeys, store.Get(SettingId.PostProcess)));
        box.Add(Choice(SettingId.Shadows, T._TAG("Shadows quality"),
            store.ShadowsKeys, store.Get(SettingId.Shadows)));
        box.Add(Toggle(SettingId.ShowFps, T._TAG("Show FPS"),
            store.Get(SettingId.ShowFps) > 0));
        box.Add(Choice(SettingId.SkipPillzReveal, T._TAG("Skip pillz reveal animation"),
            Keys(T._TAG("Off"), T._TAG("Tourney"), T._TAG("Everywhere")),
            store.Get(SettingId.SkipPillzReveal)));
        box.Add(Toggle(SettingId.ScreenShake, T._TAG("Screen shake"),
            store.Get(SettingId.ScreenShake) > 0));

        // Only where the platform offers it.
        if (caps.TextSize)
            box.Add(Choice(SettingId.TextSize, T._TAG("Text size"),
                Keys(T._TAG("Small"), T._TAG("Medium"), T._TAG("Large")),
                store.Get(SettingId.TextSize)));

        // Only where the platform exposes a window manager.
        if (caps.DisplaySettings)
        {
            box.Add(Choice(SettingId.Display, T._TAG("Display"), store.Displays, store.Get(SettingId.Display), keys: false));
            var modes = Keys(T._TAG("Windowed"), T._TAG("Borderless"));
            if (store.ExclusiveFullscreenAvailable) modes.Add(T._TAG("Fullscreen"));
            // The raw stored mode is clamped only for display; the resolution check below uses the
            // unclamped value.
            var modeAt = store.Get(SettingId.WindowMode);
            box.Add(Choice(SettingId.WindowMode, T._TAG("Display mode"),
                modes, modeAt < 0 ? 0 : modeAt > modes.Count - 1 ? modes.Count - 1 : modeAt));

            // The resolution list is shown only in windowed mode.
            if (modeAt == WindowedMode)
            {
                var sizes = store.Resolutions();
                var shown = new List<string>();
                for (var i = 0; i < sizes.Count; i++)
                {
                    // Sizes past the table keep the store's own text.
                    shown.Add(i < WindowSizeKeys.Length ? WindowSizeKeys[i] : sizes[i]);
                }
                // A size the list no longer contains shows as the first entry.
                var sizeAt = sizes.IndexOf(store.Resolution);
                box.Add(Choice(SettingId.Resolution, T._TAG("Resolution"),
                    shown, sizeAt < 0 ? 0 : sizeAt));
            }

            box.Add(Toggle(SettingId.Vsync, T._TAG("VSync"),
                store.Get(SettingId.Vsync) > 0));
        }
    }

    static List<string> Keys(params string[] keys) => new List<string>(keys);

    /// <summary>Registers a row under its identity.</summary>
    SettingsEntry Reg(SettingsEntry e)
    {
        // Later rows with the same id replace earlier ones in the lookup; Section rows have no id
        // and are never registered.
        if (e.Id != null) byId[e.Id] = e;
        return e;
    }

    SettingsEntry Button(string id, string glyph, string key, string variant)
        => Reg(new SettingsEntry { Kind = SettingsEntryKind.Button, Id = id, TextKey = key, Prefix = glyph + "  ", Variant = variant });

    /// <summary>An accordion. <paramref name="fill"/> is called only when the node is
    /// open, so a collapsed one builds nothing.</summary>
    SettingsEntry Accordion(string key, string glyph, string titleKey, Action<List<SettingsEntry>> fill)
    {
        var a = Reg(new SettingsEntry
        {
            Kind = SettingsEntryKind.Accordion,
            Id = key,
            Glyph = glyph,
            TextKey = titleKey,
            Open = openSection == key,
        });
        // Children stays null on a closed accordion, which Snapshot relies on to skip the
        // brackets.
        if (a.Open)
        {
            a.Children = new List<SettingsEntry>();
            fill(a.Children);
        }
        return a;
    }

    /// <summary>A page on the game's site.</summary>
    SettingsEntry Site(string glyph, string key, string path)
        => Link("site:" + path, glyph, key, true);

    SettingsEntry Link(string id, string glyph, string key, bool external)
        => Reg(new SettingsEntry { Kind = SettingsEntryKind.Link, Id = id, Glyph = glyph, TextKey = key, External = external });

    static SettingsEntry Section(string key)
        => new SettingsEntry { Kind = SettingsEntryKind.Section, TextKey = key };

    /// <summary>
    /// A choice row. With <paramref name="keys"/> set, the options are localization keys
    /// resolved at display time rather than already-localized text.
    /// </summary>
    SettingsEntry Choice(SettingId id, string key, List<string> options, int index, bool keys = true)
        => Reg(new SettingsEntry { Kind = SettingsEntryKind.Choice, Id = id.ToString(), TextKey = key, Options = options, OptionsAreKeys = keys, Value = index });

    SettingsEntry Toggle(SettingId id, string key, bool on)
        => Reg(new SettingsEntry { Kind = SettingsEntryKind.Toggle, Id = id.ToString(), TextKey = key, On = on });

    /// <summary>Value is the 0..100 the control reads and writes.</summary>
    SettingsEntry Slider(SettingId id, string key)
        => Reg(new SettingsEntry { Kind = SettingsEntryKind.Slider, Id = id.ToString(), TextKey = key, Value = store.Get(id) });

    /// <summary>Content dump for the runner. Not a public API.</summary>
    public string Snapshot()
    {
        var sb = new StringBuilder();
        sb.Append("open=").Append(IsOpen)
          .Append(";section=").Append(openSection ?? "-")
          .Append(";choice=").Append(OpenChoice ?? "-")
          .Append(';');
        Append(sb, Entries);
        return sb.ToString();
    }

    static void Append(StringBuilder sb, IEnumerable<SettingsEntry> list)
    {
        foreach (var e in list)
        {
            // Rows without an id, such as sections, are dumped by their text key.
            sb.Append(e.Kind).Append(':').Append(e.Id ?? e.TextKey);
            if (e.Kind == SettingsEntryKind.Toggle) sb.Append('=').Append(e.On ? 1 : 0);
            if (e.Kind == SettingsEntryKind.Choice || e.Kind == SettingsEntryKind.Slider)
                sb.Append('=').Append(e.Value);
            if (e.Children != null)
            {
                sb.Append('[');
                Append(sb, e.Children);
                sb.Append(']');
            }
            sb.Append(',');
        }
    }

    void Raise(SettingsChange c) => Changed?.Invoke(c);

    /// <summary>Only what the presenter owns — the store is its owner's to release.</summary>
    public void Dispose() => Changed = null;
}
}
