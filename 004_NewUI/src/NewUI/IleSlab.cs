/*
 * Attaches a slab model under a card transform, with a text label and a fade. Sync finds the child
 * by node name or instantiates it from a resource prefab. It also shows or hides the child and
 * copies the card's layer to it. SetLabel and SetFade then change the label text and the opacity
 * on the instance that Sync returns. The prefab and the per-scene permission are cached in static
 * fields that every instance shares.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using TMPro;

namespace NewUI
{
	public class IleSlab : MonoBehaviour
	{
		public const string NodeName = "IleSlab";
		private const string ResourcePath = "IleSlab";
		private const float SlabCardWidth = 0.071f;
		private const float SlabWidth = 0.09005f;
		private const float SlabHeight = 0.13805f;
		private const float CardOffsetY = 0.0125f;
		public const float CardArtWidth = 10.0848f;
		private const float CardArtHeight = 14.1522f;
		public const float WidthRatio = 1.2683098f;
		public const float HeightRatio = 1.3855475f;
		public const float CenterOffsetInArtWidths = 0.17605634f;

		private const float LabelCenterY = 0.052f;
		private const float LabelFrontZ = 0.0004f;
		private const float Mm = 0.001f;

		private static readonly Color BrandInk = new Color32(79, 88, 99, 255);
		private static readonly Color NameInk = new Color32(11, 12, 16, 255);

		[SerializeField]
		private Renderer[] renderers;
		private MaterialPropertyBlock block;

		private static GameObject prefab;
		private static bool prefabMissing;
		private static bool allowed;
		private static bool allowedKnown;
		private static bool sceneHooked;

		private TextMeshPro brandText;
		private TextMeshPro serialText;
		private TextMeshPro nameText;
		private string labelName;
		private int labelSerial = int.MinValue;
		private float fade = 1f;

		/// <summary>
		/// The slab scale that fits a card slot is the smaller of two ratios. Width gives 0.071 /
		/// 0.09005 ≈ 0.788, and height gives 1 / 1.3855475 ≈ 0.722, so height limits the result to
		/// ≈ 0.722.
		/// </summary>
		public static float FitInCardSlot
		{
			get
			{
				return Mathf.Min(
					SlabCardWidth / SlabWidth,
					1f / HeightRatio);
			}
		}

		public static bool IsIle(string state)
		{
			return state == "i";
		}

		/// <summary>
		/// The result is cached until the active scene changes. The handler is added only once, and
		/// on each scene change it clears the flag so the scene name is read again.
		/// </summary>
		public static bool AllowedInActiveScene
		{
			get
			{
				if (!allowedKnown)
				{
					if (!sceneHooked)
					{
						SceneManager.activeSceneChanged += delegate (Scene _, Scene __) { allowedKnown = false; };
						sceneHooked = true;
					}

					string name = SceneManager.GetActiveScene().name;
					allowed = name != "Fight" && name != "Rift";
					allowedKnown = true;
				}
				return allowed;
			}
		}

		public static bool Available
		{
			get
			{
				// The load is tried only once while the prefab is missing. If Available finds it
				// missing first, Create later returns null without logging a warning.
				if (prefab == null && !prefabMissing)
				{
					prefab = Resources.Load<GameObject>(ResourcePath);
					prefabMissing = prefab == null;
				}
				return prefab != null;
			}
		}

		public void Bind(Renderer[] r)
		{
			renderers = r;
		}

		public static IleSlab Sync(Transform cardPrefab, bool show)
		{
			// A hidden or disallowed slab is only deactivated, never destroyed. Any null return
			// means the caller has no slab to label or fade.
			if (cardPrefab == null)
			{
				return null;
			}

			// Reuse depends on Create naming the instance NodeName. A child with that name but no
			// IleSlab component leads to a second instance being created.
			Transform found = cardPrefab.Find(NodeName);
			IleSlab slab = found != null ? found.GetComponent<IleSlab>() : null;

			if (!show || !AllowedInActiveScene)
			{
				if (slab != null && slab.gameObject.activeSelf)
				{
					slab.gameObject.SetActive(false);
				}
				return null;
			}

			if (slab == null)
			{
				slab = Create(cardPrefab);
				if (slab == null)
				{
					return null;
				}
			}

			if (!slab.gameObject.activeSelf)
			{
				slab.gameObject.SetActive(true);
			}

			int layer = cardPrefab.gameObject.layer;
			if (slab.gameObject.layer != layer)
			{
				slab.SetLayer(layer);
			}

			return slab;
		}

		private static IleSlab Create(Transform cardPrefab)
		{
			if (prefabMissing)
			{
				return null;
			}

			if (prefab == null)
			{
				prefab = Resources.Load<GameObject>(ResourcePath);
			}

			if (prefab == null)
			{
				prefabMissing = true;
				Debug.LogWarning("IleSlab: Resources/IleSlab missing, run Tools > Slab Grading > Build ILE Slab.");
				return null;
			}

			GameObject go = Instantiate(prefab, cardPrefab, false);
			go.name = NodeName;

			// The scale maps the slab's card width onto the card art width: 10.0848 / 0.071 ≈
			// 142.04. The Y offset is scaled by the same amount, 0.0125 × 142.04 ≈ 1.776, because
			// position is set in the card's own space.
			float s = CardArtWidth / SlabCardWidth;
			go.transform.localScale = Vector3.one * s;
			go.transform.localRotation = Quaternion.Euler(
					0f, 180f, 0f);
			go.transform.localPosition = new Vector3(0f, CardOffsetY * s, 0f);

			// The label must exist before ApplyFade so that the text alpha matches the initial
			// fade.
			IleSlab slab = go.GetComponent<IleSlab>();
			slab.BuildLabel();
			slab.SetLayer(cardPrefab.gameObject.layer);
			slab.ApplyFade();
			return slab;
		}

		private void SetLayer(int layer)
		{
			// The true argument also reaches inactive children, so parts that are hidden now get
			// the right layer too.
			Transform[] parts = GetComponentsInChildren<Transform>(true);
			for (int i = 0; i < parts.Length; i++)
			{
				parts[i].gameObject.layer = layer;
			}
		}

		public void SetFade(float value)
		{
			fade = Mathf.Clamp01(value);
			ApplyFade();
		}

		private void BuildLabel()
		{
			// Returning here when the name text already exists keeps repeated calls from creating
			// a second set of label text.
			if (nameText != null)
			{
				return;
			}

			GameObject holder = new GameObject("LabelText");
			Transform label = holder.transform;
			label.SetParent(transform, false);
			label.localPosition = new Vector3(0f, LabelCenterY, LabelFrontZ);
			label.localRotation = Quaternion.Euler(0f, 180f, 0f);
			// Every text size and position below is in thousandths of a slab unit. For example,
			// the 68 × 7.5 name box becomes 0.068 × 0.0075.
			label.localScale = Vector3.one * Mm;

			TMP_FontAsset font = Resources.Load<TMP_FontAsset>("Fonts/Montserrat");

			brandText = Line(label, "Brand", font, FontStyles.Normal, BrandInk,
				new Vector2(-9f, 4.6f), new Vector2(50f, 4.4f), 22f, 34f, TextAlignmentOptions.MidlineLeft);
			brandText.text = "DALRARIX · ILE";
			serialText = Line(label, "Serial", font, FontStyles.Bold, NameInk,
				new Vector2(25.5f, 4.6f), new Vector2(20f, 4.4f), 22f, 36f, TextAlignmentOptions.MidlineRight);
			nameText = Line(label, "Name", font, FontStyles.Bold, NameInk,
				new Vector2(0f, -2.2f), new Vector2(68f, 7.5f), 25f, 56f, TextAlignmentOptions.MidlineLeft);
		}

		private static TextMeshPro Line(Transform parent, string name, TMP_FontAsset font, FontStyles style,
			Color color, Vector2 center, Vector2 size, float minSize, float maxSize, TextAlignmentOptions align)
		{
			GameObject go = new GameObject(name, typeof(RectTransform));
			go.transform.SetParent(parent, false);

			TextMeshPro tmp = go.AddComponent<TextMeshPro>();
			// When the font does not load, TextMeshPro keeps its default font.
			if (font != null)
			{
				tmp.font = font;
			}
			tmp.fontStyle = style;
			tmp.color = color;
			tmp.alignment = align;
			tmp.enableWordWrapping = false;
			tmp.overflowMode = TextOverflowModes.Ellipsis;
			tmp.enableAutoSizing = true;
			tmp.fontSizeMin = minSize;
			tmp.fontSizeMax = maxSize;
			tmp.rectTransform.sizeDelta = size;
			tmp.rectTransform.anchoredPosition = center;

			MeshRenderer meshRenderer = tmp.GetComponent<MeshRenderer>();
			meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
			meshRenderer.receiveShadows = false;
			return tmp;
		}

		public void SetLabel(string cardName, int serial)
		{
			if (nameText == null)
			{
				BuildLabel();
			}

			// The labelSerial start value of int.MinValue makes the first call with any other
			// serial pass this check. A serial of zero or less shows a blank space instead of a
			// number.
			if (cardName == labelName && serial == labelSerial)
			{
				return;
			}

			labelName = cardName;
			labelSerial = serial;
			nameText.text = string.IsNullOrEmpty(cardName) ? " " : cardName.ToUpperInvariant();
			serialText.text = serial > 0 ? "#" + serial : " ";
		}

		private void ApplyFade()
		{
			TextMeshPro[] lines = { brandText, serialText, nameText };
			for (int i = 0; i < lines.Length; i++)
			{
				if (lines[i] != null)
				{
					lines[i].alpha = fade;
				}
			}

			if (renderers == null)
			{
				return;
			}

			if (block == null)
			{
				block = new MaterialPropertyBlock();
			}

			// A fade of 0.001 or lower disables the renderers entirely rather than drawing them
			// transparent.
			bool visible = fade > 0.001f;
			for (int i = 0; i < renderers.Length; i++)
			{
				Renderer rend = renderers[i];
				if (rend == null)
				{
					continue;
				}
				rend.enabled = visible;
				// Each renderer's current block is read back before _Fade is written, so other
				// properties already set on the renderer stay in place.
				rend.GetPropertyBlock(block);
				block.SetFloat("_Fade", fade);
				rend.SetPropertyBlock(block);
			}
		}
	}
}
