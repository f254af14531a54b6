using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// The veil played when Home hands over to the Fight or Rift scene: it fades in over the screens,
    /// then the scene change goes on under it, and ScenesMng hides it once its transition covers.
    /// It lives on its own document (kept across the load) on the screen host's panel.
    /// </summary>
    public static class PlayIntro
    {
        const float FadeSeconds = 0.35f;
        static GameObject host;

        public static void Play(Action next)
        {
            Hide();
            UIDocument screen = UITK.FindScreenHostDocument();
            // Without a screen document there is nothing to cover: the scene change goes on at once.
            if (screen == null) { next?.Invoke(); return; }
            host = new GameObject("PlayIntroUITK");
            UnityEngine.Object.DontDestroyOnLoad(host);
            UIDocument doc = host.AddComponent<UIDocument>();
            doc.panelSettings = screen.panelSettings;
            // Over the screens and popups, under the logo intro (2400).
            doc.sortingOrder = 2300;
            VisualElement root = doc.rootVisualElement;
            for (int i = 0; i < screen.rootVisualElement.styleSheets.count; i++)
                root.styleSheets.Add(screen.rootVisualElement.styleSheets[i]);
            VisualElement veil = UITK.E("play-intro");
            veil.StretchToParentSize();
            veil.style.backgroundColor = Color.black;
            veil.style.opacity = 0f;
            root.Add(veil);
            GameObject mine = host;
            LeanTween.value(host, v => veil.style.opacity = v, 0f, 1f, FadeSeconds)
                .setOnComplete(() => { if (host == mine) next?.Invoke(); });
        }

        public static void Hide()
        {
            if (host == null) return;
            UnityEngine.Object.Destroy(host);
            host = null;
        }
    }
}
