using UnityEngine;

namespace NewUI
{
    /// <summary>
    /// Registers the toast/wave surface of the new UI as <see cref="IToasts"/>. Pushes go through
    /// <see cref="HomeToastView"/>; <see cref="Live"/> tells whether its view is up.
    /// </summary>
    public class HomeToastService : IToasts
    {
        /// <summary>
        /// Registered before the first scene loads so IToasts resolves for any scene's startup
        /// code.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register() => Services.Register<IToasts>(new HomeToastService());

        /// <summary>
        /// The push methods go straight to HomeToastView.Instance; callers should check Live first,
        /// since no view means a null dereference.
        /// </summary>
        public bool Live => HomeToastView.Instance != null;
        public void ShowToast(string text) => HomeToastView.Instance.ShowToast(text);
        public void ShowActionToast(string text, string actionLabel, System.Action onAction)
            => HomeToastView.Instance.ShowActionToast(text, actionLabel, onAction);
        public void ShowWave(string senderName, int senderID) => HomeToastView.Instance.ShowWave(senderName, senderID);
    }
}
