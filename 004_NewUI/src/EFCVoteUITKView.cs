/*
 * A UI Toolkit bottom sheet for voting on EFC characters: the view builds its elements once, sends
 * user actions to an EFCVotePresenter, and redraws when the presenter raises Changed. Awake
 * creates the presenter with a services adapter and a platform-specific composition. Start waits
 * for the UIDocument's root element and then mounts the composition, which calls back into
 * MountSheet through the host interface. Show is ignored until MountSheet has set built. An Opened
 * change shows a placeholder and slides the sheet in, and a Loaded change redraws the subtitle and
 * rows. Loading, voting, card lookup and confirmation go through the nested services class.
 */
using System.Collections;
using System.Collections.Generic;
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.EFCVote;

public class EFCVoteUITKView : MonoBehaviour, IEFCVoteUITKViewCompositionHost
{
    /// <summary>
    /// Assigned in Awake, so it refers to the most recently awakened view.
    /// </summary>
    public static EFCVoteUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    [SerializeField] private StyleSheet themeStyleSheet;
    /// <summary>
    /// body is the container emptied and refilled on every open and render; scroll is the same
    /// element as the sheet's scroll wrap, kept so Open can reset its offset.
    /// </summary>
    VisualElement root, scrim, sheet, body;
    ScrollView scroll;

    // header subtitle "x votes left" — mutated live without a relayout
    Label subLbl;

    /// <summary>
    /// Set only at the end of MountSheet; Show and Hide check it so calls made before mounting do
    /// nothing instead of touching null elements.
    /// </summary>
    bool built;

    // the vote state machine
    EFCVotePresenter presenter;
    IEFCVoteUITKViewComposition composition;

    void IEFCVoteUITKViewCompositionHost.MountSheet() { MountSheet(); }

    public EFCVotePresenter Presenter => presenter;

    void Awake()
    {
        Instance = this;
        // The services adapter holds this view so its confirmation popup can reach the private
        // presenter and call Vote.
        presenter = new EFCVotePresenter(new EFCVoteServices(this));
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
    }

    void OnDestroy() => presenter?.Dispose();

    IEFCVoteUITKViewComposition CreateComposition(UiPlatform p) => UiCompositions.Create<IEFCVoteUITKViewCompositionHost, IEFCVoteUITKViewComposition>(p, this);

    IEnumerator Start()
    {
        // UIDocument builds its visual tree on a later frame
        while (document == null || document.rootVisualElement == null) yield return null;
        composition.Mount();
    }

    void MountSheet()
    {
        root = document.rootVisualElement;
        // Clearing first means a second mount replaces the tree rather than stacking a duplicate
        // sheet.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // While closed the root ignores picking so clicks pass through to the game; Open switches
        // it to Position and FinishClose switches it back.
        root.pickingMode = PickingMode.Ignore;

        scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        // message sheet: header SUB · CloseX over a scrollable list
        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));

        var head = UITK.E("sh-head");
        var headText = UITK.E(null);
        headText.style.flexGrow = 1;
        headText.Add(UITK.L("h3", T._("EFC vote")));
        subLbl = UITK.L("sub", "");
        headText.Add(subLbl);
        head.Add(headText);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        var scrollWrap = UITK.SheetScroll();
        scrollWrap.style.flexGrow = 1;
        scrollWrap.style.minHeight = 0;
        scroll = scrollWrap;
        body = UITK.E(null);
        scrollWrap.Add(body);
        sheet.Add(scrollWrap);
        UITK.EnableSheetSwipe(scrollWrap, sheet, Hide);

        root.Add(sheet);
        built = true;
    }

    // ---------- open / render ---------------------------------------

    public void Show() { if (!built) return; presenter.Show(); }

    void OnPresenterChanged(EFCVoteChange change)
    {
        // change is a flag set, so Opened and Loaded can arrive together; the placeholder is then
        // replaced at once by Render.
        if ((change & EFCVoteChange.Opened) != 0)
        {
            body.Clear();
            body.Add(UITK.L("empty-note muted", "…"));
            Open();
        }
        if ((change & EFCVoteChange.Loaded) != 0) Render();
    }

    void Render()
    {
        body.Clear();
        // Three cases: an empty SubKey clears the subtitle; an open vote formats the key with
        // VotesLeft, e.g. 3 fills its placeholder with 3; otherwise the key is translated alone.
        subLbl.text = presenter.SubKey == "" ? "" : presenter.IsVoteOpen ? T._(presenter.SubKey, presenter.VotesLeft) : T._(presenter.SubKey);

        if (presenter.Rows.Count == 0)
        {
            body.Add(UITK.L("empty-note muted", T._("Nothing to vote.")));
            return;
        }
        foreach (var r in presenter.Rows)
            body.Add(VoteRow(r));
    }

    /// <summary>
    /// A row has the clan crest, the card name or "#" plus the character id when no card was found,
    /// a banned or staying status, the player's own vote if any, and Stay/Ban buttons only when
    /// voting is allowed and the card exists.
    /// </summary>
    VisualElement VoteRow(EFCVoteRow r)
    {
        var card = r.Card;
        var row = UITK.E("efc-row");

        // art — clan crest, low-quality
        var art = UITK.E("art");
        if (card != null && card.Clan != null)
        {
            var clanSprite = ClansMng.Instance.GetClanSpriteLow(card.Clan, false);
            if (clanSprite != null)
            {
                art.style.backgroundImage = new StyleBackground(clanSprite);
                art.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            }
        }
        row.Add(art);

        var txt = UITK.E(null);
        txt.style.flexGrow = 1;
        txt.Add(UITK.L("dn-n", card != null ? card.Name : "#" + r.Character.CharacterID));
        txt.Add(UITK.RichText("dp", r.Banned ? "<color=#ef4444>" + T._("banned for now") + "</color>"
                                             : "<color=#4ade80>" + T._("will stay for now") + "</color>", 14));
        if (!string.IsNullOrEmpty(r.Voted))
            txt.Add(UITK.L("tiny t3", T._("You voted: {0}", r.Voted)));
        row.Add(txt);

        if (r.CanVote && card != null)
        {
            var actions = UITK.E("efc-actions");
            // Stay passes ban = false and Ban passes ban = true to AskVote.
            actions.Add(UITK.Btn("btn sm", T._("Stay"), () => presenter.AskVote(r, false)));
            actions.Add(UITK.Btn("btn sm red", T._("Ban"), () => presenter.AskVote(r, true)));
            // the row's card-info click would catch anything bubbling to it
            actions.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            row.Add(actions);
        }

        // Without a resolved card the row has no click handler.
        if (card != null)
            UITK.OnClick(row, () => InfoCardView.Instance.ShowCardInfos(card, "", card.LevelMax, "", false, null));
        return row;
    }

    void Open()
    {
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        // Every open starts the list at the top.
        scroll.scrollOffset = Vector2.zero;
    }

    public void Hide()
    {
        if (!built) return;
        // FinishClose runs after the 240 close and undoes what Open set.
        UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    // ========================================================================
    //  EFCVotePresenter host seams
    // ========================================================================
    private sealed class EFCVoteServices : IEFCVoteServices
    {
        private readonly EFCVoteUITKView view;
        public EFCVoteServices(EFCVoteUITKView view) { this.view = view; }

        public void LoadVotes(System.Action<bool, List<CharacterDataToVote>, int, VoteSummary, List<PlayerVotedCharacterData>, List<int>> done)
            => EFCVoteHandler.LoadEFCVotes(done);

        public void Vote(int characterId, bool ban, System.Action done)
            => EFCVoteHandler.DoEFCVote(characterId, ban, done);

        /// <summary>
        /// Returns null for ids missing from the collection; VoteRow then shows "#id" and omits the
        /// vote buttons.
        /// </summary>
        public Card FindCard(int characterId)
            => CardsDB.Instance.CollectionCards.ContainsKey(characterId)
                ? CardsDB.Instance.CollectionCards[characterId]
                : null;

        /// <summary>
        /// Confirming calls presenter.Vote with the same id and ban flag; null is passed as the
        /// second callback.
        /// </summary>
        public void AskConfirm(int characterId, string cardName, bool ban)
            => GenericPopupView.Instance.Show(
                T._("Vote confirmation"),
                ban ? T._("Are you sure you want to vote for {0} to get banned?", cardName)
                    : T._("Are you sure you want to vote for {0} to stay?", cardName),
                () => view.presenter.Vote(characterId, ban), null, false);
    }
}
