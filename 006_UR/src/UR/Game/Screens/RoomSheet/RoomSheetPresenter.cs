using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UR.Game.Screens.RoomSheet
{
    // The room sheet of a battle mode: section selection (players / decks /
    // rankings), joining and leaving the room, the fight gate, the room
    // ranking, the player roster and the per-deck format verdicts, with the
    // server's compatible set taking precedence over the local criteria when
    // it loads. Rendering and network are the host's job. Platform-free.
    public sealed class RoomSheetPresenter : IDisposable
    {
        // the tutorial players shown when no required count is known
        const int TutorialFallback = 2;
        // the ranking shows at most this many lines
        const int RankingMax = 30;

        readonly IRoomSheetData data;
        readonly IRoomSheetHost host;

        // joined=true skips the JoinRoom round-trip: the rift has no network
        // room at all
        public Room Room { get; private set; }
        public bool Joined { get; private set; }
        public RoomSection? LightSection { get; private set; }

        public RoomSection Section { get; private set; } = RoomSection.Players;
        public List<Deck> Decks { get; private set; }
        // the server's own set of compatible deck ids: null until it loads
        // and when it fails, so the local criteria decide meanwhile
        public HashSet<long> ServerCompatible { get; private set; }
        public long ExpandedDeck { get; private set; } = -1;
        public bool CompatOnly { get; private set; } = true;

        // the room's deck format, resolved when the decks load
        public DeckFormat Format { get; private set; }
        // whether the current deck may fight in this room
        public bool IsDeckCompatible { get; set; }

        // a roster fetch waiting for the join to complete
        Action pendingPlayersFetch;
        Action pendingPlayersFail;
        // stamps each deck reload so answers of an older one are ignored
        int decksGeneration;

        // the failing criteria of the format per deck, keyed by deck id
        readonly Dictionary<long, List<Criteria>> deckFailing = new Dictionary<long, List<Criteria>>();

        public event Action<RoomSheetChange> Changed;

        public RoomSheetPresenter(IRoomSheetData data, IRoomSheetHost host)
        {
            this.data = data ?? throw new ArgumentNullException("data");
            this.host = host ?? throw new ArgumentNullException("host");
        }

        long Rule => Room.IDBattleRule;

        public void Open(Room r, RoomSection? section, RoomSection? light)
        {
            Room = r;
            // Clearing the pending fetch and fail callbacks keeps a roster request from an earlier
            // room from running after this room's join.
            pendingPlayersFetch = null;
            pendingPlayersFail = null;
            Section = section ?? RoomSection.Players;
            LightSection = light;

            // The rift has no network room, so the sheet counts as joined at once and never calls
            // JoinRoom or LeaveRoom.
            if (Rule == ModesConfig.RIFT)
            {
                Joined = true;
                return;
            }

            Joined = false;
            // joined=false until the call returns, so a fast fight tap before
            // the join is just ignored like any other non-joined state.
            data.JoinRoom(
                Room,
                () =>
                {
                    Joined = true;
                    // The fetch is taken and cleared before it is invoked, so a fetch that queues
                    // another one is not wiped out by the clear.
                    var fetch = pendingPlayersFetch;
                    pendingPlayersFetch = null;
                    fetch?.Invoke();
                },
                (final, text) =>
                {
                    // Any join failure drops a queued roster fetch and reports it through the fail
                    // callback, final or not.
                    pendingPlayersFetch = null;
                    pendingPlayersFail?.Invoke();
                    // only a final failure alerts and closes the sheet
                    if (!final) return;
                    host.AlertLiteral(T._TAG("Wait!"), text);
                    host.CloseSheet();
                });
        }

        // leaves the joined room, then hides the popup
        public void Back()
        {
            // Only a non-rift room that really joined is left; backing out before the join answers
            // sends no LeaveRoom.
            if (Rule != ModesConfig.RIFT && Joined)
            {
                data.LeaveRoom();
                Joined = false;
            }
            host.HidePopup();
        }

        public void OnShown()
        {
            host.PlayRoomMusic(Rule == ModesConfig.EFC);
        }

        public void OnHidden()
        {
            if (Rule == ModesConfig.EFC)
                host.StopMusic();
        }

        // upcoming shows the time-left alert, an incompatible pick the
        // blocking alert; otherwise the rift run starts or matchmaking begins
        public void Fight()
        {
            // The checks run in order: a room that hasn't opened yet alerts before the deck check
            // does, even when the deck is also incompatible.
            if (Room.IsUpcoming)
            {
                host.Alert(
                    T._TAG("Wait!"),
                    T._TAG("This mode opens in {0}"),
                    data.SecondsText(Room.SecondsUntilStart));
                return;
            }
            // This flag is false from the start of a deck reload until its verdicts are in, except
            // in the rift and team draft, so a tap in that window shows the blocking alert.
            if (!IsDeckCompatible)
            {
                host.Alert(
                    T._TAG("Wait!"),
                    T._TAG("Your deck is not compatible with this room's format"),
                    null);
                return;
            }
            if (Rule == ModesConfig.RIFT)
            {
                host.PlayRift();
                // After the rift run starts, the sheet backs out; in the rift that only hides the
                // popup.
                Back();
                return;
            }
            host.PlaySfx("button_play");
            host.StartMatchmaking(Rule);
        }

        // the host closes this sheet and opens the vote in its place
        public void OpenEfcVote()
        {
            host.CloseSheet();
            host.OpenEfcVote();
        }

        public bool RoomUnlocked => data.ModeUnlocked(Rule);

        // no rankings for free fight / training / tutorial
        public bool HasRanking => Rule != ModesConfig.FREE_FIGHT && Rule != ModesConfig.TRAINING && Rule != ModesConfig.TUTORIAL;

        public bool AllowsChallenge =>
            Rule == ModesConfig.FREE_FIGHT || Rule == ModesConfig.GRINDHOUSE || Rule == ModesConfig.TUTORIAL;

        // the rift shows rankings only; team draft has no decks section
        public List<RoomSection> Sections()
        {
            var s = new List<RoomSection>();
            if (Rule == ModesConfig.RIFT)
            {
                s.Add(RoomSection.Rankings);
                return s;
            }
            s.Add(RoomSection.Players);
            if (Rule != ModesConfig.TEAM_DRAFT)
                s.Add(RoomSection.Decks);
            if (HasRanking)
                s.Add(RoomSection.Rankings);
            return s;
        }

        // falls back to the first offered section when the current one isn't
        public void NormalizeSection(List<RoomSection> sections)
        {
            // An empty list keeps the current section as it is.
            if (sections.Count > 0 && !sections.Contains(Section))
                Section = sections[0];
        }

        public void SelectSection(RoomSection s)
        {
            Section = s;
            Raise(RoomSheetChange.Section);
        }

        public static string SectionKey(RoomSection s)
        {
            switch (s)
            {
                case RoomSection.Rankings: return T._TAG("Rankings");
                case RoomSection.Decks: return T._TAG("Decks");
                default: return T._TAG("Players");
            }
        }

        // joined: the roster is fetched now; otherwise the fetch waits for
        // the join to complete
        public void LoadPlayers(Action<List<Player>> loaded, Action fail)
        {
            // The fail callback is kept even when the fetch runs now, so a later join failure
            // still reaches it.
            pendingPlayersFail = fail;
            if (Joined)
                data.GetPlayersInRoom(loaded, fail);
            else
                pendingPlayersFetch = () => data.GetPlayersInRoom(loaded, fail);
        }

        // the tutorial room orders its players by the number in their name;
        // until the dojo is fully unlocked only the required count shows,
        // afterwards the undone ones come first
        public List<Player> GateDojoList(List<Player> players)
        {
            // Every other room, and a null list, returns the input unchanged.
            if (Room == null || Rule != ModesConfig.TUTORIAL || players == null) return players;
            var s = players
                .OrderBy(p =>
                {
                    int n;
                    // The trailing " 0" makes the regex always match, so a name with no digits sorts
                    // as 0. A name like "Dojo 12" sorts as 12; a digit run too long for an int
                    // also falls back to 0.
                    return int.TryParse(Regex.Match(p.Name + " 0", @"\d+").Value, out n) ? n : 0;
                })
                .ToList();
            if (!data.DojoFullUnlocked)
            {
                int req = data.RequiredTutorials;
                // A required count of zero or less means it is unknown, so two players show.
                if (req <= 0) req = TutorialFallback;
                // GetRange is clamped by the list size, so a shorter roster never throws.
                return s.GetRange(0, Math.Min(req, s.Count));
            }
            // OrderBy is stable and false sorts before true, so the undone players come first and
            // keep their number order.
            return s.OrderBy(p => p.IsTutorialDone).ToList();
        }

        /// <summary>
        /// NPCs can be challenged only outside a room or in the tutorial room.
        /// </summary>
        public bool CanChallenge(Player p) =>
            Room == null || AllowsChallenge && (!p.IsNPC || Rule == ModesConfig.TUTORIAL);

        // NPCs drop out; when challenging, the viewer's own row too
        public List<Player> SitePlayers(List<Player> players, bool challenge)
        {
            long me = data.MyPlayerId;
            return players.Where(p => !p.IsNPC && (!challenge || p.ID != me)).ToList();
        }

        public void Challenge(Player p)
        {
            host.PlaySfx("button_play");
            if (p.IsNPC)
                host.ChallengeNpc(p);
            else
                host.ChallengePlayer(p);
        }

        // the profile opens over the sheet; the sheet is not closed under it
        public void OpenProfile(Player p)
        {
            host.ShowProfile(p);
        }

        // grindhouse shows the battlepoints board
        public string RankingCode => Rule == ModesConfig.GRINDHOUSE
            ? "battlepoints"
            : ModesConfig.GetModeCodeName((int)Rule);

        // an empty answer counts as no ranking
        public void LoadRanking(Action<List<RoomRankLine>> done)
        {
            if (Rule == ModesConfig.RIFT)
            {
                data.GetRiftRanking(lines => done(lines != null && lines.Count > 0 ? lines : null));
                return;
            }
            data.GetModeRanking(RankingCode, list =>
            {
                // A null or empty list both hand null to the caller; only the first thirty entries
                // are kept.
                if (list == null || list.Count == 0) { done(null); return; }
                done(list.Take(RankingMax).Select(rp => new RoomRankLine
                {
                    Rank = rp.Rank,
                    Score = rp.Score,
                    Name = rp.Name,
                    PictureURL = rp.PictureURL,
                    Grade = rp.Grade,
                    Level = rp.LevelNumber
                }).ToList());
            });
        }

        public void LoadModeRanking(string code, Action<List<RankedPlayer>> done)
        {
            data.GetModeRanking(code, done);
        }

        // the score floors of the EFC zones
        public static readonly int[] EfcZoneFloors = new[] { 0, 800, 1000, 1200, 1400, 1600, 2000 };

        /// <summary>
        /// Gives the highest zone whose floor the score reaches, for example 1250 gives zone 3 and
        /// 2500 gives zone 6. A negative score stays in zone 0.
        /// </summary>
        public static int EfcZone(int score)
        {
            int zone = 0;
            for (int i = 1; i < EfcZoneFloors.Length; i++)
                if (score >= EfcZoneFloors[i]) zone = i;
            return zone;
        }

        // "< 800" / "800 – 1000" / "2000+"
        public static string EfcZoneLabel(int zone)
        {
            // Zone 0 has no lower bound, so it reads as "< 800"; the top zone has no upper bound
            // and reads as "2000+".
            if (zone <= 0) return "< " + EfcZoneFloors[1];
            if (zone >= EfcZoneFloors.Length - 1) return EfcZoneFloors[EfcZoneFloors.Length - 1] + "+";
            return EfcZoneFloors[zone] + " – " + EfcZoneFloors[zone + 1];
        }

        public Deck CurrentDeck => Decks == null
            ? null
            : System.Linq.Enumerable.FirstOrDefault(Decks, d => d.IsCurrent);

        // tutorial and team draft fights need no deck pick
        bool NoDeckNeeded => Rule == ModesConfig.TUTORIAL || Rule == ModesConfig.TEAM_DRAFT;

        // reloads the room's decks and, when the room has a deck format, the
        // server's compatible subset; the verdicts are computed once both
        // answers are in
        public void ReloadDecks()
        {
            if (Room == null) return;
            bool noDeckNeeded = NoDeckNeeded;
            // Before any answer arrives, only the rift and team draft count as compatible; every
            // other rule stays blocked until the verdicts come in.
            IsDeckCompatible = Rule == ModesConfig.RIFT || Rule == ModesConfig.TEAM_DRAFT;
            Raise(RoomSheetChange.DeckPick);
            // no deck pick in the rift
            if (Rule == ModesConfig.RIFT) return;

            // Each reload bumps the generation; callbacks from an older reload see a different
            // value and drop their answers.
            int gen = ++decksGeneration;
            long selected = Room.IDDeckFormat;
            // The server's filtered list is asked for only when the room has a format id and a
            // deck is needed. Otherwise filteredIn starts true, so the full list alone resolves
            // the reload.
            bool hasFormat = selected > 0 && !noDeckNeeded;
            bool allIn = false, filteredIn = !hasFormat;
            Action resolve = () =>
            {
                // The reload goes on only when it is still the latest and both answers are in,
                // whichever arrives last.
                if (gen != decksGeneration || !allIn || !filteredIn) return;
                if (Decks == null)
                {
                    // With no deck list, only the rooms that need no deck count as compatible.
                    IsDeckCompatible = noDeckNeeded;
                    Raise(RoomSheetChange.DeckPick | RoomSheetChange.DecksList);
                    return;
                }
                ResolveFormat(() => EvaluateDecks());
            };
            // Cleared before the fetches go out, so verdicts from a previous room's server set
            // aren't reused.
            ServerCompatible = null;
            data.GetDecks(
                -1,
                d =>
                {
                    if (gen != decksGeneration) return;
                    Decks = d;
                    allIn = true;
                    resolve();
                },
                () =>
                {
                    if (gen != decksGeneration) return;
                    Decks = null;
                    allIn = true;
                    resolve();
                });
            if (hasFormat)
            {
                data.GetDecks(
                    selected,
                    d =>
                    {
                        if (gen != decksGeneration) return;
                        ServerCompatible = new HashSet<long>(d.Select(x => x.ID));
                        filteredIn = true;
                        resolve();
                    },
                    () =>
                    {
                        if (gen != decksGeneration) return;
                        // A failed filtered fetch leaves ServerCompatible null, so the local
                        // criteria decide.
                        filteredIn = true;
                        resolve();
                    });
            }
        }

        // the room's own format when it carries criteria, else the formats
        // list's entry for the room's format id
        void ResolveFormat(Action done)
        {
            // The room's own format is used only when it has at least one criterion; an empty one
            // falls through to the formats list.
            if (Room.DeckFormat != null && Room.DeckFormat.Criterias != null
                && Room.DeckFormat.Criterias.Count > 0)
            {
                Format = Room.DeckFormat;
                done();
                return;
            }
            if (Room.IDDeckFormat <= 0)
            {
                Format = null;
                done();
                return;
            }
            data.LoadDeckFormats(list =>
            {
                // A list that is null or lacks the id leaves Format null, and every deck then
                // passes the local check.
                Format = list?.FirstOrDefault(f => f.ID == Room.IDDeckFormat);
                done();
            });
        }

        // loads every card's data, then computes the verdicts
        void EvaluateDecks()
        {
            var cards = new List<CardInDeck>();
            if (Decks != null)
                foreach (var deck in Decks)
                    if (deck.TemporaryCharacters != null)
                        cards.AddRange(deck.TemporaryCharacters);
            Action finish = () =>
            {
                ComputeVerdicts();
                Raise(RoomSheetChange.DeckPick | RoomSheetChange.DecksList);
            };
            // The countdown starts at the total card count, and finish runs once, when the last
            // card load calls back. With no cards it runs at once.
            int pending = cards.Count;
            if (pending == 0) { finish(); return; }
            Action one = () => { if (--pending == 0) finish(); };
            foreach (var card in cards)
                data.LoadCardData(card, one);
        }

        void ComputeVerdicts()
        {
            deckFailing.Clear();
            if (Decks != null)
                foreach (var d in Decks)
                {
                    var failing = new List<Criteria>();
                    if (Format != null)
                        foreach (var c in Format.Criterias)
                            if (!c.IsDeckGood(d)) failing.Add(c);
                    deckFailing[d.ID] = failing;
                }

            var current = CurrentDeck;
            // The current deck must exist and be compatible, unless the rule needs no deck at all.
            IsDeckCompatible = NoDeckNeeded
                || (current != null && DeckIsCompatible(current));
        }

        // the server's own set when it loaded, the local criteria verdict
        // otherwise
        public bool DeckIsCompatible(Deck d)
        {
            // Once loaded, the server's set wins even over decks the local criteria would reject.
            if (ServerCompatible != null) return ServerCompatible.Contains(d.ID);
            // A deck with no verdict yet counts as compatible.
            return !deckFailing.TryGetValue(d.ID, out var failing) || failing.Count == 0;
        }

        // null = no verdict yet
        public List<Criteria> FailingCriteria(Deck d) => deckFailing.TryGetValue(d.ID, out var f) ? f : null;

        // the list's shown set for the current filter mode (the selected deck
        // always shows, first)
        public List<Deck> ShownDecks() =>
            Decks
                .Where(d => d.IsCurrent || !CompatOnly || DeckIsCompatible(d))
                .OrderByDescending(d => d.IsCurrent)
                .ToList();

        public void ToggleCompatOnly()
        {
            CompatOnly = !CompatOnly;
            // Changing the filter collapses any expanded deck, since it may no longer be listed.
            ExpandedDeck = -1;
            Raise(RoomSheetChange.DecksList | RoomSheetChange.DeckFilters);
        }

        public void ToggleExpand(long deckId)
        {
            ExpandedDeck = ExpandedDeck == deckId ? -1 : deckId;
            Raise(RoomSheetChange.DecksList);
        }

        // the host does the pick call and reports success
        public void SelectDeck(Deck d) =>
            data.SelectDeck(d, () =>
            {
                // The local flags change only after the host reports success, so a failed pick
                // leaves the old current deck.
                foreach (var c in Decks) c.IsCurrent = c.ID == d.ID;
                IsDeckCompatible = NoDeckNeeded || DeckIsCompatible(d);
                Raise(RoomSheetChange.DeckPick | RoomSheetChange.DecksList);
            });

        // diagnostic snapshot
        public string Snapshot()
        {
            var b = new StringBuilder();
            b.Append("rule=").Append(Room != null ? Room.IDBattleRule.ToString() : "-");
            b.Append(";joined=").Append(Joined).Append(";section=").Append(Section);
            b.Append(";light=").Append(LightSection.HasValue ? LightSection.Value.ToString() : "-");
            b.Append(";decks=").Append(Decks != null ? Decks.Count.ToString() : "-");
            b.Append(";server=").Append(ServerCompatible != null ? ServerCompatible.Count.ToString() : "-");
            b.Append(";compatible=").Append(IsDeckCompatible)
             .Append(";expanded=").Append(ExpandedDeck);
            b.Append(";compatOnly=").Append(CompatOnly);
            return b.ToString();
        }

        void Raise(RoomSheetChange c) => Changed?.Invoke(c);

        public void Dispose()
        {
            Changed = null;
        }
    }
}
