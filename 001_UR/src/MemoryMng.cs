using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MemoryMng : MonoBehaviour
{
	public static MemoryMng Instance;
    protected int lastCleanTimestamp;

    //devices announcing this much memory (or below) are treated as low-memory ones
    const int LOW_MEMORY_DEVICE_MB = 4096;

    /// <summary>
    /// True on devices announcing 4 GB of memory or less.
    /// </summary>
    public static bool IsLowMemoryDevice
    {
        get { return SystemInfo.systemMemorySize <= LOW_MEMORY_DEVICE_MB; }
    }

    /// <summary>
    /// Idle sweep interval in seconds: 1 minute on low-memory devices, 5 minutes otherwise.
    /// </summary>
    static float SweepInterval
    {
        get { return IsLowMemoryDevice ? 60f : 300f; }
    }

    Coroutine cleanMemoryCr;

    public MemoryMng()
    {
        Instance = this;
    }

    protected void Start ()
	{
        Coroutines.SecureStart(CleanMemory(), ref cleanMemoryCr);
	}

    public void OnEnable()
    {
        Application.lowMemory += OnLowMemory;
    }

    public void OnDisable()
    {
        Application.lowMemory -= OnLowMemory;
    }

    #region clean memory
    IEnumerator CleanMemory()
    {
        // The loop stops once the object is inactive; enabling it again does not start it again.
        while (gameObject.activeInHierarchy)
        {
            yield return new WaitForSeconds(SweepInterval); 

            // Never sweeps during a battle or a rift, and at most once every 30 seconds after the
            // last cleanup of any kind.
            if (!BattleMng.Presentation.SceneOpen && !Views.Shell.RiftLive && (lastCleanTimestamp + 30) < (int)Time.realtimeSinceStartupAsDouble)
            {
                Resources.UnloadUnusedAssets();
                lastCleanTimestamp = (int)Time.realtimeSinceStartupAsDouble;
            }
        }
    }

    void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            ReleaseOnLeaving();
        } 
    }

    /// <summary>
    /// Leaving the game (background): release the caches before the OS needs the memory.
    /// Skipped right after a cleanup and outside the home, battle or rift screens,
    /// and everything is released on low-memory devices.
    /// </summary>
    void ReleaseOnLeaving()
    {
        // A cleanup within the last 5 seconds is taken as a startup or scene transition; nothing
        // is released again.
        if ((lastCleanTimestamp + 5) >= (int)Time.realtimeSinceStartupAsDouble)
        {
            //startup and scene loading transitions
            return;
        }
        if (HomeScreen.Instance == null && !BattleMng.Presentation.SceneOpen && !Views.Shell.RiftLive)
        {
            //other transitions (login, logout, patch entering the game)
            return;
        }
        if (IsLowMemoryDevice)
        {
            ReleaseUnderPressure();
        }
        else
        {
            AssetBundlesHandler.ReleaseOpenBundles();
            GC.Collect();
            Resources.UnloadUnusedAssets();
        }
        // Stamped so the idle sweep and the next pause wait before sweeping again.
        lastCleanTimestamp = (int)Time.realtimeSinceStartupAsDouble;
    }

    /// <summary>
    /// The OS asked for memory: drop everything taking memory in the foreground, even the
    /// decoded gifs of the lobby.
    /// </summary>
    public void OnLowMemory()
    {
        ReleaseUnderPressure();
        // Stamped so the next sweep waits 30 seconds, and a pause within 5 seconds skips its own
        // release.
        lastCleanTimestamp = (int)Time.realtimeSinceStartupAsDouble;
    }

    /// <summary>
    /// Everything releasable, for when the OS asks for memory or for the device pressure hooks.
    /// Deliberately without the scene guards: under critical pressure there is nothing else left to give.
    /// </summary>
    public void ReleaseUnderPressure()
    {
        // Caches are cleared and bundles released before the GC and the unload, so the assets they
        // held can be freed.
        SpriteAPI.ClearCache();
        TextureAPI.ClearCache();
        Views.Shell.ClearUICaches();
        GifCache.Clear();
        AssetBundlesHandler.ReleaseOpenBundles();
        GC.Collect();
        Resources.UnloadUnusedAssets();
    }
    #endregion
}
