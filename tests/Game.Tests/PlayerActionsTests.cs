/*
 * Exercises the player-action presenter against a Seam-made host fake. Its recorded calls are read
 * back by method name, and a test completes its pending callbacks by hand with Complete. The cases
 * cover the two-step player search, price parsing against bounds, message sending, the static
 * messaging-refusal rule and the inbox warning.
 */
using System;
using UR.Game.Screens.PlayerActions;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 21: the player-action sheets: find a player, write to them, price proposals, messaging refusals.</summary>
    public class PlayerActionsTests
    {
        /// <summary>
        /// Each row gives the id search error, an id hit, whether the login search returns null,
        /// and a login hit. The login search runs only after an id search that misses without
        /// error.
        /// </summary>
        [Theory]
        [InlineData(false, true, false, false)]   // by id, found
        [InlineData(false, false, false, true)]   // by id nothing, by login found
        [InlineData(false, false, true, false)]   // both empty: not found
        [InlineData(true, false, false, false)]   // the id search failed
        public void FindingAPlayerTriesTheIdThenTheLogin(bool idError, bool byId, bool loginEmpty, bool byLogin)
        {
            var host = Seam<IPlayerActionsHost>.Make();
            var p = new PlayerActionsPresenter(host.It);
            var closed = 0;
            p.Changed += c => { if (c == PlayerActionsChange.Close) closed++; };
            p.Search("42");
            // Completes the pending id search with the row's error flag and either player 42 or
            // null.
            host.Complete("FindById", idError, byId ? Given.Player(42) : null);
            if (!idError && !byId) host.Complete("FindByLogin", false, loginEmpty ? null : Given.Player(43));
            var found = byId || byLogin;
            Assert.Equal(found ? 1 : 0, closed);
            Assert.Equal(found ? new[] { "ShowProfile(p" + (byId ? 42 : 43) + ")" } : new string[0], host.Calls("ShowProfile"));
            Assert.Equal(found ? 0 : 1, host.Count("ShowError"));
            // A null login result reports the not-found key as the error's second argument.
            if (loginEmpty) Assert.Equal(PlayerActionsPresenter.NotFoundKey, host.Last("ShowError")[1]);
            Assert.Equal(idError || byId ? 0 : 1, host.Count("FindByLogin"));
        }

        /// <summary>
        /// Each row gives the raw text, min, max, expected validity and error kind. Only digits
        /// count, so "1 500" reads as 1500 and "1,001" as 1001. A max of 0 sets no upper bound in
        /// these rows.
        /// </summary>
        [Theory]
        [InlineData("1 500", 100, 0, true, null)]
        [InlineData("99", 100, 1000, false, "low")]
        [InlineData("1,001", 100, 1000, false, "high")]
        [InlineData("abc", 1, 0, false, "low")]
        [InlineData("99999999999999999999", 0, 0, true, null)]   // too long: read as 0
        public void APriceIsReadFromItsDigitsAndCheckedAgainstTheBounds(string raw, long min, long max, bool ok, string error)
        {
            // MinCedePricePerCopy returns 7, and the low-price error formats 7 into its message
            // rather than the row's min.
            var host = Seam<IPlayerActionsHost>.Make().On("MinCedePricePerCopy", 7L);
            var p = new PlayerActionsPresenter(host.It);
            Assert.Equal(ok, p.ValidatePrice(raw, min, max, out _));
            if (error == "low") Assert.Equal(new[] { "ShowError(Error,The price is at least {0} Clintz a copy.,[7])" }, host.Calls("ShowError"));
            else if (error == "high") Assert.Equal(PlayerActionsPresenter.PriceTooHighKey, host.Last("ShowError")[1]);
            else Assert.Empty(host.Calls("ShowError"));
        }

        [Fact]
        public void AMessageIsSentOnlyWithAllFieldsAndTheSheetClosesOnlyOnSuccess()
        {
            var host = Seam<IPlayerActionsHost>.Make();
            var p = new PlayerActionsPresenter(host.It);
            var closed = 0;
            p.Changed += c => closed++;
            // An empty subject sends nothing.
            p.Send("bob", "", "hi", null);
            Assert.Empty(host.Calls("SendMessage"));
            var sent = 0;
            p.Send("bob", "subject", "hi", () => sent++);
            Assert.Equal(new[] { "SendMessage(subject,hi,bob,cb)" }, host.Calls("SendMessage"));
            Assert.Equal(0, closed);
            // The sheet closes, and the caller's callback runs, only after the send completes.
            host.Complete("SendMessage");
            Assert.Equal((1, 1), (closed, sent));
        }

        /// <summary>
        /// Each row gives the summary flag, contactable, reason, own scope and expected refusal. A
        /// present summary decides alone; only without one does an own scope of "nobody" refuse.
        /// </summary>
        [Theory]
        [InlineData(true, true, "closed", "friends", null)]
        [InlineData(true, false, "blacklisted", "nobody", "This player doesn't accept your messages")]
        [InlineData(true, false, "weird", null, "This player can't be messaged right now")]
        [InlineData(false, false, null, "nobody", "You accept no private messages, so you can't send any either")]
        [InlineData(false, false, null, "friends", null)]
        public void TheContactSummaryDecidesAMessagingRefusalBeforeTheOwnScope(bool summary, bool contactable, string reason, string scope, string refusal)
        {
            Assert.Equal(refusal, PlayerActionsPresenter.MessagingRefusalKey(summary, contactable, reason, scope));
        }

        [Theory]
        [InlineData(false, false, false, false)]
        [InlineData(true, false, false, false)]
        [InlineData(true, true, true, false)]
        [InlineData(true, true, false, true)]
        public void TheInboxWarningShowsOnlyForAKnownClosedInbox(bool known, bool has, bool open, bool warned)
        {
            // The warning needs a known inbox state whose inbox-open flag exists and is false.
            var host = Seam<IPlayerActionsHost>.Make().On("Inbox", new InboxSettings { Known = known, HasInboxOpen = has, InboxOpen = open });
            Assert.Equal(warned, new PlayerActionsPresenter(host.It).InboxWarningKey() != null);
        }
    }
}
