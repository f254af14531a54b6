/*
 * Builds UI Toolkit elements for player nameplates, ranked site rows and avatars that carry
 * animated frames and a certification seal. It also sizes 3D card slots and schedules scrolling
 * marquee labels so only one plays at a time. Avatar builders add the frame overlay first and then
 * raise badge children, so badges are painted above the frame. The static tables declared here are
 * shared by every caller of this partial class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI {
public static partial class UITK
{
    // ── Shared player/club nameplate ─────────
    // Order: Flag · CertBadge · Grade · Lv.{LevelNumber} · Club
    // No certification / unconfigured club / anonymous grade each omit just
    // their own element.

    public static VisualElement PlayerMeta(Player p, string classes = null,
                                           bool withCert = true, bool withLevel = true)
    {
        var meta = E("pi-meta");
        AddClasses(meta, classes);
        // A null player still gets the empty, styled container, so the caller can always add the
        // result.
        if (p == null) return meta;

        // The flag is always the first child, which is why the separator check below compares the
        // count with 1, not 0.
        meta.Add(Flag(p.Country));

        var cert = withCert ? CertBadge(p) : null;
        if (cert != null) meta.Add(cert);

        if (!string.IsNullOrEmpty(p.Grade)) meta.Add(L("pi-txt", p.Grade));

        if (withLevel)
        {
            // The dot goes before the level only when a cert or grade follows the flag. Flag-only
            // gives "flag Lv.N"; flag plus grade gives "flag grade · Lv.N".
            if (meta.childCount > 1) meta.Add(L("pi-sep", "·"));
            meta.Add(L("pi-txt", T._("Lv.{0}", BradaRio.ToDisplayedLevel(p.LevelNumber))));
        }

        if (p.Club != null && !string.IsNullOrEmpty(p.Club.Name))
        {
            // The club separator is unconditional because the flag (at least) always precedes it.
            meta.Add(L("pi-sep", "·"));
            meta.Add(L("pi-txt pi-club", p.Club.Name));
        }
        return meta;
    }

    // ── Site detail map — podium crown ───────────────────────
    // Fa solid crown (U+F521) over 1st/2nd/3rd; the per-tone modifier
    // classes tint it.
    static readonly string[] PodiumTones = { "gold", "silver", "bronze" };

    public static VisualElement PodiumCrown(int rank) {
        // Rank must be 1 to 3, since it indexes PodiumTones at rank - 1; rank 2 gives the
        // "rk-podium--silver" tint. SitePlayerRow checks this range before calling.
        var crown = L("fas rk-podium rk-podium--" + PodiumTones[rank - 1], "\uF521");
        // The crown ignores the pointer, so clicks reach the row underneath.
        crown.pickingMode = PickingMode.Ignore;
        crown.style.unityTextAlign = TextAnchor.UpperCenter;
        return crown;
    }

    // ── Site detail map — ranked player row ──────────────────
    //   [rank][avatar][crown][name][cert][spacer][club][score][emblem]
    // `league` = league emblem index
    public static VisualElement SitePlayerRow(int rank, Player p, string score, int league, bool me, System.Action onClick) {
        var row = E(me ? "spr me" : "spr");

        // A rank of 0 or less shows an en dash instead of a number.
        row.Add(L("spr-pos komik", rank > 0 ? rank.ToString() : "–"));

        var av = E("spr-av");
        av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        // The frame is applied only for a known player; a null player leaves a bare avatar box.
        if (p != null) { LoadRemote(p.PictureURL, av); ApplyAvatarFrame(av, p); }
        row.Add(av);

        if (rank >= 1 && rank <= 3) row.Add(PodiumCrown(rank));

        row.Add(L("spr-name komik", p != null ? p.Name : ""));
        var cert = (p != null) ? CertBadge(p) : null;
        if (cert != null) { cert.AddToClassList("spr-cert"); row.Add(cert); }

        row.Add(E("spr-sp"));   // pushes the club icon to the right group

        if (p != null && p.Club != null && !string.IsNullOrEmpty(p.Club.Name)) {
            var cl = E("spr-club");
            cl.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            LoadRemote(p.Club.GetPictureURL(), cl);
            cl.tooltip = p.Club.Name;
            row.Add(cl);
        }

        row.Add(L("spr-score", score));

        // Emblems are bundled named assets — no remote URL path.
        var em = E("spr-emblem");
        // Emblems load by index from Resources under "EFC/Leagues/". A league of 0 or less, or a
        // missing asset, leaves the element without an image.
        var emblem = league > 0 ? Resources.Load<Sprite>("EFC/Leagues/" + league) : null;
        if (emblem != null) em.style.backgroundImage = new StyleBackground(emblem);
        // The emblem box is added even when empty, so every row has the same child sequence.
        row.Add(em);

        if (onClick != null) OnClick(row, onClick);
        return row;
    }

    /// Resolves the player's avatar frame and adds its overlay to a visual
    /// element, then keeps the avatar's badges on top.
    public static void ApplyAvatarFrame(VisualElement avatar, Player p) {
        if (avatar == null) return;
        var frame = ResolveAvatarFrame(p);
        // "legend" only toggles a class: AvatarFrameOverlay has no sprites for that name and
        // returns null for it.
        avatar.EnableInClassList("av-legend", frame == "legend");
        var ov = AvatarFrameOverlay(frame);
        if (ov != null) avatar.Add(ov);
        // This must run after the overlay is added, because the newly added frame would otherwise
        // sit above existing badges.
        RaiseAvatarBadges(avatar);
    }

    // ── Profile certification badge ─────────────────────────────────────────
    /// The verified-account seal overlaid on the avatar (`.av-cert` in UITK.uss).
    /// An existing seal is reused: refreshes replace its sprite instead of
    /// adding duplicate children, and hide it when the player has no
    /// certification.
    public static VisualElement SetAvatarCert(VisualElement avatar, Player p) {
        if (avatar == null) return null;
        // Looks up any existing seal by class, so repeated calls update one element.
        VisualElement seal = avatar.Q(null, "av-cert");
        var sprite = p != null ? CertificationSprite(p.CertificationLevel) : null;
        if (sprite == null) {
            if (seal != null) seal.style.display = DisplayStyle.None;
            // May return null when there is no sprite and no seal was ever created.
            return seal;
        }
        if (seal == null) {
            seal = E("av-badge av-cert");
            seal.pickingMode = PickingMode.Ignore;
            avatar.Add(seal);
        }
        seal.style.backgroundImage = new StyleBackground(sprite);
        seal.style.display = DisplayStyle.Flex;
        // Called after the seal is shown, so a seal that already existed under a later-added frame
        // comes back on top.
        RaiseAvatarBadges(avatar);
        return seal;
    }

    /// Keeps every badge inside an avatar above its sibling frame so badges
    /// stay visible instead of being painted over.
    public static void RaiseAvatarBadges(VisualElement avatar) {
        // Query finds badges at any depth, but only direct children are reordered. BringToFront
        // moves an element among its own siblings.
        avatar?.Query(null, "av-badge")
            .ForEach(b => { if (b.parent == avatar) b.BringToFront(); });
    }

    /// The avatar square — remote `PictureURL` with the player's frame
    /// overlaid on it.
    public static VisualElement Avatar(Player p, string sizeClass = null, bool priority = false) {
        var av = E("av");
        AddClasses(av, sizeClass);
        av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        if (p != null) LoadRemote(p.PictureURL, av, null, priority);
        // Runs even when p is null. The resolved frame is then null, which removes "av-legend" and
        // adds no overlay.
        ApplyAvatarFrame(av, p);
        return av;
    }

    /// Overlay layer for the player's avatar frame — plays the matching
    /// CommonAssetsMng border animation over the avatar. Returns null when the
    /// player carries no frame or its frame sprites are absent.
    public static VisualElement AvatarFrameOverlay(Player p) =>
        AvatarFrameOverlay(ResolveAvatarFrame(p));

    /// Player's avatar frame → normalized frame name; "best" resolves to the
    /// player's own grade. "" when the player carries no frame.
    public static string ResolveAvatarFrame(Player p) {
        if (p == null) return null;
        var f = (p.AvatarFrame ?? "").ToLowerInvariant();
        // Both values are lowercased, so "Best" with grade "Immortal" resolves to "immortal". A
        // null player returns null, not "".
        return f == "best" ? ((p.Grade ?? "").ToLowerInvariant()) : f;
    }

    public static VisualElement AvatarFrameOverlay(string frameName) {
        var cam = CommonAssetsMng.Instance;
        var f = (frameName ?? "").ToLowerInvariant();
        // Name lookup is case-insensitive. Five names share the overnite sprite set, and any
        // unlisted name, or a missing CommonAssetsMng instance, yields no animation.
        Sprite[] anim = cam == null ? null
            : f == "divinity" ? cam.divinityBorderSprites
            : f == "eternal" ? cam.eternalBorderSprites
            : f == "supreme" ? cam.supremeBorderSprites
            : f == "absolute" ? cam.absoluteBorderSprites
            : f == "ultimate" ? cam.ultimateBorderSprites
            : (f == "overlord" || f == "transcendent" || f == "transcendant" || f == "cosmic" || f == "infinite") ? cam.overniteBorderSprites
            : f == "immortal" ? cam.immortalBorderSprites
            : f == "lvl1000" ? cam.lvl1000BorderSprites
            : null;
        if (anim == null || anim.Length == 0) return null;
        var frame = E("av-frame");
        frame.pickingMode = PickingMode.Ignore;
        // The first sprite is shown at once, so the frame is visible before the first scheduled
        // tick.
        frame.style.backgroundImage = new StyleBackground(anim[0]);
        int i = 0; IVisualElementScheduledItem tick = null;
        // The closure keeps its own index. The first tick shows anim[0] again and then advances,
        // so a 10-sprite set loops once per second at the 100 ms interval.
        tick = frame.schedule.Execute(() => {
            frame.style.backgroundImage = new StyleBackground(anim[i]);
            i = (i + 1) % anim.Length;
        }).Every(100);
        // The animation pauses while the frame is off a panel and resumes on re-attach, so a
        // detached avatar does not keep swapping its background.
        frame.RegisterCallback<DetachFromPanelEvent>(_ => tick?.Pause());
        frame.RegisterCallback<AttachToPanelEvent>(_ => tick?.Resume());
        return frame;
    }

    static readonly float[] TextSizeFactors = { 0.9f, 1f, 1.15f };
    static readonly Vector2 AppMinCanvas = new Vector2(578f, 600f);
    static readonly Dictionary<PanelSettings, Vector2> panelMinCanvas
        = new Dictionary<PanelSettings, Vector2>();
    /// <summary>
    /// ConditionalWeakTable holds its keys weakly, so entries disappear with their elements and no
    /// explicit cleanup is needed.
    /// </summary>
    static readonly ConditionalWeakTable<VisualElement, RadiusClamp> _radii
        = new ConditionalWeakTable<VisualElement, RadiusClamp>();
    static readonly string[] PickerSmileys = { "🙂", "😆", "😄", "😉", "😛", "😎", "👍", "😍", "😊", "😮", "😢", "😡" };
    static readonly Dictionary<int, Sprite> _creditOfferSprites = new Dictionary<int, Sprite>();
    static readonly int[] CreditOfferTiers = { 3340, 1620, 630, 305, 215, 25 };
    public static readonly Color GlowPurple = new Color(0.4862745f, 0.35686275f, 1f);
    public static readonly Color GlowGold   = new Color(1f, 0.76862746f, 0f);

    /// Action-button content plate.
    public static readonly Color Plate = new Color32(22, 24, 27, 255);
    public static bool CtaSweepEnabled = true;
    public static bool CtaNameShadow = true;

    static readonly ConditionalWeakTable<VisualElement, string> navKeys
        = new ConditionalWeakTable<VisualElement, string>();
    static readonly Dictionary<string, Texture2D> _gradCache = new Dictionary<string, Texture2D>();
    static readonly Dictionary<Sprite, Texture2D> _grayCache = new Dictionary<Sprite, Texture2D>();
    static readonly Dictionary<string, Texture2D> greyClanArt = new Dictionary<string, Texture2D>();
    static readonly Regex _spriteRx
        = new Regex("<sprite[^>]*name=\"?([a-zA-Z0-9_]+)\"?[^>]*>", RegexOptions.IgnoreCase);
    /// <summary>
    /// Group 1 is "/" for a closing tag and empty for an opening one; group 2 is the tag name.
    /// </summary>
    static readonly Regex _rtTagRx = new Regex("<(/?)([a-zA-Z]+)[^>]*>");
    static readonly HashSet<ScrollView> _lockedX = new HashSet<ScrollView>();
    static readonly ConditionalWeakTable<ScrollView, System.Action> _dragScrollStop
        = new ConditionalWeakTable<ScrollView, System.Action>();
    static readonly ConditionalWeakTable<VisualElement, int[]> _closeVer
        = new ConditionalWeakTable<VisualElement, int[]>();
    /// <summary>
    /// Values are nodes of _cardArtLru, so a cached entry can be found and moved within the list in
    /// constant time.
    /// </summary>
    static readonly Dictionary<string, LinkedListNode<KeyValuePair<string, Sprite>>> _cardArtCache
        = new Dictionary<string, LinkedListNode<KeyValuePair<string, Sprite>>>();
    static readonly LinkedList<KeyValuePair<string, Sprite>> _cardArtLru
        = new LinkedList<KeyValuePair<string, Sprite>>();
    static readonly Dictionary<string, Sprite> _flags = new Dictionary<string, Sprite>();
    static readonly Dictionary<int, Sprite> _certs = new Dictionary<int, Sprite>();

    // ── 3D card slot geometry ───────────────────────────────────────────────
    public static class Card3D
    {
        /// <summary>
        /// Width divided by height of a card, as used by SlotWidth and DriveCellHeight.
        /// </summary>
        public const float ASPECT = 0.71259594f;
        /// <summary>
        /// Card art width in world units at scale 1, which ScaleFor converts to pixels.
        /// </summary>
        public const float ART_WIDTH = 252.12f;
        const float PEDESTAL_HEIGHT = 0.934f;

        /// Content width a card can take inside the cell, limited by the
        /// cell's height at the card aspect.
        public static float SlotWidth(VisualElement cell) {
            var bounds = cell.worldBound;
            var rs = cell.resolvedStyle;
            float padX = rs.paddingLeft + rs.paddingRight + rs.borderLeftWidth + rs.borderRightWidth;
            float padY = rs.paddingTop + rs.paddingBottom + rs.borderTopWidth + rs.borderBottomWidth;
            // Padding can still be NaN before layout resolves, so it is treated as 0.
            float width = bounds.width - (float.IsNaN(padX) ? 0f : padX);
            float height = bounds.height - (float.IsNaN(padY) ? 0f : padY);
            // The card takes the full width unless the height limits it. A 400×300 content box
            // gives 300 × 0.7126 ≈ 213.8, which is narrower, so 213.8 is returned. Height 0 falls
            // back to width.
            return height > 0f && height * ASPECT < width ? height * ASPECT : width;
        }

        /// World scale that makes the card art fill `slotWidth` panel pixels
        /// under an orthographic camera. 0 when it can't be computed.
        public static float ScaleFor(Camera cam, Rect paneRect, float slotWidth) {
            if (cam == null || paneRect.height <= 1f || slotWidth <= 0f) return 0f;
            // An orthographic camera spans 2 × orthographicSize units vertically. A 1000-pixel
            // pane with size 5 gives 100 px per unit.
            float pixelsPerUnit = paneRect.height / (2f * cam.orthographicSize);
            if (pixelsPerUnit <= 0.0001f) return 0f;
            // With 100 px per unit and a 300 px slot, the scale is 300 / (252.12 × 100) ≈ 0.0119.
            return slotWidth / (ART_WIDTH * pixelsPerUnit);
        }

        /// Keeps the cell's height at the card aspect of its width
        /// (shortened for pedestal cells).
        public static void DriveCellHeight(VisualElement cell) {
            cell.RegisterCallback<GeometryChangedEvent>(_ => {
                float width = cell.resolvedStyle.width;
                if (float.IsNaN(width) || width <= 1f) return;
                var rs = cell.resolvedStyle;
                float padX = rs.paddingLeft + rs.paddingRight + rs.borderLeftWidth + rs.borderRightWidth;
                float padY = rs.paddingTop + rs.paddingBottom + rs.borderTopWidth + rs.borderBottomWidth;
                if (float.IsNaN(padX) || float.IsNaN(padY)) { padX = 0f; padY = 0f; }
                // A 200 px content width with no padding gives 200 / 0.7126 ≈ 280.7; a pedestal
                // cell then scales this by 0.934 to about 262.1.
                float height = (width - padX) / ASPECT + padY;
                if (cell.ClassListContains("cc-sc--ped")) height *= PEDESTAL_HEIGHT;
                // Setting the height raises another GeometryChangedEvent; skipping near-equal
                // values ends that cycle.
                if (Mathf.Abs(cell.resolvedStyle.height - height) < 0.5f) return;
                cell.style.height = height;
            });
        }
    }

    sealed class RadiusClamp
    {
        public float[] Own;
        public float[] Set;
    }

    // ── Marquee conductor — one scrolling label at a time ───────────────────
    static class MarqueeConductor
    {
        /// <summary>
        /// A label plays for 10 seconds and first becomes eligible 3 s after Add. Each start pushes
        /// its next turn 60 s out, and 0.8 to 2.5 s of rest separate turns.
        /// </summary>
        const float Period = 10f;
        const float FirstTurn = 3f;
        const float Cooldown = 60f;
        const float RestMin = 0.8f;
        const float RestMax = 2.5f;

        static Runner active;
        static Runner last;
        static float t0;
        static float restUntil;
        static float idleUntil;
        static readonly List<Runner> runners = new List<Runner>();
        static int lastFrame = -1;
        static readonly List<Runner> pool = new List<Runner>();

        public sealed class Runner
        {
            public VisualElement Host;
            public System.Action<bool> SetPlaying;
            public System.Action<float> SetProgress;
            /// <summary>
            /// Earliest realtime at which this runner may be picked again.
            /// </summary>
            public float NextTurn;
        }

        public static void Add(Runner r) {
            // Duplicate registration is ignored, so a runner never appears twice in the pick pool.
            if (runners.Contains(r)) return;
            r.NextTurn = Time.realtimeSinceStartup + FirstTurn;
            runners.Add(r);
            // Pulls idleUntil earlier, so a sleeping conductor wakes in time for the new runner's
            // first turn.
            if (r.NextTurn < idleUntil) idleUntil = r.NextTurn;
        }

        public static void Remove(Runner r) {
            runners.Remove(r);
            if (active == r) {
                active = null;
                // Removing the playing runner starts a minimum rest before another label begins.
                restUntil = Time.realtimeSinceStartup + RestMin;
            }
            if (last == r) last = null;
        }

        static bool Visible(Runner r) {
            var host = r.Host;
            if (host.panel == null
                || host.resolvedStyle.display == DisplayStyle.None
                || host.resolvedStyle.visibility == Visibility.Hidden)
                return false;
            var bounds = host.worldBound;
            // Hosts narrower than 1 px, or lying fully outside the panel root's bounds, count as
            // hidden.
            return bounds.width > 1f && host.panel.visualTree.worldBound.Overlaps(bounds);
        }

        public static void Tick() {
            // Tick may be called by many labels per frame; only the first call in a frame does
            // work.
            if (Time.frameCount == lastFrame) return;
            lastFrame = Time.frameCount;
            float now = Time.realtimeSinceStartup;

            if (active != null) {
                float progress = (now - t0) / Period;
                // The active label keeps playing until its period ends or it stops being visible.
                if (progress < 1f && Visible(active)) {
                    active.SetProgress(progress);
                    return;
                }
                // Progress is reset before playing is turned off, so the label ends back at its
                // start position.
                active.SetProgress(0f);
                active.SetPlaying(false);
                last = active;
                active = null;
                restUntil = now + UnityEngine.Random.Range(RestMin, RestMax);
            }

            if (now < restUntil || now < idleUntil) return;

            pool.Clear();
            bool anyDue = false;
            float nextDue = float.MaxValue;
            for (int i = 0; i < runners.Count; i++) {
                var r = runners[i];
                if (now < r.NextTurn) {
                    if (r.NextTurn < nextDue) nextDue = r.NextTurn;
                } else {
                    anyDue = true;
                    // The previous runner is excluded here, so turns pass between labels.
                    if (r != last && Visible(r)) pool.Add(r);
                }
            }
            // The previous runner may play again only when no other due runner is visible.
            if (pool.Count == 0 && last != null && now >= last.NextTurn && Visible(last))
                pool.Add(last);
            if (pool.Count == 0) {
                // When nothing is due, the conductor sleeps until the earliest NextTurn.
                // Due-but-hidden runners leave idleUntil unchanged, so the scan repeats next
                // frame. With no runners, nextDue stays float.MaxValue until Add lowers it.
                if (!anyDue) idleUntil = nextDue;
                return;
            }

            active = pool[UnityEngine.Random.Range(0, pool.Count)];
            // The cooldown counts from the start, so the label's next turn comes 50 s after a full
            // 10 s play ends.
            active.NextTurn = now + Cooldown;
            t0 = now;
            active.SetPlaying(true);
        }
    }
}

}
