/*
 * Builds the rift map overlay out of UI Toolkit elements: a top bar with weather, a progress gauge
 * and navigation buttons; a detail card for the selected station; and a legend popup behind a
 * scrim. The three Build methods attach their parts to mapOverlay, so it must exist before they
 * run. They also store the labels and containers they create in fields. SelectNode and
 * OnMapBackgroundClick later fill or clear those fields. Rails are drawn in two ways: as Painter2D
 * strokes, and as a hand-built textured strip mesh. Both use the same cubic curve, whose two
 * control points share the rail's middle x. The static buffers s_nPts/s_nRun are filled by
 * PaintWire and then read by PointAtRun.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
namespace NewUI
{
	public partial class RiftHUDUITKView : MonoBehaviour, IRiftHUDUITKViewCompositionHost, IRiftHud
	{
		/// <summary>
		/// The weather, progress and badge fields start empty or hidden and are filled later. Each
		/// click reads boundMap when it fires rather than when the button is built, so a map bound
		/// later still works and a null map makes the click do nothing.
		/// </summary>
		private void BuildCheminTop()
		{
			this.cheminTop = UITK.E("rchemin-top", Array.Empty<VisualElement>());
			VisualElement top = this.cheminTop;
			VisualElement weather = UITK.E("rchemin-weather", Array.Empty<VisualElement>());
			VisualElement cond = UITK.E("rchemin-cond", Array.Empty<VisualElement>());
			cond.Add(UITK.E("rchemin-cond-dot", Array.Empty<VisualElement>()));
			this.weatherName = UITK.L("rchemin-cond-lbl", "");
			cond.Add(this.weatherName);
			weather.Add(cond);
			this.weatherDesc = UITK.L("rchemin-weather-desc", "");
			weather.Add(this.weatherDesc);
			top.Add(weather);
			VisualElement progWrap = UITK.E("rchemin-progwrap", Array.Empty<VisualElement>());
			VisualElement progLabel = UITK.E("rchemin-proglbl", Array.Empty<VisualElement>());
			progLabel.Add(UITK.L("rchemin-prog-title", T._("Immersion into the Void")));
			this.progCount = UITK.L("rchemin-prog-count", "");
			progLabel.Add(this.progCount);
			progWrap.Add(progLabel);
			VisualElement progRow = UITK.E("rchemin-progrow", Array.Empty<VisualElement>());
			progRow.Add(UITK.L("rchemin-xp", T._("xp")));
			VisualElement prog = UITK.E("rchemin-prog", Array.Empty<VisualElement>());
			UITK.OnClick(prog, delegate
			{
				RiftMapUI map = this.boundMap;
				if (map != null)
				{
					map.OnSkillGaugeTooltip();
				}
			});
			this.progFill = UITK.E("rchemin-prog-fill", Array.Empty<VisualElement>());
			prog.Add(this.progFill);
			this.mapLevelUp = UITK.L("rchemin-levelup", T._("LEVEL UP!"));
			// The level-up label sits inside the gauge and stays hidden until other code shows it.
			this.mapLevelUp.style.display = DisplayStyle.None;
			prog.Add(this.mapLevelUp);
			progRow.Add(prog);
			progWrap.Add(progRow);
			top.Add(progWrap);
			VisualElement nav = UITK.E("rchemin-nav", Array.Empty<VisualElement>());
			// Skills and Objectives get their badge element and label through out parameters into
			// fields. The legend and exit buttons below are built inline and have no badge.
			nav.Add(this.BuildNavBtn("\uf05b", T._("Skills"), out this.navSkillBadge, out this.navSkillBadgeLbl, delegate()
			{
				RiftMapUI map = this.boundMap;
				if (map != null)
				{
					map.OnSkillz();
				}
			}));
			nav.Add(this.BuildNavBtn("\uf140", T._("Objectives"), out this.navObjBadge, out this.navObjBadgeLbl, delegate()
			{
				RiftMapUI map = this.boundMap;
				if (map != null)
				{
					map.OnObjectives();
				}
			}));
			Label legendBtn = UITK.Btn("rchemin-navbtn", "", delegate()
			{
				this.ToggleMapLegend();
			});
			legendBtn.Add(UITK.L("rchemin-navsym fas", "\uf03a"));
			legendBtn.Add(UITK.L("rchemin-navtxt", T._("Legend")));
			nav.Add(legendBtn);
			Label exitBtn = UITK.Btn("rchemin-navbtn", "", delegate()
			{
				// Exit goes through the dialogs singleton and is silently ignored when no instance
				// exists.
				RiftDialogsUITKView dialogs = RiftDialogsUITKView.Instance;
				if (dialogs == null)
				{
					return;
				}
				dialogs.ShowExitRift();
			});
			exitBtn.Add(UITK.L("rchemin-navsym fas", "\uf2f5"));
			exitBtn.Add(UITK.L("rchemin-navtxt", T._("Exit")));
			nav.Add(exitBtn);
			top.Add(nav);
			this.mapOverlay.Add(top);
		}

		/// <summary>
		/// Returns a nav button with a symbol, a caption and a hidden badge. The caller keeps the
		/// badge and its label so a count can be shown later by setting the label text and
		/// switching the badge's display on.
		/// </summary>
		private VisualElement BuildNavBtn(string sym, string text, out VisualElement badge, out Label badgeLbl, Action onClick)
		{
			VisualElement btn = UITK.Btn("rchemin-navbtn", "", onClick);
			btn.Add(UITK.L("rchemin-navsym fas", sym));
			btn.Add(UITK.L("rchemin-navtxt", text));
			badge = UITK.E("rchemin-navbadge", Array.Empty<VisualElement>());
			badgeLbl = UITK.L("rchemin-navbadge-lbl", "");
			badge.Add(badgeLbl);
			badge.style.display = DisplayStyle.None;
			btn.Add(badge);
			return btn;
		}

		/// <summary>
		/// Builds the detail card once, empty. SelectNode fills every field created here, so this
		/// must run before any node can be selected. The Go button calls DoTravel, which acts on
		/// whatever node is selected when it is pressed.
		/// </summary>
		private void BuildCheminDetail()
		{
			this.cheminDetail = UITK.E("rchemin-detail", Array.Empty<VisualElement>());
			VisualElement cardTop = UITK.E("rchemin-cardtop", Array.Empty<VisualElement>());
			this.dGlyph = UITK.E("rchemin-glyph", Array.Empty<VisualElement>());
			cardTop.Add(this.dGlyph);
			VisualElement titles = UITK.E("rchemin-titles", Array.Empty<VisualElement>());
			this.dName = UITK.L("rchemin-dname", "");
			VisualElement kindRow = UITK.E("rchemin-dkindrow", Array.Empty<VisualElement>());
			this.dKindDot = UITK.E("rchemin-dkinddot", Array.Empty<VisualElement>());
			this.dKind = UITK.L("rchemin-dkind", "");
			kindRow.Add(this.dKindDot);
			kindRow.Add(this.dKind);
			this.dBy = UITK.L("rchemin-dby", "");
			// The "Discovered by" line stays hidden until SelectNode finds a discoverer.
			this.dBy.style.display = DisplayStyle.None;
			titles.Add(this.dName);
			titles.Add(kindRow);
			titles.Add(this.dBy);
			cardTop.Add(titles);
			this.cheminDetail.Add(cardTop);
			// Both scrollbars are hidden and drag scrolling is enabled, so the body is scrolled by
			// dragging rather than with a visible bar.
			ScrollView scrollView = new ScrollView(ScrollViewMode.Vertical);
			scrollView.verticalScrollerVisibility = ScrollerVisibility.Hidden;
			scrollView.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
			scrollView.AddToClassList("rchemin-dscroll");
			UITK.EnableDragScroll(scrollView);
			VisualElement body = UITK.E("rchemin-dbody", Array.Empty<VisualElement>());
			this.dDesc = UITK.L("rchemin-ddesc", "");
			body.Add(this.dDesc);
			this.dRewards = UITK.E("rchemin-drewards", Array.Empty<VisualElement>());
			body.Add(this.dRewards);
			scrollView.Add(body);
			this.cheminDetail.Add(scrollView);
			this.cheminRiskRow = UITK.E("rchemin-drisk", Array.Empty<VisualElement>());
			this.cheminRiskRow.Add(UITK.L("rchemin-drisk-lbl", T._("Threat")));
			this.dRisk = UITK.E("rchemin-dbars", Array.Empty<VisualElement>());
			this.cheminRiskRow.Add(this.dRisk);
			this.cheminDetail.Add(this.cheminRiskRow);
			this.dGo = UITK.Btn("rchemin-cta komik", T._("Take this path"), delegate()
			{
				this.DoTravel();
			});
			UITK.ApplyGoldRelief(this.dGo);
			this.cheminDetail.Add(this.dGo);
			this.mapOverlay.Add(this.cheminDetail);
		}

		/// <summary>
		/// The scrim covers the overlay and is hidden by default, and clicking it closes the
		/// legend.
		/// </summary>
		private void BuildCheminLegend()
		{
			this.cheminScrim = UITK.E("rchemin-scrim", Array.Empty<VisualElement>());
			this.cheminScrim.style.display = DisplayStyle.None;
			UITK.OnClick(this.cheminScrim, new Action(this.CloseLegend));
			VisualElement legend = UITK.E("rchemin-legend", Array.Empty<VisualElement>());
			// Without stopping propagation, a click inside the panel would bubble to the scrim and
			// close the legend.
			legend.RegisterCallback<ClickEvent>(delegate(ClickEvent e)
			{
				e.StopPropagation();
			}, TrickleDown.NoTrickleDown);
			legend.Add(UITK.L("rchemin-legend-h", T._("Network legend")));
			legend.Add(UITK.L("rchemin-legend-sub", T._("The Void has no terminus. Each station is a choice; the line always dissolves into the fog.")));
			ScrollView scrollView = new ScrollView(ScrollViewMode.Vertical);
			scrollView.verticalScrollerVisibility = ScrollerVisibility.Hidden;
			scrollView.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
			scrollView.AddToClassList("rchemin-legend-scroll");
			UITK.EnableDragScroll(scrollView);
			// Legend rows go into the scroll view's content container, which is kept in this field
			// for code that fills it.
			this.cheminLegendList = scrollView.contentContainer;
			legend.Add(scrollView);
			legend.Add(UITK.Btn("rchemin-legend-close", T._("Close"), new Action(this.CloseLegend)));
			this.cheminScrim.Add(legend);
			this.mapOverlay.Add(this.cheminScrim);
		}

		private void CloseLegend()
		{
			// The flag is reset together with the display so that mapLegendShown keeps matching
			// the scrim's real visibility.
			this.mapLegendShown = false;
			this.cheminScrim.style.display = DisplayStyle.None;
		}

		/// <summary>
		/// Maps run-mode weather onto the general weather list for display names. HIDDEN shows
		/// "???" and unlisted values fall back to Normal.
		/// </summary>
		private static string WeatherName(RiftConfig.WEATHER w)
		{
			// Several run weathers borrow another general entry's name: WIND shows the CYCLONE
			// name and AURORA_BOREALIS shows the FULL_MOON name.
			switch (w)
			{
			case RiftConfig.WEATHER.WIND:
				return WeatherConfig.GetWeatherName(WeatherConfig.WEATHER.CYCLONE);
			case RiftConfig.WEATHER.FOG:
				return WeatherConfig.GetWeatherName(WeatherConfig.WEATHER.UNSTABLE_WEATHER);
			case RiftConfig.WEATHER.BLIZZARD:
				return WeatherConfig.GetWeatherName(WeatherConfig.WEATHER.BLIZZARD);
			case RiftConfig.WEATHER.RAIN:
				return WeatherConfig.GetWeatherName(WeatherConfig.WEATHER.RAIN);
			case RiftConfig.WEATHER.STORM:
				return WeatherConfig.GetWeatherName(WeatherConfig.WEATHER.STORM);
			case RiftConfig.WEATHER.SANDSTORM:
				return WeatherConfig.GetWeatherName(WeatherConfig.WEATHER.TORNADO);
			case RiftConfig.WEATHER.MAGNETIC_STORM:
				return WeatherConfig.GetWeatherName(WeatherConfig.WEATHER.MAGNETIC_STORM);
			case RiftConfig.WEATHER.ASH_CLOUDS:
				return WeatherConfig.GetWeatherName(WeatherConfig.WEATHER.ASH_CLOUDS);
			case RiftConfig.WEATHER.AURORA_BOREALIS:
				return WeatherConfig.GetWeatherName(WeatherConfig.WEATHER.FULL_MOON);
			case RiftConfig.WEATHER.RADIOACTIVITY:
				return WeatherConfig.GetWeatherName(WeatherConfig.WEATHER.RADIOACTIVE_CLOUD);
			case RiftConfig.WEATHER.HIDDEN:
				return "???";
			default:
				return WeatherConfig.GetWeatherName(WeatherConfig.WEATHER.NONE);
			}
		}

		/// <summary>
		/// Tries the sources in order: the path's own title first, then the environment's display
		/// name for the stage, then the rarity name. A null node or path gives "???". For example,
		/// an untitled path whose environment has no display name shows its rarity name.
		/// </summary>
		private static string NodeName(RiftMapUI.MapNode n)
		{
			if (n == null || n.Path == null)
			{
				return "???";
			}
			if (!string.IsNullOrEmpty(n.Path.Title))
			{
				return n.Path.Title;
			}
			if (RiftEnvironmentsMng.Instance != null)
			{
				RiftEnvironmentsDB.RiftEnvironment environment = RiftEnvironmentsMng.Instance.GetEnvironment(n.Path.Stage);
				if (!string.IsNullOrEmpty(environment.EnvironmentDisplayName))
				{
					return environment.EnvironmentDisplayName;
				}
			}
			return RiftConfig.GetPathRarityName((RiftConfig.PATH_RARITIES)n.Path.Rarity, n.Path.IsPrismatic);
		}

		/// <summary>
		/// A card reward shows only the card's name. Any other reward shows its type plus a
		/// quantity label built from its value.
		/// </summary>
		private VisualElement BuildRewardChip(global::Reward r)
		{
			VisualElement chip = UITK.E("rchemin-rw", Array.Empty<VisualElement>());
			if (r.Card != null)
			{
				chip.Add(UITK.L("rchemin-rw-k", r.Card.Name));
			}
			else
			{
				chip.Add(UITK.L("rchemin-rw-k", r.Type));
				chip.Add(UITK.Qty(r.Value, "rchemin-rw-v"));
			}
			return chip;
		}

		/// <summary>
		/// Null nodes or pathless nodes are ignored and leave the current selection unchanged.
		/// Otherwise every card field is rewritten, the card gets the "show" class, the hint fades
		/// out, and the node highlights are refreshed against the new element.
		/// </summary>
		private void SelectNode(RiftMapUI.MapNode n, VisualElement el)
		{
			if (n == null || n.Path == null)
			{
				return;
			}
			this.selectedNode = n;
			this.selectedNodeEl = el;
			RiftPath path = n.Path;
			RiftConfig.STAGE stageType = path.Stage.GetStageType();
			Color dotColor = n.UITKDotColor;
			this.dName.text = NodeName(n);
			this.dKind.text = RiftConfig.GetPathRarityName((RiftConfig.PATH_RARITIES)path.Rarity, path.IsPrismatic);
			Texture2D pattern = RailPattern(path);
			// With a pattern, the dot shows the texture over a clear color. Without one, it shows
			// the solid node color and the image is reset to default, so a pattern from the
			// previously selected node doesn't linger.
			this.dKindDot.style.backgroundColor = ((pattern != null) ? Color.clear : dotColor);
			this.dKindDot.style.backgroundImage = ((pattern != null) ? new StyleBackground(pattern) : default(StyleBackground));
			// The description is looked up by stage type with index 0 and then passed through the
			// translator.
			this.dDesc.text = T._(RiftConfig.GetStageDescription(stageType, 0));
			string discoveredBy = path.DiscoveredBy;
			bool hasDiscoverer = !string.IsNullOrEmpty(discoveredBy);
			this.dBy.text = (hasDiscoverer ? (T._("Discovered by") + " " + discoveredBy) : "");
			this.dBy.style.display = (hasDiscoverer ? DisplayStyle.Flex : DisplayStyle.None);
			// The glyph is cleared before rebuilding so that icons don't pile up across
			// selections. The stage icon is added only when the node has a sprite.
			this.dGlyph.Clear();
			RiftHUDUITKView.SetBorderColor(this.dGlyph, dotColor);
			Sprite stageSprite = n.UITKStageTypeSprite;
			if (stageSprite != null)
			{
				VisualElement icon = UITK.E("rchemin-glyph-ic", Array.Empty<VisualElement>());
				icon.style.backgroundImage = new StyleBackground(stageSprite);
				this.dGlyph.Add(icon);
			}
			this.dRewards.Clear();
			if (path.Rewards != null)
			{
				foreach (global::Reward reward in path.Rewards)
				{
					if (reward != null)
					{
						this.dRewards.Add(this.BuildRewardChip(reward));
					}
				}
			}
			// The reward strip is hidden when the path has no rewards, or when all of them are
			// null.
			this.dRewards.style.display = (this.dRewards.childCount > 0) ? DisplayStyle.Flex : DisplayStyle.None;
			// Intensity is clamped to 0..5 and drawn as five bars, of which the first intensity
			// bars are tinted. At 4 or more the first color is used, at 2–3 the second, and at 1
			// the third. For example, intensity 3 gives three bars in the middle color and two
			// that keep their stylesheet look. An intensity of 0 hides the whole row.
			int intensity = Mathf.Clamp(path.Stage.GetDifficultyIntensity(), 0, 5);
			this.dRisk.Clear();
			if (intensity > 0)
			{
				this.cheminRiskRow.style.display = DisplayStyle.Flex;
				Color barColor = (intensity >= 4) ? UITK.Hex("#E8483C") : ((intensity >= 2) ? UITK.Hex("#FFCC33") : UITK.Hex("#34C4D4"));
				for (int i = 0; i < 5; i++)
				{
					VisualElement bar = UITK.E("rchemin-bar", Array.Empty<VisualElement>());
					if (i < intensity)
					{
						bar.style.backgroundColor = barColor;
					}
					this.dRisk.Add(bar);
				}
			}
			else
			{
				this.cheminRiskRow.style.display = DisplayStyle.None;
			}
			// The travel button appears only for nodes marked clickable. The card itself still
			// opens for any other node.
			this.dGo.style.display = (n.UITKIsClickable ? DisplayStyle.Flex : DisplayStyle.None);
			this.cheminDetail.AddToClassList("show");
			this.cheminHint.style.opacity = 0f;
			this.RefreshNodeSelection();
			this.MetroTap(el);
		}

		/// <summary>
		/// Sets "sel" on the one element that is the same reference as selectedNodeEl. When the
		/// selection is null, every element loses the class.
		/// </summary>
		private void RefreshNodeSelection()
		{
			foreach (KeyValuePair<RiftMapUI.MapNode, VisualElement> entry in this.mapNodeEls)
			{
				entry.Value.EnableInClassList("sel", entry.Value == this.selectedNodeEl);
			}
		}

		private void OnMapBackgroundClick()
		{
			// A click that ends a map pan is ignored, so dragging the map doesn't drop the current
			// selection.
			if (this.mapPanning)
			{
				return;
			}
			this.selectedNode = null;
			this.selectedNodeEl = null;
			this.cheminDetail.RemoveFromClassList("show");
			this.cheminHint.style.opacity = 1f;
			this.RefreshNodeSelection();
		}

		private void DoTravel()
		{
			// MetroTravel runs before the node check, with the current element even when nothing
			// is selected.
			MetroTravel(selectedNodeEl);
			RiftMapUI.MapNode node = this.selectedNode;
			if (node == null || !node.UITKIsClickable)
			{
				return;
			}
			RiftTutorialUI tutorial = (RiftScene.Instance != null) ? RiftScene.Instance.RiftTutorialUI : null;
			// The closing class is added only when there is no tutorial or the tutorial permits
			// choosing a stage. node.OnClick runs in either case.
			if (tutorial == null || tutorial.CanDoAction(RiftConfig.TUTORIAL_ACTION.CHOSE_MAP_STAGE))
			{
				this.mapOverlay.AddToClassList("closing");
			}
			node.OnClick();
		}

		private static void SetBorderColor(VisualElement ve, Color c)
		{
			ve.style.borderTopColor = c;
			ve.style.borderRightColor = c;
			ve.style.borderBottomColor = c;
			ve.style.borderLeftColor = c;
		}

		/// <summary>
		/// For each rail, the midpoint x becomes both control points' x, giving an S-shaped curve
		/// between the endpoints. The glitch pass is painted first and the metro line after it, so
		/// the line lies on top. PaintMetroLine receives the inverse of the Neural flag.
		/// </summary>
		private void OnRailPaint(MeshGenerationContext ctx)
		{
			Painter2D painter = ctx.painter2D;
			painter.lineCap = LineCap.Round;
			for (int i = 0; i < this.mapRails.Count; i++)
			{
				RiftHUDUITKView.Rail rail = this.mapRails[i];
				float midX = (rail.A.x + rail.B.x) * 0.5f;
				this.PaintRailGlitch(painter, i, rail, midX);
				this.PaintMetroLine(painter, i, rail, !rail.Neural);
			}
		}

		/// <summary>
		/// A path counts as special if it is prismatic, or if its rarity is EPIC, WONDER or
		/// LEGENDARY. A null path is not special.
		/// </summary>
		private static bool IsSpecialPath(RiftPath path)
		{
			if (path == null)
			{
				return false;
			}
			if (path.IsPrismatic)
			{
				return true;
			}
			RiftConfig.PATH_RARITIES rarity = (RiftConfig.PATH_RARITIES)path.Rarity;
			return rarity == RiftConfig.PATH_RARITIES.EPIC || rarity == RiftConfig.PATH_RARITIES.WONDER || rarity == RiftConfig.PATH_RARITIES.LEGENDARY;
		}

		/// <summary>
		/// Keeps the hue, raises saturation to at least 0.85, and sets value and alpha to 1. For
		/// example, (0.5, 0.25, 0.25) has hue 0 and saturation 0.5, so it becomes (1, 0.15, 0.15).
		/// </summary>
		private static Color Vivid(Color c)
		{
			float hue;
			float saturation;
			float value;
			Color.RGBToHSV(c, out hue, out saturation, out value);
			Color result = Color.HSVToRGB(hue, Mathf.Max(saturation, 0.85f), 1f);
			result.a = 1f;
			return result;
		}

		/// <summary>
		/// Samples the rail curve into s_nPts and accumulates arc length into s_nRun. PointAtRun
		/// reads those static buffers, so it is only valid right after this sampling of the same
		/// rail. Rails shorter than 4 pixels draw nothing at all.
		/// </summary>
		private void PaintWire(Painter2D p, int ri, RiftHUDUITKView.Rail r, float midX)
		{
			Vector2 c1 = new Vector2(midX, r.A.y);
			Vector2 c2 = new Vector2(midX, r.B.y);
			float length = 0f;
			for (int i = 0; i <= RiftHUDUITKView.NEURAL_STEPS; i++)
			{
				float t = (float)i / 40f;
				float u = 1f - t;
				// This is the Bernstein form of the same cubic that StrokeRail draws, so the pulse
				// computed from these samples sits on the stroke.
				RiftHUDUITKView.s_nPts[i] = u * u * u * r.A + 3f * u * u * t * c1 + 3f * u * t * t * c2 + t * t * t * r.B;
				if (i > 0)
				{
					length += Vector2.Distance(RiftHUDUITKView.s_nPts[i - 1], RiftHUDUITKView.s_nPts[i]);
				}
				RiftHUDUITKView.s_nRun[i] = length;
			}
			if (length < 4f)
			{
				return;
			}
			float unscaledTime = Time.unscaledTime;
			bool special = r.Special;
			// A prismatic rail cycles its hue over time, offset by 0.13 per rail index so
			// neighbouring rails differ. A special rail uses the vivid form of its color. Any
			// other rail is blended 45% toward a fixed color.
			Color baseColor = r.Prismatic ? Color.HSVToRGB(Mathf.Repeat(unscaledTime * 0.08f + (float)ri * 0.13f, 1f), 0.9f, 1f) : (special ? RiftHUDUITKView.Vivid(r.Color) : Color.Lerp(r.Color, new Color(0.62f, 0.66f, 0.72f), 0.45f));
			float width = special ? 3.6f : MAP_GLITCH_REST_MIN;
			// Layers are drawn from widest to narrowest: glow, halo, dark outline, then the line
			// itself. Each later stroke covers the middle of the one before.
			if (r.Glow)
			{
				Color glowGold = UITK.GlowGold;
				RiftHUDUITKView.StrokeRail(p, r, midX, new Color(glowGold.r, glowGold.g, glowGold.b, 0.16f), width + 14f);
				RiftHUDUITKView.StrokeRail(p, r, midX, new Color(glowGold.r, glowGold.g, glowGold.b, 0.28f), width + 6f);
			}
			if (special)
			{
				Color halo = baseColor;
				halo.a = 0.3f;
				RiftHUDUITKView.StrokeRail(p, r, midX, halo, width + 9f);
			}
			// Being 2.5 wider than the line, the dark stroke leaves a 1.25-pixel edge on each
			// side.
			RiftHUDUITKView.StrokeRail(p, r, midX, new Color(0f, 0f, 0f, 0.55f), width + 2.5f);
			Color lineColor = baseColor;
			lineColor.a = (special ? 1f : 0.85f);
			RiftHUDUITKView.StrokeRail(p, r, midX, lineColor, width);
			float dotRadius = special ? MAP_GLITCH_REST_MAX : 4.2f;
			Vector2[] ends = new Vector2[]
			{
				r.A,
				r.B
			};
			// Each endpoint gets a larger dark disc with the line-colored disc of dotRadius
			// painted over it.
			for (int j = 0; j < ends.Length; j++)
			{
				Vector2 end = ends[j];
				p.fillColor = new Color(0f, 0f, 0f, 0.85f);
				p.BeginPath();
				p.Arc(end, dotRadius + DesktopBoardZoomMax, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
				p.Fill(FillRule.NonZero);
				p.fillColor = lineColor;
				p.BeginPath();
				p.Arc(end, dotRadius, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
				p.Fill(FillRule.NonZero);
			}
			if (!special)
			{
				return;
			}
			// Only special rails get a moving pulse. Its phase loops from 0 to 1 at 0.35 cycles
			// per second, which is one trip about every 2.86 seconds, and is offset by 0.37 per
			// rail index. The phase is then turned into a distance along the sampled length.
			float phase = Mathf.Repeat(unscaledTime * 0.35f + (float)ri * 0.37f, 1f);
			Vector2 pulse = RiftHUDUITKView.PointAtRun(length * phase);
			Color pulseColor = baseColor;
			pulseColor.a = 0.4f;
			p.fillColor = pulseColor;
			p.BeginPath();
			p.Arc(pulse, 7f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
			p.Fill(FillRule.NonZero);
			p.fillColor = new Color(1f, 1f, 1f, 0.95f);
			p.BeginPath();
			p.Arc(pulse, 2.8f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
			p.Fill(FillRule.NonZero);
		}

		/// <summary>
		/// Searches linearly for the first sample whose running length reaches d, then interpolates
		/// within that segment. For example, with runs 0, 10, 20 and d = 15, it stops at i = 2 with
		/// t = 0.5, the midpoint of samples 1 and 2. A near-zero segment returns its start point,
		/// and a d beyond the total returns the last sample.
		/// </summary>
		private static Vector2 PointAtRun(float d)
		{
			for (int i = 1; i <= RiftHUDUITKView.NEURAL_STEPS; i++)
			{
				if (RiftHUDUITKView.s_nRun[i] >= d)
				{
					float segment = RiftHUDUITKView.s_nRun[i] - RiftHUDUITKView.s_nRun[i - 1];
					float t = (segment > 0.001f) ? ((d - RiftHUDUITKView.s_nRun[i - 1]) / segment) : 0f;
					return Vector2.Lerp(RiftHUDUITKView.s_nPts[i - 1], RiftHUDUITKView.s_nPts[i], t);
				}
			}
			return RiftHUDUITKView.s_nPts[RiftHUDUITKView.NEURAL_STEPS];
		}

		private static void StrokeRail(Painter2D p, RiftHUDUITKView.Rail r, float midX, Color color, float width)
		{
			p.strokeColor = color;
			p.lineWidth = width;
			p.BeginPath();
			p.MoveTo(r.A);
			// These control points are identical to the ones used for sampling, so the stroke and
			// the sampled points follow the same curve.
			p.BezierCurveTo(new Vector2(midX, r.A.y), new Vector2(midX, r.B.y), r.B);
			p.Stroke();
		}

		/// <summary>
		/// Builds a textured strip along the rail with two vertices per sample. Allocate is sized
		/// by the static buffer lengths, and the loops below write (RAIL_STEPS+1)*2 vertices and
		/// RAIL_STEPS*6 indices, so the buffers must be exactly those sizes. Rails under 1 pixel
		/// long allocate nothing.
		/// </summary>
		private static void PaintRailRibbon(MeshGenerationContext ctx, RiftHUDUITKView.Rail r, float midX)
		{
			Vector2 c1 = new Vector2(midX, r.A.y);
			Vector2 c2 = new Vector2(midX, r.B.y);
			float length = 0f;
			for (int i = 0; i <= RiftHUDUITKView.RAIL_STEPS; i++)
			{
				float t = (float)i / 24f;
				float u = 1f - t;
				Vector2 pt = u * u * u * r.A + 3f * u * u * t * c1 + 3f * u * t * t * c2 + t * t * t * r.B;
				if (i > 0)
				{
					length += Vector2.Distance(RiftHUDUITKView.s_railPts[i - 1], pt);
				}
				RiftHUDUITKView.s_railPts[i] = pt;
				RiftHUDUITKView.s_railRun[i] = length;
			}
			if (length < 1f)
			{
				return;
			}
			MeshWriteData mesh = ctx.Allocate(RiftHUDUITKView.s_railVerts.Length, RiftHUDUITKView.s_railIdx.Length, r.Pattern);
			Rect uvRegion = mesh.uvRegion;
			// A uvRegion other than the full 0..1 square means the texture is packed into an
			// atlas. In that case u stretches once over the whole rail and doesn't scroll, since
			// tiling or scrolling would step outside the region. Otherwise u repeats every
			// RAIL_PATTERN_PX pixels and shifts with time.
			bool atlased = uvRegion.x != 0f || uvRegion.y != 0f || uvRegion.width != 1f || uvRegion.height != 1f;
			float scroll = atlased ? 0f : (-Time.unscaledTime * RiftHUDUITKView.RAIL_SCROLL);
			// The tint is white with the rail's alpha, so the pattern keeps its own colors and
			// only its opacity changes.
			Color32 tint = new Color(1f, 1f, 1f, r.Color.a);
			float halfWidth = r.Width * 0.5f;
			for (int j = 0; j <= RiftHUDUITKView.RAIL_STEPS; j++)
			{
				Vector2 tangent;
				// The tangent is one-sided at the two ends and a central difference everywhere
				// else. Its perpendicular pushes one vertex half the width to each side, with v =
				// 0 on one side and v = 1 on the other.
				if (j == RiftHUDUITKView.RAIL_STEPS)
				{
					tangent = RiftHUDUITKView.s_railPts[RiftHUDUITKView.RAIL_STEPS] - RiftHUDUITKView.s_railPts[RiftHUDUITKView.RAIL_STEPS - 1];
				}
				else if (j == 0)
				{
					tangent = RiftHUDUITKView.s_railPts[1] - RiftHUDUITKView.s_railPts[0];
				}
				else
				{
					tangent = RiftHUDUITKView.s_railPts[j + 1] - RiftHUDUITKView.s_railPts[j - 1];
				}
				Vector2 normal = new Vector2(-tangent.y, tangent.x).normalized;
				float uvX = atlased ? (RiftHUDUITKView.s_railRun[j] / length) : (RiftHUDUITKView.s_railRun[j] / RiftHUDUITKView.RAIL_PATTERN_PX + scroll);
				for (int k = 0; k < 2; k++)
				{
					Vector2 offset = (k == 0) ? (-normal * halfWidth) : (normal * halfWidth);
					Vector2 uv = new Vector2(uvX, (float)k);
					if (atlased)
					{
						uv = new Vector2(uvRegion.x + uv.x * uvRegion.width, uvRegion.y + uv.y * uvRegion.height);
					}
					RiftHUDUITKView.s_railVerts[j * 2 + k] = new Vertex
					{
						position = new Vector3(RiftHUDUITKView.s_railPts[j].x + offset.x, RiftHUDUITKView.s_railPts[j].y + offset.y, Vertex.nearZ),
						tint = tint,
						uv = uv
					};
				}
			}
			// Each segment between samples l and l+1 becomes two triangles. For example, l = 1
			// gives v0 = 2 and writes the indices 2, 4, 3, 3, 4, 5 into slots 6 to 11.
			for (int l = 0; l < RiftHUDUITKView.RAIL_STEPS; l++)
			{
				int v0 = l * 2;
				int i0 = l * 6;
				RiftHUDUITKView.s_railIdx[i0] = (ushort)v0;
				RiftHUDUITKView.s_railIdx[i0 + 1] = (ushort)(v0 + 2);
				RiftHUDUITKView.s_railIdx[i0 + 2] = (ushort)(v0 + 1);
				RiftHUDUITKView.s_railIdx[i0 + 3] = (ushort)(v0 + 1);
				RiftHUDUITKView.s_railIdx[i0 + 4] = (ushort)(v0 + 2);
				RiftHUDUITKView.s_railIdx[i0 + 5] = (ushort)(v0 + 3);
			}
			mesh.SetAllVertices(RiftHUDUITKView.s_railVerts);
			mesh.SetAllIndices(RiftHUDUITKView.s_railIdx);
		}

		/// <summary>
		/// Repeats every 33 ms. The phase is elapsed time modulo MAP_GLITCH_REST_MIN, scaled to
		/// 0..1. The scale follows sin(phase·π), rising from 0.88 to 1.18 at mid-cycle and falling
		/// back, while opacity moves linearly from 0.9 toward MAP_WEB_FAR_PARALLAX. The scheduled
		/// item isn't kept, so nothing in this method stops it.
		/// </summary>
		private static void PulseHalo(VisualElement e)
		{
			float start = Time.realtimeSinceStartup;
			e.schedule.Execute(delegate()
			{
				float phase = (Time.realtimeSinceStartup - start) % MAP_GLITCH_REST_MIN / MAP_GLITCH_REST_MIN;
				float scale = Mathf.Lerp(0.88f, 1.18f, Mathf.Sin(phase * 3.1415927f));
				e.style.scale = new Scale(new Vector2(scale, scale));
				e.style.opacity = Mathf.Lerp(0.9f, MAP_WEB_FAR_PARALLAX, phase);
			}).Every(33L);
		}
	}
}
