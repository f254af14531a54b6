/*
 * Popup whose show and hide animations are sequenced by a MotionPanelPresenter, while this
 * component owns the scene objects and the LeanTween calls. The presenter and the platform
 * composition are created together on first access to Presenter; Show and Hide only forward to it.
 * The presenter drives the view through the nested MotionHost. That host exposes group activation,
 * presence checks for the zone and the arrow, and the private in and out tween methods.
 */
using System;
using NewUI;
using UnityEngine;
using UR.Game.Screens;
using UR.Game.Screens.MotionPanel;

public class MotionPopup : MonoBehaviour, IMotionPopupCompositionHost
{
    [SerializeField]
    private GameObject popupGroup;

    [SerializeField]
    private GameObject popupZone;

    [SerializeField]
    private RectTransform popupBackArrowRT;

    private MotionPanelPresenter presenter;

    private IMotionPopupComposition composition;

    public GameObject PopupGroup => popupGroup;

    void IMotionPopupCompositionHost.MountNothing()
    {
        MountNothing();
    }

    public MotionPanelPresenter Presenter
    {
        get
        {
            if (presenter == null)
            {
                presenter = new MotionPanelPresenter(new MotionHost(this));
                composition = CreateComposition(UiPlatforms.Current());
                composition.Mount();
            }
            return presenter;
        }
    }

    private IMotionPopupComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<IMotionPopupCompositionHost, IMotionPopupComposition>(p, this);

    private void MountNothing() { }

    public void Show()
    {
        Presenter.Show();
    }

    public void Hide(Action cb = null)
    {
        Presenter.Hide(cb);
    }

    private void ZoneIn()
    {
        LeanTween.cancel(popupZone);
        // The zone starts collapsed to zero width and depth and scales up to full size in 0.25 s
        // with an overshooting ease.
        popupZone.transform.localScale = new Vector3(0f, 1f, 0f);
        LeanTween.scale(popupZone, Vector3.one, 0.25f).setEase(LeanTweenType.easeOutBack);
    }

    private void ArrowIn()
    {
        LeanTween.cancel(popupBackArrowRT);
        // The back arrow starts off to the left at x -320 and slides to x 32, keeping y at -32.
        popupBackArrowRT.anchoredPosition = new Vector2(-320f, -32f);
        AcuteTweens.MoveAnchoredX(popupBackArrowRT, 32f, 0.25f);
    }

    private void ZoneOut(Action done)
    {
        LeanTween.cancel(popupZone);
        // The done callback is attached to the completion of the collapse tween.
        LeanTween.scale(popupZone, new Vector3(0f, 1f, 0f), 0.25f).setEase(LeanTweenType.easeInBack).setOnComplete(done);
    }

    private void ArrowOut(Action done)
    {
        LeanTween.cancel(popupBackArrowRT);
        LTDescr tween = AcuteTweens.MoveAnchoredX(popupBackArrowRT, -320f, 0.25f);
        // Unlike ZoneOut, a null done is skipped here rather than passed to setOnComplete.
        if (done != null)
        {
            tween.setOnComplete(done);
        }
    }

    private sealed class MotionHost : IMotionPanelHost
    {
        private readonly MotionPopup view;

        public MotionHost(MotionPopup view)
        {
            this.view = view;
        }

        public bool GroupActive => view.popupGroup.activeSelf;

        public void SetGroupActive(bool active) => view.popupGroup.SetActive(active);

        /// <summary>
        /// The presenter can check these before calling the zone and arrow methods, which use the
        /// fields without null checks.
        /// </summary>
        public bool HasZone => view.popupZone != null;

        public bool HasArrow => view.popupBackArrowRT != null;

        public void ZoneIn() => view.ZoneIn();

        public void ArrowIn() => view.ArrowIn();

        public void ZoneOut(Action done) => view.ZoneOut(done);

        public void ArrowOut(Action done) => view.ArrowOut(done);
    }
}
