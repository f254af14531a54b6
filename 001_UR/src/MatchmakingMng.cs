/*
 * Drives the client side of starting a fight: a quick-battle search, a direct fight against an NPC
 * or a found opponent, and player-to-player challenges with a ten-second popup countdown.
 * StartMatchmaking sends battles.quickBattle and retries while the server reports an ongoing
 * battle. FoundOpponent then leads to CreateChallenge, which sends battles.create and arms a
 * watchdog coroutine that aborts the start if no battle ID arrives in time. The inQueue flag
 * drives the matchmaking view and blocks other actions, while stopRequested discards opponents
 * found after a stop. A deck refusal is explained by refreshing the collection, loading the
 * current deck and checking ownership and room format rules, with a deadline that falls back to
 * the server's message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MatchmakingMng : MonoBehaviour 
{
    #region Variables
    /// <summary>
    /// Static reference assigned in the constructor; IsInQueue and the other static helpers read
    /// it.
    /// </summary>
    public static MatchmakingMng Instance;
    /// <summary>
    /// Gates StartMatchmaking: while false, only the training rule may start a search.
    /// </summary>
    bool isOnline = false;
    public bool IsOnline 
    {
        get { return isOnline; }
        set { isOnline = value; }
    }

    bool isTeamDraftOnline = false;
    public bool IsTeamDraftOnline 
    {
        get { return isTeamDraftOnline; }
        set { isTeamDraftOnline = value; }
    }

    /// <summary>
    /// Written only through SetInQueue, which also shows or hides the matchmaking view.
    /// </summary>
    bool inQueue;
    public bool InQueue { get { return inQueue; } }

    /// <summary>
    /// True while a matchmaking search is running for this player.
    /// Use to block any action that would break the matchmaking flow.
    /// </summary>
    public static bool IsInQueue
    {
        get { return Instance != null && Instance.inQueue; }
    }

    /// <summary>
    /// Zero means no battle has been created for the current attempt. CreateChallenge resets it,
    /// and the watchdog checks it to decide whether the start hung.
    /// </summary>
    long battleID = 0;
    public long BattleID
    {
        get { return battleID; }
        set { battleID = value; }
    }

    long lastBattleRuleID = -1;
    public long LastBattleRuleID
    {
        get { return lastBattleRuleID; }
        set { lastBattleRuleID = value; }
    }

    /// <summary>
    /// Server error code meaning the player is already in a battle. A quick battle retries on it,
    /// and a sent challenge rejoins the battle.
    /// </summary>
    const int QUICKBATTLE_ONGOING_BATTLE = 3;
    /// <summary>
    /// Number of delayed retries of battles.quickBattle on that code before the client rejoins the
    /// ongoing battle instead.
    /// </summary>
    const int QUICKBATTLE_ONGOING_RETRIES = 3;
    /// <summary>
    /// Reset to zero by each StartMatchmaking, so every search gets the full retry budget.
    /// </summary>
    int quickBattleOngoingRetries = 0;

    /// <summary>
    /// Set when a stop is sent so that a FoundOpponent arriving afterwards is ignored. It is
    /// cleared by StartMatchmaking and by OnSearchStopped.
    /// </summary>
    bool stopRequested;

    /// <summary>
    /// Seconds of unscaled real time the watchdog waits for battles.create to yield a battle ID.
    /// </summary>
    const float FIGHT_START_TIMEOUT = 20f;
    Coroutine startWatchdogCr;

    /// <summary>
    /// Records the kind of the pending battles.create, so that refusing a quick battle also stops
    /// the server-side search.
    /// </summary>
    bool createIsQuickBattle;

    /// <summary>
    /// battles.create error code for a refused deck; it triggers the detailed explanation instead
    /// of a plain error popup.
    /// </summary>
    const int CREATE_REFUSED_DECK = 5;
    /// <summary>
    /// Seconds before a deck refusal gives up on the details and shows the server's message.
    /// </summary>
    const float DECK_REFUSAL_TIMEOUT = 8f;
    Coroutine deckRefusalCr;
    /// <summary>
    /// One-shot popup callback of the latest deck refusal. ShowDeckRefusalDetails reuses it so that
    /// the detailed text and the fallback never both appear.
    /// </summary>
    Action<string> deckRefusalSpeak;

    /// <summary>
    /// Handle of the running ten-second challenge countdown, for a sent or a received challenge
    /// alike, so that accepting, refusing or hiding can stop it.
    /// </summary>
    Coroutine challengePopupCr;
    #endregion

    public MatchmakingMng()
    {
        // Registers this object as the static Instance; the last one constructed wins.
        Instance = this;
    }

    /// <summary>
    /// Tells the player a search is running and returns true, so the caller can stop its action.
    /// </summary>
    public static bool RefuseIfInQueue()
    {
        if (!IsInQueue)
        {
            return false;
        }
        // The popup is a side effect, so callers only have to return when this yields true.
        Popups.Instance.Show(T._("Search in progress"), T._("You are still looking for an opponent. Cancel the search before changing your cards or starting another fight."));
        return true;
    }

    #region Matchmaking
    /// <summary>
    /// Keeps inQueue and the matchmaking view in step; every path that ends a search comes through
    /// here with false.
    /// </summary>
    public void SetInQueue(bool inQ)
    {
        inQueue = inQ;
        if (inQueue)
        {
            Views.Match.ShowMatchmaking();
        }
        else
        {
            // stop searching, hide
            Views.Match.HideMatchmaking();
        }
    }
    /// <summary>
    /// Launch the loading while we are looking for an opponent.
    /// </summary>
    public void StartMatchmaking(long battleRuleID)
    {
        Telemetry.ScreenView("prefight");

        // Training can start offline, while any other rule needs the isOnline flag.
        if (!isOnline && battleRuleID != ModesConfig.TRAINING)
        {
            Popups.Instance.Show(T._("Error"), T._("Matchmaking is not available, please try again later"));
            return;
        }

        // For training without a socket, a status refresh is scheduled half a second later and the
        // start still goes on through the API.
        if (!SocketMng.Instance.IsConnected)
        {
            if (battleRuleID == ModesConfig.TRAINING)
            {
                LeanTween.delayedCall(0.5f, () => StatusHandler.GetStatusNow());
            }
            else
            {
                Popups.Instance.Show(T._("Error"), T._("Unable to connect to matchmaking servers, please try again later"));
                return;
            }
        }

        // A call made while already searching sends no new request; it only clears the start
        // loaders and shows the matchmaking view again.
        if (inQueue)
        {
            HideStartLoaders();
            SetInQueue(true);
            return;
        }

        // Each new search starts with a fresh retry budget and clears any stop left over from the
        // previous search.
        quickBattleOngoingRetries = 0;
        stopRequested = false;

        // Training skips the queue state and the socket check: it shows its own loading screen and
        // asks for a quick battle at once.
        if (battleRuleID == ModesConfig.TRAINING)
        {
            Views.Match.ShowTrainingLoading();
            API.DoSingleApiCall(new APICall("battles.quickBattle",
                            null,
                            OnQuickBattleAnswered,
                            OnMatchmakingError));
            return;
        }

        // Other rules confirm the socket first. The queue state is set and the request sent only
        // on success, while a failure shows an error and leaves inQueue unchanged.
        SocketMng.Instance.ForceCheckConnection(() =>
            {
                SetInQueue(true);

                API.DoSingleApiCall(new APICall("battles.quickBattle",
                                null,
                                OnQuickBattleAnswered,
                                OnMatchmakingError));
            }, () =>
            {
                Popups.Instance.Show(T._("Error"), T._("Unable to connect to matchmaking servers, please check your internet connection and try again"));
            });
    }

    /// <summary>
    /// The queue stays visible until the answer arrives. OnMatchmakingStarted handles an error
    /// answer, and hiding the view on success is left to OnSearchStopped.
    /// </summary>
    public void StopMatchmaking()
    {
        stopRequested = true;
        API.DoSingleApiCall(new APICall("battles.stopQuickBattle",
            null,
            OnMatchmakingStarted,
            OnMatchmakingError));
    }

    /// <summary>
    /// Clears both the stop flag and the queue state once the search is known to be over.
    /// </summary>
    public void OnSearchStopped()
    {
        stopRequested = false;
        SetInQueue(false);
    }

    //cancel the server-side quick battle, silently - no UI, no error popup
    void StopMatchmakingQuietly()
    {
        // The flag still blocks a late FoundOpponent, even though no answer is awaited here.
        stopRequested = true;
        API.DoSingleApiCall(new APICall("battles.stopQuickBattle",
            null,
            null,
            (error) => { })); //no error if there was no quick battle to cancel
    }

    /// <summary>
    /// Shared answer handler for quickBattle and stopQuickBattle. Only an error has an effect: it
    /// shows the first message, leaves the queue, refreshes team battle status and hides the
    /// loaders.
    /// </summary>
    void OnMatchmakingStarted(Data data, ErrorsData errors)
    {
        if (errors != null && errors.HasErrors())
        {
            Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message);
            SetInQueue(false);
            TeamBattleMng.Instance.GetTeamBattleStatus();
            HideStartLoaders();
        }
        else
        {
            // no response, go wait, receive search
        }
    }

    /// <summary>
    /// Transport-level failure of a matchmaking call. It gets the same cleanup as a server error,
    /// and then leaves a battle scene that holds no battle.
    /// </summary>
    void OnMatchmakingError(string error)
    {
        Popups.Instance.Show(T._("Error"), error);
        SetInQueue(false);
        TeamBattleMng.Instance.GetTeamBattleStatus();
        HideStartLoaders();

        LeaveDeadBoard();
    }

    /// <summary>
    /// Example: code 3 on the first answer retries after 1 s with the counter at 1. After three
    /// retries, a fourth code-3 answer leaves the queue and rejoins the ongoing battle. The usual
    /// error handling runs only once that rejoin completes.
    /// </summary>
    void OnQuickBattleAnswered(Data data, ErrorsData errors)
    {
        //already fighting : then wait
        if (errors != null && errors.HasErrors() && errors.GetErrors()[0].ErrorCode == QUICKBATTLE_ONGOING_BATTLE && quickBattleOngoingRetries < QUICKBATTLE_ONGOING_RETRIES)
        {
            ++quickBattleOngoingRetries;
            // The retry reuses this same handler, so the counter check runs again on every answer.
            LeanTween.delayedCall(1f, () => API.DoSingleApiCall(new APICall("battles.quickBattle",
                            null,
                            OnQuickBattleAnswered,
                            OnMatchmakingError)));
        }
        else if (errors != null && errors.HasErrors() && errors.GetErrors()[0].ErrorCode == QUICKBATTLE_ONGOING_BATTLE)
        {
            SetInQueue(false);
            HideStartLoaders();
            // OnMatchmakingStarted runs only after the rejoin, so its error popup shows the
            // server's code-3 message at that moment.
            StatusHandler.RejoinOngoingBattle(() =>
            {
                OnMatchmakingStarted(data, errors);
                LeaveDeadBoard();
            });
        }
        else
        {
            // A success or any other error lands here; an error then also leaves a dead battle
            // scene.
            OnMatchmakingStarted(data, errors);

            //if we did not succeed in any of our retries, back to home
            if (errors != null && errors.HasErrors())
            {
                LeaveDeadBoard();
            }
        }
    }

    /// <summary>
    /// if we are on a dead board, just leave to avoid being blocked with no way forward
    /// </summary>
    static void LeaveDeadBoard()
    {
        // An open battle scene with no current battle counts as dead here, and the home screen is
        // loaded in that case.
        if (
            BattleMng.Presentation.SceneOpen &&
            BattleMng.Instance != null &&
            BattleMng.Instance.CurrentBattle == null)
        {
            ScenesMng.Instance.ShowHome();
        }
    }

    public void FoundOpponent(int oppID)
    {
        //discard an opponent found after the player asked to stop the search
        if (stopRequested)
        {
            return;
        }

        // A found opponent always goes through battles.create flagged as a quick battle.
        CreateChallenge(oppID, true);
    }

    /// <summary>
    /// The fight could not be launched (network, server refusal or timeout):
    /// stop the start loaders instead of leaving the player waiting on a
    /// spinner with no way forward.
    /// </summary>
    void AbortFightStart(string message)
    {
        // Stops the watchdog first, so that a server failure is not followed later by the timeout
        // popup.
        CancelStartWatchdog();
        SetInQueue(false);
        HideStartLoaders();
        ReEnableRoomChallengeButtons();
        // An empty message falls back to the generic start error.
        Popups.Instance.Show(T._("Error"), string.IsNullOrEmpty(message) ? T._("An error occurred while trying to start the fight") : message);

        LeaveDeadBoard();
    }

    /// <summary>
    /// Hides both the training loading screen and the combat waiting screen, whichever of them is
    /// showing.
    /// </summary>
    static void HideStartLoaders()
    {
        Views.Match.HideTrainingLoading();
        BattleMng.Presentation.HideCombatWaiting();
    }

    void ReEnableRoomChallengeButtons()
    {
        if (HomeScreen.Instance != null)
        {
            HomeScreen.Instance.SetRoomChallengeButtonsInteractable(true);
        }
    }

    void ArmStartWatchdog()
    {
        // The coroutine handle is kept in startWatchdogCr so that CancelStartWatchdog can stop it.
        Coroutines.SecureStart(StartWatchdog(), ref startWatchdogCr);
    }

    void CancelStartWatchdog()
    {
        Coroutines.SecureStop(ref startWatchdogCr);
    }

    /// <summary>
    /// Safety net against a silent hang (no error callback and no matching server code):
    /// without a response within the delay, hide the loaders and offer to retry.
    /// </summary>
    IEnumerator StartWatchdog()
    {
        // Waits in real time, so a paused or scaled time scale does not stretch the 20 s timeout.
        yield return new WaitForSecondsRealtime(FIGHT_START_TIMEOUT);
        // The handle is cleared because the coroutine is finishing on its own.
        startWatchdogCr = null;

        // A non-zero ID means battles.create answered with a battle, so the start did not hang.
        if (battleID != 0)
        {
            yield break;
        }

        AbortFightStart(T._("The fight could not be started, please try again"));
    }

    /// <summary>
    /// Refused while a search runs. Room challenge buttons are disabled before the request and
    /// re-enabled by the failure paths.
    /// </summary>
    public void ChallengeNpc(Player npc)
    {
        if (RefuseIfInQueue())
        {
            return;
        }

        Telemetry.Tap("npc_selected", npc != null ? npc.ID.ToString() : null);
        if (HomeScreen.Instance != null)
        {
            HomeScreen.Instance.SetRoomChallengeButtonsInteractable(false);
        }
        CreateChallenge(npc.ID, false);
    }

    /// <summary>
    /// isQuickBattle :
    /// False to play against an NPC with an "Ok let's go" ;
    /// True to play against an Opponent found when you clicked on one of the 3 modes of battle at the home page.
    /// </summary>
    public void CreateChallenge(int opponentID, bool isQuickBattle)
    {
        // Cleared so the watchdog can tell whether this particular create produced a battle.
        battleID = 0;
        createIsQuickBattle = isQuickBattle;
        ArmStartWatchdog();

        // A transport failure goes straight to AbortFightStart, which uses the error string as its
        // message.
        API.DoSingleApiCall(new APICall("battles.create",
            new Dictionary<string, object>
                        {
                            { "opponentID", opponentID },
                            { "isQuickBattle", isQuickBattle }
                        },
                    ReceiveCreateChallengeSuccess,
                    AbortFightStart));        
    }

    public void ReceiveCreateChallengeSuccess(Data data, ErrorsData errors)
    {
        if (errors != null && errors.HasErrors())
        {
            // Cleanup order: the watchdog, the loaders, the server search (quick battle only), the
            // queue state, the buttons, and then the reason.
            CancelStartWatchdog();
            HideStartLoaders();
            //quick battle refused after the found : drop our still-running
            //server-side search so the player is not stuck in the queue
            if (createIsQuickBattle)
            {
                StopMatchmakingQuietly();
            }
            SetInQueue(false);
            ReEnableRoomChallengeButtons();
            Error error = errors.GetErrors()[0];
            // Code 5 gets the detailed deck explanation; any other code shows the server message
            // or a generic one.
            if (error.ErrorCode == CREATE_REFUSED_DECK)
            {
                ShowDeckRefusal(error);
            }
            else
            {
                Popups.Instance.Show(T._("Error"), string.IsNullOrEmpty(error.Message) ? T._("An error occurred while trying to start the fight") : error.Message);
            }

            LeaveDeadBoard();
        }
        else
        {
            // On success the watchdog stops whether or not a battle ID comes back.
            CancelStartWatchdog();

            if (data.Exist("battle"))
            {
                long idBattle = data.GetData("battle").Get<long>("id");
                // Only a positive ID is kept; a missing or zero ID leaves battleID at 0.
                if (idBattle > 0)
                {
                    this.battleID = idBattle;
                }
            }

            SetInQueue(false);

            //force refresh if we failed to connect
            if (!SocketMng.Instance.IsConnected)
            {
                StatusHandler.GetStatusNow();
            }
        }
    }

    /// <summary>
    /// Tell why the deck was refused instead of a generic "not ready" : characters
    /// missing from the collection, parts excluded by the format rules.
    /// </summary>
    void ShowDeckRefusal(Error error)
    {
        // The server's message, or a generic deck text when that message is empty, serves as both
        // the timeout and the failure text.
        string fallback = !string.IsNullOrEmpty(error.Message) ? error.Message : T._("Your deck cannot be used in this mode");

        // Read now, before the asynchronous loads, so the format check uses the room that was
        // shown when the refusal arrived.
        Room room = HomeScreen.Instance != null ? HomeScreen.Instance.CurrentRoom : null;
        bool spoken = false;
        // One-shot speaker: whichever comes first, the deadline fallback or the detailed message,
        // is shown, and the later one is dropped.
        Action<string> speak = delegate (string text)
        {
            if (spoken)
            {
                return;
            }
            spoken = true;
            Popups.Instance.Show(T._("Wait!"), text);
        };
        deckRefusalSpeak = speak;
        Action showFallback = delegate { speak(fallback); };
        // The deadline runs alongside the loads below.
        Coroutines.SecureStart(DeckRefusalDeadline(showFallback), ref deckRefusalCr);

        //the cached collection may be stale : refresh it before the ownership checks
        CollectionHandler.RefreshCardsOwned(delegate
        {
            CollectionHandler.GetDecks(gameObject, delegate (List<Deck> decks)
            {
                // Uses the current deck, else the first deck, else null.
                Deck deck = decks.Find(delegate (Deck d) { return d.IsCurrent; }) ?? (decks.Count > 0 ? decks[0] : null);
                if (deck == null || deck.TemporaryCharacters == null)
                {
                    showFallback();
                    return;
                }

                // Counts down as each temporary character's card data loads, and the details are
                // built when it reaches zero. Example: with 3 cards, the third callback brings
                // pending to 0 and done runs once.
                int pending = deck.TemporaryCharacters.Count;
                Action done = delegate { ShowDeckRefusalDetails(deck, room, fallback); };
                if (pending == 0)
                {
                    done();
                    return;
                }
                foreach (CardInDeck card in deck.TemporaryCharacters)
                {
                    card.LoadCardData(delegate
                    {
                        if (--pending == 0)
                        {
                            done();
                        }
                    });
                }
            }, showFallback);
        });
    }

    /// <summary>
    /// The server already decided: never hide the reason behind a spinner,
    /// show the server's message if the details are not ready in time.
    /// </summary>
    IEnumerator DeckRefusalDeadline(Action showFallback)
    {
        // Real-time wait, so the deadline holds even if the game's time scale is changed.
        yield return new WaitForSecondsRealtime(DECK_REFUSAL_TIMEOUT);
        deckRefusalCr = null;
        showFallback();
    }

    /// <summary>
    /// Builds one reason line per problem found: characters no longer owned, then each failed
    /// format criterion. The server fallback is used when no reason is found.
    /// </summary>
    void ShowDeckRefusalDetails(Deck deck, Room room, string fallback)
    {
        List<string> reasons = new List<string>();

        //characters the player no longer owns
        List<string> missing = new List<string>();
        foreach (CardInDeck card in deck.TemporaryCharacters)
        {
            // Cards unknown to CardsDB are skipped rather than reported as missing.
            Card data = CardsDB.Instance != null && CardsDB.Instance.CollectionCards.ContainsKey(card.ID) ? CardsDB.Instance.CollectionCards[card.ID] : null;
            // A card counts as missing when zero or fewer copies are owned at its level and state;
            // each name is listed once.
            if (data != null
                && data.CollectionData != null
                && data.CollectionData.GetOwnedForLevel(card.Level, card.State) <= 0
                && !missing.Contains(card.Name))
            {
                missing.Add(card.Name);
            }
        }
        if (missing.Count > 0)
        {
            reasons.Add(T._("Characters you no longer own") + ": " + string.Join(", ", missing));
        }

        //format rules, when the room carries them
        Action<DeckFormat> show = delegate (DeckFormat format)
        {
            // Each failing criterion adds one line: the names of its offending cards, or its
            // description when it names no card.
            if (format != null && format.Criterias != null)
            {
                foreach (Criteria criteria in format.Criterias)
                {
                    if (criteria.IsDeckGood(deck))
                    {
                        continue;
                    }
                    List<Card> excluded = criteria.OffendingCards(deck);
                    reasons.Add(excluded.Count > 0
                        ? T._("Excluded characters") + ": " + string.Join(", ", excluded.ConvertAll(delegate (Card c) { return c.Name; }))
                        : criteria.Description);
                }
            }

            // Stops the deadline so the fallback cannot fire after the details.
            Coroutines.SecureStop(ref deckRefusalCr);
            string message = reasons.Count > 0 ? string.Join("\n", reasons) : fallback;
            // Goes through the one-shot speaker when it is set, so this message is dropped if the
            // fallback has already been shown.
            if (deckRefusalSpeak != null)
            {
                deckRefusalSpeak(message);
                return;
            }
            Popups.Instance.Show(T._("Wait!"), message);
        };
        // Format lookup order: with no room, only ownership is checked; next comes the room's own
        // format with criteria; with no format ID, only ownership is checked; otherwise the cached
        // formats are searched by ID.
        if (room == null)
        {
            show(null);
            return;
        }
        if (room.DeckFormat != null && room.DeckFormat.Criterias != null && room.DeckFormat.Criterias.Count > 0)
        {
            show(room.DeckFormat);
            return;
        }
        if (room.IDDeckFormat <= 0)
        {
            show(null);
            return;
        }
        DeckFormatsCache.Load(delegate (List<DeckFormat> list)
        {
            // A format ID that is absent from the list gives null, leaving only the ownership
            // reasons.
            show(list != null ? list.Find(delegate (DeckFormat f) { return f.ID == room.IDDeckFormat; }) : null);
        });
    }

    public void ChallengePlayer(Player player)
    {
        // Needs the socket and no running search before any challenge request is sent.
        if (!SocketMng.Instance.IsConnected)
        {
            Popups.Instance.Show(T._("Error"), T._("Unable to connect to matchmaking servers, please try again later"));
            return;
        }

        if (inQueue)
        {
            Popups.Instance.Show(T._("Wait"), T._("You can't challenge someone when you're in matchmaking"));
            return;
        }

        // Kept for the sent, expired and refused popups. It is cleared on a send failure, on
        // receiving a challenge and after a refusal.
        challengedPlayerName = player.Name;
        API.DoSingleApiCall(new APICall("battles.challenge",
            new Dictionary<string, object>
                        {
                            { "opponentID", player.ID },
                        },
            ReceiveSendChallengeSuccess,
            ReceiveSendChallengeFailed));
    }

    /// <summary>
    /// Code 3 means the player is already fighting: the client rejoins first and then shows the
    /// server message.
    /// </summary>
    public void ReceiveSendChallengeSuccess(Data data, ErrorsData errors)
    {
        //already fighting : then wait
        if (errors != null && errors.HasErrors() && errors.GetErrors()[0].ErrorCode == QUICKBATTLE_ONGOING_BATTLE)
        {
            string errorMessage = errors.GetErrors()[0].Message;
            StatusHandler.RejoinOngoingBattle(() =>
            {
                Popups.Instance.Show(T._("Error"), errorMessage);
            });
        }
        else if (errors != null && errors.HasErrors())
        {
            // An empty server message falls back to the generic send error.
            Popups.Instance.Show(T._("Error"), !errors.GetErrors()[0].Message.Equals("") ? errors.GetErrors()[0].Message : T._("An error occured while trying to send the challenge"));
        }
        else
        {
            Popups.Instance.Show(T._("Challenge"), T._("Challenge sent to {0}, waiting...", challengedPlayerName));
            // Starts the 10 s expiry countdown. An acceptance arrives through a server push, and
            // OnChallengeRefused stops the countdown.
            Coroutines.SecureStart(ChallengePopup(() =>
            {
                Popups.Instance.Show(T._("Challenge"), T._("Challenge sent to {0} has expired", challengedPlayerName));
            }), ref challengePopupCr);
            // wait for server push OR ChallengePopup
        }
    }

    string challengedPlayerName;
    public void ReceiveSendChallengeFailed(string error)
    {
        challengedPlayerName = "";
        // An empty error string falls back to the generic send error.
        Popups.Instance.Show(T._("Error"), !error.Equals("") ? error : T._("An error occured while trying to send the challenge"));
    }

    public void OnReceivedChallengeFromPlayer(int id, string name, string msg)
    {
        // While a search runs, incoming challenges are refused without showing anything.
        if (inQueue)
        {
            RefuseChallenge();
            return;
        }
        // Cleared so that a later OnChallengeRefused shows nothing for a challenge sent earlier.
        challengedPlayerName = "";

        //if not listening to challenges, refuse silently
        if (ScenesMng.Instance.CurrentScene != "Home" || HomeScreen.Instance.RefusesChallenges)
        {
            RefuseChallenge();
            return;
        }

        //show challenge popup
        Popups.Instance.Show(T._("Challenge received"), T._("{0} challenged you.{1}", name, msg.Length > 0 ? "\n\"" + msg + "\"" : ""),
            () =>
            {
                // Accepting stops the countdown and creates a non-quick battle against the
                // challenger.
                Coroutines.SecureStop(ref challengePopupCr);
                CreateChallenge(id, false);
            }, () =>
            {
                // Declining stops the countdown and tells the server the challenge is refused.
                Coroutines.SecureStop(ref challengePopupCr);
                RefuseChallenge();
            });

        // If neither button is pressed within 10 s, the challenge is refused and the popup is
        // hidden.
        Coroutines.SecureStart(ChallengePopup(() =>
        {
            RefuseChallenge();
            Popups.Instance.Hide();
        }), ref challengePopupCr);
    }

    /// <summary>
    /// Fire-and-forget request with no callbacks, so a failed refusal goes unnoticed.
    /// </summary>
    void RefuseChallenge()
    {
        API.DoSingleApiCall(new APICall("battles.refuseChallenge",
            null,
            null,
            null));
    }

    public void OnChallengeRefused()
    {
        Coroutines.SecureStop(ref challengePopupCr);
        // An empty name means no challenge of ours is pending, so nothing is shown.
        if (string.IsNullOrEmpty(challengedPlayerName)) 
        {
            return;
        }
            
        Popups.Instance.Show(T._("Challenge"), T._("{0} refused your challenge", challengedPlayerName));
        challengedPlayerName = "";
    }
    #endregion

    #region Challenge Popup
    public void HideChallengePopup()
    {
        // Stops the countdown before hiding, so its expiry callback cannot run on a popup that is
        // already closed.
        Coroutines.SecureStop(ref challengePopupCr);
        Popups.Instance.Hide();
    }
    
    /// <summary>
    /// Counts down from 10 to 1, updating the popup timer once per real-time second, then runs the
    /// callback. Stopping the coroutine earlier skips the callback.
    /// </summary>
    System.Collections.IEnumerator ChallengePopup(Action onTimerFinished)
    {
        for (int secondsLeft = 10; secondsLeft > 0; secondsLeft--)
        {
            Popups.Instance.RefreshTimer(secondsLeft);

            yield return new WaitForSecondsRealtime(1f);
        }
        if (onTimerFinished != null)
        {
            onTimerFinished();
        }
    }
    #endregion
}
