/*
 * Enumerations for the settings screen: SettingId names each stored setting that
 * ISettingsStore.Get and Set take, SettingsChange is a bit set of what changed, and
 * SettingsEntryKind names the kinds of row.
 */
namespace UR.Game.Screens.Settings {
    public enum SettingId {
        MissionsPopup,
        MuteOpponentEmotes,
        FreePillz,
        Notifications,
        Language,
        SoundVolume,
        AmbienceVolume,
        MusicVolume,
        ChatSound,
        Fps,
        AntiAliasing,
        HDCharacters,
        PostProcess,
        Shadows,
        ShowFps,
        SkipPillzReveal,
        ScreenShake,
        TextSize,
        Display,
        Resolution,
        WindowMode,
        Vsync,
        PillzboxStyle,
        FightParallax,
        GGButton,
        FightClock,
        RiftGlitches,
        UltraFinisher
    }

    /// <summary>
    /// Each value is a distinct power of two, so several changes combine into one value; for
    /// example, Entries | Choice is 3.
    /// </summary>
    [System.Flags]
    public enum SettingsChange {
        None = 0,
        Entries = 1 << 0,
        Choice = 1 << 1,
        Opened = 1 << 2,
        Closed = 1 << 3
    }

    public enum SettingsEntryKind {
        Button,
        Accordion,
        Section,
        Choice,
        Toggle,
        Slider,
        Link,
        Version
    }
}
