using System;
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;
using UR.Game.Screens.BreakingPointWidget;

/// <summary>
/// The breaking point boss's surfaces on UI Toolkit: the encart, the event card and the
/// tension-gauge site block. The decisions come from BreakingPointWidgetPresenter; this
/// view renders its output.
/// </summary>
public static class BreakingPointUITKView
{
    /// <summary>The presenter, created lazily on first use.</summary>
    private static BreakingPointWidgetPresenter presenter;

    public static BreakingPointWidgetPresenter Presenter =>
        presenter ?? (presenter = new BreakingPointWidgetPresenter(new BpHost()));

    /// <summary>The platform's composition, created once; it mounts
    /// <see cref="Encart"/>/<see cref="EvCard"/> and the site block.</summary>
    private static IBreakingPointUITKViewComposition composition;

    private static IBreakingPointUITKViewComposition Composition =>
        composition ?? (composition = CreateComposition(UiPlatforms.Current()));

    private static IBreakingPointUITKViewComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<IBreakingPointUITKViewCompositionHost, IBreakingPointUITKViewComposition>(p, compositionHost);

    /// <summary>Whether the pass gate for the breaking point is open.</summary>
    public static bool Unlocked => Presenter.Unlocked;

    /// <summary>Which gate a surface answers to: the visa gate or the plain one.</summary>
    public static PassFeature Feature => FeatureOf(Presenter.UsesVisaGate);

    private static PassFeature FeatureOf(bool visa) =>
        visa ? PassFeature.BreakingPointHard : PassFeature.BreakingPoint;

    /// <summary>True while the visa gate is still locked.</summary>
    public static bool VisaLocked => Presenter.VisaLocked;

    public static bool AutomationBanned => Presenter.AutomationBanned;

    /// <summary>Would the client show this surface right now?</summary>
    public static bool Shown(BreakingPoint bp) => Presenter.Shown(bp);

    public static bool CanEncounter => Presenter.CanEncounter;

    /// <summary>What a tap does: the presenter decides.</summary>
    private static void OnTap() => Presenter.Tap();

    public static void Open() => OnTap();

    // ---- lines resolved for the VIEW (the presenter decides which keys and inputs
    // the strings take; this is where they get translated) ----

    /// <summary>A clan's name by id.</summary>
    public static string ClanName(int id) => Presenter.ClanName(id);

    /// <summary>The invading clan's name line.</summary>
    public static string InvadersName(BPInvaders iv) => Text(Presenter.InvadersName(iv));

    /// <summary>The free fight mode's name.</summary>
    public static string FreeFightName => Presenter.FreeFightName;

    /// <summary>Her title row; during an invasion it takes the bot's name and the free fight mode.</summary>
    public static string Title(BreakingPoint bp)
    {
        BpLine line = Presenter.Title(bp);
        // Outside an invasion the resolved line is used as is. During one, the key gets the bot's
        // name and the free fight name as its two arguments.
        if (bp.State != "invasion") return Text(line);
        return T._(line.Key, BotName(bp), FreeFightName);
    }

    /// <summary>The AI bot's name.</summary>
    public static string BotName(BreakingPoint bp) => Text(Presenter.BotName(bp));

    private static string Text(BpLine l)
    {
        if (l.Key == null) return l.Literal;
        // A key with no arguments is translated with no formatting, so a literal brace in the text
        // is left alone.
        return l.Args.Length == 0 ? T._(l.Key) : T._(l.Key, l.Args);
    }

    private static VisualElement Line(BpLine l, string cls)
    {
        if (!l.Ticking) return UITK.L(cls, Text(l));
        // A ticking line keeps its key and formats it again each second with the clock string.
        return Ticking(cls, s => T._(l.Key, s), l.TicksUntil);
    }

    // ---- .bp-* blocks: CTA + information + tension gauge ----

    /// <summary>Her sub line, as the presenter resolves it; clock lines tick.</summary>
    public static VisualElement Sub(BreakingPoint bp, string cls) => Line(Presenter.Sub(bp), cls);

    /// <summary>A line that re-computes from the server timestamp every second.</summary>
    public static Label Ticking(string cls, Func<string, string> format, long serverEnd)
    {
        var l = UITK.L(cls, "");
        // The label re-reads the clock from serverEnd every second instead of counting down
        // locally, so it stays in step with the server time.
        void Tick() => l.text = format(BreakingPointMng.Clock(serverEnd));
        Tick();
        // The schedule belongs to the label, so ticking stops when the label leaves its panel.
        l.schedule.Execute(Tick).Every(1000);
        return l;
    }

    /// <summary>A boss's portrait: the invading bot's picture during an invasion, else the
    /// invading clan's logo, else a fallback label.</summary>
    public static void FillPortrait(VisualElement host, BreakingPoint bp, string fallbackCls)
    {
        host.Clear();
        var img = UITK.E();
        img.style.width = Length.Percent(100);
        img.style.height = Length.Percent(100);
        img.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        // The bot picture wins only in the "invasion" state with a picture URL. Otherwise the clan
        // logo is tried, then the fallback label.
        var bot = bp.Invasion?.Bot;
        if (bot != null && !string.IsNullOrEmpty(bot.PictureURL) && bp.State == "invasion")
        {
            UITK.LoadRemote(bot.PictureURL, img);
            host.Add(img);
            return;
        }
        var clan = bp.Invaders != null && ClansMng.Instance != null ? ClansMng.Instance.GetClan(bp.Invaders.ClanId) : null;
        var sp = clan != null ? ClansMng.Instance.GetClanSprite(clan) : null;
        if (sp != null)
        {
            img.style.backgroundImage = new StyleBackground(sp);
            // A clan logo is fitted whole, while a bot picture fills its frame and is cropped.
            img.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            host.Add(img);
            return;
        }
        host.Add(UITK.L(fallbackCls));
    }

    /// <summary>The sweeping band across the encart and the event card, looping while mounted.</summary>
    private static void AddSweep(VisualElement c)
    {
        var sweep = UITK.E("ba-sweep");
        sweep.pickingMode = PickingMode.Ignore;
        sweep.style.backgroundImage = new StyleBackground(UITK.SweepBand("#ff3db62b"));
        c.Add(sweep);
        void Run()
        {
            // Once the band is detached the loop stops: Run returns and nothing else is scheduled.
            if (sweep.panel == null) return;
            // Over 2600 ms the band moves from -110% to 260% of its width, so it starts and ends
            // off screen.
            sweep.experimental.animation.Start(0f, 1f, 2600,
                (e, v) => e.style.translate = new StyleTranslate(new Translate(Length.Percent(-110 + v * 370), 0)))
                .OnCompleted(Run);
        }
        // The first run waits for the deferred call, because the panel check fails before the card
        // is attached.
        UITK.Once(c, Run);
    }

    /// <summary>The gauge bar, filled to the gauge's percent; null without a gauge.</summary>
    private static VisualElement GaugeBar(BreakingPoint bp, string cls)
    {
        if (bp.Gauge == null) return null;
        var bar = UITK.E(cls + " bp-gauge");
        var fill = UITK.E("fill");
        // The percent is clamped to 0..100, so a gauge above 100 still draws a full bar, not an
        // overflowing one.
        fill.style.width = Length.Percent(Mathf.Clamp(bp.Gauge.Percent, 0, 100));
        bar.Add(fill);
        return bar;
    }

    /// <summary>Whether a boss has the tension-gauge site block at all.</summary>
    public static bool HasSiteBlock(BreakingPoint bp) => bp != null &&
        (bp.State == "gauge" || bp.State == "gaugeFull" || bp.State == "countdown");

    /// <summary>.bps site block: a mark beside the title, the red gauge bar and the player's
    /// contribution, with the rules below. Counting down trades the percent for the clock
    /// to the invasion.</summary>
    public static VisualElement SiteBlock(BreakingPoint bp)
    {
        if (!HasSiteBlock(bp)) return null;
        // In the "countdown" state the percent becomes the clock, and the gauge is drawn full.
        bool clock = bp.State == "countdown";
        var wrap = UITK.E("bps");
        var main = UITK.E("bps-main ur-skin");
        NewUI.UrSkin.Attach(main);
        var art = UITK.E("bps-art");
        // The invading clan's logo only appears in countdown; every other state shows the bolt
        // glyph.
        var inv = clock && bp.Invaders != null && ClansMng.Instance != null
            ? ClansMng.Instance.GetClan(bp.Invaders.ClanId)
            : null;
        var logo = inv != null ? ClansMng.Instance.GetClanSprite(inv) : null;
        if (logo != null)
        {
            var strike = UITK.E("bps-art-logo");
            strike.style.backgroundImage = new StyleBackground(logo);
            art.Add(strike);
        }
        else
        {
            art.Add(UITK.L("fas bps-bolt", "\uf0e7"));
        }
        main.Add(art);
        var mid = UITK.E("bps-mid");
        mid.Add(UITK.L("bps-k", T._("Neighbourhood tension").ToUpperInvariant()));
        string title = clock
            ? Title(bp)
            : (bp.Gauge != null && !string.IsNullOrEmpty(bp.Gauge.EscalationText)
                ? bp.Gauge.EscalationText
                : T._("The tension is rising"));
        mid.Add(UITK.L("bps-t comics", title.ToUpperInvariant()));
        // Countdown forces 100. Without a gauge the bar is 0, so for example a gauge at 130 shows
        // 100%.
        int percent = clock ? 100 : (bp.Gauge != null ? Mathf.Clamp(bp.Gauge.Percent, 0, 100) : 0);
        mid.Add(RedGauge(percent));
        // The contribution line needs gauge data, so it is left out in countdown without a gauge.
        if (bp.Gauge != null) mid.Add(UITK.L("bps-me", T._("Your contribution: {0} pts", bp.Gauge.MyPoints)));
        main.Add(mid);
        // The clock needs Invasion.StartsAt. Without it the side shows the percent, which is 100
        // here.
        if (clock && bp.Invasion != null)
            main.Add(Ticking("bps-side bps-clock comics", s => s, bp.Invasion.StartsAt));
        else
            main.Add(UITK.L("bps-side comics", percent + "%"));
        wrap.Add(main);
        var rule = UITK.E("bps-rules ur-skin");
        NewUI.UrSkin.Attach(rule);
        if (clock)
        {
            rule.Add(UITK.L("bps-rules-t comics", (bp.Invaders != null
                ? InvadersName(bp.Invaders)
                : T._("Breaking point!")).ToUpperInvariant()));
            rule.Add(bp.Invasion != null
                ? Ticking("bps-rules-x", s => T._("Invasion in {0}", s), bp.Invasion.StartsAt)
                : UITK.L("bps-rules-x"));
        }
        else
        {
            rule.Add(UITK.L("bps-rules-t comics", T._("Every victory counts").ToUpperInvariant()));
            rule.Add(UITK.L("bps-rules-x",
                T._("Wins and KOs in the multiplayer modes raise the tension. When the gauge is full, a clan snaps and announces its riposte.")));
        }
        wrap.Add(rule);
        return wrap;
    }

    /// <summary>The site block's red bar, filled to pct, with a shine sweeping across it
    /// in a loop while mounted.</summary>
    private static VisualElement RedGauge(int pct)
    {
        var bar = UITK.E("bps-bar");
        var fill = UITK.E("bps-fill");
        fill.style.width = Length.Percent(pct);
        var shine = UITK.E("bps-shine");
        shine.pickingMode = PickingMode.Ignore;
        shine.style.backgroundImage = new StyleBackground(UITK.SweepBand(UITK.Alpha(Color.white, 0.4f)));
        fill.Add(shine);
        fill.Add(UITK.E("bps-tip"));
        bar.Add(fill);
        void Run()
        {
            if (shine.panel == null) return;
            // Over 1800 ms the shine goes from -120% to 220%. The pass is shorter and quicker than
            // the card sweep.
            shine.experimental.animation.Start(0f, 1f, 1800,
                (e, v) => e.style.translate = new StyleTranslate(new Translate(Length.Percent(-120 + v * 340), 0)))
                .OnCompleted(Run);
        }
        UITK.Once(bar, Run);
        return bar;
    }

    // ---- the surfaces, built through the composition ----

    /// <summary>The breaking encart bar.</summary>
    public static VisualElement Encart(BreakingPoint bp) => Composition.Encart(bp);

    // Bodies of the build phases; the composition drives entry (Encart/EvCard above).
    private static VisualElement BuildEncart(BreakingPoint bp)
    {
        var bar = UITK.E("bot-alert bp-alert bp-" + bp.State);
        AddSweep(bar);

        var bot = UITK.E("ba-bot");
        FillPortrait(bot, bp, "ba-emoji");
        bar.Add(bot);

        // The lock is read once, so the class, sub line and button all show the same state.
        bool locked = VisaLocked;
        if (locked) bar.AddToClassList("bp-locked");

        var body = UITK.E("ba-info");
        body.Add(UITK.L("ba-title", Title(bp)));
        // A locked visa gate puts the pass's lock reason in place of the sub line.
        body.Add(locked ? UITK.L("ba-sub", ClintCityPassView.LockReason(Feature)) : Sub(bp, "ba-sub"));
        var gauge = GaugeBar(bp, "ba-hp");
        if (gauge != null) body.Add(gauge);
        // EndsIn is given the lock state and may return null; then the line is left out.
        var ends = Presenter.EndsIn(bp, locked);
        if (ends != null) body.Add(Line(ends, "ba-lives"));
        bar.Add(body);

        var cta = locked ? UITK.L("fa ba-btn bp-lock-ic", "\uf023") : UITK.L("ba-btn", T._("Go ›"));
        cta.OnClick(OnTap);
        bar.Add(cta);
        // The button and the whole bar both call OnTap, so a tap anywhere on the encart acts the
        // same.
        bar.OnClick(OnTap);
        return bar;
    }

    /// <summary>The event card for the boss.</summary>
    public static VisualElement EvCard(BreakingPoint bp) => Composition.EvCard(bp);

    private static VisualElement BuildEvCard(BreakingPoint bp)
    {
        var card = UITK.E("ev-card bot bp-" + bp.State);
        AddSweep(card);
        card.Add(UITK.L("ev-badge bot", T._("Breaking point").ToUpper()));
        var av = UITK.E("ev-av");
        FillPortrait(av, bp, "ev-av-fb");
        card.Add(av);
        bool locked = VisaLocked;
        if (locked) card.AddToClassList("bp-locked");
        card.Add(UITK.L("evt", Title(bp)));
        card.Add(locked ? UITK.L("evd", ClintCityPassView.LockReason(Feature)) : Sub(bp, "evd"));
        var gauge = GaugeBar(bp, "ba-hp");
        if (gauge != null) card.Add(gauge);
        var foot = UITK.E("ev-foot");
        if (locked) foot.Add(UITK.L("fa ev-cta bot-cta bp-lock-ic", "\uf023"));
        else if (Presenter.EndsIn(bp, false) != null) foot.Add(Line(Presenter.EndsIn(bp, false), "ev-cta bot-cta"));
        else foot.Add(UITK.L("ev-cta bot-cta", T._("Go") + " ›"));
        card.Add(foot);
        card.OnClick(OnTap);
        return card;
    }

    // ---- hosts: the composition's and the presenter's adapters ----

    private static readonly IBreakingPointUITKViewCompositionHost compositionHost = new CompositionHost();

    private sealed class CompositionHost : IBreakingPointUITKViewCompositionHost
    {
        public VisualElement BuildEncart(BreakingPoint bp) => BreakingPointUITKView.BuildEncart(bp);
        public VisualElement BuildEvCard(BreakingPoint bp) => BreakingPointUITKView.BuildEvCard(bp);

        public VisualElement BuildSiteBlock(BreakingPoint bp)
        {
            var block = BreakingPointUITKView.SiteBlock(bp);
            // The site block may be null when the state has none, so the tap is hooked up only if
            // a block was built.
            if (block != null) block.OnClick(BreakingPointUITKView.OnTap);
            return block;
        }
    }

    private sealed class BpHost : IBreakingPointHost
    {
        /// <summary>
        /// The gate stays locked while the pass view has no instance.
        /// </summary>
        public bool Unlocked(bool visa) =>
            ClintCityPassView.Instance != null &&
            ClintCityPassView.Instance.IsFeatureUnlocked(BreakingPointUITKView.FeatureOf(visa));

        public string EncounterLock
        {
            get
            {
                var b = BreakingPointMng.Current;
                var inv = b != null ? b.Invasion : null;
                // With no current boss or invasion the lock is the empty string, not null.
                return inv != null ? inv.EncounterLock : "";
            }
        }

        public bool TryClanName(int id, out string name)
        {
            var c = ClansMng.Instance != null ? ClansMng.Instance.GetClan(id) : null;
            name = c != null ? c.Name : null;
            return c != null;
        }

        public string FreeFightName => ModesConfig.GetModeName(ModesConfig.FREE_FIGHT);

        public void RequireUnlocked(bool visa) =>
            ClintCityPassView.RequireUnlocked(BreakingPointUITKView.FeatureOf(visa));

        public void OpenBot() => AIBotUITKView.Instance?.Show();
    }
}
