/*
 * Passes rift combat text effects (world, bar, shield and UI-space text) to the current
 * NewUI.RiftHud, and does nothing when no HUD is current. It also provides a three-step scale
 * bounce tween and plays a character dialogue one line at a time on a timer.
 */
using UnityEngine;

public class RiftFXsUI : MonoBehaviour
{
    public static RiftFXsUI Instance;

    /// <summary>
    /// The aliases share values with the first five members, so they compare equal, and a switch
    /// cannot list both names of the same colour as cases.
    /// </summary>
    public enum TEXT_COLOR
    {
        NORMAL,
        DECREASE,
        INCREASE,
        HIT_LIFE,
        POISON,
        // The rift HUD's names for the same colours.
        DECREMENT = DECREASE, INCREMENT = INCREASE, DEC_PV1 = HIT_LIFE, POISON_V4 = POISON
    }

    public RiftFXsUI()
    {
        // Instance is assigned in the constructor, so whichever instance was constructed last is
        // the one that Instance refers to.
        Instance = this;
    }

    public void SpawnFadingTextFromWorldPosition(string text, bool goUp, TEXT_COLOR textColor, Vector3 from, float fadeDuration, float scale = 1f, bool alternate = false)
    {
        if (NewUI.RiftHud.Current != null) NewUI.RiftHud.Current.ShowWorldText(text, from, textColor, goUp, scale);
    }

    public void SpawnBarText(string text, bool isPlayer, TEXT_COLOR textColor, bool goUp, float scale = 1f)
    {
        if (NewUI.RiftHud.Current != null) NewUI.RiftHud.Current.ShowBarText(text, isPlayer, textColor, goUp, scale);
    }

    public void SpawnShieldText(string text, bool isPlayer, TEXT_COLOR textColor, bool goUp, float scale = 1f)
    {
        if (NewUI.RiftHud.Current != null) NewUI.RiftHud.Current.ShowShieldText(text, isPlayer, textColor, goUp, scale);
    }

    public void SpawnFadingTextFromUICameraPosition(string text, bool goUp, TEXT_COLOR textColor, Vector3 from, float fadeDuration, float scale = 1f, bool alternate = false)
    {
        if (NewUI.RiftHud.Current != null) NewUI.RiftHud.Current.ShowUIText(text, from, textColor, goUp, scale);
    }

    /// <summary>
    /// Splits duration into tenths: 50% to grow to magnitude × base scale, 40% to shrink to a tenth
    /// of that, 10% to spring back elastically. With duration 1 and magnitude 1.2: 0.5 s to 1.2×,
    /// 0.4 s to 0.12×, 0.1 s back to 1×.
    /// </summary>
    public void BounceGameObject(GameObject go, float magnitude, float duration)
    {
        // The last tween returns to this captured scale, so calling this in the middle of a bounce
        // captures the in-between scale as the new base.
        Vector3 baseScale = go.transform.localScale;
        float durationFragment = duration / 10f;

        LeanTween.scale(go, baseScale * magnitude, durationFragment * 5f).setEase(LeanTweenType.easeOutExpo).setOnComplete(() =>
        {
            LeanTween.scale(go, baseScale * (magnitude * 0.1f), durationFragment * 4f).setEase(LeanTweenType.easeInExpo).setOnComplete(() =>
            {
                LeanTween.scale(go, baseScale, durationFragment * 1f).setEase(LeanTweenType.easeOutElastic);
            });
        });
    }

    /// <summary>
    /// Client Side
    /// Start dialog
    /// </summary>
    public void PlayDialog(CharacterDialogue dialog, int currentLine = 0)
    {
        // Ends the sequence once the index passes the last line.
        if (dialog.Lines.Count <= currentLine)
            return;

        CharacterDialogueLine line = dialog.Lines[currentLine];
        // If the character isn't found, the line isn't shown, but the 4.2 s timer still moves on
        // to the next line.
        RiftCardPrefab character = RiftScene.Instance.GetCardByInRiftID(line.CharacterInTheRiftID);

        if (NewUI.RiftHud.Current != null && character != null)
            NewUI.RiftHud.Current.ShowDialog(line.Text, character.transform.position, character.InPlayerHand);

        // Each line gets 4.2 s; the next call is scheduled through LeanTween rather than nested on
        // the call stack.
        LeanTween.delayedCall(4.2f, () =>
        {
            PlayDialog(dialog, currentLine + 1);
        });
    }
}
