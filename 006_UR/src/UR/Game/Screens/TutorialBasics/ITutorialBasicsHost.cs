/*
 * The single host hook the basics tutorial uses to report a screen view.
 */
namespace UR.Game.Screens.TutorialBasics {
    public interface ITutorialBasicsHost {
        void ScreenView();
    }
}
