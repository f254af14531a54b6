using UnityEngine;

/// <summary>
/// The values behind a card's hit: how long it reads and how hard, for a
/// light hit, a strong one and a devastating one.
///
/// An asset at Resources/FX/CardImpactSettings wins over the defaults below
/// when it exists.
/// </summary>
[CreateAssetMenu(menuName = "UR/FX/Card Impact Settings", fileName = "CardImpactSettings")]
public class CardImpactSettings : ScriptableObject
{
	/// <summary>
	/// Loaded once and then shared by every caller for the rest of the session.
	/// </summary>
	static CardImpactSettings cached;

	public bool Enabled = true;

	[Header("Severity, from the damage the round deals")]
	[Tooltip("From this damage on, the hit is a strong one; below, a light one.")]
	public int StrongFromDamage = 4;
	[Tooltip("From this damage on, or on a K.O., the hit is devastating.")]
	public int DevastatingFromDamage = 7;

	[Header("Duration (ms) and intensity per severity")]
	[Range(150, 500)] public int LightMs = 300;
	[Range(150, 500)] public int StrongMs = 360;
	[Range(150, 500)] public int DevastatingMs = 450;
	/// <summary>
	/// Intensities above 1 overdrive the effect. A repeated hit keeps the larger value until the
	/// running one ends.
	/// </summary>
	[Range(0f, 1.5f)] public float LightIntensity = 0.8f;
	[Range(0f, 1.5f)] public float StrongIntensity = 1f;
	[Range(0f, 1.5f)] public float DevastatingIntensity = 1.2f;

	[Header("Look")]
	public Color FlashColor = new Color(1f, 0.97f, 0.85f, 1f);
	public Color InkColor = Color.black;
	public Color PaperColor = Color.white;
	[Tooltip("The flash's share of the hit's duration.")]
	[Range(0.02f, 0.6f)] public float FlashShare = 0.20f;
	[Tooltip("The two-tone ink's share of the hit's duration.")]
	[Range(0.02f, 0.6f)] public float InkShare = 0.40f;
	[Tooltip("How far the shock ring runs, in picture heights.")]
	public float ShockReach = 1.3f;
	public float ShockWidth = 0.09f;
	[Tooltip("How deep the art caves in where it is hit.")]
	public float Distortion = 0.035f;
	public float Chroma = 0.012f;
	[Tooltip("Halftone dots across the picture.")]
	public float Halftone = 46f;
	[Range(0f, 1f)] public float HalftoneAmount = 0.5f;
	public float Streaks = 18f;
	[Range(0f, 1f)] public float StreakAmount = 0.6f;

	[Header("Where the picture is")]
	[Tooltip("The sub-mesh of the card model that draws the illustration.")]
	public int PictureSubmesh = 2;

	[Tooltip("The illustration's width over its height.")]
	public float PictureAspect = 0.72f;

	public static CardImpactSettings Load()
	{
		if (cached != null) return cached;
		cached = Resources.Load<CardImpactSettings>("FX/CardImpactSettings");
		// ScriptableObject.CreateInstance, not `new`: the component must
		// fall back on the same field defaults the asset holds.
		if (cached == null) cached = CreateInstance<CardImpactSettings>();
		return cached;
	}
}
