/*
 * Client-side access to the server's spot wall, as a Unity component reachable through a static
 * Instance. Every public method builds a parameter dictionary and passes an APICall with a
 * response lambda to API.DoSingleApiCall. That lambda parses the returned Data into strings,
 * SpotPost, Player or promotion objects, then calls the caller's delegate. Post and light-message
 * loads also update state read through the properties. Errors are handled per method: a silent
 * return, a popup, an empty or null result, or a failure delegate. The three trailing classes
 * parse promotion offers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class SpotMng : MonoBehaviour
{
    /// <summary>
    /// Set in the constructor rather than in Awake, so it points at whichever SpotMng was
    /// constructed most recently.
    /// </summary>
    public static SpotMng Instance;

    public SpotMng() : base()
    {
        Instance = this;
    }

    /// <summary>
    /// Raised only from BuyPromotion, once the player reload it starts reports completion. It is
    /// static, so subscribers need no reference to an instance.
    /// </summary>
    public static event Action PlayerRefreshed;

    /// <summary>
    /// LoadLightSpotMessages replaces this list with a new one instead of clearing it. The property
    /// hands out the live list, so a caller that kept an earlier reference keeps the earlier
    /// contents.
    /// </summary>
    List<string> lightSpotMessages = new List<string>();
    int followersCount = 0;
    int followedCount = 0;
    /// <summary>
    /// Starts at -1 while the follower counts start at 0, so only this count can tell "no nbFriends
    /// received yet" apart from zero friends.
    /// </summary>
    int friendsCount = -1;

    public List<string> LightSpotMessages { get { return lightSpotMessages; } }
    public int FollowersCount { get { return followersCount; } }
    public int FollowedCount { get { return followedCount; } }
    public int FriendsCount { get { return friendsCount; } }

    // LIGHT messages

    public void LoadLightSpotMessages (GameObject caller, Action onLightSpotMessagesLoaded)
    {
        API.DoSingleApiCall
        (
            new APICall("spot.getLight", null,
            (Data data, ErrorsData errors) => {

                // On error the delegate is never called and the previously loaded messages stay in
                // place.
                if (errors != null && errors.HasErrors ()) {
                    return;
                }

                lightSpotMessages = new List<string> ();
                // Each entry is turned into text with ToString, so messages are stored as strings
                // whatever type the parsed data gave them.
                foreach (object o in (data.Get ("spot") as List<object>)) {
                    lightSpotMessages.Add (o.ToString ());
                }

                // caller is a GameObject, so Unity's overloaded null check also treats a destroyed
                // object as null. A requester destroyed while the call was pending gets no
                // callback, but the list above is still updated.
                if (caller != null && onLightSpotMessagesLoaded != null) {
                    onLightSpotMessagesLoaded();
                }
            })
        );
    }

    // POSTS

    public void LoadSpotPosts(GameObject caller, int page, Action<List<SpotPost>, int, int, bool> onSpotPostsLoaded)
    {
        string name = "spot.get";
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters.Add("page", page);
        // Tagged posts are requested only for the first page, matching the page == 0 test in the
        // response handler.
        parameters.Add("withTagged", (page == 0));

        API.DoSingleApiCall
        (
            new APICall(name, parameters,
            (Data data, ErrorsData errors) => {

                if (errors != null && errors.HasErrors())
                {
                    return;
                }

                List<SpotPost> posts = new List<SpotPost>();
                // Only tagged post IDs are added to this set; wall posts are checked against it
                // but never added. Example: tagged [5, 7] and wall [7, 8, 8] give posts [5, 7, 8,
                // 8], with 5 and 7 marked tagged.
                HashSet<int> existingPostIDs = new HashSet<int>();

                // Ajouter d'abord les publications "taggued" (si on est sur la première page
                // et qu'il y en a) ; elles sont placées tout en haut du mur (mais on retire
                // leurs doublons dans les publications du mur itou après)
                if (page == 0 && data.Exist("taggedSpot"))
                {
                    List<object> taggedSpot = data.Get("taggedSpot") as List<object>;
                    if (taggedSpot != null)
                    {
                        foreach (object o in taggedSpot)
                        {
                            var spotPost = new SpotPost(new Data(o));
                            // HashSet.Add returns false for an ID already seen, so a tagged post
                            // repeated in the response is kept only once.
                            if (existingPostIDs.Add(spotPost.ID)) // évite les doublons
                            {
                                spotPost.IsTagged = true;
                                posts.Add(spotPost);
                            }
                        }
                    }
                }

                // Ajouter les publications du mur
                int nPostsInPage = 0;
                if (data.Exist("spot"))
                {
                    List<object> spotPosts = data.Get("spot") as List<object>;
                    if (spotPosts != null)
                    {
                        foreach (object o in spotPosts)
                        {
                            // Counted before the duplicate check, so a page whose wall posts all
                            // duplicate tagged ones still counts as non-empty and still signals
                            // more pages.
                            nPostsInPage++;

                            var spotPost = new SpotPost(new Data(o));
                            if (!existingPostIDs.Contains(spotPost.ID)) // évite les doublons
                            {
                                posts.Add(spotPost);
                            }
                        }
                    }
                }
                
                // Récupérer les nombres de following et followed
                int followersCount = 0;
                // The local shadows the field. When the key is absent, the delegate receives 0
                // while FollowersCount keeps its previous value.
                if (data.Exist("nbFollowers"))
                {
                    followersCount = data.Get<int>("nbFollowers");
                    this.followersCount = followersCount;
                }
                
                int followedCount = 0;
                // Same rule as nbFollowers: a missing key sends 0 to the delegate but leaves
                // FollowedCount unchanged.
                if (data.Exist("nbFollowed"))
                {
                    followedCount = data.Get<int>("nbFollowed");
                    this.followedCount = followedCount;
                }

                // Récupérer le nombre d'amis
                if (data.Exist("nbFriends"))
                {
                    // Unlike the follower counts, this value is not passed to the delegate;
                    // callers read it through FriendsCount.
                    friendsCount = data.Get<int>("nbFriends");
                }

                if (caller != null && onSpotPostsLoaded != null)
                {
                    // The last argument is true whenever the server returned at least one wall
                    // post; tagged posts alone do not count.
                    onSpotPostsLoaded(posts, followersCount, followedCount, (nPostsInPage > 0));
                }
            })
        );
    }

    public void LoadSpotComments(GameObject caller, int postID, int page, Action<List<SpotPost>, bool> onSpotCommentsLoaded)
    {
        string name = "spot.comments";
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters.Add("id", postID);
        parameters.Add("page", page);
        // Page size is fixed by COMMENTS_PER_PAGE, declared further down.
        parameters.Add("nbPerPage", COMMENTS_PER_PAGE);
        
        API.DoSingleApiCall
        (
            new APICall(name, parameters,
            (Data data, ErrorsData errors) => {

                if (errors != null && errors.HasErrors()) {
                    return;
                }
                
                List<SpotPost> comments = new List<SpotPost>();
                foreach(object o in (data.Get("commentsList") as List<object>))
                {
                    comments.Add (new SpotPost(new Data(o)));
                }
                
                if (caller != null && onSpotCommentsLoaded != null) {
                    // The flag is true whenever any comment came back. A caller paging until it is
                    // false makes one extra request: 50 comments on page 0, 3 on page 1, then an
                    // empty page 2 ends it.
                    onSpotCommentsLoaded (comments, (comments.Count > 0));
                }
            })
        );
    }

    // ------------------
    // Liste des joueurs
    // ------------------

    public const int COMMENTS_PER_PAGE = 50;
    /// <summary>
    /// Sent as nbPerPage by LoadPostPlayers.
    /// </summary>
    public const int POST_PLAYERS_PER_PAGE = 20;

    // Charge les likers (sharers = false) ou sharers (sharers = true) d'une publication.
    public void LoadPostPlayers(bool sharers, int postID, int page, Action<List<Player>, int, bool> onLoaded)
    {
        // The flag only selects the endpoint; parameters and response parsing are identical for
        // both lists.
        string name = sharers ? "spot.sharers" : "spot.likers";
        var parameters = new Dictionary<string, object>();
        parameters.Add("id", postID);
        parameters.Add("page", page);
        parameters.Add("nbPerPage", POST_PLAYERS_PER_PAGE);

        API.DoSingleApiCall(new APICall(name, parameters,
            (Data data, ErrorsData errors) =>
            {
                // Unlike the other loaders, an error still calls the delegate, with a null list,
                // total 0 and no next page. No caller GameObject is checked here.
                if (errors != null && errors.HasErrors()) { onLoaded?.Invoke(null, 0, false); return; }
                var players = new List<Player>();
                var list = data.Get("players") as List<object>;
                if (list != null) foreach (object o in list) players.Add(new Player(new Data(o)));
                // Without "total", the size of this page is used: 20 players and no total give 20.
                // A missing "hasNextPage" counts as false.
                onLoaded?.Invoke(players, data.Exist("total") ? data.Get<int>("total") : players.Count,
                    data.Exist("hasNextPage") && data.Get<bool>("hasNextPage"));
            }));
    }

    // Joueurs taggables d'une publication.
    public void LoadTaggablePlayers(int postID, string search, Action<List<Player>> onLoaded)
    {
        var parameters = new Dictionary<string, object>();
        parameters.Add("id", postID);
        // A null search is sent as an empty string.
        parameters.Add("search", search ?? "");
        API.DoSingleApiCall(new APICall("spot.taggablePlayers", parameters,
            (Data data, ErrorsData errors) =>
            {
                var players = new List<Player>();
                // Errors do not stop the delegate: it gets an empty list, so a failure and an
                // empty result look the same to the caller.
                if (errors == null || !errors.HasErrors())
                {
                    var list = data.Get("players") as List<object>;
                    if (list != null) foreach (object o in list) players.Add(new Player(new Data(o)));
                }
                onLoaded?.Invoke(players);
            }));
    }

    // --------
    // ACTIONS
    // --------

    public void LikeSpotPost(GameObject caller, int postID, Action onSpotPostLiked)
    {
        string name = "spot.like";
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters.Add("id", postID);
        
        API.DoSingleApiCall
        (
            new APICall(name, parameters,
                        (Data data, ErrorsData errors) => {
                            
                            if (errors != null && errors.HasErrors()) {
                                // Only the first error's message is shown and the success delegate
                                // is skipped. Every action method from here through ShareShowcase
                                // follows the same pattern.
                                Popups.Instance.Show (T._("Error"), errors.Errors[0].Message);
                                return;
                            }
                            
                            if (caller != null && onSpotPostLiked != null) {
                                onSpotPostLiked ();
                            }
                        })
        );
    }

    /// <summary>
    /// Same shape as LikeSpotPost; only the endpoint name differs.
    /// </summary>
    public void DislikeSpotPost(GameObject caller, int postID, Action onSpotPostDisliked)
    {
        string name = "spot.dislike";
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters.Add("id", postID);
        
        API.DoSingleApiCall
        (
            new APICall(name, parameters,
                        (Data data, ErrorsData errors) => {
                            
                            if (errors != null && errors.HasErrors()) {
                                Popups.Instance.Show (T._("Error"), errors.Errors[0].Message);
                                return;
                            }
                            
                            if (caller != null && onSpotPostDisliked != null) {
                                onSpotPostDisliked ();
                            }
                        })
        );
    }

    /// <summary>
    /// Same shape as the like calls, against the share endpoint.
    /// </summary>
    public void ShareSpotPost(GameObject caller, int postID, Action onSpotPostShared)
    {
        string name = "spot.share";
        var parameters = new Dictionary<string, object>();
        parameters.Add("id", postID);

        API.DoSingleApiCall
        (
            new APICall(name, parameters,
                        (Data data, ErrorsData errors) => {

                            if (errors != null && errors.HasErrors()) {
                                Popups.Instance.Show (T._("Error"), errors.Errors[0].Message);
                                return;
                            }

                            if (caller != null && onSpotPostShared != null) {
                                onSpotPostShared ();
                            }
                        })
        );
    }

    /// <summary>
    /// Reverses ShareSpotPost through its own endpoint, with the same error and callback handling.
    /// </summary>
    public void UnshareSpotPost(GameObject caller, int postID, Action onSpotPostUnshared)
    {
        string name = "spot.unshare";
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters.Add("id", postID);

        API.DoSingleApiCall
        (
            new APICall(name, parameters,
                (Data data, ErrorsData errors) => {

                    if (errors != null && errors.HasErrors()) {
                        Popups.Instance.Show (T._("Error"), errors.Errors[0].Message);
                        return;
                    }

                    if (caller != null && onSpotPostUnshared != null) {
                        onSpotPostUnshared ();
                    }
                })
        );
    }

    public void PublishSpotPost(GameObject caller, string message, Action onSpotPostCommented)
    {
        string name = "spot.post";
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        // The message is UTF-8 encoded, then Base64, so any characters travel as plain ASCII: "é"
        // becomes the bytes C3 A9 and then "w6k=". A null message makes GetBytes throw before any
        // call is made.
        parameters.Add("messageBase64", System.Convert.ToBase64String(Encoding.UTF8.GetBytes(message)));
        
        API.DoSingleApiCall
        (
            new APICall(name, parameters,
                        (Data data, ErrorsData errors) => {
                            
                            if (errors != null && errors.HasErrors()) {
                                Popups.Instance.Show (T._("Error"), errors.Errors[0].Message);
                                return;
                            }

                            if (caller != null && onSpotPostCommented != null) {
                                onSpotPostCommented ();
                            }
                        })
        );
    }
    
    /// <summary>
    /// Uses the same spot.post endpoint as PublishSpotPost, plus two image fields.
    /// </summary>
    public void PublishWithImageSpotPost(GameObject caller, string message, string imgBase64, string imgExtension, Action onSpotPostCommented)
    {
        string name = "spot.post";
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters.Add("messageBase64", System.Convert.ToBase64String(Encoding.UTF8.GetBytes(message)));
        // Passed through unchanged, so the caller must supply the image already Base64 encoded.
        parameters.Add("imgBase64", imgBase64);
        parameters.Add("imgExtension", imgExtension);
        
        API.DoSingleApiCall
        (
            new APICall(name, parameters,
                        (Data data, ErrorsData errors) => {
                            
                            // On error only the popup is shown; the success callback does not run.
                            if (errors != null && errors.HasErrors()) {
                                Popups.Instance.Show (T._("Error"), errors.Errors[0].Message);
                                return;
                            }
                            
                            if (caller != null && onSpotPostCommented != null) {
                                onSpotPostCommented ();
                            }
                        })
        );
    }
    
    /// <summary>
    /// Identifies the parent post by id and encodes the text the same way as a new post.
    /// </summary>
    public void CommentSpotPost(GameObject caller, int postID, string message, Action onSpotPostCommented)
    {
        string name = "spot.comment";
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters.Add("id", postID);
        parameters.Add("messageBase64", System.Convert.ToBase64String(Encoding.UTF8.GetBytes(message)));
        
        API.DoSingleApiCall
        (
            new APICall(name, parameters,
                        (Data data, ErrorsData errors) => {
                            
                            if (errors != null && errors.HasErrors()) {
                                Popups.Instance.Show (T._("Error"), errors.Errors[0].Message);
                                return;
                            }
                            
                            if (caller != null && onSpotPostCommented != null) {
                                onSpotPostCommented ();
                            }
                        })
        );
    }

    // =========== Promotion ===========

    public const string PROMOTION_POST = "post";
    /// <summary>
    /// Values for the kind parameter of the promotion calls. PromotionParams adds a post ID only
    /// for PROMOTION_POST.
    /// </summary>
    public const string PROMOTION_PROFILE = "profile";

    public void ShareShowcase(GameObject caller, string message, Action onShowcaseShared)
    {
        string name = "spot.shareExternal";
        var parameters = new Dictionary<string, object>();
        parameters.Add("refTypeID", 12);
        parameters.Add("messageBase64", System.Convert.ToBase64String(Encoding.UTF8.GetBytes(message)));

        API.DoSingleApiCall
        (
            new APICall(name, parameters,
                        (Data data, ErrorsData errors) => {

                            if (errors != null && errors.HasErrors())
                            {
                                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                                return;
                            }

                            // Only the caller is checked here; the null-conditional call covers a
                            // missing delegate.
                            if (caller != null)
                            {
                                onShowcaseShared?.Invoke();
                            }
                        })
        );
    }

    public void LoadPromotionOffer(string kind, int postID, Action<SpotPromotionOffer> onLoaded, Action<string> onFailed)
    {
        // Failures reach onFailed by two routes: an ErrorsData in the response lambda, or the
        // string passed to the second handler.
        API.DoSingleApiCall(new APICall("spot.promotionOffer", PromotionParams(kind, postID),
            (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors()) { onFailed?.Invoke(errors.Errors[0].Message); return; }
                // The offer is read from the "offer" sub-object of the response, not from the
                // top-level data.
                onLoaded?.Invoke(new SpotPromotionOffer(Hub.O(data, "offer")));
            },
            (string err) => { onFailed?.Invoke(err); }));
    }

    // Lance une promotion. Sur succès, onBought reçoit l'identifiant de la promotion.
    public void BuyPromotion(string kind, int postID, bool allLanguages, int hours, Action<int> onBought, Action<int, string> onRefused)
    {
        // PromotionParams builds a new dictionary on every call, so adding keys here cannot affect
        // another request.
        var parameters = PromotionParams(kind, postID);
        parameters.Add("allLanguages", allLanguages);
        parameters.Add("hours", hours);

        API.DoSingleApiCall(new APICall("spot.promote", parameters,
            (Data data, ErrorsData errors) =>
            {
                // The refusal carries the first error's code and message. The string-error handler
                // below reports code 0 instead.
                if (errors != null && errors.HasErrors()) { onRefused?.Invoke(errors.Errors[0].ErrorCode, errors.Errors[0].Message); return; }
                // onBought runs on the next line, not from this reload's callback, so it does not
                // wait for PlayerRefreshed.
                PlayerMng.Instance.LoadPlayer(null, () => PlayerRefreshed?.Invoke(), false);
                onBought?.Invoke(Hub.I(data, "promotionId"));
            },
            (string err) => { onRefused?.Invoke(0, err); }));
    }

    // Cible d'une promotion : une publication, ou le profil du joueur.
    static Dictionary<string, object> PromotionParams(string kind, int postID)
    {
        var parameters = new Dictionary<string, object>();
        parameters.Add("kind", kind);
        // Example: kind "post" with ID 42 gives {kind: "post", postId: 42}. "profile", or any
        // other string, gives only {kind}, and postID is ignored.
        if (kind == PROMOTION_POST) parameters.Add("postId", postID);
        return parameters;
    }
}

// Offre de promotion : solde de Clintz, et pour chaque portée (la langue du joueur ou
// toutes) les prix disponibles, la date de la prochaine promotion gratuite, et l'historique.
public class SpotPromotionOffer
{
    /// <summary>
    /// Stays 0, with RefusalMessage left null, when the response has no "refusal" object.
    /// </summary>
    public int RefusalCode;
    public string RefusalMessage;
    public long Clintz;
    public string Locale;
    public SpotPromotionScope MyLanguage;
    public SpotPromotionScope AllLanguages;
    public List<SpotPromotionResult> History = new List<SpotPromotionResult>();

    public SpotPromotionOffer(Data d)
    {
        Data refusal = Hub.O(d, "refusal");
        if (refusal != null)
        {
            RefusalCode = Hub.I(refusal, "errorCode");
            RefusalMessage = Hub.S(refusal, "message");
        }
        // Read as a long, unlike the int prices in SpotPromotionScope.
        Clintz = Hub.L(d, "clintz");
        Locale = Hub.S(d, "locale");
        MyLanguage = new SpotPromotionScope(Hub.O(d, "myLanguage"));
        AllLanguages = new SpotPromotionScope(Hub.O(d, "allLanguages"));
        // Entries keep the server's order.
        foreach (Data r in Hub.List(d, "history"))
            History.Add(new SpotPromotionResult(r));
    }
}

public class SpotPromotionScope
{
    /// <summary>
    /// A list rather than a dictionary, so server order is kept and duplicate hour values are
    /// allowed.
    /// </summary>
    public List<KeyValuePair<int, int>> Prices = new List<KeyValuePair<int, int>>(); // heures → clintz
    public long NextFreeAt;

    public SpotPromotionScope(Data d)
    {
        foreach (Data p in Hub.List(d, "prices"))
            Prices.Add(new KeyValuePair<int, int>(Hub.I(p, "hours"), Hub.I(p, "clintz")));
        // Read as a long, like EndsAt in SpotPromotionResult.
        NextFreeAt = Hub.L(d, "nextFreeAt");
    }
}

// Une promotion avec ses résultats.
public class SpotPromotionResult
{
    public int Hours;
    public int Viewers;
    public int Likes;
    public int Replies;
    public int Followers;
    public int Friends;
    public long EndsAt;
    public bool IsRunning;
    public bool IsRemoved;

    public SpotPromotionResult(Data d)
    {
        Hours = Hub.I(d, "hours");
        EndsAt = Hub.L(d, "endsAt");
        IsRunning = Hub.B(d, "isRunning");
        IsRemoved = Hub.B(d, "isRemoved");

        // Viewers is read from the top level, while the other four counts come from the nested
        // "gains" object.
        Viewers = Hub.I(d, "viewers");
        Data gains = Hub.O(d, "gains");
        Likes = Hub.I(gains, "likes");
        Replies = Hub.I(gains, "replies");
        Followers = Hub.I(gains, "followers");
        Friends = Hub.I(gains, "friends");
    }
}
