using System;
using System.Collections.Generic;

namespace UR.Game.Screens.Presets
{
    // ---- Data-access interface ----
    public interface IPresetsData
    {
        void LoadFormats(Action<List<DeckFormat>> done);
        /// <summary>
        /// The callback carries the page, a bool and a string, all passed straight back to the
        /// caller.
        /// </summary>
        void List(PresetsQuery q, Action<List<Preset>, bool, string> done);
        /// <summary>
        /// The count and the liked state come from the server, so the UI takes them instead of
        /// toggling locally.
        /// </summary>
        void Like(int presetId, Action<int, bool> done);    // server-toggled count + state
        /// <summary>
        /// failed replaces done, so the two never both fire.
        /// </summary>
        void Copy(int presetId, string deckName, Action done, Action failed);
        int MyPlayerId { get; }
        /// <summary>
        /// Resolves a clan id to its name.
        /// </summary>
        string ClanName(int id);                            // the JS this.clans map, named
        /// <summary>
        /// The order of this list is the order of the multiselect's positions.
        /// </summary>
        List<Clan> Clans { get; }                           // the multiselect's position source
        // The card-name source of the JS condition-list synthesis (v42 Preset.Condition.CardId N8/Z8):
        // 'literal' = card.name, 'keyword' = the number-1 localized tooltip, 'xp' = the leveled pack
        // name, 'card' = uilayout by ConditionData.Value. "" = unresolvable.
        string CardName(int id);
    }

    public interface IPresetsNav
    {
        /// <summary>
        /// Check this before touching the table, since it may already be torn down.
        /// </summary>
        bool TableAlive { get; }
        void HideModal();
        void ShowPublish();
        void ShowProfile(Player author);
        void OpenPreset(Preset p);
        // The chooser popups — the host runs the shared ShowSelectPopup and calls ApplyFilters /
        // ApplyPublishClan / ApplyPublishCreator with the pick.
        void ChooseCreator(int current);
        /// <summary>
        /// The slot says which selector the pick goes to.
        /// </summary>
        void ChooseClan(int slot, string titleKey, List<Clan> clans, int current);
        void Alert(string titleKey, string textKey, string arg);
        /// <summary>
        /// The host asks for a name, and the answer comes back through the copy flow, which calls
        /// Copy and then Copied.
        /// </summary>
        void AskDeckName(string initial);
        void Copied();
    }

    /// <summary>
    /// These are bit values, but the enum has no [Flags], so combined values print as numbers.
    /// </summary>
    public enum PresetsChange { None = 0, Filters = 1 << 0, Loading = 1 << 1, Table = 1 << 2,
                                Error = 1 << 3 }

    /// <summary>
    /// The declaration order sets the column ids used for sorting.
    /// </summary>
    public enum PresetsCol { Name, Format, Stars, Power, Damage, Likes, Date }
}
