using UnityEngine;

// The motion layer for one rift card body.
//
// The body's children are re-parented under a motion pivot, so hover, selection and
// impact move them together and the authored geometry is never touched. Scale springs
// about the pivot's own origin; the lift is computed from the frame camera, so it rises
// up the screen on every card.
public class RiftCardMotion : MonoBehaviour
{
    private struct Spring
    {
        public float X, V;

        public void Step(float target, float omega, float zeta, float dt)
        {
            // A damped spring: omega is the stiffness, and zeta below 1 lets it overshoot.
            float a = omega * omega * (target - X) - 2f * zeta * omega * V;
            V += a * dt;
            X += V * dt;
        }

        public bool Settled(float target)
        {
            // Both the distance and the velocity must be tiny before Update can switch itself off.
            return Mathf.Abs(target - X) < 0.0005f && Mathf.Abs(V) < 0.005f;
        }
    }

    private Transform body;
    private Transform pivot;
    private Spring lift, scale, tiltX, tiltY;
    private bool hovered, selected, dragging;
    private float popUntil;

    // Idempotent: the same card always returns the same component.
    public static RiftCardMotion For(Transform cardRoot)
    {
        // A card with no child has no body to move, so no component is made for it.
        if (cardRoot == null || cardRoot.childCount == 0) return null;
        RiftCardMotion m = cardRoot.GetComponent<RiftCardMotion>();
        if (m == null) m = cardRoot.gameObject.AddComponent<RiftCardMotion>();
        m.EnsurePivot();
        return m;
    }

    private void EnsurePivot()
    {
        if (pivot != null) return;
        // The first child is taken as the body. Its children are walked from the end backwards so
        // that re-parenting them does not shift the indices still to visit.
        body = transform.GetChild(0);
        GameObject go = new GameObject("MotionPivot");
        pivot = go.transform;
        pivot.SetParent(body, false);
        for (int i = body.childCount - 1; i >= 0; i--)
        {
            Transform child = body.GetChild(i);
            if (child != pivot) child.SetParent(pivot, false);
        }
        // The default struct would start the scale at 0, so it is set to 1 here.
        scale.X = 1f;
        // The component stays idle until Wake; Update runs only while something is animating.
        enabled = false;
    }

    public void SetHovered(bool on) { hovered = on; Wake(); }

    public void SetSelected(bool on)
    {
        if (on && !selected) popUntil = Time.unscaledTime + RiftMotionSettings.Current.SelectPopSeconds * RiftMotionSettings.Current.DurationScale;
        selected = on;
        Wake();
    }

    // True while the card is held by a drag: this layer drops its own lift and tilt,
    // and letting go gives a small thud.
    public void SetDragging(bool on)
    {
        // A downward kick in scale velocity, applied only when a drag is released.
        if (dragging && !on) scale.V -= 0.9f * RiftMotionSettings.Amp; // the drop's little thud
        dragging = on;
        Wake();
    }

    // A real hit: a springy jolt in tilt and scale. Kept small - impacts are frequent.
    public void Kick(float amount)
    {
        // Example: amount 0.05 at Amp 1 adds 3 °/s to the tilt velocity and takes 0.03 away from
        // the scale velocity.
        tiltY.V += amount * 60f * RiftMotionSettings.Amp;
        scale.V -= Mathf.Abs(amount) * 0.6f * RiftMotionSettings.Amp;
        Wake();
    }

    private void Wake()
    {
        if (pivot != null) enabled = true;
    }

    private void OnDisable()
    {
        if (pivot == null) return;
        // Springs reset to rest, so a disabled card snaps back to its authored pose.
        lift = default; tiltX = default; tiltY = default; scale = default;
        scale.X = 1f;
        ApplyPose(0f);
    }

    // It writes the pivot only; the parent moves the body, so nothing fights it.
    private void Update()
    {
        if (pivot == null) { enabled = false; return; }
        RiftMotionSettings t = RiftMotionSettings.Current;
        float amp = RiftMotionSettings.Amp;
        bool reduced = RiftMotionSettings.Reduced;

        float targetLift = 0f, targetScale = 1f, tx = 0f, ty = 0f;
        if (!dragging)
        {
            if (selected)
            {
                targetScale = Time.unscaledTime < popUntil ? t.SelectPopScale : t.SelectRestScale;
                targetLift = 1f;
            }
            else if (hovered)
            {
                targetScale = t.HoverScale;
                targetLift = 1f;
                if (!reduced) PointerTilt(t.MaxTiltDeg, out tx, out ty);
            }
        }
        // The scale offset follows Amp: a hover of 1.05 at Amp 0.3 becomes 1.015.
        targetScale = 1f + (targetScale - 1f) * amp;

        // Semi-implicit Euler at sub-frame steps: the spring runs on unscaled time so
        // it keeps answering inside hit-stop and pause.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 1f / 30f);
        // A longer DurationScale lowers omega, which slows the spring; it is floored at 0.5 to
        // bound the speed-up.
        float omega = t.SpringFrequency / Mathf.Max(0.5f, t.DurationScale);
        float zeta = t.SpringDamping;
        for (int i = 0; i < 2; i++)
        {
            float h = dt * 0.5f;
            lift.Step(targetLift, omega, zeta, h);
            scale.Step(targetScale, omega, zeta, h);
            tiltX.Step(tx, omega, zeta, h);
            tiltY.Step(ty, omega, zeta, h);
        }

        ApplyPose(t.HoverLiftPx * amp);

        // Sleeps only once every spring is at rest and no state is asking for motion.
        if (lift.Settled(targetLift) && scale.Settled(targetScale) && tiltX.Settled(tx) && tiltY.Settled(ty) && !hovered && !selected && !dragging)
            enabled = false;
    }

    private void ApplyPose(float liftPx)
    {
        pivot.localScale = new Vector3(scale.X, scale.X, 1f);
        pivot.localRotation = Quaternion.Euler(tiltX.X, tiltY.X, 0f);

        if (liftPx <= 0f || Mathf.Abs(lift.X) < 0.0001f)
        {
            pivot.localPosition = Vector3.zero;
            return;
        }

        // Screen-up measured at the card carries the per-card rotation and the side
        // mirror with it, so the lift rises up the camera's own frame on every card.
        Camera cam = Cam();
        if (cam == null) { pivot.localPosition = Vector3.zero; return; }
        Vector3 sp = cam.WorldToScreenPoint(body.position);
        if (sp.z <= 0f) return; // behind the camera: keep the last position this frame
        Vector3 up = cam.ScreenToWorldPoint(sp + new Vector3(0f, 1f, 0f)) - cam.ScreenToWorldPoint(sp);
        // Example: 8 px at 1080p becomes 16 px at 2160p.
        float px = liftPx * Screen.height / 1080f;
        // Converted into the body's local space, since the pivot is a child of the body.
        pivot.localPosition = body.InverseTransformVector(up * px * lift.X);
    }

    // The card leans towards the pointer, measured in the frame camera's screen plane:
    // one axis per pointer axis means no diagonal twist at any position.
    private void PointerTilt(float maxDeg, out float tx, out float ty)
    {
        tx = ty = 0f;
        Camera cam = Cam();
        if (cam == null) return;
        Vector3 sp = cam.WorldToScreenPoint(body.position);
        if (sp.z <= 0f) return;
        // One card height spans the full tilt once past its edge.
        float span = Mathf.Max(40f, Screen.height * 0.07f);
        float dx = Mathf.Clamp((Input.mousePosition.x - sp.x) / span, -1f, 1f);
        float dy = Mathf.Clamp((Input.mousePosition.y - sp.y) / span, -1f, 1f);
        // Pointer above the card tilts about X, pointer to the side tilts about Y.
        tx = -dy * maxDeg;
        ty = dx * maxDeg;
    }

    private static Camera Cam()
    {
        return RiftScene.Instance != null && RiftScene.Instance.MainCamera != null
            ? RiftScene.Instance.MainCamera : Camera.main;
    }
}
