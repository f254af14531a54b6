/*
 * Draws one slot-machine symbol for a SlotMachineSlotPresenter and lets that presenter drive it
 * back through the nested SlotHost adapter. The presenter picks the icons, insets and multiplier
 * text, and the private methods here apply them with LeanTween animations. The presenter and a
 * composition for the current UI platform are built lazily together. This happens on the first
 * read of Presenter, and the public forwarding methods go through Presenter, so each of them
 * triggers that setup.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UR.Game.Screens;
using UR.Game.Screens.SlotMachineSlot;

public class SlotInMachinePrefab : MonoBehaviour, ISlotInMachinePrefabCompositionHost
{
    [Header("Icons")]
    [SerializeField] Sprite[] iconsSprites;
    [SerializeField] Sprite[] blurredIconsSprites;
    [SerializeField] Sprite[] nudgesSprites;
    [Header("Elements")]
    [SerializeField] Image iconImg;
    [SerializeField] Image winningSymbolImg;
    [SerializeField] TextMeshProUGUI multiplierText;
    [Header("FXs")]
    [SerializeField] GameObject specialFX;

    SlotMachineSlotPresenter presenter;

    ISlotInMachinePrefabComposition composition;

    /// <summary>
    /// The explicit interface member forwards to the private no-op, so the composition can call it
    /// while the method stays out of the public surface.
    /// </summary>
    void ISlotInMachinePrefabCompositionHost.MountNothing() => MountNothing();

    public SlotMachineSlotPresenter Presenter
    {
        get
        {
            // A single null check guards both objects, so the presenter and the composition are
            // created and mounted only once, and together.
            if (presenter == null)
            {
                presenter = new SlotMachineSlotPresenter(new SlotHost(this));
                composition = CreateComposition(NewUI.UiPlatforms.Current());
                composition.Mount();
            }
            return presenter;
        }
    }

    ISlotInMachinePrefabComposition CreateComposition(UiPlatform p)
    {
        return UiCompositions.Create<ISlotInMachinePrefabCompositionHost, ISlotInMachinePrefabComposition>(p, this);
    }

    void MountNothing()
    {
    }

    /// <summary>
    /// Slot reads the field rather than Presenter, so it never triggers setup and returns null
    /// until Presenter has been read.
    /// </summary>
    public SlotInMachine Slot => presenter?.Slot;

    public void SetSlot(SlotInMachine s, int position, int nudgeRandom, bool blurred = false) => Presenter.SetSlot(s, position, nudgeRandom, blurred);

    public bool CheckWild() => Presenter.CheckWild();

    public void ShowWinningAnim() => Presenter.ShowWinningAnim();

    public void ShowSpecialFX() => Presenter.ShowSpecialFX();

    public void ShowMultiplier(int displayedMultiplier) => Presenter.ShowMultiplier(displayedMultiplier);

    private void SetIcon(SlotIconSet set, int index)
    {
        // Blurred and Nudges have their own arrays, and any other set falls back to the normal
        // icons. The index must be in range for the chosen array.
        switch (set)
        {
            case SlotIconSet.Blurred:
                iconImg.sprite = blurredIconsSprites[index];
                break;
            case SlotIconSet.Nudges:
                iconImg.sprite = nudgesSprites[index];
                break;
            default:
                iconImg.sprite = iconsSprites[index];
                break;
        }
    }

    private void SetIconInset(float outset)
    {
        // With an outset of 4, offsetMax is (4,4) and offsetMin is (-4,-4), so the icon reaches 4
        // units past its anchors on every side. A negative value shrinks it inward.
        iconImg.GetComponent<RectTransform>().offsetMax = new Vector2(outset, outset);
        iconImg.GetComponent<RectTransform>().offsetMin = new Vector2(-outset, -outset);
    }

    private void PlayWildSwap()
    {
        // The sprite is swapped to normal icon 0 while the icon is scaled to zero, so the change
        // is hidden inside the 0.1 s shrink and 0.1 s regrow.
        LeanTween.scale(iconImg.gameObject, Vector3.zero, 0.1f).setOnComplete((System.Action)delegate
        {
            iconImg.sprite = iconsSprites[0];
            LeanTween.scale(iconImg.gameObject, Vector3.one, 0.1f);
        });
    }

    private void PlayWin(bool spinIcon)
    {
        if (spinIcon)
        {
            // The tilt and the 1.33 scale run in parallel for 0.5 s out and 0.5 s back. Their 1 s
            // total matches how long the winning symbol stays visible.
            LeanTween.rotateLocal(iconImg.gameObject, new Vector3(0f, 0f, -30f), 0.5f).setEase(LeanTweenType.easeOutExpo).setOnComplete((System.Action)delegate
            {
                LeanTween.rotateLocal(iconImg.gameObject, Vector3.zero, 0.5f).setEase(LeanTweenType.easeInExpo);
            });
            LeanTween.scale(iconImg.gameObject, Vector3.one * 1.33f, 0.5f).setEase(LeanTweenType.easeOutExpo).setOnComplete((System.Action)delegate
            {
                LeanTween.scale(iconImg.gameObject, Vector3.one * 1f, 0.5f).setEase(LeanTweenType.easeInExpo);
            });
        }
        winningSymbolImg.gameObject.SetActive(true);
        LeanTween.delayedCall(1f, (System.Action)delegate
        {
            winningSymbolImg.gameObject.SetActive(false);
        });
    }

    private void PlaySpecialFX()
    {
        SoundMng.Instance.PlaySFX("rift_perk_hp_up", 1f);
        specialFX.SetActive(true);
        // The effect object is turned off again after 1.5 s. Each call starts its own timer.
        LeanTween.delayedCall(1.5f, (System.Action)delegate
        {
            specialFX.SetActive(false);
        });
    }

    private void PulseMultiplier()
    {
        // The pulse grows the text to 1.4 times its size in 0.1 s, then settles back to 1 in
        // another 0.1 s.
        LeanTween.scale(multiplierText.gameObject, Vector3.one * 1.4f, 0.1f).setEase(LeanTweenType.easeInOutQuad).setOnComplete((System.Action)delegate
        {
            LeanTween.scale(multiplierText.gameObject, Vector3.one, 0.1f).setEase(LeanTweenType.easeInOutQuad);
        });
    }

    /// <summary>
    /// A nested class can reach the view's private members, so this adapter gives the presenter the
    /// host interface without making those members public.
    /// </summary>
    private sealed class SlotHost : ISlotMachineSlotHost
    {
        private readonly SlotInMachinePrefab view;

        public SlotHost(SlotInMachinePrefab view)
        {
            this.view = view;
        }

        public void SetIcon(SlotIconSet set, int index) => view.SetIcon(set, index);

        public void SetIconInset(float outset) => view.SetIconInset(outset);

        public void SetMultiplierVisible(bool visible) => view.multiplierText.gameObject.SetActive(visible);

        public void SetMultiplierText(string richText) => view.multiplierText.text = richText;

        public void PlayWildSwap() => view.PlayWildSwap();

        public void PlayWin(bool spinIcon) => view.PlayWin(spinIcon);

        public void PlaySpecialFX() => view.PlaySpecialFX();

        public void PulseMultiplier() => view.PulseMultiplier();
    }
}
