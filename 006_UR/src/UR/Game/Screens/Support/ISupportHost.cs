/*
 * Host calls for the support screen: whether it is still alive, closing it, the FAQ, opening links
 * and showing errors.
 */
namespace UR.Game.Screens.Support {
    public interface ISupportHost {
        bool Alive { get; }
        void Close();
        void ShowFaq();

        void OpenUrl(string url);
        void ShowError(string text);
    }
}
