/*
 * Shows details of a shop pack, a promo gauge or a chromaflux gauge, either in a UI Toolkit bottom
 * sheet this component builds itself or on the shared site and rewards-preview modals. Awake pairs
 * the view with a ShopPackInfoPresenter, which holds the selected pack, quantity and clan choices.
 * The presenter reaches the game through two nested adapters: one for data and purchases, one for
 * navigation and telemetry. User actions go to the presenter, which reports back through Changed;
 * OnPresenterChanged then decides what to re-render. Start waits for the UIDocument before
 * mounting, and the public Show and Hide calls do nothing until MountSheet has set built. Opening
 * a sheet can also play a short particle effect, rendered off-screen into a texture behind the
 * hero image.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.ShopPackInfo;

public class ShopPackInfoView : MonoBehaviour, IShopPackInfoViewCompositionHost
{
    /// <summary>
    /// Root of the page built for the site modal, kept in a field so RenderSite can rebuild it in
    /// place after a purchase change.
    /// </summary>
    VisualElement sitePage;
    /// <summary>
    /// Last instance to run Awake, so other screens can reach this view without a reference.
    /// </summary>
    public static ShopPackInfoView Instance;

    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    /// <summary>
    /// Added to the document root once per mount; the Contains check in MountSheet stops it being
    /// added twice.
    /// </summary>
    [SerializeField] StyleSheet themeStyleSheet;
    /// <summary>
    /// Built by MountSheet. pinned is a footer under the scroll view for the buy or open button,
    /// and is hidden when a mode has no action.
    /// </summary>
    VisualElement root, scrim, sheet, pinned;
    ScrollView body;
    Label titleLbl, subLbl;
    /// <summary>
    /// Set at the end of MountSheet; Show(CardsPack), Show(PromoGauge) and Hide return early until
    /// then.
    /// </summary>
    bool built;

    ShopPackInfoPresenter presenter;
    IShopPackInfoViewComposition composition;

    /// <summary>
    /// Storm effect settings. The two timing values are seconds and are turned into milliseconds
    /// for the UI scheduler, so the effect starts 200 ms after it is triggered and is stopped 2000
    /// ms after that.
    /// </summary>
    const float StormOrthoSize = 10f;
    const float StormScale = 1f;
    /// <summary>
    /// Hero element of the last sheet render; PlayPackStorm attaches its image here, so a body has
    /// to be rendered before the storm plays.
    /// </summary>
    VisualElement heroEl;
    Camera stormCam;
    /// <summary>
    /// stormRT is the camera target; each frame it is copied into stormOutRT (through stormAlphaMat
    /// when that material exists), and stormOutRT is what the UI image shows. Both are created once
    /// and reused until OnDestroy.
    /// </summary>
    RenderTexture stormRT;
    RenderTexture stormOutRT;
    Material stormAlphaMat;
    Transform stormRoot;
    GameObject stormGo;
    Image stormImg;
    IVisualElementScheduledItem stormTick;
    const float StormDelay = 0.2f;
    const float StormDuration = 2f;
    /// <summary>
    /// World position of the storm stage on both x and y.
    /// </summary>
    const float STORM_ISO_OFFSET = 21000f;

    /// <summary>
    /// Static caches shared by all instances: the generated clan-tile glow texture and rarity
    /// sprites by name, each filled on first use.
    /// </summary>
    static Texture2D _glow;
    static System.Collections.Generic.Dictionary<string, Sprite> _rarityIcons;

    public ShopPackInfoPresenter Presenter => presenter;
    /// <summary>
    /// Shortcuts to the presenter's current objects; they are only meaningful for the mode the
    /// presenter is in.
    /// </summary>
    CardsPack pack => presenter.Pack;
    PromoGauge promo => presenter.Promo;
    SkinGauge skin => presenter.Skin;

    /// <summary>
    /// The presenter is created here rather than in Start, so it exists before any other object
    /// calls Show. The composition is picked for the current UI platform and mounted later by
    /// Build.
    /// </summary>
    void Awake()
    {
        Instance = this;
        presenter = new ShopPackInfoPresenter(new ShopPackInfoData(), new ShopPackInfoHost(this));
        presenter.Changed += OnPresenterChanged;
        // The Changed subscription must already exist before any Show call, because every
        // re-render comes through OnPresenterChanged.
        composition = CreateComposition(NewUI.UiPlatforms.Current());
    }

    IShopPackInfoViewComposition CreateComposition(UiPlatform platform)
    {
        return UiCompositions.Create<IShopPackInfoViewCompositionHost, IShopPackInfoViewComposition>(
            platform,
            this
        );
    }

    /// <summary>
    /// Explicit interface implementation, so the composition can trigger the sheet build while
    /// MountSheet stays private.
    /// </summary>
    void IShopPackInfoViewCompositionHost.MountSheet()
    {
        MountSheet();
    }

    static Sprite ClanSprite(Clan c)
    {
        return ClansMng.Instance.GetClanSpriteLow(c);
    }

    static void ShowClan(Clan c)
    {
        ClanPopupUITKView.Instance.ShowClan(c);
    }

    /// <summary>
    /// Opens the card info popup at the card's maximum level.
    /// </summary>
    static void ShowCard(Card card)
    {
        InfoCardView.Instance.ShowCardInfos(card, "#infos", card.LevelMax, "", false);
    }

    /// <summary>
    /// Creates a fresh page root, fills it, then hands it to the site modal with the pack name as
    /// title.
    /// </summary>
    void ShowPackSite()
    {
        sitePage = NewUI.UITK.E("ppk");
        RenderSite();
        NewUI.SiteModal.Show(pack.Name, sitePage, "ppk-sheet");
    }

    /// <summary>
    /// Rebuilds the site page from scratch: hero art, info chips, optional timer, clan picker, drop
    /// rates, special content, excluded characters, a potential-characters button and the buy
    /// footer. It returns silently if no site page exists yet or no pack is set, which makes it
    /// safe to call after a purchase change.
    /// </summary>
    void RenderSite()
    {
        if (sitePage == null || pack == null) return;
        sitePage.Clear();

        VisualElement hero = NewUI.UITK.E("ppk-hero");
        NewUI.UITK.SetGradient(hero, pack.IsStarter ? "#3a2c06,#171206" : "#3a1366,#140b22");
        VisualElement art = NewUI.UITK.E("ppk-hero-img");
        art.pickingMode = PickingMode.Ignore;
        // A local sprite named after the pack code is shown at once; if a picture URL exists, the
        // downloaded texture replaces it, but only while the element is still attached to a panel.
        var artSprite = Resources.Load<Sprite>($"Packs/{pack.CodeName}");
        if (artSprite != null) art.style.backgroundImage = new StyleBackground(artSprite);
        if (!string.IsNullOrEmpty(pack.PictureURL))
            TextureAPI.LoadTexture(gameObject, pack.PictureURL, tex =>
            {
                var t2 = tex as Texture2D;
                if (t2 != null && art.panel != null)
                    art.style.backgroundImage = new StyleBackground(t2);
            });
        hero.Add(art);
        sitePage.Add(hero);

        VisualElement info = NewUI.UITK.E("ppk-info");

        VisualElement chips = NewUI.UITK.E("ppk-chips");
        // The first chip is the card count, singular only for exactly one card.
        chips.Add(NewUI.UITK.L("ppk-chip", $"{pack.NbCards} {(pack.NbCards > 1 ? T._("Cards") : T._("Card"))}"));
        // The description is split on " - " into extra chips, and pieces that are only whitespace
        // are dropped. For example, "Rare boost - Event" gives two chips, "Rare boost" and
        // "Event".
        if (!string.IsNullOrEmpty(pack.Description))
            foreach (string chip in pack.Description.Split(new[] { " - " }, StringSplitOptions.RemoveEmptyEntries))
                if (chip.Trim().Length > 0) chips.Add(NewUI.UITK.RichText("ppk-chip", chip.Trim(), 15));
        info.Add(chips);

        if (pack.IsTimeLimited)
        {
            // SheetTimerLine returns null once the end time has passed, so an expired pack shows
            // no timer.
            VisualElement timer = SheetTimerLine(pack.EndDate);
            if (timer != null) info.Add(timer);
        }

        if (presenter.HasClanPick)
        {
            VisualElement head = NewUI.UITK.E("ppk-h-row");
            head.Add(NewUI.UITK.L("ppk-h", T._("Choose your clans")));
            // Shows progress as picked over required, for example "2 / 3" when two of three clans
            // are chosen.
            head.Add(NewUI.UITK.L("ppk-count komik", $"{presenter.SelectedClans.Count} / {pack.NbClans}"));
            VisualElement rnd = NewUI.UITK.E("ppk-rand");
            rnd.Add(NewUI.UITK.L("fas ppk-rand-ic", "\uF522")); rnd.Add(NewUI.UITK.L("ppk-rand-t", T._("Random")));
            NewUI.UITK.OnClick(rnd, presenter.RandomClans);
            head.Add(rnd);
            info.Add(head);
            VisualElement grid = NewUI.UITK.E("ppk-clans");
            // Tiles read presenter.IsSelected at build time, so a change in selection needs a
            // re-render to update the highlight.
            foreach (Clan c in pack.PotentialsClans) grid.Add(SiteClanTile(c));
            info.Add(grid);
        }

        DropRates dr = pack.DropRates;
        if (dr != null && dr.HasDropRates())
        {
            info.Add(NewUI.UITK.L("ppk-h ppk-h-solo", T._("A character can be:")));
            // Common, uncommon and rare get progress bars; the rarer tiers below get compact
            // pills. Any rate of zero or less is skipped in both helpers.
            AddRateBar(info, "common", dr.CommonDropRate);
            AddRateBar(info, "uncommon", dr.UncommonDropRate);
            AddRateBar(info, "rare", dr.RareDropRate);
            VisualElement pills = NewUI.UITK.E("ppk-pills");
            AddRatePill(pills, "legendary", dr.LDDropRate, null);
            AddRatePill(pills, "collector", dr.CollectorDropRate, null);
            AddRatePill(pills, "prismatic", dr.PrismaticDropRate, null);
            AddRatePill(pills, "leader", dr.LeaderDropRate, T._("Leader"));
            AddRatePill(pills, "oculus", dr.OculusDropRate, T._("Oculus"));
            // The pill row is added only if at least one pill survived the zero-rate check.
            if (pills.childCount > 0) info.Add(pills);
        }

        AddSpecial(info, pack.RampageContent);
        AddSpecial(info, pack.ImmortalContent);
        AddSpecial(info, pack.ExclusiveContent);

        if (pack.ExcludedCharacters != null && pack.ExcludedCharacters.Count > 0)
        {
            VisualElement excl = NewUI.UITK.E("ppk-excl");
            excl.Add(NewUI.UITK.L("ppk-excl-t", T._("Characters excluded from this pack:")));
            // Each name is clickable and opens its card; every name except the one at the last
            // index gets a trailing comma, so the list reads as one sentence.
            for (int i = 0; i < pack.ExcludedCharacters.Count; i++)
            {
                Card card = pack.ExcludedCharacters[i];
                // Null entries are skipped, though they still count toward the last-index check
                // for the comma.
                if (card == null) continue;
                Label nm = NewUI.UITK.L("ppk-excl-n", card.Name + (i < pack.ExcludedCharacters.Count - 1 ? "," : ""));
                NewUI.UITK.OnClick(nm, () => ShowCard(card));
                excl.Add(nm);
            }
            info.Add(excl);
        }

        if (pack.PotentialsCharacters != null && pack.PotentialsCharacters.Count > 0)
            info.Add(NewUI.UITK.Btn("btn ppk-more", T._("Potential characters") + $" ({pack.PotentialsCharacters.Count})", presenter.ShowSitePotentials));

        info.Add(SiteBuyFoot());
        sitePage.Add(info);
    }

    /// <summary>
    /// Builds the footer of the site page. Starter packs get only price and button; other packs add
    /// a quantity stepper and quick-quantity shortcuts. The button label, the optional shortfall
    /// line and the click target all depend on presenter.CanAfford, read once at build time.
    /// </summary>
    VisualElement SiteBuyFoot()
    {
        long price = presenter.Price;
        bool canAfford = presenter.CanAfford;
        int qty = presenter.Qty;

        VisualElement foot = NewUI.UITK.E("ppk-buy");
        if (!pack.IsStarter)
        {
            VisualElement q = NewUI.UITK.E("qty-stepper qty-stepper--foot");
            q.Add(NewUI.UITK.Btn("qb fa", "\uF068", presenter.DecQty));
            q.Add(NewUI.UITK.L("qv komik", qty.ToString()));
            q.Add(NewUI.UITK.Btn("qb fa", "\uF067", presenter.IncQty));
            foot.Add(q);

            VisualElement quick = NewUI.UITK.E("ppk-quick");
            // One shortcut per preset quantity; the one equal to the current quantity gets the
            // "on" class, and clicking sets the quantity through the presenter.
            foreach (int q2 in ShopPackInfoPresenter.QuickQty)
            {
                int qv = q2;
                Label ql = NewUI.UITK.L(qty == qv ? "ppk-q on" : "ppk-q", "×" + qv);
                NewUI.UITK.OnClick(ql, () => presenter.SetQty(qv));
                quick.Add(ql);
            }
            foot.Add(quick);
        }

        VisualElement pricecol = NewUI.UITK.E("ppk-price-col");
        VisualElement cprice = NewUI.UITK.E("ppk-price");
        cprice.Add(NewUI.UITK.L("ppk-price-v komik", BradaRio.GetCleanNumber(price)));
        cprice.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Credits, 26f));
        pricecol.Add(cprice);
        if (!canAfford)
            pricecol.Add(NewUI.UITK.L("ppk-missing", T._("You are {0} credits short", BradaRio.GetCleanNumber(presenter.Missing))));
        foot.Add(pricecol);

        VisualElement buy = NewUI.UITK.E("gbtn ppk-cta komik");
        buy.Add(NewUI.UITK.L(null, canAfford ? T._("Buy") : T._("Recharge credits")));
        NewUI.UITK.ApplyGoldRelief(buy);
        // When the player can afford the pack the button buys; otherwise it goes to the
        // presenter's credit-recharge path.
        NewUI.UITK.OnClick(buy, canAfford ? presenter.Buy : new Action(presenter.NeedCredits));
        foot.Add(buy);

        return foot;
    }

    /// <summary>
    /// Clan tile used on the site page; clicking toggles selection in the presenter.
    /// </summary>
    VisualElement SiteClanTile(Clan c)
    {
        VisualElement t = NewUI.UITK.E(presenter.IsSelected(c) ? "ppk-clan on" : "ppk-clan");
        VisualElement art = NewUI.UITK.E("ppk-clan-art");
        art.pickingMode = PickingMode.Ignore;
        Sprite sp = ClanSprite(c);
        if (sp != null) art.style.backgroundImage = new StyleBackground(sp);
        t.Add(art);
        t.tooltip = c.Name;
        NewUI.UITK.OnClick(t, () => presenter.ToggleClan(c));
        // The long-press clan popup is wired only for clans whose ID is not zero.
        if (c.ID != 0) NewUI.UITK.OnLongPress(t, () => ShowClan(c));
        return t;
    }

    /// <summary>
    /// Adds a labelled progress bar for one rarity. Fill width is the rate clamped to 0–100 percent
    /// while the label shows the raw rate: 62.5 gives a 62.5% bar labelled "62.5%", and 140 gives a
    /// full bar labelled "140%".
    /// </summary>
    static void AddRateBar(VisualElement holder, string icon, float rate)
    {
        if (rate <= 0) return;
        VisualElement row = NewUI.UITK.E("ppk-rate");
        VisualElement ic = NewUI.UITK.E("ppk-rate-ic");
        Sprite sp = RarityIcon(icon);
        if (sp != null) ic.style.backgroundImage = new StyleBackground(sp);
        row.Add(ic);
        VisualElement bar = NewUI.UITK.E("ppk-bar");
        VisualElement fill = NewUI.UITK.E("ppk-fill");
        fill.style.width = Length.Percent(Mathf.Clamp(rate, 0f, 100f));
        bar.Add(fill);
        row.Add(bar);
        row.Add(NewUI.UITK.L("ppk-rate-v komik", rate.ToString() + "%"));
        holder.Add(row);
    }

    /// <summary>
    /// Adds a small icon-and-text pill for one rarity. With a name the text reads like "Leader
    /// 0.5%"; with a null or empty name it is just "0.5%".
    /// </summary>
    static void AddRatePill(VisualElement holder, string icon, float rate, string name)
    {
        if (rate <= 0) return;
        VisualElement pill = NewUI.UITK.E("ppk-pill");
        VisualElement ic = NewUI.UITK.E("ppk-pill-ic");
        Sprite sp = RarityIcon(icon);
        if (sp != null) ic.style.backgroundImage = new StyleBackground(sp);
        pill.Add(ic);
        pill.Add(NewUI.UITK.L("ppk-pill-t", (string.IsNullOrEmpty(name) ? "" : name + " ") + rate.ToString() + "%"));
        holder.Add(pill);
    }

    #region Lifecycle

    /// <summary>
    /// Coroutine that polls once per frame until the UIDocument and its root exist, then builds
    /// once.
    /// </summary>
    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    void Build()
    {
        // Mounting is left to the platform composition, which can reach MountSheet through the
        // host interface.
        composition.Mount();
    }

    /// <summary>
    /// Builds the sheet skeleton: a scrim, then a sheet holding a grab handle, a header with title,
    /// subtitle and close button, a hidden-scrollbar scroll view and the pinned footer. Everything
    /// already under the document root is cleared first.
    /// </summary>
    void MountSheet()
    {
        root = document.rootVisualElement;
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // While closed the root ignores pointer input so clicks reach the UI underneath; Open
        // switches it to Position and FinishClose switches it back.
        root.pickingMode = PickingMode.Ignore;

        scrim = NewUI.UITK.E("scrim");
        // Tapping outside the sheet, on the scrim, closes it.
        NewUI.UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = NewUI.UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(NewUI.UITK.E("grab"));
        VisualElement head = NewUI.UITK.E("sh-head");
        VisualElement titles = NewUI.UITK.E(null);
        titles.style.flexGrow = 1f;
        titleLbl = NewUI.UITK.L("h3", "");
        titles.Add(titleLbl);
        subLbl = NewUI.UITK.L("sub", "");
        titles.Add(subLbl);
        head.Add(titles);
        head.Add(NewUI.UITK.CloseBtn(Hide));
        sheet.Add(head);

        ScrollView sv = new ScrollView(ScrollViewMode.Vertical);
        sv.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        sv.style.flexGrow = 1f;
        // minHeight 0 together with flexGrow lets the scroll view shrink inside the sheet instead
        // of pushing the pinned footer down.
        sv.style.minHeight = 0f;
        sv.contentContainer.AddToClassList("sheet-content");
        // Swiping the sheet can close it through the same Hide path as the close button.
        NewUI.UITK.EnableSheetSwipe(sv, sheet, Hide);
        body = sv;
        sheet.Add(sv);

        pinned = NewUI.UITK.E("dt-pinned");
        pinned.style.display = DisplayStyle.None;
        sheet.Add(pinned);

        // On every layout change the footer's bottom padding is recomputed from the safe area: a
        // bottom inset of 34 gives 12 + 34 = 46.
        root.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            NewUI.UITK.GetSafeArea(root, out float top, out float bottom);
            pinned.style.paddingBottom = 12f + bottom;
        });
        root.Add(sheet);
        built = true;
    }

    /// <summary>
    /// Asks the presenter to show a pack. Nothing happens before the sheet is built or for a null
    /// pack; the actual rendering follows from the Changed event.
    /// </summary>
    public void Show(CardsPack p)
    {
        if (!built || p == null) return;
        presenter.ShowPack(p);
    }

    /// <summary>
    /// Reacts to presenter change flags. Several flags can be set at once and are handled in this
    /// order: site modals, sheet opening, purchase re-render, then the potentials toggle.
    /// </summary>
    void OnPresenterChanged(ShopPackInfoChange c)
    {
        if ((c & ShopPackInfoChange.Site) != 0) ShowPackSite();
        if ((c & ShopPackInfoChange.SkinSite) != 0) ShowSkinSite();
        if ((c & ShopPackInfoChange.PromoSite) != 0) ShowPromoSite();
        if ((c & (ShopPackInfoChange.OpenedQuiet | ShopPackInfoChange.Opened)) != 0)
        {
            SetSheetHead();
            RenderBody();
            // On an opening change the header and body are rendered before the sheet animates in.
            // On a quiet opening the storm also plays, after RenderBody, so it attaches to the
            // freshly built hero.
            Open();
            if ((c & ShopPackInfoChange.OpenedQuiet) != 0) PlayPackStorm();
        }
        if ((c & ShopPackInfoChange.Purchase) != 0)
        {
            // After a purchase change, whichever surface is active is rebuilt so price, quantity
            // and affordability are current.
            if (presenter.SiteMode) RenderSite();
            else Render();
        }
        if ((c & ShopPackInfoChange.Potentials) != 0)
        {
            // While the potentials list is shown it replaces the body; when it is turned off, the
            // body for the current mode is rendered again.
            if (presenter.PotentialsShown)
            {
                RenderPotentials();
                return;
            }
            RenderBody();
        }
    }

    /// <summary>
    /// Fills the sheet header for promo and skin modes, with a ready message or the missing credit
    /// amount. In any other mode the labels keep their previous text.
    /// </summary>
    void SetSheetHead()
    {
        switch (presenter.Mode)
        {
            case PackInfoMode.Promo:
                titleLbl.text = promo.Title;
                subLbl.text = presenter.PromoReady ? T._("Ready to open") : T._("Spend {0} more credits to unlock this offer", presenter.PromoMissing);
                return;
            case PackInfoMode.Skin:
                // The skin mode title is a fixed string, not passed through translation.
                titleLbl.text = "Chromaflux";
                subLbl.text = presenter.SkinReady ? T._("Ready to open") : T._("Spend {0} more credits to unlock this offer", presenter.SkinMissing);
                return;
        }
    }

    /// <summary>
    /// Chooses the body renderer from the presenter mode; any mode other than promo or skin uses
    /// the pack renderer.
    /// </summary>
    void RenderBody()
    {
        switch (presenter.Mode)
        {
            case PackInfoMode.Promo:
                RenderPromo();
                return;
            case PackInfoMode.Skin:
                RenderSkin();
                return;
            default:
                Render();
                return;
        }
    }

    #endregion

    #region Pack storm

    /// <summary>
    /// Plays the booster particle effect over the current hero. Any running storm is stopped first.
    /// The effect needs both a hero element and the prefab from Resources; missing either, it does
    /// nothing.
    /// </summary>
    void PlayPackStorm()
    {
        StopPackStorm();
        if (heroEl == null) return;
        GameObject prefab = Resources.Load<GameObject>("VFX/VFX_Booster_UI");
        if (prefab == null) return;

        // The image is added to the hero right away but only gets a texture once the delayed setup
        // runs.
        stormImg = new Image { scaleMode = ScaleMode.StretchToFill };
        stormImg.AddToClassList("pack-storm");
        stormImg.pickingMode = PickingMode.Ignore;
        heroEl.Add(stormImg);
        Image host = stormImg;
        host.schedule.Execute(() =>
        {
            // The delayed setup is skipped if the image was detached in the meantime, for example
            // by StopPackStorm through a close, so no prefab is spawned for a sheet that has gone.
            if (host.panel == null) return;
            EnsureStormStage();
            stormGo = Instantiate(prefab, stormRoot, false);
            stormGo.transform.localPosition = Vector3.zero;
            stormGo.transform.localScale = Vector3.one * StormScale;
            // The effect is moved to the "Collection" layer, the only layer the storm camera's
            // culling mask includes; renderers are enabled explicitly in case the prefab ships
            // them off.
            SetLayerRecursively(stormGo, LayerMask.NameToLayer("Collection"));
            foreach (Renderer r in stormGo.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            host.image = stormOutRT;
            // Runs on every scheduler tick: it matches the camera aspect to the image's on-screen
            // size (skipped while either side is 1 px or less), then copies the camera output into
            // the displayed texture and requests a repaint.
            stormTick = host.schedule.Execute(() =>
            {
                Rect wb = host.worldBound;
                if (stormCam != null && wb.width > 1f && wb.height > 1f) stormCam.aspect = wb.width / wb.height;
                if (stormCam != null) stormCam.orthographicSize = StormOrthoSize;
                if (stormAlphaMat != null) Graphics.Blit(stormRT, stormOutRT, stormAlphaMat);
                else Graphics.Blit(stormRT, stormOutRT);
                host.MarkDirtyRepaint();
            }).Every(0);
            // Scheduled from inside the delayed callback, so the storm ends StormDuration after it
            // became visible, not after PlayPackStorm was called.
            host.schedule.Execute(StopPackStorm).ExecuteLater((long)(StormDuration * 1000));
        }).ExecuteLater((long)(StormDelay * 1000));
    }

    /// <summary>
    /// Stops the effect but keeps the stage, camera, render textures and material for reuse; only
    /// the tick, the spawned prefab and the UI image are released. The camera is disabled so it
    /// stops rendering while idle.
    /// </summary>
    void StopPackStorm()
    {
        if (stormTick != null)
        {
            stormTick.Pause();
            stormTick = null;
        }
        if (stormGo != null)
        {
            Destroy(stormGo);
            stormGo = null;
        }
        if (stormImg != null)
        {
            stormImg.RemoveFromHierarchy();
            stormImg = null;
        }
        if (stormCam != null) stormCam.enabled = false;
    }

    /// <summary>
    /// Creates the off-screen stage on first use and reuses it afterwards: an empty root at the
    /// fixed offset, a child orthographic camera 100 units behind it with a transparent clear
    /// colour, two 1024×1024 render textures and the alpha material.
    /// </summary>
    void EnsureStormStage()
    {
        if (stormRoot == null)
        {
            GameObject stage = new GameObject("PackStormFXStage");
            stage.transform.position = new Vector3(STORM_ISO_OFFSET, STORM_ISO_OFFSET, 0f);
            stormRoot = stage.transform;
        }
        if (stormCam == null)
        {
            GameObject camGo = new GameObject("PackStormFXCam");
            camGo.transform.SetParent(stormRoot, false);
            camGo.transform.localPosition = new Vector3(0f, 0f, -100f);
            camGo.transform.localRotation = Quaternion.identity;
            stormCam = camGo.AddComponent<Camera>();
            stormCam.clearFlags = CameraClearFlags.SolidColor;
            stormCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            // Limiting the mask to the "Collection" layer keeps everything else out of the
            // capture.
            stormCam.cullingMask = 1 << LayerMask.NameToLayer("Collection");
            stormCam.orthographic = true;
            stormCam.orthographicSize = StormOrthoSize;
            stormCam.nearClipPlane = 0.05f;
            stormCam.farClipPlane = 500f;
        }
        stormCam.orthographicSize = StormOrthoSize;
        if (stormRT == null)
        {
            stormRT = NewUI.UITK.StageRT(1024, 1024, null);
            stormRT.Create();
        }
        if (stormOutRT == null)
        {
            stormOutRT = new RenderTexture(1024, 1024, 0);
            stormOutRT.Create();
        }
        if (stormAlphaMat == null)
        {
            // The shader is looked up by name first and then loaded from Resources. If neither
            // works the material stays null and the tick copies without the alpha pass.
            Shader sh = Shader.Find("Hidden/UI/RTLuminanceAlpha");
            if (sh == null) sh = Resources.Load<Shader>("VFX/RTLuminanceAlpha");
            if (sh != null) stormAlphaMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        }
        NewUI.UITK.AimStage(stormCam, stormRT);
        stormCam.enabled = true;
    }

    /// <summary>
    /// Depth-first: sets the layer on the object and on every descendant.
    /// </summary>
    static void SetLayerRecursively(GameObject go, int layer)
    {
        go.layer = layer;
        foreach (Transform child in go.transform)
            SetLayerRecursively(child.gameObject, layer);
    }

    /// <summary>
    /// Full teardown. The camera is detached from stormRT before that texture is released, the
    /// textures are released and destroyed, and the material is destroyed immediately because it is
    /// flagged HideAndDontSave. Destroying the stage root also destroys its child camera, so
    /// stormCam is cleared with it.
    /// </summary>
    void OnDestroy()
    {
        StopPackStorm();
        if (stormCam != null && stormCam.targetTexture == stormRT) stormCam.targetTexture = null;
        if (stormRT != null)
        {
            stormRT.Release();
            Destroy(stormRT);
            stormRT = null;
        }
        if (stormOutRT != null)
        {
            stormOutRT.Release();
            Destroy(stormOutRT);
            stormOutRT = null;
        }
        if (stormAlphaMat != null)
        {
            DestroyImmediate(stormAlphaMat);
            stormAlphaMat = null;
        }
        if (stormRoot != null)
        {
            Destroy(stormRoot.gameObject);
            stormRoot = null;
            stormCam = null;
        }
    }

    #endregion

    #region Promo and skin gauges

    /// <summary>
    /// A promo gauge with chest content is shown on the rewards-preview modal; otherwise it opens
    /// in the sheet. Both paths go through the presenter and do nothing before the sheet is built
    /// or for a null gauge.
    /// </summary>
    public void Show(PromoGauge g)
    {
        if (!built || g == null) return;
        if (g.ChestContent != null && g.ChestContent.Count > 0)
        {
            presenter.ShowPromoSite(g);
            return;
        }
        presenter.ShowPromo(g);
    }

    /// <summary>
    /// Renders the promo sheet body: hero from the picture URL, optional timer, progress gauge,
    /// then either the chest content or the drop rates, bonus and potentials. The pinned Open
    /// button appears only when the gauge is full.
    /// </summary>
    void RenderPromo()
    {
        body.Clear();

        VisualElement hero = PackHero("#2a1147,#140b22", null, promo.PictureURL);
        body.Add(hero);
        heroEl = hero;

        VisualElement timer = SheetTimerLine(promo.EndTimestamp);
        if (timer != null) body.Add(timer);

        VisualElement gauge = NewUI.UITK.E("promo-sheet-gauge");
        VisualElement track = NewUI.UITK.E("promo-track");
        // Fill fraction is current over max, or 0 when max is 0 to avoid dividing by zero. The
        // label clamps the current value, so 1200 of 1000 reads "1000 / 1000".
        track.Add(NewUI.UITK.Bar(promo.MaxValue > 0 ? (float)promo.CurrentValue / promo.MaxValue : 0f));
        track.Add(NewUI.UITK.L("promo-val komik", $"{Mathf.Min(promo.CurrentValue, promo.MaxValue)} / {promo.MaxValue}"));
        gauge.Add(track);
        gauge.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Credits, 18f));
        body.Add(gauge);

        if (promo.ChestContent != null && promo.ChestContent.Count > 0)
        {
            body.Add(NewUI.UITK.RichText("pack-guar", T._("Spend your credits to make progress in your gauge and unlock :"), 14));
            // Each chest line becomes its own special block.
            foreach (string line in promo.ChestContent) AddSpecial(body, line);
        }
        else
        {
            AddDropRates(promo.DropRates);
            if (!string.IsNullOrEmpty(promo.ImmortalContent) || !string.IsNullOrEmpty(promo.ExclusiveContent))
            {
                VisualElement bonus = NewUI.UITK.E("pack-bonus");
                bonus.Add(NewUI.UITK.L("pack-bonus-h komik", T._("Special bonus")));
                AddSpecial(bonus, promo.ImmortalContent);
                AddSpecial(bonus, promo.ExclusiveContent);
                body.Add(bonus);
            }
            if (promo.PotentialsCharacters != null && promo.PotentialsCharacters.Count > 0)
                body.Add(NewUI.UITK.Btn("btn",
                    T._("Potential characters") + $" ({promo.PotentialsCharacters.Count})", presenter.ShowPotentials));
        }

        pinned.Clear();
        // Below the maximum the footer is emptied and hidden, so no Open action is offered.
        if (promo.CurrentValue < promo.MaxValue)
        {
            pinned.style.display = DisplayStyle.None;
            return;
        }
        VisualElement open = NewUI.UITK.E("gbtn pack-buy komik");
        open.Add(NewUI.UITK.L(null, T._("Open")));
        NewUI.UITK.ApplyGoldRelief(open);
        NewUI.UITK.OnClick(open, presenter.OpenPromo);
        pinned.Add(open);
        pinned.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Forwards a non-null skin gauge to the presenter; the skin site or sheet is then rendered
    /// from the Changed event.
    /// </summary>
    public void Show(SkinGauge g)
    {
        if (g != null) presenter.ShowSkin(g);
    }

    /// <summary>
    /// Builds the chromaflux gauge block and shows it with the prizes on the rewards-preview modal.
    /// The chest content is split into a rule text and prize lines, and each line is parsed into a
    /// prize.
    /// </summary>
    void ShowSkinSite()
    {
        SkinGauge g = skin;
        string rule = ShopPackInfoPresenter.SplitSkinRule(g.ChestContent, out System.Collections.Generic.List<string> lines);
        var prizes = new System.Collections.Generic.List<NewUI.RewardsPreview.Prize>();
        foreach (string line in lines) prizes.Add(NewUI.RewardsPreview.FromServerLine(line));

        VisualElement gauge = NewUI.UITK.E("rwp-gauge");
        gauge.Add(NewUI.UITK.L("rwp-gauge-t komik", T._("Chromaflux gauge").ToUpperInvariant()));
        VisualElement track = NewUI.UITK.E("promo-track promo-track--prism");
        VisualElement bar = NewUI.UITK.Bar(g.MaxCredits > 0 ? (float)g.NBCredits / g.MaxCredits : 0f);
        Sprite prism = Resources.Load<Sprite>("UITK/PrismGauge");
        // The gauge fill gets the prism sprite only if both the sprite and a child with the "fill"
        // class are found.
        VisualElement fill = bar.Q(className: "fill");
        if (prism != null && fill != null) fill.style.backgroundImage = new StyleBackground(prism);
        track.Add(bar);
        track.Add(NewUI.UITK.L("promo-val komik", $"{Mathf.Min(g.NBCredits, g.MaxCredits)} / {g.MaxCredits}"));
        VisualElement row = NewUI.UITK.E("rwp-gauge-row");
        row.Add(track);
        row.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Credits, 20f));
        gauge.Add(row);
        gauge.Add(NewUI.UITK.RichText("rwp-gauge-d", T._("Every credit you spend fills the gauge. Once it is full, open it to win one of these prizes."), 16));
        if (g.PotentialsCharacters != null && g.PotentialsCharacters.Count > 0)
            gauge.Add(NewUI.UITK.Btn("btn rwp-more", T._("Potential characters") + $" ({g.PotentialsCharacters.Count})", presenter.ShowSkinPotentials));

        // The Open label and action are passed only when the gauge is ready; otherwise both are
        // null.
        bool ready = presenter.SkinReady;
        NewUI.RewardsPreview.Show("Chromaflux",
            ready ? T._("Ready to open") : T._("Spend {0} more credits to unlock this offer", presenter.SkinMissing),
            prizes, ready ? T._("Open") : null, ready ? new Action(presenter.OpenSkin) : null, rule, gauge);
    }

    /// <summary>
    /// Promo counterpart of ShowSkinSite, with a timer and no prism fill. Readiness here is current
    /// value at or above max, computed from the gauge itself rather than through the presenter.
    /// </summary>
    void ShowPromoSite()
    {
        PromoGauge g = promo;
        string rule = ShopPackInfoPresenter.SplitSkinRule(g.ChestContent, out System.Collections.Generic.List<string> lines);
        var prizes = new System.Collections.Generic.List<NewUI.RewardsPreview.Prize>();
        foreach (string line in lines) prizes.Add(NewUI.RewardsPreview.FromServerLine(line));

        VisualElement gauge = NewUI.UITK.E("rwp-gauge");
        VisualElement timer = SheetTimerLine(g.EndTimestamp);
        if (timer != null) gauge.Add(timer);
        VisualElement track = NewUI.UITK.E("promo-track");
        track.Add(NewUI.UITK.Bar(g.MaxValue > 0 ? (float)g.CurrentValue / g.MaxValue : 0f));
        track.Add(NewUI.UITK.L("promo-val komik", $"{Mathf.Min(g.CurrentValue, g.MaxValue)} / {g.MaxValue}"));
        VisualElement row = NewUI.UITK.E("rwp-gauge-row");
        row.Add(track);
        row.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Credits, 20f));
        gauge.Add(row);
        gauge.Add(NewUI.UITK.RichText("rwp-gauge-d", T._("Every credit spent in the Shop fills the gauge. Once full, the pack is yours."), 16));
        if (g.PotentialsCharacters != null && g.PotentialsCharacters.Count > 0)
            gauge.Add(NewUI.UITK.Btn("btn rwp-more", T._("Potential characters") + $" ({g.PotentialsCharacters.Count})", presenter.ShowPromoPotentials));

        bool ready = g.CurrentValue >= g.MaxValue;
        NewUI.RewardsPreview.Show(g.Title,
            ready ? T._("Ready to open") : T._("Spend {0} more credits to unlock this offer", presenter.PromoMissing),
            prizes, ready ? T._("Open") : null, ready ? new Action(presenter.OpenPromo) : null, rule, gauge);
    }

    /// <summary>
    /// Renders the chromaflux sheet body. The hero art reflects readiness, and the pinned Open
    /// button appears only when the presenter reports the gauge ready.
    /// </summary>
    void RenderSkin()
    {
        body.Clear();
        bool ready = presenter.SkinReady;

        VisualElement hero = PackHero("#2a1147,#140b22",
            Resources.Load<Sprite>(ready ? "UITK/ChromafluxOn" : "UITK/ChromafluxOff"), null);
        body.Add(hero);
        heroEl = hero;

        VisualElement gauge = NewUI.UITK.E("promo-sheet-gauge");
        VisualElement track = NewUI.UITK.E("promo-track promo-track--prism");
        // Same fraction and clamping as the promo gauge, computed from credits: 0 when MaxCredits
        // is 0, and the label never shows more than the max.
        VisualElement bar = NewUI.UITK.Bar(skin.MaxCredits > 0 ? (float)skin.NBCredits / skin.MaxCredits : 0f);
        Sprite prism = Resources.Load<Sprite>("UITK/PrismGauge");
        VisualElement fill = bar.Q(className: "fill");
        if (prism != null && fill != null) fill.style.backgroundImage = new StyleBackground(prism);
        track.Add(bar);
        track.Add(NewUI.UITK.L("promo-val komik", $"{Mathf.Min(skin.NBCredits, skin.MaxCredits)} / {skin.MaxCredits}"));
        gauge.Add(track);
        gauge.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Credits, 18f));
        body.Add(gauge);

        if (skin.ChestContent != null && skin.ChestContent.Count > 0)
        {
            body.Add(NewUI.UITK.RichText("pack-guar", T._("Spend your credits to make progress in your chromaflux gauge and unlock :"), 14));
            foreach (string line in skin.ChestContent) AddSpecial(body, line);
        }

        if (skin.PotentialsCharacters != null && skin.PotentialsCharacters.Count > 0)
            body.Add(NewUI.UITK.Btn("btn",
                T._("Potential characters") + $" ({skin.PotentialsCharacters.Count})", presenter.ShowPotentials));

        pinned.Clear();
        if (!ready)
        {
            pinned.style.display = DisplayStyle.None;
            return;
        }
        VisualElement open = NewUI.UITK.E("gbtn pack-buy komik");
        open.Add(NewUI.UITK.L(null, T._("Open")));
        NewUI.UITK.ApplyGoldRelief(open);
        NewUI.UITK.OnClick(open, presenter.OpenSkin);
        pinned.Add(open);
        pinned.style.display = DisplayStyle.Flex;
    }

    #endregion

    #region ShopPackInfoData

    /// <summary>
    /// Data adapter given to the presenter, linking it to player credits, randomness and the shop's
    /// purchase and reward calls.
    /// </summary>
    sealed class ShopPackInfoData : IShopPackInfoData
    {
        /// <summary>
        /// Null when no player is loaded, so the presenter can tell unknown credits apart from
        /// zero.
        /// </summary>
        public long? Credits => PlayerMng.Instance.Player == null ? (long?)null : PlayerMng.Instance.Player.Credits;

        public int RandomRange(int min, int max)
        {
            // Uses Unity's integer overload, which excludes max: RandomRange(0, 5) returns 0 to 4.
            return UnityEngine.Random.Range(min, max);
        }

        public void BuyPack(CardsPack pack, int qty, System.Collections.Generic.List<Clan> clans)
        {
            // On success the home shop view, if present, is told about the purchase; the failure
            // callback does nothing here.
            ShopMng.Instance.BuyPack(pack, qty, clans, (g, sg, lot) =>
            {
                if (HomeScene.Instance != null && HomeScene.Instance.ShopView != null)
                    HomeScene.Instance.ShopView.OnPurchaseDone(g, sg, lot, pack);
            }, () => { });
        }

        public void OpenPromoGauge()
        {
            // Shows the received rewards with the updated gauge and passes that gauge to the shop
            // view when it exists.
            ShopMng.Instance.OpenPromoGaugeReward((rewards, gauge) =>
            {
                RewardsView.Instance.ShowRewards(rewards, null, null, gauge);
                if (HomeScene.Instance != null && HomeScene.Instance.ShopView != null)
                    HomeScene.Instance.ShopView.SetPromoGauge(gauge);
            });
        }

        public void OpenChromaflux()
        {
            // Same flow as the promo gauge, except the rewards view gets no gauge.
            ShopMng.Instance.OpenChromafluxReward((rewards, gauge) =>
            {
                RewardsView.Instance.ShowRewards(rewards, null, null, null);
                if (HomeScene.Instance != null && HomeScene.Instance.ShopView != null)
                    HomeScene.Instance.ShopView.SetSkinGauge(gauge);
            });
        }
    }

    #endregion

    #region ShopPackInfoHost

    /// <summary>
    /// Host adapter given to the presenter for telemetry, closing surfaces, credit offers and
    /// alerts; it keeps a reference back to the view.
    /// </summary>
    sealed class ShopPackInfoHost : IShopPackInfoHost
    {
        private readonly ShopPackInfoView view;

        public ShopPackInfoHost(ShopPackInfoView view)
        {
            this.view = view;
        }

        /// <summary>
        /// Every screen view is logged under the same screen name, with the presenter's parameter.
        /// </summary>
        public void ScreenView(string param) { Telemetry.ScreenView("shop_pack_info", param); }
        public void Tap(string tap, string context) { Telemetry.Tap(tap, context); }

        /// <summary>
        /// Closes the sheet and, when asked, the site modal as well.
        /// </summary>
        public void Close(bool siteModalToo)
        {
            view.Hide();
            if (siteModalToo) NewUI.SiteModal.Hide();
        }

        public void HideSiteModal() { NewUI.SiteModal.Hide(); }
        public void HideRewardsPreview() { NewUI.RewardsPreview.Hide(); }
        /// <summary>
        /// Prefers the shop's credit offers; without a shop view it falls back to opening the shop,
        /// and without a home scene it does nothing.
        /// </summary>
        public void OpenCreditsOffers()
        {
            if (HomeScene.Instance != null && HomeScene.Instance.ShopView != null)
                HomeScene.Instance.ShopView.OnCreditsOffers();
            else if (HomeScene.Instance != null)
                HomeScene.Instance.OnShop();
        }

        public void Alert(string titleKey, string textKey)
        {
            // Both keys are translated before the popup is shown.
            GenericPopupView.Instance.Show(T._(titleKey), T._(textKey), false);
        }
    }

    #endregion

    #region Shared preview building blocks

    /// <summary>
    /// Builds the hero banner in one of three ways. With a local sprite, the image is 220 px tall
    /// and as wide as the sprite's aspect allows, and a URL texture may replace it later. With only
    /// a URL, the size is set once the texture arrives. With neither, a single glyph label is
    /// shown.
    /// </summary>
    VisualElement PackHero(string gradient, Sprite art, string url)
    {
        VisualElement hero = NewUI.UITK.E("pack-hero");
        NewUI.UITK.SetGradient(hero, gradient);
        if (art != null)
        {
            VisualElement im = NewUI.UITK.E("pack-hero-img");
            im.style.backgroundImage = new StyleBackground(art);
            im.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            im.style.height = 220f;
            // Width keeps the sprite's aspect at a fixed 220 px height: a 300×200 sprite gives 330
            // px, capped by maxWidth at the container width.
            im.style.width = 220f * (art.rect.width / art.rect.height);
            im.style.maxWidth = Length.Percent(100);
            hero.Add(im);
            if (!string.IsNullOrEmpty(url))
                TextureAPI.LoadTexture(gameObject, url, tex =>
                {
                    var t = tex as Texture2D;
                    if (t != null && im.panel != null)
                        im.style.backgroundImage = new StyleBackground(t);
                });
        }
        else if (!string.IsNullOrEmpty(url))
        {
            VisualElement im = NewUI.UITK.E("pack-hero-img");
            im.style.height = 220f;
            im.style.maxWidth = Length.Percent(100);
            TextureAPI.LoadTexture(gameObject, url, tex =>
            {
                var t = tex as Texture2D;
                if (t == null) return;
                im.style.backgroundImage = new StyleBackground(t);
                im.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
                // Same aspect rule from the downloaded texture: a 512×256 texture gives 440 px
                // wide.
                im.style.width = 220f * t.width / t.height;
            });
            hero.Add(im);
        }
        else
        {
            hero.Add(NewUI.UITK.L("pack-emoji", "\uF49E"));
        }
        return hero;
    }

    /// <summary>
    /// Returns a live "Ends in" countdown row, or null when the end timestamp is not in the future.
    /// The callback recomputes the remaining time on each call and returns it to Countdown.
    /// </summary>
    VisualElement SheetTimerLine(long endTimestamp)
    {
        if (endTimestamp <= AcuteUtils.Timestamp) return null;
        VisualElement line = NewUI.UITK.E("pack-timer");
        line.Add(NewUI.UITK.L("pt-ic fas", "\uF017"));
        Label txt = NewUI.UITK.L("pt-t", "");
        NewUI.UITK.Countdown(txt, () =>
        {
            long left = endTimestamp - AcuteUtils.Timestamp;
            txt.text = T._("Ends in") + " " + BradaRio.GetTimerTextFromSecondsLeft(left, true, 11);
            return left;
        });
        line.Add(txt);
        return line;
    }

    /// <summary>
    /// Appends one compact row with all eight rarities straight to the sheet body, whatever called
    /// it; a null or empty rate set adds nothing.
    /// </summary>
    void AddDropRates(DropRates rates)
    {
        if (rates == null || !rates.HasDropRates()) return;
        VisualElement line = NewUI.UITK.E("droprate");
        AddRate(line, "common", rates.CommonDropRate);
        AddRate(line, "uncommon", rates.UncommonDropRate);
        AddRate(line, "rare", rates.RareDropRate);
        AddRate(line, "legendary", rates.LDDropRate);
        AddRate(line, "collector", rates.CollectorDropRate);
        AddRate(line, "prismatic", rates.PrismaticDropRate);
        AddRate(line, "leader", rates.LeaderDropRate);
        AddRate(line, "oculus", rates.OculusDropRate);
        body.Add(line);
    }

    #endregion

    #region Pack info

    /// <summary>
    /// Renders the pack sheet body: hero, optional timer, description, clan picker, drop rates, a
    /// bonus block when any special content exists, potentials button, then the pinned buy footer.
    /// It is used both for first display and for re-render after a purchase change.
    /// </summary>
    void Render()
    {
        body.Clear();

        // Starter packs use a different gradient; the hero takes the local sprite named after the
        // pack code plus the pack's picture URL.
        VisualElement hero = PackHero(pack.IsStarter ? "#2a2206,#171206" : "#2a1147,#140b22",
            Resources.Load<Sprite>("Packs/" + pack.CodeName), pack.PictureURL);
        body.Add(hero);
        heroEl = hero;

        if (pack.IsTimeLimited)
        {
            VisualElement timer = SheetTimerLine(pack.EndDate);
            if (timer != null) body.Add(timer);
        }

        if (!string.IsNullOrEmpty(pack.Description))
            body.Add(NewUI.UITK.RichText("pack-guar", pack.Description, 14));

        if (presenter.HasClanPick)
        {
            VisualElement head = NewUI.UITK.E("pack-clansel-row");
            head.Add(NewUI.UITK.RichText("pack-clansel-h",
                T._("{0}/{1} clans selected", presenter.SelectedClans.Count, pack.NbClans), 14));
            VisualElement rnd = NewUI.UITK.E("btn sm pack-clans-random");
            rnd.Add(NewUI.UITK.L("fas pack-clans-random-ic", "\uF522"));
            rnd.Add(NewUI.UITK.L("pack-clans-random-t", T._("Random")));
            NewUI.UITK.PillShape(rnd);
            NewUI.UITK.OnClick(rnd, presenter.RandomClans);
            head.Add(rnd);
            body.Add(head);

            VisualElement grid = NewUI.UITK.E("pack-clan-grid");
            foreach (Clan c in pack.PotentialsClans) grid.Add(ClanTile(c));
            body.Add(grid);
        }

        AddDropRates(pack.DropRates);

        if (!string.IsNullOrEmpty(pack.RampageContent) ||
            !string.IsNullOrEmpty(pack.ImmortalContent) ||
            !string.IsNullOrEmpty(pack.ExclusiveContent))
        {
            VisualElement bonus = NewUI.UITK.E("pack-bonus");
            bonus.Add(NewUI.UITK.L("pack-bonus-h komik", T._("Special bonus")));
            AddSpecial(bonus, pack.RampageContent);
            AddSpecial(bonus, pack.ImmortalContent);
            AddSpecial(bonus, pack.ExclusiveContent);
            body.Add(bonus);
        }

        if (pack.PotentialsCharacters != null && pack.PotentialsCharacters.Count > 0)
            body.Add(NewUI.UITK.Btn("btn",
                T._("Potential characters") + $" ({pack.PotentialsCharacters.Count})", presenter.ShowPotentials));

        long price = presenter.Price;
        bool canAfford = presenter.CanAfford;
        VisualElement buy = NewUI.UITK.E("gbtn pack-buy komik");
        // The button text is made of three parts: a label ending in " · ", the credits icon, then
        // the raw price. Unlike the site footer, the price is not passed through GetCleanNumber
        // here.
        buy.Add(NewUI.UITK.L(null, (canAfford ? T._("Buy") : T._("Recharge credits")) + " · "));
        buy.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Credits, 16f));
        buy.Add(NewUI.UITK.L(null, " " + price));
        NewUI.UITK.ApplyGoldRelief(buy);
        NewUI.UITK.OnClick(buy, canAfford ? presenter.Buy : new Action(presenter.NeedCredits));

        pinned.Clear();
        // Starter packs get the button alone; other packs put it beside a quantity stepper. The
        // footer is always shown in this mode.
        if (pack.IsStarter)
        {
            pinned.Add(buy);
        }
        else
        {
            VisualElement foot = NewUI.UITK.E("pack-buy-row");
            VisualElement stepper = NewUI.UITK.E("qty-stepper qty-stepper--foot");
            stepper.Add(NewUI.UITK.Btn("qb fa", "\uF068", presenter.DecQty));
            stepper.Add(NewUI.UITK.L("qv komik", presenter.Qty.ToString()));
            stepper.Add(NewUI.UITK.Btn("qb fa", "\uF067", presenter.IncQty));
            foot.Add(stepper);
            foot.Add(buy);
            pinned.Add(foot);
        }
        pinned.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Adds one special-content block and wires any links in its rich text; null or empty text adds
    /// nothing.
    /// </summary>
    static void AddSpecial(VisualElement holder, string txt)
    {
        if (string.IsNullOrEmpty(txt)) return;
        VisualElement e = NewUI.UITK.RichText("pack-guar pack-special", txt, 14);
        NewUI.UITK.WireLinks(e);
        holder.Add(e);
    }

    /// <summary>
    /// Replaces the body with a back button and the presenter's potential characters, each opening
    /// its card. The pinned footer is hidden while the list is shown.
    /// </summary>
    void RenderPotentials()
    {
        body.Clear();
        pinned.Clear();
        pinned.style.display = DisplayStyle.None;

        Label back = NewUI.UITK.GoldBack(NewUI.UITK.L("dm-back", "‹ " + T._("Back")));
        NewUI.UITK.OnClick(back, presenter.BackFromPotentials);
        body.Add(back);

        VisualElement list = NewUI.UITK.E("pack-pot-list");
        foreach (Card card in presenter.Potentials)
        {
            if (card == null) continue;
            VisualElement row = NewUI.UITK.E("pack-pot-row");
            row.Add(NewUI.UITK.L(null, card.Name));
            NewUI.UITK.OnClick(row, () => ShowCard(card));
            list.Add(row);
        }
        body.Add(list);

        // The list is scrolled back to the top, since the body may have been scrolled down before
        // the switch.
        body.scrollOffset = Vector2.zero;
    }

    /// <summary>
    /// Sheet version of the clan tile: a glow halo behind the clan art, then the clan name. Tap
    /// toggles the selection; long press opens the clan popup only for a non-zero ID.
    /// </summary>
    VisualElement ClanTile(Clan c)
    {
        VisualElement tile = NewUI.UITK.E(presenter.IsSelected(c) ? "pack-clan on" : "pack-clan");
        VisualElement e = NewUI.UITK.E("pce");
        VisualElement halo = NewUI.UITK.E("pack-clan-halo");
        halo.pickingMode = PickingMode.Ignore;
        halo.style.backgroundImage = new StyleBackground(GlowTexture());
        e.Add(halo);
        VisualElement art = NewUI.UITK.E("pce-art");
        art.pickingMode = PickingMode.Ignore;
        Sprite sp = ClanSprite(c);
        if (sp != null)
        {
            art.style.backgroundImage = new StyleBackground(sp);
            art.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        }
        e.Add(art);
        tile.Add(e);
        tile.Add(NewUI.UITK.L("pcn", c.Name));
        NewUI.UITK.OnClick(tile, () => presenter.ToggleClan(c));
        if (c.ID != 0) NewUI.UITK.OnLongPress(tile, () => ShowClan(c));
        return tile;
    }

    /// <summary>
    /// Builds the 64×64 halo texture once and caches it. Alpha comes from a rounded-square signed
    /// distance, 11.52 inset and 7.68 corner radius, faded over 12.8 pixels and smoothed. The
    /// centre pixel gives sd = -11.02 - 7.68 = -18.7, so alpha is 1. A corner pixel gives sd ≈
    /// 20.6, so alpha is 0.
    /// </summary>
    static Texture2D GlowTexture()
    {
        if (_glow != null) return _glow;
        const int S = 64;
        const float inset = 11.52f, corner = 7.68f, feather = 12.8f;
        Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        // The cache field is set before the pixels are written; the texture is only returned after
        // Apply, within this same call.
        _glow = t;
        Color32[] px = new Color32[S * S];
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float qx = Mathf.Abs(x + 0.5f - S / 2f) - inset;
                float qy = Mathf.Abs(y + 0.5f - S / 2f) - inset;
                // Distance to a rounded square: the length of the positive part of (qx, qy), plus
                // the negative part inside the square, minus the corner radius.
                float sd = Mathf.Sqrt(Mathf.Max(qx, 0f) * Mathf.Max(qx, 0f) + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f))
                         + Mathf.Min(Mathf.Max(qx, qy), 0f) - corner;
                float a = Mathf.Clamp01(1f - sd / feather);
                // Smoothstep of the linear falloff. At an edge midpoint sd = 19.98 - 7.68 = 12.30,
                // so the linear value is 1 - 12.30/12.8 ≈ 0.039 and the smoothed value ≈ 0.0044,
                // about alpha 1 of 255.
                a = a * a * (3f - 2f * a);
                px[y * S + x] = new Color32(255, 194, 26, (byte)(a * 255f));
            }
        t.SetPixels32(px);
        t.Apply();
        return t;
    }

    #endregion

    #region Rates and rarities

    /// <summary>
    /// Loads every sprite from the two resource folders into a static dictionary on first use. A
    /// sprite in the second folder replaces one with the same name from the first. Lookups are by
    /// exact name and return null when missing, and callers then leave the icon empty.
    /// </summary>
    static Sprite RarityIcon(string name)
    {
        if (_rarityIcons == null)
        {
            _rarityIcons = new System.Collections.Generic.Dictionary<string, Sprite>();
            foreach (string folder in new[] { "Sprite Assets/rarities", "Sprite Assets/rewards_icons" })
                foreach (Sprite s in Resources.LoadAll<Sprite>(folder))
                    _rarityIcons[s.name] = s;
        }
        _rarityIcons.TryGetValue(name, out Sprite sp);
        return sp;
    }

    /// <summary>
    /// Adds one icon-and-percentage entry to the compact drop-rate row; rates of zero or less are
    /// skipped.
    /// </summary>
    static void AddRate(VisualElement holder, string iconName, float rate)
    {
        if (rate <= 0) return;
        VisualElement r = NewUI.UITK.E("dr");
        VisualElement ic = NewUI.UITK.E("rd-ic");
        Sprite sp = RarityIcon(iconName);
        if (sp != null)
        {
            ic.style.backgroundImage = new StyleBackground(sp);
            ic.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        }
        r.Add(ic);
        r.Add(NewUI.UITK.L(null, rate + "%"));
        holder.Add(r);
    }

    #endregion

    #region Sheet

    /// <summary>
    /// Opens the sheet: it enables pointer input on the root, marks scrim and sheet "on", animates
    /// the sheet in and scrolls the body back to the top.
    /// </summary>
    void Open()
    {
        NewUI.UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        NewUI.UITK.SheetIn(sheet);
        body.scrollOffset = Vector2.zero;
    }

    /// <summary>
    /// Does nothing before the sheet is built. Otherwise the close animation runs and FinishClose
    /// is passed as its callback for when it completes.
    /// </summary>
    public void Hide()
    {
        if (!built) return;
        NewUI.UITK.CloseSheet(scrim, sheet, FinishClose);
    }

    /// <summary>
    /// Stops any running storm and removes the "on" classes. It also sets the root back to ignoring
    /// pointer input, so the closed overlay no longer blocks the screen beneath it.
    /// </summary>
    void FinishClose()
    {
        StopPackStorm();
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    #endregion
}
