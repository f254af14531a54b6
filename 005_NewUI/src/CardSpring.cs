using System;
using UnityEngine;

/// <summary>
/// Spring-driven motion in plain Unity: speed carries across interruption,
/// so a motion redirected mid-flight keeps its velocity, and position,
/// rotation and scale are driven as separate channels on one object.
///
/// A card is driven in local space, so a parent doing work (the hand fan, a
/// board slot) composes with the motion instead of fighting it.
///
/// Once every driven channel rests, the component removes itself.
/// </summary>
public class CardSpring : MonoBehaviour
{
	/// <summary>
	/// Substeps of at most 1/120 s keep a stiff spring stable at low frame rates.
	/// </summary>
	const float SubStep = 1f / 120f;

	struct Channel
	{
		public bool On;
		public Vector3 X;
		public Vector3 V;
		public Vector3 Target;
		public float W;
		public float Z;
	}

	Channel pos;
	Channel rot;
	Channel scl;
	Vector3 baseScale = Vector3.one;

	/// <summary>Fires once when every driven channel comes to rest.</summary>
	public Action OnSettled;

	public static CardSpring Get(GameObject go)
	{
		var s = go.GetComponent<CardSpring>();
		// A disabled instance is one that has already settled or been stopped and is waiting for
		// removal. It is destroyed at once so the new motion starts on a fresh component.
		if (s == null || !s.enabled)
		{
			if (s != null) DestroyImmediate(s);
			s = go.AddComponent<CardSpring>();
		}
		return s;
	}

	public static void Stop(GameObject go)
	{
		var s = go != null ? go.GetComponent<CardSpring>() : null;
		if (s == null) return;
		s.enabled = false;
		// Stopping mid-flight removes the component without firing its
		// settle action.
		Destroy(s);
	}

	/// <summary>
	/// Wraps an angle into ±180, so each axis settles along its shortest
	/// path and the Euler triple isn't a ±180 cliff.
	/// </summary>
	static float Signed(float a)
	{
		a %= 360f;
		// For example, 270 becomes −90 and −200 becomes 160.
		return a > 180f ? a - 360f : a < -180f ? a + 360f : a;
	}

	/// <summary>
	/// Drive localPosition toward a target. Omitted from/velocity resume
	/// where a previous motion left off, the entire continuity mechanism.
	/// </summary>
	/// <remarks>
	/// hz is the spring's frequency in cycles per second, not a rate.
	/// </remarks>
	public CardSpring Position(Vector3 target, float hz, float damping,
		Vector3? from = null, Vector3? velocity = null)
	{
		if (!pos.On)
		{
			// A fresh channel starts from the transform at rest. A channel already running keeps
			// its position and velocity.
			pos.X = transform.localPosition;
			pos.V = Vector3.zero;
		}
		if (from.HasValue) pos.X = from.Value;
		if (velocity.HasValue) pos.V = velocity.Value;
		pos.Target = target;
		pos.W = 2f * Mathf.PI * hz;
		pos.Z = damping;
		pos.On = true;
		return this;
	}

	/// <summary>Drive localEulerAngles toward a target (degrees per axis).</summary>
	/// <remarks>hz: see Position.</remarks>
	public CardSpring Rotation(Vector3 targetEuler, float hz, float damping,
		Vector3? fromEuler = null, Vector3? angularVelocity = null)
	{
		if (!rot.On)
		{
			var e = transform.localEulerAngles;
			rot.X = new Vector3(Signed(e.x), Signed(e.y), Signed(e.z));
			rot.V = Vector3.zero;
		}
		if (fromEuler.HasValue) rot.X = fromEuler.Value;
		if (angularVelocity.HasValue) rot.V = angularVelocity.Value;
		// Each axis's carried value unwraps onto the target's branch, so a
		// target across ±180 is reached the short way round rather than
		// chased back through zero.
		rot.X = new Vector3(targetEuler.x - Signed(targetEuler.x - rot.X.x),
			targetEuler.y - Signed(targetEuler.y - rot.X.y),
			targetEuler.z - Signed(targetEuler.z - rot.X.z));
		rot.Target = targetEuler;
		rot.W = 2f * Mathf.PI * hz;
		rot.Z = damping;
		rot.On = true;
		return this;
	}

	/// <summary>
	/// Drive a uniform scale from a multiplier over a known rest scale:
	/// the enter-burst ("from 3x") and play-slam (settle, squash dip,
	/// back to rest) in one channel.
	/// </summary>
	/// <remarks>hz: see Position.</remarks>
	public CardSpring Scale(float targetMul, float hz, float damping,
		float fromMul, Vector3 restScale)
	{
		baseScale = restScale;
		// Only the x component carries the multiplier; y and z stay zero so they never hold up
		// settling.
		scl.X = new Vector3(fromMul, 0f, 0f);
		scl.V = Vector3.zero;
		scl.Target = new Vector3(targetMul, 0f, 0f);
		scl.W = 2f * Mathf.PI * hz;
		scl.Z = damping;
		scl.On = true;
		return this;
	}

	// Semi-implicit Euler with fixed-size substeps: each substep advances
	// velocity before position.
	static void Step(ref Channel c, float h)
	{
		var a = c.W * c.W * (c.Target - c.X) - 2f * c.Z * c.W * c.V;
		c.V += a * h;
		c.X += c.V * h;
	}

	static bool Settled(Channel c, float dx, float dv)
	{
		return !c.On || ((c.X - c.Target).sqrMagnitude < dx * dx
			&& c.V.sqrMagnitude < dv * dv);
	}

	void Update()
	{
		// Each frame's time step is capped at 0.05 s, so after a hitch the motion resumes from
		// where it was instead of jumping.
		float dt = Mathf.Min(Time.deltaTime, 0.05f);
		if (dt <= 0f) return;
		int n = Mathf.Max(1, Mathf.CeilToInt(dt / SubStep));
		float h = dt / n;

		for (int i = 0; i < n; i++)
		{
			if (pos.On) Step(ref pos, h);
			if (rot.On) Step(ref rot, h);
			if (scl.On) Step(ref scl, h);
		}

		// Rest thresholds: position 0.004 units and 0.02 units/s, rotation 0.4° and 2°/s, scale
		// 0.003 and 0.02 per second. All three channels must rest at once.
		bool all = Settled(pos, 0.0004f * 10f, 0.02f)
			&& Settled(rot, 0.4f, 2f)
			&& Settled(scl, 0.003f, 0.02f);
		if (all)
		{
			// Snaps each channel exactly onto its target so the last frame leaves no residual
			// offset.
			if (pos.On) pos.X = pos.Target;
			if (rot.On) rot.X = rot.Target;
			if (scl.On) scl.X = scl.Target;
		}

		if (pos.On) transform.localPosition = pos.X;
		if (rot.On) transform.localRotation = Quaternion.Euler(rot.X);
		if (scl.On) transform.localScale = baseScale * scl.X.x;

		if (!all) return;
		enabled = false;
		// The settle action is cleared before it is called, so it fires only once, and it runs
		// after Destroy is requested, so a Get inside it makes a new component.
		var cb = OnSettled;
		OnSettled = null;
		// Self-removing: a rested card carries no component. Until Unity
		// removes it at the end of the frame it is disabled, so the next Get
		// replaces it rather than reusing it.
		Destroy(this);
		cb?.Invoke();
	}
}
