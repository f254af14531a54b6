using UnityEngine;

/// <summary>
/// The hit an attack lands on its target card: a flash, a two-tone ink
/// stroke, a shock ring where the blow lands, a distortion and a halftone
/// and streak flicker.
///
/// The card model's illustration sub-mesh takes a per-instance material
/// property block carrying the hit's clock and a unit-space impact point;
/// when the hit ends the block is cleared and the card goes back to drawing
/// untouched.
/// </summary>
public sealed class CardImpactFX : MonoBehaviour
{
	/// <summary>
	/// How hard the blow on the card was, measured off the damage the round
	/// deals and whether it ends the target.
	/// </summary>
	public enum Severity { Light, Strong, Devastating }

	static readonly int IdProgress = Shader.PropertyToID("_ImpactProgress");
	static readonly int IdIntensity = Shader.PropertyToID("_ImpactIntensity");
	static readonly int IdImpact = Shader.PropertyToID("_ImpactUV");
	static readonly int IdSeed = Shader.PropertyToID("_ImpactSeed");

	Renderer source;
	int slot;
	MaterialPropertyBlock block;

	float startedAt;
	float seconds;
	float intensity;
	bool running;

	/// <summary>
	/// The severity a hit reads as. <paramref name="ko"/> is a hit that ends
	/// the target.
	/// </summary>
	public static Severity SeverityFor(int damage, bool ko)
	{
		var cfg = CardImpactSettings.Load();
		if (ko || damage >= cfg.DevastatingFromDamage)
			return Severity.Devastating;
		return damage >= cfg.StrongFromDamage ? Severity.Strong : Severity.Light;
	}

	/// <summary>The duration, in seconds, a severity is asked to run for.</summary>
	public static float SecondsFor(Severity severity)
	{
		// The duration is clamped to 150–500 ms even when an asset holds values outside the
		// inspector range. A strong hit at 360 ms gives 0.36 s.
		var cfg = CardImpactSettings.Load();
		return Mathf.Clamp(severity == Severity.Devastating ? cfg.DevastatingMs : severity == Severity.Strong ? cfg.StrongMs : cfg.LightMs,
			150, 500) / 1000f;
	}

	/// <summary>
	/// Strikes <paramref name="card"/>, the round's target, as the round
	/// resolves. <paramref name="fromWorld"/> is where the blow reads as
	/// coming from. Does nothing when the effect is off or the card has no
	/// model.
	/// </summary>
	public static void Play(CardPrefab card, Severity severity, Vector3 fromWorld)
	{
		var cfg = CardImpactSettings.Load();
		if (!cfg.Enabled || card == null || card.CardModel == null) return;

		// The component is added to the model the first time that model is struck and reused for
		// every later hit.
		var fx = card.CardModel.GetComponent<CardImpactFX>();
		if (fx == null)
			fx = card.CardModel.AddComponent<CardImpactFX>();
		fx.Begin(cfg, severity, fromWorld);
	}

	// --- the animation ------------------------------------------------------

	static void ApplyLook(CardImpactSettings s)
	{
		Shader.SetGlobalColor("_ImpactFlashColor", s.FlashColor);
		Shader.SetGlobalColor("_ImpactInkColor", s.InkColor);
		Shader.SetGlobalColor("_ImpactPaperColor", s.PaperColor);
		Shader.SetGlobalFloat("_ImpactFlashShare", s.FlashShare);
		Shader.SetGlobalFloat("_ImpactInkShare", s.InkShare);
		Shader.SetGlobalFloat("_ImpactShockReach", s.ShockReach);
		Shader.SetGlobalFloat("_ImpactShockWidth", s.ShockWidth);
		Shader.SetGlobalFloat("_ImpactDistortion", s.Distortion);
		Shader.SetGlobalFloat("_ImpactChroma", s.Chroma);
		Shader.SetGlobalFloat("_ImpactHalftone", s.Halftone);
		Shader.SetGlobalFloat("_ImpactHalftoneAmount", s.HalftoneAmount);
		Shader.SetGlobalFloat("_ImpactStreaks", s.Streaks);
		Shader.SetGlobalFloat("_ImpactStreakAmount", s.StreakAmount);
		Shader.SetGlobalFloat("_ImpactAspect", s.PictureAspect);
	}

	void Begin(CardImpactSettings s, Severity severity, Vector3 fromWorld)
	{
		if (source == null)
		{
			source = GetComponent<Renderer>();
			if (source == null) return;
			block = new MaterialPropertyBlock();
		}

		// The sub-mesh index is clamped into the renderer's material range. A model with fewer
		// sub-meshes gets its last one instead of an out-of-range slot.
		slot = Mathf.Clamp(s.PictureSubmesh, 0, Mathf.Max(0, source.sharedMaterials.Length - 1));
		ApplyLook(s);

		float amount = severity == Severity.Devastating ? s.DevastatingIntensity :
			severity == Severity.Strong ? s.StrongIntensity : s.LightIntensity;
		// A strike already in flight keeps the harder of the two: the second
		// one starts over rather than stacking past it.
		intensity = running ? Mathf.Max(amount, intensity) : amount;
		seconds = SecondsFor(severity);
		// Unscaled time keeps the hit running at its own pace when the game's time scale is slowed
		// or paused.
		startedAt = Time.unscaledTime;

		// Where the blow lands, in the artwork's own space, nudged toward the
		// side the attack came from so the distortion leans with the hit.
		var localFrom = transform.InverseTransformPoint(fromWorld);
		var dir = new Vector2(localFrom.x, localFrom.y);
		dir = dir.sqrMagnitude > 0.000001f ? dir.normalized : Vector2.up;
		// The impact point in 0–1 space: centre, pushed 0.3 toward the attacker, plus up to 0.06
		// of jitter. An attacker straight to the right lands near (0.8, 0.5).
		var impact = new Vector2(0.5f, 0.5f) + dir * 0.3f + Random.insideUnitCircle * 0.06f;

		block.Clear();
		block.SetVector(IdImpact, new Vector4(impact.x, impact.y));
		block.SetFloat(IdSeed, Random.value);
		block.SetFloat(IdIntensity, intensity);
		block.SetFloat(IdProgress, 0f);
		source.SetPropertyBlock(block, slot);
		running = true;
		// Re-enables Update, which disables itself whenever no hit is running.
		enabled = true;
	}

	void Update()
	{
		if (!running || source == null) { enabled = false; return; }
		// The 0.01 s floor guards against dividing by a zero duration.
		float t = (Time.unscaledTime - startedAt) / Mathf.Max(0.01f, seconds);
		if (t >= 1f) { End(); return; }
		block.SetFloat(IdProgress, t);
		source.SetPropertyBlock(block, slot);
	}

	void End()
	{
		running = false;
		enabled = false;
		if (source == null) return;
		// Clearing the block gives the card back the art, untouched.
		block.Clear();
		source.SetPropertyBlock(block, slot);
	}

	void OnDisable()
	{
		// A card disabled mid-hit has its block cleared, so it never comes back stuck partway
		// through the effect.
		if (running) End();
	}
}
