using UnityEngine;
using UnityEngine.UIElements;
using UR.Game;

namespace NewUI
{
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        // === Round resolve: two numbers and a verdict ===

        public void HideInfobox()
        {
            // Nothing was built yet, so there is nothing to hide.
            if (!this.built || this.infoPanel == null) return;
            // scrim hides now; the panel hides on the pop timer
            infoScrim.style.display = DisplayStyle.None;                                       // nothing left to dim the arena for
            // The panel hides only when its pop-close finishes, not right away.
            PopClose(infoPanel, () => infoPanel.style.display = DisplayStyle.None, null);
            // Restore the legacy zoom raycast only when the post-battle panel is absent or hidden.
            // Otherwise it stays off while results are showing.
            if (pbPanel == null || pbPanel.style.display == DisplayStyle.None) SetLegacyZoomScrimRaycast(true);
        }

        // the post-round resolve line (you / opp / ROUND WON-LOST / -dmg), hidden until ShowRoundResolve
        private void BuildResolve()
        {
            resolvePanel = UITK.E("chud-resolve");
            VisualElement vs = UITK.E("chud-rv-row");                                         // row centres both sides AND vs vertically
            VisualElement me = UITK.E("chud-rv-side");
            me.Add(UITK.L("chud-rv-caplabel", T._("You")));
            rvYou = UITK.L("chud-rv-you", "");
            me.Add(rvYou);
            vs.Add(me);
            vs.Add(UITK.L("chud-rv-vs", "VS"));
            VisualElement opp = UITK.E("chud-rv-side");
            opp.Add(UITK.L("chud-rv-caplabel", T._("Opp.")));
            rvOpp = UITK.L("chud-rv-opp", "");
            opp.Add(rvOpp);
            vs.Add(opp);
            resolvePanel.Add(vs);
            rvVerdict = UITK.L("chud-rv-verdict", "");
            resolvePanel.Add(rvVerdict);
            rvDmg = UITK.L("chud-rv-dmg", "");
            resolvePanel.Add(rvDmg);
            // It starts hidden, and only ShowRoundResolve reveals it.
            resolvePanel.style.display = DisplayStyle.None;
            root.Add(resolvePanel);
        }

        public void ShowRoundResolve(int myAtk, int oppAtk, bool iWon, int damage, string damagedName)
        {
            // When the feature is disabled, calls are ignored and the panel stays hidden.
            if (!this.showRoundResolveEnabled) return;
            if (!this.built || resolvePanel == null) return;
            ((TextElement)rvYou).text = myAtk.ToString();
            ((TextElement)rvOpp).text = oppAtk.ToString();
            ((TextElement)rvVerdict).text = iWon ? T._("ROUND WON") : T._("ROUND LOST");
            // Toggle both classes so a reused verdict never keeps the previous round's colour.
            rvVerdict.EnableInClassList("won", iWon);
            rvVerdict.EnableInClassList("lost", !iWon);
            rvDmg.text = "-" + damage + " \uf004 " + T._("for") + " " + damagedName;
            resolvePanel.style.display = DisplayStyle.Flex;
            resolveHideItem?.Pause();
            // Pause the previous hide timer first. Otherwise a timer from an earlier round could
            // hide this new resolve before its own 2000 ms are up. Each call restarts the full 2
            // seconds.
            resolveHideItem = UITK.Once(resolvePanel, () => resolvePanel.style.display = DisplayStyle.None, 2000);
        }

        /// <summary>
        /// TEXT GRADIENT for a headline label: the source label is made transparent and
        /// overlaid by TEXT_GRAD_BANDS horizontal clipped bands, each holding a copy of the
        /// label's text tinted between `top` and `bottom`. Null when the label is null.
        /// </summary>
        private static VisualElement BuildTextGradient(UnityEngine.UIElements.Label lbl, Color top, Color bottom)
        {
            if (lbl == null) return null;
            // The text becomes clear rather than hidden, so the label still sets the size the
            // overlay column fills.
            lbl.style.color = new StyleColor(Color.clear);
            // Ignore picking here and on each band and copy, so pointer events still reach what
            // lies beneath.
            VisualElement col = new VisualElement { pickingMode = PickingMode.Ignore };
            col.style.position = Position.Absolute;
            col.style.left = -8; col.style.right = -8;
            col.style.top = 0; col.style.bottom = 0;
            col.style.overflow = Overflow.Hidden;
            // This is a percentage of the column height. The bands tile 0-100%, plus the overlap
            // added below.
            float bandHeight = 100f / TEXT_GRAD_BANDS;
            for (int b = 0; b < TEXT_GRAD_BANDS; b++)
            {
                VisualElement clip = new VisualElement { pickingMode = PickingMode.Ignore };
                clip.style.position = Position.Absolute;
                clip.style.left = 0; clip.style.right = 0;
                clip.style.top = Length.Percent(b * bandHeight);
                // Each clip is 1.6 band-heights tall, so it overlaps the next band by 60%. Bands
                // are added top-down, so the lower band paints over that overlap.
                clip.style.height = Length.Percent(bandHeight * 1.6f);
                clip.style.overflow = Overflow.Hidden;
                col.Add(clip);
                UnityEngine.UIElements.Label li = new UnityEngine.UIElements.Label(((TextElement)lbl).text);
                li.pickingMode = PickingMode.Ignore;
                // carry the source label's classes (headline size/weight) so the keyword
                // colour/outline rules still apply
                foreach (string cls in ((VisualElement)lbl).GetClasses())
                {
                    ((VisualElement)li).AddToClassList(cls);
                }
                li.style.position = Position.Absolute;
                li.style.left = 8;                                          // re-seat the inset of the outer column (-8+8)
                li.style.marginBottom = 0;
                // With 10 bands, band b sits at b*10% of the column. This offset is -b*62.5% of a
                // 16%-tall clip, which equals -b*10% of the column. So every copy lines up exactly
                // over the source text.
                li.style.top = Length.Percent(-b * 100f / 1.6f);   // of the clip's own height
                // This makes the copy as tall as the whole column, measured against the clip. With
                // 10 bands, bandHeight is 10 and the clip is 16% of the column. The copy is then
                // 10000/16 = 625% of the clip, which is 100% of the column.
                li.style.height = Length.Percent(10000f / (bandHeight * 1.6f));
                li.style.color = new StyleColor(Color.Lerp(top, bottom, (b + 0.5f) / 14f));
                li.style.unityTextOutlineWidth = 1;
                li.style.unityTextOutlineColor = new StyleColor(Color.black);
                // emboss: black shadow offset down-left
                li.style.textShadow = new StyleTextShadow(new TextShadow { offset = new Vector2(-2f, 2f), blurRadius = 0f, color = Color.black });
                clip.Add(li);
            }
            return col;
        }

        public bool IsResultShown => resultPanel != null && resultPanel.style.display != DisplayStyle.None;

        private void RefreshRightFade()
        {
            // `isNaN` stays: NaN inequalities are false and would misfire.
            ScrollView rs = this.resNarrow ? resScroll : resRScroll;
            if (resRFade == null || rs == null) return;
            float contentH = rs.contentContainer.layout.height, viewH = rs.contentViewport.layout.height;
            // Show the fade only when more than 1px of content remains below the viewport. The 1px
            // slack absorbs rounding at the very bottom.
            bool more = !float.IsNaN(contentH) && !float.IsNaN(viewH) && contentH - rs.scrollOffset.y > viewH + 1f;
            resRFade.style.display = more ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void SetResFollowLabel()
        {
            if (resFollowBtn == null) return;
            ((TextElement)resFollowBtn).text = this.resOppFollowing ? "\uf058" : "\uf067";
        }

        /// <summary>
        /// Continue relabel: "Build my deck" while the deck step is pending, otherwise "Continue".
        /// </summary>
        private static string TutorialNextLabel() =>
            global::ClintCityPassMng.DeckStepPending() ? T._("Build my deck") : T._("Continue");

        /// <summary>
        /// Mode-logo width follows its resolved height via the logo's aspect ratio.
        /// </summary>
        private void ApplyModeLogoWidth()
        {
            if (resModeLogo == null) return;
            float h = resModeLogo.resolvedStyle.height;
            // Before layout, the resolved height can be NaN or 0. Those fail this test, so the
            // width is left as is until a real height arrives.
            if (h > 1f) resModeLogo.style.width = h * resModeLogoRatio;
        }

        /// <summary>
        /// Pixel rect of the shown mode-logo: its `worldBound` scaled by the panel's
        /// pixels-per-point. Returns false when the logo is missing, hidden or has no size.
        /// </summary>
        public bool TryGetResultModeLogoScreenRect(out Rect rect)
        {
            rect = default(Rect);
            if (resModeLogo == null || resModeLogo.panel == null) return false;
            if (resModeLogo.resolvedStyle.display == DisplayStyle.None) return false;
            Rect wb = resModeLogo.worldBound;
            // A logo that is not yet laid out has a zero worldBound, and that is reported as no
            // rect.
            if (wb.width < 1f || wb.height < 1f) return false;
            // worldBound is in panel points; multiplying by scaledPixelsPerPoint gives screen
            // pixels.
            float ppp = resModeLogo.panel.scaledPixelsPerPoint;
            rect = new Rect(wb.x * ppp, wb.y * ppp, wb.width * ppp, wb.height * ppp);
            return true;
        }

        /// <summary>
        /// Loads the news character art of the results panel from the current news picture URL.
        /// </summary>
        private void RefreshResultNewsCharacter()
        {
            string url;
            // When there is no news picture URL, the current art and flag are left untouched.
            if (resNewsChar == null || !FightGame.TryNewsPictURL(out url)) return;
            if (string.IsNullOrEmpty(url))
            {
                // no art: reset the loaded flag so a later load starts from hidden
                resNewsCharLoaded = false;
                resNewsChar.style.display = DisplayStyle.None;
                return;
            }
            // The art becomes visible only after the load completes, and even then only outside
            // the narrow layout.
            UITK.LoadRemote(url, resNewsChar, () => { resNewsCharLoaded = true; ApplyNewsCharVisibility(); }, false, null);
        }

        private void ApplyNewsCharVisibility()
        {
            if (resNewsChar == null) return;
            // NARROW (portrait) is NEVER visible, even with loaded art.
            resNewsChar.style.display = (this.resNewsCharLoaded && !this.resNarrow) ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// One mission row: icon, name, optional description and a progress bar of
        /// `Quantity` out of the mission's `Quantity`.
        /// </summary>
        private VisualElement ResultMissionRow(PlayerMission m)
        {
            // Only the first row lacks the "more" class. The childCount check assumes rows are
            // appended to resMissionRows in order.
            VisualElement mrow = UITK.E(this.resMissionRows.childCount > 0 ? "chud-res-mrow chud-res-mrow-more" : "chud-res-mrow");
            // The icon is optional. A missing mission or sprite simply leaves the row without its
            // icon.
            Sprite icon = m.Mission != null ? Resources.Load<Sprite>("Missions/" + m.Mission.IconName) : null;
            if (icon != null)
            {
                VisualElement mi = UITK.E("chud-res-mi");
                mi.style.backgroundImage = new StyleBackground(icon);
                mrow.Add(mi);
            }
            VisualElement mcol = UITK.E(null);
            mcol.style.flexGrow = 1f;
            mcol.Add(UITK.L("chud-mission-name", m.Mission != null ? m.Mission.Name : ""));
            if (m.Mission != null && !string.IsNullOrEmpty(m.Mission.Description))
            {
                mcol.Add(UITK.TextOrRich("chud-res-mdesc", m.Mission.Description, TEXT_GRAD_BANDS));
            }
            // A missing mission counts as max 0, which gives an empty bar and a "q/0" label unless
            // the row is done.
            int max = m.Mission != null ? m.Mission.Quantity : 0;
            VisualElement mprow = UITK.E("chud-res-mprow");
            VisualElement mtrack = UITK.E("chud-pbar");
            VisualElement mfill = UITK.E("chud-pbar-fill");
            // A zero max gives an empty bar instead of dividing by zero. Clamp01 keeps overshoot
            // or negative progress inside 0-100%.
            mfill.style.width = Length.Percent(max > 0 ? Mathf.Clamp01(m.Quantity / (float)max) * 100f : 0f);
            mtrack.Add(mfill);
            mprow.Add(mtrack);
            mprow.Add(UITK.L("chud-mission-prog",
                m.IsDone ? T._("Completed") : m.Quantity + "/" + max));
            mcol.Add(mprow);
            mrow.Add(mcol);
            return mrow;
        }

        private VisualElement ResultWarObjectiveRow(ClubWarObjective o)
        {
            // Rows after the first use the war variant of the "more" class, counted on resWarRows.
            VisualElement mrow = UITK.E(this.resWarRows.childCount > 0 ? "chud-res-mrow chud-res-wrow-more" : "chud-res-mrow");
            if (!string.IsNullOrEmpty(o.IconURL))
            {
                // a war objective's IconURL is an ABSOLUTE URL, loaded remotely
                VisualElement ic = UITK.E("chud-res-mi");
                ic.style.display = DisplayStyle.None;   // hidden until the remote icon has loaded
                UITK.LoadRemote(o.IconURL, ic, () => ic.style.display = DisplayStyle.Flex, false, null);
                mrow.Add(ic);
            }
            VisualElement c = UITK.E(null);
            c.style.flexGrow = 1f;
            // A null name becomes an empty label, so the row keeps its height.
            c.Add(UITK.L("chud-mission-name", o.Name ?? ""));
            if (!string.IsNullOrEmpty(o.Description))
            {
                c.Add(UITK.TextOrRich("chud-res-mdesc", o.Description, TEXT_GRAD_BANDS));
            }
            VisualElement wrow = UITK.E("chud-res-mprow");
            VisualElement wtrack = UITK.E("chud-pbar");
            VisualElement wfill = UITK.E("chud-pbar-fill");
            // A zero MaxQuantity gives an empty bar, and progress above the max is capped at full.
            wfill.style.width = Length.Percent(o.MaxQuantity > 0
                ? Mathf.Clamp01(o.Quantity / (float)o.MaxQuantity) * 100f
                : 0f);
            wtrack.Add(wfill);
            wrow.Add(wtrack);
            string prog = o.IsDone ? T._("Completed") : o.Quantity + "/" + o.MaxQuantity;
            wrow.Add(UITK.L("chud-mission-prog",
                o.ProgressSinceLastUpdate > 0 ? T._("+{0} from you", o.ProgressSinceLastUpdate) + " · " + prog : prog));
            c.Add(wrow);
            mrow.Add(c);
            return mrow;
        }
    }
}
