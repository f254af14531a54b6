/*
 * Rebuilds the rift arena backdrop for the current stage: the spawned environment prefab, the
 * ambience track and the active weather effect object. Refresh runs these three steps in order,
 * and each one reads the current stage from RiftMng.Instance.CurrentRift. The environment step
 * clears the layout first and then returns early during a FIGHT step or when there is no stage, so
 * the layout can end up empty. It also moves the player cards into a circle on camp-like stages
 * and returns them to normal on other stages.
 */
using UnityEngine;

public class RiftArenaUI : MonoBehaviour
{
    /// <summary>
    /// Parent of the spawned environment; ClearEnvironments destroys every child under it, so
    /// nothing else should be parented here.
    /// </summary>
    [SerializeField] Transform environmentLayout;
    /// <summary>
    /// Overwritten only when RefreshEnvironment gets past its guards; otherwise it keeps the
    /// environment from the previous refresh.
    /// </summary>
    RiftEnvironmentsDB.RiftEnvironment currentEnvironment;
    /// <summary>
    /// Indexed by weather: RefreshWeather maps WIND to 0 through RADIOACTIVITY to 9, so those slots
    /// must hold the matching effect objects in that order.
    /// </summary>
    [SerializeField] GameObject[] weathers;

    public void Refresh()
    {
        RefreshEnvironment();
        RefreshAmbience();
        RefreshWeather();
    }

    private void RefreshEnvironment()
    {
        // Clearing comes before the guards, so a FIGHT step or a missing stage leaves the layout
        // empty instead of showing the old environment.
        ClearEnvironments();

        if (RiftMng.Instance.CurrentRift.Step == RiftConfig.STEP.FIGHT) return;

        if (RiftMng.Instance.CurrentRift.Stage == null || RiftEnvironmentsMng.Instance == null) return;

        // The looked-up environment is then passed to GetEnvironmentPrefab; a null prefab stops
        // the refresh after the clear.
        currentEnvironment = RiftEnvironmentsMng.Instance.GetEnvironment(RiftMng.Instance.CurrentRift.Stage);

        var environmentPrefab = RiftEnvironmentsMng.Instance.GetEnvironmentPrefab(currentEnvironment);

        if (environmentPrefab == null) return;

        // With worldPositionStays set to false, the prefab keeps its own local transform relative
        // to environmentLayout.
        var environment = Instantiate(environmentPrefab, environmentLayout, false);

        // Both lighting children are found by path inside the prefab; if either one is missing,
        // both stay as the prefab authored them.
        Transform dayLighting = environment.transform.Find("Lighting Variation/Directional Day");
        Transform nightLighting = environment.transform.Find("Lighting Variation/Directional Night");
        if (dayLighting != null && nightLighting != null)
        {
            // Exactly one of the two lights ends up active, depending on DaytimeMng's day state at
            // refresh time.
            if (DaytimeMng.Instance.IsDay())
            {
                dayLighting.gameObject.SetActive(true);
                nightLighting.gameObject.SetActive(false);
            }
            else
            {
                dayLighting.gameObject.SetActive(false);
                nightLighting.gameObject.SetActive(true);
            }
        }

        // FIRECAMP, BIVOUAC and MARKET stages show the cards in a circle with the middle zone
        // hidden.
        if (RiftMng.Instance.CurrentRift.Stage.GetStageType() == RiftConfig.STAGE.FIRECAMP
            || RiftMng.Instance.CurrentRift.Stage.GetStageType() == RiftConfig.STAGE.BIVOUAC
            || RiftMng.Instance.CurrentRift.Stage.GetStageType() == RiftConfig.STAGE.MARKET)
        {
            // The 0.1 s delay runs the card layout after the refresh returns, so it acts on
            // RiftScene's state at that later moment.
            LeanTween.delayedCall(0.1f, () =>
            {
                RiftScene.Instance.SetPlayerCardsInCircle();
                RiftScene.Instance.MiddleInfosInRiftUI.HideMiddleZone();
            });
        }
        else
        {
            // The cards are restored only if they are currently circled, so repeated refreshes on
            // other stages don't redo the layout or show the zone again.
            if (RiftScene.Instance.ArePlayerCardsInCircle)
            {
                RiftScene.Instance.SetPlayerCardsBackToNormal();
                RiftScene.Instance.MiddleInfosInRiftUI.ShowMiddleZone();
            }
        }
    }

    /// <summary>
    /// Picks one ambience key per stage type and passes true with every call; FIGHT stages pick by
    /// environment instead, and any unlisted stage type gets the default key.
    /// </summary>
    private void RefreshAmbience()
    {
        if (RiftMng.Instance.CurrentRift.Stage.GetStageType() == RiftConfig.STAGE.BANGERS) SoundMng.Instance.PlayAmbience("rift_ambient_bangers", true);
        else if (RiftMng.Instance.CurrentRift.Stage.GetStageType() == RiftConfig.STAGE.MIRROR) SoundMng.Instance.PlayAmbience("rift_ambient_mirror", true);
        else if (RiftMng.Instance.CurrentRift.Stage.GetStageType() == RiftConfig.STAGE.FIRECAMP) SoundMng.Instance.PlayAmbience("rift_ambient_firecamp", true);
        else if (RiftMng.Instance.CurrentRift.Stage.GetStageType() == RiftConfig.STAGE.LEADER) SoundMng.Instance.PlayAmbience("rift_ambient_leader", true);
        else if (RiftMng.Instance.CurrentRift.Stage.GetStageType() == RiftConfig.STAGE.FIGHT)
        {
            // A FIGHT stage's environment selects the track, and environments not listed fall back
            // to the default key.
            switch (RiftMng.Instance.CurrentRift.Stage.GetEnvironment())
            {
                case RiftConfig.ENVIRONMENT.DEEPROOT:
                    SoundMng.Instance.PlayAmbience("rift_ambient_dominion", true);
                    break;
                case RiftConfig.ENVIRONMENT.GHOSTFROST:
                    SoundMng.Instance.PlayAmbience("rift_ambient_gheist", true);
                    break;
                case RiftConfig.ENVIRONMENT.WINGS:
                    SoundMng.Instance.PlayAmbience("rift_ambient_raptors", true);
                    break;
                case RiftConfig.ENVIRONMENT.THORN:
                    SoundMng.Instance.PlayAmbience("rift_ambient_piranas", true);
                    break;
                case RiftConfig.ENVIRONMENT.TWISTER:
                    SoundMng.Instance.PlayAmbience("rift_ambient_vortex", true);
                    break;
                case RiftConfig.ENVIRONMENT.YETI:
                    SoundMng.Instance.PlayAmbience("rift_ambient_frozn", true);
                    break;
                case RiftConfig.ENVIRONMENT.SUPERSPACE:
                    SoundMng.Instance.PlayAmbience("rift_ambient_allstars", true);
                    break;
                case RiftConfig.ENVIRONMENT.FREAKS:
                    SoundMng.Instance.PlayAmbience("rift_ambient_freaks", true);
                    break;
                case RiftConfig.ENVIRONMENT.JURASSIC:
                    SoundMng.Instance.PlayAmbience("rift_ambient_ghostown", true);
                    break;
                default:
                    SoundMng.Instance.PlayAmbience("rift_ambient_default", true);
                    break;
            }
        }
        else SoundMng.Instance.PlayAmbience("rift_ambient_default", true);
    }

    private void RefreshWeather()
    {
        // All weather objects are switched off first, so at most one stays active; weathers not in
        // the switch leave all of them off.
        DisableWeathers();

        switch (RiftMng.Instance.CurrentRift.Stage.GetWeather())
        {
            case RiftConfig.WEATHER.WIND:
                weathers[0].SetActive(true);
                break;
            case RiftConfig.WEATHER.FOG:
                weathers[1].SetActive(true);
                break;
            case RiftConfig.WEATHER.BLIZZARD:
                weathers[2].SetActive(true);
                break;
            case RiftConfig.WEATHER.RAIN:
                weathers[3].SetActive(true);
                break;
            case RiftConfig.WEATHER.STORM:
                weathers[4].SetActive(true);
                break;
            case RiftConfig.WEATHER.SANDSTORM:
                weathers[5].SetActive(true);
                break;
            case RiftConfig.WEATHER.MAGNETIC_STORM:
                weathers[6].SetActive(true);
                break;
            case RiftConfig.WEATHER.ASH_CLOUDS:
                weathers[7].SetActive(true);
                break;
            case RiftConfig.WEATHER.AURORA_BOREALIS:
                weathers[8].SetActive(true);
                break;
            case RiftConfig.WEATHER.RADIOACTIVITY:
                weathers[9].SetActive(true);
                break;
        }
    }

    public void ClearEnvironments()
    {
        // Unity's Destroy takes effect at the end of the frame, so the children still exist for
        // the rest of the current frame.
        foreach (Transform _environment in environmentLayout)
            Destroy(_environment.gameObject);
    }
    /// <summary>
    /// Turns off every entry of weathers; RefreshWeather relies on this so the previous stage's
    /// weather doesn't stay visible.
    /// </summary>
    public void DisableWeathers()
    {
        foreach (GameObject _go in weathers)
            _go.SetActive(false);
    }
}
