using System;
using System.Text;

namespace UR.Game.Screens.SpotPromotion
{
    /// <summary>
    /// The Spot's sponsoring panel (project rule 12): every decision the panel took
    /// of its own — which scope and hours are chosen, whether either option's button
    /// pays, whether what is in hand can cover the total, whether the panel is still
    /// busy — before it touched an object.
    /// The view keeps the panel's own lifetime (animation, close notification) and
    /// the presentation work around it.
    /// </summary>
    public sealed class SpotPromotionPresenter : IDisposable
    {
        /// <summary>two subjects of the same panel, told apart by the response the
        /// request is tied to — a post, or the player's own profile</summary>
        public const string Post = "post";
        public const string Profile = "profile";

        /// <summary>the result literals the panel shows after a purchase: the fallback
        /// error, and the confirmation that the promotion started.</summary>
        public static readonly string ErrorKey = T._TAG("Error");
        public static readonly string StartedKey = T._TAG("Your promotion has started.");

        private readonly ISpotPromotionHost host;

        public SpotPromotionPresenter(ISpotPromotionHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>what was opened; an answer that comes back after the panel has
        /// been opened again on another subject is no longer this one (project rule 3)</summary>
        public string Kind { get; private set; }
        public int PostID { get; private set; }
        public SpotPromotionOffer Offer { get; private set; }

        /// <summary>the scope and hours the player has chosen; nothing is chosen
        /// until the player picks an option</summary>
        public bool ChosenAll { get; private set; }
        public int ChosenHours { get; private set; }

        /// <summary>true while the promote request is in flight — the whole panel is read-only (Unity's <c>spotBusy</c>).</summary>
        public bool Buying { get; private set; }

        /// <summary>the service's own sentence where the offer could not be loaded;
        /// the panel's own fallback is applied at the point of presentation</summary>
        public string ErrorLiteral { get; private set; }

        public event Action<SpotPromotionChange> Changed;

        /// <summary>the panel's own title — its own KeyValues literals</summary>
        public string TitleKey
        {
            get
            {
                return Kind == Post
                    ? T._TAG("Promote this post")
                    : T._TAG("Promote me");
            }
        }

        /// <summary>the sentence above the scopes — the game's own keys
        /// (<c>sponsoring-description-post</c>/<c>sponsoring-description-profile</c>)</summary>
        public string IntroKey
        {
            get
            {
                return Kind == Post
                    ? T._TAG("Keep this post at the top of the Spot.")
                    : T._TAG("Come first among the players to follow.");
            }
        }

        /// <summary>whether the panel was opened on a post</summary>
        public bool IsPost { get { return Kind == Post; } }

        /// <summary>whether one wall entry can be promoted at all: only your own, and
        /// only a status or a shared post.</summary>
        public static bool IsPromotable(int authorId, int myId, bool isStatusOrShare)
            => authorId == myId && isStatusOrShare;

        public void Open(string kind, int postID, Action bought)
        {
            Kind = kind;
            PostID = postID;
            onBought = bought;
            Raise(SpotPromotionChange.Opened);
            Load();
        }

        private Action onBought;
        private bool disposed;

        /// <summary>a fresh card — nothing chosen, the offer asked for again</summary>
        public void Load()
        {
            Offer = null;
            ChosenHours = 0;
            ChosenAll = false;
            Buying = false;
            ErrorLiteral = null;
            Raise(SpotPromotionChange.Loading);
            // the request is tied to the kind AND the post it was asked for — Open on
            // another post before the answer comes back cannot let this story through
            // (project rule 3).
            var kind = Kind;
            var postID = PostID;
            host.LoadOffer(kind, postID, offer =>
            {
                // The answer is dropped if the panel was disposed or reopened on another kind or
                // post since the request went out.
                if (disposed || kind != Kind || postID != PostID) return;
                Offer = offer;
                Raise(SpotPromotionChange.Body);
            }, msg =>
            {
                if (disposed || kind != Kind || postID != PostID) return;
                ErrorLiteral = msg;
                Raise(SpotPromotionChange.Error);
            });
        }

        /// <summary>an option is usable while it has no wait left, the server gave
        /// no refusal, and its price is within the coins in hand</summary>
        public bool Usable(SpotPromotionScope scope, int clintz)
        {
            return scope.NextFreeAt <= 0
                && Offer.RefusalMessage == null
                && clintz <= Offer.Clintz;
        }

        public bool IsChosen(bool all, int hours)
        {
            return ChosenAll == all && ChosenHours == hours;
        }

        public void Choose(bool all, int hours)
        {
            if (Buying) return;
            ChosenAll = all;
            ChosenHours = hours;
            Raise(SpotPromotionChange.Body);
        }

        /// <summary>the chosen scope's own record — null only before the offer lands.</summary>
        private SpotPromotionScope ChosenScope()
        {
            if (Offer == null) return null;
            return ChosenAll ? Offer.AllLanguages : Offer.MyLanguage;
        }

        /// <summary>the price behind the chosen pair (0 where the table has no such
        /// row).</summary>
        public int ChosenPrice()
        {
            var scope = ChosenScope();
            if (scope == null) return 0;
            foreach (var pair in scope.Prices)
            {
                // The first entry whose hours match wins. If no entry matches, the price is 0.
                if (pair.Key == ChosenHours) return pair.Value;
            }
            return 0;
        }

        /// <summary>whether the buy button pays for the chosen option — kept with the
        /// presenter, because it is a decision, not a look.</summary>
        public bool CanBuy
        {
            get
            {
                // Nothing is bought until an option with positive hours is chosen. Load resets
                // ChosenHours to 0, so each fresh card needs a new pick.
                return !Buying && Offer != null && Offer.RefusalMessage == null && ChosenHours > 0;
            }
        }

        public void Buy()
        {
            if (!CanBuy) return;
            Buying = true;
            Raise(SpotPromotionChange.Body);
            // Captured before the request because Open replaces onBought. The callback fires even
            // after Dispose, so the caller still learns of a completed purchase.
            var bought = onBought;  // reinitialized by the next Open — capture before the async response (project rule 3).
            host.Buy(Kind, PostID, ChosenAll, ChosenHours, () =>
            {
                // Buying is cleared before the disposed check, so the flag never stays set after
                // an answer arrives.
                Buying = false;
                bought?.Invoke();
                if (disposed) return;
                host.ShowResult(TitleKey, StartedKey, true);
                // the card is loaded again
                Load();
            }, msg =>
            {
                Buying = false;
                if (disposed) return;
                // Without a message the fallback key is shown. A service sentence is passed on
                // with false rather than true.
                if (string.IsNullOrEmpty(msg)) host.ShowResult(TitleKey, ErrorKey, true);
                else host.ShowResult(TitleKey, msg, false);
                // Reloading after a failure also clears the player's choice.
                Load();   // the next answer decides the row back in full
            });
        }

        /// <summary>a comparable string of where the panel stands — logged on real paints only (project rule 15)</summary>
        public string Snapshot()
        {
            var b = new StringBuilder();
            b.Append("kind=").Append(Kind).Append(";post=").Append(PostID);
            b.Append(";offer=").Append(Offer != null);
            b.Append(";chosen=").Append(ChosenAll ? "all:" : "mine:").Append(ChosenHours);
            b.Append(";buying=").Append(Buying);
            b.Append(";error=").Append(ErrorLiteral ?? "-");
            return b.ToString();
        }

        public void Dispose()
        {
            disposed = true;
            Changed = null;
        }

        private void Raise(SpotPromotionChange c) { var h = Changed; if (h != null) h(c); }
    }
}
