using UnityEngine;

/// <summary>
/// Shared animation curves of the fight (set on the scene object, with these as defaults).
/// </summary>
public class CustomCurvesMng : MonoBehaviour
{
    public static CustomCurvesMng Instance;

    /// <summary>Fast start, a long slow middle, fast end: the versus approach.</summary>
    [SerializeField] private AnimationCurve slowmo = new AnimationCurve(new Keyframe(0f, 0f, 0f, 3f), new Keyframe(0.35f, 0.45f, 0.3f, 0.3f), new Keyframe(0.75f, 0.6f, 0.3f, 0.3f), new Keyframe(1f, 1f, 3f, 0f));
    /// <summary>Ease out with a slight overshoot: a card sliding into place.</summary>
    [SerializeField] private AnimationCurve cardSlide = new AnimationCurve(new Keyframe(0f, 0f, 0f, 2.5f), new Keyframe(0.7f, 1.05f, 0f, 0f), new Keyframe(1f, 1f, 0f, 0f));

    public AnimationCurve Slowmo { get { return slowmo; } }
    public AnimationCurve CardSlide { get { return cardSlide; } }

    public CustomCurvesMng()
    {
        Instance = this;
    }
}
