// Stand-in for the engine's scene loading. A scene is built by a loader that the program's driver
// registers by name (stubs/Player): it creates the scene's root objects. Objects made while it runs
// belong to that scene; loading a scene in Single mode destroys the other scenes' objects but those
// kept with DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum UnloadSceneOptions { None, UnloadAllEmbeddedSceneObjects }

    public partial struct Scene : IEquatable<Scene>
    {
        readonly string sceneName;
        internal Scene(string name) { sceneName = name; }
        public string name => sceneName;
        /// <summary>
        /// Always built from the name under one fixed folder, unlike Unity, which gives the scene's
        /// real asset path.
        /// </summary>
        public string path => "Assets/Scenes/" + sceneName + ".unity";
        /// <summary>
        /// Two scenes with the same name share a handle here, unlike Unity, which gives each loaded
        /// scene its own.
        /// </summary>
        public int handle => sceneName?.GetHashCode() ?? 0;
        public bool IsValid() => sceneName != null;
        public bool isLoaded => sceneName != null && SceneManager.loaded.Contains(sceneName);
        public int buildIndex => SceneManager.BuildIndex(sceneName);
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var n = sceneName;
            return EngineLoop.AllGameObjects(true).Where(g => g.transform.parent == null && g.sceneName == n).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.sceneName == b.sceneName;
        public static bool operator !=(Scene a, Scene b) => a.sceneName != b.sceneName;
        public bool Equals(Scene o) => sceneName == o.sceneName;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static partial class SceneManager
    {
        public const string DontDestroyOnLoadName = "DontDestroyOnLoad";
        internal static readonly List<string> loaded = new List<string>();
        static string active;
        /// <summary>The scene whose loader is running: objects made now belong to it.</summary>
        public static string LoadingScene { get; private set; }
        /// <summary>The scene loaders, by name, registered by the driver; the names in order are the build list.</summary>
        public static readonly Dictionary<string, Action> Loaders = new Dictionary<string, Action>();
        static readonly List<string> buildList = new List<string>();
        public static void Register(string name, Action loader) { Loaders[name] = loader; if (!buildList.Contains(name)) buildList.Add(name); }
        internal static int BuildIndex(string name) => name == null ? -1 : buildList.IndexOf(name);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => loaded.Count;
        public static int sceneCountInBuildSettings => buildList.Count;
        public static Scene GetActiveScene() => new Scene(active);
        public static Scene GetSceneByName(string name) => new Scene(loaded.Contains(name) ? name : null);
        public static Scene GetSceneAt(int index) => new Scene(loaded[index]);
        public static Scene GetSceneByBuildIndex(int index) => new Scene(index >= 0 && index < buildList.Count ? buildList[index] : null);
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            var old = GetActiveScene();
            active = scene.name;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        public static void LoadScene(string name, LoadSceneMode mode) => Load(name, mode);
        public static void LoadScene(int index) => Load(buildList[index], LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string name) => LoadSceneAsync(name, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int index) => LoadSceneAsync(buildList[index], LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode)
        {
            // a scene that is not in the build is refused: the engine logs and returns null
            if (!Loaders.ContainsKey(name)) { Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings"); return null; }
            var op = new AsyncOperation();
            // Progress jumps straight to 0.9, unlike Unity, which climbs there while loading.
            op.progress = 0.9f;
            // the scene comes in on the next frame, once activation is allowed, as the engine does it
            void Step()
            {
                if (!op.allowSceneActivation) { EngineLoop.Later(0f, Step); return; }
                Load(name, mode);
                op.Complete();
            }
            EngineLoop.Later(0f, Step);
            return op;
        }

        static void Load(string name, LoadSceneMode mode)
        {
            if (!Loaders.TryGetValue(name, out var loader))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            if (mode == LoadSceneMode.Single)
                foreach (var s in loaded.ToList()) Unload(s);
            LoadingScene = name;
            if (!loaded.Contains(name)) loaded.Add(name);
            try { loader(); }
            finally { LoadingScene = null; }
            if (mode == LoadSceneMode.Single || active == null) SetActiveScene(new Scene(name));
            sceneLoaded?.Invoke(new Scene(name), mode);
        }

        static void Unload(string name)
        {
            foreach (var go in new Scene(name).GetRootGameObjects()) Object.DestroyImmediate(go);
            loaded.Remove(name);
            if (active == name) active = loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(new Scene(name));
        }

        public static AsyncOperation UnloadSceneAsync(string name) => UnloadSceneAsync(name, UnloadSceneOptions.None);
        public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadSceneAsync(scene.name, UnloadSceneOptions.None);
        public static AsyncOperation UnloadSceneAsync(string name, UnloadSceneOptions options)
        {
            var op = new AsyncOperation();
            EngineLoop.Later(0f, () => { if (loaded.Contains(name)) Unload(name); op.Complete(); });
            return op;
        }
        public static bool UnloadScene(string name) { Unload(name); return true; }
        /// <summary>An empty scene, loaded at once (it has no loader).</summary>
        public static Scene CreateScene(string name)
        {
            // A name already loaded returns that scene, unlike Unity, which throws.
            if (!loaded.Contains(name)) loaded.Add(name);
            return new Scene(name);
        }
        /// <summary>
        /// Only the scene name is changed, with no check that go is a root object, which Unity
        /// requires.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.sceneName = scene.name;
    }
}
