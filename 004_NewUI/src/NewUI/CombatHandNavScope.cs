using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// Keyboard/gamepad selection of the hand cards in combat: a small scope object is attached to the fight scene and
    /// registered with UINavMng, which routes directional moves and submit here. Selection is GEOMETRIC (nearest card along
    /// the screen axis), active only while CurrentStep=="play_card" and no info/pillzbox overlay is open on the zoomed card.
    /// The selected card shows its own hover effect (CardPrefab.EnableHoverEffect); submit plays it through the same
    /// BattleScene.OnCardClicked path as a mouse click. A focus ring follows the selected card while in nav mode.
    /// </summary>
    public class CombatHandNavScope : MonoBehaviour, UINavMng.INavScope
    {
        private readonly List<CardPrefab> cards = new List<CardPrefab>();
        private VisualElement root;
        private CardPrefab current; // the hovered/selected card

        /// <summary>The hud root this scope rides on (its panel hosts the focus ring); null until Attach.</summary>
        public VisualElement Root => root;

        public static CombatHandNavScope Attach(VisualElement hudRoot)
        {
            // Returns null without a HUD root or battle; callers must handle a missing scope.
            if (hudRoot == null || BattleScene.Instance == null) return null;
            GameObject go = new GameObject("CombatHandNav");
            // Parenting under the battle scene ties the scope's lifetime to it, so OnDestroy
            // unregisters it with the scene.
            go.transform.SetParent(BattleScene.Instance.transform, false);
            var nav = go.AddComponent<CombatHandNavScope>();
            nav.root = hudRoot;
            UINavMng.Instance?.RegisterScope(nav);   // hand cards are a nav region (geometric walk; the 4 sides route here — UINavMng.INavScope).
            return nav;
        }

        private void OnDestroy()
        {
            ClearHighlight();
            UINavMng.Instance?.UnregisterScope(this);   // unregister on destroy.
        }

        // ---------------------------------------------------------------- INavScope

        /// <summary>In the play_card step, and no info/pillzbox overlay open on the zoomed card. Non-throwing.</summary>
        private static bool Browsable()
        {
            BattleScene battle = BattleScene.Instance;
            // CurrentStep is dereferenced without a null check, so it must be set whenever a
            // battle instance exists.
            if (battle == null || !battle.CurrentStep.Equals("play_card")) return false;
            if (battle.CardInBattleZoomedUI != null && battle.CardInBattleZoomedUI.IsInfoOrPillzboxOpen()) return false;
            return true;
        }

        /// <summary>Active, shown in the hierarchy, and bound to a battle card.</summary>
        private static bool Selectable(CardPrefab c)
        {
            // Both isActiveAndEnabled and activeInHierarchy are required; a card inactive anywhere
            // in the hierarchy is skipped.
            return c != null && c.isActiveAndEnabled && c.CardInBattle != null && c.gameObject.activeInHierarchy;
        }

        private void RebuildCards()
        {
            cards.Clear();
            BattleScene battle = BattleScene.Instance;
            if (battle == null) return;
            if (battle.PlayerCards != null)
                foreach (CardPrefab c in battle.PlayerCards) if (Selectable(c)) cards.Add(c);
            if (battle.OpponentCards != null)
                foreach (CardPrefab c in battle.OpponentCards) if (Selectable(c)) cards.Add(c);   // opponents can be focused too
        }

        /// <summary>Geometric neighbor walk. Arrows map to screen axes: Left=-x,Right=+x,Up=+y.
        /// With nothing selected, an Up move selects the left-most player card; else it picks the nearest card in the requested direction,
        /// penalising perpendicular offset so the selection doesn't zig-zag. Returns false at a vertical edge / when nothing is selectable.</summary>
        public bool HandleMove(Vector2Int dir)
        {
            if (!Browsable()) { ClearHighlight(); return false; }
            RebuildCards();
            if (cards.Count == 0) { ClearHighlight(); return false; }

            Camera cam = FightCam();
            // Without a camera the selection is left as it is and the move is not consumed.
            if (cam == null) return false;

            // Nothing selected → first move Up lands on the left-most player card; other first moves are ignored.
            if (current == null || !cards.Contains(current))
            {
                // Only an Up move (dir.y>0) starts a selection; other first moves fall through to
                // the nav manager.
                if (dir.y <= 0) return false;
                Highlight(ClosestToBottomLeft(cam));
                return true;
            }

            Vector2 origin = ScreenPos(cam, current);
            CardPrefab best = null;
            float bestScore = float.MaxValue;
            foreach (CardPrefab c in cards)
            {
                if (c == current) continue;
                Vector2 delta = ScreenPos(cam, c) - origin;
                // Screen y grows upward and Up is dir.y=+1, so y is taken as it is; e.g. a card 50px
                // higher gives forward=50 for Up.
                float forward = delta.x * dir.x + delta.y * dir.y;        // >0 = in that direction on screen
                // A 4px dead zone keeps cards in the same row or column from counting as lying
                // ahead.
                if (forward <= 4f) continue;                              // not meaningfully that way
                float perp = dir.x != 0 ? Mathf.Abs(delta.y) : Mathf.Abs(delta.x);
                // Perpendicular offset weighs double: a card 100 ahead and 10 off scores 120,
                // beating one 60 ahead and 40 off at 140.
                float score = forward + perp * 2f;                        // prefer aligned-with-axis cards
                if (score < bestScore) { bestScore = score; best = c; }
            }

            if (best == null)
            {
                // Nothing to the Left/Right — swallow the move (stay put). Nothing Up/Down — drop the selection and let the move pass on.
                if (dir.x != 0) return true;
                // At a vertical edge the selection is dropped and false returned so the nav
                // manager can route the move onward.
                ClearHighlight();
                return false;
            }
            Highlight(best);
            return true;
        }

        /// <summary>Play the selected card via the exact mouse-click path; then drop the selection (the hand reshuffles).</summary>
        public bool HandleSubmit()
        {
            if (!Browsable() || current == null) return false;
            CardPrefab played = current;
            // Clearing first removes the hover effect and ring before OnCardClicked can change or
            // reshuffle the hand.
            ClearHighlight();   // drop the selection before the card is played
            BattleScene.Instance.OnCardClicked(played);
            return true;
        }

        public void OnScopeEnter() { }   // hand cards activate on selection (HandleMove), not entry

        public void OnScopeExit() { ClearHighlight(); }

        /// <summary>First-nav start in the play_card step: the left-most player card on screen (else the first card).</summary>
        private CardPrefab ClosestToBottomLeft(Camera cam)
        {
            CardPrefab best = null; float bestScore = float.MaxValue;
            foreach (CardPrefab c in cards)
            {
                // Opponent cards are skipped here, so the first selection lands on a player card
                // when one exists.
                if (c.CardInBattle == null || !c.CardInBattle.IsPlayerCard) continue;
                float screenX = ScreenPos(cam, c).x;
                if (screenX < bestScore) { bestScore = screenX; best = c; }
            }
            // With no player card selectable, the first opponent card in the list is used instead.
            return best != null ? best : (cards.Count > 0 ? cards[0] : null);
        }

        // ---------------------------------------------------------------- geometry
        private static Camera FightCam()
        {
            BattleScene b = BattleScene.Instance;
            // Falls back to Camera.main when the battle has no fight camera assigned.
            return b != null && b.FightCamera != null ? b.FightCamera : Camera.main;
        }

        private static Vector2 ScreenPos(Camera cam, CardPrefab c)
        {
            Vector3 p = c.transform.position;
            return cam.WorldToScreenPoint(p);
        }

        // ---------------------------------------------------------------- highlight
        private void Highlight(CardPrefab c)
        {
            ClearHighlight();
            current = c;
            if (current != null) current.EnableHoverEffect(true);
        }

        private void ClearHighlight()
        {
            if (current != null) current.EnableHoverEffect(false);
            current = null;
            // Called on every clear, so any ring still shown is hidden even when nothing was
            // selected.
            UINavMng.HideRing();   // drop a lingering button ring (no-op if none shown)
        }

        // ---------------------------------------------------------------- follow
        private void LateUpdate()
        {
            // Each frame: drop a stale selection, else keep the focus ring on the selected card.
            if (current == null) return;
            // Leaving keyboard/gamepad mode drops the selection, so a mouse user never sees a
            // leftover hover or ring.
            if (!UINavMng.NavMode) { ClearHighlight(); return; }   // focus halo is keyboard-only — mouse never leaves a halo
            if (!Browsable() || !Selectable(current)) { ClearHighlight(); return; }
            Camera cam = FightCam();
            // The ring needs an attached panel; until it has one, the selection is kept but no
            // ring is drawn this frame.
            if (cam == null || root == null || root.panel == null) return;
            UINavMng.ShowRingAtScreen(root.panel, UINavMng.ScreenRectOfObject(cam, current));
        }
    }
}
