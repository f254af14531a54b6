/*
 * Builds its presenter lazily on the first read of Presenter, from OnEnable or any button handler,
 * and turns each Changed flag into Unity UI work: tab sprites and group visibility, clearing the
 * friends list, filling the suggestion avatars, and adding one prefab per loaded player. Button
 * and scroll handlers only forward to the presenter. The nested host gives the presenter
 * singletons for counts, unlocks, paged loads, delays and navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UR.Game.Screens;
using UR.Game.Screens.Community;

/// <summary>
/// Composition-root bridge. Presenter-backed state, tab models, sprites, friends group and discord action
/// stay in presenter/composition; friend prefabs, page fill and suggestions stay here.
/// </summary>
public class CommunityView : MonoBehaviour, ICommunityViewCompositionHost
{
    /// <summary>
    /// Each tab image gets one of the three state sprites below; the composition decides which, and
    /// reads them back through StateSprite.
    /// </summary>
    [Header("Button Sprites")]
    [SerializeField] UnityEngine.UI.Image followersBtnImg;
    [SerializeField] UnityEngine.UI.Image followedBtnImg;
    [SerializeField] UnityEngine.UI.Image clubzBtnImg;
    [SerializeField] private Sprite normalBtnSprite;
    [SerializeField] private Sprite selectedBtnSprite;
    [SerializeField] private Sprite disabledBtnSprite;

    [Header("Buttons")]
    [SerializeField] private Image followersBtn;
    [SerializeField] private Image followedBtn;
    [SerializeField] private Image clubsBtn;

    [Header("Friends")]
    [SerializeField] private GameObject friendsGroup;
    [SerializeField] private UnityEngine.UI.ScrollRect friendsScroll;
    [SerializeField] private Transform friendsLayout;
    [SerializeField] private GameObject friendsPrefab;
    [SerializeField] private GameObject friendsLoader;
    [SerializeField] private TextMeshProUGUI noFriendsText;

    [Header("Suggestions")]
    [SerializeField] private AvatarPrefab[] onlineFriendsAvatars;

    [Header("Subtitles")]
    [SerializeField] private GameObject suggestionsText;
    [SerializeField] private GameObject followedText;

    [Header("Clubs")]
    [SerializeField] private GameObject warNotification;

    /// <summary>
    /// Both stay null until Init runs, so any code that uses them directly must run after Presenter
    /// has been read once.
    /// </summary>
    ICommunityViewComposition composition;
    CommunityPresenter presenter;

    /// <summary>
    /// Explicit interface implementation, so the composition can reach the private sprite lookup
    /// without it becoming public.
    /// </summary>
    Sprite ICommunityViewCompositionHost.StateSprite(TabButtonState state) => StateSprite(state);

    public CommunityPresenter Presenter => presenter ?? Init();

    CommunityPresenter Init()
    {
        // The composition is picked for the current UI platform and receives this view as its
        // host.
        composition = CreateComposition(NewUI.UiPlatforms.Current());
        presenter = new CommunityPresenter(new CommunityHost());
        presenter.Changed += OnPresenterChanged;
        return presenter;
    }

    ICommunityViewComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<ICommunityViewCompositionHost, ICommunityViewComposition>(p, this);

    /// <summary>
    /// The null check covers a view destroyed before anything ever read Presenter.
    /// </summary>
    void OnDestroy() => presenter?.Dispose();

    Sprite StateSprite(TabButtonState state)
    {
        switch (state)
        {
            case TabButtonState.Selected: return selectedBtnSprite;
            case TabButtonState.Disabled: return disabledBtnSprite;
            // Any state other than Selected or Disabled falls back to the normal sprite.
            default: return normalBtnSprite;
        }
    }

    /// <summary>
    /// Reading or writing these creates the presenter if it does not exist yet.
    /// </summary>
    public bool ForceToFollowed { get => Presenter.ForceToFollowed; set => Presenter.ForceToFollowed = value; }
    public bool ForceToClubs { get => Presenter.ForceToClubs; set => Presenter.ForceToClubs = value; }

    protected void OnEnable() => Presenter.Enter();

    /// <summary>
    /// The change value is a flag set, so one call can run several blocks, always in the order Tab,
    /// FreshList, Suggestions, Page; for example FreshList with Page clears the list and then fills
    /// it.
    /// </summary>
    void OnPresenterChanged(CommunityChange c)
    {
        if ((c & CommunityChange.Tab) != 0)
        {
            warNotification.SetActive(presenter.WarNotification);
            // Subtitles are changed only on the Friends tab; other tabs leave them as they were.
            if (presenter.Tab == CommunityTab.Friends)
            {
                suggestionsText.gameObject.SetActive(presenter.SubtitlesVisible);
                followedText.gameObject.SetActive(presenter.SubtitlesVisible);
            }
            followersBtnImg.sprite = composition.ButtonSprite(presenter.FollowersButton);
            followedBtnImg.sprite = composition.ButtonSprite(presenter.FollowedButton);
            clubzBtnImg.sprite = composition.ButtonSprite(presenter.ClubsButton);
            RefreshCurrentGroup();
            RefreshButtons();
        }
        if ((c & CommunityChange.FreshList) != 0)
        {
            // A fresh list shows the loader, hides the empty text, destroys old entries and
            // scrolls back to the top, where 1 is the top of a vertical ScrollRect.
            friendsLoader.SetActive(true);
            noFriendsText.gameObject.SetActive(false);
            ClearFriends();
            friendsScroll.verticalNormalizedPosition = 1f;
        }
        if ((c & CommunityChange.Suggestions) != 0)
        {
            // The index counts every suggestion, but only those that have a matching avatar slot
            // are shown: with 5 suggestions and 3 avatars only the first 3 are filled, and slots
            // with no suggestion are left untouched.
            int i = 0;
            foreach (Player sug in presenter.Suggestions)
            {
                if (onlineFriendsAvatars.Count() > i)
                {
                    onlineFriendsAvatars[i].gameObject.SetActive(true);
                    onlineFriendsAvatars[i].SetPlayer(sug);
                    ImageAPI.LoadImage(onlineFriendsAvatars[i].gameObject, sug.PictureURL, onlineFriendsAvatars[i].AvatarImg, null, true, false);
                    onlineFriendsAvatars[i].SetOnClick(() => presenter.OpenProfile(sug));
                }
                i++;
            }
        }
        if ((c & CommunityChange.Page) != 0)
        {
            friendsLoader.SetActive(false);
            foreach (Player friend in presenter.LastPage)
                Instantiate(friendsPrefab, friendsLayout, false).GetComponent<FollowerPrefab>().SetPlayer(friend, null);
            // The empty text shows only when the layout has no children; its message comes from
            // the presenter's key, passed through T._.
            noFriendsText.gameObject.SetActive(friendsLayout.childCount < 1);
            noFriendsText.text = T._(presenter.EmptyKey);
            // This runs only for follower pages; followedText is then shown when the list has
            // entries and the presenter is not on followers.
            if (presenter.LastPageIsFollowers)
                followedText.SetActive(friendsLayout.childCount > 0 && !presenter.IsFollowers);
        }
    }

    public void OnBack() => Presenter.Back();
    public void OnFollowers() => Presenter.OnFollowers();
    public void OnFollowed() => Presenter.OnFollowed();

    public void ShowFriends(bool fresh = true) => Presenter.ShowFriends(fresh);

    /// <summary>
    /// Passes true once the view is within the bottom 10%, since 0 is the bottom of a vertical
    /// ScrollRect.
    /// </summary>
    public void OnFriendsScroll() => Presenter.Scrolled(friendsScroll.verticalNormalizedPosition < 0.1f);

    void ClearFriends() { foreach (Transform p3 in friendsLayout) Destroy(p3.gameObject); }

    public void OnDiscordBtn() => Presenter.Discord();
    public void RefreshCurrentGroup() => friendsGroup.SetActive(Presenter.Tab == CommunityTab.Friends);
    public void RefreshButtons() { }
    public void OnMoreInfos() => Presenter.MoreInfos();
    public void OnAddFriends() => Presenter.AddFriends();
    public void OnClubs() => Presenter.OnClubs();

    /// <summary>Binds the presenter to the HomeScene seams; the presenter touches this abstraction only.</summary>
    sealed class CommunityHost : ICommunityHost
    {
        /// <summary>
        /// WarRunning is false when the player has no club.
        /// </summary>
        public int FollowersCount => SpotMng.Instance.FollowersCount;
        public bool ClubsUnlocked { get { return ClintCityPassView.Instance.IsFeatureUnlocked(PassFeature.ACCESS_CLUBZ_COMMUNITY); } }
        public bool WarRunning { get { return PlayerMng.Instance.Player.Club != null && PlayerMng.Instance.Player.Club.IsPlayingWars; } }

        public void EnterScreen()
        {
            HomeScene.Instance.ShowBricksBackground();
            SoundMng.Instance.PlayMusic("music_home_*", true, true, false, 1f);
        }
        /// <summary>
        /// The page number and the has-next flag pass through unchanged; the lambdas only adapt the
        /// callback shape.
        /// </summary>
        public void LoadFollowers(int page, Action<List<Player>, bool> done) =>
            CommunityHandler.LoadFollowers((followers, hasNext) => done(followers, hasNext), page);
        public void LoadFollowed(int page, Action<List<Player>, bool> done) =>
            CommunityHandler.LoadFollowed((followed, hasNext) => done(followed, hasNext), page);
        /// <summary>
        /// Suggestions always ask for page 0, and the has-next flag is dropped.
        /// </summary>
        public void LoadSuggested(Action<List<Player>> done) =>
            CommunityHandler.LoadSuggestedFollows((suggested, hasNextPage) => done(suggested), 0);

        /// <summary>
        /// Uses a LeanTween delayed call to run the action after the given number of seconds.
        /// </summary>
        public void After(float seconds, Action then) => LeanTween.delayedCall(seconds, then);

        // navigation
        public void GoHome() => HomeScene.Instance.OnHome(false);
        public void OpenUrl(string url) => LinkURL.OpenURL(url, true);
        public void OpenSitePage(string path) => LinkURL.OpenSitePage(path, false);
        public void ShowFindPlayer()
        {
            PlayerActionsUITKView.Instance.ShowFindPlayer();
        }
        public void ShowProfile(Player p) => ProfileUITKView.Instance.Show(p, false);
    }
}
