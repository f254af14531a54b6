/*
 * Holds the logged-in player and account-level state and keeps them in sync with the server.
 * LoadPlayer either does a full load (initPlayer, then settings through LoadProfileParameters) or
 * a lighter refresh. Requests made while a load is in flight are merged, and their callbacks are
 * queued. ReceivePlayerData applies the result: it updates the player, detects club changes, and
 * reads account deletion and popup flags. It then passes onboarding on, runs the queued callbacks
 * and fetches certificates. Settings live in profileParameters, where two keys are also kept in
 * local storage. Transport failures while loading the player or a profile log the user out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerMng : MonoBehaviour {

	#region Singleton

	public static PlayerMng Instance;
	/// <summary>
	/// Instance is assigned in the constructor, so it points at the most recently constructed
	/// component.
	/// </summary>
	public PlayerMng() {
		Instance = this;
	}
	#endregion

	#region Events
	public static event Action AccountBannersChanged;
	public static event Action AdventCalendarChanged;
	#endregion

	private Player player;
	public Player Player {
		get {
			return player;
		}

		set {
			player = value;
		}
	}

	private bool isConnected;
	public bool IsConnected {
		get {
			return isConnected;
		}

		set {
			isConnected = value;
		}
	}

	private object loginRewards;
	public object LoginRewards {
		get {
			return loginRewards;
		}

		set {
			loginRewards = value;
		}
	}

	const bool EfcSeasonPopupEnabled = false;
	private bool hasEFCVotes;
	public bool HasEFCVotes { get { return hasEFCVotes; } }

	private bool hasAdventUnclaimedRewards;
	public bool HasAdventUnclaimedRewards { get { return hasAdventUnclaimedRewards; } set { hasAdventUnclaimedRewards = value; } }

	/// <summary>
	/// Set only when a full load is requested, and stamped when the request is sent rather than
	/// when it answers.
	/// </summary>
	long lastPlayerFullRefreshTimestamp;
	public long LastPlayerFullRefreshTimestamp { get { return lastPlayerFullRefreshTimestamp; } }

	// -1 before the first player load, then the realtime of the latest load.
	public float LastPlayerLoadTime { get; private set; } = -1f;

	/// <summary>
	/// The linked list is replaced only when the server returns a list; on error a popup shows and
	/// cb is not called.
	/// </summary>
	public void LoadExternalAccounts(Action cb = null) {
		API.DoSingleApiCall(new APICall("general.externalAccountTypes", null, (Data data, ErrorsData errors) => {
			if(errors != null && errors.HasErrors()) {
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message, false);
			}
			else {
				if(data.Get("externalAccountTypeIDs") is List<object>) {
					externalAccountsLinked = new List<int>();
					foreach(object typeID in data.Get("externalAccountTypeIDs") as List<object>) {
						externalAccountsLinked.Add(Convert.ToInt32(typeID));
					}
				}
				if(cb != null) cb();
			}
		}));
	}

	public void UnlinkExternalAccount(ServerConfig.EXTERNAL_ACCOUNT typeID, Action cb = null) {
		// cb runs only on success; errors show the first message in a popup.
		TwoFactorGrace.Call("general.unlinkExternalAccount", new Dictionary<string, object>() { { "typeID", (int)typeID } }, (Data data, ErrorsData errors) => {
			if(errors != null && errors.HasErrors()) {
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message, false);
			}
			else {
				if(cb != null) cb();
			}
		});
	}

	// ── Club membership state ──────────────────────────────────────────────
	// Fired when the player's club membership (or standing) changes between
	// consecutive player loads.
	public static event Action ClubChanged;

	List<int> externalAccountsLinked = new List<int>();
	public List<int> ExternalAccountsLinked { get { return externalAccountsLinked; } }

	// Profile toggles & preferences keyed by snake_case.
	private Dictionary<string, bool> profileParameters;
	public Dictionary<string, bool> ProfileParameters { get { return profileParameters; } }

	// Who this player accepts private messages from — "everyone" | "friends" | "nobody".
	string messagingScope = "everyone";
	public string MessagingScope { get { return messagingScope; } }

	// forceFull (or no player yet) requests a full load. While a load is in flight, later
	// requests only register their cb, except a full request during a refresh.
	readonly List<KeyValuePair<GameObject, Action>> playerLoadedCbs = new List<KeyValuePair<GameObject, Action>>();
	bool playerLoadInFlight;
	string lastClubKey = null;
	bool playerLoadInFlightIsFull;

	/// <summary>
	/// A full load runs when no player exists yet or when forceFull is set. If a refresh is in
	/// flight and a full request arrives, a second call is issued. The first response to finish
	/// clears the in-flight flag and runs all queued callbacks.
	/// </summary>
	public void LoadPlayer(GameObject caller, Action cb = null, bool forceFull = false) {
		// The callback is queued before the in-flight check, so merged requests are still answered
		// by the running load.
		if(cb != null) playerLoadedCbs.Add(new KeyValuePair<GameObject, Action>(caller, cb));

		bool wantsFull = (player == null) || forceFull;

		// Returns early for any request while a full load runs, and for a refresh while a refresh
		// runs.
		if(playerLoadInFlight && (!wantsFull || playerLoadInFlightIsFull)) return;
		playerLoadInFlight = true;
		playerLoadInFlightIsFull = wantsFull;

		if(wantsFull) {
			// Settings load before the player data is applied, so profileParameters is filled when
			// ReceivePlayerData and the level, grade and league syncs run.
			API.DoSingleApiCall(new APICall("general.initPlayer", null, (Data data, ErrorsData errors) => {
				LoadProfileParameters(() => {
					ReceivePlayerData(data, errors);

					if(player != null) {
						player.SyncLevel();
						player.SyncGrade();
						player.SyncLeague();
					}
				});
			}, ReceivePlayerDataError));
			lastPlayerFullRefreshTimestamp = AcuteUtils.Timestamp;
		} else {
			// A refresh skips the settings reload and passes the response straight to
			// ReceivePlayerData.
			API.DoSingleApiCall(new APICall("general.refreshPlayer", null, ReceivePlayerData, ReceivePlayerDataError));
		}
	}

	/// <summary>
	/// Drops queued callbacks without calling them and allows a new load at once; a response
	/// already in flight still runs ReceivePlayerData.
	/// </summary>
	public void ResetPlayerLoadState() {
		playerLoadedCbs.Clear();
		playerLoadInFlight = false;
	}

	/// <summary>
	/// cb is called on both server error and success, but only while caller is non-null (a
	/// destroyed Unity object compares equal to null); transport failure logs out.
	/// </summary>
	public void LoadProfile(GameObject caller, Player p, Action cb = null) {
		API.DoSingleApiCall(new APICall("players.profile", new Dictionary<string, object> { { "id", p.ID } }, (Data data, ErrorsData errors) => {
			if(errors != null && errors.HasErrors()) {
				if(caller != null && cb != null) {
					cb();
				}
			}
			else  {
				Data profileData = new Data(data.Get("profile"));

				p.SetData(profileData);

				if(caller != null && cb != null) {
					cb();
				}
			}
		}, ReceiveProfileDataError));
	}

	/// <summary>
	/// The first data creates the Player; later data is merged into the same instance, so
	/// references held elsewhere stay valid.
	/// </summary>
	public void UpdatePlayer(Data data) {
		if(player == null) {
			player = new Player(data);
		}
		else {
			player.SetData(data);
		}
	}

	private void InvokePlayerLoadedCbs() {
		// The flag is cleared before anything else, so callbacks may start a new load.
		playerLoadInFlight = false;
		if(playerLoadedCbs.Count == 0) return;
		// The snapshot lets callbacks queue new callbacks through LoadPlayer without changing the
		// list being iterated; entries whose caller was destroyed are skipped.
		List<KeyValuePair<GameObject, Action>> snap = new List<KeyValuePair<GameObject, Action>>(playerLoadedCbs);
		playerLoadedCbs.Clear();
		foreach(KeyValuePair<GameObject, Action> kv in snap) {
			if(kv.Key == null) continue;
			kv.Value();
		}
	}

	public void ReceivePlayerData(Data data, ErrorsData errors) {
		if(errors != null && errors.HasErrors()) {
			// On a server error the player is left unchanged, but queued callbacks still run so
			// callers are not left waiting.
			InvokePlayerLoadedCbs();
			return;
		}

		if(data.Exist("player")) {
			Data playerData = new Data(data.Get("player"));
			UpdatePlayer(playerData);

			// A response without a club field means the player left it, so the stale club is
			// cleared.
			if(!playerData.Exist("club") && player != null) {
				player.Club = null;
			}

			// The key joins club ID and grade, e.g. "12:3", or "" with no club. Because
			// lastClubKey starts null, the first load only records the key; later a new club or
			// grade fires ClubChanged.
			string clubKey = player != null && player.Club != null ? player.Club.ID.ToString() + ":" + player.Club.GradeID.ToString() : "";
			if(clubKey != lastClubKey) {
				bool firstLoad = lastClubKey == null;
				lastClubKey = clubKey;
				if(!firstLoad) ClubChanged?.Invoke();
			}

			LastPlayerLoadTime = Time.realtimeSinceStartup;

			// -1 means no deletion is scheduled; AccountBannersChanged fires on every load that
			// carries a player.
			if(playerData.Exist("accountDeletion") && playerData.Get("accountDeletion") != null)
				accountDeletionScheduledAt = new Data(playerData.Get("accountDeletion")).Get<long>("scheduledAt");
			else
				accountDeletionScheduledAt = -1;
			AccountBannersChanged?.Invoke();
		}

		if(data.Exist("showWelcomeBackPopup") && data.Get<bool>("showWelcomeBackPopup")) {
			Views.Boot.ShowWelcomeBack();
		}
		if(data.Exist("showNewMissionSeasonPopup") && data.Get<bool>("showNewMissionSeasonPopup")) {
			// The new-season popup shows only when the seasons feature is unlocked, and the EFC
			// flag is looked at only when that popup flag is not set.
			if(Views.Pass.IsFeatureUnlocked(PassFeature.SEASONS))
				Views.Boot.ShowNewSeason(true);
		} else if(data.Exist("showNewEFCSeasonPopup") && data.Get<bool>("showNewEFCSeasonPopup")) {
			// EFC seasons are retired but the server still sets this flag — swallow it.
		}
		if(data.Exist("hasEFCVotes")) {
			hasEFCVotes = data.Get<bool>("hasEFCVotes");
		}

		if(data.Exist("hasAdventUnclaimedRewards")) {
			hasAdventUnclaimedRewards = data.Get<bool>("hasAdventUnclaimedRewards");
			// Fires whenever the flag is present, even if its value did not change.
			AdventCalendarChanged?.Invoke();
		}

		if(data.Exist("onboarding"))
			OnboardingMng.Instance.Init(new Data(data.Get("onboarding")));

		if(data.Exist("loginRewards"))
			loginRewards = data.Get("loginRewards");

		// Callbacks run before certificates arrive, so player certificates may not be set yet when
		// they execute.
		InvokePlayerLoadedCbs();

		CollectionHandler.LoadCertificates((List<CardCertificate> immortalCertificates, List<CardCertificate> rampageCertificates) => {
			if(player != null) {
				player.ImmortalCertificates = immortalCertificates;
				player.RampageCertificates = rampageCertificates;
			}
		});
	}

	/// <summary>
	/// -1 means no account deletion is scheduled.
	/// </summary>
	private long accountDeletionScheduledAt = -1;
	public long AccountDeletionScheduledAt { get { return accountDeletionScheduledAt; } }

	public void CancelAccountDeletion(Action onDone) {
		API.DoSingleApiCall(new APICall("general.cancelAccountDeletion", null, (Data d, ErrorsData e) => {
			if(e != null && e.HasErrors()) {
				Popups.Instance.Show(T._("Error"), e.Errors[0].Message, false);
			} else {
				accountDeletionScheduledAt = -1;
				onDone?.Invoke();
			}
		}));
	}

	/// <summary>
	/// An empty number is left out of the request. The endDelayTimestamp from the response goes to
	/// onDone or onFail, and a transport failure passes 0 to onFail.
	/// </summary>
	public void Send2FACode(Action<long> onDone, Action<long> onFail, string number = "") {
		Dictionary<string, object> data = new Dictionary<string, object>();
		if(!string.IsNullOrEmpty(number)) data.Add("number", number);

		API.DoSingleApiCall(new APICall("general.send2FACode", data, (Data d, ErrorsData errors) => {
			long endDelayTimestamp = d.Get<long>("endDelayTimestamp");
			if(errors != null && errors.HasErrors()) {
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message, false);
				if(onFail != null) onFail(endDelayTimestamp);
			} else {
				if(onDone != null) onDone(endDelayTimestamp);
			}
		}, (error) => {
			Popups.Instance.Show(T._("Error"), error, false);
			if(onFail != null) onFail(0);
		}));
	}

	public void SetPhoneNumber(string code, string number, string password, Action onDone, Action<int, string> onFail) {
		// Missing code or number returns at once with no request and no callback.
		if(string.IsNullOrEmpty(code) || string.IsNullOrEmpty(number)) return;

		API.DoSingleApiCall(new APICall("general.setNumber", new Dictionary<string, object>() { { "2FACode", code }, { "number", number }, { "password", password ?? "" } },
			(Data data, ErrorsData errors) => {
			if(errors != null && errors.HasErrors()) {
				if(onFail != null) onFail(errors.Errors[0].ErrorCode, errors.Errors[0].Message);
			} else {
				// Only the last four digits are kept locally, e.g. "0612345678" becomes
				// "******5678".
				Instance.player.Number = "******" + number.Substring(number.Length - 4);

				if(onDone != null) onDone();
			}
		}, (errorMsg) => {
			Popups.Instance.Show(T._("Error"), errorMsg, false);
		}));
	}

	public void Revoke2FA(string code, string password, Action onDone, Action<int, string> onFail) {
		API.DoSingleApiCall(new APICall("general.revoke2FA", new Dictionary<string, object>() { { "2FACode", code }, { "password", password ?? "" } },
			(Data data, ErrorsData errors) => {
			if(errors != null && errors.HasErrors()) {
				if(onFail != null) onFail(errors.Errors[0].ErrorCode, errors.Errors[0].Message);
			} else {
				// Clears the stored number once 2FA is revoked.
				Instance.player.Number = "";

				if(onDone != null) onDone();
			}
		}, (errorMsg) => {
			Popups.Instance.Show(T._("Error"), errorMsg, false);
		}));
	}

	/// <summary>
	/// Any transport-level failure of a player load logs the user out.
	/// </summary>
	public void ReceivePlayerDataError(string error) {
		ServerMng.Instance.Logout();
	}

	public void ReceiveProfileDataError(string error) {
		ServerMng.Instance.Logout();
	}

	/// <summary>
	/// Inserts an underscore between a lowercase letter or digit and an uppercase letter, then
	/// lowercases: "receiveFriendsMsg" becomes "receive_friends_msg", "priv_msg" is unchanged and
	/// null gives "".
	/// </summary>
	static string ToSnakeCase(string key) {
		return System.Text.RegularExpressions.Regex.Replace(key ?? "", "([a-z0-9])([A-Z])", "$1_$2").ToLowerInvariant();
	}

	/// <summary>
	/// The local change is made first and undone if the server reports an error; onDone is called
	/// after the response either way.
	/// </summary>
	public void SetProfileParameter(string param, bool on, Action onDone = null) {
		if(profileParameters == null) profileParameters = new Dictionary<string, bool>();
		// A missing key counts as false, so a failed change writes false back rather than removing
		// the key.
		bool before = profileParameters.ContainsKey(param) && profileParameters[param];
		profileParameters[param] = on;
		if(param == "market_purchaseconfirm" || param == "clintz_card") SaveHandler.SetValue("ACCOUNT_PARAMETER_" + param, on);
		API.DoSingleApiCall(new APICall("general.setSetting", new Dictionary<string, object> { { "setting", param }, { "on", on } },
			(Data data, ErrorsData errors) => {
				if(errors != null && errors.HasErrors()) {
					profileParameters[param] = before;
					if(param == "market_purchaseconfirm" || param == "clintz_card") SaveHandler.SetValue("ACCOUNT_PARAMETER_" + param, before);
					Popups.Instance.Show(T._("Error"), errors.Errors[0].Message, false);
				}
				if(onDone != null) onDone();
			}));
	}

	// Derive the labelled scope from the legacy on/off flag pair.
	private string ScopeFromFlags() {
		// priv_msg on wins over everything; otherwise receive_friends_msg picks "friends"; with
		// both off the scope is "nobody".
		bool everyone = profileParameters.ContainsKey("priv_msg") && profileParameters["priv_msg"];
		if(everyone) return "everyone";
		bool friendsOnly = profileParameters.ContainsKey("receive_friends_msg") && profileParameters["receive_friends_msg"];
		return friendsOnly ? "friends" : "nobody";
	}

	// The single control for who may send a private message. Writes the scope
	// to the server and reverts the local state on error.
	public void SetMessagingScope(string scope, Action onDone = null) {
		// Changed locally first and reverted on error. The two legacy flags are kept matching when
		// settings are loaded, and any scope other than "everyone" or "friends" sets both to
		// false.
		string before = messagingScope;
		messagingScope = scope;
		if(profileParameters != null) {
			profileParameters["priv_msg"] = (scope == "everyone");
			profileParameters["receive_friends_msg"] = (scope == "friends");
		}
		API.DoSingleApiCall(new APICall("general.setMessagingScope", new Dictionary<string, object> { { "scope", scope } },
			(Data data, ErrorsData errors) => {
				if(errors != null && errors.HasErrors()) {
					messagingScope = before;
					if(profileParameters != null) {
						profileParameters["priv_msg"] = (before == "everyone");
						profileParameters["receive_friends_msg"] = (before == "friends");
					}
					Popups.Instance.Show(T._("Error"), errors.Errors[0].Message, false);
				}
				if(onDone != null) onDone();
			}));
	}

	/// <summary>
	/// On error, existing parameters are kept. On success the whole dictionary is rebuilt from the
	/// server, and onParametersLoaded is called in both cases.
	/// </summary>
	public void LoadProfileParameters(Action onParametersLoaded) {
		API.DoSingleApiCall(new APICall("general.getSettings", null, (Data data, ErrorsData errors) => {
			if(errors != null && errors.HasErrors()) {
				// Without the server's settings the local-only ones still get their saved or default value.
				if(profileParameters == null) {
					profileParameters = new Dictionary<string, bool>();
					ApplyLocalOnlyParameters();
				}
				if(onParametersLoaded != null) onParametersLoaded();
				return;
			}
			profileParameters = new Dictionary<string, bool>();
			foreach(KeyValuePair<string, object> kvp in data.Get("settings") as Dictionary<string, object>) {
				// Non-bool values are parsed from their text form, so "True" or "false" are
				// accepted.
				profileParameters[ToSnakeCase(kvp.Key)] = (kvp.Value is bool) ? (bool)kvp.Value : bool.Parse(kvp.Value.ToString());
			}
			if(profileParameters.ContainsKey("mute_emotes")) {
				SettingsMng.Instance.CurrentMuteOpponentEmotes = profileParameters["mute_emotes"];
			}
			// The player cache is cleared before the mute and block lists are fetched again.
			PlayersHandler.Clear();
			// Early fetch of mute + block lists; only the side effect matters here.
			PlayersHandler.LoadEmoteMutes(null);
			PlayersHandler.LoadBlacklist(null);
			// A scope sent by the server is used as is; otherwise it is derived from the flags
			// just loaded.
			messagingScope = data.Exist("messagingScope") ? data.Get<string>("messagingScope") : ScopeFromFlags();
			// Runs after the server values are in place, so a server value for a local-only key
			// overrides the saved one.
			ApplyLocalOnlyParameters();
			if(onParametersLoaded != null) onParametersLoaded();
		}));
	}

	// The local-only settings: a value the server sent is saved, else the saved value (or true) is taken.
	void ApplyLocalOnlyParameters() {
		// If the server sends clintz_card false, false is saved. If it sends nothing and nothing
		// is saved, the value becomes true.
		foreach(string localOnlyParam in new string[] { "market_purchaseconfirm", "clintz_card" }) {
			if(profileParameters.ContainsKey(localOnlyParam))
				SaveHandler.SetValue("ACCOUNT_PARAMETER_" + localOnlyParam, profileParameters[localOnlyParam]);
			else
				profileParameters[localOnlyParam] = SaveHandler.HasValue("ACCOUNT_PARAMETER_" + localOnlyParam) ? SaveHandler.GetValue<bool>("ACCOUNT_PARAMETER_" + localOnlyParam) : true;
		}
	}
}
