using System;
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop side of the deck tools: mounts the sheet and routes the decks modal,
    /// the auto-deck site and the phase seams through the host. Stale clans are
    /// dropped. Pure delegation — zero game logic on this side.
    /// </summary>
    public sealed class DeckToolsComposition : IDeckToolsUITKViewComposition
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered before any scene loads, keyed by the deck tools host and composition
            // pair.
            UiCompositions.Register<IDeckToolsUITKViewCompositionHost, IDeckToolsUITKViewComposition>(
                UiPlatform.DesktopClient, h => new DeckToolsComposition(h));
        }
        private readonly IDeckToolsUITKViewCompositionHost v;

        public DeckToolsComposition(IDeckToolsUITKViewCompositionHost host) { v = host; }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        public void Mount() { v.MountSheet(); }
        /// <summary>
        /// Both callbacks go to the host unchanged; picking an entry or creating a new deck is
        /// handled there.
        /// </summary>
        public void ShowDecks(System.Action<int> onPick, System.Action onNew) { v.ShowDecksModal(onPick, onNew); }
        public void ShowAutoDeck(Room room) { v.ShowAutoDeckSite(room); }
        /// <summary>
        /// Always true on desktop, so stale clans are dropped.
        /// </summary>
        public bool DropStaleClans { get { return true; } }
        /// <summary>
        /// The phase hooks below map one to one onto the host's auto-deck steps: the picker, then
        /// clans loading, then clans landed, then selection refresh, then the result.
        /// </summary>
        public void Rooms() { v.AdsPicker(); }
        public void ClansLoading() { v.AdsClansLoading(); }
        public void Clans() { v.AdsClansLanded(); }
        public void Selection() { v.AdsRefresh(); }
        public void Generated() { v.AdsResult(); }
        /// <summary>
        /// Saving closes the site modal; nothing else happens on save.
        /// </summary>
        public void Saved() { v.HideSiteModal(); }
    }
}
