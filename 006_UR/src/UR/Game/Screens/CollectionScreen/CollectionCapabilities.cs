/*
 * Option flags for the collection screen. CollectionPresenter reads PresetsInModal when a tab is
 * selected.
 */
namespace UR.Game.Screens.CollectionScreen
{
    public sealed class CollectionCapabilities
    {
        public bool PresetsInModal;

        public bool CopiesInCorner;
    }
}
