using UI.Foundation;
using UR.Game.Screens;
using UR.Game.Screens.CompositionRoot;

public partial class CollectionView : View, ICollectionViewCompositionHost
{
}
