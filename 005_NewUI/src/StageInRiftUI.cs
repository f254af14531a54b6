using UnityEngine;

/// <summary>
/// The stage panel of the rift scene: the action asked of the player and the stage's infos; the
/// rift HUD draws it from these and folds it through OnFoldUnfold.
/// </summary>
public class StageInRiftUI : MonoBehaviour
{
    private bool isSmall;
    private string actionText = "";

    public bool IsSmall { get { return isSmall; } }
    public string UITKActionText { get { return actionText; } }

    public void SetActionText(string text)
    {
        actionText = text ?? "";
    }

    public void OnFoldUnfold()
    {
        isSmall = !isSmall;
        SoundMng.Instance.PlaySFX("button_click");
    }

    /// <summary>
    /// Shows the panel for the current stage; the HUD reads the stage from the rift.
    /// </summary>
    public void RefreshStageInfos()
    {
        Rift rift = RiftMng.Instance != null ? RiftMng.Instance.CurrentRift : null;
        gameObject.SetActive(rift != null && rift.Stage != null);
    }

    public void OnInstabilityToolTip()
    {
        Rift rift = RiftMng.Instance != null ? RiftMng.Instance.CurrentRift : null;
        if (rift == null || rift.Stage == null) return;
        Scene3DUi.Instance.ShowTooltip(T._("Instability"),
            T._("The deeper the stage, the harder the hits: damages +{0}%", rift.Stage.InstabilityPercentage));
    }
}
