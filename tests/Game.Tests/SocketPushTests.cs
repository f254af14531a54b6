/*
 * Feeds raw pushed text to SocketMng.ReceivedString under the V1 or V2 realtime setting, then
 * checks what reaches the recording seams registered in Services and the manager singletons built
 * on a fresh GameObject. The constructor saves whatever Services held for the seam types and each
 * manager's static Instance before installing its own, and Dispose puts back those values and the
 * V2 flag. Push sets the flag before every message, so one test can mix V1 words and V2 frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Job 26: events pushed over the socket reach the screens, from V1 words ("code:values") and V2 frames
    /// ({"code","values"}) alike: unread counts, club chat, matchmaking, notifications, club wars and waves.
    /// </summary>
    public class SocketPushTests : IDisposable
    {
        /// <summary>
        /// The seam types whose Services entries are saved, replaced and restored; a type
        /// registered in the constructor but missing here would stay replaced after the test.
        /// </summary>
        static readonly Type[] Seams = { typeof(IUIShell), typeof(ISocialScreens), typeof(IMatchScreens), typeof(IPassScreen), typeof(IToasts) };
        /// <summary>
        /// Services keeps its registrations in a private static field, read by reflection so
        /// Dispose can remove and restore entries directly; if the field is missing, the static
        /// initializer throws.
        /// </summary>
        static readonly Dictionary<Type, object> Registered = (Dictionary<Type, object>)typeof(Services)
            .GetField("registered", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        /// <summary>
        /// Registrations found for the seam types before this test; a type with none is only
        /// removed in Dispose.
        /// </summary>
        readonly Dictionary<Type, object> saved = new Dictionary<Type, object>();
        /// <summary>
        /// Each manager's public static Instance field, paired with its value from before this
        /// test, for Dispose to put back.
        /// </summary>
        readonly (FieldInfo, object)[] singletons;
        /// <summary>
        /// Read before any Push changes the static flag, so Dispose restores the value from before
        /// the test.
        /// </summary>
        readonly bool wasV2 = SocketMng.RealtimeV2Enabled;
        readonly Seam<ISocialScreens> social = Seam<ISocialScreens>.Make();
        readonly Seam<IMatchScreens> match = Seam<IMatchScreens>.Make();
        /// <summary>
        /// Answers Live with true for the toasts seam, the setting under which the club war and
        /// wave tests expect ShowToast and ShowWave calls.
        /// </summary>
        readonly Seam<IToasts> toasts = Seam<IToasts>.Make().On("Live", true);
        readonly SocketMng socket;
        readonly NotificationsMng notifications;
        /// <summary>
        /// The local player has id 1, so a sender id of 1 in the wave pushes is this player.
        /// </summary>
        readonly Player me = Given.Player(1);

        public SocketPushTests()
        {
            // Runs before any Register call below, so it captures the outer registrations rather
            // than this test's seams.
            foreach (var t in Seams) if (Registered.TryGetValue(t, out var old)) saved[t] = old;
            // The Instance values are read before the components below are added.
            singletons = new[] { typeof(SocketMng), typeof(NotificationsMng), typeof(ClubChatMng), typeof(PlayerMng), typeof(MatchmakingMng) }
                .Select(t => t.GetField("Instance", BindingFlags.Static | BindingFlags.Public)).Select(f => (f, f.GetValue(null))).ToArray();
            Services.Register(Seam<IUIShell>.Make().It);
            Services.Register(social.It);
            Services.Register(match.It);
            Services.Register(Seam<IPassScreen>.Make().On("IsFeatureUnlocked", true).It);
            Services.Register(toasts.It);
            var go = new GameObject("Managers");
            socket = go.AddComponent<SocketMng>();
            socket.Awake();
            notifications = go.AddComponent<NotificationsMng>();
            go.AddComponent<ClubChatMng>();
            go.AddComponent<MatchmakingMng>();
            // PlayerMng holds the same Player object as `me`, so the club war test's later change
            // to me.Club is what the pushes see.
            go.AddComponent<PlayerMng>().Player = me;
        }

        public void Dispose()
        {
            SocketMng.RealtimeV2Enabled = wasV2;
            // Each seam type is removed and then given back its saved value, if it had one,
            // leaving Services as it was before the constructor.
            foreach (var t in Seams) { Registered.Remove(t); if (saved.TryGetValue(t, out var old)) Registered[t] = old; }
            foreach (var (field, value) in singletons) field.SetValue(null, value);
        }

        /// <summary>
        /// The flag stays set after the push, until the next Push or Dispose.
        /// </summary>
        void Push(bool v2, string message)
        {
            SocketMng.RealtimeV2Enabled = v2;
            socket.ReceivedString(message);
        }

        /// <summary>
        /// V1 code 9 carries the unread notification count and V2 code 10 the unread message count:
        /// "9:4" gives (4, 0) and values ["3"] give (0, 3). OnUnreadPushed receives True only when
        /// messages is above zero.
        /// </summary>
        [Theory]
        [InlineData(false, "9:4", 4, 0)]
        [InlineData(true, "{\"code\":10,\"values\":[\"3\"]}", 0, 3)]
        public void UnreadCountsArePushedToTheBadgeAndTheScreens(bool v2, string message, int notifs, int messages)
        {
            Push(v2, message);
            Assert.Equal((notifs, messages), (notifications.NbNotificationsUnread, notifications.NbMessagesUnread));
            Assert.Equal(new[] { "OnUnreadPushed(" + (messages > 0) + ")" }, social.Calls("OnUnreadPushed"));
        }

        /// <summary>
        /// Each case must leave the social seam uncalled and the unread count at zero, including a
        /// frame with a type field and a frame with values but no code.
        /// </summary>
        [Theory]
        [InlineData(false, "abc:4")]                                   // no numeric code
        [InlineData(false, "pong")]
        [InlineData(true, "9:4")]                                      // a V1 word on a V2 link
        [InlineData(true, "{\"type\":\"pong\",\"code\":9,\"values\":[4]}")]   // a control frame, whatever its code
        [InlineData(true, "{\"values\":[4]}")]
        public void ControlWordsAndMalformedMessagesDispatchNothing(bool v2, string message)
        {
            Push(v2, message);
            Assert.Empty(social.Calls());
            Assert.Equal(0, notifications.NbNotificationsUnread);
        }

        /// <summary>
        /// The values are expected joined with ':' whatever their JSON types, so 1.5 must appear as
        /// "1.5" even under fr-FR, whose decimal separator is a comma; a frame without values gives
        /// an empty state.
        /// </summary>
        [Theory]
        [InlineData(false, "15:search:2:1.5", "search:2:1.5")]
        [InlineData(true, "{\"code\":15,\"values\":[\"search\",2,1.5]}", "search:2:1.5")]
        [InlineData(true, "{\"code\":15}", "")]
        public void MatchmakingStateReachesTheScreenAsOneColonJoinedStringInAnyCulture(bool v2, string message, string state)
        {
            var culture = CultureInfo.CurrentCulture;
            // Changed for the push only and restored in finally, so a failing push cannot leave
            // fr-FR on the thread for later tests.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try { Push(v2, message); }
            finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal(new[] { "SetMatchmaking(" + state + ")" }, match.Calls("SetMatchmaking"));
        }

        /// <summary>
        /// Code 14 sets IsOnline and 13 clears it; 53 and 54 each show one canceling screen. Since
        /// match.Calls() covers every call on that seam, the presence pushes must reach no match
        /// screen method.
        /// </summary>
        [Fact]
        public void PresenceAndCancelPushesDriveMatchmaking()
        {
            Push(false, "14");
            Assert.True(MatchmakingMng.Instance.IsOnline);
            Push(true, "{\"code\":13}");
            Assert.False(MatchmakingMng.Instance.IsOnline);
            Push(true, "{\"code\":53,\"values\":[]}");
            Push(false, "54");
            Assert.Equal(new[] { "ShowMatchmakingCanceling()", "ShowTeamMatchmakingCanceling()" }, match.Calls());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AClubChatMessageIsAppendedWhole(bool v2)
        {
            // The message text itself contains ': ', so the V1 word holds a colon inside its JSON;
            // in V2 the same JSON travels as one string value.
            var json = "{\"playerID\":7,\"message\":\"hi: all\"}";
            Push(v2, v2 ? Json.Serialize(new Dictionary<string, object> { { "code", 23 }, { "values", new List<object> { json } } }) : "23:" + json);
            var bubble = Assert.Single(ClubChatMng.Instance.ChatContent);
            Assert.Equal(7, bubble.PlayerID);
        }

        [Theory]
        [InlineData(true, "37:5:S2lt", "5:Kim")]
        [InlineData(true, "37:1", "1:")]
        [InlineData(false, "37:5:S2lt", null)]   // no notification screen live
        public void AdvancedNotificationsAreDecodedForTheLiveScreen(bool live, string message, string shown)
        {
            // The live flag decides whether anything is passed to AddAdvancedNotification.
            social.On("AdvancedNotificationsLive", live);
            Push(false, message);
            // "5:Kim" splits into id 5 and text "Kim", and "1:" into id 1 and an empty text; the
            // comparison uses AdvancedNotification's equality.
            var expected = shown == null ? new object[0] : new object[] { new AdvancedNotification(int.Parse(shown.Split(':')[0]), shown.Split(':')[1]) };
            Assert.Equal(expected,
                social.Log.Where(c => c.Name == "AddAdvancedNotification").Select(c => c.Args[0]));
        }

        [Theory]
        [InlineData("61:9:120", true, "Your club completed a war objective! Score: 120")]
        [InlineData("61:8:abc", true, "The opposing club completed a war objective. Their score: 0")]
        [InlineData("61:x:120", false, null)]
        [InlineData("61:9", false, null)]
        public void AClubWarObjectiveToastsForTheRightSide(string message, bool refreshed, string toast)
        {
            // With this club, id 9 in the pushes is expected as our side and 8 as the opposing
            // one; a non-numeric club id or a missing score refreshes nothing, while a score of
            // "abc" still counts and shows 0.
            me.Club = Given.Club(9, 2);
            Push(false, message);
            Assert.Equal(refreshed ? 1 : 0, social.Count("RefreshClubWarIfOpen"));
            Assert.Equal(toast == null ? new string[0] : new[] { "ShowToast(🏘 " + toast + ")" }, toasts.Calls("ShowToast"));
        }

        [Theory]
        [InlineData("62:Qm9i:2", "ShowWave(Bob,2)")]
        [InlineData("62:Qm9i:1", null)]   // my own wave echoed back
        [InlineData("62:Qm9i", null)]
        public void AWaveFromSomeoneElseIsShown(string message, string wave)
        {
            // Only the three-part word shows a wave; sender 1 is the local player, and a word
            // without a sender shows nothing.
            Push(false, message);
            Assert.Equal(wave == null ? new string[0] : new[] { wave }, toasts.Calls("ShowWave"));
        }
    }
}
