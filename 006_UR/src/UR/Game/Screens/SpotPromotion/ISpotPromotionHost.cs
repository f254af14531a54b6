/*
 * Loads a promotion offer for a post and buys it through callbacks, each with a failure or refusal
 * path that carries a string, then shows a result.
 */
using System;

namespace UR.Game.Screens.SpotPromotion {
    public interface ISpotPromotionHost {
        void LoadOffer(string kind, int postID, Action<SpotPromotionOffer> done, Action<string> failed);
        void Buy(string kind, int postID, bool allLanguages, int hours, Action done, Action<string> refused);
        void ShowResult(string titleKey, string text, bool textIsKey);
    }
}
