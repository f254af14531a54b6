using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UR.Bootstrap
{
    /// <summary>
    /// Mounts the UI Toolkit screens of a scene when it loads, each on its own object named by its
    /// mount id with its UIDocument, and announces every mount (ScreenMounted). HomeScene finds its
    /// views here by id.
    /// </summary>
    public static class UIBootstrap
    {
        /// <summary>Supplied by the UI layer before any scene loads; Default until then.</summary>
        public static Func<UiPlatform> PlatformResolver;
        public static UiPlatform Platform => PlatformResolver != null ? PlatformResolver() : UiPlatform.Default;

        /// <summary>Raised after a screen is mounted, with its id and object.</summary>
        public static event Action<string, GameObject> ScreenMounted;

        // The tab views start hidden (the scene shows the current one); the dock and the top bar
        // are shown.
        static readonly Dictionary<string, (string id, Type view, bool shown)[]> screens = new Dictionary<string, (string, Type, bool)[]>
        {
            ["Home"] = new[]
            {
                ("Canvas-View-Home", typeof(NewUI.HomeUITKView), false),
                ("Canvas-View-Play", typeof(PlayView), false),
                ("Canvas-View-Room", typeof(RoomView), false),
                ("Canvas-View-Events", typeof(EventsView), false),
                ("Canvas-View-Rift", typeof(RiftView), false),
                ("Group-View-Collection", typeof(global::CollectionView), false),
                ("Canvas-View-Shop", typeof(ShopView), false),
                ("Canvas-View-Missions", typeof(MissionsView), false),
                ("Group-View-Market", typeof(MarketView), false),
                ("Canvas-View-Community", typeof(CommunityView), false),
                ("DockManager", typeof(NewUI.DockView), true),
                ("TopBarManager", typeof(NewUI.TopBarView), true),
            },
        };

        static readonly Dictionary<string, GameObject> mounted = new Dictionary<string, GameObject>();

        /// <summary>The object mounted under the id, or null (also once its scene is gone).</summary>
        public static GameObject Mounted(string id)
        {
            return id != null && mounted.TryGetValue(id, out var go) && go != null ? go : null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        // Runs after the scene's objects woke and before their Start, so the scene finds its views.
        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!screens.TryGetValue(scene.name, out var list)) return;
            foreach (var s in list) Mount(s.id, s.view, s.shown);
        }

        /// <summary>Makes the screen's object in the active scene: its document, its view, the view's
        /// serialized document reference; then shows it or not and announces it.</summary>
        public static GameObject Mount(string id, Type view, bool shown)
        {
            var old = Mounted(id);
            if (old != null) return old;
            var go = new GameObject(id);
            go.SetActive(false);
            var doc = go.AddComponent<UIDocument>();
            var c = go.AddComponent(view);
            for (var t = view; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.FieldType == typeof(UIDocument) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && f.GetValue(c) == null)
                        f.SetValue(c, doc);
            mounted[id] = go;
            go.SetActive(shown);
            ScreenMounted?.Invoke(id, go);
            return go;
        }
    }
}
