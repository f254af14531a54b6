using UnityEngine;

/// <summary>
/// Card character on top of the card's own rest rotation: a spring chasing
/// a target tilt. The target leans against the card's motion and, while
/// the card is hovered, toward the pointer.
///
/// The rest rotation stays untouched. The spring's state lives in the TILT
/// and is composed onto the base every frame, never integrated into the
/// card's rotation.
///
/// Speed is read off POSITION over time, sampled late (execution order
/// 1000), after layout has moved the card.
/// </summary>
[DefaultExecutionOrder(1000)]
public class CardTilt : MonoBehaviour
{
	/// <summary>
	/// Lean grows 1.1 degrees per card-height per second of speed, capped at 9 degrees. Hover adds
	/// up to 7 degrees more.
	/// </summary>
	const float LeanPerSpeed = 1.1f;
	const float MaxLean = 9f;
	const float MaxHover = 7f;
	/// <summary>
	/// Measured once and cached (−1 means not yet), so a later rescale of the card or its parent is
	/// not picked up.
	/// </summary>
	float cardHeight = -1f;

	// Spring frequency in Hz and its damping ratio.
	const float Hz = 5f;
	const float Damping = 0.75f;

	bool hovered;
	Quaternion lastBase;
	Quaternion lastApplied;
	bool applied;
	Vector3 lastPos;
	bool hasPos;
	Vector2 tilt;
	Vector2 tiltVel;

	Camera cam;
	BoxCollider box;

	/// <summary>
	/// A scripted pointer position, read instead of the mouse while set.
	/// While it is set, hover isn't dropped when the pointer leaves the card.
	/// </summary>
	public static Vector2? PointerOverride;

	void Awake()
	{
		box = GetComponent<BoxCollider>();
	}

	public void SetHovered(bool on)
	{
		hovered = on;
	}

	/// <summary>
	/// Speed re-baselines: the next sample records position and reads
	/// zero. Called after a leap, where the jump in position is travel,
	/// not velocity.
	/// </summary>
	public void ResetMotion()
	{
		hasPos = false;
	}

	float CardHeight()
	{
		if (cardHeight > 0f) return cardHeight;
		// The collider's height in world units: localScale alone misses a
		// scaled parent.
		cardHeight = box != null
			? Mathf.Max(0.01f, box.size.y * transform.lossyScale.y)
			: 1f;
		return cardHeight;
	}

	void LateUpdate()
	{
		float dt = Time.deltaTime;
		if (dt <= 0f) return;
		var t = transform;
		// No secondary motion when animations are off: straight back to the
		// rest rotation and the spring at rest.
		if (NewUI.FightHud.AnimationsOff)
		{
			Restore();
			return;
		}

		// An external motion may have written the rotation since the last
		// frame: adopt it as the new base rather than stamping tilt over it.
		// The spring state is untouched.
		var cur = t.localRotation;
		// If the rotation is still the one applied last frame, nothing outside has touched it, so
		// last frame's base is reused. Any other rotation becomes the new base.
		var baseQ = applied && Quaternion.Angle(cur, lastApplied) < 0.05f
			? lastBase : cur;

		// Speed in the card's own frame with the base rotation stripped.
		var parentRot = t.parent != null ? t.parent.rotation : Quaternion.identity;
		var worldPos = t.position;
		var worldVel = hasPos ? (worldPos - lastPos) / dt : Vector3.zero;
		lastPos = worldPos;
		hasPos = true;
		// Speed is in card heights per second, so the lean looks the same at any card size.
		var local = Quaternion.Inverse(parentRot * baseQ) * worldVel / CardHeight();

		// Desired tilt: the lean, plus cursor character on hover. The lean
		// reads LOCAL-space motion; the cursor term reads a screen pointer
		// against the card's screen position.
		Vector2 desired = new Vector2(
			Mathf.Clamp(local.y * LeanPerSpeed, -MaxLean, MaxLean),
			Mathf.Clamp(-local.x * LeanPerSpeed, -MaxLean, MaxLean));

		if (hovered)
		{
			if (cam == null) cam = Camera.main;
			Vector2 mouse = PointerOverride ?? (Vector2)Input.mousePosition;
			// Hover is dropped only for the real mouse. A scripted pointer keeps hover on even
			// when it is off the card.
			if (cam != null && PointerOverride == null && box != null
				&& !box.Raycast(cam.ScreenPointToRay(mouse), out _, 1000f))
			{
				// The cursor left the card: drop hover.
				hovered = false;
			}
			if (cam != null && hovered)
			{
				Vector3 sc = cam.WorldToScreenPoint(t.position);
				// The pointer's offset is scaled so that 12% of the screen height (at least 40 px)
				// from the card's centre gives full hover tilt.
				float norm = Mathf.Max(40f, Screen.height * 0.12f);
				Vector2 n = new Vector2(
					Mathf.Clamp((mouse.x - sc.x) / norm, -1f, 1f),
					Mathf.Clamp((mouse.y - sc.y) / norm, -1f, 1f));
				// X tilt follows vertical offset and Y tilt follows horizontal offset, so the card
				// leans toward the pointer.
				desired += new Vector2(n.y * MaxHover, -n.x * MaxHover);
			}
		}

		// The spring: semi-implicit Euler, substepped so a long frame stays
		// stable.
		float w = 2f * Mathf.PI * Hz;

		int n2 = Mathf.Max(1, Mathf.CeilToInt(dt / (1f / 120f)));
		float h = dt / n2;
		for (int k = 0; k < n2; k++)
		{
			// The damping term uses 1.5, which is 2 × Damping (0.75), in the same form as
			// CardSpring's 2ζw.
			var a = w * w * (desired - tilt) - 1.5f * w * tiltVel;
			tiltVel += a * h;
			tilt += tiltVel * h;
		}

		// Constructed from the TILT: this frame's base plus the spring's
		// state. No feedback.
		var q = baseQ * Quaternion.Euler(tilt.x, tilt.y, 0f);
		t.localRotation = q;
		lastBase = baseQ;
		lastApplied = q;
		applied = true;
	}

	void Restore()
	{
		// The base is put back only if the current rotation is still the tilted one, so a rotation
		// written from outside is not overwritten.
		if (applied && Quaternion.Angle(transform.localRotation, lastApplied) < 0.05f)
			transform.localRotation = lastBase;
		applied = false;
		tilt = tiltVel = Vector2.zero;
		hasPos = false;
	}

	void OnDisable()
	{
		Restore();
	}
}
