using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.TopBar;
using Image = UnityEngine.UI.Image;
using Object = UnityEngine.Object;

namespace NewUI
{
    /// <summary>
    /// In-game top bar, built with UI Toolkit.
    ///
    /// The composition mounts the root and adds the bar's parts; the presenter
    /// owns the domain logic and this view only paints.
    /// Show/Hide follows the presenter's chrome flag, set through
    /// <see cref="SetChromeVisible"/> for bespoke occlusion.
    /// </summary>
    public class TopBarView : MonoBehaviour, ITopBarViewCompositionHost
    {

        [Header("UI Toolkit")]
        [SerializeField] UIDocument document;
        [SerializeField] StyleSheet themeStyleSheet;

        [Header("Avatar border sprites (static)")]
        [SerializeField] Sprite borderBaseSprite;
        [SerializeField] Sprite borderPurpleSprite;

        [Header("Currency icons")]
        [SerializeField] Sprite iconClintz;
        [SerializeField] Sprite iconCredits;
        [SerializeField] Sprite iconXp;

        public static TopBarView Instance;
        public Sprite IconXp => iconXp;
        /// <summary>Right-side slot in the Bar row for a caller's own top-bar icon. Callers parent
        /// into it via <c>TopBarView.Instance.NavSlot</c>.</summary>
        public VisualElement NavSlot { get; private set; }

        /// <summary>
        /// Screen hook: override the Clintz shown in the wallet without mutating
        /// Player.Clintz. Null ⇒ real balance.
        /// </summary>
        public static System.Func<long> ClintzOverride;

        /// <summary>The Clintz value label, used as an anchor.</summary>
        public VisualElement ClintzAnchor => clintzLbl;

        private const float BarHeight = 54f;

        // --------------------------------------------------------------
        // Element refs
        // --------------------------------------------------------------
        VisualElement root;
        VisualElement bar;

        // The presenter owns all domain logic.
        public TopBarPresenter Presenter => presenter;

        // Player
        VisualElement avatarVE, avatarBorderVE;
        VisualElement chatDot, chatIc, clubChatIc, clubChatDot;
        VisualElement clintzCur, creditsCur, xpCur, walletVE;
        Label nameLbl, lvlLbl, gradeLbl;
        Label clintzLbl, creditsLbl, xpLbl;
        Image avatarLoader;
        string lastAvatarUrl;
        IVisualElementScheduledItem borderAnim;

        // --------------------------------------------------------------
        // Lifecycle
        // --------------------------------------------------------------
        bool built;
        ITopBarViewComposition composition;
        TopBarPresenter presenter; // fed data + navigation ports

        /// <summary>
        /// ITopBarViewCompositionHost.MountRoot: clear the document root, apply the stylesheet, make it click-through.
        /// </summary>
        void ITopBarViewCompositionHost.MountRoot()
        {
            MountRoot();
        }

        /// <summary>
        /// ITopBarViewCompositionHost.document: the serialized document, exposed to the composition.
        /// </summary>
        UIDocument ITopBarViewCompositionHost.document => document;

        /// <summary>
        /// ITopBarViewCompositionHost.bar: the bar element, exposed to the composition.
        /// </summary>
        VisualElement ITopBarViewCompositionHost.bar => bar;

        /// <summary>
        /// ITopBarViewCompositionHost.AddAvatar: the avatar orb; tap opens the profile.
        /// </summary>
        void ITopBarViewCompositionHost.AddAvatar()
        {
            AddAvatar();
        }

        /// <summary>
        /// ITopBarViewCompositionHost.AddIdentity: name + grade + level; tap opens the profile.
        /// </summary>
        void ITopBarViewCompositionHost.AddIdentity()
        {
            AddIdentity();
        }

        /// <summary>
        /// ITopBarViewCompositionHost.AddWallet: the three-currency wallet pill; each cell shows a tip.
        /// </summary>
        void ITopBarViewCompositionHost.AddWallet()
        {
            AddWallet();
        }

        /// <summary>
        /// ITopBarViewCompositionHost.AddChat: the chat icon.
        /// </summary>
        void ITopBarViewCompositionHost.AddChat()
        {
            AddChat();
        }

        /// <summary>
        /// ITopBarViewCompositionHost.AddNavSlot: space for a screen's own right-side chip.
        /// </summary>
        void ITopBarViewCompositionHost.AddNavSlot()
        {
            AddNavSlot();
        }

        /// <summary>
        /// ITopBarViewCompositionHost.AddClubChat: club chat, beside the chat icon.
        /// </summary>
        void ITopBarViewCompositionHost.AddClubChat()
        {
            AddClubChat();
        }

        /// <summary>
        /// ITopBarViewCompositionHost.AddMenu: the shortcuts menu.
        /// </summary>
        void ITopBarViewCompositionHost.AddMenu()
        {
            AddMenu();
        }

        /// <summary>
        /// ITopBarViewCompositionHost.AttachBar: attach + run the safe-area repack.
        /// </summary>
        void ITopBarViewCompositionHost.AttachBar()
        {
            AttachBar();
        }

        // -------------------------------------------------------------- presenter wiring

        /// <summary>
        /// Top-bar feature → pass feature. Unknown kinds map to a fallback marker.
        /// </summary>
        static PassFeature Task(TopBarFeature f)
        {
            switch (f)
            {
                case TopBarFeature.Market:    return PassFeature.OpenMarket;
                case TopBarFeature.Shop:      return PassFeature.OpenShop;
                case TopBarFeature.Messages: return PassFeature.UseChat;
                case TopBarFeature.Evo:      return PassFeature.Play;
                // Any feature not listed falls back to the OpenMarket_S1 value.
                default:                      return PassFeature.OpenMarket_S1;
            }
        }

        void Awake()
        {
            Instance = this;
            // The composition is chosen here; business logic lives in the created TopBarPresenter.
            composition = CreateComposition(UiPlatforms.Current());

            // The presenter is created in Awake so the composition's Add methods, which bind
            // clicks to presenter members, find it during Build.
            presenter = new TopBarPresenter(new TopBarData(), new TopBarNavigation(), composition.Capabilities);
            presenter.Changed += OnPresenterChanged;
        }

        /// <summary>
        /// CreateComposition: the factory boundary, UiCompositions.Create(platform, host).
        /// </summary>
        ITopBarViewComposition CreateComposition(UiPlatform p) => UiCompositions.Create<ITopBarViewCompositionHost, ITopBarViewComposition>(p, this);

        void OnDestroy()
        {
            presenter?.Dispose();
        }

        void OnEnable()
        {
            // Before Build there is nothing to render into; Build attaches itself.
            if (built) presenter.Attach();
        }

        void OnDisable()
        {
            // Unlike OnEnable this has no built guard, so Detach may run on a presenter that was
            // never attached.
            presenter.Detach();
        }

        IEnumerator Start()
        {
            // Waits frame by frame until the document and its root exist, since Build dereferences
            // both.
            while (document == null || document.rootVisualElement == null)
            {
                yield return null;
            }

            Build();
            // Build attaches the presenter first, so the initial refresh has a subscriber to paint
            // into.
            RefreshAll();
        }

        void Build()
        {
            root = document.rootVisualElement;

            // The composition mounts the root and adds the bar's parts.
            composition.Mount();
            var loaderGo = new GameObject("AvatarLoader", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            loaderGo.transform.SetParent(transform, false);
            avatarLoader = loaderGo.GetComponent<Image>();
            avatarLoader.enabled = false;

            built = true;
            // Attach is deferred to here because OnEnable ran before Build and skipped it; it is
            // only attached if the object is still active.
            if (isActiveAndEnabled) presenter.Attach();
            ApplyChromeVisibility();
        }

        void OnPresenterChanged(TopBarChange c)
        {
            // Chrome visibility is applied even before Build; ApplyChromeVisibility itself skips
            // while root is still null.
            if ((c & TopBarChange.Chrome) != 0) ApplyChromeVisibility();
            // Player, money and notification renders need the element refs that Build creates, so
            // they are dropped until then.
            if (!built) return;
            if ((c & TopBarChange.Player) != 0) RenderPlayer();
            if ((c & TopBarChange.Money) != 0) RenderMoney();
            if ((c & TopBarChange.Notifications) != 0) RenderNotifications();
        }

        void MountRoot()
        {
            // Clearing drops anything already in the document root, so the bar is rebuilt from
            // scratch on every mount.
            root.Clear();
            // Guarding against a duplicate sheet keeps repeated mounts from stacking the same
            // stylesheet.
            if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            {
                root.styleSheets.Add(themeStyleSheet);
            }

            PlatformStyles.Add(root);
            root.AddToClassList("root");
            root.AddToClassList("topbar-root");
            // Ignore lets touches fall through the full-screen root to content beneath; only the
            // bar's own parts receive clicks.
            root.pickingMode = PickingMode.Ignore;

            bar = UITK.E("topbar");
        }

        void AddAvatar()
        {
            avatarVE = UITK.E("tb-av");
            avatarBorderVE = UITK.E("tb-av-border");
            avatarBorderVE.pickingMode = PickingMode.Ignore;
            avatarVE.Add(avatarBorderVE);
            UITK.OnClick(avatarVE, presenter.OpenProfile);
            bar.Add(avatarVE);
            SpotlightTargets.Register("hud", avatarVE); // guide: your profile
        }

        void AddIdentity()
        {
            var identity = UITK.E("tb-id");
            nameLbl = UITK.L("nm", "");
            lvlLbl = UITK.L("lv", "");
            identity.Add(nameLbl);
            var sub = UITK.E("tb-sub");
            gradeLbl = UITK.L("gr", "");
            sub.Add(gradeLbl);
            sub.Add(lvlLbl);
            identity.Add(sub);
            UITK.OnClick(identity, presenter.OpenProfile);
            bar.Add(identity);
        }

        void AddWallet()
        {
            var wallet = UITK.E("tb-wallet");
            walletVE = wallet; // the presenter can hide the whole wallet

            clintzCur = AddCurrency(wallet, iconClintz, "cl", out clintzLbl);
            creditsCur = AddCurrency(wallet, iconCredits, "cr", out creditsLbl);
            xpCur = AddCurrency(wallet, iconXp, "xp", out xpLbl);

            WalletTip(clintzCur, TopBarCurrency.Clintz);
            WalletTip(creditsCur, TopBarCurrency.Credits);
            WalletTip(xpCur, TopBarCurrency.Xp);

            UITK.BindWallet(clintzLbl, () => presenter.Amount(TopBarCurrency.Clintz), presenter.FormatWallet);
            UITK.BindWallet(creditsLbl, () => presenter.Amount(TopBarCurrency.Credits), presenter.FormatWallet);
            UITK.BindWallet(xpLbl, () => presenter.Amount(TopBarCurrency.Xp), presenter.FormatWallet);

            bar.Add(wallet);
        }

        void AddChat()
        {
            var chatIcon = chatIc = UITK.E("tb-ic");
            var icon = UITK.L("tb-ic-e", "\uF2B6");
            icon.pickingMode = PickingMode.Ignore;
            chatIcon.Add(icon);
            chatDot = UITK.NotifDot("dot");
            chatDot.style.display = DisplayStyle.None;
            chatIcon.Add(chatDot);
            UITK.OnClick(chatIcon, presenter.OpenMessaging);

            bar.Add(chatIcon);
            SpotlightTargets.Register("topbar-chat", chatIcon); // guide: chat
        }

        void AddNavSlot()
        {
            this.NavSlot = UITK.E("tb-nav");
            bar.Add(NavSlot);
        }

        void AddClubChat()
        {
            clubChatIc = UITK.E("tb-ic tb-clubchat");
            var icon = UITK.L("tb-ic-e", "\uF086");
            icon.pickingMode = PickingMode.Ignore;
            clubChatIc.Add(icon);
            clubChatDot = UITK.NotifDot("dot");
            clubChatDot.style.display = DisplayStyle.None;
            clubChatIc.Add(clubChatDot);
            clubChatIc.style.display = DisplayStyle.None; // shown only in a club
            UITK.OnClick(clubChatIc, presenter.OpenClubChat);
            bar.Add(clubChatIc);
        }

        void AddMenu()
        {
            var menuIcon = UITK.E("tb-ic");
            var icon = UITK.L("tb-ic-e", "\uF0C9");
            icon.pickingMode = PickingMode.Ignore;
            menuIcon.Add(icon);
            UITK.OnClick(menuIcon, presenter.OpenMenu);

            bar.Add(menuIcon);
            SpotlightTargets.Register("topbar-menu", menuIcon); // guide: menu
        }

        void AttachBar()
        {
            root.Add(bar);

            // Safe area: inset the bar below the cut-out on every geometry change.
            root.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                float inset, rawBottom;
                UITK.GetSafeArea(bar, out inset, out rawBottom);
                bar.style.paddingTop = inset;
                bar.style.height = BarHeight + inset;
            });
        }

        /// <summary>
        /// Explicit show/hide for occlusion surfaces (e.g. 3D map) that
        /// bypass the stack's layer handling. Delegates to the presenter's
        /// chrome flag.
        /// </summary>
        public void SetChromeVisible(bool visible)
        {
            presenter.SetChromeVisible(visible);
        }

        /// <summary>Axis sink: root display from the presenter's chrome flag.</summary>
        void ApplyChromeVisibility()
        {
            // display:none removes the whole bar from layout.
            if (root != null)
                root.style.display = presenter.ChromeVisible ? DisplayStyle.Flex : DisplayStyle.None;
        }


        /// <summary>
        /// Avatar reveal: the orb moves from its resting spot to the target
        /// square and grows, while the other top-bar elements fade out. Scale is
        /// RELATIVE to the orb's current size.
        /// </summary>
        Vector2 revealDelta;

        /// <summary>Orb resting centre, 0–1 of the root.</summary>
        public Vector2 AvatarRestNormalised { get; private set; } = new Vector2(0.5f, 0.5f);
        /// <summary>Growth factor from the orb's resting size to the reveal square.</summary>
        public float AvatarRevealScale { get; private set; } = 1f;
        float revealScale = 1f;

        public void BeginAvatarReveal(float targetHeight, Vector2 normalisedTarget)
        {
            if (!built || avatarVE == null) return;
            var orb = avatarVE.worldBound;
            // Before layout worldBound is empty, and dividing by a zero height would give an
            // infinite scale.
            if (orb.height < 1f) return; // not laid out yet
            var bounds = root.worldBound;
            // Scale is relative to the orb's current size, e.g. a 48 px orb and a 240 px target
            // gives 5.
            revealScale = targetHeight / orb.height;
            float tx = bounds.x + normalisedTarget.x * bounds.width;
            float ty = bounds.y + normalisedTarget.y * bounds.height;
            // The translate needed to move the orb's centre onto the target, where the target is
            // given as 0–1 of the root.
            revealDelta = new Vector2(tx, ty) - orb.center;
            AvatarRestNormalised = new Vector2((orb.center.x - bounds.x) / bounds.width,
                (orb.center.y - bounds.y) / bounds.height);
            AvatarRevealScale = revealScale;

            foreach (var child in bar.Children())
                if (child != avatarVE) child.style.opacity = 0f;
            bar.style.backgroundColor = new StyleColor(Color.clear);
            bar.style.borderBottomColor = new StyleColor(Color.clear);
        }

        /// <summary>Drive the orb's grow + punch.</summary>
        public void SetAvatarReveal(float t, float punch = 0f)
        {
            if (!built || avatarVE == null) return;
            avatarVE.style.translate = new Translate(new Length(revealDelta.x * t), new Length(revealDelta.y * t));
            // Scale lerps from 1 to revealScale over t, then punch multiplies on top, e.g. t = 1
            // and punch 0.1 gives 5.5 for a scale of 5.
            avatarVE.style.scale = new Scale(Vector2.one * (Mathf.Lerp(1f, revealScale, t) * (1f + punch)));
        }

        /// <summary>Return the orb to its resting point and fade the bar back in.</summary>
        public void EndAvatarReveal()
        {
            if (!built || avatarVE == null) return;
            avatarVE.style.translate = new Translate(new Length(0f), new Length(0f));
            avatarVE.style.scale = new Scale(Vector2.one);
            foreach (var child in bar.Children())
                child.style.opacity = 1f;
            // StyleKeyword.Null removes the inline override so the stylesheet colours apply again.
            bar.style.backgroundColor = StyleKeyword.Null;
            bar.style.borderBottomColor = StyleKeyword.Null;
        }

        /// <summary>
        /// Tips the bar's wallet currencies. The <c>cur</c> pill (icon + value) is
        /// the tap target. The domain text comes from the presenter.
        /// </summary>
        void WalletTip(VisualElement cur, TopBarCurrency c)
        {
            string title = T._(TopBarPresenter.TitleKey(c));
            string goLabel = T._(TopBarPresenter.GoKey(c));
            // Hover tips are only wired on pointer-first platforms; the tap tip below is
            // registered on all of them.
            if (!UITK.TouchFirst)
            {
                // The amount is read when the event fires, not when it is registered, so the tip
                // shows the current balance.
                cur.RegisterCallback<PointerEnterEvent>(_ => BdTip.ShowHover(cur, title, presenter.ExactAmount(c) + " " + title));
                cur.RegisterCallback<PointerLeaveEvent>(_ => BdTip.HideHover());
            }
            UITK.OnClick(cur, () =>
            {
                BdTip.Show(cur, title, presenter.ExactAmount(c) + " " + title, goLabel, () => presenter.Go(c));
            });
        }

        VisualElement AddCurrency(VisualElement parent, Sprite icon, string colorClass, out Label valueLbl, System.Action onClick = null)
        {
            var cur = UITK.E("tb-cur");
            var curIc = UITK.E("tb-cur-ic");
            if (icon != null) curIc.style.backgroundImage = new StyleBackground(icon);
            cur.Add(curIc);
            valueLbl = UITK.L("tb-cur-val " + colorClass, "");
            cur.Add(valueLbl);
            if (onClick != null) UITK.OnClick(cur, onClick);
            parent.Add(cur);
            return cur;
        }

        // --------------------------------------------------------------
        // Refresh wiring
        // --------------------------------------------------------------
        public void RefreshAll()
        {
            if (!built) return;
            presenter.RefreshAll();
        }

        public void RefreshPlayer()
        {
            if (!built) return;
            presenter.RefreshPlayer();
        }

        public void RefreshMoney()
        {
            if (!built) return;
            presenter.RefreshMoney();
            UITK.RefreshWallets();
        }

        public void RefreshNotifications()
        {
            if (!built) return;
            presenter.RefreshNotifications();
        }

        // Render the presenter snapshot (domain logic lives in
        // TopBarPresenter; these methods paint and touch views only).
        void RenderPlayer()
        {
            var p = presenter;
            nameLbl.text = p.Name;
            gradeLbl.text = p.Grade;
            lvlLbl.text = T._(TopBarPresenter.LevelKey) + p.Level;
            UITK.SetAvatarCert(avatarVE, p.Player);

            RenderBorder(p.AvatarFrame);
            // Only reloads when the URL changes, so repeated player refreshes do not refetch the
            // same remote avatar.
            if (p.AvatarUrl != lastAvatarUrl)
            {
                lastAvatarUrl = p.AvatarUrl;
                UITK.LoadRemote(p.AvatarUrl, avatarVE);
            }
        }

        void RenderMoney()
        {
            clintzCur.style.display = presenter.ClintzVisible ? DisplayStyle.Flex : DisplayStyle.None;
            creditsCur.style.display = presenter.CreditsVisible ? DisplayStyle.Flex : DisplayStyle.None;
            xpCur.style.display = presenter.XpVisible ? DisplayStyle.Flex : DisplayStyle.None;
            // the whole wallet pill
            if (walletVE != null) walletVE.style.display = presenter.WalletVisible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void RenderBorder(string b)
        {
            // Runs on every player render; without pausing, the previous scheduled item would keep
            // writing its frames over the new border.
            StopBorderAnim();
            var common = CommonAssetsMng.Instance;
            Sprite[] anim = b switch
            {
                "divinity" => common.divinityBorderSprites,
                "eternal" => common.eternalBorderSprites,
                "supreme" => common.supremeBorderSprites,
                "absolute" => common.absoluteBorderSprites,
                "ultimate" => common.ultimateBorderSprites,
                "overlord" or "transcendent" or "transcendant" or "cosmic" or "infinite" => common.overniteBorderSprites,
                "immortal" => common.immortalBorderSprites,
                "lvl1000" => common.lvl1000BorderSprites,
                _ => null
            };

            if (anim != null && anim.Length > 0)
            {
                // An animation supplies the sprite every 100 ms through an inline
                // background image on the border element.
                avatarVE.RemoveFromClassList("av-legend");
                int fi = 0;
                // The closure captures this call's sprite array and its own counter, so each
                // RenderBorder starts the animation at frame 0.
                borderAnim = avatarBorderVE.schedule.Execute(() =>
                {
                    avatarBorderVE.style.backgroundImage = new StyleBackground(anim[fi]);
                    // Wraps the frame index, e.g. with 8 sprites it runs 0..7 then back to 0,
                    // advancing one frame every 100 ms.
                    fi = (fi + 1) % anim.Length;
                }).Every(100);
                return;
            }

            // Static or absent border: no inline animated frame.
            avatarBorderVE.style.backgroundImage = StyleKeyword.None;
            // Reached for unknown, empty or null frame names too; only the exact string "legend"
            // enables the class, everything else clears it.
            avatarVE.EnableInClassList("av-legend", b == "legend");
        }

        void StopBorderAnim()
        {
            // A new item is made per RenderBorder call; pause the previous one.
            borderAnim?.Pause();
        }

        void RenderNotifications()
        {
            // Club chat icon (visibility axis: hidden until in a club).
            if (clubChatIc != null)
            {
                clubChatIc.style.display = presenter.ClubChatVisible ? DisplayStyle.Flex : DisplayStyle.None;
                clubChatDot.style.display = presenter.ClubChatDot ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // On club-only platforms the chat icon follows ChatVisible, and while hidden its lock
            // state and dot are left unchanged.
            if (composition.Capabilities.ChatIsClubOnly)
            {
                chatIc.style.display = presenter.ChatVisible ? DisplayStyle.Flex : DisplayStyle.None;
                if (!presenter.ChatVisible) return;
            }
            chatIc.EnableInClassList("locked", presenter.ChatLocked);
            chatDot.style.display = presenter.ChatDot ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // --------------------------------------------------------------
        // Presenter ports
        // --------------------------------------------------------------
        sealed class TopBarData : ITopBarData
        {
            System.Action notifications;

            public Player Player => PlayerMng.Instance != null ? PlayerMng.Instance.Player : null;

            public long Amount(TopBarCurrency c)
            {
                // Unlike the Player property this does not guard a missing PlayerMng instance.
                var player = PlayerMng.Instance.Player;
                switch (c)
                {
                    // A set override wins even when it returns zero; only a null delegate falls
                    // back to the real balance.
                    case TopBarCurrency.Clintz:  return ClintzOverride?.Invoke() ?? player.Clintz;
                    case TopBarCurrency.Credits: return player.Credits;
                    default:                     return player.XPReserve.CurrentXP;
                }
            }

            public bool Unlocked(TopBarFeature f) => ClintCityPassView.Instance.IsFeatureUnlocked(Task(f));

            public bool InClub => MessagingView.InClub;

            public bool ClubChatUnread => ClubChatMng.Instance != null && ClubChatMng.Instance.HasNewMessage;

            public int UnreadInbox
            {
                get
                {
                    // -1 marks "unknown" when the notifications manager is missing, kept distinct
                    // from zero unread.
                    if (NotificationsMng.Instance == null) return -1;
                    return NotificationsMng.Instance.NbMessagesUnread + NotificationsMng.Instance.NbNotificationsUnread;
                }
            }

            public string AvatarFrame(Player p) => UITK.ResolveAvatarFrame(p);

            public string DisplayedLevel(int level) => BradaRio.ToDisplayedLevel(level);

            public string CleanNumber(long v) => BradaRio.GetCleanNumber(v);

            public void Subscribe(System.Action moneyChanged, System.Action notificationsChanged)
            {
                global::Player.MoneyChanged += moneyChanged;
                notifications = notificationsChanged;
                // If the manager does not exist at subscribe time, unread events are never hooked
                // for that subscription.
                if (NotificationsMng.Instance != null)
                    NotificationsMng.Instance.onHasReceivedNotification += OnUnread;
            }

            public void Unsubscribe(System.Action moneyChanged, System.Action notificationsChanged)
            {
                global::Player.MoneyChanged -= moneyChanged;
                if (NotificationsMng.Instance != null)
                    NotificationsMng.Instance.onHasReceivedNotification -= OnUnread;
                // Clearing the callback means a late OnUnread after unsubscribe does nothing.
                notifications = null;
            }

            void OnUnread(int nb)
            {
                notifications?.Invoke();
            }
        }

        sealed class TopBarNavigation : ITopBarNavigation
        {
            public bool RequireUnlocked(TopBarFeature f) => ClintCityPassView.RequireUnlocked(Task(f));

            public void OpenMarket() => HomeScene.Instance.OnMarket();

            public void OpenShop() => HomeScene.Instance.OnShop();

            public void OpenPlay() => HomeScene.Instance.OnPlay();

            public void OpenProfile(Player p) => PopupsMng.Instance.ShowProfile(p);

            public void OpenMessaging(string tab)
            {
                // A null tab opens messaging on its default view instead of passing null on to
                // Show.
                if (tab == null)
                {
                    MessagingView.Instance.Show();
                    return;
                }
                MessagingView.Instance.Show(tab);
            }

            public void OpenSettings() => SettingsUITKView.Instance.Show();

            public void OpenShortcutsMenu() => SmallMenuView.Instance.Show();
        }
    }

    // =================================================================
    // Layered cancel: surfaces register with an answer order, and the
    // Escape / back gesture is answered by the highest-order surface
    // that reports itself open.
    // =================================================================
    public static class UICancel
    {
        class Entry
        {
            public object Owner;
            public System.Func<bool> IsOpen;
            public System.Action Cancel;
            public int Order;
        }

        static readonly System.Collections.Generic.List<Entry> entries = new System.Collections.Generic.List<Entry>();

        /// <summary>
        /// Enroll a subsystem. <paramref name="owner"/> is the re-register
        /// key (re-registering replaces the previous entry).
        /// Higher <paramref name="order"/> answers first.
        /// </summary>
        public static void Register(object owner, System.Func<bool> isOpen, System.Action cancel, int order)
        {
            // A null owner, probe or action is ignored silently, so nothing is enrolled and no
            // exception reaches the caller.
            if (owner == null || isOpen == null || cancel == null) return;
            // Removing any prior entry for this owner first keeps one entry per owner;
            // re-registering with a new order replaces rather than duplicates.
            Unregister(owner);
            entries.Add(new Entry { Owner = owner, IsOpen = isOpen, Cancel = cancel, Order = order });
        }

        public static void Unregister(object owner)
        {
            // Iterates backwards so RemoveAt does not skip the element that shifts into the
            // removed slot.
            for (int i = entries.Count - 1; i >= 0; i--)
                if (entries[i].Owner == owner) entries.RemoveAt(i);
        }

        /// <summary>Answer the top-most open surface; true if one consumed the gesture.</summary>
        public static bool TryCancelTopMost()
        {
            Entry best = null;
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                bool open;
                // A throwing IsOpen is treated as closed and skipped rather than aborting the
                // scan, so one broken surface cannot block Escape for the rest.
                try { open = e.IsOpen(); } catch { continue; }
                if (!open) continue;
                // Strict greater-than keeps the first-registered entry when two open surfaces
                // share an order, so ties go to registration order.
                if (best == null || e.Order > best.Order) best = e;
            }
            if (best == null) return false;
            // Only the single highest-order open surface is cancelled per gesture; lower ones wait
            // for the next Escape.
            best.Cancel();
            return true;
        }

        /// <summary>
        /// Highest answer order among OPEN surfaces; int.MinValue when none is open.
        /// </summary>
        public static int TopMostOrder()
        {
            // Starting at int.MinValue makes "none open" distinguishable only by that sentinel; a
            // surface registered at int.MinValue itself can never raise it.
            int best = int.MinValue;
            foreach (var e in entries)
            {
                bool open;
                try { open = e.IsOpen(); } catch { continue; }
                if (open && e.Order > best) best = e.Order;
            }
            return best;
        }
    }
}
