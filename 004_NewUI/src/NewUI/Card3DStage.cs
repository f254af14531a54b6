/*
 * Renders 3D card prefabs over a UI Toolkit layout. A root object under the owner holds an
 * orthographic camera that sees only the "Collection" layer and draws into a render texture, which
 * a stretch-to-fill Image shows. Callers place that image with EnsureLayer, register cells with
 * Add (stage-created cards) or Attach (caller-owned handlers), then call StartTick, which runs
 * Position and a repaint on every scheduler update. Position sizes the texture to the layer's
 * pixel size, maps each cell's centre to a viewport point and moves, scales and rotates the card
 * there, laying out optional pedestal images in sibling layers and optional slab framing.
 * WindowInto shows a padded, cell-sized crop of the same texture inside another element, and
 * Clear, ReleaseRT and Release tear the stage down in increasing depth.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    public class Card3DStage
    {
        /// <summary>
        /// When true, Position takes the card scale from UITK.Card3D.ScaleFor on the cell's slot
        /// width; otherwise it uses CardScale times the cell width in world units.
        /// </summary>
        public bool SizeFromSlot;
        /// <summary>
        /// Turns on the IleSlab frame for cards whose state IleSlab.IsIle accepts.
        /// </summary>
        public bool SlabIle;
        /// <summary>
        /// When true, the card keeps its scale and the cell's margins grow to make room for the
        /// slab; when false, the card shrinks so the card and slab together fit the cell.
        /// </summary>
        public bool SlabAroundCard;

        private readonly MonoBehaviour owner;
        private readonly GameObject prefab;
        private readonly float isoOffset;
        private readonly string label;

        /// <summary>
        /// Created lazily by EnsureStage; root is the parent of the camera and of every card
        /// instance.
        /// </summary>
        private Transform root;
        private Camera cam;
        /// <summary>
        /// Created only inside EnsureRtSize, which Position calls, so it stays null until the first
        /// tick that has a laid-out layer.
        /// </summary>
        private RenderTexture rt;
        private Image rtImage;
        private VisualElement windowClip;
        private Image windowImage;
        /// <summary>
        /// Scheduler handles from StartTick; each StartTick call pauses and replaces them, and
        /// Clear drops them.
        /// </summary>
        private IVisualElementScheduledItem tick;
        private IVisualElementScheduledItem repaintTick;

        /// <summary>
        /// Distance from the camera to the cards in world units, passed as the viewport z; each
        /// card's DepthBias is subtracted from it.
        /// </summary>
        public float WorldDist = 10.19f;
        /// <summary>
        /// Scale per world unit of cell width: a 100-point cell with unit 0.01177 gives 0.00354 ×
        /// 1.177 ≈ 0.00417.
        /// </summary>
        public float CardScale = 0.00354f;
        public Vector3 CardEuler = new Vector3(90f, 0f, 0f);
        /// <summary>
        /// Re-applied to the camera on every Position, so a change takes effect on the next tick.
        /// </summary>
        public float OrthoSize = 5.885f;

        /// <summary>
        /// One registered cell and the card shown over it, plus per-card render state kept across
        /// ticks.
        /// </summary>
        private class Entry
        {
            public VisualElement Cell;
            public global::CollectionCardHandlerPrefab Handler;
            public bool Gray;
            /// <summary>
            /// Grayscale is applied once, on the first tick where SpawnedCard exists; this flag
            /// stops it being applied again.
            /// </summary>
            public bool GrayApplied;
            /// <summary>
            /// True only for cards created by Add; Remove and Clear destroy these, while attached
            /// handlers are left alive.
            /// </summary>
            public bool Owned;
            public float DepthBias;
            /// <summary>
            /// Margins last written by ReserveSlabRoom, kept so that changes under one point skip
            /// the style writes.
            /// </summary>
            public float SlabTop;
            public float SlabSide;
            public VisualElement PedestalBack;
            public VisualElement PedestalFront;
        }
        /// <summary>
        /// Registered cards in insertion order; Position walks this list on every tick.
        /// </summary>
        private readonly System.Collections.Generic.List<Entry> cards = new System.Collections.Generic.List<Entry>();

        public Card3DStage(MonoBehaviour owner, GameObject prefab, float isoOffset, string label)
        {
            this.owner = owner;
            this.prefab = prefab;
            this.isoOffset = isoOffset;
            this.label = label;
        }

        /// <summary>
        /// Add does nothing until both prefab and owner are set.
        /// </summary>
        public bool Available => prefab != null && owner != null;

        public Image Layer => rtImage;

        private void EnsureStage()
        {
            if (root == null)
            {
                // Root sits under the owner's transform, so it is destroyed together with the
                // owner.
                var go = new GameObject(label + "3D");
                go.transform.SetParent(owner.transform, false);
                root = go.transform;
            }
            if (cam == null)
            {
                var camGo = new GameObject(label + "Cam3D");
                camGo.transform.SetParent(root, false);
                // After the 90° X rotation the camera looks along root-local −Y; it is offset by
                // isoOffset on X and Y.
                camGo.transform.localPosition = new Vector3(isoOffset, isoOffset, 0f);
                camGo.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                cam = camGo.AddComponent<Camera>();
                cam.clearFlags = CameraClearFlags.SolidColor;
                // The clear colour is transparent, so only the cards cover the UI behind the
                // image.
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                // Only objects on the Collection layer are drawn, so card instances appear only if
                // they are on that layer.
                cam.cullingMask = 1 << LayerMask.NameToLayer("Collection");
                cam.orthographic = true;
                cam.orthographicSize = OrthoSize;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 200f;
            }
            // The camera stays disabled until EnsureRtSize has created a texture.
            cam.enabled = rt != null;
        }

        private void EnsureRtSize(int w, int h)
        {
            // Each axis is clamped to 256–4096 on its own: a 300×100-point layer at 2 pixels per
            // point asks for 600×200 and gets 600×256.
            w = Mathf.Clamp(w, 256, 4096);
            h = Mathf.Clamp(h, 256, 4096);
            // An unchanged size means no reallocation, so per-tick calls cost little once the
            // layout is stable.
            if (rt != null && rt.width == w && rt.height == h) return;
            if (rt != null)
            {
                // The camera lets go of the old texture before that texture is released and
                // destroyed.
                if (cam != null) cam.targetTexture = null;
                rt.Release();
                Object.Destroy(rt);
            }
            // The new texture comes from UITK.StageRT; it is given to the camera through
            // UITK.AimStage and to the layer image directly.
            rt = UITK.StageRT(w, h);
            rt.Create();
            if (cam != null) UITK.AimStage(cam, rt);
            if (rtImage != null) rtImage.image = rt;
        }

        /// <summary>
        /// Creates the card image once and moves it into host at insertIndex (clamped to the child
        /// count) only when its parent differs, so repeated calls keep its place; it also shows
        /// again an image that Clear hid.
        /// </summary>
        public void EnsureLayer(VisualElement host, int insertIndex, string ussClass)
        {
            EnsureStage();
            if (rtImage == null)
            {
                rtImage = new Image { scaleMode = ScaleMode.StretchToFill };
                rtImage.AddToClassList(ussClass);
                // Picking is ignored so that pointer events reach the cells underneath.
                rtImage.pickingMode = PickingMode.Ignore;
            }
            if (rtImage.parent != host)
            {
                rtImage.RemoveFromHierarchy();
                host.Insert(Mathf.Clamp(insertIndex, 0, host.childCount), rtImage);
            }
            rtImage.style.display = DisplayStyle.Flex;
            if (rt != null) rtImage.image = rt;
        }

        /// <summary>
        /// Instantiates a card under root, sets it up before SetCard and registers it as owned;
        /// ignoreOwnership is passed to SetCard, and asPrize suppresses the price tag. An existing
        /// entry for the same cell is not replaced, and Find returns the earliest one.
        /// </summary>
        public void Add(VisualElement cell, global::CardInCollection card, bool gray = false, bool ignoreOwnership = false, bool showBoost = false, bool asPrize = false)
        {
            if (!Available || cell == null) return;
            EnsureStage();
            var go = Object.Instantiate(prefab, root, false);
            var handler = go.GetComponent<global::CollectionCardHandlerPrefab>();
            handler.SuppressInDeckEffect = true;
            handler.SuppressPriceTag = asPrize;
            handler.SetCard(card, ignoreOwnership);
            if (!showBoost)
            {
                // Inactive children are searched too, so every object named Sprite-CurrentBoost is
                // switched off whether or not it is active yet.
                foreach (var t in go.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Sprite-CurrentBoost") t.gameObject.SetActive(false);
            }
            cards.Add(new Entry { Cell = cell, Handler = handler, Gray = gray, Owned = true });
        }

        /// <summary>
        /// Registers a caller-owned handler and reparents it under root so the stage camera draws
        /// it; any entry for the same cell is dropped first, without destroying its handler or
        /// removing its pedestal.
        /// </summary>
        public void Attach(VisualElement cell, global::CollectionCardHandlerPrefab handler)
        {
            if (cell == null || handler == null) return;
            EnsureStage();
            if (handler.transform.parent != root) handler.transform.SetParent(root, false);
            var existing = Find(cell);
            if (existing != null) cards.Remove(existing);
            cards.Add(new Entry { Cell = cell, Handler = handler });
        }

        /// <summary>
        /// Unregisters a cell without destroying its handler; with returnTo the handler moves
        /// there, otherwise it stays under root.
        /// </summary>
        public void Detach(VisualElement cell, Transform returnTo = null)
        {
            var e = Find(cell);
            if (e == null) return;
            if (returnTo != null && e.Handler != null) e.Handler.transform.SetParent(returnTo, false);
            DropPedestal(e);
            cards.Remove(e);
        }

        /// <summary>
        /// Unregisters a cell and destroys its card only if Add created it.
        /// </summary>
        public void Remove(VisualElement cell)
        {
            var e = Find(cell);
            if (e == null) return;
            if (e.Owned && e.Handler != null) Object.Destroy(e.Handler.gameObject);
            DropPedestal(e);
            cards.Remove(e);
        }

        private Entry Find(VisualElement cell)
        {
            foreach (var c in cards) if (c.Cell == cell) return c;
            return null;
        }

        /// <summary>
        /// Creates both pedestal pieces once per entry, hidden until PlacePedestal shows them; if
        /// either texture is missing from Resources, no pedestal is added.
        /// </summary>
        public void AddPedestal(VisualElement cell)
        {
            var e = Find(cell);
            if (e == null || e.PedestalBack != null) return;
            var back = Resources.Load<Texture2D>("UITK/ShowcasePedestal");
            var front = Resources.Load<Texture2D>("UITK/ShowcasePedestalFront");
            if (back == null || front == null) return;
            e.PedestalBack = PedestalPiece(back);
            e.PedestalFront = PedestalPiece(front);
        }

        private static VisualElement PedestalPiece(Texture2D tex)
        {
            return new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    position = UnityEngine.UIElements.Position.Absolute,
                    backgroundImage = new StyleBackground(tex),
                    unityBackgroundScaleMode = ScaleMode.StretchToFill,
                    display = DisplayStyle.None
                }
            };
        }

        private static void DropPedestal(Entry e)
        {
            e.PedestalBack?.RemoveFromHierarchy();
            e.PedestalFront?.RemoveFromHierarchy();
            e.PedestalBack = e.PedestalFront = null;
        }

        // pedestal back right under the card layer, pedestal front right over it
        private VisualElement pedestalUnder;
        private VisualElement pedestalOver;

        /// <summary>
        /// Keeps pedestalUnder at the index just before rtImage and pedestalOver just after it, in
        /// the same parent. Each index is read after RemoveFromHierarchy, so moving a layer that
        /// sat earlier in the list does not skew the insert position. Does nothing while the card
        /// image has no parent.
        /// </summary>
        private void EnsurePedestalLayers()
        {
            var p = rtImage.parent;
            if (p == null) return;
            if (pedestalUnder == null)
            {
                pedestalUnder = PedestalLayer();
                pedestalOver = PedestalLayer();
            }
            if (pedestalUnder.parent != p || p.IndexOf(pedestalUnder) != p.IndexOf(rtImage) - 1)
            {
                pedestalUnder.RemoveFromHierarchy();
                p.Insert(p.IndexOf(rtImage), pedestalUnder);
            }
            if (pedestalOver.parent != p || p.IndexOf(pedestalOver) != p.IndexOf(rtImage) + 1)
            {
                pedestalOver.RemoveFromHierarchy();
                p.Insert(p.IndexOf(rtImage) + 1, pedestalOver);
            }
        }

        /// <summary>
        /// Fills its parent absolutely, so its children are positioned in the parent's space.
        /// </summary>
        private static VisualElement PedestalLayer()
        {
            return new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                style = { position = UnityEngine.UIElements.Position.Absolute, left = 0f, top = 0f, right = 0f, bottom = 0f }
            };
        }

        /// <summary>
        /// Height-to-width ratio of the back piece (backH = backW × ratio).
        /// </summary>
        private const float PEDESTAL_RATIO = 0.20117188f;
        /// <summary>
        /// Fraction of the pedestal height, measured from its top, where the card's bottom rests.
        /// </summary>
        private const float PEDESTAL_FOOT = 0.6f;
        /// <summary>
        /// The front piece starts 56.3% of the way down the back piece; with its height factor of
        /// 0.43689322 it ends flush with the back's bottom, since 0.5631068 + 0.43689322 = 1.
        /// </summary>
        private const float PEDESTAL_FRONT_TOP = 0.5631068f;
        /// <summary>
        /// Card width as a fraction of the pedestal foot width.
        /// </summary>
        private const float PEDESTAL_CARD_WIDTH = 0.88f;

        /// <summary>
        /// Card width in world units at scale 1; the card's world width is CARD_WORLD_WIDTH ×
        /// scale. CARD_ASPECT is width divided by height.
        /// </summary>
        private const float CARD_WORLD_WIDTH = 252.12f;
        private const float CARD_ASPECT = 0.71259594f;
        /// <summary>
        /// Slab size relative to the card's width and height; SLAB_DEPTH is the slab's thickness
        /// relative to the card's width.
        /// </summary>
        private const float SLAB_WIDTH_RATIO = 1.2683098f;
        private const float SLAB_HEIGHT_RATIO = 1.3855475f;
        private const float SLAB_DEPTH = 0.17605634f;

        /// <summary>
        /// Attaches the pedestal pieces to their layers on first use and shows or hides them along
        /// with the card. Positions are moved from panel space into pedestalUnder's space by
        /// subtracting its worldBound origin; pedestalOver fills the same parent, so it shares that
        /// space. For a 100-wide cell the inset is 2, the back is 96 × 19.31, and the front is 96 ×
        /// 8.44 starting 10.87 down.
        /// </summary>
        private void PlacePedestal(Entry e, Rect c, bool visible)
        {
            if (e.PedestalBack == null) return;
            if (e.PedestalBack.parent != pedestalUnder) pedestalUnder.Add(e.PedestalBack);
            if (e.PedestalFront.parent != pedestalOver) pedestalOver.Add(e.PedestalFront);
            var display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            e.PedestalBack.style.display = display;
            e.PedestalFront.style.display = display;
            if (!visible) return;
            var plane = pedestalUnder.worldBound;
            float inset = c.width * 0.02f;
            float backW = c.width - 2f * inset;
            float backH = backW * PEDESTAL_RATIO;
            float x = c.x + inset - plane.x;
            // feet along the cell's bottom edge
            float y = c.yMax - inset - backH - plane.y;
            BoxAt(e.PedestalBack, x, y, backW, backH);
            BoxAt(e.PedestalFront, x, y + backH * PEDESTAL_FRONT_TOP, backW, backH * 0.43689322f);
        }

        private static void BoxAt(VisualElement v, float x, float y, float w, float h)
        {
            v.style.left = x;
            v.style.top = y;
            v.style.width = w;
            v.style.height = h;
        }

        /// <summary>
        /// Gives the bias to the matching cell and resets every other card to 0; a null cell clears
        /// them all. A positive bias shortens that card's viewport distance from the camera.
        /// </summary>
        public void SetDepthBias(VisualElement cell, float bias)
        {
            foreach (var e in cards) e.DepthBias = (cell != null && e.Cell == cell) ? bias : 0f;
        }

        /// <summary>
        /// Needs at least one card and the layer image; otherwise nothing is scheduled. Earlier
        /// schedules are paused first, so repeated calls never stack. Position runs on tickHost's
        /// scheduler each update, and the second item marks the card image dirty each update so the
        /// panel redraws it as the camera changes the texture.
        /// </summary>
        public void StartTick(VisualElement tickHost)
        {
            if (cards.Count == 0 || rtImage == null || tickHost == null) return;
            tick?.Pause();
            tick = tickHost.schedule.Execute((System.Action)Position).Every(0);
            repaintTick?.Pause();
            repaintTick = rtImage.schedule.Execute((System.Action)(() =>
            {
                if (cards.Count > 0) rtImage.MarkDirtyRepaint();
            })).Every(0);
        }

        /// <summary>
        /// The same 2% inset that PlacePedestal uses, so the card's foot lines up with the drawn
        /// pedestal.
        /// </summary>
        private const float PEDESTAL_INSET = 0.02f;

        /// <summary>
        /// Per-tick sync from the UI layout to the 3D cards. With no cards it disables the camera
        /// and hides the image; otherwise it resizes the texture, then for each card maps the
        /// cell's centre to a viewport point, picks a scale, applies the pedestal or slab
        /// adjustments and writes the transform.
        /// </summary>
        public void Position()
        {
            if (cam == null || rtImage == null || rtImage.panel == null) return;
            if (cards.Count == 0)
            {
                if (cam.enabled) cam.enabled = false;
                if (rtImage.resolvedStyle.visibility != Visibility.Hidden)
                    rtImage.style.visibility = Visibility.Hidden;
                return;
            }
            var layer = rtImage.worldBound;
            // Skips frames in which layout has not yet produced a real size.
            if (layer.width <= 1f || layer.height <= 1f) return;
            float ppp = rtImage.panel.scaledPixelsPerPoint;
            EnsureRtSize(Mathf.CeilToInt(layer.width * ppp), Mathf.CeilToInt(layer.height * ppp));
            cam.enabled = cards.Count > 0;
            var vis = cards.Count > 0 ? Visibility.Visible : Visibility.Hidden;
            if (rtImage.resolvedStyle.visibility != vis) rtImage.style.visibility = vis;
            cam.aspect = layer.width / layer.height;
            cam.orthographicSize = OrthoSize;
            // World units per UI point: the orthographic view is 2 × OrthoSize tall across
            // layer.height points, e.g. 11.77 / 1000 = 0.01177.
            float unit = 2f * OrthoSize / layer.height;
            bool anyPedestal = false;
            // Pedestal layers are created only when at least one card has a pedestal.
            foreach (var e in cards) anyPedestal |= e.PedestalBack != null;
            if (anyPedestal) EnsurePedestalLayers();
            foreach (var e in cards)
            {
                var cell = e.Cell;
                var handler = e.Handler;
                if (handler == null || cell == null) continue;
                // SpawnedCard can be null on early ticks, so grayscale is retried on each tick
                // until it is applied.
                if (e.Gray && !e.GrayApplied && handler.SpawnedCard != null)
                {
                    handler.SpawnedCard.SetGrayscaleEffect(true);
                    e.GrayApplied = true;
                }
                var c = cell.worldBound;
                // Cells with no width yet are skipped, and their card stays where it was.
                if (c.width <= 0f) continue;
                // Cell centre as a fraction of the layer: a cell at x 450 with width 100, in a
                // layer at x 0 with width 1000, gives cu 0.5.
                float cu = (c.x + c.width * 0.5f - layer.x) / layer.width;
                float cv = (c.y + c.height * 0.5f - layer.y) / layer.height;
                // per-axis culling — only the card's centre needs to be on (or near) the texture
                if (cu < -0.4f || cu > 1.4f || cv < -0.4f || cv > 1.4f)
                {
                    // A culled card keeps its entry and is reactivated once its centre comes back
                    // within 40% of the layer's size beyond an edge.
                    handler.gameObject.SetActive(false);
                    PlacePedestal(e, c, false);
                    continue;
                }
                handler.gameObject.SetActive(true);
                // Viewport y grows upward while UI y grows downward, hence 1 − cv; z is the
                // distance from the camera.
                var vp = new Vector3(cu, 1f - cv, WorldDist - e.DepthBias);
                var world = cam.ViewportToWorldPoint(vp);
                // With CardScale 0.00354, a 100-point cell and unit 0.01177, s ≈ 0.00417.
                float s = SizeFromSlot ? UITK.Card3D.ScaleFor(cam, layer, UITK.Card3D.SlotWidth(cell)) : CardScale * (c.width * unit);
                if (e.PedestalBack != null && s > 0f)
                {
                    // card sized to the pedestal's width and standing on its top surface
                    float footW = c.width * 0.96f;
                    // The s factors cancel, leaving s = 0.88 × footW × unit / 252.12, so the
                    // card's world width is 88% of the foot. For a 100-point cell: footW is 96,
                    // and the card is 84.48 points wide and 118.55 tall.
                    s *= PEDESTAL_CARD_WIDTH * footW * unit / (CARD_WORLD_WIDTH * s);
                    float cardH = CARD_WORLD_WIDTH * s / CARD_ASPECT / unit;
                    // Recentres the card vertically so its bottom sits at PEDESTAL_FOOT of the
                    // pedestal's height; for the 100-point cell the centre is at yMax − 2 − 7.73 −
                    // 59.28.
                    cv = (c.yMax - c.width * PEDESTAL_INSET - footW * PEDESTAL_RATIO * (1f - PEDESTAL_FOOT) - cardH * 0.5f - layer.y) / layer.height;
                    world = cam.ViewportToWorldPoint(new Vector3(cu, 1f - cv, WorldDist - e.DepthBias));
                }
                PlacePedestal(e, c, true);
                // IleSlab.Sync runs for every visible card; its flag is false when SlabIle is off,
                // the state is not Ile or no card is spawned. A non-null result gets the card's
                // name and serial.
                bool hasIleSlab = SlabIle && IleSlab.IsIle(handler.CardInCollection?.State) && handler.SpawnedCard != null;
                var ileSlab = IleSlab.Sync(handler.SpawnedCard != null ? handler.SpawnedCard.transform : null, hasIleSlab);
                if (ileSlab != null) ileSlab.SetLabel(handler.CardInCollection.Card?.Name, handler.CardInCollection.Serial);
                if (ileSlab != null && s > 0f && !SlabAroundCard)
                {
                    float stdWorld = CARD_WORLD_WIDTH * s;
                    // the slab follows the card's own scale-to-fit rule — same slot, bigger frame
                    float fit = Mathf.Min(1f, c.width * unit / (stdWorld * SLAB_WIDTH_RATIO),
                        c.height * unit / (stdWorld / CARD_ASPECT * SLAB_HEIGHT_RATIO));
                    s *= fit;
                    // the slab's depth moves the whole assembly toward the camera
                    world.z -= SLAB_DEPTH * stdWorld * fit;
                }
                if (SlabAroundCard)
                    ReserveSlabRoom(e, ileSlab != null && s > 0f ? CARD_WORLD_WIDTH * s / unit : 0f);
                handler.transform.position = world;
                // Scale is left unchanged when the computed scale is not positive.
                if (s > 0f) handler.transform.localScale = Vector3.one * s;
                // Rotation is re-applied from CardEuler on every tick.
                handler.transform.rotation = Quaternion.Euler(CardEuler);
            }
        }

        // widens the cell's margins so the slab around the card fits in the layout
        private static void ReserveSlabRoom(Entry e, float artWidthPx)
        {
            float top = 0f;
            float side = 0f;
            float bottom = 0f;
            if (artWidthPx > 0f)
            {
                // The factors 0.38554752 and 0.26830983 equal SLAB_HEIGHT_RATIO − 1 and
                // SLAB_WIDTH_RATIO − 1, halved for each side; the slab depth shifts room from the
                // bottom to the top. For art 100 wide: height 140.33, depth 17.61, margin 27.05,
                // so top 44.66, bottom 9.44 and sides 13.42.
                float artHeightPx = artWidthPx / CARD_ASPECT;
                float depthPx = SLAB_DEPTH * artWidthPx;
                float margin = artHeightPx * 0.38554752f * 0.5f;
                top = margin + depthPx;
                bottom = Mathf.Max(0f, margin - depthPx);
                side = artWidthPx * 0.26830983f * 0.5f;
            }
            // Changes under one point in top and side are ignored; bottom comes from the same
            // width, so it needs no check. This keeps the cell's style from being rewritten on
            // every tick.
            if (Mathf.Abs(e.SlabTop - top) < 1f && Mathf.Abs(e.SlabSide - side) < 1f) return;
            e.SlabTop = top;
            e.SlabSide = side;
            var s = e.Cell.style;
            // With no slab, the margins go back to StyleKeyword.Null so the stylesheet values
            // apply again.
            if (top <= 0f)
            {
                s.marginTop = StyleKeyword.Null;
                s.marginBottom = StyleKeyword.Null;
                s.marginLeft = StyleKeyword.Null;
                s.marginRight = StyleKeyword.Null;
                return;
            }
            s.marginTop = top;
            s.marginBottom = bottom;
            s.marginLeft = side;
            s.marginRight = side;
        }

        /// <summary>
        /// Stops both ticks, destroys owned cards, drops pedestals and forgets every entry;
        /// attached handlers stay under root. Hides the window and the card image and disables the
        /// camera, but keeps the texture, camera and elements for reuse.
        /// </summary>
        public void Clear()
        {
            if (tick != null) { tick.Pause(); tick = null; }
            if (repaintTick != null) { repaintTick.Pause(); repaintTick = null; }
            foreach (var e in cards)
            {
                if (e.Owned && e.Handler != null) Object.Destroy(e.Handler.gameObject);
                DropPedestal(e);
            }
            cards.Clear();
            HideWindow();
            if (rtImage != null) rtImage.style.display = DisplayStyle.None;
            if (cam != null) cam.enabled = false;
        }

        /// <summary>
        /// Shows the part of the render texture behind a cell inside host, padded by pad on each
        /// side. The clip box sits over the cell in host space, and the inner image is a
        /// layer-sized copy shifted so the cell's area lands in the box: with layer.x 0, cell x 300
        /// and pad 10, the image's left is −290. Returns null until a Position has made a texture,
        /// or while layout is unsized; the classes are applied only when the elements are first
        /// created.
        /// </summary>
        public Image WindowInto(VisualElement host, Rect cellWorldRect, float pad, string clipClass, string imgClass)
        {
            if (host == null || rtImage == null || rtImage.panel == null || rt == null) return null;
            var layer = rtImage.worldBound;
            var hostRect = host.worldBound;
            if (layer.width <= 1f || layer.height <= 1f || hostRect.width <= 1f || cellWorldRect.width <= 1f) return null;
            if (windowClip == null)
            {
                windowClip = new VisualElement();
                if (!string.IsNullOrEmpty(clipClass)) windowClip.AddToClassList(clipClass);
                windowClip.pickingMode = PickingMode.Ignore;
                windowImage = new Image { scaleMode = ScaleMode.StretchToFill };
                if (!string.IsNullOrEmpty(imgClass)) windowImage.AddToClassList(imgClass);
                windowImage.pickingMode = PickingMode.Ignore;
                windowClip.Add(windowImage);
            }
            if (windowClip.parent != host)
            {
                windowClip.RemoveFromHierarchy();
                host.Add(windowClip);
            }
            // Moved to the end of host's children on every call, so it draws over host's other
            // children.
            windowClip.BringToFront();
            windowClip.style.left = cellWorldRect.x - hostRect.x - pad;
            windowClip.style.top = cellWorldRect.y - hostRect.y - pad;
            windowClip.style.width = cellWorldRect.width + pad * 2f;
            windowClip.style.height = cellWorldRect.height + pad * 2f;
            windowImage.style.left = -(cellWorldRect.x - layer.x - pad);
            windowImage.style.top = -(cellWorldRect.y - layer.y - pad);
            windowImage.style.width = layer.width;
            windowImage.style.height = layer.height;
            if (windowImage.image != rt) windowImage.image = rt;
            windowClip.style.display = DisplayStyle.Flex;
            windowImage.MarkDirtyRepaint();
            return windowImage;
        }

        /// <summary>
        /// Hides the window but keeps its elements; ReleaseWindow is what removes them.
        /// </summary>
        public void HideWindow()
        {
            // only on change
            if (windowClip != null && windowClip.style.display != DisplayStyle.None)
                windowClip.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Detaches and forgets the window, so the next WindowInto builds new elements with the
        /// classes it is given then.
        /// </summary>
        public void ReleaseWindow()
        {
            if (windowClip == null) return;
            windowClip.RemoveFromHierarchy();
            windowClip = null;
            windowImage = null;
        }

        // keeps the image elements; only the render texture is freed
        public void ReleaseRT()
        {
            // Clear runs first to stop the ticks, which would otherwise rebuild a texture on the
            // next Position through EnsureRtSize.
            Clear();
            // Every reference to the texture is cleared before the texture is released and
            // destroyed.
            if (cam != null) cam.targetTexture = null;
            if (rtImage != null) rtImage.image = null;
            if (windowImage != null) windowImage.image = null;
            if (rt != null) { rt.Release(); Object.Destroy(rt); rt = null; }
        }

        /// <summary>
        /// Full teardown of entries, window, card image, camera, texture and root. Destroying root
        /// also destroys anything still parented to it, including attached handlers left there by
        /// Clear or by Detach without returnTo.
        /// </summary>
        public void Release()
        {
            Clear();
            ReleaseWindow();
            if (rtImage != null) { rtImage.RemoveFromHierarchy(); rtImage = null; }
            if (cam != null)
            {
                cam.targetTexture = null;
                Object.Destroy(cam.gameObject);
                cam = null;
            }
            if (rt != null) { rt.Release(); Object.Destroy(rt); rt = null; }
            if (root != null) { Object.Destroy(root.gameObject); root = null; }
        }
    }
}
