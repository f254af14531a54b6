/*
 * Builds and drives a UI Toolkit panel for a social wall. It has a wall sheet of posts, a comments
 * sheet for one opened post and a people sheet listing a post's likers or sharers, all mounted
 * under one UIDocument root with a shared scrim. Awake creates the navigation adapter, the
 * SpotWallPresenter fed by the SpotData adapter, and a platform composition; the explicit
 * ISpotUITKViewCompositionHost members give that composition access to the private builders and
 * show methods. The presenter owns the loaded data and raises Changed with flag bits, and
 * OnPresenterChanged rebuilds only the flagged areas. Scrolling near the bottom of a list asks the
 * presenter for the next page. Each close path releases the scrim and root picking only when no
 * other sheet still carries the "on" class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using DG.Tweening;
using TMPro;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.SpotWall;

namespace NewUI
{
    public class SpotUITKView : MonoBehaviour, ISpotUITKViewCompositionHost
    {
        /// <summary>
        /// Static handle assigned in Awake, so it points at the most recently awakened instance;
        /// other views reach the wall through it.
        /// </summary>
        public static SpotUITKView Instance;

        [Header("UI Toolkit")]
        [SerializeField] private UIDocument document;
        /// <summary>
        /// Optional theme; MountRoot adds it to the root only when it is set and not already
        /// present, so a repeated mount does not stack it twice.
        /// </summary>
        [SerializeField] private StyleSheet themeStyleSheet;

        private VisualElement root;
        private VisualElement scrim;
        private VisualElement wallSheet;
        private VisualElement wallBody;
        private VisualElement commentsSheet;
        private VisualElement commentsBody;
        private Label wallSub;
        private Label sheetSub;
        private VisualElement wallFooter;
        private ScrollView wallScroll;
        private ScrollView commentsScroll;
        private TextField wallComposer;
        private TextField commentComposer;
        private Transform loadersParent;
        /// <summary>
        /// One 3D card stage per scroll view that hosts 3D cards. Entries are added lazily by
        /// StageFor and dropped when their scroll view detaches from the panel.
        /// </summary>
        private readonly Dictionary<ScrollView, Card3DStage> cardStages = new Dictionary<ScrollView, Card3DStage>();
        /// <summary>
        /// Offset handed to the next Card3DStage; it grows by 1000 per stage, so the first stage
        /// gets 29000, the second 30000, and no two stages share a value.
        /// </summary>
        private float nextStageOffset = 29000f;

        /// <summary>
        /// Becomes true only at the end of Build. Public entry points check it because sheets,
        /// scroll views and the scrim are null until the composition has mounted them.
        /// </summary>
        private bool built;

        private Mentions commentMentions;
        private VisualElement peopleSheet;
        private VisualElement peopleBody;
        private Label peopleTitle;
        private ScrollView peopleScroll;
        private SpotWallPresenter presenter;
        private SpotNavigation nav;
        private ISpotUITKViewComposition composition;

        /// <summary>
        /// Order matters: nav must exist before the presenter that takes it, and Changed is
        /// subscribed before any load the presenter may start, so no change notification is missed.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            nav = new SpotNavigation(this);
            presenter = new SpotWallPresenter(new SpotData(this), nav);
            presenter.Changed += OnPresenterChanged;
            composition = CreateComposition(UiPlatforms.Current());
        }

        /// <summary>
        /// Disposes the presenter created in Awake so it stops raising Changed into a destroyed
        /// view.
        /// </summary>
        private void OnDestroy()
        {
            presenter?.Dispose();
        }

        private ISpotUITKViewComposition CreateComposition(UiPlatform p)
        {
            // Picks the composition type for the given platform and hands it this view as its
            // host.
            return UiCompositions.Create<ISpotUITKViewCompositionHost, ISpotUITKViewComposition>(p, this);
        }

        /// <summary>
        /// The explicit host members forward to private methods, so the builders can be reached
        /// through the host interface without being public on the view.
        /// </summary>
        void ISpotUITKViewCompositionHost.MountRoot()
        {
            MountRoot();
        }

        void ISpotUITKViewCompositionHost.AddWallModal()
        {
            AddWallModal();
        }

        void ISpotUITKViewCompositionHost.AddCommentsSheet()
        {
            AddCommentsSheet();
        }

        void ISpotUITKViewCompositionHost.AddPeopleSheet()
        {
            AddPeopleSheet();
        }

        void ISpotUITKViewCompositionHost.ShowWallModal()
        {
            ShowWallModal();
        }

        void ISpotUITKViewCompositionHost.ShowCommunitySpot()
        {
            ShowCommunitySpot();
        }

        /// <summary>
        /// Static and a no-op when no CommunityUITKView instance exists; otherwise it asks that
        /// view to show the "spot" entry.
        /// </summary>
        public static void ShowCommunitySpot()
        {
            if (CommunityUITKView.Instance != null)
                CommunityUITKView.Instance.Show("spot");
        }

        public SpotWallPresenter Presenter { get { return presenter; } }

        /// <summary>
        /// Runs as a coroutine that yields one frame at a time until the UIDocument and its root
        /// element exist, then builds exactly once.
        /// </summary>
        private IEnumerator Start()
        {
            while (document == null || document.rootVisualElement == null)
                yield return null;
            Build();
        }

        /// <summary>
        /// Mounting goes through the composition first; only after that is a "SpotLoaders" object
        /// with a RectTransform created under this transform and kept as loadersParent. Setting
        /// built last means no entry point sees a half-built UI.
        /// </summary>
        private void Build()
        {
            composition.Mount();

            GameObject lg = new GameObject("SpotLoaders", typeof(RectTransform));
            lg.transform.SetParent(transform, false);
            loadersParent = lg.transform;

            built = true;
        }

        private void MountRoot()
        {
            // Clear drops anything already under the document root before the sheets are added.
            root = document.rootVisualElement;
            root.Clear();
            if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
                root.styleSheets.Add(themeStyleSheet);
            PlatformStyles.Add(root);
            root.AddToClassList("root");
            root.AddToClassList("topbar-root");
            root.AddToClassList("gp-root");
            // The root ignores picking while every sheet is closed so clicks pass through the
            // overlay; OpenSheet switches it to Position and each close path switches it back.
            root.pickingMode = PickingMode.Ignore;

            scrim = UITK.E("scrim");
            // Tapping the scrim runs Hide, which closes people, comments and the wall in that
            // order.
            UITK.OnClick(scrim, Hide);
            root.Add(scrim);
        }

        /// <summary>
        /// The wall sheet is a hero header (clan background, title, counts label, close button), a
        /// scroll view and a footer composer. The hero's counts label is kept in sheetSub so
        /// ShowWallModal can point wallSub back at it after MountWall redirected it.
        /// </summary>
        private void AddWallModal()
        {
            wallSheet = UITK.E("sheet gp-sheet msg-sheet spot-sheet spot-wall-modal");
            VisualElement hero = UITK.E("poll-hero spot-hero");
            VisualElement bg = UITK.E("poll-bg");
            bg.pickingMode = PickingMode.Ignore;
            Sprite clanBg = DefaultClanBackground();
            if (clanBg != null)
                bg.style.backgroundImage = new StyleBackground(clanBg);
            hero.Add(bg);
            hero.Add(UITK.E("poll-hero-fade"));
            VisualElement txt = UITK.E("poll-hero-txt");
            txt.Add(UITK.L("poll-hero-title komik", T._("The Spot")));
            sheetSub = UITK.L("poll-hero-meta", "");
            txt.Add(sheetSub);
            hero.Add(txt);
            Label closeBtn = UITK.CloseBtn(Hide);
            closeBtn.AddToClassList("poll-hero-close");
            hero.Add(closeBtn);
            wallSheet.Add(hero);
            // wallSub is the label OnPresenterChanged writes follower counts into; it starts as
            // the hero label.
            wallSub = sheetSub;
            wallScroll = SheetScrollView(out wallBody);
            // Tells the presenter the wall widgets exist; this is set only after wallScroll and
            // wallBody have been created.
            presenter.WallBuilt = true;
            UITK.EnableSheetSwipe(wallScroll, wallSheet, Hide);
            // Fires on every scroll movement; MaybeLoadWall itself decides whether the bottom is
            // close enough to fetch another page.
            wallScroll.verticalScroller.valueChanged += _ => MaybeLoadWall();
            wallSheet.Add(wallScroll);

            wallFooter = UITK.E("msg-footer");
            // Posting from the footer composer reloads the whole wall through ReloadWall as its
            // onPosted callback.
            wallFooter.Add(CreateComposer(ReloadWall, out wallComposer));
            wallSheet.Add(wallFooter);
            // The arrow callbacks rebuild the child list at each press, so stepping follows the
            // posts currently rendered rather than the ones present at build time.
            UITK.ScrollArrows(wallScroll, wallSheet,
                () => UITK.ScrollStep(wallScroll, wallScroll.contentContainer.Children().ToList(), -1),
                () => UITK.ScrollStep(wallScroll, wallScroll.contentContainer.Children().ToList(), 1));
            root.Add(wallSheet);
        }

        /// <summary>
        /// The comments sheet has a grab bar, a header with a close button, a scroll view holding
        /// the opened post plus its comments, and a footer with its own input and send button.
        /// </summary>
        private void AddCommentsSheet()
        {
            commentsSheet = UITK.E("sheet gp-sheet msg-sheet spot-sheet spot-comments-sheet");
            commentsSheet.Add(UITK.E("grab"));
            VisualElement head = UITK.E("sh-head");
            head.Add(UITK.L("h3", T._("Post")));
            Label closeBtn = UITK.CloseBtn(HideComments);
            closeBtn.style.marginLeft = StyleKeyword.Auto;
            head.Add(closeBtn);
            commentsSheet.Add(head);

            commentsScroll = SheetScrollView(out commentsBody);
            UITK.EnableSheetSwipe(commentsScroll, commentsSheet, HideComments);
            commentsScroll.verticalScroller.valueChanged += _ => MaybeLoadComments();
            commentsSheet.Add(commentsScroll);

            VisualElement footer = UITK.E("msg-footer");
            // The send handler trims the input and lets the presenter reject it. It encodes
            // mentions before Reset, because Reset clears the picked names that Encode needs, and
            // it clears the field before sending.
            commentComposer = MakeComposer(T._("Send"), () =>
            {
                string text = (commentComposer.value ?? "").Trim();
                if (!presenter.CanSendComment(text)) return;
                text = commentMentions.Encode(text);
                commentMentions.Reset();
                commentComposer.value = "";
                presenter.SendComment(text);
            }, out Label commentSend);
            VisualElement row = UITK.E("cin");
            row.Add(commentComposer);
            row.Add(commentSend);
            // Created after the row exists, because the suggestion list is inserted just before
            // this row in the row's parent. The post-id function is read at query time, so it
            // follows whichever post is open and gives 0 when none is.
            commentMentions = new Mentions(presenter, commentComposer, row,
                () => presenter.OpenedPost != null ? presenter.OpenedPost.ID : 0);
            footer.Add(row);
            commentsSheet.Add(footer);
            UITK.ScrollArrows(commentsScroll, commentsSheet,
                () => UITK.ScrollStep(commentsScroll, commentsScroll.contentContainer.Children().ToList(), -1),
                () => UITK.ScrollStep(commentsScroll, commentsScroll.contentContainer.Children().ToList(), 1));
            root.Add(commentsSheet);
        }

        /// <summary>
        /// Returns null when ClansMng has no instance; otherwise it asks for the background with a
        /// null argument.
        /// </summary>
        private static Sprite DefaultClanBackground()
        {
            if (ClansMng.Instance == null) return null;
            return ClansMng.Instance.GetClanBackground(null);
        }

        private static string SpotCountsLine(int followers, int following)
        {
            return CommunityUITKView.SpotCountsLine(followers, following);
        }

        /// <summary>
        /// Borrows the showcase card prefab from the profile view and gives null when that view has
        /// no instance; StageFor passes the result straight into each new stage.
        /// </summary>
        private static GameObject ShowcaseCardPrefab()
        {
            return ProfileUITKView.Instance != null ? ProfileUITKView.Instance.ShowcaseCardPrefab : null;
        }

        /// <summary>
        /// The picker call returns a path directly. A null or empty path counts as a cancel, and
        /// onPicked runs only when encoding succeeds, with base64 data and an extension.
        /// </summary>
        private static void PickSpotImage(Action<string, string> onPicked)
        {
            void OnPath(string path)
            {
                if (!EncodeSpotImage(path, out string b64, out string ext)) return;
                onPicked(b64, ext);
            }
            string picked = NativeFilePicker.PickImage(T._("Attach an image"));
            if (string.IsNullOrEmpty(picked)) return;
            OnPath(picked);
        }

        private static Texture2D LoadPickedImage(string path)
        {
            try
            {
                // The 2x2 size is only a starting size; LoadImage replaces it with the decoded
                // image. On a decode failure the texture is destroyed and null is returned.
                Texture2D tex = new Texture2D(2, 2);
                if (tex.LoadImage(File.ReadAllBytes(path))) return tex;
                DestroyImmediate(tex);
                return null;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Spot] could not read the picked image: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// GIFs are sent as their raw bytes in base64, so they are not decoded or re-encoded. Every
        /// other format is decoded, fitted and re-encoded as JPEG.
        /// </summary>
        private static bool EncodeSpotImage(string path, out string b64, out string ext)
        {
            const int maxGifKb = 2048;
            b64 = null;
            ext = null;
            if (string.IsNullOrEmpty(path)) return false;
            if (Path.GetExtension(path).ToLowerInvariant().Contains(".gif"))
            {
                byte[] bytes = File.ReadAllBytes(path);
                // The limit is 2048 * 1024 = 2,097,152 bytes. A 3,000,000-byte GIF is rejected,
                // and the popup reports 3,000,000 / 1024 = 2929 KB after integer division.
                if (bytes.Length > maxGifKb * 1024)
                {
                    GenericPopupView.Instance.Show(T._("Error"),
                        T._("This animated image is too heavy: {0} KB, the limit is {1} KB.", bytes.Length / 1024, maxGifKb), false);
                    return false;
                }
                b64 = Convert.ToBase64String(bytes);
                ext = "gif";
                return true;
            }
            Texture2D tex = LoadPickedImage(path);
            if (tex == null)
            {
                GenericPopupView.Instance.Show(T._("Error"), T._("This image could not be read."), false);
                return false;
            }
            // FitSocial may return the same texture or a new one. The fitted copy is destroyed
            // only when it differs, so the source is never destroyed twice.
            Texture2D fit = ImageResizer.FitSocial(tex);
            b64 = ImageResizer.ToJpegBase64(fit);
            if (fit != tex) DestroyImmediate(fit);
            DestroyImmediate(tex);
            // A null JPEG result fails the whole encode; ext stays null and onPicked is not
            // called.
            if (b64 == null) return false;
            ext = "jpg";
            return true;
        }

        /// <summary>
        /// The people sheet's title stays empty here and is set on each PeopleReset from the
        /// presenter's sharers flag.
        /// </summary>
        private void AddPeopleSheet()
        {
            peopleSheet = UITK.E("sheet gp-sheet msg-sheet spot-sheet spot-people-sheet");
            peopleSheet.Add(UITK.E("grab"));
            VisualElement head = UITK.E("sh-head");
            peopleTitle = UITK.L("h3", "");
            head.Add(peopleTitle);
            Label closeBtn = UITK.CloseBtn(HidePeople);
            closeBtn.style.marginLeft = StyleKeyword.Auto;
            head.Add(closeBtn);
            peopleSheet.Add(head);
            peopleScroll = SheetScrollView(out peopleBody);
            UITK.EnableSheetSwipe(peopleScroll, peopleSheet, HidePeople);
            peopleScroll.verticalScroller.valueChanged += _ => MaybeLoadPeople();
            peopleSheet.Add(peopleScroll);
            root.Add(peopleSheet);
        }

        /// <summary>
        /// The returned body is the ScrollView itself, so rows added to it go into its content
        /// container. flexGrow 1 with minHeight 0 lets the view shrink inside the sheet's column
        /// and scroll instead of pushing the footer out.
        /// </summary>
        private ScrollView SheetScrollView(out VisualElement body)
        {
            ScrollView sv = new ScrollView(ScrollViewMode.Vertical);
            sv.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            sv.style.flexGrow = 1f;
            sv.style.minHeight = 0f;
            sv.contentContainer.AddToClassList("sheet-content");
            body = sv;
            return sv;
        }

        /// <summary>
        /// Return and KeypadEnter run the same onSend as the button. The handler is a parameter
        /// because the comments sheet builds its own send logic around the field.
        /// </summary>
        private TextField MakeComposer(string sendLabel, Action onSend, out Label sendBtn)
        {
            TextField input = new TextField();
            input.value = "";
            input.style.flexGrow = 1f;
            input.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) onSend();
            });
            sendBtn = UITK.Btn("btn primary", sendLabel, onSend);
            return input;
        }

        /// <summary>
        /// Public and self-contained: each call makes a new SpotComposer and a new Mentions, so
        /// every composer row keeps its own image state and picked names. The placeholder label
        /// sits inside the field and hides as soon as it holds text.
        /// </summary>
        public VisualElement CreateComposer(Action onPosted, out TextField inputOut)
        {
            SpotComposer composer = presenter.NewComposer();
            VisualElement row = UITK.E("cin");
            TextField input = new TextField();
            input.value = "";
            input.style.flexGrow = 1f;
            Label ph = UITK.L("search-ph", T._("What's on your mind?"));
            ph.pickingMode = PickingMode.Ignore;
            input.Add(ph);
            input.RegisterValueChangedCallback(e =>
                ph.style.display = string.IsNullOrEmpty(e.newValue) ? DisplayStyle.Flex : DisplayStyle.None);
            Label attach = null;
            Mentions mentions = null;
            // The lambda captures mentions and attach before they are assigned. This works because
            // they are assigned before the row is returned and only read when a send or image
            // change happens.
            Action send = () =>
            {
                string text = (input.value ?? "").Trim();
                if (!composer.CanSend(text)) return;
                text = mentions.Encode(text);
                mentions.Reset();
                input.value = "";
                // onPosted is passed through to the SpotComposer so the caller decides what
                // refreshes after a successful post.
                composer.Send(text, onPosted);
            };
            // Marks the attach button with "on" while the composer holds an image.
            composer.ImageChanged += () => attach.EnableInClassList("on", composer.HasImage);
            input.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) send();
            });
            attach = UITK.Btn("btn spot-attach fas", "\uF0C6", () => composer.ToggleAttach());
            Label post = UITK.Btn("btn primary", T._("Post"), send);
            row.Add(attach);
            row.Add(input);
            row.Add(UITK.SmileyButton(input));
            row.Add(post);
            // A new post is not tied to an existing post, so the mention lookup is given post id
            // 0.
            mentions = new Mentions(presenter, input, row, () => 0);
            inputOut = input;
            return row;
        }

        /// <summary>
        /// Icon-font code points used as label text; the "fa", "fas" and "far" classes on those
        /// labels select the icon font.
        /// </summary>
        private const string LikeGlyph = "\uF004";
        private const string ReportGlyph = "\uF024";
        private const string RepostGlyph = "\uF079";
        private const string CommentGlyph = "\uF075";
        private const string KebabGlyph = "\uF142";
        private const string UserPlusGlyph = "\uF234";
        private const string UserMinusGlyph = "\uF503";
        private const int ThreadShown = 5;
        private const string ShareGlyph = "\uF35D";
        private const string PromoteGlyph = "\uF0A1";
        private const string FollowGlyph = "\uF067";
        private const string FollowedGlyph = "\uF00C";

        /// <summary>
        /// The composition decides how the wall appears on this platform, for example as the modal
        /// via ShowWallModal.
        /// </summary>
        public void Show()
        {
            composition.ShowWall();
        }

        private void ShowWallModal()
        {
            if (!built) return;
            // MountWall may have moved the shared scroll view and footer into another host. They
            // are put back at index 1 and 2, right after the hero, and the landscape content class
            // is removed.
            if (wallScroll.parent != wallSheet)
            {
                wallSheet.Insert(1, wallScroll);
                wallSheet.Insert(2, wallFooter);
                wallScroll.contentContainer.RemoveFromClassList("screen-content--land");
            }
            // Counts go back to the hero label of the modal.
            wallSub = sheetSub;
            ReloadWall();
            OpenSheet(wallSheet);
        }

        /// <summary>
        /// The same wall scroll view and footer are moved into the given host, since an element has
        /// only one parent, which takes them out of the modal. Returns null before Build or for a
        /// null host; otherwise it reloads and returns the scroll view.
        /// </summary>
        public ScrollView MountWall(VisualElement host, Label subLabel)
        {
            if (!built || host == null) return null;
            wallSub = subLabel;
            if (wallScroll.parent != host)
            {
                host.Add(wallScroll);
                host.Add(wallFooter);
                wallScroll.contentContainer.AddToClassList("screen-content--land");
            }
            ReloadWall();
            return wallScroll;
        }

        /// <summary>
        /// Closes only the topmost secondary sheet, people before comments, and reports whether it
        /// closed one. The wall sheet itself is never touched here.
        /// </summary>
        public bool CloseCommentsIfOpen()
        {
            if (!built || commentsSheet == null) return false;
            if (peopleSheet != null && peopleSheet.ClassListContains("on"))
            {
                HidePeople();
                return true;
            }
            if (!commentsSheet.ClassListContains("on")) return false;
            HideComments();
            return true;
        }

        public void ShowCompose()
        {
            Show();
            if (wallComposer == null) return;
            // Focus and select-all are deferred through UITK.Once with 80 instead of running right
            // after Show.
            UITK.Once(wallComposer, () =>
            {
                wallComposer.Focus();
                wallComposer.SelectAll();
            }, 80);
        }

        private void ReloadWall()
        {
            presenter.ReloadWall();
        }

        /// <summary>
        /// Rebuilds the whole list from presenter state. While a first load is running and nothing
        /// has arrived, the body stays blank instead of showing the empty note, and a trailing "…"
        /// row marks that more pages exist.
        /// </summary>
        private void RenderWall()
        {
            wallBody.Clear();
            if (presenter.WallPosts.Count == 0 && !presenter.WallLoading)
            {
                wallBody.Add(UITK.L("empty-note muted", T._("No message yet.")));
                return;
            }
            foreach (SpotPost p in presenter.WallPosts)
                wallBody.Add(PostCard(p, false));
            if (presenter.WallHasNext)
                wallBody.Add(Loading());
        }

        /// <summary>
        /// Requests the next page when the scroll is within 240 px of the bottom. With a viewport
        /// of 800 and content of 3000 the threshold is 1960, so an offset of 1900 does nothing and
        /// 2000 loads. Content that does not overflow never triggers a load from here.
        /// </summary>
        private void MaybeLoadWall()
        {
            if (wallScroll == null) return;
            if (presenter.WallLoading || !presenter.WallHasNext) return;
            float viewportH = wallScroll.contentViewport.layout.height;
            float contentH = wallScroll.contentContainer.layout.height;
            if (contentH <= viewportH) return;
            if (wallScroll.scrollOffset.y < contentH - viewportH - 240f) return;
            presenter.LoadMoreWall();
        }

        /// <summary>
        /// Flags can arrive combined. Each reset is handled before its render, so a change carrying
        /// both first shows "…" and then replaces it with the rendered list.
        /// </summary>
        private void OnPresenterChanged(SpotWallChange c)
        {
            if ((c & SpotWallChange.WallReset) != 0)
            {
                wallBody.Clear();
                wallBody.Add(Loading());
            }
            // Counts are written only when a counts label is attached; MountWall can redirect them
            // to a label in another host.
            if ((c & SpotWallChange.WallCounts) != 0 && wallSub != null)
                wallSub.text = SpotCountsLine(presenter.FollowersCount, presenter.FollowedCount);
            if ((c & SpotWallChange.Wall) != 0)
                RenderWall();
            if ((c & SpotWallChange.CommentsReset) != 0)
            {
                commentsBody.Clear();
                AddCommentsHead();
                commentsBody.Add(Loading());
            }
            if ((c & SpotWallChange.Comments) != 0)
                RenderComments();
            if ((c & SpotWallChange.PeopleReset) != 0)
            {
                // The title key depends on whether the sheet lists sharers or likers, and it is
                // translated when the reset arrives.
                peopleTitle.text = T._(SpotWallPresenter.PeopleTitleKey(presenter.PeopleSharers));
                peopleBody.Clear();
                peopleBody.Add(Loading());
            }
            if ((c & SpotWallChange.People) != 0)
                RenderPeople();
            // The probe re-runs MaybeLoadPeople through UITK.Once with 50. Because MaybeLoadPeople
            // loads whenever the content does not fill the viewport, a short page can keep pulling
            // pages until it overflows or runs out.
            if ((c & SpotWallChange.PeopleProbe) != 0)
                UITK.Once(peopleBody, MaybeLoadPeople, 50);
        }

        /// <summary>
        /// The wall is hidden through its display style rather than its "on" class, so HideComments
        /// can bring it back and the close callbacks still see the wall as open.
        /// </summary>
        private void ShowComments(SpotPost post)
        {
            presenter.OpenComments(post);
            if (wallSheet != null) wallSheet.style.display = DisplayStyle.None;
            OpenSheet(commentsSheet);
            commentsSheet.BringToFront();
        }

        private void ReloadComments()
        {
            presenter.ReloadComments();
        }

        /// <summary>
        /// Puts the opened post, rendered as a comment-style card, at the top of the comments list
        /// with a "Comments" heading; it adds nothing when no post is open.
        /// </summary>
        private void AddCommentsHead()
        {
            SpotPost post = presenter.OpenedPost;
            if (post != null)
            {
                commentsBody.Add(PostCard(post, true));
                commentsBody.Add(UITK.L("acc-section komik", T._("Comments")));
            }
        }

        /// <summary>
        /// Full rebuild. The "New messages" separator is inserted once, before the comment whose ID
        /// equals NewSeparatorBefore, and a value of 0 means no separator.
        /// </summary>
        private void RenderComments()
        {
            commentsBody.Clear();
            AddCommentsHead();
            List<SpotPost> list = presenter.Comments;
            if (list.Count == 0 && !presenter.CommentsLoading)
                commentsBody.Add(UITK.L("empty-note muted", T._("No comment yet.")));
            VisualElement sep = null;
            foreach (SpotPost r in list)
            {
                if (sep == null && presenter.NewSeparatorBefore != 0 && r.ID == presenter.NewSeparatorBefore)
                {
                    sep = UITK.L("chat-newsep", T._("New messages"));
                    commentsBody.Add(sep);
                }
                commentsBody.Add(PostCard(r, true));
            }
            if (presenter.CommentsHasNext)
                commentsBody.Add(Loading());
            // The scroll is pinned only after loading has settled, and the separator (or null) is
            // passed along to UITK.PinBottom.
            if (!presenter.CommentsSettled) return;
            UITK.PinBottom(commentsScroll, 1500, sep);
        }

        /// <summary>
        /// Same 240 px bottom threshold as the wall; no page is requested while a load is running
        /// or when no next page exists.
        /// </summary>
        private void MaybeLoadComments()
        {
            if (commentsScroll == null) return;
            if (presenter.CommentsLoading || !presenter.CommentsHasNext) return;
            float viewportH = commentsScroll.contentViewport.layout.height;
            float contentH = commentsScroll.contentContainer.layout.height;
            if (contentH <= viewportH) return;
            if (commentsScroll.scrollOffset.y < contentH - viewportH - 240f) return;
            presenter.LoadMoreComments();
        }

        private VisualElement PostCard(SpotPost post, bool isComment)
        {
            // Wall posts return the SiteCard layout here, so the rest of the method builds comment
            // cards for the comments sheet.
            if (!isComment) return SiteCard(post);
            VisualElement card = UITK.E(isComment ? "spot-post spot-comment" : "spot-post");
            VisualElement head = UITK.E("spot-head");
            VisualElement av = UITK.Avatar(post.Player, "spot-av");
            if (post.Player != null) UITK.OnClick(av, () => nav.ShowProfile(post.Player));
            head.Add(av);
            VisualElement id = UITK.E("spot-id");
            VisualElement name = UITK.E("nm-row");
            name.Add(UITK.L("spot-name", post.Player != null ? post.Player.Name : "?"));
            VisualElement cert = UITK.CertBadge(post.Player);
            if (cert != null) name.Add(cert);
            if (post.IsPromoted) name.Add(UITK.L("pr-tag spot-promo", T._("Promoted")));
            id.Add(name);
            // The grade line reads "Grade · Lv.N", or just "Lv.N" when the player has no grade;
            // the level goes through ToDisplayedLevel first.
            if (post.Player != null)
                id.Add(UITK.L("spot-grade", (string.IsNullOrEmpty(post.Player.Grade) ? "" : post.Player.Grade + " · ")
                    + T._("Lv.{0}", BradaRio.ToDisplayedLevel(post.Player.LevelNumber))));
            if (post.Player != null) UITK.OnClick(id, () => nav.ShowProfile(post.Player));
            head.Add(id);
            head.Add(UITK.L("spot-date", TimeAgo(post.DatePost)));
            card.Add(head);
            if (!string.IsNullOrEmpty(post.Text))
                card.Add(StaffSmileys.LinkedRichText("spot-text", post.Text, post.Player));
            AddAttachments(card, post);
            card.Add(ActionRow(post));
            return card;
        }

        /// <summary>
        /// The image is checked for every post, and each RefType branch is independent, so one post
        /// can show an image plus its reference block. A failed image load marks the box dead and
        /// shows a placeholder icon.
        /// </summary>
        private void AddAttachments(VisualElement card, SpotPost post)
        {
            if (!string.IsNullOrEmpty(post.ImgURL))
            {
                VisualElement img = UITK.E("spot-img");
                UITK.LoadRemote(post.ImgURL, img, onFailed: () =>
                {
                    img.AddToClassList("spot-img--dead");
                    img.Add(UITK.L("fa spot-img-dead-ic", "\uF03E"));
                });
                card.Add(img);
            }
            if (post.RefType == SpotConfig.REF_TYPE.SHOWCASE && post.Showcase != null && post.Showcase.Count > 0)
                card.Add(ShowcaseTilesUITK.Tiles(post.Showcase, (c, l, s, n) => RealCard(c, l, s, n)));
            if (post.RefType == SpotConfig.REF_TYPE.CHARACTER && post.Character != null)
            {
                // The shared character is looked up in the local card collection, and the block is
                // silently left out when the ID is unknown.
                Card c = ResolveCard(post.Character.ID);
                if (c != null) card.Add(SharedCard(c, post.Character));
            }
            // Rarity text is turned into icons. The pack block opens the reward view only when the
            // post carries a card list.
            if (post.RefType == SpotConfig.REF_TYPE.PACK && !string.IsNullOrEmpty(post.RaritiesText))
            {
                VisualElement pack = UITK.RichText("spot-pack", BradaRio.SetIconsForRarities(post.RaritiesText));
                if (post.Cards != null && post.Cards.Count > 0)
                    UITK.OnClick(pack, () => nav.ShowRewards(post.Cards));
                card.Add(pack);
            }
            if (post.RefType == SpotConfig.REF_TYPE.NOTIFICATION)
            {
                VisualElement notif = UITK.E("spot-notif");
                if (!string.IsNullOrEmpty(post.Title))
                    notif.Add(UITK.L("spot-notif-title komik", post.Title));
                if (!string.IsNullOrEmpty(post.Message))
                    notif.Add(UITK.LinkedRichText("spot-text", post.Message));
                if (post.Rewards != null && post.Rewards.Count > 0)
                    notif.Add(UITK.Btn("btn go sm", T._("See rewards") + " ›",
                        () => nav.ShowRewards(post.Rewards)));
                card.Add(notif);
            }
        }

        private static Card ResolveCard(int id)
        {
            // Returns null when the card database or its collection is not loaded yet, as well as
            // for unknown IDs.
            if (CardsDB.Instance == null || CardsDB.Instance.CollectionCards == null) return null;
            return CardsDB.Instance.CollectionCards.TryGetValue(id, out Card c) ? c : null;
        }

        /// <summary>
        /// A watermark plate with card art and an edition caption sits behind the real 3D card. A
        /// shared level of 0 or less falls back to the card's LevelMax for the art, and RealCard
        /// applies the same fallback.
        /// </summary>
        private VisualElement SharedCard(Card c, CharacterInSpot shared)
        {
            VisualElement outer = UITK.E("ss-share");
            VisualElement plate = UITK.E("ss-share-wm");
            plate.pickingMode = PickingMode.Ignore;
            VisualElement art = UITK.E("ss-share-art");
            UITK.LoadCardArt(art, c, shared.Level > 0 ? shared.Level : c.LevelMax);
            plate.Add(art);
            Label edition = UITK.L("ss-share-ed komik", EditionName(c, shared.State));
            edition.pickingMode = PickingMode.Ignore;
            plate.Add(edition);
            FitOneLine(edition, plate);
            outer.Add(plate);
            VisualElement holder = UITK.E("ss-share-card");
            holder.Add(RealCard(c, shared.Level, shared.State, shared.Serial));
            outer.Add(holder);
            return outer;
        }

        // No wrap, no cut: the caption shrinks to fit the plate instead of the label box
        // clipping it.
        private static void FitOneLine(Label label, VisualElement plate)
        {
            // max remembers the first resolved font size, the one the stylesheet sets, so later
            // passes can grow the caption back up to that size but never above it.
            float max = 0f;
            plate.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                float width = label.contentRect.width;
                if (width <= 1f || string.IsNullOrEmpty(label.text)) return;
                if (max <= 0f) max = label.resolvedStyle.fontSize;
                float current = label.resolvedStyle.fontSize;
                float needed = label.MeasureTextSize(label.text, 0f, VisualElement.MeasureMode.Undefined,
                    0f, VisualElement.MeasureMode.Undefined).x;
                if (needed <= 1f) return;
                // The new size scales the current size by the width ratio. With a width of 200, a
                // current size of 20 and a needed width of 250, it becomes floor(20 * 200 / 250) =
                // 16. Changes under 1 px are ignored so the geometry event that the new size
                // causes does not keep resizing.
                float fit = Mathf.Min(max, Mathf.Floor(current * width / needed));
                if (Mathf.Abs(fit - current) >= 1f) label.style.fontSize = fit;
            });
        }

        /// <summary>
        /// A state of "i" returns the bare state name; every other state is wrapped in the
        /// translated "{0} edition" pattern.
        /// </summary>
        private static string EditionName(Card c, string state)
        {
            string name = RarityConfig.GetStateName(c.Rarity, state, c.IsMeteora, c.IsLeader, c.IsOculus, c.IsNoel, c.IsMiss);
            return state == "i" ? name : T._("{0} edition", name);
        }

        /// <summary>
        /// Used for comment cards. The comment button is built every time but added only when the
        /// post is replyable, and the presenter grants at most one of Report or Promote.
        /// </summary>
        private VisualElement ActionRow(SpotPost post)
        {
            VisualElement row = UITK.E("spot-actions");
            if (post.Likable) row.Add(LikeToggle(post));
            Label commentBtn = UITK.Btn("spot-act", CommentGlyph + " "
                + (post.Replies > 0 ? post.Replies.ToString() : ""), () => ShowComments(post));
            if (post.Replyable) row.Add(commentBtn);
            if (post.Shareable) row.Add(ShareToggle(post));
            SpotPostAction action = presenter.ActionFor(post);
            if (action == SpotPostAction.Report)
                row.Add(UITK.Btn("spot-act", ReportGlyph, () => ReportPost(post)));
            else if (action == SpotPostAction.Promote)
                row.Add(UITK.Btn("spot-act spot-promote-act", PromoteGlyph, () => PromotePost(post)));
            return row;
        }

        private void ReportPost(SpotPost post)
        {
            presenter.Report(post);
        }

        private void PromotePost(SpotPost post)
        {
            presenter.Promote(post);
        }

        /// <summary>
        /// The icon switches between the solid and regular classes. The presenter receives a
        /// refresh callback that rereads LikedByMe and Liked from the post, plus a burst callback,
        /// and decides when to run each.
        /// </summary>
        private VisualElement LikeToggle(SpotPost post)
        {
            VisualElement like = UITK.E("spot-act");
            Label likeIc = UITK.L("spot-like-ic " + (post.LikedByMe ? "fas" : "far"), LikeGlyph);
            Label likeCnt = UITK.L("spot-like-n", post.Liked > 0 ? post.Liked.ToString() : "");
            like.Add(likeIc);
            like.Add(likeCnt);
            // Tapping the count, not the heart, opens the likers sheet; OpensPlayers stops that
            // click from reaching the like toggle.
            OpensPlayers(likeCnt, post);
            like.EnableInClassList("on", post.LikedByMe);
            UITK.OnClick(like, () => presenter.ToggleLike(post,
                () => { likeIc.EnableInClassList("fas", post.LikedByMe); likeIc.EnableInClassList("far", !post.LikedByMe); likeCnt.text = post.Liked > 0 ? post.Liked.ToString() : ""; like.EnableInClassList("on", post.LikedByMe); },
                () => UITK.LikeBurst(likeIc)));
            return like;
        }

        private VisualElement ShareToggle(SpotPost post)
        {
            VisualElement share = UITK.E("spot-act");
            share.Add(UITK.L("spot-like-ic fa", ShareGlyph));
            Label shareCnt = UITK.L("spot-like-n", ShareCount(post));
            share.Add(shareCnt);
            OpensPlayers(shareCnt, post, true);
            share.EnableInClassList("on", post.SharedByMe);
            // The share callback receives the new on state directly, while the count is reread
            // from the post.
            UITK.OnClick(share, () => presenter.ToggleShare(post, on =>
            {
                shareCnt.text = ShareCount(post);
                share.EnableInClassList("on", on);
            }));
            return share;
        }

        /// <summary>
        /// The wall-post layout has a header with avatar, online dot, name line, club and menu,
        /// then the text and attachments, inside a speech bubble when the presenter marks the post
        /// as spoken. Below come a footer with pills, date and follow pill, and a hidden thread
        /// area that the comment pill opens.
        /// </summary>
        public VisualElement SiteCard(SpotPost post)
        {
            Player p = post.Player;
            bool self = presenter.IsSelf(p);
            bool online = presenter.IsOnline(post);
            VisualElement card = UITK.E("spot-site ur-skin");

            VisualElement head = UITK.E("ss-head");
            VisualElement avBox = UITK.E("ss-avbox");
            avBox.Add(UITK.Avatar(p, "ss-av"));
            if (online) avBox.Add(UITK.E("ss-on"));
            head.Add(avBox);
            VisualElement id = UITK.E("ss-id");
            VisualElement line = UITK.E("ss-line");
            if (p != null && !string.IsNullOrEmpty(p.Country))
                line.Add(UITK.Flag(p.Country, "ss-flag"));
            line.Add(UITK.L("ss-name", p != null ? p.Name : "?"));
            if (online) line.Add(UITK.L("ss-online", T._("Online").ToLower() + " !"));
            VisualElement cert = UITK.CertBadge(p, "nm-cert");
            if (cert != null) line.Add(cert);
            if (p != null && !string.IsNullOrEmpty(p.Grade))
            {
                line.Add(UITK.L("ss-sep", "-"));
                line.Add(UITK.L("ss-grade", p.Grade));
            }
            if (post.IsPromoted) line.Add(UITK.L("pr-tag spot-promo", T._("Promoted")));
            id.Add(line);
            string club = p != null && p.Club != null ? p.Club.Name : null;
            if (!string.IsNullOrEmpty(club))
                id.Add(UITK.L("ss-club", club));
            head.Add(id);
            if (p != null)
            {
                UITK.OnClick(avBox, () => nav.ShowProfile(p));
                UITK.OnClick(id, () => nav.ShowProfile(p));
            }
            VisualElement menu = PostMenu(post, self);
            if (menu != null) head.Add(menu);
            card.Add(head);

            bool spoken = SpotWallPresenter.IsSpoken(post);
            if (spoken)
            {
                VisualElement bubble = UITK.E("ss-bubble");
                bubble.Add(UITK.E("ss-bubble-tail"));
                if (!string.IsNullOrEmpty(post.Text))
                    bubble.Add(StaffSmileys.LinkedRichText("spot-text", post.Text, p));
                AddAttachments(bubble, post);
                card.Add(bubble);
            }
            else
            {
                if (!string.IsNullOrEmpty(post.Text))
                    card.Add(StaffSmileys.LinkedRichText("spot-text ss-text", post.Text, p));
                AddAttachments(card, post);
            }

            VisualElement thread = UITK.E("ss-thread");
            thread.style.display = DisplayStyle.None;
            VisualElement foot = UITK.E("ss-foot");
            VisualElement pills = UITK.E("ss-pills");
            // The share toggle is reused as a pill with its first label switched to the repost
            // glyph; the like pill keeps its heart.
            if (post.Shareable) pills.Add(Pill(ShareToggle(post), RepostGlyph));
            if (post.Likable) pills.Add(Pill(LikeToggle(post), null));
            if (post.Replyable)
            {
                VisualElement cmBtn = UITK.E("spot-act ss-pill");
                cmBtn.Add(UITK.L("spot-like-ic fa", CommentGlyph));
                Label cmN = UITK.L("spot-like-n", post.Replies > 0 ? post.Replies.ToString() : "");
                cmBtn.Add(cmN);
                // The comment pill opens the reply thread inline under this card instead of the
                // comments sheet.
                UITK.OnClick(cmBtn, () => ToggleThread(post, thread, cmN));
                pills.Add(cmBtn);
            }
            foot.Add(pills);
            VisualElement right = UITK.E("ss-right");
            right.Add(UITK.L("ss-date", TimeAgo(post.DatePost)));
            if (p != null) right.Add(FollowPill(post, p, self));
            foot.Add(right);
            card.Add(foot);
            card.Add(thread);
            return card;
        }

        /// <summary>
        /// Adds the pill class and replaces the text of the first child only when that child is a
        /// Label and a glyph is given; a null glyph leaves the icon unchanged.
        /// </summary>
        private static VisualElement Pill(VisualElement toggle, string glyph)
        {
            toggle.AddToClassList("ss-pill");
            if (glyph != null && toggle.childCount > 0 && toggle[0] is Label lb)
                lb.text = glyph;
            return toggle;
        }

        /// <summary>
        /// Sync rereads the follower count and followed flag from the player and is also the
        /// presenter's completion callback. Your own posts and non-followable posts get a static
        /// pill with no click handler.
        /// </summary>
        private VisualElement FollowPill(SpotPost post, Player p, bool self)
        {
            VisualElement pill = UITK.E("ss-pill ss-follow");
            Label n = UITK.L("ss-follow-n", BradaRio.GetCleanNumber(p.Followers));
            Label ic = UITK.L("fa ss-follow-ic", p.Followed ? UserMinusGlyph : UserPlusGlyph);
            pill.Add(n);
            pill.Add(ic);
            void Sync()
            {
                n.text = BradaRio.GetCleanNumber(p.Followers);
                ic.text = p.Followed ? UserMinusGlyph : UserPlusGlyph;
                pill.EnableInClassList("on", p.Followed);
            }
            Sync();
            if (self || !post.Followable)
            {
                pill.AddToClassList("ss-follow--still");
                return pill;
            }
            UITK.OnClick(pill, () => presenter.ToggleFollow(p, true, Sync));
            return pill;
        }

        /// <summary>
        /// Returns null when no action applies. Otherwise the kebab opens a tip with one labelled
        /// entry; Report maps to ReportPost and any other action maps to PromotePost.
        /// </summary>
        private VisualElement PostMenu(SpotPost post, bool self)
        {
            SpotPostAction action = presenter.ActionFor(post);
            if (action == SpotPostAction.None) return null;
            string label = T._(SpotWallPresenter.ActionLabelKey(action));
            Action act = action == SpotPostAction.Report ? (Action)(() => ReportPost(post))
                : () => PromotePost(post);
            Label kebab = null;
            // kebab is declared first so the click lambda can pass the button itself as the tip's
            // anchor.
            kebab = UITK.Btn("fa ss-kebab", KebabGlyph, () => BdTip.Show(kebab, null, null, label, act));
            return kebab;
        }

        /// <summary>
        /// The thread's display style is its open state. Closing closes the SpotThread stored in
        /// userData, clears the area and hides it; opening builds a fresh list, model and reply row
        /// each time.
        /// </summary>
        private void ToggleThread(SpotPost post, VisualElement thread, Label count)
        {
            if (thread.style.display == DisplayStyle.Flex)
            {
                (thread.userData as SpotThread)?.Close();
                thread.userData = null;
                thread.style.display = DisplayStyle.None;
                thread.Clear();
                return;
            }
            thread.style.display = DisplayStyle.Flex;
            VisualElement list = UITK.E("ss-thread-list");
            thread.Add(list);
            SpotThread model = presenter.NewThread(post);
            thread.userData = model;
            // Changed(true) shows the "…" placeholder, and Changed(false) renders the model's
            // comments.
            model.Changed += loading =>
            {
                if (loading)
                {
                    list.Clear();
                    list.Add(Loading());
                    return;
                }
                RenderThread();
            };
            // The pill count is updated from the post whenever the model reports new replies.
            model.RepliesChanged += () => count.text = post.Replies.ToString();
            model.Start();
            void RenderThread()
            {
                list.Clear();
                IReadOnlyList<SpotPost> all = model.All;
                if (all.Count == 0)
                {
                    list.Add(UITK.L("empty-note muted", T._("No comment yet.")));
                    return;
                }
                // Only comments from model.From onward are shown, with a "View more" button that
                // expands the model when earlier ones are hidden.
                int from = model.From;
                if (from > 0)
                    list.Add(UITK.Btn("ss-thread-more", T._("View more") + " ›", model.Expand));
                for (int i = from; i < all.Count; i++)
                    list.Add(ThreadRow(all[i]));
            }
            VisualElement reply = UITK.E("cin ss-reply");
            TextField input = new TextField();
            input.value = "";
            input.style.flexGrow = 1f;
            Mentions mentions = null;
            Action send = () =>
            {
                string text = (input.value ?? "").Trim();
                if (!SpotThread.CanSend(text)) return;
                text = mentions.Encode(text);
                mentions.Reset();
                input.value = "";
                model.Send(text);
            };
            input.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) send();
            });
            reply.Add(input);
            reply.Add(UITK.SmileyButton(input));
            reply.Add(UITK.Btn("btn primary", T._("Send"), send));
            // Mentions in a thread reply look up taggable players for this post's ID.
            mentions = new Mentions(presenter, input, reply, () => post.ID);
            thread.Add(reply);
            UITK.Once(input, () => input.Focus(), 60);
        }

        /// <summary>
        /// A compact comment row for the inline thread: avatar, name, date and optional like
        /// toggle, then the text.
        /// </summary>
        private VisualElement ThreadRow(SpotPost c)
        {
            VisualElement row = UITK.E("ss-c");
            VisualElement av = UITK.Avatar(c.Player, "ss-c-av");
            if (c.Player != null) UITK.OnClick(av, () => nav.ShowProfile(c.Player));
            row.Add(av);
            VisualElement body = UITK.E("ss-c-body");
            VisualElement top = UITK.E("ss-c-top");
            top.Add(UITK.L("ss-c-name", c.Player != null ? c.Player.Name : "?"));
            top.Add(UITK.L("ss-c-date", TimeAgo(c.DatePost)));
            if (c.Likable) top.Add(LikeToggle(c));
            body.Add(top);
            if (!string.IsNullOrEmpty(c.Text))
                body.Add(StaffSmileys.LinkedRichText("spot-text", c.Text, c.Player));
            row.Add(body);
            return row;
        }

        private static string ShareCount(SpotPost p)
        {
            return SpotWallPresenter.CountText(p.Shared);
        }

        /// <summary>
        /// Turns a counter label into its own click target; stopping propagation keeps the
        /// enclosing like or share toggle from firing. The presenter can refuse to open the list.
        /// </summary>
        private void OpensPlayers(Label counter, SpotPost post, bool sharers = false)
        {
            counter.pickingMode = PickingMode.Position;
            counter.AddToClassList("spot-act-n");
            counter.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                if (!presenter.CanOpenPeople(post, sharers)) return;
                UITK.ClickSFX();
                ShowPeople(post, sharers);
            });
        }

        /// <summary>
        /// The presenter loads the list while the people sheet opens above the other sheets.
        /// </summary>
        private void ShowPeople(SpotPost post, bool sharers)
        {
            presenter.OpenPeople(post, sharers);
            OpenSheet(peopleSheet);
            peopleSheet.BringToFront();
        }

        /// <summary>
        /// The empty note appears only when nothing was loaded and no further page exists;
        /// otherwise a trailing "…" row marks that more pages exist.
        /// </summary>
        private void RenderPeople()
        {
            peopleBody.Clear();
            if (presenter.People.Count == 0 && !presenter.PeopleHasNext)
            {
                peopleBody.Add(UITK.L("empty-note muted", T._("No player to show.")));
                return;
            }
            foreach (Player p in presenter.People)
                peopleBody.Add(PeopleRow(p));
            if (presenter.PeopleHasNext)
                peopleBody.Add(Loading());
        }

        private void MaybeLoadPeople()
        {
            if (peopleScroll == null) return;
            if (presenter.PeopleLoading || !presenter.PeopleHasNext) return;
            float viewportH = peopleScroll.contentViewport.layout.height;
            float contentH = peopleScroll.contentContainer.layout.height;
            // Unlike the wall and comments, this loads when the content does not overflow the
            // viewport. Together with PeopleProbe, that fills a short list page by page.
            if (contentH > viewportH && peopleScroll.scrollOffset.y < contentH - viewportH - 240f) return;
            presenter.LoadMorePeople();
        }

        private VisualElement PeopleRow(Player p)
        {
            VisualElement row = UITK.E("dm-row");
            row.Add(UITK.Avatar(p, "da"));
            VisualElement body = UITK.E("db");
            VisualElement name = UITK.E("dn");
            name.Add(UITK.L(null, p.Name));
            VisualElement cert = UITK.CertBadge(p, "nm-cert");
            if (cert != null) name.Add(cert);
            if (p.HasPresence)
                name.Add(UITK.PresenceDot(p.IsOnline));
            body.Add(name);
            body.Add(UITK.L("dp", (string.IsNullOrEmpty(p.Grade) ? "" : p.Grade + " · ") + T._("Lv.{0}", BradaRio.ToDisplayedLevel(p.LevelNumber))));
            row.Add(body);
            // No follow button on your own row. The follow click stops propagation so it does not
            // also reach the row's profile handler, and the callback redraws the glyph and primary
            // style from p.Followed.
            if (p.ID != presenter.MyId)
            {
                Label fb = UITK.Btn(p.Followed ? "btn sm round" : "btn sm round primary",
                    p.Followed ? FollowedGlyph : FollowGlyph);
                fb.RegisterCallback<ClickEvent>(e =>
                {
                    e.StopPropagation();
                    presenter.ToggleFollow(p, false, () =>
                    {
                        fb.text = p.Followed ? FollowedGlyph : FollowGlyph;
                        fb.EnableInClassList("primary", !p.Followed);
                    });
                });
                CtaSweep.Register(fb);
                row.Add(fb);
            }
            UITK.OnClick(row, () => nav.ShowProfile(p));
            return row;
        }

        private void HidePeople()
        {
            // Does nothing before Build, without a people sheet, or when it is not open. The
            // presenter is closed immediately, and the "on" class is removed only when the close
            // animation finishes.
            if (!built || peopleSheet == null || !peopleSheet.ClassListContains("on")) return;
            presenter.ClosePeople();
            UITK.CloseSheet(null, peopleSheet, () =>
            {
                peopleSheet.RemoveFromClassList("on");
                // The scrim and root picking are released only when neither the comments nor the
                // wall sheet is still open.
                if (commentsSheet.ClassListContains("on")) return;
                if (wallSheet != null && wallSheet.ClassListContains("on")) return;
                scrim.RemoveFromClassList("on");
                root.pickingMode = PickingMode.Ignore;
            }, 240);
        }

        private static string TimeAgo(long ts)
        {
            // The age is the difference between AcuteUtils.Timestamp and the post time. A negative
            // n means the key takes no number and is translated as is.
            string key = SpotWallPresenter.AgeKey(AcuteUtils.Timestamp - ts, out long n);
            return n >= 0 ? T._(key, n) : T._(key);
        }

        private VisualElement Loading()
        {
            // The shared "…" placeholder row used at list tails and during resets.
            return UITK.L("empty-note muted", "…");
        }

        private void OpenSheet(VisualElement sheet)
        {
            // Cancels any close still pending on this sheet, so reopening it during its closing
            // animation is not undone by the old callback. The root then starts catching input and
            // the scrim appears.
            UITK.CancelClose(sheet);
            root.pickingMode = PickingMode.Position;
            scrim.AddToClassList("on");
            sheet.AddToClassList("on");
            UITK.SheetIn(sheet);
        }

        // One 3D stage per scroll view, released when that scroll view leaves the panel.
        private Card3DStage StageFor(ScrollView sv)
        {
            // Reuses the stage already tied to this scroll view; otherwise it creates a new stage
            // named from the current count with the next offset.
            if (cardStages.TryGetValue(sv, out Card3DStage stage)) return stage;
            GameObject prefab = ShowcaseCardPrefab();
            stage = new Card3DStage(this, prefab, nextStageOffset, "SpotCards" + cardStages.Count);
            nextStageOffset += 1000f;
            cardStages[sv] = stage;
            Card3DStage owned = stage;
            // A re-attached scroll view gets a new stage, while the old detach handler stays
            // registered. The s == owned check keeps that old handler from removing the newer
            // stage's entry.
            sv.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                if (cardStages.TryGetValue(sv, out Card3DStage s) && s == owned) cardStages.Remove(sv);
                owned.Release();
            });
            return stage;
        }

        private VisualElement RealCard(Card c, int level, string state)
        {
            return RealCard(c, level, state, 0);
        }

        /// <summary>
        /// Builds an empty cell that fills itself when attached: with no ancestor ScrollView it
        /// stays empty, and with an unavailable stage it falls back to a flat card tile. Otherwise
        /// the card joins the scroll view's 3D stage, with level 0 or less mapped to LevelMax.
        /// </summary>
        private VisualElement RealCard(Card c, int level, string state, int serial)
        {
            VisualElement cell = UITK.E("cc-sc cc-sc-3d");
            UITK.Card3D.DriveCellHeight(cell);
            Card3DStage mounted = null;
            cell.RegisterCallback<AttachToPanelEvent>(_ =>
            {
                ScrollView sv = cell.GetFirstAncestorOfType<ScrollView>();
                if (sv == null) return;
                Card3DStage stage = StageFor(sv);
                if (!stage.Available) { cell.Add(UITK.CardTile(c, level, state)); return; }
                VisualElement layer = sv.contentViewport;
                // The stage's render layer lives in the viewport and is placed after its existing
                // children.
                stage.EnsureLayer(layer, layer.childCount, "card3d-rt");
                bool parked = false;
                for (VisualElement p = cell.hierarchy.parent; p != null && !parked; p = p.hierarchy.parent)
                    parked = p.ClassListContains("home-locked");
                stage.Add(cell, new CardInCollection(c, level > 0 ? level : c.LevelMax, state, serial));
                // Cells already marked with the pedestal class also get a pedestal in the stage.
                if (cell.ClassListContains("cc-sc--ped"))
                    stage.AddPedestal(cell);
                stage.StartTick(layer);
                mounted = stage;
            });
            // Detaching removes the card from the stage it joined, and clearing mounted makes a
            // second detach do nothing.
            cell.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                mounted?.Remove(cell);
                mounted = null;
            });
            UITK.OnClick(cell, () => nav.ShowCardInfos(c, level, state));
            return cell;
        }

        /// <summary>
        /// Closes the people and comments sheets before the wall. Only the wall close passes the
        /// scrim to CloseSheet, and its callback also releases the scrim and root picking.
        /// </summary>
        public void Hide()
        {
            if (!built) return;
            HidePeople();
            HideComments();
            if (!wallSheet.ClassListContains("on")) return;
            UITK.CloseSheet(scrim, wallSheet, () =>
            {
                scrim.RemoveFromClassList("on");
                wallSheet.RemoveFromClassList("on");
                root.pickingMode = PickingMode.Ignore;
            }, 240);
        }

        private void HideComments()
        {
            if (!built || !commentsSheet.ClassListContains("on")) return;
            // StyleKeyword.Null drops the inline display None set by ShowComments, so the
            // stylesheet again decides the wall's display.
            if (wallSheet != null) wallSheet.style.display = StyleKeyword.Null;
            UITK.CloseSheet(null, commentsSheet, () =>
            {
                commentsSheet.RemoveFromClassList("on");
                // The scrim stays when the wall is still open underneath.
                if (wallSheet.ClassListContains("on")) return;
                scrim.RemoveFromClassList("on");
                root.pickingMode = PickingMode.Ignore;
            }, 240);
            // The presenter is told right away, not when the close animation ends.
            presenter.CloseComments();
        }

        private void LoadRemote(string url, VisualElement ve)
        {
            UITK.LoadRemote(url, ve);
        }

        /// <summary>
        /// Adapter between the presenter's data interface and the game's managers. Every load and
        /// action is forwarded, with view.gameObject passed where the manager takes an owner.
        /// </summary>
        private sealed class SpotData : ISpotWallData
        {
            private readonly SpotUITKView view;

            public SpotData(SpotUITKView view)
            {
                this.view = view;
            }

            public int MyId { get { return PlayerMng.Instance.Player.ID; } }
            public int FollowersCount { get { return SpotMng.Instance.FollowersCount; } }
            public int FollowedCount { get { return SpotMng.Instance.FollowedCount; } }

            public void LoadPosts(int page, Action<List<SpotPost>, bool> done)
            {
                // Only the post list and hasNext are forwarded; the follower numbers in the reply
                // are dropped, and the count properties read them live from SpotMng.
                SpotMng.Instance.LoadSpotPosts(view.gameObject, page, (posts, followers, followed, hasNext) => done(posts, hasNext));
            }

            public void LoadComments(int postId, int page, Action<List<SpotPost>, bool> done)
            {
                SpotMng.Instance.LoadSpotComments(view.gameObject, postId, page, (list, hasNext) => done(list, hasNext));
            }

            public void LoadPostPlayers(bool sharers, int postId, int page, Action<List<Player>, bool> done)
            {
                SpotMng.Instance.LoadPostPlayers(sharers, postId, page, (list, total, hasNext) => done(list, hasNext));
            }

            public void LoadTaggablePlayers(int postId, string search, Action<List<Player>> done)
            {
                SpotMng.Instance.LoadTaggablePlayers(postId, search, done);
            }

            public void Like(int postId, Action done) { SpotMng.Instance.LikeSpotPost(view.gameObject, postId, done); }
            public void Dislike(int postId, Action done) { SpotMng.Instance.DislikeSpotPost(view.gameObject, postId, done); }
            public void Share(int postId, Action done) { SpotMng.Instance.ShareSpotPost(view.gameObject, postId, done); }
            public void Unshare(int postId, Action done) { SpotMng.Instance.UnshareSpotPost(view.gameObject, postId, done); }
            public void Publish(string text, Action done) { SpotMng.Instance.PublishSpotPost(view.gameObject, text, done); }
            public void PublishWithImage(string text, string b64, string ext, Action done) { SpotMng.Instance.PublishWithImageSpotPost(view.gameObject, text, b64, ext, done); }
            public void Comment(int postId, string text, Action done) { SpotMng.Instance.CommentSpotPost(view.gameObject, postId, text, done); }
            public void Follow(Player p, Action done) { CommunityHandler.FollowPlayer(p, done); }
            public void Unfollow(Player p, Action done) { CommunityHandler.UnfollowPlayer(p, done); }

            /// <summary>
            /// The key combines the current player's ID and the post ID, so each account keeps its
            /// own last-seen marker per post.
            /// </summary>
            private static string SeenKey(int postId)
            {
                return "SPOT_SEEN_" + PlayerMng.Instance.Player.ID + "_" + postId;
            }

            public int LastSeenComment(int postId)
            {
                // Returns 0 for a post never opened on this account.
                return SaveHandler.GetValue<int>(SeenKey(postId), 0);
            }

            public void SetLastSeenComment(int postId, int commentId)
            {
                SaveHandler.SetValue(SeenKey(postId), commentId);
            }

            public bool IsPromotable(SpotPost post)
            {
                return SpotPromotionUITKView.IsPromotable(post);
            }
        }

        /// <summary>
        /// Adapter for the presenter's navigation interface; each member opens another view or
        /// plays a sound.
        /// </summary>
        private sealed class SpotNavigation : ISpotWallNavigation
        {
            private readonly SpotUITKView view;

            public SpotNavigation(SpotUITKView view)
            {
                this.view = view;
            }

            public void Report(SpotPost post)
            {
                // Does nothing when the player-actions view has no instance; the chosen reason is
                // reported with the "spotPost" kind and the post ID.
                PlayerActionsUITKView.Instance?.ShowReportReasons(reason =>
                    ModerationHandler.Report("spotPost", post.ID, reason));
            }

            public void Promote(SpotPost post, Action onBought)
            {
                SpotPromotionUITKView.ShowForPost(post, onBought);
            }

            public void Confirm(string titleKey, string textKey, Action yes)
            {
                GenericPopupView.Instance.Show(T._(titleKey), T._(textKey), yes, null, false);
            }

            public void PlayLikeSound()
            {
                SoundMng.Instance.PlaySFX("spot_like", 1f);
            }

            public void PickImage(Action<string, string> picked)
            {
                PickSpotImage(picked);
            }

            public void ShowProfile(Player p)
            {
                PopupsMng.Instance.ShowProfile(p);
            }

            public void ShowRewards(List<Reward> rewards)
            {
                LightRewardsView.Instance.ShowRewards(rewards);
            }

            public void ShowCardInfos(Card c, int level, string state)
            {
                InfoCardView.Instance.ShowCardInfos(c, "#infos", level, state);
            }
        }

        /// <summary>
        /// @-mention autocomplete for one text field. It debounces edits, looks up taggable
        /// players, shows a suggestion list above the anchor row and remembers picked names so
        /// Encode can turn them into tagging markup.
        /// </summary>
        private sealed class Mentions
        {
            /// <summary>
            /// A query runs 250 ms after the last edit; each edit pauses the previously scheduled
            /// query.
            /// </summary>
            private const int DebounceMs = 250;
            private static readonly Regex QueryRegex = new Regex(@"(?:^|\s)@([^\s@\[\]]{0,30})$");

            private readonly SpotWallPresenter presenter;
            private readonly TextField input;
            private readonly VisualElement anchor;
            private readonly Func<int> postID;
            private readonly ScrollView list;
            /// <summary>
            /// Maps each picked display name to its player ID; picking the same name again keeps
            /// the last ID.
            /// </summary>
            private readonly Dictionary<string, int> picks = new Dictionary<string, int>();
            private IVisualElementScheduledItem pending;
            private int atIndex = -1;
            private int queryEnd = -1;
            /// <summary>
            /// Each query stamps a sequence number, and replies carrying an older number are
            /// ignored. Close also bumps it, so a reply arriving after closing is dropped.
            /// </summary>
            private int requestSeq;
            /// <summary>
            /// Set while Pick writes the field, so inserting a name does not schedule a new query.
            /// </summary>
            private bool inserting;

            public Mentions(SpotWallPresenter presenter, TextField input, VisualElement anchor, Func<int> postID)
            {
                this.presenter = presenter;
                this.input = input;
                this.anchor = anchor;
                this.postID = postID;
                list = new ScrollView(ScrollViewMode.Vertical);
                list.AddToClassList("spot-mention-list");
                list.verticalScrollerVisibility = ScrollerVisibility.Hidden;
                list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                UITK.EnableDragScroll(list);
                list.style.display = DisplayStyle.None;
                input.RegisterValueChangedCallback(_ =>
                {
                    if (inserting) return;
                    pending?.Pause();
                    pending = input.schedule.Execute(Query).StartingIn(DebounceMs);
                });
            }

            private void Query()
            {
                string text = input.value ?? "";
                // Only the text before the clamped caret is searched. An empty query after a bare
                // "@" still matches and is sent as an empty search.
                int caret = Mathf.Clamp(input.cursorIndex, 0, text.Length);
                Match m = QueryRegex.Match(text.Substring(0, caret));
                if (!m.Success) { Close(); return; }
                // atIndex and queryEnd mark the span from the @ to the caret, which Pick later
                // replaces.
                atIndex = m.Groups[1].Index - 1;
                queryEnd = caret;
                int seq = ++requestSeq;
                presenter.LoadTaggable(postID(), m.Groups[1].Value, players =>
                {
                    if (seq != requestSeq) return;
                    Render(players);
                });
            }

            /// <summary>
            /// Shows at most 50 rows. The list is inserted just before the anchor in the anchor's
            /// parent the first time; when the anchor has no parent yet, it is only made visible.
            /// </summary>
            private void Render(List<Player> players)
            {
                list.Clear();
                if (players == null || players.Count == 0) { Close(); return; }
                foreach (Player p in players.Take(50))
                {
                    VisualElement row = UITK.E("spot-mention-row");
                    row.Add(UITK.Avatar(p, "spot-mention-av"));
                    row.Add(UITK.L("spot-mention-name", p.Name));
                    Player picked = p;
                    UITK.OnClick(row, () => Pick(picked));
                    list.Add(row);
                }
                if (list.parent == null && anchor.parent != null)
                    anchor.parent.Insert(anchor.parent.IndexOf(anchor), list);
                list.style.display = DisplayStyle.Flex;
                list.scrollOffset = Vector2.zero;
            }

            private void Pick(Player p)
            {
                string text = input.value ?? "";
                // The text may have changed since the query, so the stored span is checked and the
                // list just closes when it no longer fits.
                if (atIndex < 0 || queryEnd > text.Length || atIndex >= queryEnd) { Close(); return; }
                string name = p.Name ?? "";
                string insert = "@" + name + " ";
                inserting = true;
                // Replaces the span with "@Name " while keeping the rest. With "hi @al there",
                // atIndex 3 and queryEnd 6, picking Alice gives "hi @Alice  there" and a caret at
                // 3 + 7 = 10.
                input.value = text.Substring(0, atIndex) + insert + text.Substring(queryEnd);
                inserting = false;
                int caret = atIndex + insert.Length;
                input.Focus();
                input.SelectRange(caret, caret);
                picks[name] = p.ID;
                Close();
            }

            private void Close()
            {
                requestSeq++;
                pending?.Pause();
                atIndex = -1;
                list.style.display = DisplayStyle.None;
            }

            public string Encode(string text)
            {
                if (string.IsNullOrEmpty(text) || picks.Count == 0) return text;
                foreach (KeyValuePair<string, int> kv in picks.OrderByDescending(k => k.Key.Length))
                    text = Regex.Replace(text, "@" + Regex.Escape(kv.Key) + @"(?![\w\-])",
                        "[tagging]" + kv.Value + "[/tagging]");
                return text;
            }

            /// <summary>
            /// Drops the picked names and closes the list; the send handlers call it right after
            /// Encode.
            /// </summary>
            public void Reset()
            {
                picks.Clear();
                Close();
            }
        }
    }
}
