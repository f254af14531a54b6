namespace UR.Game.Screens.Settings {
    // The host's settings persistence.
    public interface ISettingsStore {
        /// <summary>
        /// Values are plain ints per setting; toggles and choices share this one store keyed by
        /// SettingId.
        /// </summary>
        int Get(SettingId id);
        void Set(SettingId id, int value);
        /// <summary>
        /// Kept as a string, apart from the int settings, so the chosen resolution is stored in the
        /// list's own text form.
        /// </summary>
        string Resolution { get; set; }
        System.Collections.Generic.List<string> Languages { get; }
        System.Collections.Generic.List<int> SupportedFps { get; }
        System.Collections.Generic.List<string> AntiAliasingKeys { get; }
        System.Collections.Generic.List<string> PostProcessKeys { get; }
        System.Collections.Generic.List<string> ShadowsKeys { get; }
        System.Collections.Generic.List<string> Displays { get; }

        // The host filters its live Screen.resolutions; OS-dependent.
        System.Collections.Generic.List<string> Resolutions();

        // False on platforms without a raw display mode.
        bool ExclusiveFullscreenAvailable { get; }

        // The host reads its tier-value tables to find the current tier.
        int QualityTier { get; }
        /// <summary>
        /// Applying a tier sets every quality-related setting at once; MarkQualityCustom covers a
        /// single setting edited by hand.
        /// </summary>
        void ApplyQualityTier(int tier);
        void MarkQualityCustom();

        /// <summary>
        /// Takes the HD characters value separately from Set so the host decides when it takes
        /// effect.
        /// </summary>
        void DeferHDCharacters(int value);
        void SaveProfileFlag(string key, bool value);
    }
}
