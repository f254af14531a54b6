/*
 * Builds the slot popup's UI Toolkit tree, fits the landscape stage art to the sheet, draws reel
 * cells and runs the spin loop. OnSpinUITK charges the bet and calls SlotSvc.Spin. The reply
 * enters OnStartSpinUITK, which animates all five reels, and the fifth reel to finish hands off to
 * OnEndSpinUITK. That method either settles the balance and readies the next spin, or feeds the
 * remaining bonus spins back into OnStartSpinUITK. Reels and ribbons are indexed 1 to 5 in shared
 * arrays. The balance on screen is uitkShownClintz, which moves by tweens rather than straight
 * from SlotSvc.Clintz.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using NewUI;
using UnityEngine;
using UR.Bootstrap;
using UnityEngine.UIElements;
using TMPro;
using Random = UnityEngine.Random;

public partial class SlotMachinePopupView : MonoBehaviour, ISlotMachinePopupViewCompositionHost
{
	/// <summary>
	/// Opens the popup and rebuilds its whole tree. From here until a close clears the override,
	/// the top bar reads uitkShownClintz, so it shows the animated balance and not the live one.
	/// </summary>
	public void ShowUITK()
	{
		gameObject.SetActive(true);
		P.Open();
		SlotSvc.Sound.PlayMusic("music_slotmachine_loop_1", true, true, false, 1f);
		P.ResetForOpen();
		ComboZoomCancelUITK();
		BuildSlotUITK();
		RefreshSessionInfosUITK();
		ApplyHappyHourUITK();
		RefreshHappyHourUITK();
		RefreshClintzUITK();
		NewUI.TopBarView.ClintzOverride = (() => uitkShownClintz);
		P.LoadBets();
		Composition.AfterShow();
	}
	private void BuildSlotUITK()
	{
		uiRoot = uiDocument.rootVisualElement;
		uiDocument.sortingOrder = 5f;
		// Clearing discards the previous build, so each open starts from an empty root. The
		// style-sheet check keeps the theme from being added twice to a root that is reused.
		uiRoot.Clear();
		if (uiTheme != null && !uiRoot.styleSheets.Contains(uiTheme))
		{
			uiRoot.styleSheets.Add(uiTheme);
		}
		PlatformStyles.Add(uiRoot);
		uiRoot.AddToClassList("root");
		uiRoot.AddToClassList("slot-fullscreen");
		UITK.ApplyScreenRoot(uiRoot);
		// The root element outlives Clear, so the class marks that the rail padding callback is
		// already registered and keeps it to one registration.
		if (!uiRoot.ClassListContains("slot-rail-root"))
		{
			uiRoot.AddToClassList("slot-rail-root");
			Action applyRail = delegate
			{
				uiRoot.style.paddingLeft = UITK.CurrentRailWidth;
				uiRoot.style.paddingBottom = 0f;
			};
			uiRoot.RegisterCallback<GeometryChangedEvent>(_ => applyRail());
			applyRail();
		}
		uiSheet = UITK.E("slot-panel");
		uiSheet.style.flexGrow = 1;
		uiBgImg = UITK.E("slot-bg-back");
		uiBgImg.pickingMode = PickingMode.Ignore;
		uiBgImg.AddToClassList("slot-bg--land");
		uiSheet.Add(uiBgImg);
		uiInfoBtn = UITK.Btn("sh-close slot-info", "\uf05a", OnInfos);
		uiInfoBtn.style.position = Position.Absolute;
		uiFrameImg = new Image
		{
			scaleMode = ScaleMode.ScaleToFit
		};
		uiFrameImg.pickingMode = PickingMode.Ignore;
		uiFrameImg.AddToClassList("slot-frame--land");
		uiLandStage = UITK.E("slot-stage--land");
		uiLandStage.pickingMode = PickingMode.Ignore;
		uiLandStage.Add(uiFrameImg);
		uiSheet.Add(uiLandStage);
		VisualElement head = UITK.E("fs-header");
		head.Add(UITK.Btn("fs-back back-gold", "‹", CloseSlotUITK));
		VisualElement titleBox = UITK.E(null);
		titleBox.style.flexGrow = 1;
		titleBox.Add(UITK.L("h2 komik", T._("Temple")));
		head.Add(titleBox);
		head.AddToClassList("slot-topbar--land");
		uiSheet.Add(head);
		Action applyHead = delegate
		{
			// The safe-area outputs are discarded, and the top padding stays a fixed 6.
			UITK.GetSafeArea(uiRoot, out float _, out float _);
			head.style.paddingTop = 6f;
		};
		uiRoot.RegisterCallback<GeometryChangedEvent>(_ => applyHead());
		UITK.BindScreenTop(uiRoot, applyHead);
		VisualElement landBar = UITK.E(null);
		// The same bar element serves as both uiLandBar and uiSessFloor.
		uiLandBar = landBar;
		uiSessFloor = landBar;
		VisualElement balance = UITK.E("balbar");
		uiBal = balance;
		uiClintz = UITK.L("bal komik", "0");
		balance.style.display = DisplayStyle.None;
		balance.AddToClassList("slot-bal--land");
		uiLandStage.Add(balance);
		uiMachine = UITK.E("slot-machine");
		uiSessAvoid = uiMachine;
		VisualElement reels = UITK.E("slot-reels");
		// Index 0 of uiReels and uiRibbons stays unused. Reels 1 and 5 get 3 rows and the middle
		// three get 4, so a side reel is 3 * STEP - 4 tall.
		for (int i = 1; i <= 5; i++)
		{
			int rows = (IsSideReel(i) ? 3 : 4);
			VisualElement reel = UITK.E("slot-reel");
			reel.style.height = rows * STEP - 4f + 0f;
			VisualElement ribbon = UITK.E("slot-ribbon");
			reel.Add(ribbon);
			uiReels[i] = reel;
			uiRibbons[i] = ribbon;
			reels.Add(reel);
		}
		uiMachine.Add(reels);
		// Cell opacity at the reel edges is recomputed every 16 ms while the machine is attached.
		uiMachine.schedule.Execute(FadeReelEdgesUITK).Every(16L);
		ApplySlotSkinUITK(uitkBonusMode);
		uiMachine.AddToClassList("slot-machine--land");
		uiLandStage.Add(BuildScreenFxUITK());
		uiLandStage.Add(uiMachine);
		uiLandStage.Add(uiInfoBtn);
		// Until the first result arrives, the reels show random icons with IDs 1 to 10, because
		// the upper bound of Random.Range is exclusive for ints.
		RenderDefaultGridUITK();
		uiBonusRow = UITK.E("bonusrow");
		VisualElement bonusRow = uiBonusRow;
		uiBonusRow.style.display = DisplayStyle.None;
		UITK.SetGradient(bonusRow, "#164e5c,#0a2834");
		VisualElement bonusBox = UITK.E("bn");
		VisualElement bonusHead = UITK.E("bh");
		bonusHead.Add(UITK.L("bt", T._("Bonus spins")));
		uiBonusLeft = UITK.L("bc komik", "0");
		bonusHead.Add(uiBonusLeft);
		bonusBox.Add(bonusHead);
		bonusRow.Add(bonusBox);
		uiBonusMult = UITK.L("slot-bonus-mult komik", "x1");
		bonusRow.Add(uiBonusMult);
		// The bonus row sits inside the balance bar and stays hidden until bonus play.
		balance.Add(uiBonusRow);
		DressBonusRowUITK();
		BuildPlateBarUITK(landBar);
		uiSheet.Add(landBar);
		// A size change in the sheet, the balance or the bottom bar reruns the stage layout, since
		// each feeds into the others' positions.
		uiSheet.RegisterCallback<GeometryChangedEvent>(_ => LayoutLandStage());
		uiBal.RegisterCallback<GeometryChangedEvent>(_ => LayoutLandStage());
		landBar.RegisterCallback<GeometryChangedEvent>(_ => LayoutLandStage());
		BuildMotionUITK();
		BuildSmokeUITK();
		BuildSessionPanelUITK(head);
		uiRoot.Add(uiSheet);
		BuildBlazeUITK();
	}
	/// <summary>
	/// Cover-fits the stage art: the stage is at least as wide as the sheet and at least as tall as
	/// the visible height, and it is centred horizontally. For example, with a 1000×600 sheet and
	/// an aspect of 0.5, stageWidth = max(1000, 1200) = 1200, so the stage is 1200×600 at left
	/// -100.
	/// </summary>
	private void LayoutLandStage()
	{
		if (uiLandStage == null || uiSheet == null)
		{
			return;
		}
		float width = uiSheet.resolvedStyle.width;
		float height = uiSheet.resolvedStyle.height;
		if (width <= 1f || height <= 1f)
		{
			return;
		}
		if (uiSheet.panel != null)
		{
			// Height is cut to the part of the sheet above the panel's bottom edge, so area off
			// the panel does not enlarge the stage.
			float visibleHeight = uiSheet.panel.visualTree.worldBound.yMax - uiSheet.worldBound.y;
			if (visibleHeight > 1f)
			{
				height = Mathf.Min(height, visibleHeight);
			}
		}
		float stageWidth = Mathf.Max(width, height / LAND_ART_ASPECT);
		float stageHeight = stageWidth * LAND_ART_ASPECT;
		// A stage taller than the space (with 0.5 tolerance) is pinned to the top. Otherwise it is
		// centred vertically.
		float y = ((!(stageHeight > height + 0.5f)) ? ((height - stageHeight) * 0.5f) : 0f);
		uiLandStage.style.left = (width - stageWidth) * 0.5f;
		uiLandStage.style.top = y;
		uiLandStage.style.width = stageWidth;
		uiLandStage.style.height = stageHeight;
		LayoutSmokeUITK(0.3f, stageHeight, Mathf.Min(stageHeight, height - y));
		float holeLeft = LAND_HOLE_L * stageWidth;
		float holeWidth = 0.442f * stageWidth;
		float holeTop = LAND_HOLE_T * stageHeight;
		float holeHeight = 0.5486f * stageHeight;
		if (uiScreenFx != null)
		{
			uiScreenFx.style.left = holeLeft;
			uiScreenFx.style.top = LAND_SCREEN_T * stageHeight;
			uiScreenFx.style.width = holeWidth;
			uiScreenFx.style.height = 0.636f * stageHeight;
		}
		// The machine keeps a fixed unscaled box of LAND_REELS_W by 220 that is centred in the
		// hole. The style scale then shrinks or grows it about its centre, the UI Toolkit default
		// origin, so it stays centred.
		uiMachine.style.width = LAND_REELS_W;
		uiMachine.style.height = 220f;
		uiMachine.style.left = holeLeft + (holeWidth - LAND_REELS_W) * 0.5f;
		float machineTop = holeTop + (holeHeight - 220f) * 0.5f - LAND_REELS_LIFT * stageHeight;
		uiMachine.style.top = machineTop;
		// The smaller ratio keeps the whole reel box inside the hole on both axes.
		float scale = Mathf.Min(holeWidth / LAND_REELS_W, holeHeight / 220f);
		uiMachine.style.scale = new Scale(new Vector2(scale, scale));
		LayoutPlateBarUITK(width, height, stageWidth);
		LayoutLandBalance(height, y, machineTop, scale);
		if (uiInfoBtn != null)
		{
			float infoSize = ((uiInfoBtn.resolvedStyle.width > 1f) ? uiInfoBtn.resolvedStyle.width : 36f);
			uiInfoBtn.style.left = LAND_TITLE_R * stageWidth + 10f;
			uiInfoBtn.style.top = LAND_TITLE_CY * stageHeight - infoSize * 0.5f;
		}
	}
	/// <summary>
	/// Centres and scales the balance bar in the gap between the machine's bottom and the top of
	/// the bottom bar, in stage coordinates. It does nothing while the balance is parented to the
	/// bar.
	/// </summary>
	private void LayoutLandBalance(float h, float stageTop, float machineTop, float s)
	{
		if (uiBal == null || uiBal.parent == uiLandBar)
		{
			return;
		}
		float balHeight = uiBal.resolvedStyle.height;
		if (balHeight <= 1f)
		{
			// Before layout resolves, the height reads as near zero, so 60 stands in to avoid
			// dividing by it.
			balHeight = 60f;
		}
		float barHeight = ((uiLandBar != null) ? uiLandBar.resolvedStyle.height : 0f);
		// The 220-tall box is scaled about its centre, so its bottom is machineTop + 110 + 110 *
		// s.
		float machineBottom = machineTop + 110f * (1f + s);
		float y = h - stageTop - barHeight;
		float spaceTop = machineBottom + 10f;
		float spaceBottom = y - 10f;
		// For example, a 90-unit gap with a 60-unit bar gives 1.5, which is clamped to 1. The bar
		// never grows above its natural size.
		float balScale = Mathf.Clamp((spaceBottom - spaceTop) / balHeight, STOP_ZETA, 1f);
		uiBal.style.scale = new Scale(new Vector2(balScale, balScale));
		uiBal.style.bottom = StyleKeyword.Null;
		uiBal.style.top = (spaceTop + spaceBottom) * 0.5f - balHeight * 0.5f;
	}
	private void DressBonusRowUITK()
	{
		if (uiBonusRow != null)
		{
			uiBonusRow.Q<Label>(null, "bt")?.AddToClassList("komik");
			VisualElement clip = UITK.E("bonus-gleam-clip");
			clip.pickingMode = PickingMode.Ignore;
			VisualElement gleam = UITK.E("bonus-gleam");
			gleam.pickingMode = PickingMode.Ignore;
			gleam.style.backgroundImage = new StyleBackground(UITK.GradientH("#FFFFFF00,#FFE9A0C0,#FFFFFF00"));
			clip.Add(gleam);
			uiBonusRow.Insert(0, clip);
			VisualElement row = uiBonusRow;
			// The beat class toggles every 420 ms only while the row carries bonusrow--fury.
			// Without that class, beat is removed.
			row.schedule.Execute(delegate
			{
				if (row.ClassListContains("bonusrow--fury"))
				{
					row.ToggleInClassList("beat");
				}
				else
				{
					row.RemoveFromClassList("beat");
				}
			}).Every(420L);
			// Every 2400 ms in fury mode, the gleam gets the pass class for 650 ms.
			gleam.schedule.Execute(delegate
			{
				if (row.ClassListContains("bonusrow--fury"))
				{
					gleam.AddToClassList("pass");
					gleam.schedule.Execute(delegate
					{
						gleam.RemoveFromClassList("pass");
					}).StartingIn(650L);
				}
			}).Every(2400L);
		}
	}
	/// <summary>
	/// The amount is a delegate, so the figure is read when the tip opens rather than when it is
	/// registered. Amounts of zero or below give an empty message. Hover tips are registered only
	/// on devices that are not touch-first, while a click toggles the mobile tip on every device.
	/// </summary>
	private static void ExactTip(VisualElement at, string title, Func<long> amount)
	{
		if (at != null)
		{
			at.pickingMode = PickingMode.Position;
			if (!UITK.TouchFirst)
			{
				at.RegisterCallback<PointerEnterEvent>(delegate
				{
					BdTip.Show(at, title, (amount() > 0) ? (BradaRio.GetCleanNumber(amount()) + " <sprite name=clintz>") : "");
				});
				at.RegisterCallback<PointerLeaveEvent>(_ => BdTip.HideHover());
			}
			UITK.OnClick(at, delegate
			{
				string message = ((amount() > 0) ? (BradaRio.GetCleanNumber(amount()) + " <sprite name=clintz>") : "");
				BdTip.ToggleMobile(at, title, message);
			});
		}
	}
	/// <summary>
	/// Returns the value label so the caller can update that session figure later.
	/// </summary>
	private Label SessCol(VisualElement parent, string key)
	{
		VisualElement column = UITK.E("c");
		column.Add(UITK.L("k", key));
		Label label = UITK.L("v komik", "0");
		column.Add(label);
		parent.Add(column);
		return label;
	}
	private bool uitkAuto => P.Auto;
	private void OnAutoSpinUITK()
	{
		P.ToggleAuto();
		if (uiAutoBtn != null)
		{
			uiAutoBtn.EnableInClassList("on", uitkAuto);
		}
		SetAutoHaloUITK(uitkAuto);
		RefreshPlateButtonUITK(3);
		// Turning auto on while idle starts a spin at once.
		if (uitkAuto && !uitkSpinning)
		{
			OnSpinUITK();
		}
	}
	private void CloseSlotUITK()
	{
		// The back button first closes an open happy-hour sheet. Only a later press, once
		// P.TryClose() returns true, shuts the popup.
		if (HappyHourSheetOpen)
		{
			CloseHappyHourSheetUITK();
		}
		else if (P.TryClose())
		{
			SlotSvc.Sound.StopMusic(true);
			ComboZoomCancelUITK();
			TopBarView.ClintzOverride = null;
			TopBarView.Instance?.RefreshMoney();
			gameObject.SetActive(false);
		}
	}
	/// <summary>
	/// Unlike CloseSlotUITK, this skips the TryClose check and also closes the happy-hour sheet. It
	/// does nothing when the popup is already inactive.
	/// </summary>
	public void ForceCloseUITK()
	{
		if (gameObject.activeSelf)
		{
			SlotSvc.Sound.StopMusic(true);
			ComboZoomCancelUITK();
			P.ForceClose();
			TopBarView.ClintzOverride = null;
			TopBarView.Instance?.RefreshMoney();
			CloseHappyHourSheetUITK();
			gameObject.SetActive(false);
		}
	}
	private static bool IsSideReel(int r)
	{
		return r == 1 || r == 5;
	}
	private void FadeReelEdgesUITK()
	{
		for (int i = 1; i <= 5; i++)
		{
			VisualElement reel = uiReels[i];
			VisualElement ribbon = uiRibbons[i];
			if (reel == null || ribbon == null || reel.panel == null)
			{
				continue;
			}
			Rect reelBound = reel.worldBound;
			if (reelBound.height <= 0f)
			{
				continue;
			}
			for (int j = 0; j < ribbon.childCount; j++)
			{
				VisualElement cell = ribbon[j];
				Rect cellBound = cell.worldBound;
				if (!(cellBound.height <= 0f))
				{
					// This is the fraction of the cell inside the reel's bounds. For example, a
					// 40-tall cell with 10 units inside gives 0.25, which SmoothStep turns into an
					// opacity of about 0.156.
					float visible = Mathf.Clamp01((Mathf.Min(cellBound.yMax, reelBound.yMax) - Mathf.Max(cellBound.yMin, reelBound.yMin)) / cellBound.height);
					float opacity = ((!(visible >= 0.98f)) ? Mathf.SmoothStep(0f, 1f, visible) : 1f);
					// The value is written only when it moves by more than 0.01, which avoids
					// restyling cells every frame.
					if (Mathf.Abs(cell.resolvedStyle.opacity - opacity) > 0.01f)
					{
						cell.style.opacity = opacity;
					}
				}
			}
		}
	}
	/// <summary>
	/// Nudge art is cut into 4 slices. On a 3-row reel, position 2 takes slice 3 so that the bottom
	/// of the art still shows: rows 3 with pos 2 gives 3, while pos 0 and pos 1 stay as they are.
	/// </summary>
	private static int NudgeSlice(int pos, int rows)
	{
		if (rows < 4 && pos >= rows - 1)
		{
			return 3;
		}
		return pos;
	}
	private Sprite NudgeSliceSprite(int design, int slice)
	{
		if (uiNudges == null || design < 0 || design >= uiNudges.Length || uiNudges[design] == null)
		{
			return null;
		}
		// Slices are cached per design and slice pair, so each sprite is created only once.
		if (nudgeSlices.TryGetValue((design, slice), out var cached))
		{
			return cached;
		}
		Sprite source = uiNudges[design];
		Rect rect = source.rect;
		float sliceHeight = rect.height / 4f;
		// Texture rects grow upward, so slice 0 is the top band. For a 400-tall sprite, slice 0
		// starts at rect.y + 300 and slice 3 at rect.y.
		Sprite sliceSprite = Sprite.Create(source.texture, new Rect(rect.x, rect.y + rect.height - sliceHeight * (slice + 1), rect.width, sliceHeight), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
		nudgeSlices[(design, slice)] = sliceSprite;
		return sliceSprite;
	}
	/// <summary>
	/// Returns the highest Multiplier among slots with ID 13. It returns 0 for a null list or when
	/// there are none.
	/// </summary>
	private static int NudgeMultiplier(List<SlotInMachine> slots)
	{
		int best = 0;
		if (slots != null)
		{
			foreach (SlotInMachine item in slots)
			{
				if (item.ID == 13 && item.Multiplier > best)
				{
					best = item.Multiplier;
				}
			}
		}
		return best;
	}
	private void RenderDefaultGridUITK()
	{
		for (int i = 1; i <= 5; i++)
		{
			VisualElement ribbon = uiRibbons[i];
			if (ribbon != null)
			{
				ribbon.style.translate = new Translate(0f, 0f);
				ribbon.Clear();
				int rows = (IsSideReel(i) ? 3 : 4);
				for (int j = 0; j < rows; j++)
				{
					ribbon.Add(SlotCellVE(new SlotInMachine(Random.Range(1, 11)), j, 0, blurred: false));
				}
			}
		}
	}
	private void RenderSpinResultStatic(SlotSpin spin)
	{
		for (int i = 1; i <= 5; i++)
		{
			VisualElement ribbon = uiRibbons[i];
			ribbon.style.translate = new Translate(0f, 0f);
			ribbon.Clear();
			// A null spin or a missing reel leaves that ribbon empty. Extra slots beyond the row
			// count are dropped.
			if (spin != null && spin.SlotsByReel.TryGetValue(i, out var slots) && slots != null)
			{
				int rows = (IsSideReel(i) ? 3 : 4);
				int count = Mathf.Min(rows, slots.Count);
				// Slots are added from the last index to the first, so ribbon child 0 holds the
				// highest position.
				for (int pos = count - 1; pos >= 0; pos--)
				{
					ribbon.Add(SlotCellVE(slots[pos], NudgeSlice(pos, rows), 0, blurred: false));
				}
			}
		}
	}
	private VisualElement SlotCellVE(SlotInMachine slot, int position, int nudgeRandom, bool blurred)
	{
		VisualElement cell = UITK.E("scell");
		// userData keeps the slot on the cell for later lookups. An ID outside 0 to 13 yields a
		// blank cell.
		cell.userData = slot;
		if (slot == null || slot.ID < 0 || slot.ID > 13)
		{
			return cell;
		}
		Sprite sprite = null;
		if (slot.ID == 13)
		{
			cell.AddToClassList("scell-nudge");
			sprite = NudgeSliceSprite(nudgeRandom, position);
			if (sprite != null)
			{
				VisualElement nudgeImg = UITK.E("scell-nudge-img");
				nudgeImg.style.backgroundImage = new StyleBackground(sprite);
				nudgeImg.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
				nudgeImg.pickingMode = PickingMode.Ignore;
				cell.Add(nudgeImg);
				// Clearing the sprite stops the nudge slice from also being set as the cell
				// background below.
				sprite = null;
			}
			// Only the end slices of a nudge, positions 0 and 3, carry the multiplier label.
			if (position == 0 || position == 3)
			{
				Label label = UITK.L("smult komik", "x1");
				label.pickingMode = PickingMode.Ignore;
				cell.Add(label);
			}
		}
		else
		{
			Sprite[] array = (blurred ? uiBlurred : uiIcons);
			if (array != null && slot.ID < array.Length)
			{
				sprite = array[slot.ID];
			}
		}
		if (sprite != null)
		{
			cell.style.backgroundImage = new StyleBackground(sprite);
		}
		return cell;
	}
	private bool CanSpinUITK()
	{
		return P.CanSpin();
	}
	private void RefreshSpinHeldUITK()
	{
		bool held = !CanSpinUITK();
		// The plate buttons refresh only when the held or spinning state actually changes.
		if (held != spinHeld || uitkSpinning != plateSpinning)
		{
			spinHeld = held;
			plateSpinning = uitkSpinning;
			RefreshPlateButtonsUITK();
		}
	}
	private void OnSpinUITK()
	{
		if (!CanSpinUITK())
		{
			return;
		}
		long bet = P.BeginSpin();
		RefreshSpinHeldUITK();
		SlotSvc.Sound.PlaySFX("slotmachine_reel_start_*", 1f);
		PreRollReelsUITK();
		// The post-bet balance is captured before the request, and the success callback shows that
		// value.
		long clintzAfter = SlotSvc.Clintz - bet;
		VisualElement betAnchor = Composition.BetAnchor();
		if (betAnchor != null)
		{
			GenericFXsUI.Instance.SpawnFadingTextFromElement("-" + BradaRio.GetCleanNumber(bet) + " <sprite name=clintz>", goUp: false, GenericFXsUI.TEXT_COLOR.HIT_LIFE, betAnchor, 1f, SCREEN_FIRE_RISE_S, alternate: false);
		}
		SlotSvc.Spin((int)bet, delegate(List<SlotSpin> spins, int won, List<Reward> rewards)
		{
			P.ResetSpecials();
			SetShownClintz(clintzAfter);
			OnStartSpinUITK(spins, rewards);
		}, delegate
		{
			P.SpinFailed();
			LandAbortedSpinUITK();
		});
	}
	private void OnStartSpinUITK(List<SlotSpin> spins, List<Reward> rewards)
	{
		// An empty result is handled the same way as a failed request.
		if (spins == null || spins.Count == 0)
		{
			P.SpinFailed();
			LandAbortedSpinUITK();
			return;
		}
		uitkUnclipHolds = 0;
		SetWinPulseUnclipped(unclipped: false);
		P.CountSpin();
		RefreshSessionInfosUITK();
		// Effects are reset and the reel ambience started here only when preRolled is not set. The
		// flag is then cleared for the next call.
		if (!preRolled)
		{
			fxReduced = DimensionalTransitionManager.ReducedEffects;
			StopNotablePulseUITK();
			ClearWinRevealUITK();
			SlotSvc.Sound.PlayAmbience("ambience_slotmachine_reel_loop", false, 1f);
		}
		preRolled = false;
		SlotSpin spin = spins[0];
		int done = 0;
		for (int j = 1; j <= 5; j++)
		{
			int r = j;
			spin.SlotsByReel.TryGetValue(r, out var slots);
			SpinReelUITK(r, slots ?? new List<SlotInMachine>(), FAKE_COUNTS[r - 1], delegate
			{
				// The fifth completed reel triggers the end step. The win sums GetWinnedClintz
				// over every spin still in the list. Rewards come from the first spin that has
				// any, then from the rewards passed in, and otherwise are null.
				if (++done == 5)
				{
					int num = (int)spins.Sum((SlotSpin s) => s.GetWinnedClintz(SlotSvc.Player.Player.LevelNumber));
					List<Reward> rewards2 = ((spins.FirstOrDefault((SlotSpin s) => s.Rewards != null && s.Rewards.Count > 0) is SlotSpin slotSpin && slotSpin.Rewards != null && slotSpin.Rewards.Count > 0) ? slotSpin.Rewards : ((rewards == null || rewards.Count <= 0) ? null : rewards));
					// The landed spin is played: the bonus rounds go on with the spins left, and none left ends them.
					spins.RemoveAt(0);
					this.OnEndSpinUITK(spins, num, rewards2);
				}
			});
		}
	}
	private void OnEndSpinUITK(List<SlotSpin> spins, long clintzWon, List<Reward> rewards)
	{
		SlotSvc.Sound.PlaySFX("slotmachine_cash_*", 1f);
		// With no spins left, the shown balance tweens to the real SlotSvc.Clintz, and coins fly
		// for the difference. Rewards are shown at once, without waiting for the tween.
		if (spins == null || spins.Count == 0)
		{
			long shown = uitkShownClintz;
			FlyCoinsToBalanceUITK(SlotSvc.Clintz - shown);
			AcuteTweens.TweenLong(shown, SlotSvc.Clintz, WIN_SCALE, delegate(long v)
			{
				SetShownClintz(v);
			}, delegate
			{
				P.AddWon(clintzWon);
				RefreshSessionInfosUITK();
				// Leaving bonus play swaps back to the classic background behind the eye mask
				// before the machine is readied.
				if (uitkBonusMode)
				{
					EyeMaskCloseUITK(delegate
					{
						ShowClassicBgUITK();
						EyeMaskOpenUITK(delegate
						{
							AfterSpinReadyUITK();
						});
					});
				}
				else
				{
					AfterSpinReadyUITK();
				}
			});
			if (rewards != null && rewards.Count > 0)
			{
				SlotSvc.ShowRewards(rewards);
			}
			return;
		}
		if (clintzWon > 0)
		{
			long from = uitkShownClintz;
			FlyCoinsToBalanceUITK(clintzWon);
			AcuteTweens.TweenLong(from, from + clintzWon, WIN_SCALE, delegate(long v)
			{
				SetShownClintz(v);
			}, delegate
			{
				P.AddWon(clintzWon);
				RefreshSessionInfosUITK();
			});
		}
		// The first bonus spin switches to the bonus background and ignites fury, then continues
		// after 500 ms. Later bonus spins continue after 700 ms.
		if (!uitkBonusMode)
		{
			EyeMaskCloseUITK(delegate
			{
				ShowBonusBgUITK();
				EyeMaskOpenUITK(delegate
				{
					FuryIgniteUITK();
					SetBonusLeftUITK(spins);
					UITK.Once(uiSheet, delegate
					{
						OnStartSpinUITK(spins, rewards);
					}, 500L);
				});
			});
		}
		else
		{
			SetBonusLeftUITK(spins);
			UITK.Once(uiSheet, delegate
			{
				OnStartSpinUITK(spins, rewards);
			}, 700L);
		}
	}
	private void AfterSpinReadyUITK()
	{
		P.SpinReady();
		RefreshBetUITK();
		StartNotablePulseUITK();
		// Auto play queues the next spin 200 ms later. Happy hour refreshes only outside auto and
		// bonus play.
		if (uitkAuto)
		{
			UITK.Once(uiSheet, NextAutoSpinUITK, 200L);
		}
		else if (!uitkBonusMode)
		{
			RefreshHappyHourUITK();
		}
	}
	private void NextAutoSpinUITK()
	{
		if (uitkAuto && !uitkSpinning)
		{
			if (CanSpinUITK())
			{
				OnSpinUITK();
			}
			else
			{
				OnAutoSpinUITK();
			}
		}
	}
	private IEnumerable<VisualElement> VisibleCellsUITK(int r)
	{
		VisualElement ribbon = uiRibbons[r];
		int rows = (IsSideReel(r) ? 3 : 4);
		// A ribbon with more children than rows has an extra first child, which is skipped. For
		// example, a side reel with 5 children yields indices 1 to 3.
		int start = ((ribbon.childCount > rows) ? 1 : 0);
		for (int i = start; i < start + rows && i < ribbon.childCount; i++)
		{
			yield return ribbon[i];
		}
	}
}
