/*
 * Builds and runs a UI Toolkit settings sheet over the game's live settings. Start waits for the
 * UIDocument's root and then calls Build. Build picks a platform composition, makes a
 * SettingsPresenter from a store adapter (reads and writes SettingsMng) and a host adapter
 * (game-state queries and navigation actions), subscribes to its Changed event and mounts the
 * composition. Show and Hide only forward to the presenter, and OnPresenterChanged does the visual
 * work: it rebuilds the body, slides the sheet in or out, and shows or hides the choice popup. The
 * composition reaches the view's private elements through the explicit host interface and calls
 * EntryElement back to render each entry.
 */
using UR.Game.Screens;
using UR.Game.Screens.Settings;
using UnityEngine;
using UnityEngine.UIElements;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
public class SettingsUITKView : MonoBehaviour, ISettingsUITKViewCompositionHost {
    /// <summary>
    /// Set in Awake, so it points at the view that woke most recently.
    /// </summary>
    public static SettingsUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;

    /// <summary>
    /// Only root is assigned here, in Build. The others are set through the host interface setters
    /// by the composition while it mounts, so they stay null until Mount has run.
    /// </summary>
    VisualElement root, scrim, sheet, choiceScrim, choiceBox;
    ScrollView body;
    /// <summary>
    /// Becomes true only after Mount, so Show and Hide are ignored until every element exists.
    /// </summary>
    bool built;
    /// <summary>
    /// Rebuild clears this on a full render and sets it to the presenter's open section after each
    /// render. Accordion compares against it, so only the first render after a section opens
    /// carries the "pre" class.
    /// </summary>
    string shownOpen; // accordéon dont l'entrée vient de s'ouvrir (entrée en cascade)

    SettingsPresenter presenter;
    ISettingsUITKViewComposition composition;

    /// <summary>
    /// The explicit implementations let only the composition read and assign these private fields
    /// without making them public on the view.
    /// </summary>
    VisualElement ISettingsUITKViewCompositionHost.root => root;
    StyleSheet ISettingsUITKViewCompositionHost.themeStyleSheet => themeStyleSheet;
    VisualElement ISettingsUITKViewCompositionHost.scrim { get => scrim; set => scrim = value; }
    void ISettingsUITKViewCompositionHost.Hide() => Hide();
    VisualElement ISettingsUITKViewCompositionHost.sheet { get => sheet; set => sheet = value; }
    SettingsPresenter ISettingsUITKViewCompositionHost.presenter => presenter;
    ScrollView ISettingsUITKViewCompositionHost.body { get => body; set => body = value; }
    VisualElement ISettingsUITKViewCompositionHost.choiceScrim { get => choiceScrim; set => choiceScrim = value; }
    VisualElement ISettingsUITKViewCompositionHost.choiceBox { get => choiceBox; set => choiceBox = value; }
    /// <summary>
    /// The composition calls back here for each entry it lays out, so the mapping from entry kind
    /// to element stays in the view.
    /// </summary>
    VisualElement ISettingsUITKViewCompositionHost.EntryElement(SettingsEntry e) => EntryElement(e);

    public UIDocument Document => document;
    public StyleSheet Theme => themeStyleSheet;
    public SettingsPresenter Presenter => presenter;

    void Awake() { Instance = this; }

    /// <summary>
    /// The presenter is null when Build never ran, so the null-conditional call is needed.
    /// </summary>
    void OnDestroy() {
        presenter?.Dispose();
    }

    // ------------------------------------------------------------------ //
    // État du jeu
    // ------------------------------------------------------------------ //

    public static bool InFight => BattleScene.Instance != null && BattleMng.Instance != null
        && BattleMng.Instance.CurrentBattle != null && BattleMng.Instance.CurrentBattle.ID != 0;

    /// <summary>
    /// True only while a RiftScene and RiftMng exist, a rift is current, and its step is neither
    /// COMPLETED nor INIT.
    /// </summary>
    public static bool InRift => RiftScene.Instance != null && RiftMng.Instance != null
        && RiftMng.Instance.CurrentRift != null && RiftMng.Instance.CurrentRift.Step != RiftConfig.STEP.COMPLETED
        && RiftMng.Instance.CurrentRift.Step != RiftConfig.STEP.INIT;

    /// <summary>
    /// Runs as a coroutine that yields one frame at a time until the document is assigned and has a
    /// root element, then builds once.
    /// </summary>
    System.Collections.IEnumerator Start() {
        while (document == null || document.rootVisualElement == null) { yield return null; }
        Build();
    }

    // ------------------------------------------------------------------ //
    // Construction
    // ------------------------------------------------------------------ //

    void Build() {
        // The composition is created before the presenter because the presenter's constructor
        // takes composition.Capabilities.
        composition = CreateComposition(NewUI.UiPlatforms.Current());
        presenter = new SettingsPresenter(new SettingsStore(), new SettingsHost(), composition.Capabilities);
        // The subscription is made before Mount, so changes raised during or after mounting reach
        // OnPresenterChanged.
        presenter.Changed += OnPresenterChanged;

        // Root must be set before Mount, because the composition reads it through the host
        // interface.
        root = document.rootVisualElement;
        composition.Mount();
        built = true;
    }

    ISettingsUITKViewComposition CreateComposition(UR.Game.Screens.UiPlatform platform) {
        return UR.Game.Screens.UiCompositions.Create<ISettingsUITKViewCompositionHost, ISettingsUITKViewComposition>(platform, this);
    }

    // ------------------------------------------------------------------ //
    // Ouverture / fermeture
    // ------------------------------------------------------------------ //

    public void Show() {
        // Calls made before Build has finished return without effect.
        if (!built) { return; }
        presenter.Open();
        // Focus goes to the sheet, aimed at the first setting control. That target may be null if
        // the body holds none.
        NewUI.UINavMng.FocusIn(sheet, FirstSettingControl());
    }

    public void Hide() {
        if (!built) { return; }
        presenter.Close();
    }

    /// <summary>
    /// Each flag is tested on its own, in a fixed order, and one change can carry several.
    /// Opened|Choice does a full rebuild, opens the sheet, then shows or hides the popup. Closed
    /// comes last, so the choice popup is hidden before the sheet animates out and FinishClose
    /// runs.
    /// </summary>
    void OnPresenterChanged(SettingsChange c) {
        if ((c & SettingsChange.Opened) != 0) { Rebuild(false); Open(); }
        if ((c & SettingsChange.Entries) != 0) { Rebuild(true); }               // scroll gardé
        if ((c & SettingsChange.Choice) != 0) {
            // The entry is looked up again by the presenter's OpenChoice id, so the popup shows
            // fresh values. A null result, with no choice open or the entry gone, hides it.
            var again = presenter.Find(presenter.OpenChoice);
            if (again != null) ShowChoice(again); else HideChoice();
        }
        if ((c & SettingsChange.Closed) != 0) { HideChoice(); NewUI.UITK.CloseSheet(scrim, sheet, FinishClose, 240); }
    }

    VisualElement FirstSettingControl() {
        // Query walks the body's descendants, and the first one in that order carrying any of the
        // three control classes wins.
        foreach (var c in body.Query<VisualElement>().ToList()) {
            if (c.ClassListContains("set-val") || c.ClassListContains("set-toggle") || c.ClassListContains("set-btn")) return c;
        }
        return null;
    }

    void Rebuild(bool keepScroll) {
        // The offset is captured before Clear empties the scroll view. A full rebuild starts at
        // the top instead.
        var sc = keepScroll ? body.scrollOffset : Vector2.zero;
        // Forgetting the open section on a full rebuild makes the currently open accordion play
        // its entry cascade again.
        if (!keepScroll) { shownOpen = null; }
        body.Clear();
        composition.RenderBody();
        // L'entrée qui vient de s'ouvrir : entrée en cascade au lieu d'un saut.
        shownOpen = presenter.OpenSection;
        if (keepScroll) {
            // Longueur du corps change (bornes de volume, vignettes) : on garde le rouleau.
            IVisualElementScheduledItem restore = null;
            // restore is declared first so the callback can pause its own scheduled item. The
            // offset is reapplied after the rebuilt body has been laid out with its new length.
            restore = NewUI.UITK.Once(body, () => { body.scrollOffset = sc; restore.Pause(); }, 1);
        }
    }

    /// <summary>
    /// The display label is the prefix, then the translated text key, then the suffix.
    /// </summary>
    static string Text(SettingsEntry e) { return e.Prefix + T._(e.TextKey) + e.Suffix; }
    /// <summary>
    /// Options are translated only when flagged as keys. Otherwise they are shown verbatim.
    /// </summary>
    static string OptionText(SettingsEntry e, int i) { return e.OptionsAreKeys ? T._(e.Options[i]) : e.Options[i]; }

    /// <summary>
    /// Each control's callback sends the entry's Id to the presenter. Any kind not listed falls
    /// back to a muted version-style label.
    /// </summary>
    VisualElement EntryElement(SettingsEntry e) {
        switch (e.Kind) {
            case SettingsEntryKind.Button:
                return SetBtn(Text(e), e.Variant, () => presenter.Activate(e.Id));
            case SettingsEntryKind.Accordion:
                return Accordion(e);
            case SettingsEntryKind.Section:
                return Section(Text(e));
            case SettingsEntryKind.Choice:
                return ChoiceRow(e);
            case SettingsEntryKind.Toggle:
                return ToggleRow(Text(e), e.On, on => presenter.Toggle(e.Id, on));
            case SettingsEntryKind.Slider:
                return SliderRow(Text(e), e.Value, v => presenter.SetVolume(e.Id, v));
            case SettingsEntryKind.Link:
                return LinkRow(e.Glyph, Text(e), e.External, () => presenter.Activate(e.Id));
            default:
                return NewUI.UITK.L("set-version muted", Text(e));
        }
    }

    /// <summary>
    /// A header click asks the presenter to toggle the section. Children are built only while it is
    /// open, each one through EntryElement, so nested kinds render as usual.
    /// </summary>
    VisualElement Accordion(SettingsEntry e) {
        var open = e.Open;
        var card = NewUI.UITK.E("opt-acc" + (open ? " open" : ""));
        var head = NewUI.UITK.E("opt-acc-head");
        head.Add(NewUI.UITK.L("fas opt-acc-ic", e.Glyph));
        head.Add(NewUI.UITK.L("opt-acc-t komik", Text(e).ToUpperInvariant()));
        head.Add(NewUI.UITK.L("fas opt-acc-chev", open ? "\uf077" : "\uf078"));
        NewUI.UITK.OnClick(head, () => presenter.ToggleSection(e.Id));
        card.Add(head);
        if (open) {
            // fresh is true when this open section is not the one already shown. Its body then
            // starts with "pre", and the scheduled callback removes that class so the style sheet
            // can animate into the normal state.
            var fresh = e.Id != shownOpen;                 // cascade à l'entrée dans l'onglet
            var box = NewUI.UITK.E(fresh ? "opt-acc-body pre" : "opt-acc-body");
            if (e.Children != null) foreach (var c in e.Children) box.Add(EntryElement(c));
            card.Add(box);
            if (fresh) NewUI.UITK.Once(box, () => box.RemoveFromClassList("pre"), 20);
        }
        return card;
    }

    VisualElement LinkRow(string glyph, string label, bool external, Action onClick) {
        var row = NewUI.UITK.E("opt-link");
        row.Add(NewUI.UITK.L("fas opt-link-ic", glyph));
        row.Add(NewUI.UITK.L("opt-link-t", label));
        // The trailing glyph depends only on whether the link is external.
        row.Add(NewUI.UITK.L("fas opt-link-go", external ? "\uf35d" : "\uf054"));
        NewUI.UITK.OnClick(row, onClick);
        return row;
    }

    VisualElement Section(string title) { return NewUI.UITK.L("set-sec komik", title); }

    VisualElement ChoiceRow(SettingsEntry e) {
        var row = NewUI.UITK.E("set-row");
        row.Add(NewUI.UITK.L("sl", Text(e)));
        var val = NewUI.UITK.E("set-val");
        // Shows "?" when there are no options or the value is out of range. With three options, a
        // Value of -1 or 3 both give "?".
        val.Add(NewUI.UITK.L(null, e.Options != null && e.Value >= 0 && e.Value < e.Options.Count ? OptionText(e, e.Value) : "?"));
        val.Add(NewUI.UITK.L("cv", "\uf0d7"));
        NewUI.UITK.OnClick(val, () => presenter.ShowChoice(e.Id));
        row.Add(val);
        return row;
    }

    VisualElement ToggleRow(string label, bool on, Action<bool> onToggle) {
        var row = NewUI.UITK.E("set-row");
        row.Add(NewUI.UITK.L("sl", label));
        // The on/off label is translated. The click passes the inverse of the state captured at
        // render time, and the pill only changes when the presenter triggers a rebuild.
        var pill = NewUI.UITK.L(on ? "set-toggle on" : "set-toggle off", on ? T._("ON") : T._("OFF"));
        if (on) pill.style.backgroundImage = new StyleBackground(NewUI.UITK.GradientV("#ff6b4d,#d63a1e"));
        NewUI.UITK.OnClick(pill, () => onToggle(!on));
        row.Add(pill);
        return row;
    }

    /// <summary>
    /// The track has a 9-unit inset on each side. For a 218-wide slider at 50%, Place gives inner
    /// 200, handle left 100 and fill width 109. A press at localX 109 gives (109-9)/200*100 = 50.
    /// Presses left of 9 clamp to 0, and presses past w-9 clamp to 100.
    /// </summary>
    VisualElement SliderRow(string label, int value, Action<int> onChange) {
        var row = NewUI.UITK.E("set-row col");
        row.Add(NewUI.UITK.L("sl", label));
        var wrap = NewUI.UITK.E("set-slider");
        var slider = NewUI.UITK.E("ur-slider");
        var track = NewUI.UITK.E("ur-slider-track");
        var fill = NewUI.UITK.E("ur-slider-fill");
        var handle = NewUI.UITK.E("ur-slider-handle");
        slider.Add(track); slider.Add(fill); slider.Add(handle);
        var sv = NewUI.UITK.L("sv komik", value + "%");
        // cur is local to this row, shared by Place and ToPercent, and updated during a drag
        // without waiting for a rebuild.
        int cur = value;
        void Place() {
            float w = slider.layout.width;
            // Layout width is NaN or zero before the first layout pass. The GeometryChangedEvent
            // callback places the handle once a real width exists.
            if (float.IsNaN(w) || w <= 0f) return;
            float inner = w - 18f, x = (float)cur / 100f * inner;
            handle.style.left = x;
            fill.style.width = x + 9f;
        }
        void ToPercent(float localX) {
            float w = slider.layout.width;
            if (w <= 0f) return;
            int v = Mathf.Clamp(Mathf.RoundToInt((localX - 9f) / (w - 18f) * 100f), 0, 100);
            // The presenter is told only when the rounded percent actually changes, so dragging
            // within one percent sends no repeated SetVolume calls.
            if (v != cur) { cur = v; sv.text = cur + "%"; onChange(cur); }
            Place();
        }
        slider.RegisterCallback<GeometryChangedEvent>(e => Place());
        NewUI.UITK.SliderPointer(slider, ToPercent);
        wrap.Add(slider); wrap.Add(sv);
        row.Add(wrap);
        return row;
    }

    VisualElement SetBtn(string label, string variant, Action onClick) {
        // A non-empty variant is added as an extra class. "blue" and "red" also get an inline
        // vertical gradient, which takes precedence over style sheet backgrounds.
        var b = NewUI.UITK.L("set-btn" + (string.IsNullOrEmpty(variant) ? "" : " " + variant), label);
        if (variant == "blue") b.style.backgroundImage = new StyleBackground(NewUI.UITK.GradientV("#3b82f6,#1d4ed8"));
        else if (variant == "red") b.style.backgroundImage = new StyleBackground(NewUI.UITK.GradientV("#ef4444,#b91c1c"));
        NewUI.UITK.OnClick(b, onClick);
        return b;
    }

    /// <summary>
    /// The popup content is rebuilt on every call: a title header, then a scrolling list with the
    /// option at e.Value marked selected and given a check label.
    /// </summary>
    void ShowChoice(SettingsEntry e) {
        choiceBox.Clear();
        var head = NewUI.UITK.E("sh-head");
        var title = NewUI.UITK.E();
        title.style.flexGrow = 1;
        title.Add(NewUI.UITK.L("h3", Text(e)));
        head.Add(title);
        choiceBox.Add(head);
        var list = NewUI.UITK.SheetScroll();
        // A zero minHeight lets the growing list shrink inside the box, so long option lists
        // scroll instead of overflowing.
        list.style.flexGrow = 1; list.style.minHeight = 0;
        for (int i = 0; i < e.Options.Count; i++) {
            // The loop variable is copied because a C# for loop shares one variable across
            // iterations, and each click handler must keep its own index.
            int idx = i;
            var opt = NewUI.UITK.E(i == e.Value ? "choice-opt sel" : "choice-opt");
            opt.Add(NewUI.UITK.L("co-t", OptionText(e, i)));
            if (i == e.Value) opt.Add(NewUI.UITK.L("co-check", "\uf058"));
            NewUI.UITK.OnClick(opt, () => presenter.Pick(e.Id, idx));
            list.Add(opt);
        }
        choiceBox.Add(list);
        // Both the scrim and the box are made visible and tagged "on" before the position is set
        // below.
        choiceScrim.style.display = DisplayStyle.Flex; choiceScrim.AddToClassList("on");
        choiceBox.AddToClassList("on"); choiceBox.style.display = DisplayStyle.Flex;
        // Sans classe gp-modal, la hauteur de la feuille n'est connue qu'après le premier calcul de mise en page.
        if (!choiceBox.ClassListContains("gp-modal")) {
            // A percentage translate is relative to the box's own height, so this parks it fully
            // below its resting place. The first geometry change then moves it to zero, letting a
            // style sheet transition slide it up.
            choiceBox.style.translate = new Translate(0, Length.Percent(100));
            choiceBox.RegisterCallback<GeometryChangedEvent>(SlideChoiceUp);
        } else {
            choiceBox.style.translate = new Translate(0, 0);
        }
    }

    void SlideChoiceUp(GeometryChangedEvent e) {
        // Unregistering first makes the slide fire only on the first layout pass. Each ShowChoice
        // registers it again.
        choiceBox.UnregisterCallback<GeometryChangedEvent>(SlideChoiceUp);
        choiceBox.style.translate = new Translate(0, 0);
    }

    void HideChoice() {
        // Removing the classes and setting display to None leaves the content in place. The next
        // ShowChoice clears and rebuilds it anyway.
        choiceScrim.RemoveFromClassList("on"); choiceScrim.style.display = DisplayStyle.None;
        choiceBox.RemoveFromClassList("on"); choiceBox.style.display = DisplayStyle.None;
    }

    // ------------------------------------------------------------------ //
    // Quitter le jeu
    // ------------------------------------------------------------------ //

    public static void PromptQuitGame() {
        // The art and bubble are set before Show so they apply to this popup. Confirming calls
        // Application.Quit, and the cancel action is null.
        GenericPopupView.Instance.SetNextArt(Resources.Load<Sprite>("UITK/ScubbQuit"));
        GenericPopupView.Instance.SetNextBubble();
        GenericPopupView.Instance.Show(
            T._("Close the game?"),
            T._("Do you really want to close the Game?"),
            () => Application.Quit(), null);
    }

    void Open() {
        NewUI.UITK.CancelClose(sheet);
        // Position picking lets the root receive pointer events while open. FinishClose sets it
        // back to Ignore, so the closed sheet does not block clicks.
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on"); sheet.AddToClassList("on"); NewUI.UITK.SheetIn(sheet);
        // Opening always starts scrolled to the top, unlike a scroll-keeping rebuild.
        body.scrollOffset = Vector2.zero;
    }
    void FinishClose() { scrim.RemoveFromClassList("on"); sheet.RemoveFromClassList("on"); root.pickingMode = PickingMode.Ignore; }

    /// <summary>
    /// Stores each setting as an int. Boolean settings map to 1 and 0 and are written back as v !=
    /// 0, so any non-zero value counts as on. Get returns 0 for unlisted ids, and Set ignores them.
    /// </summary>
    sealed class SettingsStore : ISettingsStore {
        static SettingsMng S => SettingsMng.Instance;
        public int Get(SettingId id) {
            switch (id) {
                case SettingId.MissionsPopup: return S.CurrentMissionsProgressIndex;
                case SettingId.MuteOpponentEmotes: return S.CurrentMuteOpponentEmotes ? 1 : 0;
                case SettingId.FreePillz: return S.CurrentFreePillzIndex;
                case SettingId.Notifications: return S.CurrentEnableAdvancedNotifications ? 1 : 0;
                case SettingId.Language: return S.CurrentLanguageIndex;
                case SettingId.SoundVolume: return S.CurrentSoundVolumePercent;
                case SettingId.AmbienceVolume: return S.CurrentAmbienceVolumePercent;
                case SettingId.MusicVolume: return S.CurrentMusicVolumePercent;
                case SettingId.ChatSound: return S.CurrentChatNotifications ? 1 : 0;
                case SettingId.Fps: return S.CurrentFPS;
                case SettingId.AntiAliasing: return S.CurrentAntiAliasingIndex;
                case SettingId.HDCharacters: return S.DisplayedHDCharactersIndex;
                case SettingId.PostProcess: return S.CurrentPostProcessQualityIndex;
                case SettingId.Shadows: return S.CurrentShadowsQualityIndex;
                case SettingId.ShowFps: return S.CurrentDebugViewIndex;
                case SettingId.SkipPillzReveal: return S.CurrentSkipPillzRevealIndex;
                case SettingId.ScreenShake: return S.CurrentEnableScreenShake ? 1 : 0;
                case SettingId.TextSize: return S.CurrentTextSizeIndex;
                case SettingId.Display: return S.CurrentDisplayIndex;
                case SettingId.WindowMode: return S.CurrentWindowModeIndex;
                case SettingId.Vsync: return S.CurrentVsyncIndex;
                // This one is inverted: simple style reads as 0, and writing 0 selects simple.
                case SettingId.PillzboxStyle: return S.PillzboxSimple ? 0 : 1;
                case SettingId.FightParallax: return S.CurrentFightParallax ? 1 : 0;
                case SettingId.GGButton: return S.CurrentGGButton ? 1 : 0;
                case SettingId.FightClock: return S.CurrentFightClock ? 1 : 0;
                case SettingId.RiftGlitches: return S.CurrentRiftGlitches ? 1 : 0;
                case SettingId.UltraFinisher: return S.CurrentUltraFinisher ? 1 : 0;
                default: return 0;
            }
        }
        public void Set(SettingId id, int v) {
            switch (id) {
                case SettingId.MissionsPopup: S.CurrentMissionsProgressIndex = v; break;
                case SettingId.MuteOpponentEmotes: S.CurrentMuteOpponentEmotes = v != 0; break;
                case SettingId.FreePillz: S.CurrentFreePillzIndex = v; break;
                case SettingId.Notifications: S.CurrentEnableAdvancedNotifications = v != 0; break;
                case SettingId.Language: S.CurrentLanguageIndex = v; break;
                case SettingId.SoundVolume: S.CurrentSoundVolumePercent = v; break;
                case SettingId.AmbienceVolume: S.CurrentAmbienceVolumePercent = v; break;
                case SettingId.MusicVolume: S.CurrentMusicVolumePercent = v; break;
                case SettingId.ChatSound: S.CurrentChatNotifications = v != 0; break;
                case SettingId.Fps: S.CurrentFPS = v; break;
                case SettingId.AntiAliasing: S.CurrentAntiAliasingIndex = v; break;
                case SettingId.HDCharacters: S.CurrentHDCharactersIndex = v; break;
                case SettingId.PostProcess: S.CurrentPostProcessQualityIndex = v; break;
                case SettingId.Shadows: S.CurrentShadowsQualityIndex = v; break;
                case SettingId.ShowFps: S.CurrentDebugViewIndex = v; break;
                case SettingId.SkipPillzReveal: S.CurrentSkipPillzRevealIndex = v; break;
                case SettingId.ScreenShake: S.CurrentEnableScreenShake = v != 0; break;
                case SettingId.TextSize: S.CurrentTextSizeIndex = v; break;
                case SettingId.Display: S.CurrentDisplayIndex = v; break;
                case SettingId.WindowMode: S.CurrentWindowModeIndex = v; break;
                case SettingId.Vsync: S.CurrentVsyncIndex = v; break;
                case SettingId.PillzboxStyle: S.PillzboxSimple = v == 0; break;
                case SettingId.FightParallax: S.CurrentFightParallax = v != 0; break;
                case SettingId.GGButton: S.CurrentGGButton = v != 0; break;
                case SettingId.FightClock: S.CurrentFightClock = v != 0; break;
                case SettingId.RiftGlitches: S.CurrentRiftGlitches = v != 0; break;
                case SettingId.UltraFinisher: S.CurrentUltraFinisher = v != 0; break;
            }
        }
        public string Resolution { get => S.CurrentResolution; set => S.CurrentResolution = value; }
        public System.Collections.Generic.List<string> Languages { get => GameConfig.LANGUAGES_SETTINGS_DISPLAYED; }
        public System.Collections.Generic.List<int> SupportedFps { get => GameConfig.SUPPORTED_FPS; }
        public System.Collections.Generic.List<string> AntiAliasingKeys { get => GameConfig.ANTI_ALIASING_SETTINGS_DISPLAYED; }
        public System.Collections.Generic.List<string> PostProcessKeys { get => GameConfig.POST_PROCESS_QUALITY_SETTINGS_DISPLAYED; }
        public System.Collections.Generic.List<string> ShadowsKeys { get => GameConfig.SHADOWS_QUALITY_SETTINGS_DISPLAYED; }
        /// <summary>
        /// A new list of display names is built from DISPLAY_INFOS on every read.
        /// </summary>
        public System.Collections.Generic.List<string> Displays {
            get {
                var r = new System.Collections.Generic.List<string>();
                foreach (var di in GameConfig.DISPLAY_INFOS) r.Add(di.name);
                return r;
            }
        }
        public System.Collections.Generic.List<string> Resolutions() { return S.GetSupportedResolutions(); }
        public bool ExclusiveFullscreenAvailable { get => SettingsMng.ExclusiveFullscreenAvailable; }
        public int QualityTier {
            // A current tier of -1 is reported as 3. Any other value passes through unchanged.
            get { var t = NewUI.QualityTier.Current; return t == -1 ? 3 : t; }
        }
        /// <summary>
        /// The int tier is cast straight to the QualityTier.Tier enum before applying.
        /// </summary>
        public void ApplyQualityTier(int tier) { NewUI.QualityTier.Apply((NewUI.QualityTier.Tier)tier); }
        public void MarkQualityCustom() { NewUI.QualityTier.MarkCustom(); }
        public void DeferHDCharacters(int value) { S.DeferHDCharactersIndex(value); }
        public void SaveProfileFlag(string key, bool value) { PlayerMng.Instance.SetProfileParameter(key, value); }
    }

    /// <summary>
    /// Gives the presenter read-only game-state checks and one-line forwards to other screens and
    /// managers, without the presenter knowing about them.
    /// </summary>
    sealed class SettingsHost : ISettingsHost {
        public bool InFight { get => SettingsUITKView.InFight; }
        public bool InRift { get => SettingsUITKView.InRift; }
        public bool RiftForfeitable {
            get => RiftScene.Instance != null && RiftMng.Instance.CurrentRift != null
                && RiftMng.Instance.CurrentRift.Step != RiftConfig.STEP.COMPLETED
                && RiftMng.Instance.CurrentRift.Step != RiftConfig.STEP.INIT;
        }
        /// <summary>
        /// Compares the current scene name with the literal "Home".
        /// </summary>
        public bool OnHomeScene { get => ScenesMng.Instance.CurrentScene == "Home"; }
        public bool CanReloadHome { get => ScenesMng.Instance != null; }
        /// <summary>
        /// False when the client parameters have not been loaded, and otherwise whatever they say.
        /// </summary>
        public bool CanReportBugs { get => GameMng.Instance.ClientParameters != null && GameMng.Instance.ClientParameters.CanReportBugs; }
        public string GameVersion { get => GameConfig.GAME_VERSION; }

        /// <summary>
        /// The telemetry screen view is recorded before the battle manager forfeits.
        /// </summary>
        public void ForfeitFight() { Telemetry.ScreenView("combat_forfeit", null); BattleMng.Instance.Forfeit(); }
        public void ForfeitRift() { RiftScene.Instance.ForfeitRift(); }
        public void OpenRankings() { RankingsUITKView.Instance.Show(""); }
        public void OpenSupport() { SupportUITKView.Show(); }
        public void OpenFaq() { FaqUITKView.Show(); }
        public void OpenBugReport() { BugReportUITKView.Instance.Show(); }
        public void OpenSitePage(string path) { LinkURL.OpenSitePage(path); }
        public void OpenUrl(string url) { LinkURL.OpenURL(url); }
        public void ReloadHome() { ScenesMng.Instance.ShowHome(true); }
        public void ReloadBundlesThenHome(Action done) { AssetBundlesHandler.TryLoadingAssetBundles(done); }
        public void ReapplyTextScale() { NewUI.UITK.ReapplyDesktopUIScale(); }
        public void PromptQuit() { SettingsUITKView.PromptQuitGame(); }
        public void LoadScriptFonts() { NewUI.CjkFonts.Ensure(); }
        /// <summary>
        /// Both keys are translated here, so the presenter passes untranslated keys.
        /// </summary>
        public void Confirm(string titleKey, string bodyKey, Action yes, Action no) {
            GenericPopupView.Instance.Show(T._(titleKey), T._(bodyKey), yes, no);
        }
    }
}
