/*
 * Exposes Spot steps for the root, the wall modal, the comments and people sheets, and showing the
 * wall modal or community spot.
 */
namespace NewUI
{
    public interface ISpotUITKViewCompositionHost
    {
        void MountRoot();
        void AddWallModal();
        void AddCommentsSheet();
        void AddPeopleSheet();
        void ShowWallModal();
        void ShowCommunitySpot();
    }
}
