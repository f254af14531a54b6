using UR.Game.Screens;

public partial class CollectionView : View, ICollectionViewCompositionHost
{
}
