/*
 * Fits the camera to the current screen. The field of view widens as the aspect ratio drops below
 * a fixed threshold, and with useSafeArea on the camera is also shifted and widened for the device
 * safe area. ScaleByResolution runs from Update and OnValidate, does nothing until the aspect or
 * safe area changes, and publishes its results through ScaledPosition and ScaledFov.
 */
using UnityEngine;

public class CameraScaling2D : MonoBehaviour
{
    public bool useSafeArea = false;

    [SerializeField] private float baseScaling = 53.5f;
    [SerializeField] private Vector3 basePos;
    private Camera cam;
    private float oldRatio;
    private Rect oldSafeArea;

    /// <summary>
    /// Gives the shift the safe-area step applied relative to basePos, or zero when the safe area
    /// is ignored.
    /// </summary>
    public Vector3 SafeAreaOffset
    {
        get
        {
            if (!useSafeArea)
            {
                return Vector3.zero;
            }

            return transform.position - basePos;
        }
    }

    public Vector3 ScaledPosition { get; private set; }
    public float ScaledFov { get; private set; }

    protected void OnValidate()
    {
        ScaleByResolution();
    }

    protected void Update()
    {
        ScaleByResolution();
    }

    private void ScaleByResolution()
    {
        if (cam == null)
        {
            cam = GetComponent<Camera>();
        }

        // oldRatio starts at zero, so the first call with a real aspect goes through. After that
        // the camera is rewritten only when the aspect changes, or when the safe area changes
        // while it is in use.
        if (cam.aspect == oldRatio)
        {
            if (!useSafeArea || Screen.safeArea == oldSafeArea)
            {
                return;
            }
        }

        oldRatio = cam.aspect;
        oldSafeArea = Screen.safeArea;

        //Adjust FOV
        if (cam.aspect >= 1.77f)
        {
            cam.fieldOfView = baseScaling;
        }
        else
        {
            var f = 1.77f - cam.aspect;
            // Example: aspect 1.5 gives f = 0.27, so the default baseScaling yields 53.5 - 0.5 +
            // 0.27 × 30.5 ≈ 61.2.
            cam.fieldOfView = baseScaling - 0.5f + f * 30.5f;
        }

        //Adjust pos
        if (useSafeArea)
        {
            var centerOfScreen = new Vector2(Screen.width / 2, Screen.height / 2);
            if (Screen.safeArea.center != centerOfScreen)
            {
                // Moves opposite to the safe area's offset from screen centre, scaled by basePos.y
                // / 1000; a safe-area centre 40 px right of centre with basePos.y = 10 moves x by
                // -0.4.
                transform.position = new Vector3(-(Screen.safeArea.center.x - centerOfScreen.x) * ((float)basePos.y / 1000f) + basePos.x, basePos.y, -(Screen.safeArea.center.y - centerOfScreen.y) * ((float)basePos.y / 1000f) + basePos.z);
            }
            else
            {
                transform.position = new Vector3(basePos.x, basePos.y, basePos.z);
            }

            if (Screen.safeArea.height < Screen.safeArea.yMax)
            {
                // yMax - height equals the safe area's bottom inset, so an inset of 100 px with
                // yMax 2000 adds 2.5 degrees.
                cam.fieldOfView += (float)(Screen.safeArea.yMax - Screen.safeArea.height) / Screen.safeArea.yMax * 50f;
            }
        }
        else
        {
            transform.position = new Vector3(basePos.x, basePos.y, basePos.z);
        }

        ScaledPosition = transform.position;
        ScaledFov = cam.fieldOfView;
    }
}
