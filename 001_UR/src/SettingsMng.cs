/*
 * Keeps the player's settings in memory, loads them from SaveHandler the first time any property
 * is read or written, and pushes changes to Unity's screen, quality, camera and audio systems and
 * to translations. Every property getter and setter first calls LoadSettings while settingsLoaded
 * is false. A setter ignores an unchanged value; otherwise it stores the field, persists it under
 * its own key and, for some settings, calls the matching Apply method. Display, window-mode and
 * resolution changes run as coroutines that share the applyDisplayCr handle. Each window-mode pass
 * ends by starting a watcher that polls the screen size every second and raises it to 1280x720
 * when GameConfig reports it is below the minimum. ApplySettingsAtStart and ApplySettingsToScene
 * re-apply the stored values in two separate batches.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using static Views;

public class SettingsMng : MonoBehaviour
{
	/// <summary>
	/// Assigned in the constructor, so it refers to the most recently constructed component.
	/// </summary>
	public static SettingsMng Instance;
	/// <summary>
	/// Backing fields for the persisted values; each is valid only after LoadSettings has run,
	/// which every property checks through settingsLoaded.
	/// </summary>
	private int currentLanguageIndex;
	private int currentMissionsProgressIndex;
	private int currentHDCharactersIndex;
	private int currentDisplayIndex;
	private int currentVsyncIndex;
	private int currentFPS;
	private int currentTextSizeIndex;
	/// <summary>
	/// Derived value: true for both borderless and exclusive, false only for windowed; recomputed
	/// whenever the window mode index changes.
	/// </summary>
	private bool currentFullscreenMode;
	/// <summary>
	/// Window mode indices stored under CURRENT_WINDOW_MODE; LoadSettings clamps a stored value
	/// into this 0..2 range.
	/// </summary>
	public const int WINDOW_WINDOWED = 0;
	public const int WINDOW_BORDERLESS = 1;
	public const int WINDOW_EXCLUSIVE = 2;
	/// <summary>
	/// Held as "WIDTHxHEIGHT"; ApplyResolution and ToWindowSize split it on 'x'.
	/// </summary>
	private string currentResolution;
	private int currentPostProcessQualityIndex;
	/// <summary>
	/// Kept in the 0..2 numbering in memory; the setter and LoadSettings translate it to and from
	/// the stored numbering.
	/// </summary>
	private int currentAntiAliasingIndex;
	private int currentShadowsQualityIndex;
	private int currentDebugViewIndex;
	private int currentFightWeatherIndex;
	private int currentSoundVolumePercent;
	private int currentAmbienceVolumePercent;
	private int currentMusicVolumePercent;
	private bool currentChatNotifications;
	private int currentSubwaySoundIndex;
	private int currentFreePillzIndex;
	private int currentCharacterDialogsIndex;
	private int currentScrollableCollectionIndex;
	private bool currentEnableFightAnimations;
	private int currentSkipPillzRevealIndex;
	private bool currentPillzboxSimple;
	private bool currentEnableScreenShake;
	private bool currentFightParallax;
	private bool currentGGButton;
	private bool currentFightClock;
	private bool currentRiftGlitches;
	private bool currentUltraFinisher;
	private bool currentMuteOpponentEmotes;
	private bool currentEnableAdvancedNotifications;
	private bool currentEnableMenuAnimations;
	private long lastShowRatingPopupTimestamp;
	private int showRatingPopupStep;
	private int appSessionsCount;
	/// <summary>
	/// Set true only as the last step of LoadSettings, so if loading throws, the next property
	/// access runs LoadSettings again.
	/// </summary>
	private bool settingsLoaded;
	// True when the platform drives EXCLUSIVE_FULLSCREEN (Standalone Windows only).
	// Elsewhere the exclusive mode falls back to borderless.
	public static bool ExclusiveFullscreenAvailable {
		get {
			return Application.platform == RuntimePlatform.WindowsPlayer
				|| Application.platform == RuntimePlatform.WindowsEditor;
		}
	}
	public static int RATING_COOLDOWN_DECLINED = 5184000;
	public static int RATING_COOLDOWN_PROMPTED = 7776000;
	public static int RATING_MIN_SESSIONS = 3;
	public static int WAIT_TIME_ELAPSED_POPUP = 300;
	/// <summary>
	/// Static, so every instance shares it; filled by LoadSettings and set once by MarkPackOpened.
	/// </summary>
	public static bool HAS_OPENED_PACK = false;
	/// <summary>
	/// Old size index 0, 1 or 2 maps to scale 1.0, 1.15 or 1.3; LoadSettings uses this only when no
	/// PILLZBOX_SCALE key exists.
	/// </summary>
	private static readonly float[] LEGACY_PILLZBOX_SCALES = { 1f, 1.15f, 1.3f };
	/// <summary>
	/// Range enforced both by the PillzboxScale setter and when the scale is loaded.
	/// </summary>
	public const float PILLZBOX_SCALE_MIN = 0.8f;
	public const float PILLZBOX_SCALE_MAX = 1.6f;
	public int CurrentLanguageIndex {
		get {
			// Lazy load: reading or writing any single property loads every setting at once.
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentLanguageIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			// An equal value returns early, so re-selecting the same language neither saves nor
			// re-translates the scene.
			if (this.currentLanguageIndex == value) {
				return;
			}
			this.currentLanguageIndex = value;
			// Load the CJK fallback before re-translating, so kanji glyphs are
			// already available when the labels re-render on the switch.
			Shell.EnsureCjkForLanguage(value);
			// Saved before ApplyLanguage runs; ApplyLanguage takes the locale it sends from
			// TranslationMng, not from this field.
			SaveHandler.SetValue("CURRENT_LANGUAGE_INDEX", value);
			ApplyLanguage();
		}
	}

	/// <summary>
	/// Only stored here; setting it applies nothing in this class.
	/// </summary>
	public int CurrentMissionsProgressIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentMissionsProgressIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentMissionsProgressIndex == value) {
				return;
			}
			this.currentMissionsProgressIndex = value;
			SaveHandler.SetValue("CURRENT_MISSIONS_PROGRESS_INDEX", value);
		}
	}

	// HD Characters. Takes effect when the asset bundles are reloaded, so the
	// UI holds it in memory until the user leaves the options.
	public int CurrentHDCharactersIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentHDCharactersIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentHDCharactersIndex == value) {
				return;
			}
			this.currentHDCharactersIndex = value;
			SaveHandler.SetValue("CURRENT_HD_CHARACTERS_INDEX", value);
		}
	}

	// Value showing the UI in memory: the pending value if it was deferred.
	public int DisplayedHDCharactersIndex {
		get {
			// A pending value of -1 means nothing is deferred, so the saved value is shown.
			return (pendingHDCharactersIndex >= 0) ? pendingHDCharactersIndex : CurrentHDCharactersIndex;
		}
	}

	// Defer applying the new value until the options are left (pass the current value to revert).
	public void DeferHDCharactersIndex(int value) {
		// Passing the saved value clears the deferral. Example: saved 1, the user picks 0 and then
		// 1 again; pending goes 0, then -1, and leaving the options applies nothing.
		pendingHDCharactersIndex = (value == CurrentHDCharactersIndex) ? -1 : value;
	}

	// Applies the deferred value; true if there was one.
	// The value is persisted FIRST (before loading), so that it survives a crash or close by X during
	// the download.
	public bool ApplyPendingHDCharacters(System.Action onApplied) {
		if (pendingHDCharactersIndex < 0) return false;
		// Goes through the property setter, which saves the key at once and skips saving when the
		// value is unchanged.
		CurrentHDCharactersIndex = pendingHDCharactersIndex;
		// Cleared before the bundle load starts, so a second call during the download returns
		// false instead of loading again.
		pendingHDCharactersIndex = -1;
		AssetBundlesHandler.TryLoadingAssetBundles(onApplied, false);
		return true;
	}

	public int CurrentDisplayIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentDisplayIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentDisplayIndex == value) {
				return;
			}
			this.currentDisplayIndex = value;
			SaveHandler.SetValue("CURRENT_DISPLAY_INDEX", value);
			// ApplyDisplay indexes GameConfig.DISPLAY_INFOS with this value directly, so callers
			// must pass an index inside that catalog.
			Coroutines.SecureStart(ApplyDisplay(), ref applyDisplayCr);
		}
	}

	/// <summary>
	/// Written straight to QualitySettings.vSyncCount, so 0 turns vertical sync off and 1 syncs
	/// every vertical blank; LoadSettings defaults it to 1.
	/// </summary>
	public int CurrentVsyncIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentVsyncIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentVsyncIndex == value) {
				return;
			}
			this.currentVsyncIndex = value;
			SaveHandler.SetValue("CURRENT_VSYNC_INDEX", value);
			ApplyVsync();
		}
	}

	/// <summary>
	/// Becomes Application.targetFrameRate as it is; the default is 60.
	/// </summary>
	public int CurrentFPS {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentFPS;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentFPS == value) {
				return;
			}
			this.currentFPS = value;
			SaveHandler.SetValue("CURRENT_FPS", value);
			ApplyFPS();
		}
	}

	/// <summary>
	/// LoadSettings clamps a stored value to 0..2 with 1 as the default, but this setter saves any
	/// value it is given.
	/// </summary>
	public int CurrentTextSizeIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentTextSizeIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentTextSizeIndex == value) {
				return;
			}
			this.currentTextSizeIndex = value;
			SaveHandler.SetValue("CURRENT_TEXT_SIZE_INDEX", value);
		}
	}

	// Derived from the index for readers of the previous boolean.
	public bool CurrentFullscreenMode {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentFullscreenMode;
		}
		set {
			// True always maps to borderless, never to exclusive; false maps to windowed.
			CurrentWindowModeIndex = value ? WINDOW_BORDERLESS : WINDOW_WINDOWED;
		}
	}

	public int CurrentWindowModeIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentWindowModeIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			// The downgrade happens before the equality check, so asking for exclusive while
			// already borderless off Windows changes nothing.
			if (value == WINDOW_EXCLUSIVE && !ExclusiveFullscreenAvailable) {
				value = WINDOW_BORDERLESS;
			}
			if (this.currentWindowModeIndex == value) {
				return;
			}
			this.currentWindowModeIndex = value;
			// Keeps the derived boolean in step with the index before both are saved.
			this.currentFullscreenMode = value != WINDOW_WINDOWED;
			SaveHandler.SetValue("CURRENT_WINDOW_MODE", value);
			// Both keys are written so that the older boolean key stays consistent with the new
			// index.
			SaveHandler.SetValue("CURRENT_FULLSCREEN_MODE", currentFullscreenMode);
			// Shares applyDisplayCr with the display and resolution changes, so all three go
			// through one coroutine handle.
			Coroutines.SecureStart(ApplyWindowMode(), ref applyDisplayCr);
		}
	}

	/// <summary>
	/// Maps the stored index to Unity's FullScreenMode; any index outside 0..2 falls through to
	/// FullScreenWindow.
	/// </summary>
	private FullScreenMode CurrentScreenMode() {
		switch (currentWindowModeIndex) {
			case WINDOW_WINDOWED:
				return FullScreenMode.Windowed;
			case WINDOW_EXCLUSIVE:
				// Where exclusive mode is not available, fall back to BORDERLESS.
				return ExclusiveFullscreenAvailable ? FullScreenMode.ExclusiveFullScreen : FullScreenMode.FullScreenWindow;
			default:
				return FullScreenMode.FullScreenWindow;
		}
	}

	public string CurrentResolution {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentResolution;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			// Plain string comparison: "1920x1080" saved again is ignored, but any different
			// spelling counts as a change.
			if (this.currentResolution == value) {
				return;
			}
			this.currentResolution = value;
			SaveHandler.SetValue("CURRENT_RESOLUTION", value);
			// In fullscreen ApplyResolution prefers the display's native size, so the stored size
			// only takes visible effect in windowed mode or when no native size is found.
			Coroutines.SecureStart(ApplyWindowMode(), ref applyDisplayCr);
		}
	}

	public int CurrentPostProcessQualityIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentPostProcessQualityIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentPostProcessQualityIndex == value) {
				return;
			}
			// The default is 2; the value itself is interpreted by Shell.ApplyPostProcessQuality.
			this.currentPostProcessQualityIndex = value;
			SaveHandler.SetValue("CURRENT_POST_PROCESS_QUALITY_INDEX", value);
			ApplyPostProcessQuality();
		}
	}

	public int CurrentAntiAliasingIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentAntiAliasingIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentAntiAliasingIndex == value) {
				return;
			}
			this.currentAntiAliasingIndex = value;
			// Saved in the older numbering that the load remaps: FXAA (1) as 2, MSAA (2) as 3.
			SaveHandler.SetValue("CURRENT_ANTI_ALIASING_INDEX", value > 0 ? value + 1 : value);
			// ApplyAntiAliasing reads the in-memory 0..2 value. Round trip: MSAA 2 is saved as 3,
			// and on load MigrateAntiAliasingIndex(3) returns 2; Off is saved and loaded as 0.
			ApplyAntiAliasing();
		}
	}

	/// <summary>
	/// Values 0..4 (default 2); any other value leaves QualitySettings unchanged because
	/// ApplyShadowsQuality has no default case.
	/// </summary>
	public int CurrentShadowsQualityIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentShadowsQualityIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentShadowsQualityIndex == value) {
				return;
			}
			this.currentShadowsQualityIndex = value;
			SaveHandler.SetValue("CURRENT_SHADOWS_QUALITY_INDEX", value);
			ApplyShadowsQuality();
		}
	}

	/// <summary>
	/// Any value above 0 shows the debug view; 0 hides it.
	/// </summary>
	public int CurrentDebugViewIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentDebugViewIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentDebugViewIndex == value) {
				return;
			}
			this.currentDebugViewIndex = value;
			SaveHandler.SetValue("CURRENT_DEBUG_VIEW_INDEX", value);
			ApplyDebugView();
		}
	}

	/// <summary>
	/// Saved like the others, but LoadSettings always resets it to 0, so weather starts off every
	/// session.
	/// </summary>
	public int CurrentFightWeatherIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentFightWeatherIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentFightWeatherIndex == value) {
				return;
			}
			this.currentFightWeatherIndex = value;
			SaveHandler.SetValue("CURRENT_FIGHT_WEATHER_INDEX", value);
			ApplyFightWeather();
		}
	}

	/// <summary>
	/// Percentages are divided by 100 for SoundMng, so 70 becomes 0.7; no clamp is applied.
	/// Defaults are 70 for sound, 30 for ambience and 50 for music.
	/// </summary>
	public int CurrentSoundVolumePercent {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentSoundVolumePercent;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentSoundVolumePercent == value) {
				return;
			}
			this.currentSoundVolumePercent = value;
			SaveHandler.SetValue("CURRENT_SOUND_VOLUME_PERCENT", value);
			ApplySoundVolume();
		}
	}

	public int CurrentAmbienceVolumePercent {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentAmbienceVolumePercent;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentAmbienceVolumePercent == value) {
				return;
			}
			this.currentAmbienceVolumePercent = value;
			SaveHandler.SetValue("CURRENT_AMBIENCE_VOLUME_PERCENT", value);
			ApplyAmbienceVolume();
		}
	}

	public int CurrentMusicVolumePercent {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentMusicVolumePercent;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentMusicVolumePercent == value) {
				return;
			}
			this.currentMusicVolumePercent = value;
			SaveHandler.SetValue("CURRENT_MUSIC_VOLUME_PERCENT", value);
			ApplyMusicVolume();
		}
	}

	/// <summary>
	/// This and the following index settings up to the pill box are only stored; setting them
	/// applies nothing in this class.
	/// </summary>
	public bool CurrentChatNotifications {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentChatNotifications;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentChatNotifications == value) {
				return;
			}
			this.currentChatNotifications = value;
			SaveHandler.SetValue("CURRENT_CHAT_NOTIFICATIONS", value);
		}
	}

	public int CurrentSubwaySoundIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentSubwaySoundIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentSubwaySoundIndex == value) {
				return;
			}
			this.currentSubwaySoundIndex = value;
			SaveHandler.SetValue("CURRENT_SUBWAY_SOUND_INDEX", value);
		}
	}

	public int CurrentFreePillzIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentFreePillzIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentFreePillzIndex == value) {
				return;
			}
			this.currentFreePillzIndex = value;
			SaveHandler.SetValue("CURRENT_FREE_PILLZ_INDEX", value);
		}
	}

	public int CurrentCharacterDialogsIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentCharacterDialogsIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentCharacterDialogsIndex == value) {
				return;
			}
			this.currentCharacterDialogsIndex = value;
			SaveHandler.SetValue("CURRENT_CHARACTER_DIALOGS_INDEX", value);
		}
	}

	public int CurrentScrollableCollectionIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentScrollableCollectionIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentScrollableCollectionIndex == value) {
				return;
			}
			this.currentScrollableCollectionIndex = value;
			SaveHandler.SetValue("CURRENT_SCROLLABLE_COLLECTION_INDEX", value);
		}
	}

	// Persisted, but always on again after loading (see LoadSettings).
	public bool CurrentEnableFightAnimations {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentEnableFightAnimations;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentEnableFightAnimations == value) {
				return;
			}
			// A saved false holds for the rest of the session, until LoadSettings runs again and
			// forces it back on.
			this.currentEnableFightAnimations = value;
			SaveHandler.SetValue("CURRENT_FIGHT_ANIMATIONS", value);
		}
	}

	/// <summary>
	/// The default is 1 when nothing has been saved.
	/// </summary>
	public int CurrentSkipPillzRevealIndex {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentSkipPillzRevealIndex;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentSkipPillzRevealIndex == value) {
				return;
			}
			this.currentSkipPillzRevealIndex = value;
			SaveHandler.SetValue("CURRENT_SKIP_PILLZ_REVEAL", value);
		}
	}

	// How the pill box is shown: scale factor (clamped to its range) and
	// simple mode.
	public float PillzboxScale {
		get {
			if (!settingsLoaded) { LoadSettings(); }
			return this.currentPillzboxScale;
		}
		set {
			if (!settingsLoaded) { LoadSettings(); }
			// Clamping comes before the comparison, so 2.0 becomes 1.6, and if the scale is
			// already 1.6 nothing is saved.
			value = Mathf.Clamp(value, PILLZBOX_SCALE_MIN, PILLZBOX_SCALE_MAX);
			// Approximately absorbs float rounding so a nearly equal value is not saved again.
			if (Mathf.Approximately(this.currentPillzboxScale, value)) {
				return;
			}
			this.currentPillzboxScale = value;
			SaveHandler.SetValue("PILLZBOX_SCALE", value);
		}
	}

	/// <summary>
	/// Defaults to false when the key is missing.
	/// </summary>
	public bool PillzboxSimple {
		get {
			if (!settingsLoaded) { LoadSettings(); }
			return this.currentPillzboxSimple;
		}
		set {
			if (!settingsLoaded) { LoadSettings(); }
			if (this.currentPillzboxSimple == value) {
				return;
			}
			this.currentPillzboxSimple = value;
			SaveHandler.SetValue("PILLZBOX_SIMPLE", value);
		}
	}

	// Persisted feature toggles.
	public bool CurrentEnableScreenShake {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentEnableScreenShake;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentEnableScreenShake == value) {
				return;
			}
			this.currentEnableScreenShake = value;
			SaveHandler.SetValue("CURRENT_SCREEN_SHAKE", value);
		}
	}

	public bool CurrentFightParallax {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentFightParallax;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentFightParallax == value) {
				return;
			}
			this.currentFightParallax = value;
			SaveHandler.SetValue("FIGHT_PARALLAX", value);
		}
	}

	public bool CurrentGGButton {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentGGButton;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentGGButton == value) {
				return;
			}
			this.currentGGButton = value;
			SaveHandler.SetValue("FIGHT_GG_BUTTON", value);
		}
	}

	public bool CurrentFightClock {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentFightClock;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentFightClock == value) {
				return;
			}
			this.currentFightClock = value;
			SaveHandler.SetValue("FIGHT_CLOCK", value);
		}
	}

	public bool CurrentRiftGlitches {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentRiftGlitches;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentRiftGlitches == value) {
				return;
			}
			this.currentRiftGlitches = value;
			SaveHandler.SetValue("RIFT_GLITCHES", value);
		}
	}

	public bool CurrentUltraFinisher {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentUltraFinisher;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentUltraFinisher == value) {
				return;
			}
			this.currentUltraFinisher = value;
			SaveHandler.SetValue("ULTRA_FINISHER", value);
		}
	}

	public bool CurrentMuteOpponentEmotes {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentMuteOpponentEmotes;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentMuteOpponentEmotes == value) {
				return;
			}
			this.currentMuteOpponentEmotes = value;
			SaveHandler.SetValue("CURRENT_MUTE_OPPONENT_EMOTES", value);
		}
	}

	public bool CurrentEnableAdvancedNotifications {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentEnableAdvancedNotifications;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentEnableAdvancedNotifications == value) {
				return;
			}
			this.currentEnableAdvancedNotifications = value;
			SaveHandler.SetValue("CURRENT_ADVANCED_NOTIFICATIONS", value);
		}
	}

	public bool CurrentEnableMenuAnimations {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.currentEnableMenuAnimations;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.currentEnableMenuAnimations == value) {
				return;
			}
			this.currentEnableMenuAnimations = value;
			SaveHandler.SetValue("CURRENT_MENU_ANIMATIONS", value);
		}
	}

	/// <summary>
	/// Holds whatever AcuteUtils.Timestamp returned when ShowRatingPrePrompt last ran; 0 until
	/// then.
	/// </summary>
	public long LastShowRatingPopupTimestamp {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.lastShowRatingPopupTimestamp;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.lastShowRatingPopupTimestamp == value) {
				return;
			}
			this.lastShowRatingPopupTimestamp = value;
			SaveHandler.SetValue("LAST_SHOW_RATING_POPUP_TIMESTAMP", value);
		}
	}

	/// <summary>
	/// 0 by default; ShowRatingPrePrompt sets it to 1 when shown and to 2 when the player accepts.
	/// </summary>
	public int ShowRatingPopupStep {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.showRatingPopupStep;
		}
		set {
			if (!settingsLoaded) {
				LoadSettings();
			}
			if (this.showRatingPopupStep == value) {
				return;
			}
			this.showRatingPopupStep = value;
			SaveHandler.SetValue("SHOW_RATING_POPUP_STEP", value);
		}
	}

	/// <summary>
	/// Read-only: LoadSettings increments it once per process and saves it, guarded by the static
	/// sessionCounted.
	/// </summary>
	public int AppSessionsCount {
		get {
			if (!settingsLoaded) {
				LoadSettings();
			}
			return this.appSessionsCount;
		}
	}

	public SettingsMng() {
		// Set in the constructor rather than in Awake, so every construction overwrites Instance.
		Instance = this;
	}

	/// <summary>
	/// Startup batch: display placement (as a coroutine), vsync and frame rate. Language, quality
	/// and audio are applied separately by ApplySettingsToScene.
	/// </summary>
	public void ApplySettingsAtStart() {
		if (!settingsLoaded) {
			LoadSettings();
		}
		Coroutines.SecureStart(ApplyDisplay(), ref applyDisplayCr);
		ApplyVsync();
		ApplyFPS();
	}

	/// <summary>
	/// Re-applies settings that act on scene objects (Translatables, cameras, SoundMng) together
	/// with the global quality settings; display, window mode and frame rate are not touched here.
	/// </summary>
	public void ApplySettingsToScene() {
		if (!settingsLoaded) {
			LoadSettings();
		}
		// Also sends the locale to the server when it differs from the last one that succeeded.
		ApplyLanguage();
		ApplyVsync();
		ApplyPostProcessQuality();
		ApplyAntiAliasing();
		ApplyShadowsQuality();
		ApplyDebugView();
		ApplySoundVolume();
		ApplyAmbienceVolume();
		ApplyMusicVolume();
	}

	/// <summary>
	/// Reads every key and uses a fixed default for each missing one. The order matters: the
	/// display index and window mode must be set before the resolution, because ToWindowSize reads
	/// currentDisplayIndex through GetSupportedResolutions.
	/// </summary>
	private void LoadSettings() {
		if (SaveHandler.HasValue("CURRENT_DISPLAY_INDEX")) {
			currentDisplayIndex = SaveHandler.GetValue<int>("CURRENT_DISPLAY_INDEX");
		}
		else {
			currentDisplayIndex = 0;
		}
		// Clamp against the displays that actually exist: a stored index may
		// outlive a second monitor.
		int displayCount = Mathf.Min(GameConfig.DISPLAY_INFOS.Count, Display.displays.Length);
		if (currentDisplayIndex < 0 || currentDisplayIndex >= displayCount) {
			currentDisplayIndex = 0;
		}
		if (SaveHandler.HasValue("CURRENT_FULLSCREEN_MODE")) {
			currentFullscreenMode = SaveHandler.GetValue<bool>("CURRENT_FULLSCREEN_MODE");
		}
		else {
			// Defaults to true, which the migration below turns into borderless.
			currentFullscreenMode = true;
		}
		if (SaveHandler.HasValue("CURRENT_WINDOW_MODE")) {
			// A saved 5 clamps to 2 (exclusive), which is then downgraded to borderless off
			// Windows.
			currentWindowModeIndex = Mathf.Clamp(SaveHandler.GetValue<int>("CURRENT_WINDOW_MODE"), WINDOW_WINDOWED, WINDOW_EXCLUSIVE);
			if (currentWindowModeIndex == WINDOW_EXCLUSIVE && !ExclusiveFullscreenAvailable) {
				currentWindowModeIndex = WINDOW_BORDERLESS;
			}
		}
		else {
			// Migrate the previous boolean.
			currentWindowModeIndex = currentFullscreenMode ? WINDOW_BORDERLESS : WINDOW_WINDOWED;
		}
		// Recomputed from the index so a stale boolean key cannot disagree with the window mode.
		currentFullscreenMode = currentWindowModeIndex != WINDOW_WINDOWED;
		string savedResolution = (SaveHandler.HasValue("CURRENT_RESOLUTION"))
			? SaveHandler.GetValue<string>("CURRENT_RESOLUTION")
			: null;
		// Migrate a pre-catalog "native" value to the supported window size
		// that best approximates the host display (it may have changed
		// resolution since). The catalog empty guard keeps catalog-less builds
		// running exactly as before.
		currentResolution = (GameConfig.DISPLAY_INFOS.Count == 0 && !string.IsNullOrEmpty(savedResolution))
			? savedResolution
			: ToWindowSize(savedResolution);
		if (SaveHandler.HasValue("CURRENT_VSYNC_INDEX")) {
			currentVsyncIndex = SaveHandler.GetValue<int>("CURRENT_VSYNC_INDEX");
		}
		else {
			currentVsyncIndex = 1;
		}
		if (SaveHandler.HasValue("CURRENT_TEXT_SIZE_INDEX")) {
			currentTextSizeIndex = Mathf.Clamp(SaveHandler.GetValue<int>("CURRENT_TEXT_SIZE_INDEX"), 0, 2);
		}
		else {
			currentTextSizeIndex = 1;
		}
		if (SaveHandler.HasValue("CURRENT_FPS")) {
			currentFPS = SaveHandler.GetValue<int>("CURRENT_FPS");
		}
		else {
			currentFPS = 60;
		}
		if (SaveHandler.HasValue("CURRENT_LANGUAGE_INDEX")) {
			currentLanguageIndex = SaveHandler.GetValue<int>("CURRENT_LANGUAGE_INDEX");
			// Indices 0..12 are accepted; anything else falls back to the OS locale index from
			// TranslationMng.
			if (currentLanguageIndex > 12 || currentLanguageIndex < 0) {
				currentLanguageIndex = TranslationMng.Instance.GetOSLocaleIndex();
			}
		}
		else {
			currentLanguageIndex = TranslationMng.Instance.GetOSLocaleIndex();
		}
		// Runs for the loaded language too, so CJK glyphs are ready before the first translation
		// pass.
		Shell.EnsureCjkForLanguage(currentLanguageIndex);
		if (SaveHandler.HasValue("CURRENT_MISSIONS_PROGRESS_INDEX")) {
			currentMissionsProgressIndex = SaveHandler.GetValue<int>("CURRENT_MISSIONS_PROGRESS_INDEX");
		}
		else {
			currentMissionsProgressIndex = 0;
		}
		if (SaveHandler.HasValue("CURRENT_HD_CHARACTERS_INDEX")) {
			currentHDCharactersIndex = SaveHandler.GetValue<int>("CURRENT_HD_CHARACTERS_INDEX");
		}
		else {
			currentHDCharactersIndex = DefaultHDCharactersIndex();
		}
		if (SaveHandler.HasValue("CURRENT_POST_PROCESS_QUALITY_INDEX")) {
			currentPostProcessQualityIndex = SaveHandler.GetValue<int>("CURRENT_POST_PROCESS_QUALITY_INDEX");
		}
		else {
			currentPostProcessQualityIndex = 2;
		}
		if (SaveHandler.HasValue("CURRENT_ANTI_ALIASING_INDEX")) {
			// Stored values use the older numbering, which the setter also saves in, and are
			// remapped on every load.
			currentAntiAliasingIndex = MigrateAntiAliasingIndex(SaveHandler.GetValue<int>("CURRENT_ANTI_ALIASING_INDEX"));
		}
		else {
			// MSAA by default.
			currentAntiAliasingIndex = 2;
		}
		if (SaveHandler.HasValue("CURRENT_SHADOWS_QUALITY_INDEX")) {
			currentShadowsQualityIndex = SaveHandler.GetValue<int>("CURRENT_SHADOWS_QUALITY_INDEX");
		}
		else {
			currentShadowsQualityIndex = 2;
		}
		if (SaveHandler.HasValue("CURRENT_DEBUG_VIEW_INDEX")) {
			currentDebugViewIndex = SaveHandler.GetValue<int>("CURRENT_DEBUG_VIEW_INDEX");
		}
		else {
			currentDebugViewIndex = 0;
		}
		// Weather is not loaded: it always starts off.
		currentFightWeatherIndex = 0;
		if (SaveHandler.HasValue("CURRENT_SOUND_VOLUME_PERCENT")) {
			currentSoundVolumePercent = SaveHandler.GetValue<int>("CURRENT_SOUND_VOLUME_PERCENT");
		}
		else {
			currentSoundVolumePercent = 70;
		}
		if (SaveHandler.HasValue("CURRENT_AMBIENCE_VOLUME_PERCENT")) {
			currentAmbienceVolumePercent = SaveHandler.GetValue<int>("CURRENT_AMBIENCE_VOLUME_PERCENT");
		}
		else {
			currentAmbienceVolumePercent = 30;
		}
		if (SaveHandler.HasValue("CURRENT_MUSIC_VOLUME_PERCENT")) {
			currentMusicVolumePercent = SaveHandler.GetValue<int>("CURRENT_MUSIC_VOLUME_PERCENT");
		}
		else {
			currentMusicVolumePercent = 50;
		}
		if (SaveHandler.HasValue("CURRENT_CHAT_NOTIFICATIONS")) {
			currentChatNotifications = SaveHandler.GetValue<bool>("CURRENT_CHAT_NOTIFICATIONS");
		}
		else {
			currentChatNotifications = true;
		}
		if (SaveHandler.HasValue("CURRENT_SUBWAY_SOUND_INDEX")) {
			currentSubwaySoundIndex = SaveHandler.GetValue<int>("CURRENT_SUBWAY_SOUND_INDEX");
		}
		else {
			currentSubwaySoundIndex = 1;
		}
		if (SaveHandler.HasValue("CURRENT_FREE_PILLZ_INDEX")) {
			currentFreePillzIndex = SaveHandler.GetValue<int>("CURRENT_FREE_PILLZ_INDEX");
		}
		else {
			currentFreePillzIndex = 0;
		}
		if (SaveHandler.HasValue("CURRENT_CHARACTER_DIALOGS_INDEX")) {
			currentCharacterDialogsIndex = SaveHandler.GetValue<int>("CURRENT_CHARACTER_DIALOGS_INDEX");
		}
		else {
			currentCharacterDialogsIndex = 1;
		}
		if (SaveHandler.HasValue("CURRENT_SCROLLABLE_COLLECTION_INDEX")) {
			currentScrollableCollectionIndex = SaveHandler.GetValue<int>("CURRENT_SCROLLABLE_COLLECTION_INDEX");
		}
		else {
			currentScrollableCollectionIndex = 0;
		}
		// Fight animations are always on.
		currentEnableFightAnimations = true;
		if (SaveHandler.HasValue("CURRENT_SKIP_PILLZ_REVEAL")) {
			currentSkipPillzRevealIndex = SaveHandler.GetValue<int>("CURRENT_SKIP_PILLZ_REVEAL");
		}
		else {
			currentSkipPillzRevealIndex = 1;
		}
		if (SaveHandler.HasValue("PILLZBOX_SCALE")) {
			// GetValue is given 1f as a fallback, and the result is clamped to the scale range.
			currentPillzboxScale = Mathf.Clamp(SaveHandler.GetValue<float>("PILLZBOX_SCALE", 1f), PILLZBOX_SCALE_MIN, PILLZBOX_SCALE_MAX);
		}
		else if (SaveHandler.HasValue("CURRENT_PILLZBOX_SIZE")) {
			// Migration from the old 3-step size, to the same scale it rendered.
			currentPillzboxScale = LEGACY_PILLZBOX_SCALES[Mathf.Clamp(SaveHandler.GetValue<int>("CURRENT_PILLZBOX_SIZE"), 0, LEGACY_PILLZBOX_SCALES.Length - 1)];
		}
		else {
			currentPillzboxScale = 1f;
		}
		// A missing key reads as false.
		currentPillzboxSimple = (SaveHandler.HasValue("PILLZBOX_SIMPLE") && SaveHandler.GetValue<bool>("PILLZBOX_SIMPLE"));
		if (SaveHandler.HasValue("CURRENT_SCREEN_SHAKE")) {
			currentEnableScreenShake = SaveHandler.GetValue<bool>("CURRENT_SCREEN_SHAKE");
		}
		else {
			currentEnableScreenShake = true;
		}
		// The && form defaults to off when the key is missing (parallax, ultra finisher); the
		// !HasValue || form defaults to on (GG button, clock, rift glitches).
		currentFightParallax = (SaveHandler.HasValue("FIGHT_PARALLAX") && SaveHandler.GetValue<bool>("FIGHT_PARALLAX"));
		currentGGButton = (!SaveHandler.HasValue("FIGHT_GG_BUTTON") || SaveHandler.GetValue<bool>("FIGHT_GG_BUTTON"));
		currentFightClock = (!SaveHandler.HasValue("FIGHT_CLOCK") || SaveHandler.GetValue<bool>("FIGHT_CLOCK"));
		currentRiftGlitches = (!SaveHandler.HasValue("RIFT_GLITCHES") || SaveHandler.GetValue<bool>("RIFT_GLITCHES"));
		currentUltraFinisher = (SaveHandler.HasValue("ULTRA_FINISHER") && SaveHandler.GetValue<bool>("ULTRA_FINISHER"));
		if (SaveHandler.HasValue("CURRENT_MUTE_OPPONENT_EMOTES")) {
			currentMuteOpponentEmotes = SaveHandler.GetValue<bool>("CURRENT_MUTE_OPPONENT_EMOTES");
		}
		else {
			currentMuteOpponentEmotes = true;
		}
		if (SaveHandler.HasValue("CURRENT_ADVANCED_NOTIFICATIONS")) {
			currentEnableAdvancedNotifications = SaveHandler.GetValue<bool>("CURRENT_ADVANCED_NOTIFICATIONS");
		}
		else {
			currentEnableAdvancedNotifications = true;
		}
		if (SaveHandler.HasValue("CURRENT_MENU_ANIMATIONS")) {
			currentEnableMenuAnimations = SaveHandler.GetValue<bool>("CURRENT_MENU_ANIMATIONS");
		}
		else {
			currentEnableMenuAnimations = true;
		}
		if (SaveHandler.HasValue("LAST_SHOW_RATING_POPUP_TIMESTAMP")) {
			lastShowRatingPopupTimestamp = SaveHandler.GetValue<long>("LAST_SHOW_RATING_POPUP_TIMESTAMP");
		}
		else {
			lastShowRatingPopupTimestamp = 0;
		}
		if (SaveHandler.HasValue("SHOW_RATING_POPUP_STEP")) {
			showRatingPopupStep = SaveHandler.GetValue<int>("SHOW_RATING_POPUP_STEP");
		}
		else {
			showRatingPopupStep = 0;
		}
		// Read before counting, so the saved count includes the current session after the
		// increment below.
		appSessionsCount = (SaveHandler.HasValue("APP_SESSIONS_COUNT")) ? SaveHandler.GetValue<int>("APP_SESSIONS_COUNT") : 0;
		// Reloaded from storage on every load, so it overwrites whatever value the static held
		// before.
		HAS_OPENED_PACK = SaveHandler.HasValue("HAS_OPENED_PACK") && SaveHandler.GetValue<bool>("HAS_OPENED_PACK");
		// sessionCounted is static, so running LoadSettings again or constructing another instance
		// in the same process does not count a second session.
		if (!sessionCounted) {
			sessionCounted = true;
			appSessionsCount++;
			SaveHandler.SetValue("APP_SESSIONS_COUNT", appSessionsCount);
		}
		settingsLoaded = true;
	}
	/// <summary>
	/// -1 means no HD value is waiting for the options to close.
	/// </summary>
	private int pendingHDCharactersIndex = -1;
	/// <summary>
	/// Borderless until LoadSettings replaces it.
	/// </summary>
	private int currentWindowModeIndex = WINDOW_BORDERLESS;
	private float currentPillzboxScale = 1f;

	/// <summary>
	/// Sets the screen mode, waits a frame, applies the resolution, waits another frame, and only
	/// then lets the watcher react to size changes again.
	/// </summary>
	private IEnumerator ApplyWindowMode() {
		// While this flag is true, the watcher only records the current size and treats nothing as
		// a user resize.
		inDisplayTransition = true;
		Screen.fullScreenMode = CurrentScreenMode();
		yield return new WaitForEndOfFrame();
		// Applied after the mode has had a frame to change, and using the mode that was just set.
		ApplyResolution();
		yield return new WaitForEndOfFrame();
		inDisplayTransition = false;
		// Enforce the minimum floor before the watcher, or it would enforce
		// against the stale state and cancel the transition.
		EnforceMinimumResolution();
		// Restarts the one-second watcher through watchResolutionCr after every window-mode pass.
		Coroutines.SecureStart(WatchMinimumResolution(), ref watchResolutionCr);
	}

	// Floor: anything below 1280x720 becomes that (re-entrancy on the
	// exit of fullscreen, launch options or system resize). The maximum is not
	// touched: the native size is respected up to that maximum.
	private IEnumerator ApplyDisplay() {
		// Without a display catalog the window is not moved; only the window mode and resolution
		// are re-applied.
		if (GameConfig.DISPLAY_INFOS.Count > 0) {
			// Adjust the saved resolution to the catalog. Values below the
			// minimum floor are raised to the smallest supported size.
			currentResolution = ToWindowSize(currentResolution);
			inDisplayTransition = true;
			// MoveMainWindowTo requires the window not to be fullscreen.
			if (currentFullscreenMode) {
				// Leaves fullscreen and waits a frame so the move below happens in a windowed
				// state; ApplyWindowMode restores the mode afterwards.
				Screen.fullScreen = false;
				yield return new WaitForEndOfFrame();
			}
			// Yielding on the returned operation waits until the window has moved to the top-left
			// corner of the chosen display.
			yield return Screen.MoveMainWindowTo(GameConfig.DISPLAY_INFOS[currentDisplayIndex], new Vector2Int(0, 0));
		}
		// Runs ApplyWindowMode as a nested coroutine; inDisplayTransition stays true until that
		// method clears it.
		yield return ApplyWindowMode();
	}

	private void EnforceMinimumResolution() {
		// The minimum check lives in GameConfig; a window that passes it is left alone.
		if (GameConfig.MeetsMinimumResolution(Screen.width, Screen.height)) return;
		// The floor is saved as well, so it survives a restart. In fullscreen with a native size
		// found, ApplyResolution still uses that native size instead.
		currentResolution = "1280x720";
		SaveHandler.SetValue("CURRENT_RESOLUTION", currentResolution);
		ApplyResolution();
	}

	// Watches resolution changes outside an explicit transition (exiting fullscreen
	// via launch options or system resize): enforces the floor and persists it.
	private IEnumerator WatchMinimumResolution() {
		int lastWidth = Screen.width;
		int lastHeight = Screen.height;
		while (true) {
			yield return new WaitForSeconds(1f);
			// During a transition the size is only tracked, so intermediate sizes never trigger
			// the floor.
			if (inDisplayTransition) {
				lastWidth = Screen.width;
				lastHeight = Screen.height;
				continue;
			}
			// Only a change since the last poll triggers the check; for example, dragging the
			// window from 1280x720 down to 1000x600 is corrected at the next one-second tick.
			if (Screen.width != lastWidth || Screen.height != lastHeight) {
				lastWidth = Screen.width;
				lastHeight = Screen.height;
				EnforceMinimumResolution();
			}
		}
	}

	private void ApplyLanguage() {
		// Persist the language on the server when it differs from the last one sent.
		string locale = TranslationMng.Instance.GetCurrentLocale();
		// sentLocale changes only in the success callback, so a failed call is retried the next
		// time ApplyLanguage runs.
		if (!sentLocale.Equals(locale)) {
			API.DoSingleApiCall(new APICall("general.setLocale", new Dictionary<string, object> {
				{ "locale", locale }
			}, (Data data, ErrorsData errors) => {
				// A null errors object or one without errors counts as success.
				if (errors == null || !errors.HasErrors()) sentLocale = locale;
			}, null, false));
		}

		// Without the includeInactive flag, FindObjectsOfType returns active objects only, so
		// inactive Translatables are not re-translated here.
		Translatable[] allTranslatables = FindObjectsOfType<Translatable>();
		foreach (Translatable translatable in allTranslatables) {
			translatable.Translate();
		}
	}

	private void ApplyVsync() {
		QualitySettings.vSyncCount = currentVsyncIndex;
	}

	private void ApplyFPS() {
		Application.targetFrameRate = currentFPS;
	}

	// Full-screen uses the display's exact native resolution when available;
	// window modes (and platforms without display info) use the stored size.
	private void ApplyResolution() {
		int nativeWidth;
		int nativeHeight;
		// The native path needs fullscreen and a positive size from TryNativeResolution; otherwise
		// the stored size is used.
		if (currentFullscreenMode && TryNativeResolution(out nativeWidth, out nativeHeight)) {
			Screen.SetResolution(nativeWidth, nativeHeight, CurrentScreenMode());
			return;
		}
		// Expects "WxH": "1920x1080" becomes 1920 by 1080.
		string[] parts = currentResolution.Split('x');
		Screen.SetResolution(System.Convert.ToInt32(parts[0]), System.Convert.ToInt32(parts[1]), CurrentScreenMode());
	}

	/// <summary>
	/// Clamps the display index into whichever list it reads, and returns false if either dimension
	/// is zero or negative.
	/// </summary>
	private bool TryNativeResolution(out int width, out int height) {
		List<DisplayInfo> displayInfos = GameConfig.DISPLAY_INFOS;
		if (displayInfos.Count > 0) {
			DisplayInfo info = displayInfos[Mathf.Clamp(currentDisplayIndex, 0, displayInfos.Count - 1)];
			width = info.width;
			height = info.height;
		}
		else {
			// No display catalog: fall back to the system size of the Unity display.
			Display display = Display.displays[Mathf.Clamp(currentDisplayIndex, 0, Display.displays.Length - 1)];
			width = display.systemWidth;
			height = display.systemHeight;
		}
		return width > 0 && height > 0;
	}

	private void ApplyPostProcessQuality() {
		Shell.ApplyPostProcessQuality(currentPostProcessQualityIndex);
	}

	// Maps the old indexes 2 and 3 onto the current three options.
	private int MigrateAntiAliasingIndex(int saved) {
		// Old 2 becomes 1 (FXAA) and old 3 becomes 2 (MSAA); 0 stays 0.
		if (saved == 2)
			return 1;
		if (saved == 3)
			return 2;
		return saved;
	}

	// 0=Off, 1=Fast Approximate (FXAA), 2=MSAA.
	private void ApplyAntiAliasing() {
		// Index 0 gives neither, so MSAA samples are set to 0 and FXAA is disabled on every
		// camera.
		bool msaa = currentAntiAliasingIndex == 2;
		bool fxaa = currentAntiAliasingIndex == 1;
		// 4 samples when MSAA is chosen, otherwise 0.
		QualitySettings.antiAliasing = msaa ? 4 : 0;
		// The true argument includes inactive cameras, so they are already configured when they
		// activate.
		foreach (Camera cam in FindObjectsOfType<Camera>(true)) {
			// MSAA also requires the CAMERA flag (HDR render targets); the
			// QualitySettings level alone does not enable it in built players.
			cam.allowMSAA = msaa;
			ApplyFXAA(cam, fxaa);
		}
	}

	/// <summary>
	/// Loaded from Resources the first time a layer has to be created, then reused.
	/// </summary>
	private PostProcessResources postProcessResources;

	private void ApplyFXAA(Camera cam, bool enabled) {
		// Cameras that only render the portrait layer never get FXAA.
		if (cam.cullingMask == 32)
			return;
		PostProcessLayer postProcessLayer = cam.GetComponent<PostProcessLayer>();
		if (postProcessLayer == null) {
			// Disabling FXAA on a camera without a layer creates nothing.
			if (!enabled)
				return;
			// Layer is created on demand.
			if (postProcessResources == null)
				postProcessResources = Resources.Load<PostProcessResources>("PostProcess/PostProcessResources");
			// If the resource asset cannot be loaded, FXAA is silently skipped for this camera.
			if (postProcessResources == null)
				return;
			postProcessLayer = cam.gameObject.AddComponent<PostProcessLayer>();
			postProcessLayer.Init(postProcessResources);
			postProcessLayer.volumeTrigger = cam.transform;
			postProcessLayer.volumeLayer = (1 << 6); // PostProcessing layer
			postProcessLayer.antialiasingMode = PostProcessLayer.Antialiasing.FastApproximateAntialiasing;
			// keepAlpha: preserves the alpha channel. fastMode on mobile.
			postProcessLayer.fastApproximateAntialiasing.keepAlpha = true;
			postProcessLayer.fastApproximateAntialiasing.fastMode = Application.isMobilePlatform;
		}
		// A layer that already exists is only enabled or disabled here; its antialiasing mode is
		// not changed.
		postProcessLayer.enabled = enabled;
	}

	// 0=Off, 1=Low, 2=Medium, 3=High, 4=Very High
	private void ApplyShadowsQuality() {
		switch (currentShadowsQualityIndex) {
			case 0:
				QualitySettings.shadows = ShadowQuality.Disable;
				break;
			case 1:
				QualitySettings.shadows = ShadowQuality.All;
				QualitySettings.shadowResolution = ShadowResolution.Low;
				break;
			case 2:
				QualitySettings.shadows = ShadowQuality.All;
				QualitySettings.shadowResolution = ShadowResolution.Medium;
				break;
			case 3:
				QualitySettings.shadows = ShadowQuality.All;
				QualitySettings.shadowResolution = ShadowResolution.High;
				break;
			case 4:
				QualitySettings.shadows = ShadowQuality.All;
				QualitySettings.shadowResolution = ShadowResolution.VeryHigh;
				break;
		}
	}

	private void ApplyDebugView() {
		Shell.SetDebugViewVisible(currentDebugViewIndex > 0);
	}

	// Default of the HD Characters for players without a saved value.
	private static int DefaultHDCharactersIndex() {
		return 1;
	}

	private void ApplyFightWeather() {
		// When the battle scene is not open the value is only stored; it is not applied later by
		// this class.
		if (BattleMng.Presentation.SceneOpen) {
			if (currentFightWeatherIndex > 0) {
				BattleMng.Presentation.ShowWeather();
			}
			else {
				BattleMng.Presentation.HideWeather();
			}
		}
	}

	private void ApplySoundVolume() {
		// Skipped while SoundMng does not exist yet; ApplySettingsToScene applies the volume again
		// later.
		if (SoundMng.Instance == null) return;
		SoundMng.Instance.SetSFXVolume(currentSoundVolumePercent / 100f);
	}

	private void ApplyAmbienceVolume() {
		if (SoundMng.Instance == null) return;
		SoundMng.Instance.SetAmbienceVolume(currentAmbienceVolumePercent / 100f);
	}

	private void ApplyMusicVolume() {
		if (SoundMng.Instance == null) return;
		SoundMng.Instance.SetMusicVolume(currentMusicVolumePercent / 100f);
	}

	/// <summary>
	/// Filters GameConfig.WINDOW_SIZES, in their given order, by whether each fits the current
	/// display. ToWindowSize treats the last entry as the largest and the last fitting entry as the
	/// best match, so that order matters.
	/// </summary>
	public List<string> GetSupportedResolutions() {
		List<DisplayInfo> displayInfos = GameConfig.DISPLAY_INFOS;
		if (displayInfos.Count == 0) {
			// Catalog-less builds: a single supported size.
			return new List<string>() { "1280x720" };
		}
		// The display index is clamped, so a stale index still selects an existing catalog entry.
		DisplayInfo info = displayInfos[Mathf.Clamp(currentDisplayIndex, 0, displayInfos.Count - 1)];
		List<string> supported = new List<string>();
		// Offer every window size that fits the host display.
		foreach (string size in GameConfig.WINDOW_SIZES) {
			string[] parts = size.Split('x');
			if (GameConfig.WindowFits(System.Convert.ToInt32(parts[0]), System.Convert.ToInt32(parts[1]), info)) {
				supported.Add(size);
			}
		}
		if (supported.Count == 0) {
			// Host below the minimum floor.
			supported.Add("1280x720");
		}
		return supported;
	}

	// Migrates a stored CURRENT_RESOLUTION value to its window size: exact size when it
	// is supported, otherwise the largest supported size that fits it.
	private string ToWindowSize(string resolution) {
		List<string> supported = GetSupportedResolutions();
		string[] wh = (resolution ?? "").Split('x');
		if (wh.Length != 2 || !int.TryParse(wh[0], out int sw) || !int.TryParse(wh[1], out int sh)) {
			// Unreadable or "native" stored value: largest supported size.
			return supported[supported.Count - 1];
		}
		string best = supported[0];
		foreach (string size in supported) {
			string[] sp = size.Split('x');
			if (System.Convert.ToInt32(sp[0]) <= sw && System.Convert.ToInt32(sp[1]) <= sh) {
				best = size;
			}
		}
		return best;
	}

	public void MarkPackOpened() {
		// Idempotent: the key is written only on the first call.
		if (HAS_OPENED_PACK)
			return;
		HAS_OPENED_PACK = true;
		SaveHandler.SetValue("HAS_OPENED_PACK", true);
	}

	public void TryPromptRating() {
	}

	/// <summary>
	/// Static so the session count is incremented at most once per process.
	/// </summary>
	private static bool sessionCounted;
	/// <summary>
	/// Shared by ApplyDisplay and ApplyWindowMode runs started from the display, window mode and
	/// resolution setters and from ApplySettingsAtStart.
	/// </summary>
	private Coroutine applyDisplayCr;
	/// <summary>
	/// True from the start of a display or window-mode change until its resolution has settled;
	/// read by WatchMinimumResolution.
	/// </summary>
	private bool inDisplayTransition;
	// Last locale persisted on the server (general.setLocale).
	private string sentLocale = "";
	private Coroutine watchResolutionCr;

	private void ShowRatingPrePrompt() {
		// The timestamp and step are recorded before the popup appears, so they are saved even if
		// the player just closes it.
		LastShowRatingPopupTimestamp = AcuteUtils.Timestamp;
		ShowRatingPopupStep = 1;
		// The second handler passed is null, so "Not really" leaves the step at 1.
		Popups.Instance.Show(
			T._("Do you like DalraRix?"),
			T._("A quick rating helps the game a lot!"),
			() => {
				// "Sure!" -> invoke the platform rating prompt.
				ShowRatingPopupStep = 2;
				RequestNativeReview();
			},
			null,
			T._("Sure!"), T._("Not really"), false
		);
	}

	// Platform rating hook; not implemented in this build.
	private void RequestNativeReview() {
	}

}
