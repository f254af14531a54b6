/*
 * Builds small UI Toolkit widgets in code: labels, buttons, badges, stat chips, currency rows,
 * countdowns and text effects, each styled mostly by the class names it adds. Widgets that need
 * live behaviour get a small state object whose methods are registered as element callbacks,
 * scheduler actions or static event handlers. That object carries the data between those calls
 * after the builder returns. Sprites are loaded lazily from Resources and cached in static fields,
 * so repeated builders reuse the same assets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// Thin builders over UI Toolkit: class names carry the styling, code adds the few inline attributes
    /// style sheets can't resolve (sprites, sizes, text).
    /// </summary>
    public static partial class UITK
    {
        // Single-line label: adds the one-line class, turns wrapping off and hooks layout, text and panel events.
        public static void OneLine(Label t)
        {
            // A null label is ignored, and the class check makes a second call on the same label a
            // no-op, so callbacks and state are never attached twice.
            if (t == null || t.ClassListContains(OneLineClass))
                return;
            t.AddToClassList(OneLineClass);
            t.style.whiteSpace = WhiteSpace.NoWrap;
            // One state object per label; the four callbacks below share it, so its fields persist
            // for as long as the label keeps those handlers.
            var state = new OneLineState
            {
                t = t,
                clip = null,
                run = null,
                tick = null,
                shift = 0f,
                ink = Color.white,
                shade = default,
                ownW = default,
                ownH = default,
                ownInk = default,
                ownShade = default,
                parentW = 0f,
                idleShowsLabel = false,
                runner = null,
                watched = null
            };
            t.RegisterCallback<GeometryChangedEvent>(state.OnGeometryChanged);
            t.RegisterCallback<ChangeEvent<string>>(state.OnTextChanged);
            t.RegisterCallback<AttachToPanelEvent>(state.OnAttach);
            t.RegisterCallback<DetachFromPanelEvent>(state.OnDetach);
            // Already on a panel: the attach event won't come, so start now
            if (t.panel != null)
            {
                state.Layout();
                state.StartTicker();
            }
        }

        private static TextShadow ComputedShadow(VisualElement ve)
        {
            StyleTextShadow inline = ve.style.textShadow;
            if (inline.keyword == StyleKeyword.Undefined)
                return ve.style.textShadow.value;
            try
            {
                // The reflected property is looked up once and cached in a static field; later
                // calls only invoke it.
                if (computedStyleProp == null)
                    computedStyleProp = typeof(VisualElement).GetProperty("computedStyle", BindingFlags.Instance | BindingFlags.NonPublic);
                object computed = computedStyleProp?.GetValue(ve);
                PropertyInfo shadowProp = computed?.GetType().GetProperty("textShadow");
                if (shadowProp != null)
                    return (TextShadow)shadowProp.GetValue(computed);
            }
            catch
            {
                // reflection is best-effort; fall back to no shadow
            }
            // Reached when the reflected lookup finds nothing or throws, giving a shadow with
            // default values.
            return default;
        }

        public static Label PlusBtn(string classes, string text, Action onClick)
        {
            // The label gets empty text and two child elements instead; both ignore picking, so
            // clicks reach the label that owns the click handler. A null classes value
            // concatenates to " plus-btn".
            Label btn = Btn(classes + " plus-btn", "", onClick);
            var plus = new TextElement { text = "+", pickingMode = PickingMode.Ignore };
            plus.AddToClassList("plus-k");
            var caption = new TextElement { text = text, pickingMode = PickingMode.Ignore };
            caption.AddToClassList("plus-t");
            btn.Add(plus);
            btn.Add(caption);
            return btn;
        }

        public static Label Btn(string classes, string text, Action onClick = null)
        {
            Label b = L(classes, text);
            OneLine(b);
            if (onClick != null)
            {
                // Sound and click notes run before the caller's action, so they happen even if
                // onClick throws.
                b.RegisterCallback<ClickEvent>(_ =>
                {
                    ClickSFX(b);
                    BdTip.NoteClick(b);
                    onClick();
                });
                // Navigation, sweep and press wiring are added only to clickable buttons; a label
                // without onClick stays plain text.
                MakeNavigable(b);
                CtaSweep.Register(b);
                UrSkin.WirePress(b);
            }
            // These are substring tests, so any class name containing "primary" or "gbtn"
            // qualifies. Gold relief is checked first, so a string that also contains
            // "chud-pbs-ok" gets only gold relief.
            if (classes != null && (classes.Contains("primary") || classes.Contains("gbtn")))
                ApplyGoldRelief(b);
            else if (classes != null && classes.Contains("chud-pbs-ok"))
                ApplyCtaNameShadow(b);
            return b;
        }

        public static VisualElement NotifDot(string classes)
        {
            // The three "nb-" classes are added to every badge alike; the badge and its caption
            // ignore picking, so the dot never steals clicks from the element it overlays.
            VisualElement badge = E(classes);
            badge.AddToClassList("nbadge");
            badge.AddToClassList("nb-a");
            badge.AddToClassList("nb-b");
            badge.AddToClassList("nb-c");
            Label caption = L("nbadge-t komik", "NEW");
            caption.pickingMode = PickingMode.Ignore;
            badge.Add(caption);
            badge.pickingMode = PickingMode.Ignore;
            return badge;
        }

        /// <summary>
        /// Wraps the chip in a new host and hands back the dot, hidden, through the out parameter;
        /// callers show it by changing its display.
        /// </summary>
        public static VisualElement WithNotifyDot(this VisualElement chip, string hostClasses, out VisualElement dot)
        {
            VisualElement host = E(hostClasses);
            host.Add(chip);
            dot = NotifDot("dot");
            dot.style.display = DisplayStyle.None;
            host.Add(dot);
            return host;
        }

        public static VisualElement DeckMeta(Deck d, VisualElement clansHost)
        {
            var meta = new DeckMetaState { d = d, clansHost = clansHost };
            meta.row = E("deck-meta");
            // A null card list becomes an empty list, so the loop below starts no loads and
            // pending stays 0.
            meta.cards = meta.d.TemporaryCharacters ?? new List<CardInDeck>();
            // Draws the row once with whatever data is at hand before any card data is loaded.
            meta.Refresh();
            // The counter is set before any load starts, so a callback that fires during the loop
            // already sees the full count.
            meta.pending = meta.cards.Count;
            foreach (CardInDeck card in meta.cards)
                card.LoadCardData(meta.OnCardLoaded);
            return meta.row;
        }

        public static VisualElement PowerDamage(int power, int damages)
        {
            VisualElement row = E("pd-row");
            row.Add(StatChip("strenght_centered_icon", "pw", power));
            row.Add(StatChip("damage_icon", "dm", damages));
            return row;
        }

        /// <summary>
        /// A sprite name missing from the sheet leaves the icon without a background; the value
        /// label is still added.
        /// </summary>
        private static VisualElement StatChip(string sprite, string mod, int value)
        {
            VisualElement chip = E("pd " + mod);
            VisualElement icon = E("pd-ic");
            Sprite sp = SheetSprite(sprite);
            if (sp != null)
                icon.style.backgroundImage = new StyleBackground(sp);
            chip.Add(icon);
            chip.Add(L("pd-v", value.ToString()));
            return chip;
        }

        /// <summary>
        /// Returns null when there is no card, no evolutions, no evolution at the level, or no
        /// ability on it.
        /// </summary>
        public static string AbilityAt(Card card, int level)
        {
            if (card == null || card.Evos == null)
                return null;
            CardEvo evo = card.GetEvo(level);
            Ability ability = evo != null ? evo.GetCurrentAbility() : null;
            // When the ability at this level unlocks later, the ability of the max-level evolution
            // is used instead. For example, at level 2 with UnlockLevel 3, the text comes from
            // GetEvo(LevelMax). That fallback is not checked against UnlockLevel again.
            if (ability != null && ability.UnlockLevel > level)
            {
                CardEvo maxEvo = card.GetEvo(card.LevelMax);
                ability = maxEvo != null ? maxEvo.GetCurrentAbility() : null;
            }
            if (ability == null)
                return null;
            return ability.Description;
        }

        private static VisualElement DeckStat(Sprite icon, int value)
        {
            VisualElement stat = E("deck-stat");
            VisualElement ic = E("deck-stat-ic");
            if (icon != null)
                ic.style.backgroundImage = new StyleBackground(icon);
            stat.Add(ic);
            stat.Add(L("deck-stat-v", value.ToString()));
            return stat;
        }

        public static Sprite SheetSprite(string name)
        {
            // The sheet is loaded on first use only. If it yields no sprites, the empty dictionary
            // is kept and the folder is not read again. A later sprite with the same name replaces
            // an earlier one.
            if (s_sheet == null)
            {
                s_sheet = new Dictionary<string, Sprite>();
                foreach (Sprite sp in Resources.LoadAll<Sprite>("Sprite Assets/urspriteassets"))
                {
                    if (sp != null)
                        s_sheet[sp.name] = sp;
                }
            }
            // A missing name yields null. As with any Dictionary, a null name throws
            // ArgumentNullException.
            s_sheet.TryGetValue(name, out Sprite found);
            return found;
        }

        private static Label OneLineText(string text)
        {
            Label label = L(null, text);
            // Shrink 1 with a zero minimum width lets the label become narrower than its text
            // inside a flex row, instead of pushing its siblings out.
            label.style.flexShrink = 1f;
            label.style.minWidth = 0f;
            OneLine(label);
            return label;
        }

        public static VisualElement IconBtn(string classes, string faGlyph, string text, Action onClick)
        {
            // The button is a container, not a label: only the inner text gets one-line handling,
            // and the click handler sits on the container.
            VisualElement b = E("btn " + classes);
            b.Add(L("fa btn-fa", faGlyph));
            b.Add(OneLineText(text));
            if (onClick != null)
            {
                b.RegisterCallback<ClickEvent>(_ =>
                {
                    ClickSFX(b);
                    BdTip.NoteClick(b);
                    onClick();
                });
                MakeNavigable(b);
                CtaSweep.Register(b);
                UrSkin.WirePress(b);
            }
            // Unlike Btn, only "primary" triggers gold relief here; "gbtn" does not.
            if (classes != null && classes.Contains("primary"))
                ApplyGoldRelief(b);
            return b;
        }

        public static VisualElement CountdownCases(long endTimestamp, string extraClasses = null, int maxUnits = 4)
        {
            // maxUnits is only stored here; all four cases are always built, and the state's
            // Refresh decides what they show.
            var countdown = new CountdownState { endTimestamp = endTimestamp, maxUnits = maxUnits };
            VisualElement row = E("cd-row");
            AddClasses(row, extraClasses);
            string[] units =
            {
                T._("days").ToUpper(),
                T._("hours").ToUpper(),
                T._("minutes").ToUpper(),
                T._("seconds").ToUpper()
            };
            // Index 0 to 3 maps to days, hours, minutes and seconds, matching the units array
            // above.
            countdown.figs = new Label[4];
            countdown.cases = new VisualElement[4];
            for (int i = 0; i < 4; i++)
            {
                VisualElement unitCase = E("cd-case");
                countdown.figs[i] = L("cd-n komik", "");
                unitCase.Add(countdown.figs[i]);
                unitCase.Add(L("cd-u komik", units[i]));
                row.Add(unitCase);
                countdown.cases[i] = unitCase;
            }
            // Refresh runs once right away so the first frame shows values, then once per second
            // from the row's own scheduler.
            countdown.Refresh();
            row.schedule.Execute(new Action(countdown.Refresh)).Every(1000L);
            return row;
        }

        public static Sprite CrownSprite
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed asset as null, and a
                // failed load is retried on the next access. The same holds for the two properties
                // below.
                if (_crownSprite == null)
                    _crownSprite = Resources.Load<Sprite>("UITK/crown");
                return _crownSprite;
            }
        }

        public static Sprite RewardSprite
        {
            get
            {
                if (_rewardSprite == null)
                    _rewardSprite = Resources.Load<Sprite>("UITK/RewardBooster");
                return _rewardSprite;
            }
        }

        public static Sprite CCPassSprite
        {
            get
            {
                if (_ccpassSprite == null)
                    _ccpassSprite = Resources.Load<Sprite>("UITK/CCPassIcon");
                return _ccpassSprite;
            }
        }

        public static VisualElement ImgIcon(string classes, Sprite sp = null)
        {
            VisualElement icon = E("img-ic " + classes);
            if (sp != null)
                icon.style.backgroundImage = new StyleBackground(sp);
            return icon;
        }

        /// <summary>
        /// plate must not be null. The level label starts hidden; plates of the two known emote
        /// kinds get landscape modifier classes, and any other plate gets none.
        /// </summary>
        public static Label EmoteLevelSlot(VisualElement plate)
        {
            Label lvl = L("emote-lvl komik", "");
            lvl.pickingMode = PickingMode.Ignore;
            lvl.style.display = DisplayStyle.None;
            if (plate.ClassListContains("cemote"))
            {
                plate.AddToClassList("cemote--land");
                lvl.AddToClassList("emote-lvl--land");
            }
            else if (plate.ClassListContains("chud-emote-img"))
            {
                plate.AddToClassList("chud-emote-img--land");
                lvl.AddToClassList("emote-lvl--land");
            }
            plate.Add(lvl);
            return lvl;
        }

        public static void SetEmote(VisualElement plate, Label lvl, EmotesConfig.EMOTE e, int senderLevel)
        {
            if (plate == null)
                return;
            plate.style.display = DisplayStyle.Flex;
            Sprite sp = EmotesConfig.GetEmoteSprite(e);
            // If no sprite is found, the plate keeps its previous background image.
            if (sp != null)
                plate.style.backgroundImage = new StyleBackground(sp);
            if (lvl == null)
                return;
            // The level text is shown only for the LEVEL emote; any other emote hides the label
            // and leaves its text unchanged.
            bool showsLevel = e == EmotesConfig.EMOTE.LEVEL;
            lvl.style.display = showsLevel ? DisplayStyle.Flex : DisplayStyle.None;
            if (!showsLevel)
                return;
            lvl.text = BradaRio.ToDisplayedLevel(senderLevel);
            // Texts of four or more characters get the wide class; shorter ones have it removed.
            lvl.EnableInClassList("emote-lvl-wide", lvl.text.Length >= 4);
        }

        public static int MyLevel()
        {
            // Returns 0 when the manager or its player is absent.
            Player player = PlayerMng.Instance != null ? PlayerMng.Instance.Player : null;
            if (player == null)
                return 0;
            return player.LevelNumber;
        }

        public static VisualElement IconBtnImg(string classes, Sprite sp, string text, Action onClick)
        {
            VisualElement b = E("btn " + classes);
            b.Add(ImgIcon("btn-img", sp));
            b.Add(OneLineText(text));
            if (onClick != null)
            {
                b.RegisterCallback<ClickEvent>(_ =>
                {
                    ClickSFX(b);
                    BdTip.NoteClick(b);
                    onClick();
                });
                MakeNavigable(b);
                CtaSweep.Register(b);
                UrSkin.WirePress(b);
            }
            if (classes != null && classes.Contains("primary"))
                ApplyGoldRelief(b);
            return b;
        }

        public static Label CloseBtn(Action onClose)
        {
            return Btn("sh-close", "\uF00D", onClose);
        }

        /// <summary>
        /// Adds only the gold back class and press wiring, with no click handler; the same element
        /// is returned so calls can be chained.
        /// </summary>
        public static T GoldBack<T>(T ve) where T : VisualElement
        {
            ve.AddToClassList(BackGoldClass);
            UrSkin.WirePress(ve);
            return ve;
        }

        public static Sprite CurrencySprite(Currency kind)
        {
            // Any currency other than Clintz falls through to the credits sprite.
            if (kind == Currency.Clintz)
            {
                if (_clintzSprite == null)
                    return _clintzSprite = Resources.Load<Sprite>("Currency/clintz");
                return _clintzSprite;
            }
            if (_creditsSprite == null)
                return _creditsSprite = Resources.Load<Sprite>("Currency/credits");
            return _creditsSprite;
        }

        public static Sprite CreditOfferSprite(int creditsAmount)
        {
            // Defaults to the last tier. The loop picks the first tier in array order that the
            // amount reaches; with tiers ordered 500 then 100, an amount of 250 skips 500 and gets
            // 100.
            int tier = CreditOfferTiers[CreditOfferTiers.Length - 1];
            for (int i = 0; i < CreditOfferTiers.Length; i++)
            {
                if (creditsAmount >= CreditOfferTiers[i])
                {
                    tier = CreditOfferTiers[i];
                    break;
                }
            }
            // Only a non-null cached sprite is reused, so a tier whose sprite failed to load is
            // looked up again on every call.
            if (_creditOfferSprites.TryGetValue(tier, out Sprite sp) && sp != null)
                return sp;
            sp = Resources.Load<Sprite>("ShopOffers/" + tier.ToString());
            _creditOfferSprites[tier] = sp;
            return sp;
        }

        public static VisualElement CurrencyIcon(Currency kind, float size = 16f)
        {
            VisualElement icon = E("cur-ic");
            Sprite sp = CurrencySprite(kind);
            if (sp != null)
                icon.style.backgroundImage = new StyleBackground(sp);
            // Size is set inline on both axes, so the icon stays square at the given size whatever
            // the style sheet says.
            icon.style.width = size;
            icon.style.height = size;
            return icon;
        }

        public static VisualElement CurrencyAmount(Currency kind, string amount, string labelClasses = null, float size = 16f)
        {
            VisualElement row = E("cur-amt");
            row.Add(CurrencyIcon(kind, size));
            row.Add(L(labelClasses, amount));
            return row;
        }

        public static VisualElement Qty(long n, string classes = null)
        {
            return Qty(BradaRio.GetCleanNumber(n), classes);
        }

        /// <summary>
        /// An empty or null classes value gives just "qty" without a trailing space.
        /// </summary>
        public static VisualElement Qty(string figure, string classes = null)
        {
            VisualElement qty = E(string.IsNullOrEmpty(classes) ? "qty" : "qty " + classes);
            qty.Add(L("qty-x", "x"));
            qty.Add(L("qty-n komik", figure));
            return qty;
        }

        /// <summary>
        /// Same parts as CurrencyAmount in reverse order: text first, then the icon.
        /// </summary>
        public static VisualElement CurrencySuffix(string text, string labelClasses, Currency kind, float size = 14f)
        {
            VisualElement row = E("cur-suf");
            row.Add(L(labelClasses, text));
            row.Add(CurrencyIcon(kind, size));
            return row;
        }

        public static void BindWallet(Label lbl, Func<long> getter, Func<long, string> format = null)
        {
            var wallet = new WalletBinding { getter = getter, lbl = lbl, format = format };
            // With no label or no getter, nothing is shown or subscribed.
            if (wallet.lbl == null || wallet.getter == null)
                return;
            if (wallet.format == null)
                wallet.format = v => BradaRio.GetCleanNumber(v);
            // A getter that throws shows 0 instead of breaking the binding.
            wallet.shown = SafeGet(wallet.getter);
            wallet.lbl.text = wallet.format(wallet.shown);
            wallet.anim = null;
            // Both static events reference this binding's handler and keep it alive until removed;
            // the handler is also hooked to the label's detach.
            Player.MoneyChanged += wallet.OnMoneyChanged;
            WalletsRefreshed += wallet.OnMoneyChanged;
            wallet.lbl.RegisterCallback<DetachFromPanelEvent>(wallet.OnDetach);
        }

        private static long SafeGet(Func<long> getter)
        {
            try
            {
                return getter();
            }
            catch
            {
                // Any exception from the getter is swallowed and read as 0.
                return 0L;
            }
        }

        public static Color Alpha(Color c, float a)
        {
            // Color is a struct, so only this copy changes; the caller's color keeps its alpha.
            c.a = a;
            return c;
        }

        public static VisualElement TextGlow(Label crisp, Color neon, float spread = 18f)
        {
            VisualElement wrap = E("text-glow");

            // Each ghost copies the text and classes the crisp label has at this moment; later
            // changes to the crisp label are not mirrored. Outline and shadow are cleared so only
            // the tinted fill spreads.
            Label Ghost(float alpha, float scale, bool inFlow)
            {
                var ghost = new Label(crisp.text);
                foreach (string cls in crisp.GetClasses())
                    ghost.AddToClassList(cls);
                if (!inFlow)
                    ghost.AddToClassList("text-glow-top");
                ghost.pickingMode = PickingMode.Ignore;
                ghost.style.color = new Color(neon.r, neon.g, neon.b, alpha);
                ghost.style.unityTextOutlineWidth = 0f;
                ghost.style.textShadow = new StyleTextShadow(default(TextShadow));
                if (scale != 1f)
                    ghost.style.scale = new StyleScale(new Scale(new Vector2(scale, scale)));
                wrap.Add(ghost);
                return ghost;
            }

            // The first ghost is fully transparent and stays in normal flow, so the wrapper takes
            // the text's size while the others overlay it.
            Ghost(0f, 1f, true);
            float spreadFactor = spread / 100f;
            for (int i = 1; i <= 8; i++)
            {
                float f = i / 8f;
                // With spread 18, the factor is 0.18. At i=1: f=0.125, alpha 0.2225, scale 1.0225.
                // At i=8: f=1, alpha 0.03, scale 1.18. Outer rings grow larger and fainter.
                Ghost(0.22f * (1f - f) + 0.03f, 1f + spreadFactor * f, false);
            }
            crisp.AddToClassList("text-glow-top");
            crisp.style.color = Color.Lerp(neon, Color.white, 0.75f);
            // Adding the crisp label moves it into the wrapper after all ghosts, so it draws on
            // top; its color is 75% of the way from neon to white.
            wrap.Add(crisp);
            return wrap;
        }

        public static VisualElement GradientText(Label crisp, Color top, Color bottom, int bands = 14)
        {
            // The middle color is the even mix of top and bottom.
            return GradientText(crisp, top, Color.Lerp(top, bottom, 0.5f), bottom, bands, 0f);
        }

        private sealed partial class OneLineState
        {
            /// <summary>
            /// One instance is created per label by OneLine and shared by its geometry, text,
            /// attach and detach callbacks.
            /// </summary>
            public Label t;
            public ClipState clip;
            public Action run;
            public Action tick;
            public float shift;
            public Color ink;
            public TextShadow shade;
            public StyleLength ownW;
            public StyleLength ownH;
            public StyleColor ownInk;
            public StyleTextShadow ownShade;
            public float parentW;
            public bool idleShowsLabel;
            public IVisualElementScheduledItem runner;
            public VisualElement watched;
        }

        private sealed partial class DeckMetaState
        {
            public Deck d;
            public VisualElement clansHost;
            public VisualElement row;
            public List<CardInDeck> cards;
            /// <summary>
            /// Set to the number of cards before their loads start, in DeckMeta.
            /// </summary>
            public int pending;
        }

        private sealed partial class CountdownState
        {
            public long endTimestamp;
            public int maxUnits;
            /// <summary>
            /// Both arrays hold four entries, indexed days, hours, minutes, seconds.
            /// </summary>
            public Label[] figs;
            public VisualElement[] cases;
        }

        private sealed partial class WalletBinding
        {
            public Label lbl;
            public Func<long> getter;
            public Func<long, string> format;
            /// <summary>
            /// Starts as the getter's value at bind time, or 0 if the getter threw, and is written
            /// to the label through format.
            /// </summary>
            public long shown;
            public IVisualElementScheduledItem anim;
        }
    }
}
