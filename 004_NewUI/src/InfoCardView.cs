using System;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UR.Game.Screens.InfoCardStage;
using UnityEngine.Rendering;

public class InfoCardView : MonoBehaviour, IInit
{
    InfoCardStagePresenter presenter;
    InfoCardStagePresenter Presenter
    {
        get
        {
            // The presenter is built lazily on first access, so the UI platform composition is
            // read then and not in Init.
            if (presenter == null)
                presenter = new InfoCardStagePresenter(new StageCard(this),
                    CreateComposition(NewUI.UiPlatforms.Current()).Caps);
            return presenter;
        }
    }

    IInfoCardViewComposition CreateComposition(UR.Game.Screens.UiPlatform p)
        => UR.Game.Screens.UiCompositions.Create<IInfoCardViewComposition>(p);
    public static InfoCardView Instance;
    public static InfoCardView HorizontalInstance;

    [Header("Orientation")]
    [SerializeField] bool isHorizontal = false;
    
    [Header("Camera")]
    [SerializeField] Camera infoCardCamera;
    public Camera InfoCardCamera => infoCardCamera;
    bool isRiftMode => Presenter.RiftMode;

    [Header("3D card")]
    [SerializeField] CardPrefab cardPrefab;
    [SerializeField] RiftCardPrefab riftCardPrefab;
    [SerializeField] GameObject cardStormFX;
    [SerializeField] GameObject cardEvolveFX;
    Vector3 parentCardObjectPos;
    readonly Dictionary<GameObject, Vector3> restScales = new Dictionary<GameObject, Vector3>();

    public System.Action OnOwnedCardsLoaded { set => onOwnedCardsLoaded = value; }
    public bool IsZoomed => false;
    public Transform OwnedCardsLayout => null;
    System.Action onOwnedCardsLoaded;

    /// <summary>
    /// A MonoBehaviour constructor can run outside the main scene load; Init reassigns the static
    /// according to orientation.
    /// </summary>
    public InfoCardView()
    {
        Instance = this;
    }

    public void Init()
    {
        if (isHorizontal)
        {
            HorizontalInstance = this;
        }
        else
        {
            Instance = this;
        }
    }

    /// <summary>Reveal a card's info. Delegates to the UI Toolkit presentation.</summary>
    public void ShowCardInfos(Card c,
                              string redirect = "",
                              int level = 0,
                              string state = "",
                              bool riftMode = false,
                              System.Action<Card, int, string> callbackOnClose = null)
    {
        if (InfoCardUITKView.Instance != null)
        {
            InfoCardUITKView.Instance.ShowCardInfos(c, redirect, level, state, riftMode, callbackOnClose);
        }
    }

    /// <summary>Switch the displayed variant. Forwarded to the UI Toolkit presentation.</summary>
    public void SetCardSerial(int serial)
    {
        if (InfoCardUITKView.Instance != null && InfoCardUITKView.Instance.IsShowing)
        {
            InfoCardUITKView.Instance.SetCardSerial(serial);
        }
    }

    /// <summary>Animate the evolution clintz increase. Forwarded to the UI Toolkit presentation.</summary>
    public void ShowClintzIncreaseAnimation(long oldClintz, long newClintz)
    {
        if (InfoCardUITKView.Instance != null && InfoCardUITKView.Instance.IsShowing)
        {
            InfoCardUITKView.Instance.ShowClintzIncreaseAnimation(oldClintz, newClintz);
        }
    }

    /// <summary>Dismiss the card reading. Forwarded to the UI Toolkit presentation.</summary>
    public void Hide()
    {
        if (InfoCardUITKView.Instance != null && InfoCardUITKView.Instance.IsShowing)
        {
            InfoCardUITKView.Instance.Hide();
        }
    }

    /// <summary>Legacy tab return hook; the UI Toolkit tab bar restores its own state.</summary>
    public void OnInfos()
    {
    }

    /// <summary>Legacy tab entry hook; the UI Toolkit tab bar restores its own state.</summary>
    public void OnOwned()
    {
    }

    /// <summary>
    /// Grayscale for the UI Toolkit card (unowned greys out).
    /// </summary>
    public void SetUITKGrayscale(bool on)
    {
        Presenter.SetGrayscale(on);
    }

    /// <summary>Refresh the owned-fraction missing effect.</summary>
    public void RefreshMissingEffect()
    {
        Presenter.RefreshMissingEffect();
    }

    void SpawnCard (GameObject cardObject)
    {
        if (cardObject.GetComponent<LevitateOnHover>() != null)
        {
            cardObject.GetComponent<LevitateOnHover>().SetShouldMoveWhenHovering(false, false);
            cardObject.GetComponent<LevitateOnHover>().SetShouldRotateWhenHovering(false, true);
        }
        // The parent starts at z = -10 and is tweened to z = 3 below, which gives the spawn its
        // move toward the rest depth.
        cardObject.transform.parent.localPosition = new Vector3 (cardObject.transform.parent.localPosition.x, cardObject.transform.parent.localPosition.y, -10);
        cardObject.transform.localRotation = Quaternion.identity;
        // The rest scale is recorded on the first spawn, before shrinking to 82%, so the ease-out-back
        // tween returns to the original size rather than compounding the shrink on repeat spawns.
        if (!restScales.TryGetValue(cardObject, out Vector3 restScale))
        {
            restScale = cardObject.transform.localScale;
            restScales[cardObject] = restScale;
        }
        cardObject.transform.localScale = restScale * 0.82f;
        // Pending tweens on both the card and its parent are cancelled so a respawn does not race
        // an earlier spawn's callbacks, which would re-enable hover or toggle the storm FX late.
        LeanTween.cancel (cardObject.transform.parent.gameObject);
        LeanTween.cancel (cardObject);
        cardObject.SetActive (true);
        // Sequence: move in over 0.2s, show storm FX, wait 0.1s, scale up over 0.32s, re-enable
        // hover, then hide the storm FX 0.9s later.
        LeanTween.moveLocalZ(cardObject.transform.parent.gameObject, 3, 0.2f).setOnComplete(() =>
        {
            if (cardStormFX != null)
                cardStormFX.SetActive(true);
            // The delayed calls are bound to the parent so cancelling the parent's tweens also
            // drops them.
            LeanTween.delayedCall(cardObject.transform.parent.gameObject, 0.1f, () =>
            {
                LeanTween.scale(cardObject, restScale, 0.32f).setEase(LeanTweenType.easeOutBack).setOnComplete(() =>
                {
                    if (cardObject.GetComponent<LevitateOnHover>() != null)
                    {
                        cardObject.GetComponent<LevitateOnHover>().SetShouldMoveWhenHovering(true, false);
                        cardObject.GetComponent<LevitateOnHover>().SetShouldRotateWhenHovering(true, true);
                    }
                    LeanTween.delayedCall(cardObject.transform.parent.gameObject, 0.9f, () =>
                    {
                        if (cardStormFX != null)
                            cardStormFX.SetActive(false);
                    });
                });
            });
        });       
    }

    bool uitkRenderMode => Presenter.Rendering;

    /// <summary>
    /// The null-conditional avoids creating a presenter just to stop a render that never started.
    /// </summary>
    void OnDisable() => presenter?.StopRender();

    // Scene GameObjects deactivated by the UI Toolkit render (everything in this
    // rig except the camera and the card root), restored by EndUITKRender.
    readonly List<GameObject> uitkHiddenChildren = new List<GameObject>();
    int uitkFovTweenID = -1;
    Vector3 uitkSavedCamLocalPos;
    static readonly Vector3 UitkCamLocalPos = new Vector3(0f, 15f, 0f);
    Color uitkSavedBg;
    CameraClearFlags uitkSavedClearFlags;
    float uitkSavedFov;
    CameraScaling2D uitkDisabledScaler;

    public void BeginUITKRender(RenderTexture rt)
    {
        Presenter.BeginRender();
        gameObject.SetActive(true);
        var camGo = infoCardCamera != null ? infoCardCamera.gameObject : null;
        // The card root is the grandparent of cardPrefab, so it holds both card prefabs' parents;
        // it is skipped so the card still renders while siblings are hidden.
        var cardRoot = cardPrefab.transform.parent.parent; // deliberately kept active
        uitkHiddenChildren.Clear();
        // Only direct children whose activeSelf is true are recorded, so EndUITKRender reactivates
        // exactly what this pass turned off and leaves already-inactive children alone.
        foreach (Transform t in transform)
        {
            if (camGo != null && t.gameObject == camGo) continue;
            if (t == cardRoot) continue;
            if (t.gameObject.activeSelf)
            {
                uitkHiddenChildren.Add(t.gameObject);
                t.gameObject.SetActive(false);
            }
        }

        if (infoCardCamera != null)
        {
            uitkSavedClearFlags = infoCardCamera.clearFlags;
            uitkSavedBg = infoCardCamera.backgroundColor;
            // A transparent solid clear lets the UI Toolkit surface show through the render
            // texture around the card.
            infoCardCamera.clearFlags = CameraClearFlags.SolidColor;
            infoCardCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            NewUI.UITK.AimStage(infoCardCamera, rt);
            // Aspect follows the texture, e.g. a 512x768 target gives 0.667; a zero height is
            // skipped to avoid dividing by zero.
            if (rt != null && rt.height > 0)
                infoCardCamera.aspect = (float)rt.width / rt.height;

            // The CameraScaling2D component would override the aspect, so it is
            // disabled for this render pass and re-enabled in EndUITKRender.
            var scaler = infoCardCamera.GetComponent<CameraScaling2D>();
            if (scaler != null && scaler.enabled)
            {
                uitkDisabledScaler = scaler;
                scaler.enabled = false;
            }

            // Camera position and FOV are saved here and restored in EndUITKRender.
            uitkSavedFov = infoCardCamera.fieldOfView;
            // Saved before the override so EndUITKRender can put the camera back; calling
            // BeginUITKRender twice without an End would overwrite these with the render values.
            uitkSavedCamLocalPos = infoCardCamera.transform.localPosition;
            infoCardCamera.transform.localPosition = UitkCamLocalPos;
            infoCardCamera.fieldOfView = Presenter.Fov;
        }
    }

    public void PrepareCardForUITK(Card c, int level, string state, bool riftMode)
    {
        Presenter.Prepare(c, level, state, riftMode);
        var card = c;
        // A zero vector means the rest position has not been captured yet; it is recorded once,
        // before any spawn moves the parent.
        if (parentCardObjectPos == Vector3.zero)
        {
            parentCardObjectPos = cardPrefab.transform.parent.localPosition;
        }

        if (riftMode)
        {
            // Only one of the two prefabs is shown at a time; the other is deactivated first.
            cardPrefab.gameObject.SetActive(false);
            riftCardPrefab.SetCard(new RiftCard(card, level, state), true, false);
            SpawnCard(riftCardPrefab.gameObject);
        }
        else
        {
            riftCardPrefab.gameObject.SetActive(false);
            cardPrefab.SetCard(card, level, state, true, false);
            cardPrefab.EnableStickerz(null);
            RefreshMissingEffect();
            // Hover movement is turned off before spawning because it moves parent.localPosition
            // on the first frame and would spoil the delayed entrance.
            cardPrefab.GetComponent<LevitateOnHover>().SetShouldMoveWhenHovering(false, false); // this change parent.localPosition at frame 0 ruin the delay fade

            SpawnCard(cardPrefab.gameObject);
        }
    }

    public void PlayEvolveFXForUITK()
    {
        if (cardEvolveFX != null)
        {
            // Cancelling first drops a pending hide from an earlier call, and the off/on toggle
            // restarts the effect's particle systems from the beginning.
            LeanTween.cancel(cardEvolveFX);
            cardEvolveFX.SetActive(false);
            cardEvolveFX.SetActive(true);
            LeanTween.delayedCall(cardEvolveFX, 2.0f, () =>
            {
                cardEvolveFX.SetActive(false);
            });
        }

        if (cardStormFX != null)
        {
            cardStormFX.SetActive(true);
            // Bound to the card parent, so a new spawn or a freeze cancels this hide along with
            // the parent's tweens.
            LeanTween.delayedCall(cardPrefab.transform.parent.gameObject, 1.0f, () =>
            {
                if (cardStormFX != null)
                    cardStormFX.SetActive(false);
            });
        }
    }

    public void UpdateCardLevelForUITK(int level, string state)
    {
        Presenter.UpdateLevel(level, state);
        if (isRiftMode)
        {
            riftCardPrefab.SetCard(new RiftCard(Presenter.Card, level, state), true, false);
        }
        else
        {
            cardPrefab.SetCard(Presenter.Card, level, state, true, false);
            cardPrefab.EnableStickerz(null);
            RefreshMissingEffect();
        }
    }

    /// <summary>
    /// Rotates the card for the UI Toolkit path: yaw is around the card's own
    /// vertical axis, pitch is around the camera's right axis.
    /// </summary>
    public void RotateCardForUITK(float deltaYaw, float deltaPitch)
    {
        var target = isRiftMode ? riftCardPrefab.gameObject : cardPrefab.gameObject;
        if (target == null)
        {
            return;
        }

        // Yaw uses the card's local up axis while pitch uses the camera's world right axis, so
        // vertical drags tilt toward the viewer whatever the card's current yaw.
        target.transform.Rotate(0f, -deltaYaw, 0f, Space.Self);
        // The pitch rotation is skipped for a zero delta or when there is no camera to take the
        // axis from.
        if (Mathf.Abs(deltaPitch) > 0f && infoCardCamera != null)
        {
            target.transform.Rotate(infoCardCamera.transform.right, -deltaPitch, Space.World);
        }
    }

    /// <summary>
    /// Whether a viewport point over the UI Toolkit card hits the clan icon.
    /// False when not rendering.
    /// </summary>
    public bool ClanHitForUITK(Vector2 viewport)
    {
        if (!uitkRenderMode || infoCardCamera == null)
        {
            return false;
        }
        // Any collider hit counts only if it belongs to a ClanIconInCardPrefab somewhere up its
        // hierarchy.
        return Physics.Raycast(infoCardCamera.ViewportPointToRay(viewport), out var hit)
            && hit.collider.GetComponentInParent<ClanIconInCardPrefab>() != null;
    }

    /// <summary>
    /// Stop every hover side effect on the card (LevitateOnHover, the storm/evolve
    /// FX, and the Effect* children) and plant it at its rest pose: identity
    /// rotation, zero local position on the card GameObject, parent at z=3.
    /// </summary>
    public void FreezeCardForUITK()
    {
        if (cardPrefab == null)
        {
            return;
        }

        var cardObj = cardPrefab.gameObject;
        var parent = cardObj.transform.parent;

        // Tweens are cancelled before the pose is set so a running spawn tween cannot move the
        // card off its rest pose afterwards.
        LeanTween.cancel(cardObj);
        if (parent != null)
        {
            LeanTween.cancel(parent.gameObject);
        }

        var levitate = cardObj.GetComponent<LevitateOnHover>();
        if (levitate != null)
        {
            levitate.SetShouldMoveWhenHovering(false, false);
            levitate.SetShouldRotateWhenHovering(false, false);
            // Disabling the component as well as its flags stops any remaining per-frame hover
            // motion.
            levitate.enabled = false;
        }

        cardObj.transform.localRotation = Quaternion.identity;
        cardObj.transform.localPosition = Vector3.zero;
        if (restScales.TryGetValue(cardObj, out Vector3 restScale))
        {
            cardObj.transform.localScale = restScale;
        }
        if (parent != null)
        {
            parent.localPosition = new Vector3(parent.localPosition.x, parent.localPosition.y, 3f);
        }

        if (cardStormFX != null)
        {
            cardStormFX.SetActive(false);
        }
        if (cardEvolveFX != null)
        {
            cardEvolveFX.SetActive(false);
        }

        // Inactive children are included so effects that turn on later are also covered.
        foreach (var t in cardObj.GetComponentsInChildren<Transform>(true))
        {
            if (t.name.StartsWith("Effect"))
            {
                t.gameObject.SetActive(false);
            }
        }

        // Hide the card's Canvas child.
        var canvasGo = cardObj.transform.Find("Canvas");
        if (canvasGo != null)
        {
            canvasGo.gameObject.SetActive(false);
        }

        // Hide the ban emblems for the frozen card.
        cardPrefab.SetBansVisible(false);
    }

    /// <summary>
    /// The rect of a card-local area in normalized viewport UV: transforms the
    /// local quad corners to world space and projects them through the render
    /// camera. Returns false when the render camera cannot see the card.
    /// </summary>
    public bool TryGetCardLocalRectUV(Vector2 localCenter, Vector2 localSize, out Rect uv)
    {
        uv = default;
        if (!uitkRenderMode || infoCardCamera == null || cardPrefab == null)
        {
            return false;
        }

        var cardTransform = cardPrefab.transform;
        Vector2 half = localSize * 0.5f;
        // Min and max start inverted so the first projected corner sets both bounds.
        float minU = 1f, minV = 1f, maxU = 0f, maxV = 0f;
        // Bits 0 and 1 of i pick the x and y sign, giving the four corners (-,-), (+,-), (-,+),
        // (+,+).
        for (int i = 0; i < 4; i++)
        {
            Vector3 local = new Vector3(
                localCenter.x + ((i & 1) == 0 ? -half.x : half.x),
                localCenter.y + ((i & 2) == 0 ? -half.y : half.y),
                0f);
            Vector3 vp = infoCardCamera.WorldToViewportPoint(cardTransform.TransformPoint(local));
            // A corner at or behind the camera plane projects to meaningless viewport coordinates,
            // so the whole rect is rejected.
            if (vp.z <= 0f)
            {
                return false;
            }
            float u = vp.x;
            float v = 1f - vp.y; // viewport y is bottom-up; UV v is top-down
            if (u < minU) minU = u;
            if (u > maxU) maxU = u;
            if (v < minV) minV = v;
            if (v > maxV) maxV = v;
        }
        uv = new Rect(minU, minV, maxU - minU, maxV - minV);
        return true;
    }

    /// <summary>
    /// Re-aims the card camera at a new render target and matches its aspect.
    /// </summary>
    public void SetUITKRenderTarget(RenderTexture rt)
    {
        if (!uitkRenderMode || infoCardCamera == null || rt == null)
        {
            return;
        }
        NewUI.UITK.AimStage(infoCardCamera, rt);
        if (rt.height > 0)
        {
            infoCardCamera.aspect = (float)rt.width / rt.height;
        }
    }

    /// <summary>
    /// Switches the camera FOV between the default and the zoomed framing,
    /// tweened when a duration is given, and records the zoom state.
    /// </summary>
    public void SetUITKZoomFraming(bool zoomedIn, float duration = 0f)
    {
        if (!uitkRenderMode || infoCardCamera == null)
        {
            return;
        }
        // A running FOV tween is cancelled first so two tweens never fight over the camera.
        if (uitkFovTweenID != -1)
        {
            LeanTween.cancel(uitkFovTweenID, false);
            uitkFovTweenID = -1;
        }
        float target = Presenter.FovFor(zoomedIn);
        if (duration <= 0f)
        {
            infoCardCamera.fieldOfView = target;
        }
        else
        {
            var cam = infoCardCamera;
            // The camera is captured in a local so the update callback checks that same object
            // before writing to it.
            uitkFovTweenID = LeanTween.value(gameObject, cam.fieldOfView, target, duration)
                .setEase(LeanTweenType.easeOutCubic)
                .setOnUpdate((float v) => { if (cam != null) cam.fieldOfView = v; })
                .setOnComplete(() => { uitkFovTweenID = -1; })
                .uniqueId;
        }
        Presenter.SetZoom(zoomedIn);
    }

    /// <summary>
    /// Plants the UITK card back to identity rotation.
    /// </summary>
    public void ResetCardRotationForUITK()
    {
        var target = isRiftMode ? riftCardPrefab.gameObject : cardPrefab.gameObject;
        if (target == null)
        {
            return;
        }

        target.transform.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// The card transform for the UI Toolkit card render; null in rift mode or
    /// when not rendering.
    /// </summary>
    public Transform UITKCardTransform
    {
        get
        {
            if (!uitkRenderMode || isRiftMode || cardPrefab == null)
            {
                return null;
            }
            return cardPrefab.transform;
        }
    }

    /// <summary>
    /// Restores the camera and every scene GameObject the UI Toolkit render
    /// deactivated, then deactivates this view.
    /// </summary>
    public void EndUITKRender()
    {
        // The FOV tween is cancelled before the saved FOV is restored, otherwise it would
        // overwrite the restored value on later frames.
        if (uitkFovTweenID != -1)
        {
            LeanTween.cancel(uitkFovTweenID, false);
            uitkFovTweenID = -1;
        }
        if (infoCardCamera != null)
        {
            // Clearing the target texture sends the camera back to the screen; ResetAspect then
            // returns aspect control to Unity.
            infoCardCamera.targetTexture = null;
            infoCardCamera.clearFlags = uitkSavedClearFlags;
            infoCardCamera.backgroundColor = uitkSavedBg;
            infoCardCamera.fieldOfView = uitkSavedFov;
            infoCardCamera.transform.localPosition = uitkSavedCamLocalPos;
            infoCardCamera.ResetAspect();
        }
        if (uitkDisabledScaler != null)
        {
            uitkDisabledScaler.enabled = true;
            uitkDisabledScaler = null;
        }
        foreach (var go in uitkHiddenChildren)
        {
            // Hidden objects may have been destroyed during the render, so null entries are
            // skipped.
            if (go != null)
            {
                go.SetActive(true);
            }
        }
        uitkHiddenChildren.Clear();
        gameObject.SetActive(false);
    }

    sealed class StageCard : IInfoCardStageCard
    {
        readonly InfoCardView v;
        public StageCard(InfoCardView view) => v = view;
        public bool Present => v.cardPrefab != null;
        /// <summary>
        /// These members assume cardPrefab is set; callers check Present first.
        /// </summary>
        public bool IsGrayscale => v.cardPrefab.IsGrayscale;
        public void SetGrayscale(bool on) => v.cardPrefab.SetGrayscaleEffect(on);
        public int OwnedForLevel(int level, string state)
            => v.cardPrefab.Card.CollectionData.GetOwnedForLevel(level, state);
        public void SetBansVisible(bool visible) => v.cardPrefab.SetBansVisible(visible);
    }
}
