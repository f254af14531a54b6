using UnityEngine;

namespace NewUI
{
    // Steam Deck keyboard helper: a persistent component spawned once after the first scene
    // loads. It starts disabled.
    public class SteamDeckKeyboard : UnityEngine.MonoBehaviour
    {
        public static SteamDeckKeyboard Instance;

        /// <summary>
        /// Runs once after the first scene loads; the Instance check stops a second spawn if one
        /// already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Spawn()
        {
            if (Instance != null) return;
            var go = new GameObject("SteamDeckKeyboard");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<SteamDeckKeyboard>();
        }

        void Awake()
        {
            Instance = this;
            // The component exists but its update callbacks do not run until something enables it.
            enabled = false;
        }
    }
}
