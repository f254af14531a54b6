/*
 * Bottom-sheet popup that slides its panel up from below, follows vertical drags and either snaps
 * back or closes, with the decisions made by a DragPopupPresenter. Public Show, Hide and ForceHide
 * and the drag handlers only forward to the presenter. The presenter is created on first use of
 * Presenter, together with the platform composition. It calls back through the nested
 * DragPopupHost into the private SlideIn, SlideOut, FollowDrag and SnapBack tween methods. While
 * enabled, the popup registers an Escape action with KeyboardMng that calls Hide.
 */
using System;
using NewUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UR.Game.Screens;
using UR.Game.Screens.DragPopup;
using UR;

public class DraggablePopup : MonoBehaviour, IDraggablePopupCompositionHost, IBeginDragHandler, IEventSystemHandler, IDragHandler, IEndDragHandler
{
    [SerializeField]
    private GameObject popupView;

    [SerializeField]
    private GameObject popup;

    public Action OnClose;

    public bool CanClose = true;

    /// <summary>
    /// Sentinel meaning the resting Y has not been captured yet; SlideIn replaces it with the
    /// panel's local Y on the first show, and FollowDrag and SnapBack measure from that value.
    /// </summary>
    private float basePopupPosY = -987654340f;

    /// <summary>
    /// Set on enable to one above the highest escape priority KeyboardMng reports; OnDisable reuses
    /// it to build the entry it unregisters.
    /// </summary>
    private int escapePriority;

    /// <summary>
    /// Kept so OnDisable can pass the same UnityEvent instance that OnEnable registered.
    /// </summary>
    private UnityEvent backUnityEvent;

    // Held VIEW-side composition + presenter; lazy-created in Presenter getter.
    private DragPopupPresenter presenter;

    private IDraggablePopupComposition composition;

    public GameObject PopupView => popupView;

    void IDraggablePopupCompositionHost.MountNothing()
    {
        MountNothing();
    }

    public DragPopupPresenter Presenter
    {
        get
        {
            // The first access creates the presenter and then builds and mounts the composition
            // for the current UI platform; every later access returns the same presenter.
            if (presenter == null)
            {
                presenter = new DragPopupPresenter(new DragPopupHost(this));
                composition = CreateComposition(UiPlatforms.Current());
                composition.Mount();
            }
            return presenter;
        }
    }

    private IDraggablePopupComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<IDraggablePopupCompositionHost, IDraggablePopupComposition>(p, this);

    private void MountNothing() { }

    public void OnEnable()
    {
        escapePriority = KeyboardMng.Instance.GetHighestEscapePriority() + 1;
        backUnityEvent = new UnityEvent();
        backUnityEvent.AddListener(delegate
        {
            Hide();
        });
        KeyboardMng.Instance.RegisterAction(new KeyboardActionClass(escapePriority, KeyCode.Escape, backUnityEvent, true));
    }

    public void OnDisable()
    {
        // Builds a fresh KeyboardActionClass from the priority and event stored in OnEnable, so
        // OnEnable must have run first.
        KeyboardMng.Instance.UnregisterAction(new KeyboardActionClass(escapePriority, KeyCode.Escape, backUnityEvent, true));
    }

    public void Show(bool force = false)
    {
        Presenter.Show(force);
    }

    public void Hide(bool byDrag = false)
    {
        Presenter.Hide(byDrag);
    }

    public void ForceHide()
    {
        Presenter.ForceHide();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Only the pointer's vertical screen position reaches the presenter; horizontal movement
        // is ignored.
        Presenter.BeginDrag(eventData.position.y);
    }

    public void OnDrag(PointerEventData eventData)
    {
        Presenter.Drag(eventData.position.y);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        Presenter.EndDrag(eventData.position.y);
    }

    private void SlideIn()
    {
        // Cancelling first stops a running slide-out, whose completion callback would otherwise
        // deactivate the panel right after it was shown.
        LeanTween.cancel(popup);
        popupView.SetActive(value: true);
        if (basePopupPosY == -987654340f)
        {
            basePopupPosY = popup.transform.localPosition.y;
        }
        // The panel starts 2000 units below in local space and tweens up to the stored resting Y
        // in 0.2 s.
        popup.transform.localPosition = new Vector3(0f, -2000f, popup.transform.localPosition.z);
        LeanTween.moveLocalY(popup, basePopupPosY, 0.2f);
    }

    private void SlideOut()
    {
        LeanTween.cancel(popup);
        // The panel view is deactivated only when the downward tween completes.
        LeanTween.moveLocalY(popup, -2000f, 0.2f).setOnComplete((Action)delegate
        {
            popupView.SetActive(value: false);
        });
    }

    private void FollowDrag(float diff)
    {
        // X is forced to 0 and the diff is added to the resting Y; for example, a resting Y of
        // -100 with a diff of 50 puts the panel at -50.
        popup.transform.localPosition = new Vector3(0f, basePopupPosY + diff, popup.transform.localPosition.z);
    }

    private void SnapBack()
    {
        LeanTween.cancel(popup);
        LeanTween.moveLocalY(popup, basePopupPosY, 0.1f);
    }

    // VIEW-side adapter: exposes the already-composited VIEW primitives to DragPopupPresenter.
    private sealed class DragPopupHost : IDragPopupHost
    {
        private readonly DraggablePopup view;

        public DragPopupHost(DraggablePopup view)
        {
            this.view = view;
        }

        /// <summary>
        /// True only when both serialized references are set; PanelActive and the slide methods use
        /// them without checks.
        /// </summary>
        public bool HasPanel => view.popup != null && view.popupView != null;

        public bool CanClose
        {
            get { return view.CanClose; }
            set { view.CanClose = value; }
        }

        public bool PanelActive => view.popupView.activeSelf;

        /// <summary>
        /// Toggles the whole popup GameObject, which also runs OnEnable or OnDisable and with them
        /// the Escape registration.
        /// </summary>
        public void SetSelfActive(bool active) => view.gameObject.SetActive(active);

        public void SlideIn() => view.SlideIn();

        public void SlideOut() => view.SlideOut();

        public void SnapBack() => view.SnapBack();

        public void FollowDrag(float diff) => view.FollowDrag(diff);

        public float ScreenHeight => Screen.height;

        public void Closed()
        {
            if (view.OnClose != null)
            {
                view.OnClose();
            }
        }

        /// <summary>
        /// Presenter log messages are discarded here.
        /// </summary>
        public void Log(string message) { }
    }
}
