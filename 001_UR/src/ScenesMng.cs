/*
 * Serializes scene changes so that only one load runs at a time. Each public Show method sets the
 * shell's settings buttons and calls ShowScene. ShowScene ignores a repeat of the current target,
 * stores a request made mid-navigation as pendingScene, or starts a sequence: stop music and
 * ambience, optional intro, transition, LeavingScene event, optional player reload, then the
 * LoadScene coroutine. The coroutine parks on a hop scene, unloads everything else, frees caches
 * and assets, loads the target, then chains into the pending scene or ends the navigation.
 * navigating spans the whole sequence and loadStarted only the load.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using DG.Tweening;

public class ScenesMng : MonoBehaviour
{
    public static ScenesMng Instance;

    public static event System.Action LeavingScene;

    /// <summary>
    /// Returns the last requested scene, which is set before loading begins, so during a transition
    /// it already names the destination.
    /// </summary>
    public string CurrentScene
    {
        get { return oldScene; }
    }
    private string oldScene = "";

    private bool navigating;
    private float navigatingSince;
    /// <summary>
    /// Only the latest request made during a navigation is kept; earlier ones are overwritten.
    /// </summary>
    private string pendingScene;
    private bool pendingDontUpdatePlayer;
    private const float NavigationTimeoutSeconds = 30f;
    private bool loadStarted;

    // Scene kept loaded while the other scenes are unloaded
    private const string HopSceneName = "SceneHop";

    public ScenesMng()
    {
        Instance = this;
    }

    public void ShowLogin()
    {
        Views.Shell.HideSettingsButtons();
        ShowScene("Login", false, true);
    }
    /// <summary>
    /// When SettingsMng applies pending HD characters, it receives a callback that re-enters with
    /// force set, so the repeat check cannot skip Home.
    /// </summary>
    public void ShowHome(bool force = false)
    {
        if (SettingsMng.Instance != null && SettingsMng.Instance.ApplyPendingHDCharacters(() => ShowHome(true)))
        {
            return;
        }
        Views.Shell.HideSettingsButtons();
        ShowScene("Home", force, false);
    }
    public void ShowFight(bool force = false)
    {
        Views.Shell.ShowSettingsButtons();
        ShowScene("Fight", force);
    }
    public void ShowRift()
    {
        Views.Shell.ShowSettingsButtons();
        ShowScene("Rift");
    }

    /// <summary>
    /// Login passes dontUpdatePlayer, so no player reload happens on the way there.
    /// </summary>
    private void ShowScene(string scene, bool force = false, bool dontUpdatePlayer = false)
    {
        if (scene == oldScene && !force)
        {
            return;
        }

        // A navigation started at 10s of realtime and still waiting on its intro or transition at
        // 41s has run 31s, over 30, so navigating is reset; once loadStarted is set, the timeout
        // no longer applies.
        if (navigating && !loadStarted && Time.realtimeSinceStartup - navigatingSince > NavigationTimeoutSeconds)
        {
            // A navigation must never lock the game: accept a new one after a timeout
            Debug.LogError("Scene navigation still running after " + NavigationTimeoutSeconds.ToString() + "s, accepting a new one");
            navigating = false;
        }

        // Recorded before the queue check, so a second request for the same scene while it is
        // queued is dropped by the repeat check above.
        oldScene = scene;

        if (navigating)
        {
            pendingScene = scene;
            pendingDontUpdatePlayer = dontUpdatePlayer;
            return;
        }

        navigating = true;
        navigatingSince = Time.realtimeSinceStartup;
        SoundMng.Instance.StopMusic(true);
        SoundMng.Instance.StopAmbience(true);

        System.Action proceed = () =>
        {
            PrepareScene(scene);
            Views.Shell.ShowTransition(gameObject, () =>
            {
                ProceedToScene(scene, dontUpdatePlayer);
            }, true);
        };

        // Entering a mode from Home plays the intro first
        if ((scene == "Fight" || scene == "Rift") && SceneManager.GetActiveScene().name == "Home")
        {
            Views.Shell.PlayIntro(proceed);
            return;
        }
        proceed();
    }

    private void PrepareScene(string scene)
    {
        Views.Shell.OrientForScene(scene);
        if (scene == "Fight")
        {
            SoundMng.Instance.PlaySFX("teambattles_vs", 1f);
        }
    }

    /// <summary>
    /// LeavingScene fires before the player reload, and the reload is skipped when there is no
    /// player yet or when dontUpdatePlayer is set.
    /// </summary>
    private void ProceedToScene(string scene, bool dontUpdatePlayer)
    {
        Views.Shell.HidePlayIntro();
        // Scripts check before everything
        LeavingScene?.Invoke();

        Views.Shell.ReleaseOrientation();

        if (PlayerMng.Instance != null && PlayerMng.Instance.Player != null && !dontUpdatePlayer)
        {
            PlayerMng.Instance.LoadPlayer(gameObject, () =>
            {
                StartLoad(scene);
            }, false);
        }
        else
        {
            StartLoad(scene);
        }
    }

    // Guarded so the same scene can never be loaded twice
    private void StartLoad(string scene)
    {
        if (loadStarted)
        {
            return;
        }
        loadStarted = true;
        // Using the dedicated coroutine
        StartCoroutine(LoadScene(scene));
    }

    private IEnumerator LoadScene(string scene)
    {
        Views.Shell.HideBdTip();
        // Park the outgoing scene in the host scene so the active scene never becomes empty
        Scene hop = SceneManager.GetSceneByName(HopSceneName);
        if (!hop.IsValid() || !hop.isLoaded)
        {
            hop = SceneManager.CreateScene(HopSceneName);
        }
        SceneManager.SetActiveScene(hop);

        // Closing all the others except the host
        for (int i = SceneManager.sceneCount - 1; i >= 0; i--)
        {
            Scene loaded = SceneManager.GetSceneAt(i);
            if (loaded == hop || !loaded.isLoaded)
            {
                continue;
            }

            AsyncOperation asyncUnloader = SceneManager.UnloadSceneAsync(loaded);
            if (asyncUnloader != null)
            {
                yield return asyncUnloader;
            }
        }

        // On low-memory devices the sprite, texture, UI and GIF caches are emptied while no
        // content scene is loaded.
        if(MemoryMng.IsLowMemoryDevice)
        {
            SpriteAPI.ClearCache();
            TextureAPI.ClearCache();
            Views.Shell.ClearUICaches();
            GifCache.Clear();
        }

        // Bundles are released and the unused-asset unload is awaited before the next scene starts
        // loading.
        AssetBundlesHandler.ReleaseOpenBundles();
        System.GC.Collect();
        yield return Resources.UnloadUnusedAssets();

        // The default single mode replaces every loaded scene, the hop scene included, which is
        // why LoadScene re-creates the hop scene when it is missing.
        AsyncOperation asyncLoader = SceneManager.LoadSceneAsync(scene);
        // Clearing all flags lets the Home fallback start a fresh navigation; when Home itself
        // fails, only the transition is closed, so the fallback does not repeat.
        if (asyncLoader == null)
        {
            Debug.LogError("Scene load refused: " + scene);
            loadStarted = false;
            navigating = false;
            pendingScene = null;
            // A scene that cannot be loaded falls back to Home
            if (scene != "Home")
            {
                ShowScene("Home", true);
            }
            else
            {
                Views.Shell.CloseTransition();
            }
            yield break;
        }

        while (!asyncLoader.isDone)
        {
            yield return null;
        }
        loadStarted = false;

        // A navigation requested while loading wins
        if (pendingScene != null)
        {
            // The chained scene reuses the open transition: no intro, no music stop and no repeat
            // check, while navigating stays true with its timer restarted.
            string nextScene = pendingScene;
            bool nextDontUpdatePlayer = pendingDontUpdatePlayer;
            pendingScene = null;
            navigatingSince = Time.realtimeSinceStartup;
            PrepareScene(nextScene);
            ProceedToScene(nextScene, nextDontUpdatePlayer);
            yield break;
        }

        // Navigation ends and the transition closes only after the last chained load.
        navigating = false;
        Views.Shell.CloseTransition();

        RefreshScripts();

        SettingsMng.Instance.ApplySettingsToScene();
    }

    // Forces the scripts to refresh their content
    private void RefreshScripts()
    {
        // Attaching cameras first
        foreach (AttachCamera attachCamera in FindObjectsByType<AttachCamera>(FindObjectsInactive.Include,  FindObjectsSortMode.None))
        {
            // Inactive objects are included, so camera attachments inside disabled hierarchies are
            // refreshed too.
            attachCamera.CheckAttachedCamera();
        }
    }

    public bool IsHorizontalView()
    {
        return Views.Match.TeamBackdropShown || BattleMng.Presentation.SceneOpen || Views.Shell.RiftLive;
    }
}
