/*
 * Builds and drives the Temple happy-hour bottom sheet in its own UI document, and sets up the
 * reel ribbons for the slot view's spins. Opening builds the sheet frame when it is missing or
 * detached, shows it, then rebuilds its body from happyHour: a gauge, open or recap block, then
 * one block per draw. Closing hands the sheet to an animated close whose callback hides it. For
 * the reels, PreRollReelsUITK snapshots and starts reels 1 to 5 when the view opens. SpinReelUITK
 * then refills each reel's queue with filler and the result column, and LandAbortedSpinUITK
 * instead lands still-open reels on their snapshot. The per-reel ReelRun entries in reelRuns, the
 * ribbons in uiRibbons and the preRolled flag carry state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

public partial class SlotMachinePopupView : MonoBehaviour, ISlotMachinePopupViewCompositionHost
{
    /// <summary>
    /// Fills placeholders argument by argument, formatting each value with the current culture. A
    /// positional "%n$s" is replaced at every occurrence; otherwise only the first remaining "%s"
    /// is replaced. Example: "Next ticket: %1$s more paid spins before %2$s." with (3, "18:00")
    /// gives "Next ticket: 3 more paid spins before 18:00.".
    /// </summary>
    static string Printf(string translated, params object[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string value = Convert.ToString(args[i], CultureInfo.CurrentCulture);
            string positional = "%" + (i + 1) + "$s";
            if (translated.Contains(positional))
                translated = translated.Replace(positional, value);
            else
            {
                // Ordinal search, so culture rules play no part in finding the bare placeholder.
                int at = translated.IndexOf("%s", StringComparison.Ordinal);
                if (at >= 0)
                    translated = translated.Substring(0, at) + value + translated.Substring(at + 2);
            }
        }

        return translated;
    }

    /// <summary>
    /// Takes Unix seconds, converts them to the device's local time and formats them with the
    /// culture's general short date and time pattern.
    /// </summary>
    static string LocalDate(long ts)
    {
        return DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Picks the hint line under the ticket count. With no tickets it gives the spins needed for a
    /// first ticket. With spins left today and a known end time it gives those spins before that
    /// time. Otherwise it gives tomorrow's spins, or the wager alone, or "" when nothing applies.
    /// Example: MyTickets 2, left 3, at "18:00", no wager gives "Next ticket: 3 more paid spins
    /// before 18:00.".
    /// </summary>
    static string NextTicketLine(TempleHappyHour h)
    {
        int left = h.NextTicketToday;
        // A wager of zero or less leaves wager null, and every branch then drops its "or at …
        // played" clause.
        bool chestWorthy = h.NextTicketWager > 0;
        string wager = chestWorthy ? BradaRio.GetCleanNumber(h.NextTicketWager) : null;
        // Without an end time, at stays null and both time-bound branches are skipped.
        string at = h.TodayEndsAt > 0 ? BradaRio.GetLocalHour(h.TodayEndsAt) : null;
        if (h.MyTickets <= 0)
        {
            // No ticket and no spins left gives an empty line, which the caller does not add.
            if (left <= 0)
                return "";
            return left == 1
                ? T._("Play 1 paid spin in the Temple during the happy hour to get your first ticket.")
                : Printf(T._("Play %s paid spins in the Temple during the happy hour to get your first ticket."), left);
        }

        if (left > 0 && at != null)
        {
            if (left == 1)
                return wager == null
                    ? Printf(T._("Next ticket: 1 more paid spin before %s."), at)
                    : Printf(T._("Next ticket: 1 more paid spin before %1$s, or at %2$s clintz played during the happy hour."), at, wager);
            return wager == null
                ? Printf(T._("Next ticket: %1$s more paid spins before %2$s."), left, at)
                : Printf(T._("Next ticket: %1$s more paid spins before %2$s, or at %3$s clintz played during the happy hour."), left, at, wager);
        }

        // Needs a positive TicketSpins as well as the flag, because the text quotes that count.
        if (h.NextTicketTomorrow && at != null && h.TicketSpins > 0)
            return wager == null
                ? Printf(T._("Next ticket: %1$s paid spins from %2$s."), h.TicketSpins, at)
                : Printf(T._("Next ticket: at %1$s clintz played during the happy hour, or %2$s paid spins from %3$s."), wager, h.TicketSpins, at);

        return wager == null ? "" : Printf(T._("Next ticket: at %s clintz played during the happy hour."), wager);
    }

    /// <summary>
    /// The sheet's document sits on a root GameObject of its own, outside this view's hierarchy, so
    /// it is destroyed here explicitly.
    /// </summary>
    void OnDestroy()
    {
        if (hhDocument != null)
            Destroy(hhDocument.gameObject);
    }

    // The sheet's frame, in its own document. Built once, shown and hidden with its content, the body
    // rebuilt per open from the happy hour the open found.
    void BuildHappyHourSheetUITK()
    {
        if (hhDocument == null)
        {
            var go = new GameObject("HappyHourSheet");
            // Parented to nothing, so the sheet's object stays at the scene root.
            go.transform.SetParent(null, false);
            hhDocument = go.AddComponent<UIDocument>();
            var cs = SlotMachinePopupView.SlotSvc.Settings;
            var shared = cs != null ? cs.Document : null;
            // Borrows the shared document's panel settings when the service has them; otherwise
            // the new document keeps its defaults.
            if (shared != null)
                hhDocument.panelSettings = shared.panelSettings;
            // A sorting order of 115 draws this document above documents with a lower order.
            hhDocument.sortingOrder = 115f;
        }

        hhRoot = hhDocument.rootVisualElement;
        // The root is reused across rebuilds; clearing it keeps an old scrim and sheet from
        // stacking under the new ones.
        hhRoot.Clear();
        var cfg = SlotMachinePopupView.SlotSvc.Settings;
        var themeSheet = cfg != null ? cfg.Theme : uiTheme;
        // The Contains check keeps a rebuild from adding the theme sheet a second time.
        if (themeSheet != null && !hhRoot.styleSheets.Contains(themeSheet))
            hhRoot.styleSheets.Add(themeSheet);
        UR.Bootstrap.PlatformStyles.Add(hhRoot);
        hhRoot.AddToClassList("root");
        hhRoot.AddToClassList("topbar-root");
        hhRoot.AddToClassList("gp-root");
        // Ignored while closed, so the empty root does not block input to the panels beneath;
        // opening switches it to Position.
        hhRoot.pickingMode = PickingMode.Ignore;

        hhScrim = NewUI.UITK.E("scrim");
        NewUI.UITK.OnClick(hhScrim, CloseHappyHourSheetUITK);
        hhRoot.Add(hhScrim);
        hhSheet = NewUI.UITK.E("sheet gp-sheet hh-sheet");
        hhSheet.Add(NewUI.UITK.E("grab"));
        var head = NewUI.UITK.E("sh-head");
        head.Add(NewUI.UITK.L("h3", T._("Temple happy hour")));
        head.Add(NewUI.UITK.CloseBtn(CloseHappyHourSheetUITK));
        hhSheet.Add(head);
        hhBody = NewUI.UITK.SheetScroll("hh-content");
        // Growing with a zero minimum height lets the scroll view shrink inside the sheet and
        // scroll, rather than pushing the sheet taller.
        hhBody.style.flexGrow = 1f;
        hhBody.style.minHeight = 0f;
        hhSheet.Add(hhBody);
        // Inside the scroll so the finger still scrolls rows, offset from the bar at rest: an outer catcher
        // moved the whole sheet on a scrolling row's drag too.
        NewUI.UITK.EnableSheetSwipe(hhBody, hhSheet, CloseHappyHourSheetUITK);
        hhRoot.Add(hhSheet);
    }

    void OpenHappyHourSheetUITK()
    {
        // Nothing to show without a happy hour or while it is hidden.
        if (happyHour == null || happyHour.IsHidden)
            return;
        // A sheet with no panel is detached from any panel, so the frame is rebuilt before use.
        if (hhSheet == null || hhSheet.panel == null)
            BuildHappyHourSheetUITK();
        NewUI.UITK.CancelClose(hhSheet);
        hhRoot.pickingMode = PickingMode.Position;
        hhScrim.AddToClassList("on");
        hhSheet.AddToClassList("on");
        NewUI.UITK.SheetIn(hhSheet);
        // The body is rebuilt on every open, so it reflects the happyHour present at that moment.
        FillHappyHourSheetUITK();
    }

    /// <summary>
    /// The "on" class is removed only in the close callback, so until that runs the sheet still
    /// reads as open.
    /// </summary>
    bool HappyHourSheetOpen => hhSheet != null && hhSheet.panel != null && hhSheet.ClassListContains("on");

    void CloseHappyHourSheetUITK()
    {
        if (!HappyHourSheetOpen)
            return;
        NewUI.UITK.CloseSheet(hhScrim, hhSheet, () =>
        {
            hhScrim.RemoveFromClassList("on");
            hhSheet.RemoveFromClassList("on");
            hhRoot.pickingMode = PickingMode.Ignore;
            // Drops the countdown label reference; only the open-state body sets it again.
            hhCountdown = null;
        }, 240);
    }

    /// <summary>
    /// Rebuilds the body from scratch: at most one of the gauge, open or recap blocks, then one
    /// block per draw in every state.
    /// </summary>
    void FillHappyHourSheetUITK()
    {
        if (hhBody == null || happyHour == null)
            return;
        hhBody.Clear();
        // Reset here because only the "open" branch creates a countdown label.
        hhCountdown = null;
        var h = happyHour;
        if (h.IsGauge)
        {
            const int BAR_MAX = 100;
            var gauge = NewUI.UITK.E("hh-block");
            gauge.Add(NewUI.UITK.L("hh-title komik", h.State == "gaugeFull"
                ? T._("The gauge is full")
                : T._("The community gauge is filling up")));
            var row = NewUI.UITK.E("hh-gauge-row");
            var bar = NewUI.UITK.E("bar hh-bar");
            var fill = NewUI.UITK.E("fill");
            // The bar's width is clamped to 0–100%, while the label beside it shows the raw value.
            // A value of 130 fills the bar and reads "130%".
            fill.style.width = Length.Percent(Mathf.Clamp(h.GaugePercent, 0, BAR_MAX));
            bar.Add(fill);
            row.Add(bar);
            row.Add(NewUI.UITK.L("hh-pct komik", h.GaugePercent + "%"));
            gauge.Add(row);
            gauge.Add(NewUI.UITK.L("hh-line", Printf(T._("Your contribution: %s spins"), BradaRio.GetCleanNumber(h.MyContribution))));
            hhBody.Add(gauge);
            // The explanatory note appears only with a positive per-player cap, because its text
            // quotes that cap.
            if (h.SpinsPerPlayerDay > 0)
            {
                var note = NewUI.UITK.E("hh-block");
                note.Add(NewUI.UITK.L("hh-sub komik", T._("Every game of the Temple counts")));
                note.Add(NewUI.UITK.L("hh-line", Printf(
                    T._("The community's games in the Temple fill the gauge, up to %s a player a day. When it is full, the happy hour begins: two days of chests to share among the players."),
                    h.SpinsPerPlayerDay)));
                hhBody.Add(note);
            }
        }
        else if (h.State == "open")
        {
            var at = NewUI.UITK.E("hh-block");
            at.Add(NewUI.UITK.L("hh-title komik", h.FormatName));
            if (!string.IsNullOrEmpty(h.FormatDescription))
                at.Add(NewUI.UITK.L("hh-line", h.FormatDescription));
            var clock = NewUI.UITK.E("hh-left");
            clock.Add(NewUI.UITK.L("hh-key", T._("Time left")));
            // Remaining time is taken from the happy hour's own Now and EndsAt values, not from
            // the device clock.
            hhCountdown = NewUI.UITK.L("hh-clock komik", Clock(h.EndsAt - h.Now));
            clock.Add(hhCountdown);
            at.Add(clock);
            // The text names two draws, so it needs at least two times; any later ones are not
            // shown.
            if (h.DrawTimes.Count >= 2)
                at.Add(NewUI.UITK.L("hh-line hh-dim", Printf(
                    T._("Two draws among the players with a ticket: %1$s, then %2$s. One chest a player for the whole happy hour; each ticket is one more chance."),
                    LocalDate(h.DrawTimes[0]), LocalDate(h.DrawTimes[1]))));
            hhBody.Add(at);

            var mine = NewUI.UITK.E("hh-block");
            mine.Add(NewUI.UITK.L("hh-line", Printf(T._("Players: %s"), BradaRio.GetCleanNumber(h.Players))
                + " · " + Printf(T._("Tickets in play: %s"), BradaRio.GetCleanNumber(h.TicketsInPlay))));
            // Shown as owned over maximum, for example "2/5".
            mine.Add(NewUI.UITK.L("hh-line hh-strong", Printf(T._("Your tickets: %s"), h.MyTickets + "/" + h.TicketsMax)));
            // MyChance is a fraction. The rounded percent is clamped to 1–99, so 0.004 shows 1%
            // and 0.998 shows 99%, never 0% or 100%.
            if (h.MyChance > 0f)
                mine.Add(NewUI.UITK.L("hh-line", Printf(T._("Your chances: %s"),
                    Mathf.Clamp(Mathf.RoundToInt(h.MyChance * 100f), 1, 99) + "%")));
            string nextLine = NextTicketLine(h);
            if (!string.IsNullOrEmpty(nextLine))
                mine.Add(NewUI.UITK.L("hh-line hh-dim", nextLine));
            hhBody.Add(mine);

            if (h.Tiers.Count > 0)
            {
                var chests = NewUI.UITK.E("hh-block");
                chests.Add(NewUI.UITK.L("hh-sub komik", T._("Chests")));
                foreach (var tier in h.Tiers)
                {
                    // One line per tier, as "count × name", followed by its description joined
                    // with commas when it has one.
                    chests.Add(NewUI.UITK.L("hh-line hh-strong", BradaRio.GetCleanNumber(tier.ChestCount) + " × " + tier.Name));
                    if (tier.Description.Count > 0)
                        chests.Add(NewUI.UITK.L("hh-line hh-dim", string.Join(", ", tier.Description.ToArray())));
                }
                hhBody.Add(chests);
            }
        }
        else if (h.State == "recap")
        {
            var last = NewUI.UITK.E("hh-block");
            if (!string.IsNullOrEmpty(h.RecapFormatName))
                last.Add(NewUI.UITK.L("hh-title komik", h.RecapFormatName));
            last.Add(NewUI.UITK.L("hh-line", T._("The Temple's last happy hour has drawn its winners.")));
            hhBody.Add(last);
        }

        // Draws are listed after the state block whatever the state, the gauge state included.
        foreach (var draw in h.Draws)
        {
            var d = NewUI.UITK.E("hh-block");
            d.Add(NewUI.UITK.L("hh-sub komik", Printf(T._("Draw %s"), draw.Number)
                + " · " + Printf(T._("Winners: %s"), BradaRio.GetCleanNumber(draw.Winners.Count))));
            // The player's own chest block appears only when the draw carries one.
            if (draw.MyChest != null)
            {
                var mine = NewUI.UITK.E("hh-mine");
                mine.Add(NewUI.UITK.L("hh-line hh-strong", T._("Your chest: {0}", draw.MyChest.Name)));
                if (draw.MyChest.Description.Count > 0)
                    mine.Add(NewUI.UITK.L("hh-line", string.Join(", ", draw.MyChest.Description.ToArray())));
                d.Add(mine);
            }
            foreach (var w in draw.Winners)
            {
                var row = NewUI.UITK.E("hh-winner");
                // A winner with an empty name is shown as a dash so the row keeps its shape.
                row.Add(NewUI.UITK.L("hh-wname", string.IsNullOrEmpty(w.Name) ? "—" : w.Name));
                row.Add(NewUI.UITK.L("hh-wtier", w.TierName));
                d.Add(row);
            }
            hhBody.Add(d);
        }
    }

    // The title's shake: a clipped copy of the frame's image over its own pixels, placed above the frame.
    // Removed itself once it has travelled.
    void ShakeTitleUITK()
    {
        // Needs the stage and a frame image with a texture to copy.
        if (uiLandStage == null || uiFrameImg == null || uiFrameImg.image == null)
            return;
        float w = uiLandStage.resolvedStyle.width, h = uiLandStage.resolvedStyle.height;
        // Before layout resolves the stage measures 0, which would give an empty box, so the shake
        // is skipped.
        if (w <= 1f || h <= 1f)
            return;
        // Any earlier shake is removed, so at most one copy sits over the title.
        titleShake?.RemoveFromHierarchy();
        var shake = NewUI.UITK.E("slot-title-shake");
        shake.pickingMode = PickingMode.Ignore;
        shake.style.position = Position.Absolute;
        shake.style.overflow = Overflow.Hidden;
        // The box's origin is a fraction of the stage size, and its size is 0.446 by 0.117 of the
        // stage. A 1000-pixel-wide stage gives a box 446 pixels wide.
        float left = LAND_TITLE_L * w, top = LAND_TITLE_T * h;
        shake.style.left = left; shake.style.top = top;
        shake.style.width = 0.446f * w; shake.style.height = 0.117f * h;
        var copy = new Image { image = uiFrameImg.image, scaleMode = ScaleMode.StretchToFill };
        copy.pickingMode = PickingMode.Ignore;
        copy.style.position = Position.Absolute;
        // The copy spans the whole stage and is offset by minus the box's origin, so the clipped
        // box shows exactly the frame pixels beneath it.
        copy.style.left = -left; copy.style.top = -top; copy.style.width = w; copy.style.height = h;
        shake.Add(copy);
        // Inserted right after the frame image, so it draws above the frame but below the stage's
        // later children.
        uiLandStage.Insert(uiLandStage.IndexOf(uiFrameImg) + 1, shake);
        titleShake = shake;
        // One damping oscillation: the cut works to its rest, so the frame's mark returns to the plate
        // exactly where it left.
        var target = shake;
        float amp = 4f;
        // Runs for 260 ms, with t going from 0 to 1.
        target.experimental.animation.Start(0f, 1f, 260, (e, t) =>
        {
            // Sine for the lateral work, cosine for the vertical, both fading out.
            float d = 1f - t;
            // The amplitude falls linearly with d: up to 4 px sideways and 2 px vertically, and
            // zero at t = 1.
            e.style.translate = new StyleTranslate(new Translate(
                Mathf.Sin(t * 60f) * amp * d,
                Mathf.Cos(t * 47f) * amp * 0.5f * d));
        }).OnCompleted(() =>
        {
            // The translate is zeroed explicitly, so the copy rests exactly over the frame.
            target.style.translate = new StyleTranslate(new Translate(0f, 0f));
            // Removed only if it is still the current shake, since a newer call has already taken
            // this one out and replaced titleShake.
            if (titleShake == target) { target.RemoveFromHierarchy(); titleShake = null; }
        });
    }

    // The glow around the auto button while its autospin runs, with the "fury" class on the screen's
    // bonus board.
    void SetAutoHaloUITK(bool on)
    {
        if (uiAutoBtn == null)
            return;
        // A halo is created when there is none or when the existing one no longer belongs to the
        // current button.
        if (autoHalo == null || autoHalo.parent != uiAutoBtn)
        {
            autoHalo = NewUI.UITK.E("slot-auto-halo");
            autoHalo.pickingMode = PickingMode.Ignore;
            autoHalo.style.backgroundImage = new StyleBackground(AutoHaloTexture());
            uiAutoBtn.Add(autoHalo);
        }
        // The "fury" class follows uitkBonusMode on every call, on and off alike.
        autoHalo.EnableInClassList("fury", uitkBonusMode);
        // The previous pulse is paused first, so two schedules never write the opacity at once.
        autoHaloPulse?.Pause();
        if (!on)
        {
            // Turning off hides the halo but keeps it for the next call.
            autoHalo.style.opacity = 0f;
            return;
        }
        float t0 = Time.realtimeSinceStartup;
        // Ticks every 33 ms and uses real time, so the pulse ignores the game's time scale.
        autoHaloPulse = autoHalo.schedule.Execute(() =>
        {
            float t = Time.realtimeSinceStartup - t0;
            // arriving from nothing, then breathing round the button.
            autoHalo.style.opacity = Mathf.Clamp01(t / 0.2f) * (0.65f + 0.35f * Mathf.Sin(t * 4f));
        }).Every(33);
    }

    /// <summary>
    /// The halo's sprite, drawn at runtime: a soft annulus, white with fading alpha, for the element to
    /// tint and breathe.
    /// </summary>
    static Texture2D AutoHaloTexture()
    {
        // Built once and then cached in a static for every later call.
        if (autoHaloTex != null)
            return autoHaloTex;
        const int S = 64;
        autoHaloTex = new Texture2D(S, S, TextureFormat.RGBA32, false);
        autoHaloTex.wrapMode = TextureWrapMode.Clamp;
        // DontSave keeps this runtime texture out of saved scenes.
        autoHaloTex.hideFlags = HideFlags.DontSave;
        var px = new Color32[S * S];
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // Pixel centres are mapped to −0.5…0.5 on each axis.
                float nx = (x + 0.5f) / S - 0.5f, ny = (y + 0.5f) / S - 0.5f;
                float d = Mathf.Sqrt(nx * nx + ny * ny) / 0.5f;   // 0 at centre, 1 at the edge
                // A gaussian ring around 0.78 of the radius, soft both ways.
                float rim = Mathf.Exp(-Mathf.Pow((d - 0.78f) / 0.16f, 2f));
                // A faint fill inside the ring, fading towards the edge.
                float smoke = Mathf.Clamp01(1f - d) * SMOKE_PIXEL_SHARE;
                // Pixels past the inscribed circle are transparent; a corner pixel has d ≈ 1.38
                // and gets alpha 0.
                float a = d > 1f ? 0f : Mathf.Clamp01(rim + smoke);
                px[y * S + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        autoHaloTex.SetPixels32(px);
        // Apply sends the pixel array to the GPU; without it the texture would not show the ring.
        autoHaloTex.Apply();
        return autoHaloTex;
    }

    /// <summary>
    /// Creates each reel's run on first use. The ref writes the new instance back into reelRuns, so
    /// later calls get the same run.
    /// </summary>
    ReelRun Run(int r)
    {
        ref var slot = ref reelRuns[r];
        return slot ?? (slot = new ReelRun());
    }

    static void SetRibbonY(VisualElement ribbon, float y)
    {
        ribbon.style.translate = new StyleTranslate(new Translate(0f, y));
    }

    static bool IsNotable(SlotInMachine s)
    {
        // Null is never notable. Slot ID 13 counts, as do the wild, star and scatter types.
        return s != null && (s.ID == 13 || s.Type == "wild" || s.Type == "star" || s.Type == "scatter");
    }

    /// <summary>The first visible cell: 1 when the ribbon carries a filler above its rows, else 0.</summary>
    static int VisibleStart(VisualElement ribbon, int rows)
    {
        // For example, 4 rows on a ribbon holding 6 children gives 1.
        return ribbon.childCount > rows ? 1 : 0;
    }

    void PreRollReelsUITK()
    {
        // The reduced-effects flag is read once, when the roll starts.
        fxReduced = NewUI.DimensionalTransitionManager.ReducedEffects;
        StopNotablePulseUITK();
        ClearWinRevealUITK();
        for (int r = 1; r <= 5; r++)
        {
            if (uiRibbons[r] == null)
                continue;
            // The snapshot must come first, because StartReelUITK prepares the ribbon and may
            // replace its cells.
            SnapshotReelUITK(r);
            StartReelUITK(r, true);
        }

        // Tells LandAbortedSpinUITK there are open reels to bring back.
        preRolled = true;
        SlotMachinePopupView.SlotSvc.Sound.PlayAmbience(
            "ambience_slotmachine_reel_loop",
            false, 1f);
        // The burst's clock runs from the spin's press: pre-rolling at open starts it then.
        spinPunchT = 0f;
        spinWaveT = 0f;
    }

    void StartReelUITK(int r, bool open)
    {
        var run = Run(r);
        var ribbon = uiRibbons[r];
        // Side reels show 3 rows; the others show 4.
        run.Rows = IsSideReel(r) ? 3 : 4;
        PrepareRibbonUITK(ribbon, run.Rows);
        run.Phase = ReelPhase.WindUp;
        // Each reel starts a stagger later than the one before it.
        run.PhaseT = -(r - 1) * REEL_LAUNCH_STAGGER_S;
        // Position, speed, inserted count, queue and landing effects are all reset, so nothing
        // carries over from the previous spin.
        run.X = 0f;
        run.V = 0f;
        run.Inserted = 0;
        run.Open = open;
        run.Queue.Clear();
        run.LandedThisSpin = false;
        run.JoltAmp = 0f;
        run.SquashT = -1f;
    }

    /// <summary>Gives the ribbon a filler cell above and below its rows, clears the last spin's marks and
    /// shifts it up to its rest position.</summary>
    void PrepareRibbonUITK(VisualElement ribbon, int rows)
    {
        // A ribbon holding exactly its rows gets a filler added above and below.
        if (ribbon.childCount == rows)
        {
            ribbon.Insert(0, NewPlainCellUITK(FillerItem(true)));
            ribbon.Add(NewPlainCellUITK(FillerItem(true)));
        }
        else if (ribbon.childCount != rows + 2)
        {
            ribbon.Clear();
            for (int i = 0; i < rows + 2; i++)
                ribbon.Add(NewPlainCellUITK(FillerItem(true)));
        }

        for (int i = 0; i < ribbon.childCount; i++)
        {
            var cell = ribbon[i];
            cell.RemoveFromClassList("win");
            cell.RemoveFromClassList("slot-dim");
            // Null returns scale to whatever the stylesheet sets.
            cell.style.scale = StyleKeyword.Null;
        }

        SetRibbonY(ribbon, -56f);
    }

    /// <summary>
    /// The icon ID is drawn from 1 to 10, since the upper bound of the integer Range is excluded.
    /// </summary>
    static ReelItem FillerItem(bool blur)
    {
        return new ReelItem { Icon = UnityEngine.Random.Range(1, 11), Blur = blur };
    }

    /// <summary>Keeps the cells a reel shows before it spins, for an aborted spin to land back on.</summary>
    void SnapshotReelUITK(int r)
    {
        var run = Run(r);
        var ribbon = uiRibbons[r];
        int rows = IsSideReel(r) ? 3 : 4;
        // Skips the top filler when there is one, so the snapshot reads only the visible cells.
        int start = VisibleStart(ribbon, rows);
        // A nudge cell keeps the slice it showed, so the aborted spin lands it back the same.
        for (int i = 0; i < rows; i++)
            run.Snapshot[i] = start + i < ribbon.childCount && ribbon[start + i].userData is SlotInMachine s
                ? new ReelItem { Slot = s, Pos = s.ID == 13 ? NudgeSlice(i, rows) : i }
                : FillerItem(false);
    }

    void SpinReelUITK(int r, List<SlotInMachine> finalSlots, int fakeCount, Action onDone)
    {
        var run = Run(r);
        // With no ribbon, the completion runs at once, so the caller is not left waiting.
        if (uiRibbons[r] == null)
        {
            onDone?.Invoke();
            return;
        }

        int rows = IsSideReel(r) ? 3 : 4;
        int nudge = GetAvailableNudge();
        uiReelNudgeDesign[r] = nudge;
        if (uitkBonusMode)
            fakeCount = Mathf.RoundToInt(fakeCount * FURY_CRUISE_SHARE);
        if (run.Open && (run.Phase == ReelPhase.WindUp || run.Phase == ReelPhase.Roll))
        {
            // The reel is still cruising from the pre-roll: it carries on from where it was, no wind-up to
            // stage again, with at least a minimum of filler cells still to pass.
            fakeCount = Mathf.Max(fakeCount - run.Inserted, 4 + (r - 1) * 6);
            // X is pulled back by the cells already inserted, to match Inserted restarting at
            // zero.
            run.X -= run.Inserted;
            run.Inserted = 0;
        }
        else
        {
            // A reel that was not cruising restarts from its wind-up, as a spin rather than an
            // open.
            StartReelUITK(r, false);
        }

        run.Open = false;
        run.NudgeDesign = nudge;
        run.OnDone = onDone;
        // Clears any pre-roll filler still queued before adding this spin's items.
        run.Queue.Clear();
        for (int i = 0; i < fakeCount; i++)
            run.Queue.Add(FillerItem(true));

        // The nudge slot among the results, if there is one.
        SlotInMachine nudgeSlot = null;
        // Only the first slot with ID 13 is used.
        if (finalSlots != null)
        {
            foreach (var s in finalSlots)
            {
                if (s.ID != 13)
                    continue;
                nudgeSlot = s;
                break;
            }
        }

        int mult = NudgeMultiplier(finalSlots);
        // Only 4-row reels with a multiplier from 2 to rows take this path. With mult 3 the queue
        // gets 3 unblurred fillers, then columns 3 and 2, then column 1.
        if (mult > 1 && mult <= rows && rows == 4)
        {
            // Filler cells, the column from the bottom down to the nudge's count cell, then one more
            // slice behind it.
            for (int i = 0; i < mult; i++)
                run.Queue.Add(FillerItem(false));
            for (int i = rows - 1; i >= mult - 1; i--)
                run.Queue.Add(ColumnItem(finalSlots, nudgeSlot, i, rows));

            run.Queue.Add(ColumnItem(finalSlots, nudgeSlot, mult - 2, rows));
        }
        else
        {
            // Queued bottom-up, followed by one blurred filler after the top row.
            for (int i = rows - 1; i >= 0; i--)
                run.Queue.Add(ColumnItem(finalSlots, nudgeSlot, i, rows));

            run.Queue.Add(FillerItem(true));
        }

        // Landing counts the queue items after the fake filler: 5 for a plain 4-row column, and 6
        // in the mult-3 example.
        run.Landing = run.Queue.Count - fakeCount;
    }

    /// <summary>One result slice: the multiplier as the nudge cell it stands in for, else the column's own slot.</summary>
    static ReelItem ColumnItem(List<SlotInMachine> slots, SlotInMachine nudge, int i, int rows)
    {
        // When a nudge is among the results, every slice is the nudge cell at its NudgeSlice
        // position.
        if (nudge != null)
            return new ReelItem { Slot = nudge, Pos = NudgeSlice(i, rows) };
        // A missing or null slot becomes an unblurred filler.
        var s = slots != null && i < slots.Count ? slots[i] : null;
        return s != null ? new ReelItem { Slot = s, Pos = i } : FillerItem(false);
    }

    /// <summary>
    /// Lands the reels still cruising from a pre-roll back on the cells they showed before it.
    /// </summary>
    void LandAbortedSpinUITK()
    {
        // Runs only after a pre-roll, and clears the flag so a second call does nothing.
        if (!preRolled)
            return;
        preRolled = false;
        SlotMachinePopupView.SlotSvc.Sound.StopAmbience(false);
        for (int r = 1; r <= 5; r++)
        {
            var run = reelRuns[r];
            // Reels already handed a real spin have Open false and are left alone.
            if (run == null || !run.Open)
                continue;
            run.Open = false;
            // An aborted landing has no completion to report.
            run.OnDone = null;
            run.X -= run.Inserted;
            run.Inserted = 0;
            run.Queue.Clear();
            // Filler, longer for each later reel, then the snapshot from the bottom up.
            int ww = 4 + (r - 1) * 2;
            for (int i = 0; i < ww; i++)
                run.Queue.Add(FillerItem(true));
            for (int i = run.Rows - 1; i >= 0; i--)
                run.Queue.Add(run.Snapshot[i]);
            run.Queue.Add(FillerItem(true));
            // Counts the snapshot rows plus the trailing filler, for example 5 for a 4-row reel.
            run.Landing = run.Rows + 1;
        }
    }

    VisualElement NewPlainCellUITK(ReelItem item)
    {
        var cell = NewUI.UITK.E("scell");
        BindPlainCellUITK(cell, item);
        return cell;
    }

    void BindPlainCellUITK(VisualElement cell, ReelItem item)
    {
        Sprite sprite = null;
        // A real slot's ID takes precedence over the filler's icon.
        int id = item.Slot != null ? item.Slot.ID : item.Icon;
        var set = item.Blur ? uiBlurred : uiIcons;
        // Only IDs 0–12 that exist in the chosen set get a sprite. ID 13, the nudge, and any
        // out-of-range ID get no background.
        if (set != null && id >= 0 && id < 13 && id < set.Length)
            sprite = set[id];
        // A filler stores null here, and SnapshotReelUITK reads this value back to tell real slots
        // from filler.
        cell.userData = item.Slot;
        cell.style.backgroundImage = sprite != null
            ? new StyleBackground(sprite)
            : new StyleBackground(StyleKeyword.None);
    }

    // A plain cell: no children and not a nudge cell.
    static bool IsPlainCell(VisualElement cell)
    {
        return cell.childCount == 0 && !cell.ClassListContains("scell-nudge");
    }
}
