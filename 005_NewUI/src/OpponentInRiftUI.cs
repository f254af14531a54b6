using NewUI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Local copy of the opponent's life and shield, used to show hit and shield-gain feedback ahead
/// of, or apart from, the rift's own values.
/// </summary>
public class OpponentInRiftUI : MonoBehaviour
{
    int oldLives = 0;
    int oldShield = 0;

    public int UITKDisplayLife { get; private set; } = -1;
    public int UITKDisplayMax { get; private set; } = 1;
    
    /// <summary>
    /// Reloads the opponent's life and shield from the current rift and shows any shield gain
    /// </summary>
    public void RefreshOpponentInfos()
    {
        oldLives = RiftMng.Instance.CurrentRift.OpponentLives;
        //display it directly to the new 3D HUD (NEW UI)
        UITKDisplayLife = RiftMng.Instance.CurrentRift.OpponentLives;
        UITKDisplayMax = RiftMng.Instance.CurrentRift.OpponentMaxLives;
        // Only a rise in shield since the last refresh is announced. A drop shows no text.
        int newShield = RiftMng.Instance.CurrentRift.OpponentShield - oldShield;
        if (newShield > 0)
        {
            RiftFXsUI.Instance.SpawnShieldText("+" + newShield.ToString(), false,
                RiftFXsUI.TEXT_COLOR.INCREASE, true);
        }
        oldShield = RiftMng.Instance.CurrentRift.OpponentShield;
    }

    /// <summary>
    /// Hit the opponent: the shield absorbs damage first, then the rest goes to life, with sounds and floating texts
    /// </summary>
    /// <param name="damages"></param>
    public void HitOpponent(int damages, bool ignoreShield = false)
    {
        // Damage works on the local copy, and RiftMng's values are not changed here.
        int tmpShield = oldShield;
        int tmpLife = oldLives;
        if (tmpShield > 0 && !ignoreShield)
        {
            SoundMng.Instance.PlaySFX("rift_hit_shield");
            // Damage exactly equal to the shield breaks through with zero left over, so it plays
            // no life text.
            if (tmpShield > damages)
            {
                tmpShield -= damages;
                RiftFXsUI.Instance.SpawnShieldText("-" + damages.ToString(), false, RiftFXsUI.TEXT_COLOR.HIT_LIFE, false);
                oldShield = tmpShield;
                return;
            }
            damages -= tmpShield;
            RiftFXsUI.Instance.SpawnShieldText("-" + tmpShield.ToString(), false, RiftFXsUI.TEXT_COLOR.HIT_LIFE, false);
            oldShield = 0;

        }
        else {
            SoundMng.Instance.PlaySFX("rift_hit_lifeonly");
        }
        if (damages > 0)
        {
            tmpLife -= damages;
            if (tmpLife < 0)
            {
                tmpLife = 0;
            }
            RiftFXsUI.Instance.SpawnBarText("-" + damages.ToString(), false, RiftFXsUI.TEXT_COLOR.HIT_LIFE, false);

            // Checks the rift's own lives, not tmpLife, so the shake depends on RiftMng having
            // already applied the hit.
            if (RiftMng.Instance.CurrentRift.OpponentLives <= 0)
            {
                // Opponent is out of lives, shake the arena
                RiftScene.Instance.RiftArenaUI.GetComponent<ShakeThis>().Shake(1.0f, 0.5f);
            }

            //display it directly to the new 3D HUD (NEW UI)
            UITKDisplayLife = tmpLife;
            UITKDisplayMax = RiftMng.Instance.CurrentRift.OpponentMaxLives;
        }
    }

    public Vector3 GetLifeBarWorldPos()
    {
        if (RiftHud.Current != null)
            return RiftHud.Current.BarWorld3D(false);
        // Fallback position used when no HUD exists.
        return new Vector3(0f, 0f, 20f);
    }

    public Vector3 GetShieldTextWorldPos()
    {
        if (RiftHud.Current != null)
            return RiftHud.Current.OpponentShieldWorld3D();
        return new Vector3(0f, 0f, 20f);
    }
}
