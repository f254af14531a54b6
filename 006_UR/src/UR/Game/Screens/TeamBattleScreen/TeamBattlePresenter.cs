/*
 * Links the team battle panels to a data source and an action sink. Panels read state through the
 * presenter's properties and call its methods on user input. The presenter forwards requests to
 * actions, usually with a callback that raises Changed with a TeamBattleChange value saying what
 * to redraw. It also keeps per-screen UI state: the matchmaking timer, invite paging, the
 * picks-and-bans selection, and the deck builder's card lists, filters and sort. BeginPicksAndBans
 * and BeginDeckBuilder reset their screen's state, and the matching End methods stop the music.
 * HideRequested asks a panel to close, CardSelectionChanged and CardRefreshed report single-card
 * changes, and Dispose drops all subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UR.Game.Screens.TeamBattleScreen
{
    /// <summary>
    /// The shared play logic of the team battle panels.
    /// </summary>
    public sealed class TeamBattlePresenter : IDisposable
    {
        /// <summary>
        /// Page size of the invite grid; InviteStart, InviteEnd and InviteCanNext all derive from
        /// it, so page 1 covers indices 30 to 59.
        /// </summary>
        public const int PlayersPerPage = 30;

        /// <summary>
        /// MaxBans and MaxPicks are enforced by ClickClan only when a clan is being added to the
        /// selection.
        /// </summary>
        public const int MaxBans = 2;
        public const int MaxPicks = 8;
        /// <summary>
        /// DeckSize and MaxStars are checked only through CanValidate; adding cards is not capped.
        /// </summary>
        public const int DeckSize = 8;
        public const int MaxStars = 25;

        /// <summary>Name / Rarity / Power / Damage / Owned.</summary>
        public const int SortCount = 5;

        /// <summary>
        /// Game state is read from data, while sounds, dialogs and server requests mostly go
        /// through actions.
        /// </summary>
        readonly ITeamBattleData data;
        readonly ITeamBattleActions actions;

        /// <summary>
        /// Raises are sometimes combined with the | operator, so a single event can name several
        /// parts to redraw.
        /// </summary>
        public event Action<TeamBattleChange> Changed;
        public event Action<TeamBattlePanel> HideRequested;
        public event Action<CardInDeck, bool> CardSelectionChanged;
        public event Action<CardInDeck> CardRefreshed;

        public TeamBattlePresenter(ITeamBattleData data, ITeamBattleActions actions)
        {
            // Both dependencies are required, so a null fails here instead of on first use.
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            this.actions = actions ?? throw new ArgumentNullException(nameof(actions));
        }

        public void Dispose()
        {
            // Clearing the events drops every subscriber, so callbacks that arrive after disposal
            // (ready, forfeit, deck loading) raise nothing.
            Changed = null;
            HideRequested = null;
            CardSelectionChanged = null;
            CardRefreshed = null;
        }

        /// <summary>
        /// Null-conditional invoke makes raising with no subscriber a no-op.
        /// </summary>
        void Raise(TeamBattleChange c) => Changed?.Invoke(c);

        // ---- session -----------------------------------------------------

        public TeamBattle Battle => data.Battle;
        public Team Team => data.Team;
        public bool HasBattle => data.Battle != null;
        public int MyId => data.MyId;
        public Player Me => data.Me;

        public int StepTimeLeft => data.StepTimeLeft;

        public bool IsBansStep => data.IsBansStep;

        /// <summary>
        /// Without a battle this is false even when TurnPlayerId equals MyId.
        /// </summary>
        public bool IsMyTurn => HasBattle && data.TurnPlayerId == data.MyId;

        public int TurnPlayerId => data.TurnPlayerId;

        // ---- screen 7: found ---------------------------------------------

        public void FoundShown() => actions.PlaySfx("teambattles_teamdone");

        public int ReadyCount => data.ReadyCount;
        public int PlayersCount => data.PlayersCount;
        public bool CanReadyInBattle => data.CanReadyInBattle;

        /// <summary>False when there is no battle to get ready in.</summary>
        public bool FoundReady()
        {
            // The false return tells the caller that no ready request was sent.
            if (!HasBattle) return false;
            actions.SetReadyInBattle(data.Battle.ID);
            return true;
        }

        // ---- screen 9: forfeit -------------------------------------------

        public void ForfeitShown() => actions.PlaySfx("teambattles_teamdone");

        public float ForfeitRemaining => data.ForfeitRemaining;

        public bool CanForfeit => data.CanForfeit;

        public void Forfeit()
        {
            if (!HasBattle) return;
            // ForfeitSent is raised only when actions runs the callback, not when the request is
            // issued.
            actions.Forfeit(data.Battle.ID, () => Raise(TeamBattleChange.ForfeitSent));
        }

        public void RequestStatus() => actions.RequestStatus();

        // ---- screen 5: matchmaking ---------------------------------------

        public bool MmTimerActive { get; private set; }
        /// <summary>
        /// Set only by SetMatchmakingTimer and read by MmElapsedLiteral.
        /// </summary>
        public long MmStartingTimestamp { get; private set; }

        public MatchmakingModel Matchmaking()
        {
            // Builds the view model from the data flags. For a team of one: FirstSlotFromTeam,
            // SecondSlotInvite and ShowInvite are true, and ShowEmotes and ShowReady are false.
            var f = data.Matchmaking();
            var m = new MatchmakingModel
            {
                FirstSlotFromTeam = f.TeamExists && f.PlayersCount > 0,
                SecondSlotInvite = !f.TeamExists || f.PlayersCount <= 1,
                ShowEmotes = f.PlayersCount > 1,
                ShowInvite = !f.TeamExists || f.PlayersCount <= 1,
            };
            // The ready button needs more than one player and the local player not yet ready.
            m.ShowReady = m.ShowEmotes && f.MeNotReady;
            if (f.TeamExists && f.EveryoneReady)
            {
                if (f.InMatchmaking)
                {
                    // Once the timer is active the status text is null.
                    m.StatusKey = MmTimerActive ? null : T._TAG("Searching opponents");
                    // Only the leader of a manual team gets the stop button.
                    m.ShowStop = f.Manual && f.Leader;
                }
                else if (f.Manual)
                {
                    // The leader gets no status text. The find button also requires at least two
                    // players.
                    m.StatusKey = f.Leader ? null : T._TAG("Waiting for the Team Leader to start matchmaking");
                    m.ShowFind = f.PlayersCount > 1 && f.Leader;
                }
                else
                {
                    // This is the case of a non-manual team where everyone is ready but not yet in
                    // matchmaking.
                    m.StatusKey = T._TAG("Connecting to matchmaking servers...");
                }
            }
            else
            {
                m.StatusKey = T._TAG("Waiting until everyone is ready...");
            }
            return m;
        }

        /// <summary>A manual team accepts every member; otherwise only the local player is known.</summary>
        public bool IsKnownTeammate(bool manualTeam, int playerId) =>
            manualTeam || playerId == data.MyId;

        public void Ready()
        {
            actions.PlaySfx("teambattles_clic");
            // The callback raises Matchmaking so the panel rebuilds from Matchmaking().
            actions.SetReady(() => Raise(TeamBattleChange.Matchmaking));
        }

        public void StartMatchmaking()
        {
            actions.PlaySfx("teambattles_clic");
            actions.StartMatchmaking(() => Raise(TeamBattleChange.Matchmaking));
        }

        public void StopMatchmaking()
        {
            actions.PlaySfx("teambattles_clic");
            // No callback is passed, so no change is raised from here.
            actions.StopMatchmaking();
        }

        public void Leave()
        {
            // With no team the panel just hides. A manual team cannot leave while searching.
            // Otherwise a confirmation picks the follow-up.
            var f = data.Matchmaking();
            if (!f.TeamExists)
            {
                HideRequested?.Invoke(TeamBattlePanel.Matchmaking);
                return;
            }
            if (f.Manual)
            {
                if (f.InMatchmaking)
                {
                    actions.Alert(T._TAG("Wait!"), T._TAG("Can't leave a team while in matchmaking"), Array.Empty<object>());
                    return;
                }
                actions.Confirm(T._TAG("Wait!"), T._TAG("Do you really want to leave your team?"), ConfirmLeave);
            }
            else
            {
                // For a non-manual team, confirming runs ConfirmStopSearch, which stops
                // matchmaking rather than calling LeaveTeam.
                actions.Confirm(T._TAG("Wait!"), T._TAG("Do you really want to leave your team?"), ConfirmStopSearch);
            }
        }

        public void ConfirmLeave() => actions.LeaveTeam();

        public void ConfirmStopSearch() => actions.StopMatchmaking();

        public void SetMatchmakingTimer(string rawInfos)
        {
            // Field 1 becomes the start timestamp and field 2 the estimate in seconds. For
            // "x_1000_90" the start is 998 and the estimate 90. Missing fields throw
            // IndexOutOfRangeException, and non-numeric ones throw FormatException.
            var infos = rawInfos.Split('_');
            MmStartingTimestamp = int.Parse(infos[1]) - 2;
            mmEstimated = int.Parse(infos[2]);
            MmTimerActive = true;
        }

        /// <summary>
        /// Only the flag is cleared; the start and estimate keep their values.
        /// </summary>
        public void StopMatchmakingTimer() => MmTimerActive = false;

        /// <summary>
        /// A value of zero or below makes MmEstimatedLiteral null.
        /// </summary>
        long mmEstimated;

        /// <summary>Null while the estimate has not arrived.</summary>
        public string MmEstimatedLiteral => mmEstimated <= 0 ? null : Clock(mmEstimated);

        /// <summary>Floored at zero.</summary>
        public string MmElapsedLiteral(long nowUnixSeconds)
        {
            // With a start of 998 and now at 1000, the text reads "00:02". A now earlier than the
            // start is clamped to zero.
            var date = nowUnixSeconds - MmStartingTimestamp;
            if (date < 0) date = 0;
            return Clock(date);
        }

        /// <summary>
        /// Formats seconds as mm:ss without wrapping minutes: 125 gives "02:05" and 3725 gives
        /// "62:05".
        /// </summary>
        static string Clock(long seconds) => Two((int)(seconds / 60)) + ":" + Two((int)(seconds % 60));
        /// <summary>
        /// Pads single digits with a leading zero.
        /// </summary>
        static string Two(int n) => n < 10 ? "0" + n : n.ToString();

        // ---- screen 6: emote ---------------------------------------------

        public bool EmoteOnCooldown => actions.EmoteOnCooldown;

        /// <summary>
        /// Emote state comes from actions, not from data.
        /// </summary>
        public bool EmoteReady => actions.EmoteReady;

        public void SendEmote(EmotesConfig.EMOTE emote) => actions.SendEmote(emote);

        // ---- screen 8: invite --------------------------------------------

        public int InvitePage { get; private set; }
        public List<Player> InvitePlayers { get; private set; }

        /// <summary>Reset to page 0 and refetch. Null means still loading.</summary>
        public void OpenInvite()
        {
            // The page is reset and the list nulled before fetching, so the first Raise shows the
            // loading state. The second Raise fires when the list arrives.
            InvitePage = 0;
            InvitePlayers = null;
            Raise(TeamBattleChange.Invite);
            data.GetInvitablePlayers(list =>
            {
                InvitePlayers = list;
                Raise(TeamBattleChange.Invite);
            });
        }

        /// <summary>
        /// Computed from the page alone; it does not look at the list.
        /// </summary>
        public int InviteStart => PlayersPerPage * InvitePage;

        /// <summary>The grid's range.</summary>
        public int InviteEnd => InvitePlayers != null
            ? Math.Min(InvitePlayers.Count, PlayersPerPage * (InvitePage + 1))
            : 0;

        /// <summary>
        /// With 65 players: page 0 and page 1 can go next (65 &gt; 30, 65 &gt; 60), page 2 cannot
        /// (65 &gt; 90 is false), and page 2's InviteEnd is min(65, 90) = 65.
        /// </summary>
        public bool InviteCanPrev => InvitePlayers != null && InvitePage > 0;

        public bool InviteCanNext =>
            InvitePlayers != null && InvitePlayers.Count > PlayersPerPage * (InvitePage + 1);

        public void InvitePrev()
        {
            if (InvitePage <= 0) return;
            InvitePage--;
            Raise(TeamBattleChange.Invite);
        }

        public void InviteNext()
        {
            // Unlike InvitePrev, no bound is checked here; InviteCanNext reports whether a next
            // page exists.
            InvitePage++;
            Raise(TeamBattleChange.Invite);
        }

        public void Invite(Player p)
        {
            actions.InvitePlayer(p);
            // The panel is hidden right after the invite is issued, without waiting for any
            // answer.
            HideRequested?.Invoke(TeamBattlePanel.Invite);
        }

        public void InviteAI()
        {
            actions.InviteAI();
            HideRequested?.Invoke(TeamBattlePanel.Invite);
        }

        // ---- screen 10: result -------------------------------------------

        /// <summary>
        /// When the status has not arrived yet it asks for one and refuses.
        /// </summary>
        public bool CanShowResult()
        {
            // When the result is missing, a status request goes out and false is returned.
            if (data.ResultReady) return true;
            actions.RequestStatus();
            return false;
        }

        /// <summary>A zero winning team id is a draw.</summary>
        public static string ResultBannerKey(int winningTeamId, bool hasWon)
        {
            // A zero team id is a draw whatever hasWon says.
            if (winningTeamId == 0) return T._TAG("Draw");
            return hasWon ? T._TAG("Victory!") : T._TAG("Defeat");
        }

        /// <summary>-1 on a draw, otherwise the new score.</summary>
        public static int ResultScore(int winningTeamId, int newScore) =>
            winningTeamId == 0 ? -1 : newScore;

        /// <summary>
        /// Case-insensitive match against the player experience and battle points reward types.
        /// </summary>
        public static bool IsXpReward(string type)
        {
            if (type == null) return false;
            // Lowercasing with the invariant culture lets "PlayerXP", "Player_XP" and
            // "BattlePoints" all match.
            var t = type.ToLowerInvariant();
            return t == "playerxp" || t == "player_xp" || t == "battlepoints";
        }

        /// <summary>First match wins; zero when nothing matches.</summary>
        public static long ResultXp(IEnumerable<Reward> rewards)
        {
            if (rewards == null) return 0;
            // For rewards gold 50, playerxp 120 and battlepoints 30, the result is 120; later
            // matches are ignored.
            foreach (var r in rewards)
                if (IsXpReward(r.Type)) return r.Value;
            return 0;
        }

        public void Continue()
        {
            // Without a battle the panel hides at once. With one, it hides only in the EndBattle
            // callback, together with the background.
            if (!HasBattle)
            {
                HideRequested?.Invoke(TeamBattlePanel.Result);
                return;
            }
            actions.EndBattle(data.Battle.ID, () =>
            {
                actions.HideBackground();
                HideRequested?.Invoke(TeamBattlePanel.Result);
            });
        }

        // ---- screen 11: picks and bans -----------------------------------

        public List<int> PbSelected { get; private set; } = new List<int>();
        /// <summary>
        /// Holds the players whose done sound has already played, so each player plays it once per
        /// session.
        /// </summary>
        HashSet<int> pbDoneIds = new HashSet<int>();
        /// <summary>
        /// Holds the last turn seen, so the next-player sound plays once per change of turn.
        /// </summary>
        int pbLastTurnId;

        public void BeginPicksAndBans()
        {
            actions.PlayMusic("music_teamdraft");
            PbSelected = new List<int>();
            pbDoneIds = new HashSet<int>();
            // Seeding with the current turn keeps the first NoteTurn call from playing the sound.
            pbLastTurnId = HasBattle ? data.TurnPlayerId : 0;
        }

        public void NoteTurn()
        {
            if (pbLastTurnId == data.TurnPlayerId) return;
            actions.PlaySfx("teambattles_nextplayer");
            pbLastTurnId = data.TurnPlayerId;
        }

        /// <summary>Done once the list holds the zero pick.</summary>
        public static bool IsDonePicking(List<int> picks) => picks != null && picks.Contains(0);

        public void NotePlayerDone(int playerId)
        {
            if (pbDoneIds.Contains(playerId)) return;
            actions.PlaySfx("teambattles_deckdone");
            pbDoneIds.Add(playerId);
        }

        /// <summary>
        /// During bans every available clan is listed with its banned flag. During picks, banned
        /// clans are left out. Selected reflects the local selection.
        /// </summary>
        public List<PbClanTile> PbClanTiles()
        {
            var list = new List<PbClanTile>();
            bool bans = data.IsBansStep;
            var banned = data.BannedClans();
            foreach (int c in data.AvailableClans)
            {
                if (!bans && banned.Contains(c)) continue;
                list.Add(new PbClanTile
                {
                    ClanId = c,
                    Selected = PbSelected.Contains(c),
                    Banned = bans && banned.Contains(c),
                });
            }
            return list;
        }

        public int MyPicksCount => data.MyPicks.Count;

        public void ClickClan(int clanId)
        {
            // Clicks outside the local player's turn are ignored silently.
            if (!IsMyTurn) return;
            if (data.BannedClans().Contains(clanId)) { actions.Alert(T._TAG("Wait!"), T._TAG("This clan is banned"), Array.Empty<object>()); return; }
            if (data.MyPicks.Contains(clanId)) { actions.Alert(T._TAG("Wait!"), T._TAG("You already picked this clan"), Array.Empty<object>()); return; }
            bool bans = data.IsBansStep;
            // The cap applies only when adding, so a full selection can still deselect
            // one of its own clans.
            bool adding = !PbSelected.Contains(clanId);
            // With two bans selected, clicking a third clan alerts, while clicking one of the two
            // removes it.
            if (adding && bans && PbSelected.Count >= MaxBans) { actions.Alert(T._TAG("Wait!"), T._TAG("You can't ban more than {0} clans"), new object[] { MaxBans }); return; }
            if (adding && !bans && PbSelected.Count >= MaxPicks) { actions.Alert(T._TAG("Wait!"), T._TAG("You can't pick more than {0} clans"), new object[] { MaxPicks }); return; }
            // Toggles the clan once all checks have passed.
            if (PbSelected.Contains(clanId)) PbSelected.Remove(clanId);
            else PbSelected.Add(clanId);
            Raise(TeamBattleChange.PbClans);
        }

        void AfterPbSent()
        {
            // Runs only in the server callback, so the selection survives until the send
            // completes.
            PbSelected.Clear();
            Raise(TeamBattleChange.PicksAndBans);
        }

        public void Ban()
        {
            if (!IsMyTurn) return;
            actions.PlaySfx("teambattles_clic");
            if (PbSelected.Count <= 0) { actions.Alert(T._TAG("Wait!"), T._TAG("Select at least one clan to ban, or skip the selection"), Array.Empty<object>()); return; }
            // A copy is sent so that later edits or the Clear in AfterPbSent cannot change the
            // list given to BanClans.
            actions.BanClans(data.Battle.ID, new List<int>(PbSelected), AfterPbSent);
        }

        /// <summary>Sends an empty ban list.</summary>
        public void SkipBans()
        {
            if (!IsMyTurn) return;
            actions.PlaySfx("teambattles_clic");
            // An empty list is how a skipped ban is sent.
            actions.BanClans(data.Battle.ID, new List<int>(), AfterPbSent);
        }

        public void Pick()
        {
            if (!IsMyTurn) return;
            actions.PlaySfx("teambattles_clic");
            if (PbSelected.Count <= 0) { actions.Alert(T._TAG("Wait!"), T._TAG("Select at least one clan to pick"), Array.Empty<object>()); return; }
            actions.PickClans(data.Battle.ID, new List<int>(PbSelected), AfterPbSent);
        }

        /// <summary>Sends the zero pick.</summary>
        public void RandomOrFinish()
        {
            if (!IsMyTurn) return;
            actions.PlaySfx("teambattles_clic");
            // The zero entry is the marker IsDonePicking looks for in a player's picks.
            actions.PickClans(data.Battle.ID, new List<int> { 0 }, AfterPbSent);
        }

        /// <summary>
        /// Advances the step clock while the draft step runs.
        /// </summary>
        public bool PbTick()
        {
            // Returns whether the clock was advanced; outside the draft step, or without a battle,
            // nothing happens.
            if (!HasBattle || !data.IsDraftStep) return false;
            data.AdvanceStepClock();
            return true;
        }

        public void CheckStepExpired()
        {
            // A negative time left means the step has run out, so fresh status is requested.
            if (data.StepTimeLeft < 0) actions.RequestStatus();
        }

        public void EndPicksAndBans() => actions.StopMusic();

        // ---- screen 12: deck builder -------------------------------------

        /// <summary>GetPickableCharacters; null while loading.</summary>
        public List<CardInDeck> DbAvailable { get; private set; }
        /// <summary>
        /// Output of ApplyFilters: DbAvailable narrowed by clan, search and rarity, then sorted.
        /// </summary>
        public List<CardInDeck> DbFiltered { get; private set; }
        public List<Clan> DbClans { get; private set; }
        public Clan DbClan { get; private set; }
        /// <summary>
        /// The draft deck being built; CardsCount and StarsCount are computed from it.
        /// </summary>
        public List<CardInDeck> DbSelected { get; private set; } = new List<CardInDeck>();
        public string DbSearch { get; private set; } = "";
        public int DbSortIndex { get; private set; }
        public bool DbSortDesc { get; private set; }

        /// <summary>
        /// Index i here matches index i of rarityShown, which is what ToggleRarity and RarityShown
        /// use.
        /// </summary>
        public static readonly RarityConfig.RARITIES[] Rarities = new[]
        {
            RarityConfig.RARITIES.COMMON, RarityConfig.RARITIES.INTERMEDIATE,
            RarityConfig.RARITIES.PREMIUM, RarityConfig.RARITIES.RARE,
            RarityConfig.RARITIES.SPECIAL,
        };

        /// <summary>
        /// Valid indices are 0 to 4; any other index throws.
        /// </summary>
        public bool RarityShown(int i) => rarityShown[i];

        public void BeginDeckBuilder()
        {
            actions.PlayMusic("music_teamdraft");
            DbSelected = new List<CardInDeck>();
            DbAvailable = DbFiltered = null;
            DbClans = null;
            dbDecksDone = 0;
            DbSearch = "";
            DbSortIndex = 0;
            DbSortDesc = false;
            // Every rarity is shown again each time the screen is opened.
            for (int i = 0; i < rarityShown.Length; i++) rarityShown[i] = true;
        }

        /// <summary>Seeds the selection from the delivered deck, then loads the pickable cards.</summary>
        public void LoadDeckBuilder()
        {
            var mine = data.MyDeck;
            // Cards are appended, so BeginDeckBuilder must empty DbSelected first, or the
            // delivered deck is added on top of the previous selection.
            if (mine != null) foreach (var c in mine) DbSelected.Add(c);
            Raise(TeamBattleChange.DeckPanel);

            // Without a battle, an empty picks list is requested.
            data.GetPickableCharacters(HasBattle ? data.MyPicks : new List<int>(), list =>
            {
                if (!dbShown) return; // ignored once the deck builder is hidden
                DbAvailable = list;
                // BuildDbClans runs when the last EnsureCardData callback brings the counter to
                // zero: with 3 cards it counts 3 → 2 → 1 → 0. An empty list builds at once.
                int toLoad = list.Count;
                if (toLoad == 0) { BuildDbClans(); return; }
                foreach (var c in list)
                    data.EnsureCardData(c, () => { if (--toLoad <= 0) BuildDbClans(); });
            });
        }

        /// <summary>
        /// Gates the load callback so a late answer does not refill a hidden screen.
        /// </summary>
        bool dbShown;

        /// <summary>Cleared by <see cref="EndDeckBuilder"/>.</summary>
        public void SetDeckBuilderShown(bool shown) => dbShown = shown;

        void BuildDbClans()
        {
            if (DbAvailable == null) return;
            // Clan 0 comes first and acts as "all clans", since ApplyFilters skips the clan filter
            // for ID 0. The other clans follow in order of first appearance.
            DbClans = new List<Clan> { data.GetClan(0) };
            foreach (var c in DbAvailable)
                if (!DbClans.Contains(c.Clan)) DbClans.Add(c.Clan);
            // Each rebuild returns to the all-clans entry.
            dbClanIndex = 0;
            DbClan = DbClans[0];
            Raise(TeamBattleChange.DbClan);
            ApplyFilters();
        }

        int dbClanIndex;

        public void CycleClan(int dir)
        {
            if (DbClans == null || DbClans.Count == 0) return;
            // Wraps in both directions: with 4 clans at index 0, dir -1 gives (0 - 1 + 4) % 4 = 3.
            // This holds for any dir down to -Count.
            dbClanIndex = (dbClanIndex + dir + DbClans.Count) % DbClans.Count;
            DbClan = DbClans[dbClanIndex];
            Raise(TeamBattleChange.DbClan);
            ApplyFilters();
        }

        public void SetSearch(string s)
        {
            DbSearch = s ?? "";
            ApplyFilters();
        }

        public void NextSort()
        {
            // Cycles 0 to 4 and back to 0, in the order of the switch in ApplyFilters.
            DbSortIndex = (DbSortIndex + 1) % SortCount;
            ApplyFilters();
        }

        public void FlipSort()
        {
            DbSortDesc = !DbSortDesc;
            ApplyFilters();
        }

        readonly bool[] rarityShown = new[] { true, true, true, true, true };

        public bool ToggleRarity(int i)
        {
            // Flips one rarity, refilters, and returns the new state.
            rarityShown[i] = !rarityShown[i];
            ApplyFilters();
            return rarityShown[i];
        }

        void ApplyFilters()
        {
            if (DbAvailable == null) return;
            // Filters by clan only when a real clan is selected.
            var q = (DbClan == null || DbClan.ID == 0)
                ? DbAvailable
                : DbAvailable.Where(c => c.ClanID == DbClan.ID);
            // Each call replaces DbFiltered with a new list and raises DbGrid.
            var list = q.Where(c => !Filtered(c)).ToList();
            switch (DbSortIndex)
            {
                case 0: list = DbSortDesc ? list.OrderByDescending(c => c.Name).ToList() : list.OrderBy(c => c.Name).ToList(); break;
                case 1: list = DbSortDesc ? list.OrderByDescending(c => c.Rarity).ToList() : list.OrderBy(c => c.Rarity).ToList(); break;
                case 2: list = DbSortDesc ? list.OrderByDescending(c => c.GetEvo().Power).ToList() : list.OrderBy(c => c.GetEvo().Power).ToList(); break;
                case 3: list = DbSortDesc ? list.OrderByDescending(c => c.GetEvo().Damages).ToList() : list.OrderBy(c => c.GetEvo().Damages).ToList(); break;
                case 4: list = DbSortDesc ? list.OrderByDescending(c => c.CollectionData.TotalOwned).ToList() : list.OrderBy(c => c.CollectionData.TotalOwned).ToList(); break;
            }
            DbFiltered = list;
            Raise(TeamBattleChange.DbGrid);
        }

        bool Filtered(CardInDeck card)
        {
            // A card stays visible if its name, its current ability description or its clan's
            // current bonus description contains the search text, ignoring case. An empty search
            // hides nothing.
            if (!string.IsNullOrEmpty(DbSearch)
                && !card.Name.Contains(DbSearch, StringComparison.OrdinalIgnoreCase)
                && !card.GetEvo().GetCurrentAbility().Description.Contains(DbSearch, StringComparison.OrdinalIgnoreCase)
                && !card.Clan.GetCurrentBonus().Description.Contains(DbSearch, StringComparison.OrdinalIgnoreCase))
                return true;
            // A card is hidden when its rarity's flag is off; rarities not in Rarities are never
            // hidden.
            for (int i = 0; i < Rarities.Length; i++)
                if (!rarityShown[i] && card.Rarity == Rarities[i]) return true;
            return false;
        }

        /// <summary>
        /// Locked without a battle, and once a deck was already delivered.
        /// </summary>
        public bool DeckLocked => !HasBattle || data.MyDeck != null;

        /// <summary>
        /// Matches by card ID, whereas TapCard and AddToDeck compare whole objects with Contains.
        /// </summary>
        public bool IsInDraftDeck(int cardId)
        {
            if (DbSelected == null) return false;
            foreach (var c in DbSelected)
                if (c.ID == cardId) return true;
            return false;
        }

        public void TapCard(CardInDeck c, bool deckCard)
        {
            // Taps on deck cards always remove. Grid cards toggle, but only while the deck is
            // unlocked.
            if (deckCard) RemoveFromDeck(c);
            else if (!DeckLocked) { if (DbSelected.Contains(c)) RemoveFromDeck(c); else AddToDeck(c); }
        }

        void AddToDeck(CardInDeck c)
        {
            if (DeckLocked) return;
            // A Meteora card whose next evolution release is later than data.Timestamp and whose
            // level is above its minimum is silently not added.
            if (c.IsMeteora && c.NextEvoReleaseTime > data.Timestamp && c.Level > c.LevelMin) return;
            // Duplicates are refused. The count is not capped here; CanValidate refuses any count
            // other than DeckSize.
            if (DbSelected.Contains(c)) return;
            DbSelected.Add(c);
            actions.PlaySfx("add_deck");
            CardSelectionChanged?.Invoke(c, true);
            Raise(TeamBattleChange.DeckPanel);
        }

        void RemoveFromDeck(CardInDeck c)
        {
            if (DeckLocked) return;
            DbSelected.Remove(c);
            actions.PlaySfx("remove_deck");
            CardSelectionChanged?.Invoke(c, false);
            Raise(TeamBattleChange.DeckPanel);
        }

        public void ApplyCardInfo(CardInDeck c, int level, string state)
        {
            if (DeckLocked) return;
            // The card object is changed in place, so every list holding it sees the new level.
            // StarsCount changes with it.
            c.Level = level;
            c.State = state;
            Raise(TeamBattleChange.DbGridSelection | TeamBattleChange.DeckPanel);
            CardRefreshed?.Invoke(c);
        }

        public int CardsCount => DbSelected.Count;

        public int StarsCount
        {
            // Stars are the sum of card levels: eight cards at level 3 give 24, which is valid;
            // two of them at level 4 give 26, which exceeds MaxStars.
            get { int n = 0; foreach (var c in DbSelected) n += c.Level; return n; }
        }

        public bool CanValidate => CardsCount == DeckSize && StarsCount <= MaxStars;

        public int DecksSentCount => data.DecksSentCount;

        int dbDecksDone;

        public void NoteDecksDone()
        {
            // dbDecksDone is reset to 0 by BeginDeckBuilder, so the sound plays each time the sent
            // count changes.
            if (dbDecksDone == data.DecksSentCount) return;
            actions.PlaySfx("teambattles_deckdone");
            dbDecksDone = data.DecksSentCount;
        }

        public void AutoDeck()
        {
            actions.PlaySfx("teambattles_clic");
            var ids = new List<int>();
            // Collects the distinct real clan ids and skips the all-clans entry 0.
            if (DbClans != null)
                foreach (var c in DbClans)
                    if (c.ID != 0 && !ids.Contains(c.ID)) ids.Add(c.ID);
            data.GenerateDeck(ids, cards =>
            {
                if (cards == null || cards.Count <= 0)
                {
                    actions.Alert(T._TAG(""), T._TAG("An error occured while trying to generate a deck"), Array.Empty<object>());
                    return;
                }
                // Replaces the selection with a new list and drops repeated cards. DeckLocked is
                // not checked here.
                DbSelected = new List<CardInDeck>();
                foreach (var c in cards) if (!DbSelected.Contains(c)) DbSelected.Add(c);
                Raise(TeamBattleChange.DeckTimer | TeamBattleChange.DbGridSelection | TeamBattleChange.DeckPanel);
            });
        }

        public bool Validate()
        {
            if (!HasBattle) return false;
            // CanValidate is not checked here. RequestStatus is passed as the callback, so a
            // status refresh follows the deck creation.
            actions.CreateDeck(data.Battle.ID, DbSelected, actions.RequestStatus);
            return true;
        }

        public void EndDeckBuilder()
        {
            // Clearing dbShown makes a pending GetPickableCharacters callback return without
            // effect.
            dbShown = false;
            actions.StopMusic();
        }

        /// <summary>
        /// Stable test surface. Order: matchmaking timer, invite, picks and bans, deck
        /// builder. Volatile display values (counters, timer text) are deliberately left out.
        /// </summary>
        public string Snapshot()
        {
            // A fresh presenter gives "mm=- invite=0/loading pb=[] deck=0/0 sort=0a search=".
            var sb = new System.Text.StringBuilder();
            sb.Append("mm=").Append(MmTimerActive ? "timer" : "-");
            sb.Append(" invite=").Append(InvitePage).Append('/')
              .Append(InvitePlayers == null ? "loading" : InvitePlayers.Count.ToString());
            sb.Append(" pb=[").Append(string.Join(",", PbSelected)).Append(']');
            sb.Append(" deck=").Append(CardsCount).Append('/').Append(StarsCount);
            sb.Append(" sort=").Append(DbSortIndex).Append(DbSortDesc ? "d" : "a");
            sb.Append(" search=").Append(DbSearch);
            return sb.ToString();
        }
    }
}
