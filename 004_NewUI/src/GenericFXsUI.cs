/*
 * Draws short-lived overlay effects on a UI Toolkit document that borrows its panel settings and
 * style sheets from a host screen document, building that layer lazily on the first spawn. Public
 * entry points turn world, UI-camera or element positions into screen pixels, then into panel
 * points. Each spawn creates a non-pickable element under the root or the centered container and
 * drives its position, scale and opacity with LeanTween value tweens owned by this GameObject.
 * Elements remove themselves when their last tween completes, and tween callbacks skip style
 * writes once an element is off the panel. Center announcements take texts, sounds and timings
 * from a presenter created on first access, and report completion through the caller's callback.
 */
using UnityEngine;
using UnityEngine.UIElements;

// All overlay FX (floating texts, in-world sprites, hit slash, burst particles, level-up,
// rank-up, confetti, center announcements) as one singleton UI Toolkit layer. World/UI-camera
// anchors are converted to panel points via RuntimePanelUtils.ScreenToPanel when an FX is spawned.
public class GenericFXsUI : MonoBehaviour
{
	/// <summary>
	/// Assigned in the constructor, so it refers to the most recently constructed instance of this
	/// component.
	/// </summary>
	public static GenericFXsUI Instance;

	public GenericFXsUI() { Instance = this; }

	private UR.Game.Screens.GenericFXs.GenericFXsPresenter presenter;
	private IGenericFXsUIComposition composition;
	/// <summary>
	/// Built on first access; the platform composition is created at the same moment, and the
	/// presenter receives the Services adapter as its host.
	/// </summary>
	private UR.Game.Screens.GenericFXs.GenericFXsPresenter Presenter
	{
		get
		{
			if (presenter == null)
			{
				composition = CreateComposition(NewUI.UiPlatforms.Current());
				presenter = new UR.Game.Screens.GenericFXs.GenericFXsPresenter(new Services());
			}
			return presenter;
		}
	}

	private IGenericFXsUIComposition CreateComposition(UR.Game.Screens.UiPlatform p)
		=> UR.Game.Screens.UiCompositions.Create<IGenericFXsUIComposition>(p);

	private UIDocument doc;
	private VisualElement root;
	private VisualElement center;

	private static readonly Color normalColor = new Color(1f, 1f, 1f, 1f);
	private static readonly Color decreaseColor = new Color(0.553f, 0f, 0.694f, 1f);
	private static readonly Color increaseColor = new Color(1f, 0.831f, 0f, 1f);
	private static readonly Color hitLifeColor = new Color(1f, 0, 0, 1);
	private static readonly Color poisonColor = new Color(0f, 0.773f, 0f, 1f);

	public Color NormalColor => normalColor;
	public Color DecreaseColor => decreaseColor;
	public Color IncreaseColor => increaseColor;
	public Color HitLifeColor => hitLifeColor;
	public Color PoisonColor => poisonColor;

	/// <summary>
	/// Mapped to concrete colors by ColorOf; any value it does not match falls back to the normal
	/// color.
	/// </summary>
	public enum TEXT_COLOR { NORMAL, DECREASE, INCREASE, HIT_LIFE, POISON }

	/// <summary>
	/// Adapts the presenter's host interface to the sound manager and the level display helper.
	/// </summary>
	private sealed class Services : UR.Game.Screens.GenericFXs.IGenericFXsHost
	{
		public void PlaySfx(string name) => SoundMng.Instance.PlaySFX(name);
		public string DisplayedLevel(int level) => BradaRio.ToDisplayedLevel(level);
	}

	// ----- host (built on first use) -----

	private void EnsureBuilt()
	{
		// Rebuilding only happens when the document, its root or the root's panel attachment is
		// missing, so repeated spawns reuse the same layer.
		if (doc != null && doc.rootVisualElement != null && root != null && root.panel != null) return;
		var host = NewUI.UITK.FindScreenHostDocument(doc);
		if (host == null) { root = null; return; } // sibling screen not open yet: retry next call
		if (doc == null)
		{
			doc = GetComponent<UIDocument>();
			if (doc == null) doc = gameObject.AddComponent<UIDocument>();
		}
		// Sharing the host's panel settings puts this document on the same panel scale, and the
		// sorting order of 1600 draws it above documents with lower orders.
		doc.panelSettings = host.panelSettings;
		doc.sortingOrder = 1600;
		root = doc.rootVisualElement;
		// Clearing drops anything left from an earlier build; tweens still running on those
		// elements then find no panel and stop writing styles.
		root.Clear();
		// Copying the host's style sheets is what lets the fx-* classes used below resolve to real
		// styles.
		for (int i = 0; i < host.rootVisualElement.styleSheets.count; i++)
			root.styleSheets.Add(host.rootVisualElement.styleSheets[i]);
		root.AddToClassList("fx-root");
		root.pickingMode = PickingMode.Ignore;
		center = NewUI.UITK.E("fx-center");
		center.pickingMode = PickingMode.Ignore;
		root.Add(center);
		if (root.panel == null) root = null; // panel not attached this frame: retry next call
	}

	// FX targets are screen pixels with a bottom-left origin; flip y and convert to panel points.
	private Vector2 PanelPos(Vector3 screen)
		=> RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(screen.x, Screen.height - screen.y));

	/// <summary>
	/// Example: TEXT_COLOR.POISON walks the chain past DECREASE, INCREASE and HIT_LIFE and returns
	/// the green poison color.
	/// </summary>
	private static Color ColorOf(TEXT_COLOR c)
		=> c == TEXT_COLOR.DECREASE ? decreaseColor
		: c == TEXT_COLOR.INCREASE ? increaseColor
		: c == TEXT_COLOR.HIT_LIFE ? hitLifeColor
		: c == TEXT_COLOR.POISON ? poisonColor
		: normalColor;

	/// <summary> Text fading while floating up or down</summary>
	public void SpawnFadingTextFromWorldPosition(string text, bool goUp, TEXT_COLOR textColor, Vector3 from, float fadeDuration, float scale = 1f, bool alternate = false)
	{
		// WorldToScreenPoint yields a Vector2 that widens to a Vector3 with z set to 0, the
		// screen-pixel form every spawner expects.
		SpawnFadingText(text, goUp, textColor, RectTransformUtility.WorldToScreenPoint(Camera.main, from), fadeDuration, scale, alternate);
	}

	public void SpawnFadingTextFromUICameraPosition(string text, bool goUp, TEXT_COLOR textColor, Vector3 from, float fadeDuration, float scale = 1f, bool alternate = false)
	{
		SpawnFadingText(text, goUp, textColor, RectTransformUtility.WorldToScreenPoint(CameraUI.Instance, from), fadeDuration, scale, alternate);
	}

	public void SpawnFadingTextFromElement(string text, bool goUp, TEXT_COLOR textColor, VisualElement anchor, float fadeDuration, float scale = 1f, bool alternate = false)
	{
		if (anchor == null || anchor.panel == null) return;
		var ui = anchor.panel.visualTree.worldBound;
		Vector2 c = anchor.worldBound.center;
		// Converts the element's panel-space center back to bottom-left screen pixels so PanelPos
		// can undo it. Example: panel and screen both 1920x1080, center (960, 200) becomes screen
		// (960, 880), and PanelPos flips it back to 200.
		Vector3 from = new Vector3(c.x / ui.width * Screen.width, Screen.height - (c.y / ui.height * Screen.height), 0);
		SpawnFadingText(text, goUp, textColor, from, fadeDuration, scale, alternate);
	}

	public void SpawnFadingText(string text, bool goUp, TEXT_COLOR textColor, Vector3 from, float fadeDuration, float scale = 1f, bool alternate = false)
	{
		// The presenter's travel offset is added to y in screen space, where a larger y is higher
		// on screen, before the panel flip.
		Vector3 to = from + new Vector3(0, UR.Game.Screens.GenericFXs.GenericFXsPresenter.Travel(goUp), 0);
		SpawnMovingText(text, textColor, from, to, fadeDuration, scale, alternate);
	}

	///<summary> Texto animado moviendose</summary>
	public void SpawnMovingTextFromWorldPosition(string text, TEXT_COLOR textColor, Vector3 from, Vector3 to, float fadeDuration, float scale = 1f, bool alternate = false)
	{
		SpawnMovingText(text, textColor, RectTransformUtility.WorldToScreenPoint(Camera.main, from), RectTransformUtility.WorldToScreenPoint(Camera.main, to), fadeDuration, scale, alternate);
	}

	public void SpawnMovingText(string text, TEXT_COLOR textColor, Vector3 from, Vector3 to, float fadeDuration, float scale = 1f, bool alternate = false)
	{
		// Without a built layer the text is silently dropped.
		EnsureBuilt();
		if (root == null) return;
		string classes = UR.Game.Screens.GenericFXs.GenericFXsPresenter.TextClasses(alternate);
		// Text the presenter flags as needing rich text goes through the rich-text builder at size
		// 15; anything else becomes a plain label with the same classes.
		VisualElement lbl = UR.Game.Screens.GenericFXs.GenericFXsPresenter.NeedsRichText(text)
			? NewUI.UITK.RichText(classes, text, 15)
			: NewUI.UITK.L(classes, text);
		lbl.pickingMode = PickingMode.Ignore;
		lbl.style.color = ColorOf(textColor);
		Vector2 pFrom = PanelPos(from), pTo = PanelPos(to);
		lbl.style.left = pFrom.x;
		lbl.style.top = pFrom.y;
		// The -50% translate centers the element on the target point instead of hanging it from
		// its top-left corner.
		lbl.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
		// Y scale starts at 0 so the label stays invisible until the pop-in tween below gives it
		// height.
		lbl.style.scale = new Scale(new Vector2(scale, 0));
		root.Add(lbl);

		// Over fadeDuration the label slides from start to end while opacity falls from 1 to 0,
		// and it is removed at the end.
		LeanTween.value(gameObject, v =>
		{
			if (lbl.panel == null) return;
			lbl.style.left = Mathf.Lerp(pFrom.x, pTo.x, v);
			lbl.style.top = Mathf.Lerp(pFrom.y, pTo.y, v);
			lbl.style.opacity = 1f - v;
		}, 0f, 1f, fadeDuration)
		.setOnComplete(() => lbl.RemoveFromHierarchy());

		// The pop runs separately from the fade: 0.15s growing to (2, 3) times scale, then 0.15s
		// easing back to scale, 0.3s in total regardless of fadeDuration.
		const float scaleInDuration = 0.15f;
		LeanTween.value(gameObject, v =>
		{
			if (lbl.panel != null) lbl.style.scale = new Scale(new Vector2(v * 2f, v * 3f) * scale);
		}, 0f, 1f, scaleInDuration).setOnComplete(() =>
		{
			LeanTween.value(this.gameObject, v =>
			{
				if (lbl.panel != null) lbl.style.scale = new Scale(Vector2.Lerp(new Vector2(2f, 3f) * scale, Vector2.one * scale, v));
			}, 0f, 1f, scaleInDuration);
		});
	}

	// ----- spawners -----

	public void SpawnSlashFromWorldPosition(Vector3 pos, float fadeDuration, float scale = 1f)
		=> SpawnSlash(RectTransformUtility.WorldToScreenPoint(Camera.main, pos), fadeDuration, scale);

	public void SpawnSlash(Vector3 pos, float fadeDuration, float scale = 1f)
	{
		EnsureBuilt();
		if (root == null) return;
		VisualElement el = NewUI.UITK.E("fx-slash");
		el.pickingMode = PickingMode.Ignore;
		// The sprite is loaded on every spawn; if it is missing, the element keeps only its class
		// styling.
		var sprite = Resources.Load<Sprite>("UITK/FXSlash");
		if (sprite != null) el.style.backgroundImage = new StyleBackground(sprite);
		Vector2 pp = PanelPos(pos);
		el.style.left = pp.x;
		el.style.top = pp.y;
		el.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
		el.style.scale = new Scale(new Vector2(0, 1) * scale);
		root.Add(el);

		// The slash timeline splits fadeDuration into tenths: one to stretch x from 0 to 1, five
		// held, four to fade while growing to 1.5. Example: fadeDuration 1 gives 0.1s, 0.5s and
		// 0.4s.
		float frag = fadeDuration / 10f;
		LeanTween.value(gameObject, v =>
		{
			if (el.panel != null) el.style.scale = new Scale(new Vector2(v, 1) * scale);
		}, 0f, 1f, frag).setOnComplete(() =>
		{
			LeanTween.delayedCall(frag * 5, () =>
			{
				LeanTween.value(this.gameObject, v =>
				{
					if (el.panel == null) return;
					el.style.opacity = 1f - v;
					float s = Mathf.Lerp(1f, 1.5f, v) * scale;
					el.style.scale = new Scale(new Vector2(s, s));
				}, 0f, 1f, frag * 4).setOnComplete(() => el.RemoveFromHierarchy());
			});
		});
	}

	public void SpawnImageFromUICameraPosition(Sprite sprite, Vector3 from, Vector3 to, float fadeDuration, float startScale = 1f, float endScale = 1f, System.Action cb = null)
		=> SpawnImage(sprite, RectTransformUtility.WorldToScreenPoint(CameraUI.Instance, from), RectTransformUtility.WorldToScreenPoint(CameraUI.Instance, to), fadeDuration, startScale, endScale, cb);

	public void SpawnImageFromWorldPosition(Sprite sprite, Vector3 from, Vector3 to, float fadeDuration, float startScale = 1f, float endScale = 1f, System.Action cb = null)
		=> SpawnImage(sprite, RectTransformUtility.WorldToScreenPoint(Camera.main, from), RectTransformUtility.WorldToScreenPoint(Camera.main, to), fadeDuration, startScale, endScale, cb);

	public void SpawnImageFromCameraPosition(Camera camera, Sprite sprite, Vector3 from, Vector3 to, float fadeDuration, float startScale = 1f, float endScale = 1f, System.Action cb = null)
		=> SpawnImage(sprite, RectTransformUtility.WorldToScreenPoint(camera, from), RectTransformUtility.WorldToScreenPoint(camera, to), fadeDuration, startScale, endScale, cb);

	public void SpawnImage(Sprite sprite, Vector3 from, Vector3 to, float fadeDuration, float startScale = 1f, float endScale = 1f, System.Action cb = null)
	{
		EnsureBuilt();
		// The callback still runs when nothing can be drawn, so callers that chain on it keep
		// going.
		if (root == null) { cb?.Invoke(); return; }
		VisualElement el = NewUI.UITK.E("fx-img");
		el.pickingMode = PickingMode.Ignore;
		if (sprite != null) el.style.backgroundImage = new StyleBackground(sprite);
		Vector2 pFrom = PanelPos(from), pTo = PanelPos(to);
		el.style.left = pFrom.x;
		el.style.top = pFrom.y;
		el.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
		el.style.scale = new Scale(Vector2.zero);
		root.Add(el);

		// Movement spans the full duration with an ease-in, so the image accelerates toward its
		// target.
		LeanTween.value(gameObject, v =>
		{
			if (el.panel == null) return;
			el.style.left = Mathf.Lerp(pFrom.x, pTo.x, v);
			el.style.top = Mathf.Lerp(pFrom.y, pTo.y, v);
		}, 0f, 1f, fadeDuration).setEase(LeanTweenType.easeInCubic);

		// Scale runs on its own timeline of quarter, half and quarter: grow to startScale with
		// overshoot, hold, then lerp to endScale. Example: fadeDuration 2 gives 0.5s, 1s and 0.5s,
		// ending with movement, then removal and the callback.
		LeanTween.value(gameObject, v =>
		{
			if (el.panel != null) el.style.scale = new Scale(Vector2.one * v * startScale);
		}, 0f, 1f, fadeDuration / 4f).setEase(LeanTweenType.easeOutBack).setOnComplete(() =>
		{
			LeanTween.delayedCall(fadeDuration / 2f, () =>
			{
				LeanTween.value(gameObject, v =>
				{
					if (el.panel != null) el.style.scale = new Scale(Vector2.one * Mathf.Lerp(startScale, endScale, v));
				}, 0f, 1f, fadeDuration / 4f).setEase(LeanTweenType.easeInCubic).setOnComplete(() =>
				{
					el.RemoveFromHierarchy();
					cb?.Invoke();
				});
			});
		});
	}

	public void SpawnParticlesFromUICameraPosition(Vector3 pos, float scale = 1f, System.Action cb = null)
		=> SpawnParticles(RectTransformUtility.WorldToScreenPoint(CameraUI.Instance, pos), scale, cb);

	public void SpawnParticlesFromWorldPosition(Vector3 pos, float scale = 1f, System.Action cb = null)
		=> SpawnParticles(RectTransformUtility.WorldToScreenPoint(Camera.main, pos), scale, cb);

	public void SpawnParticlesFromCameraPosition(Camera camera, Vector3 pos, float scale = 1f, System.Action cb = null)
		=> SpawnParticles(RectTransformUtility.WorldToScreenPoint(camera, pos), scale, cb);

	public void SpawnParticles(Vector3 from, float scale = 1f, System.Action cb = null)
	{
		EnsureBuilt();
		if (root == null) { cb?.Invoke(); return; }
		Vector2 at = PanelPos(from);
		// Ten particles spread up to 60 pixels times scale over 0.5s.
		Burst(at, 10, 60f * scale, 0.5f);
		// The callback is timed to match the 0.5s burst length rather than the removal of
		// particles.
		LeanTween.delayedCall(0.5f, () => cb?.Invoke());
	}

	/// <summary>Urban Clintz celebration: a quick coin burst at a panel position (screen center by default).</summary>
	public void ShowClintzWon(float intensity = 1f, Vector2? at = null)
	{
		EnsureBuilt();
		if (root == null) return;
		// Without an explicit point the burst sits horizontally centered, 42% of the way down the
		// root.
		Vector2 p = at ?? new Vector2(root.resolvedStyle.width * 0.5f, root.resolvedStyle.height * 0.42f);
		// Example: intensity 2 gives 52 coins, a 520 radius and a size of 34 x 1.4 = 47.6, because
		// size growth is capped at intensity 1.4.
		CoinBurst(p, Mathf.RoundToInt(26f * intensity), 260f * intensity, 1.5f, 34f * Mathf.Min(intensity, 1.4f));
	}

	public void SpawnClintzBurstFromUICameraPosition(Vector3 pos, float intensity = 1f)
	{
		EnsureBuilt();
		if (root == null) return;
		// The UI-camera position is converted to a panel point here, since ShowClintzWon expects
		// panel coordinates.
		ShowClintzWon(intensity, RectTransformUtility.WorldToScreenPoint(CameraUI.Instance, pos) is var screen ? PanelPos(screen) : (Vector2?)null);
	}

	/// <summary>Urban Clintz coin rain: coins pop out of the point, arc out with gravity, fall off screen.</summary>
	private void CoinBurst(Vector2 at, int count, float radius, float duration, float size)
	{
		// One currency sprite is fetched for the whole burst and shared by every coin.
		var coin = NewUI.UITK.CurrencySprite(NewUI.UITK.Currency.Clintz);
		for (int k = 0; k < count; k++)
		{
			VisualElement c = NewUI.UITK.E("fx-coin");
			c.pickingMode = PickingMode.Ignore;
			if (coin != null) c.style.backgroundImage = new StyleBackground(coin);
			// Each coin's size is jittered between 70% and 115% of the requested size.
			float s = size * Random.Range(0.7f, 1.15f);
			c.style.width = c.style.height = s;
			c.style.left = at.x;
			c.style.top = at.y;
			root.Add(c);

			float a = Random.Range(0f, Mathf.PI * 2f);
			float d = radius * Random.Range(0.35f, 1f);          // horizontal spread
			float up = radius * Random.Range(0.35f, 0.9f);        // initial pop height
			float fall = radius * Random.Range(1.1f, 1.9f);       // gravity drop
			float spin = Random.Range(-540f, 540f);
			LeanTween.value(gameObject, v =>
			{
				if (c.panel == null) return;
				c.style.left = at.x + Mathf.Cos(a) * d * v;
				// Vertical path: an eased rise of up pixels minus a quadratic drop of fall pixels.
				// Since fall is at least 1.1 x radius and up at most 0.9 x radius, each coin ends
				// at least 0.2 x radius below the start.
				c.style.top = at.y - up * Mathf.Sin(v * Mathf.PI * 0.5f) + fall * v * v;
				c.style.rotate = new Rotate(new Angle(spin * v));
				// Coins stay opaque for the first 70% of the tween, then InverseLerp ramps opacity
				// from 1 at v = 0.7 to 0 at v = 1.
				c.style.opacity = v < 0.7f ? 1f : Mathf.InverseLerp(1f, 0.7f, v);
			}, 0f, 1f, duration)
			.setOnComplete(() => c.RemoveFromHierarchy());
		}
	}

	private void Burst(Vector2 at, int count, float radius, float duration)
	{
		for (int i = 0; i < count; i++)
		{
			VisualElement p = NewUI.UITK.E("fx-particle");
			p.pickingMode = PickingMode.Ignore;
			p.style.left = at.x;
			p.style.top = at.y;
			root.Add(p);
			float a = Random.Range(0f, Mathf.PI * 2f);
			float d = radius * Random.Range(0.5f, 1f);
			// Destinations land in a random direction at 50% to 100% of the radius from the
			// origin.
			Vector2 dest = at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * d;
			LeanTween.value(gameObject, v =>
			{
				if (p.panel == null) return;
				p.style.left = Mathf.Lerp(at.x, dest.x, v);
				p.style.top = Mathf.Lerp(at.y, dest.y, v);
				p.style.opacity = 1f - v;
			}, 0f, 1f, duration).setEase(LeanTweenType.easeOutCubic).setOnComplete(() => p.RemoveFromHierarchy());
		}
	}

	/// <summary>
	/// Works on a GameObject's transform scale, not on UI Toolkit elements.
	/// </summary>
	public void BounceGameObject(GameObject go, Vector3 baseScale, float magnitude, float duration)
	{
		float durationFragment = duration / 10f;
		// Cancelling first stops earlier tweens on the object from fighting this bounce. Timing in
		// tenths: five up to magnitude, four down to 0.9, one elastic settle to baseScale.
		LeanTween.cancel(go);
		LeanTween.scale(go, baseScale * magnitude, durationFragment * 5).setEase(LeanTweenType.easeOutExpo).setOnComplete(() =>
		{
			LeanTween.scale(go, baseScale * .9f, durationFragment * 4).setEase(LeanTweenType.easeInExpo).setOnComplete(() =>
			{
				LeanTween.scale(go, baseScale, durationFragment * 1).setEase(LeanTweenType.easeOutElastic);
			});
		});
	}

	/// <summary>
	/// Requires a built layer, since the group goes into the center container; the main label
	/// starts empty for callers to fill.
	/// </summary>
	private VisualElement CenterGroup(out Label labelTop, out Label labelMain, string topText)
	{
		VisualElement g = NewUI.UITK.E("fx-center-group");
		g.pickingMode = PickingMode.Ignore;
		labelTop = NewUI.UITK.L("fx-center-label komik", topText);
		labelMain = NewUI.UITK.L("fx-center-main komik", "");
		g.Add(labelTop);
		g.Add(labelMain);
		center.Add(g);
		return g;
	}

	/// <summary>
	/// LerpUnclamped lets an overshooting ease such as easeOutBack push the scale past the target
	/// instead of clamping it.
	/// </summary>
	private void ScaleGroup(VisualElement g, float from, float to, float duration, System.Action done = null, LeanTweenType ease = LeanTweenType.linear)
	{
		LeanTween.value(gameObject, v =>
		{
			if (g.panel != null) g.style.scale = new Scale(Vector2.one * Mathf.LerpUnclamped(from, to, v));
		}, 0f, 1f, duration).setEase(ease).setOnComplete(() => done?.Invoke());
	}

	public void ShowLevelUpAnim(int fromLevel, int toLevel, System.Action onAnimationComplete)
	{
		EnsureBuilt();
		if (root == null) { onAnimationComplete?.Invoke(); return; }

		// The presenter supplies the title key, the before and after texts, the sound name and the
		// scale-in and hold durations.
		var a = Presenter.LevelUp(fromLevel, toLevel);
		Burst(new Vector2(root.resolvedStyle.width / 2f, root.resolvedStyle.height / 2f), 16, 160f, 1f);
		VisualElement g = CenterGroup(out var top, out var main, T._(a.TitleKey));
		main.text = a.From;
		Presenter.Play(a.Sfx);
		// Sequence: scale in, hold, swap to the new text with a 0.33s pop, wait 1s, then fade and
		// zoom to 6x over 0.33s before removal and the callback.
		ScaleGroup(g, 0f, 1f, a.ScaleIn, () =>
		{
			LeanTween.delayedCall(a.Hold, () =>
			{
				main.text = a.To;
				main.style.scale = new Scale(Vector2.zero);
				LeanTween.value(gameObject, v =>
				{
					if (main.panel != null) main.style.scale = new Scale(Vector2.one * v);
				}, 0f, 1f, 0.33f).setEase(LeanTweenType.easeOutBack);

				LeanTween.delayedCall(1f, () =>
				{
					LeanTween.value(gameObject, v =>
					{
						if (g.panel != null) g.style.opacity = 1f - v;
					}, 0f, 1f, 0.33f);

					ScaleGroup(g, 1f, 6f, 0.33f, () =>
					{
						g.RemoveFromHierarchy();
						onAnimationComplete?.Invoke();
					});
				});
			});
		}, LeanTweenType.easeOutBack);
	}

	public void ShowUrbanniversaryAnim(System.Action onAnimationComplete)
	{
		EnsureBuilt();
		if (root == null) { onAnimationComplete?.Invoke(); return; }

		// Unlike level-up, the burst fires after the scale-in, and the fade and zoom use the
		// presenter's ScaleOut duration.
		var a = Presenter.Urbanniversary();
		VisualElement g = CenterGroup(out var top, out var main, a.TitleKey);
		main.text = T._(a.From);
		Presenter.Play(a.Sfx);
		ScaleGroup(g, 0f, 1f, a.ScaleIn, () =>
		{
			Burst(new Vector2(root.resolvedStyle.width / 2f, root.resolvedStyle.height / 2f), 16, 160f, 1f);
			LeanTween.delayedCall(a.Hold, () =>
			{
				LeanTween.value(gameObject, v =>
				{
					if (g.panel != null) g.style.opacity = 1f - v;
				}, 0f, 1f, a.ScaleOut);

				ScaleGroup(g, 1f, 6f, a.ScaleOut, () =>
				{
					g.RemoveFromHierarchy();
					onAnimationComplete?.Invoke();
				});
			});
		}, LeanTweenType.easeOutBack);
	}

	public void ShowGradeUpAnim(string oldGrade, string newGrade, System.Action onAnimationComplete)
	{
		EnsureBuilt();
		if (root == null) { onAnimationComplete?.Invoke(); return; }

		// Follows the same sequence as the level-up animation, with grade strings in place of
		// level texts.
		var a = Presenter.GradeUp(oldGrade, newGrade);
		Burst(new Vector2(root.resolvedStyle.width / 2f, root.resolvedStyle.height / 2f), 16, 160f, 1f);
		VisualElement g = CenterGroup(out var top, out var main, T._(a.TitleKey));
		main.text = a.From;
		Presenter.Play(a.Sfx);
		ScaleGroup(g, 0f, 1f, a.ScaleIn, () =>
		{
			LeanTween.delayedCall(a.Hold, () =>
			{
				main.text = a.To;
				main.style.scale = new Scale(Vector2.zero);
				LeanTween.value(gameObject, v =>
				{
					if (main.panel != null) main.style.scale = new Scale(Vector2.one * v);
				}, 0f, 1f, 0.33f).setEase(LeanTweenType.easeOutBack);

				LeanTween.delayedCall(1f, () =>
				{
					LeanTween.value(gameObject, v =>
					{
						if (g.panel != null) g.style.opacity = 1f - v;
					}, 0f, 1f, 0.33f);

					ScaleGroup(g, 1f, 6f, 0.33f, () =>
					{
						g.RemoveFromHierarchy();
						onAnimationComplete?.Invoke();
					});
				});
			});
		}, LeanTweenType.easeOutBack);
	}

	public void ShowRankUpAnim(int fromRank, int toRank, System.Action onAnimationComplete)
	{
		EnsureBuilt();
		if (root == null) { onAnimationComplete?.Invoke(); return; }

		// Builds its own group of an image and a label instead of using CenterGroup, because the
		// rank shows an emblem.
		VisualElement g = NewUI.UITK.E("fx-center-group");
		g.pickingMode = PickingMode.Ignore;
		var img = NewUI.UITK.E("fx-rank-img");
		var lbl = NewUI.UITK.L("fx-center-label komik", ModesConfig.GetEFCLeagueName(fromRank));
		g.Add(img);
		g.Add(lbl);
		center.Add(g);

		// Rank sprites load by rank number; a missing sprite leaves the previous image in place
		// while the name still updates.
		System.Action<int> setRank = r =>
		{
			var sprite = Resources.Load<Sprite>("EFC/Leagues/" + r);
			if (sprite != null) img.style.backgroundImage = new StyleBackground(sprite);
			lbl.text = ModesConfig.GetEFCLeagueName(r);
		};

		setRank(fromRank);
		Presenter.Play("player_levelup");
		ScaleGroup(g, 0f, 1f, 0.15f, null, LeanTweenType.linear);

		// Timeline: 0.15s scale-in, fade and zoom at 1.15s, a 0.25s gap, swap to the new rank,
		// scale in again, then fade out 1.15s later. That totals about 3.05s before the callback.
		LeanTween.delayedCall(0.25f + 0.9f, () =>
		{
			// group fade + zoom out
			LeanTween.value(gameObject, v =>
			{
				if (g.panel != null) g.style.opacity = 1f - v;
			}, 0f, 1f, 0.25f);
			ScaleGroup(g, 1f, 6f, 0.25f, () =>
			{
				LeanTween.delayedCall(0.25f, () =>
				{
					setRank(toRank);
					// Opacity must be restored because the earlier fade left the group fully
					// transparent.
					g.style.opacity = 1f;
					ScaleGroup(g, 0f, 1f, 0.15f, null, LeanTweenType.linear);

					LeanTween.delayedCall(0.15f + 1f, () =>
					{
						LeanTween.value(gameObject, v =>
						{
							if (g.panel != null) g.style.opacity = 1f - v;
						}, 0f, 1f, 0.25f).setOnComplete(() =>
						{
							g.RemoveFromHierarchy();
							onAnimationComplete?.Invoke();
						});
					});
				});
			});
		});
	}

	public void ShowConfettisParticles()
	{
		EnsureBuilt();
		if (root == null) return;
		Presenter.Play("player_levelup");
		ConfettiRain();
	}

	private void ConfettiRain(int attempt = 0)
	{
		float w = root.resolvedStyle.width, h = root.resolvedStyle.height;
		// Layout pass has not run yet (common on first show): reading width here would
		// NaN the left/top of every confetti and silently drop the piece, so just retry
		// on the next layout tick instead of spawning broken elements.
		if (float.IsNaN(w) || float.IsNaN(h) || w <= 0f)
		{
			// At 16ms per attempt, 30 retries give layout about half a second; after that the
			// confetti is skipped silently.
			if (attempt >= 30) return;
			// The guard covers a layer that was reset to null between scheduling and execution.
			root.schedule.Execute(() => { if (root != null) ConfettiRain(attempt + 1); })
				.ExecuteLater(16);
			return;
		}
		const int particles = 70;

		for (int i = 0; i < particles; i++)
		{
			// Pieces cycle through six classes, c0 to c5, so the same styles repeat every six
			// pieces.
			VisualElement p = NewUI.UITK.E("fx-confetti c" + (i % 6));
			p.pickingMode = PickingMode.Ignore;
			float x0 = Random.Range(0f, w);
			float sway = Random.Range(-60f, 60f);             // horizontal drift
			float spin = Random.Range(-540f, 540f);            // tumble
			// Pieces start 20 to 80 pixels above the top edge and fall to 40 pixels below the
			// bottom.
			float y0 = -Random.Range(20f, 80f);
			p.style.left = x0;
			p.style.top = y0;
			root.Add(p);

			LeanTween.value(gameObject, v =>
			{
				if (p.panel == null) return;
				p.style.left = x0 + sway * Mathf.Sin(v * Mathf.PI * 2f);
				p.style.top = Mathf.Lerp(y0, h + 40f, v);
				p.style.rotate = new Rotate(new Angle(spin * v));
				// Opacity holds at 1 until v = 0.85, then falls linearly to 0 at v = 1.
				p.style.opacity = v < 0.85f ? 1f : (1f - v) / 0.15f;
			}, 0f, 1f, Random.Range(1.8f, 2.8f))
			.setDelay(Random.Range(0f, 0.4f))
			.setEase(LeanTweenType.easeInSine)
			.setOnComplete(() => p.RemoveFromHierarchy());
		}
	}
}
