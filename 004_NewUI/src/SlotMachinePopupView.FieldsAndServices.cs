/*
 * Holds the state, constants and service wiring for the slot machine popup. It keeps per-reel
 * motion records, fixed-size pools for sparks, flares and highlighted cells, shader property IDs,
 * and plate layout tables. Bet, bonus and session values are read straight through from P on every
 * access. Instance lazily builds the view from a prefab and keeps it across scene loads. SlotSvc
 * and SlotMachineServices route sound, player, spin and save access through one place. Show and
 * Hide hand off to the UITK open and close routines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

public partial class SlotMachinePopupView : MonoBehaviour, global::ISlotMachinePopupViewCompositionHost
{
	/// <summary>
	/// Passes the platform and this view, as host, to UiCompositions.Create, which is typed by the
	/// host and composition interfaces.
	/// </summary>
	private global::ISlotMachinePopupViewComposition CreateComposition(global::UR.Game.Screens.UiPlatform p)
	=> UR.Game.Screens.UiCompositions.Create<global::ISlotMachinePopupViewCompositionHost, global::ISlotMachinePopupViewComposition>(p, this);

	private class WinningSymbol
	{
		public int ID { get; set; }
		public bool InFirstReel { get; set; }
		public bool InSecondReel { get; set; }
		public bool InThirdReel { get; set; }
		public bool InFourthReel { get; set; }
		public bool InFifthReel { get; set; }

		/// <summary>
		/// True only when the symbol is flagged in each of the first three reels; the fourth and
		/// fifth reel flags do not affect the result.
		/// </summary>
		public bool HasConnected()
		{
			return InFirstReel && InSecondReel && InThirdReel;
		}
	}

	#region Fields
	/// <summary>
	/// Not cached here, so every read reflects P's current list; btm depends on that.
	/// </summary>
	private List<int> bets { get { return P.Bets; } }

	private int currentBetIndex { get { return P.BetIndex; } }

	private enum ReelPhase { Idle, WindUp, Roll, Brake, Settle }

	private struct ReelItem
	{
		public SlotInMachine Slot; public int Icon, Pos; public bool Blur;
	}

	/// <summary>
	/// Mutable per-reel record advanced through ReelPhase. Queue is preallocated with capacity 64
	/// so typical additions avoid regrowth. SquashT starts at -1f, like the other timers in this
	/// class, rather than 0.
	/// </summary>
	private sealed class ReelRun
	{
		public ReelPhase Phase; public bool Open; public int Inserted, Landing, Rows, NudgeDesign;
		public float PhaseT, X, V; public float BrakeX0, BrakeV0, BrakeA, BrakeEnd, HitV;
		public System.Action OnDone;
		public readonly List<ReelItem> Queue = new List<ReelItem>(64);

		public readonly ReelItem[] Snapshot = new ReelItem[4];
		public bool LandedThisSpin; public float JoltT, JoltAmp;
		public int NotableMask;
		public bool FlashOn, FlashGold;
		public bool LightGold, LightShown; public float FlashT, FlashPeak, FlashDecay;
		public float LightA;

		public float SquashT = -1f;
	}
	/// <summary>
	/// Six slots that start null because ReelRun is a class, so each one must be created before its
	/// fields are used.
	/// </summary>
	private readonly ReelRun[] reelRuns = new ReelRun[6];
	private float motionLastT = -1f;
	private readonly VisualElement[] uiReelLights = new VisualElement[6];


	private struct Flare
	{
		public VisualElement El; public float T; public bool On;
	}
	private struct Spark
	{
		public VisualElement El; public float Life, T, X, Y, Vx, Vy, Size, G, Drag;
		public bool On, Shown;
	}
	private struct WinCell
	{
		public VisualElement Cell; public float T; public bool Classed;
	}
	/// <summary>
	/// Spark is a struct, so 4 * 12 = 48 value slots exist up front. Changes must be written
	/// through the array index (for example sparks[i].T), because editing a local copy leaves the
	/// pool unchanged.
	/// </summary>
	private readonly Spark[] sparks = new Spark[4 * 12];
	private readonly Flare[] flares = new Flare[3];

	private float spinPunchT = -1f;
	private float spinWaveT = -1f;
	private float spinPopT = -1f;
	private float spinHaloA = -1f;

	private readonly WinCell[] winCells = new WinCell[24];
	private readonly VisualElement[] dimmedCells = new VisualElement[24];
	private float dimT = -1f;
	private float bigWinT = -1f;
	private readonly VisualElement[] notableCells = new VisualElement[20];

	private readonly Label[] uiPlateBtns = new Label[4];

	private readonly bool[] plateBtnDown = new bool[4];

	private readonly VisualElement[] uiPlateSlots = new VisualElement[3];

	/// <summary>
	/// ValueTuple keys compare by value, so the same pair of ints always resolves to the same
	/// cached sprite.
	/// </summary>
	private readonly Dictionary<ValueTuple<int, int>, Sprite> nudgeSlices = new Dictionary<ValueTuple<int, int>, Sprite>();
	private readonly VisualElement[] uiReels = new VisualElement[6];
	private readonly VisualElement[] uiRibbons = new VisualElement[6];
	private readonly int[] uiReelNudgeDesign = new int[6];

	/// <summary>
	/// PropertyToID returns the same int for the same name, so BlazeAspectId, ScreenFxAspectId and
	/// SmokeAspectId are equal, and so are the two _Progress IDs.
	/// </summary>
	static readonly int BlazeProgressId = Shader.PropertyToID("_Progress");
	static readonly int BlazeAspectId = Shader.PropertyToID("_Aspect");
	static readonly int BlazeCoreId = Shader.PropertyToID("_Core"), BlazeMidId = Shader.PropertyToID("_Mid"), BlazeTipId = Shader.PropertyToID("_Tip");
	static readonly Color FuryCore = new Color(.2f, .02f, 0f), FuryMid = new Color(.96f, .24f, .03f), FuryTip = new Color(1f, .86f, .38f);
	static readonly Color ClassicCore = new Color(.0f, .03f, .14f), ClassicMid = new Color(.04f, .32f, .95f), ClassicTip = new Color(.4f, .88f, 1f);

	/// <summary>
	/// Four entries, the same count as PLATE_BUTTONS, uiPlateBtns and plateBtnDown.
	/// </summary>
	static readonly Vector2[] PLATE_SOCKETS = new Vector2[] {
		new Vector2(660, 150f), new Vector2(976, 136.5f), new Vector2(1285, 149f), new Vector2(1567.5f, 161.5f),
	};
	/// <summary>
	/// Three rectangles, matching the three uiPlateSlots. For example, the first rectangle spans
	/// 649 - 330 = 319 units wide and 334 - 270 = 64 high.
	/// </summary>
	static readonly Vector4[] PLATE_SLOTS = new Vector4[] // x0 y0 x1 y1
	{ new Vector4(330, 270, 649, 334), new Vector4(781, 270, 1157, 334), new Vector4(1301, 270, 1653, 335) };
	static readonly string[] PLATE_BUTTONS = new string[] { "min", "spin", "max", "auto" };
	static readonly int ScreenFxAspectId = Shader.PropertyToID("_Aspect");
	static readonly int ScreenFxProgressId = Shader.PropertyToID("_Progress");
	static readonly int SmokeAspectId = Shader.PropertyToID("_Aspect"), SmokeShadeId = Shader.PropertyToID("_Shade"), SmokeBodyId = Shader.PropertyToID("_Body"), SmokeGlowId = Shader.PropertyToID("_Glow"), SmokeSpeedId = Shader.PropertyToID("_Speed"), SmokeOpacityId = Shader.PropertyToID("_Opacity");

	private sealed class FxLayer { public VisualElement El; public RenderTexture Rt; public Material Mat; public bool DrawnStill; }
	#endregion
	#region Properties  
	public static SlotMachinePopupView Instance
	{
		get
		{
			if (instance == null)
			{
				var original = Resources.Load<GameObject>(PREFAB_PATH);
				if (original == null)
				{
					return null;
				}




				var gameObject = UnityEngine.Object.Instantiate(original);
				gameObject.name = original.name;
				UnityEngine.Object.DontDestroyOnLoad(gameObject);
				instance = gameObject.GetComponent<SlotMachinePopupView>();
			}
			return instance;
		}
	}

	private int bonusSpinsLeft { get { return P.BonusSpinsLeft; } }
	private int bonusMultiplier { get { return P.BonusMultiplier; } }

	int sessionSpinsCount { get { return P.SessionSpins; } }

	long sessionClintzSpentCount { get { return P.SessionSpent; } }

	long sessionClintzWonCount { get { return P.SessionWon; } }

	bool canBack { get { return P.CanBack; } }

	private static readonly int[] FAKE_COUNTS = new int[] { 18, 25, 32, 39, 46 };

	/// <summary>
	/// Both tables have five entries. The sound rows grow from one pattern to three as the floor
	/// rises.
	/// </summary>
	private static readonly long[] WIN_TIER_FLOOR = { 10, 20, 40, 100, 500 };
	private static readonly string[][] WIN_TIER_SFX = {
		new[] { "slotmachine_bigwin_*" },
		new[] { "slotmachine_megawin_*" },
		new[] { "slotmachine_supermegawin_*" },
		new[] { "slotmachine_supermegawin_*", "slotmachine_megawin_*" },
		new[] { "slotmachine_supermegawin_*", "slotmachine_megawin_*", "slotmachine_bigwin_*" },
	};
	#endregion

	private static class SlotSvc
	{
		private const string SESSION_PANEL_X = "TEMPLE_SESSION_X";
		private const string SESSION_PANEL_Y = "TEMPLE_SESSION_Y";
		private const string SESSION_PANEL_FOLDED = "TEMPLE_SESSION_FOLDED";

		public static SoundMng Sound { get { return SoundMng.Instance; } }
		public static PlayerMng Player { get { return PlayerMng.Instance; } }
		public static long Clintz { get { return PlayerMng.Instance.Player.Clintz; } }
		public static NewUI.TopBarView TopBar { get { return NewUI.TopBarView.Instance; } }
		public static SettingsUITKView Settings { get { return SettingsUITKView.Instance; } }
		public static void ShowFaq() => GenericToolTipView.Instance.ShowFAQ(196);
		public static void ShowRewards(List<Reward> rewards) => RewardsView.Instance.ShowRewards(rewards, null, null, null);
		public static void Spin(int bet, Action<List<SlotSpin>, int, List<Reward>> done, Action failed) => SlotMachineHandler.SpinSlotMachine(bet, done, failed);
		public static void GetHappyHour(Action<TempleHappyHour> done) => SlotMachineHandler.GetHappyHour(done);
		/// <summary>
		/// The position falls back to home unless both the X and Y keys exist; for example, a saved
		/// X with no Y still yields home. Only the FOLDED key decides saved and folded.
		/// </summary>
		public static void LoadSessionPanel(Vector2 home, bool homeFolded, out Vector2 frac, out bool folded, out bool saved)
		{
			saved = SaveHandler.HasValue(SESSION_PANEL_FOLDED);
			frac = SaveHandler.HasValue(SESSION_PANEL_X) && SaveHandler.HasValue(SESSION_PANEL_Y)
				? new Vector2(SaveHandler.GetValue<float>(SESSION_PANEL_X), SaveHandler.GetValue<float>(SESSION_PANEL_Y)) : home;
			folded = SaveHandler.HasValue(SESSION_PANEL_FOLDED) ? SaveHandler.GetValue<bool>(SESSION_PANEL_FOLDED) : homeFolded;
		}
		/// <summary>
		/// Writes all three keys, so a later LoadSessionPanel reports saved as true and reads back
		/// this position.
		/// </summary>
		public static void SaveSessionPanel(Vector2 frac, bool folded)
		{
			SaveHandler.SetValue(SESSION_PANEL_X, frac.x);
			SaveHandler.SetValue(SESSION_PANEL_Y, frac.y);
			SaveHandler.SetValue(SESSION_PANEL_FOLDED, folded);
		}
	}

	private sealed class SlotMachineServices : UR.Game.Screens.SlotMachine.ISlotMachineServices
	{
		public long PlayerId { get { return PlayerMng.Instance.Player.ID; } }
		public long Clintz { get { return PlayerMng.Instance.Player.Clintz; } }
		/// <summary>
		/// Key presence decides this, not the stored value.
		/// </summary>
		public bool FaqSeen { get { return SaveHandler.HasValue("FAQ_SLOT"); } }
		public void MarkFaqSeen() => SaveHandler.SetValue("FAQ_SLOT", true);
		public void ShowFaq() { GenericToolTipView.Instance.ShowFAQ(196); }
		public void LoadBets(Action<List<int>> done) => SlotMachineHandler.GetSlotMachineData(b => done(b));
	}

	#region UITK logic
	#region Details panel
	static readonly Color GoldCrown = (Color32)new Color32(0xff, 0xfc, 0xde, 0xff);
	static readonly Color GoldMid = (Color32)new Color32(0xff, 0xd4, 0x24, 0xff);
	static readonly Color GoldFoot = (Color32)new Color32(0xce, 0x70, 0x00, 0xff);
	#endregion

	/// <summary>
	/// Returns 0 for a null or empty list. Otherwise currentBetIndex must be a valid index; for
	/// example, bets {10, 50, 100} with index 1 gives 50.
	/// </summary>
	long btm() => bets != null && bets.Count > 0 ? bets[currentBetIndex] : 0;
	long bto() => sessionClintzSpentCount;
	long btp() => sessionClintzWonCount;
	#endregion



	#region My
	#region Events
	/// <summary>
	/// The first view to wake keeps the slot, and later copies do not replace it.
	/// </summary>
	void Awake()
	{
		if (instance == null)
		{
			instance = this;
		}
	}


	public void Show() => ShowUITK();
	public void Hide()
	{
		CloseSlotUITK();


	}

	public void OnInfos()
	{
		SlotMachinePopupView.SlotSvc.ShowFaq();
	}

	/// <summary>
	/// Passes the number of nudges, or 0 when uiNudges is null, so P always receives a count.
	/// </summary>
	int GetAvailableNudge()
	{
		return P.NextNudgeDesign(uiNudges != null ? uiNudges.Length : 0);
	}
	#endregion



	#region Animations
	#region Win capsules
	/// <summary>
	/// Zoom values start at 1f, meaning no scaling until an animation changes them.
	/// </summary>
	float comboZoomCur = 1f;

	float comboZoomHold = 1f, comboZoomFrom = 1f;
	#endregion
	#endregion
	#endregion
}
