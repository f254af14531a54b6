/*
 * Data source for the spot wall: the player's id and follow counts, paged loads of posts, comments
 * and players, and post and follow actions that finish through a done callback.
 */
using System.Collections.Generic;

namespace UR.Game.Screens.SpotWall {
    public interface ISpotWallData {
        int MyId { get; }
        int FollowersCount { get; }
        int FollowedCount { get; }

        /// <summary>
        /// Paged loads take a page number and hand back one page of items plus a bool; LoadComments
        /// and LoadPostPlayers use the same shape.
        /// </summary>
        void LoadPosts(int page, System.Action<List<SpotPost>, bool> done);
        void LoadComments(int postId, int page, System.Action<List<SpotPost>, bool> done);
        void LoadPostPlayers(bool sharers, int postId, int page, System.Action<List<Player>, bool> done);
        /// <summary>
        /// Unlike the paged loads, this takes a search string and hands back no bool.
        /// </summary>
        void LoadTaggablePlayers(int postId, string search, System.Action<List<Player>> done);

        void Like(int postId, System.Action done);
        void Dislike(int postId, System.Action done);
        void Share(int postId, System.Action done);
        void Unshare(int postId, System.Action done);
        void Publish(string text, System.Action done);
        /// <summary>
        /// Takes the image as a string plus its extension, the same pair
        /// ISpotWallNavigation.PickImage hands back.
        /// </summary>
        void PublishWithImage(string text, string b64, string ext, System.Action done);
        void Comment(int postId, string text, System.Action done);
        void Follow(Player p, System.Action done);
        void Unfollow(Player p, System.Action done);
        /// <summary>
        /// The last-seen comment id per post is read and written here with no callback.
        /// </summary>
        int LastSeenComment(int postId);
        void SetLastSeenComment(int postId, int commentId);
        bool IsPromotable(SpotPost post);
    }
}
