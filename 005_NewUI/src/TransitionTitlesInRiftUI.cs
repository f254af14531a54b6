using UnityEngine;

/// <summary>
/// The titles between the rift's phases, shown as the HUD's transition banner.
/// </summary>
public class TransitionTitlesInRiftUI : MonoBehaviour
{
    public void ShowFightTransition()
    {
        if (NewUI.RiftHud.Current != null) NewUI.RiftHud.Current.ShowTransitionBanner(T._("FIGHT!"), NewUI.BannerKind.Fight);
        SoundMng.Instance.PlaySFX("rift_fight_start");
    }
}
