/*
 * Drives the Rift game-over panel, holds the state for the HUD's map, rails, tags and pills, and
 * adds a d-pad navigation scope over the rift's 3D cards and perks. The game-over methods return
 * early until the view is built and the panel exists, then hand claiming, stat refresh, rewards
 * and closing to the presenter, while RenderRunStats writes the presenter's stats into labels.
 * HudRun and HudRewards implement the presenter-side interfaces by reading the rift and player
 * singletons or opening the rewards preview. RiftNavScope is created by Attach and registered with
 * UINavMng. It rebuilds its target list on every move, picks the next target by a
 * forward-plus-lateral score, and re-places the shared ring on that target each LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TMPro;
using DG.Tweening;
using UR;
using UR.Game.Screens.RiftHud;


namespace NewUI
{
    // RiftHUDUITKView — Rift HUD render layer: game-over panel (run stats, rewards, XP, share)
    // plus the state for card tags, lane pills, rails and the map.
    // ════════════════════════════════════════════════════════════════════════════
    public partial class RiftHUDUITKView
    {
        // ── Card + perk in-world anchor tags ─────────────────────────────────────
        private readonly Dictionary<Transform, CardTag> cardTags = new Dictionary<Transform, CardTag>();
        private readonly List<Transform> deadCardTags = new List<Transform>();

        /// <summary>
        /// Runs only if the presenter accepts the claim. Each stats cell gets the "pre" class and
        /// loses it on a staggered timer, so the cells settle one after another. The n-th cell
        /// clears at 60 + KO_SETTLE_MS*n ms; if KO_SETTLE_MS were 40, the first three would clear
        /// at 60, 100 and 140 ms.
        /// </summary>
        private void OnClaimRewards()
        {
            if (!presenter.Claim()) return;
            int n = 0;
            foreach (VisualElement s in goStatsWrap.Children())
            {
                VisualElement el = s;
                el.AddToClassList("pre");
                // n++ is evaluated here, while the delay is computed, so each cell gets its own
                // slot even though the callbacks run later.
                el.schedule.Execute(() => el.RemoveFromClassList("pre"))
                    .StartingIn(60 + KO_SETTLE_MS * n++);
            }
        }

        /// <summary>
        /// Only asks the presenter to refresh its stats; this method writes no labels itself.
        /// </summary>
        public void RefreshGameOver()
        {
            if (!built || goPanel == null) return;
            presenter.RefreshRunStats();
        }

        private void RenderRunStats()
        {
            // Stops if no stats are available yet, so the labels keep whatever they showed before.
            if (!built || goPanel == null || !presenter.HasRunStats) return;
            UR.Game.Screens.RiftHud.RiftRunStats r = presenter.RunStats;
            goFightsVal.text = r.Fights.ToString();
            goStageVal.text = r.Stage.ToString();
            goTimeVal.text = BradaRio.GetTimerTextFromSecondsLeft(r.ElapsedSeconds, false, 8, true, false);
            goWinsVal.text = r.Wins.ToString();
            goLossVal.text = r.Losses.ToString();
            goPicksVal.text = r.Picks.ToString();
            // Lives are shown as the two formatted counts joined by "/", current first and maximum
            // second.
            goLifeVal.text = BradaRio.GetCleanNumber(r.Lives) + "/" + BradaRio.GetCleanNumber(r.MaxLives);
        }

        /// <summary>
        /// A null list returns before anything is cleared, so the old reward cells stay. Otherwise
        /// the old cells are removed before the presenter gets the new list, so repeated calls
        /// don't stack cells.
        /// </summary>
        public void SetRiftRewards(List<global::Reward> rewards)
        {
            if (!built || goRewards == null || rewards == null) return;
            ClearGoRewardItems();
            presenter.SetRewards(rewards);
        }

        public void SetRiftXP(int xp)
        {
            if (!built || goXpRow == null) return;
            // Zero or negative XP hides the whole row. The value text is written only when the row
            // is shown, so a hidden row keeps its last text.
            goXpRow.style.display = xp > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (xp > 0) goXpVal.text = BradaRio.GetCleanNumber(xp);
        }

        /// <summary>
        /// Tears down in order: reward cells, reward camera binding, the open preview, the panel,
        /// then the presenter's game-over state. Clearing boundRiftResult last turns any later
        /// share click into a no-op.
        /// </summary>
        public void HideGameOver()
        {
            if (!built || goPanel == null) return;
            ClearGoRewardItems();
            UnbindGoRewardsCamera();
            if (RewardsPreview.IsOpen) RewardsPreview.Hide();
            goPanel.style.display = DisplayStyle.None;
            presenter.CloseGameOver();
            boundRiftResult = null;
        }

        private void OnShareClicked()
        {
            // Ignored when no result is bound or after a share has already succeeded, which is
            // marked by the "done" class.
            if (boundRiftResult == null || goShareBtn.ClassListContains("done")) return;
            // The button stays disabled with an ellipsis until the share callback reports back.
            goShareBtn.SetEnabled(false);
            goShareBtn.text = "…";
            boundRiftResult.OnShareToSpot(ok =>
            {
                // The callback can arrive later, so it stops if the button reference has been
                // cleared by then.
                if (goShareBtn == null) return;
                goShareBtn.SetEnabled(true);
                goShareBtn.text = ok ? T._("Shared!") : T._("Share");
                // A failed share leaves "done" off and re-enables the button, so the player can
                // try again.
                goShareBtn.EnableInClassList("done", ok);
            });
        }

        private static readonly string[] ClashWinWords = { "CLASH", "BAM!", "POW!", "BOOM", "WHAM", "SMACK" };
        private static readonly string[] ClashLoseWords = { "BLOCK", "TCHAK", "CLANG" };
        private static readonly Color BurstWin = new Color(1f, 0.76862746f, 0f);

        // ══ MAP ══════════════════════════════════════════════════════════════════
        private readonly LanePill[] lanePills = new LanePill[7];
        private int railGlitchIdx = -1;
        /// <summary>
        /// Static scratch buffers shared by every view instance, with a fixed size of 256 entries.
        /// </summary>
        private static readonly int[] s_bfs = new int[256], s_depth = new int[256];
        private static readonly Vector2[] s_mPts = new Vector2[4];
        private struct MetroBody { public VisualElement El; public Vector2 Rest, Off, Vel; public int Hops; }
        private MetroBody[] mBodies = new MetroBody[0];
        private int mOrigin = -1, mMaxHops = 1, mSelected = -1;
        private int[] mRailA = new int[0], mRailB = new int[0];
        private Vector2[] mRailRestA = new Vector2[0], mRailRestB = new Vector2[0];
        private int[][] mAdj = new int[0][];
        private readonly Dictionary<VisualElement, int> mIndex = new Dictionary<VisualElement, int>();
        private float mUnfoldStart = -1f, mCloseStart = -1f;
        private struct Rail {
            public Vector2 A, B; public Color Color; public float Width;
            public bool Glow, Neon; public Texture2D Pattern; public bool Neural, Special, Prismatic;
        }
        private readonly List<KeyboardActionClass> mapKeys = new List<KeyboardActionClass>();
        private int lastStageNum = -1, lastFightNum = -1, lastPicksNum = -1, lastShardsNum = -1;   // HUD pill/dot deltas
        private float railEdgeSample = -1f, railFitSpan = -1f, railFitLeft = -1f;
        private readonly List<VisualElement> mapPulseNodes = new List<VisualElement>();
        private readonly List<Rail> mapRails = new List<Rail>();
        private readonly Dictionary<RiftMapUI.MapNode, VisualElement> mapNodeEls = new Dictionary<RiftMapUI.MapNode, VisualElement>();

        // ── NATIVE RAIL SYSTEM ────────────────────────────────────────────────────
        private static readonly Vector2[] s_railPts = new Vector2[25];
        private static readonly float[] s_railRun = new float[25];
        /// <summary>
        /// The sizes line up as two vertices per rail point (25×2=50) and six indices for each of
        /// the 24 segments between consecutive points (24×6=144).
        /// </summary>
        private static readonly UnityEngine.UIElements.Vertex[] s_railVerts = new UnityEngine.UIElements.Vertex[50];
        private static readonly ushort[] s_railIdx = new ushort[144];
        /// <summary>
        /// A static pattern-texture cache keyed by string, shared across all view instances.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Texture2D> s_railPatterns = new System.Collections.Generic.Dictionary<string, UnityEngine.Texture2D>();
        // ── HEART CARD ORB FX ────────────────────────────────────────────────────
        private enum FlyKind { Progress, Picks, Shards }
        /// <summary>
        /// A translate of -50%/-50% centres an element on its own position, not on its top-left
        /// corner.
        /// </summary>
        private static readonly StyleTranslate FxCenter = new StyleTranslate(new Translate(Length.Percent(-50f), Length.Percent(-50f)));
        // Map connection network.
        private static readonly Vector2[] s_nPts = new Vector2[41];
        private static readonly float[] s_nRun = new float[41];
        private readonly List<GoRewardItem> goItems = new List<GoRewardItem>();
        private float lastMapXp = -1f;
        /// <summary>
        /// NaN never equals any value, so an equality check against the first real inset always
        /// reads as changed.
        /// </summary>
        private float lastSafeLeft = float.NaN, lastSafeRight = float.NaN, lastSafeTop = float.NaN;
        private readonly List<Action> afterMap = new List<Action>();
        private float lastHudBarX = -1f;              // last barX pushed to the Rift HUD surface
        /// <summary>
        /// This static cache outlives any single view and is shared by all of them.
        /// </summary>
        private static readonly Dictionary<RiftConfig.FACTION, Sprite> factionSpriteCache = new Dictionary<RiftConfig.FACTION, Sprite>();

        private sealed class CardTag
        {
            public Transform Card;
            public Transform Anchor;
            public VisualElement El;
            public VisualElement Info;
            public string Text;
            public bool Gone;
            public bool Armed;
        }

        private class LanePill
        {
            public VisualElement root;
            public Label pct;
            public Label cap;
            public VisualElement ur;
            public float animFrom;
            public float animT0;
            public bool targeted;
            public float px;
            public float py;
            public bool onScreen;
            public int lastRate = int.MinValue;
            public int lastState = -2;
            public int targetRate = int.MinValue;
            public int shownRate = int.MinValue;
        }

        private class RiftSide
        {
            public VisualElement wrapper;
            public VisualElement panel;
            public VisualElement cert;
            public VisualElement lifebar;
            public VisualElement lifeFill;
            public VisualElement lifeTrail;
            public VisualElement lifeHit;
            public VisualElement shield;
            public VisualElement lifeWave;
            public VisualElement lifeFlash;
            public bool isLeft;
            public Label nameLbl;
            public Label lifeLbl;
            public Label shieldLbl;
            public float lastGlitchAt = -10f;
            public int lastLife = int.MinValue;
            public int lastMax = -1;
            public int lastShield = int.MinValue;
        }

        private class GoRewardItem
        {
            public VisualElement Cell;
            public Transform Handler;
            public float Scale;
        }

        private sealed class HudRewards : UR.Game.Screens.RiftHud.IRiftHudRewards
        {
            public void Open(System.Collections.Generic.IReadOnlyList<global::Reward> rewards)
            {
                // Each reward goes through RewardsPreview.FromReward, and the ones that convert to
                // null are dropped before the preview opens.
                var prizes = rewards.Select(RewardsPreview.FromReward).Where(p => p != null).ToList();
                RewardsPreview.Show(T._("Rewards"), T._("They are in your account."), prizes);
            }
        }

        private sealed class HudRun : UR.Game.Screens.RiftHud.IRiftHudRun
        {
            /// <summary>
            /// Returns false with default stats when there is no manager or no current rift. The
            /// stage falls back to 0 when the rift has no stage.
            /// </summary>
            public bool TryGetRunStats(out UR.Game.Screens.RiftHud.RiftRunStats stats)
            {
                stats = default(UR.Game.Screens.RiftHud.RiftRunStats);
                Rift rift = RiftMng.Instance != null ? RiftMng.Instance.CurrentRift : null;
                if (rift == null) return false;
                // Elapsed time is the current timestamp minus the rift's creation time; a
                // timestamp of 1000 with DateCreation 400 gives 600 seconds.
                stats = new UR.Game.Screens.RiftHud.RiftRunStats
                {
                    Fights = rift.FightsCount,
                    Stage = rift.Stage != null ? rift.Stage.StageNumber : 0,
                    ElapsedSeconds = (int)AcuteUtils.Timestamp - rift.DateCreation,
                    Wins = rift.VictoriesCount,
                    Losses = rift.DefeatsCount,
                    Picks = rift.PicksLeftCount,
                    Lives = rift.PlayerLives,
                    MaxLives = rift.PlayerMaxLives
                };
                return true;
            }

            /// <summary>
            /// Without a manager, done is never invoked, so the caller gets no callback at all.
            /// Otherwise the manager's Ranking is read only once GetRanking completes.
            /// </summary>
            public void FetchRanking(Action<global::Ranking> done)
            {
                if (RiftMng.Instance == null) return;
                RiftMng.Instance.GetRanking(() => done(RiftMng.Instance.Ranking));
            }

            /// <summary>
            /// Falls back to an empty name when the player manager or the player is missing.
            /// </summary>
            public string PlayerName => PlayerMng.Instance != null && PlayerMng.Instance.Player != null
                ? PlayerMng.Instance.Player.Name
                : "";
        }
    }

    // Screen-scoped nav target source: rift cards/perks on screen act as d-pad targets while
    // the rift is browsable, with y-favoring directional homing; submit fires the scene's
    // OnCardClicked/OnPerkClicked.
    public class RiftNavScope : MonoBehaviour, UINavMng.INavScope
    {
        public UnityEngine.UIElements.VisualElement Root => root;
        private UnityEngine.UIElements.VisualElement root;
        /// <summary>
        /// Rebuilt from the scene on every move, so it reflects cards that appeared, vanished or
        /// scrolled off screen.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.Component> targets = new System.Collections.Generic.List<UnityEngine.Component>();
        /// <summary>
        /// The highlighted card or perk, or null when nothing is highlighted; submit and the ring
        /// both follow it.
        /// </summary>
        private UnityEngine.Component current;

        public static RiftNavScope Attach(UnityEngine.UIElements.VisualElement hudRoot)
        {
            // Returns null without a HUD root or a scene. The object is parented under the scene
            // so it goes with it, and OnDestroy then unregisters the scope.
            if (hudRoot == null || RiftScene.Instance == null) return null;
            GameObject go = new GameObject("RiftNav");
            go.transform.SetParent(RiftScene.Instance.transform, false);
            RiftNavScope s = go.AddComponent<RiftNavScope>();
            s.root = hudRoot;
            UINavMng.Instance?.RegisterScope(s);
            return s;
        }
        private void OnDestroy()
        {
            ClearHighlight();
            UINavMng.Instance?.UnregisterScope(this);
        }

        // ── Rift-state reads ──
        private static RiftConfig.STEP Step()
        {
            // With no manager or rift, this returns the enum's default (zero) value.
            Rift r = RiftMng.Instance != null ? RiftMng.Instance.CurrentRift : null;
            return r != null ? r.Step : default(RiftConfig.STEP);
        }
        /// <summary>
        /// Cards and perks are navigable only in the pick, pre-fight, post-fight, shard-use and
        /// perk-use steps.
        /// </summary>
        private static bool Browsable()
        {
            if (RiftScene.Instance == null) return false;
            RiftConfig.STEP st = Step();
            return st == RiftConfig.STEP.R_PICK_CARD || st == RiftConfig.STEP.R_PRE_FIGHT
                || st == RiftConfig.STEP.R_POST_FIGHT || st == RiftConfig.STEP.R_SHARDS_USE
                || st == RiftConfig.STEP.R_PERK_USE;
        }
        private static UnityEngine.Camera RiftCam()
        {
            RiftScene s = RiftScene.Instance;
            // Falls back to Camera.main when the scene has no main camera set.
            return s != null && s.MainCamera != null ? s.MainCamera : UnityEngine.Camera.main;
        }
        private static bool OnScreen(UnityEngine.Camera cam, UnityEngine.Component c)
        {
            UnityEngine.Vector3 p = cam.WorldToScreenPoint(c.transform.position);
            // z > 0 keeps only points in front of the camera. The x and y bounds are inclusive of
            // the screen edges.
            return p.z > 0f && p.x >= 0f && p.x <= UnityEngine.Screen.width && p.y >= 0f && p.y <= UnityEngine.Screen.height;
        }

        /// <summary>
        /// Perks are gathered only in the perk-use step and are added before cards, so they come
        /// first in the list. FindObjectsSortMode.None leaves the order within each type unsorted,
        /// so the entry target is not fixed.
        /// </summary>
        private void RebuildTargets()
        {
            targets.Clear();
            UnityEngine.Camera cam = RiftCam();
            if (cam == null) return;
            if (Step() == RiftConfig.STEP.R_PERK_USE)
            {
                foreach (RiftPerkPrefab pp in UnityEngine.Object.FindObjectsByType<RiftPerkPrefab>(UnityEngine.FindObjectsSortMode.None))
                    if (pp != null && pp.isActiveAndEnabled && pp.Perk != null && OnScreen(cam, pp)) targets.Add(pp);
            }
            foreach (RiftCardPrefab cp in UnityEngine.Object.FindObjectsByType<RiftCardPrefab>(UnityEngine.FindObjectsSortMode.None))
                if (cp != null && cp.isActiveAndEnabled && cp.Card != null && OnScreen(cam, cp)) targets.Add(cp);
        }

        public bool HandleMove(UnityEngine.Vector2Int dir)
        {
            // Each failure path clears the highlight and returns false, so this scope does not
            // consume the move.
            if (!Browsable()) { ClearHighlight(); return false; }
            RebuildTargets();
            if (targets.Count == 0) { ClearHighlight(); return false; }
            UnityEngine.Camera cam = RiftCam();
            if (cam == null) return false;
            // With no valid current target, an upward or neutral-y move highlights the first
            // target. Any other move returns false.
            if (current == null || !targets.Contains(current))
            {
                if (dir.y <= 0) return false; // entry highlight must move upward
                Highlight(targets[0]);
                return true;
            }
            UnityEngine.Vector2 cur = ScreenPos(cam, current);
            UnityEngine.Component best = null;
            float bestScore = float.MaxValue;
            foreach (UnityEngine.Component c in targets)
            {
                if (c == current) continue;
                UnityEngine.Vector2 d = ScreenPos(cam, c) - cur;
                // Screen space has y growing upward, the same as the directional input, so d.y
                // is used as is. For example, dir=(0,1) with a target 100px above gives fwd=100.
                float fwd = d.x * dir.x + d.y * dir.y;
                // Targets behind the current one, level with it or less than 4px ahead are
                // skipped.
                if (fwd <= 4f) continue;
                float lateral = dir.x != 0 ? UnityEngine.Mathf.Abs(d.y) : UnityEngine.Mathf.Abs(d.x);
                // With dir=(1,0), a target at d=(100,30) scores 100+60=160 and one at d=(60,80)
                // scores 60+160=220, so the better-aligned first target wins despite being farther
                // away.
                float score = fwd + lateral * 2f; // favor the aligned axis
                if (score < bestScore) { bestScore = score; best = c; }
            }
            // When nothing lies ahead in that direction, the highlight is dropped instead of
            // staying on the current target.
            if (best == null) { ClearHighlight(); return false; }
            Highlight(best);
            return true;
        }

        public bool HandleSubmit()
        {
            // Submit only works while the rift is browsable and something is highlighted. It
            // routes to the scene's card or perk click handler by runtime type.
            if (!Browsable() || current == null) return false;
            if (current is RiftCardPrefab card) { RiftScene.Instance.OnCardClicked(card); return true; }
            if (current is RiftPerkPrefab perk) { RiftScene.Instance.OnPerkClicked(perk); return true; }
            return false;
        }

        public void OnScopeEnter() { }
        /// <summary>
        /// Leaving the scope drops the highlight and hides the shared ring.
        /// </summary>
        public void OnScopeExit() { ClearHighlight(); }

        private static UnityEngine.Vector2 ScreenPos(UnityEngine.Camera cam, UnityEngine.Component c)
        {
            // The implicit Vector3-to-Vector2 conversion drops the depth, leaving pixel x and y.
            return cam.WorldToScreenPoint(c.transform.position);
        }

        // ── Ring positioning: the shared UITK nav ring follows the current target;
        // LateUpdate keeps it glued as cards reposition.
        private void Highlight(UnityEngine.Component c) { current = c; }

        /// <summary>
        /// Hides the shared ring as well as clearing the target, since the ring is owned by
        /// UINavMng and not by this scope.
        /// </summary>
        private void ClearHighlight()
        {
            current = null;
            UINavMng.HideRing();
        }
        /// <summary>
        /// Runs after the frame's movement so the ring tracks cards as they reposition. It clears
        /// when nav mode is off, when the step stops being browsable or when the target's object
        /// goes inactive. A missing camera or panel only skips this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (current == null) return;
            if (!UINavMng.NavMode) { ClearHighlight(); return; }
            if (!Browsable() || !current.gameObject.activeInHierarchy) { ClearHighlight(); return; }
            UnityEngine.Camera cam = RiftCam();
            if (cam == null || root == null || root.panel == null) return;
            UINavMng.ShowRingAtScreen(root.panel, UINavMng.ScreenRectOfObject(cam, current));
        }
    }
}
