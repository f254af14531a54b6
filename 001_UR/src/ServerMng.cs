using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using DG.Tweening;
using UnityEngine.Networking;
using UR;

/// <summary>
/// Drives the client from the server status check through login and token handling to the home
/// screen. Static Instance is the last constructed one, and all login and refresh state lives on
/// this object.
/// </summary>
public class ServerMng : MonoBehaviour
{
	public static ServerMng Instance;
	Action onLoginFailed;
	public Action OnLoginFailed { get { return onLoginFailed; } set { onLoginFailed = value; } }

	string accessToken;
	string refreshToken;
	long accessTokenExpiresAt;
	const long ACCESS_TOKEN_EXPIRY_MARGIN = 60;

	public string AccessToken { get { return accessToken; } }

	// True once the access token is known not to be usable any more; an unknown expiry does
	// not count as expired.
	public bool IsAccessTokenExpired { get { return accessTokenExpiresAt > 0 && !(accessTokenExpiresAt - ACCESS_TOKEN_EXPIRY_MARGIN > AcuteUtils.Timestamp); } }

	public bool HasRefreshToken { get { return !string.IsNullOrEmpty(refreshToken); } }

	string pkceVerifier;
	string loginState;
	string loginURL;

	ClassicOAuth classicOAuth = new ClassicOAuth(ServerConfig.CONSUMER_KEY, ServerConfig.CONSUMER_SECRET);
	public ServerMng()
	{
		Instance = this;
	}

	public ClassicOAuth GetClassicOAuth()
	{
		return classicOAuth;
	}

	public void Connect()
	{
		CheckVersionAndServerStatus();
	}

	public void FinishConnect()
	{
		accessToken = SaveHandler.GetValue<string>("ACCESS_TOKEN", null);
		refreshToken = SaveHandler.GetValue<string>("REFRESH_TOKEN", null);
		accessTokenExpiresAt = SaveHandler.HasValue("ACCESS_TOKEN_EXPIRES_AT") ? SaveHandler.GetValue<long>("ACCESS_TOKEN_EXPIRES_AT", null) : 0;

		// An access token with no known expiry is used as is; one whose expiry has run out goes
		// through the refresh instead.
		bool accessTokenUsable = !string.IsNullOrEmpty(accessToken) && (accessTokenExpiresAt <= 0 || accessTokenExpiresAt - ACCESS_TOKEN_EXPIRY_MARGIN > AcuteUtils.Timestamp);

		if (accessTokenUsable)
		{
			StartSession();
		}
		else if (!string.IsNullOrEmpty(refreshToken))
		{
			// A stored refresh token gets one try before the login screen; a failed refresh lands
			// on ShouldLogin.
			RefreshTokens(StartSession, ShouldLogin);
		}
		else
		{
			ShouldLogin();
		}
	}

	public void ReceiveCodeFromJS(string code)
	{
		// Set before anything else so a backstop already waiting finds the page answered and does
		// not reconnect.
		embeddedLoginAnswered = true;
		Coroutines.SecureStop(ref embeddedLoginBackstopCr);
		if (!string.IsNullOrEmpty(code))
		{
			ExchangeCode(code);
		}
		else
		{
			// No code: start over instead of exchanging an empty code.
			Connect();
		}
	}

	// Starts over when the embedded login page never reports back.
	bool embeddedLoginAnswered;
	Coroutine embeddedLoginBackstopCr;
	const float EmbeddedLoginBackstopSeconds = 10f;

	public void ReceiveWebLoginMessage(string payload)
	{
		// The payload is "first|rest", split at the first '|'. The first part is passed as the
		// code and the remainder as the state. A missing separator or empty remainder is ignored.
		int separator = payload != null ? payload.IndexOf('|') : -1;
		if (separator < 0) return;
		string nonce = payload.Substring(0, separator);
		string rest = payload.Substring(separator + 1);
		if (string.IsNullOrEmpty(rest)) return;

		ReceiveCodeFromDeepLink(nonce, rest);
	}

	public void BeginEmbeddedLogin()
	{
		embeddedLoginAnswered = false;
		Coroutines.SecureStop(ref embeddedLoginBackstopCr);
		embeddedLoginBackstopCr = StartCoroutine(EmbeddedLoginBackstopRoutine());
		Connect();
	}

	IEnumerator EmbeddedLoginBackstopRoutine()
	{
		yield return new WaitForSeconds(EmbeddedLoginBackstopSeconds);
		// A late answer from the page has already been handled by ReceiveCodeFromJS, so
		// reconnecting here would restart a login in progress.
		if (embeddedLoginAnswered) yield break;
		Connect();
	}

	public void BeginWebLogin()
	{
		// If a login window is already opened for the current PKCE state, don't regenerate one
		// (it would invalidate the code challenge of the page already in the browser). Just bring
		// it back up and restart the polling.
		if (!string.IsNullOrEmpty(loginState) && !string.IsNullOrEmpty(loginURL))
		{
			long startedAt = SaveHandler.HasValue("LOGIN_STARTED_AT") ? SaveHandler.GetValue<long>("LOGIN_STARTED_AT", null) : 0;
			// A window is reused only within LoginWindowLifetimeSeconds of its start. A missing
			// start time (0) counts as stale.
			if (startedAt > 0 && AcuteUtils.Timestamp - startedAt <= LoginWindowLifetimeSeconds)
			{
				// The page is reopened in the plain browser once the first check is still pending.
				string reopenURL = loginURL;
				PollWebLogin(LoginWindowPollAttempts, () => API.OpenLoginURL(reopenURL));
				return;
			}
			ClearLoginWindow();
		}

		// Verifier and state are persisted so a code arriving after a restart can still be checked
		// and exchanged.
		pkceVerifier = PKCE.GenerateVerifier();
		loginState = PKCE.GenerateState();
		SaveHandler.SetValue("PKCE_VERIFIER", pkceVerifier);
		SaveHandler.SetValue("LOGIN_STATE", loginState);
		SaveHandler.SetValue("LOGIN_STARTED_AT", AcuteUtils.Timestamp);

		loginURL = API.BuildLoginURL(PKCE.GenerateChallenge(pkceVerifier), loginState);
		LoopbackLogin.PreparePage();
		string loopbackRedirectURI = LoopbackLogin.Start(delegate (string code, string state)
		{
			if (!string.IsNullOrEmpty(state))
				ReceiveCodeFromDeepLink(code, state);
		});
		// The loopback listener is optional; without it the login URL keeps the server's default
		// redirect.
		if (loopbackRedirectURI != null)
			loginURL += "&redirect_uri=" + UnityWebRequest.EscapeURL(loopbackRedirectURI);
		// The custom tab carries its extra query param; when it is unsupported,
		// OnWebAuthResult reopens the plain URL in the default browser.
		if (Services.Get<IWebAuth>().Begin(loginURL + Services.Get<IWebAuth>().CustomTabQueryParam, OnWebAuthResult))
		{
			// A custom tab is open: the login screen is told the web login was opened.
			if (LoginScreen.Instance != null)
				LoginScreen.Instance.MarkWebLoginOpened();
			return;
		}

		// Default browser: opened externally and brought back; keep polling.
		API.OpenLoginURL(loginURL);
		PollWebLogin(LoginWindowPollAttempts);
	}

	void OnWebAuthResult(WebAuthStatus status, Dictionary<string, string> parameters)
	{
		// Whichever way the Custom Tab ends, the request is over.
		if (LoginScreen.Instance != null)
			LoginScreen.Instance.MarkWebLoginSettled();

		switch (status)
		{
			case WebAuthStatus.Success:
				string code = null;
				string state = null;
				if (parameters != null)
				{
					parameters.TryGetValue("code", out code);
					parameters.TryGetValue("state", out state);
				}
				if (!string.IsNullOrEmpty(code))
					ReceiveCodeFromDeepLink(code, state);
				else
					PollWebLogin();
				break;

			case WebAuthStatus.Unsupported:
				if (LoginScreen.Instance != null)
					LoginScreen.Instance.MarkWebLoginOpened();
				API.OpenLoginURL(loginURL);
				break;

			default:
				// Closed by the user or never returned: fall back to polling the server, only
				// briefly when the user cancelled.
				PollWebLogin(status == WebAuthStatus.Cancelled ? CancelPollAttempts : DefaultPollAttempts);
				break;
		}
	}

	// A code is accepted only with the state persisted when the login page was opened.
	public void ReceiveCodeFromDeepLink(string code, string state)
	{
		if (string.IsNullOrEmpty(loginState))
			loginState = SaveHandler.GetValue<string>("LOGIN_STATE", null);

		// A code whose state does not match the persisted one is dropped silently. This also
		// applies when either side is empty. A call with no code skips this test and becomes a
		// single server check.
		if (!string.IsNullOrEmpty(code) && (string.IsNullOrEmpty(loginState) || string.IsNullOrEmpty(state) || !state.Equals(loginState)))
			return;

		if (string.IsNullOrEmpty(code))
		{
			CheckWebLogin();
			return;
		}

		if (LoginScreen.Instance != null) LoginScreen.Instance.ShowLoader();
		FirebaseMng.Instance.LogEvent("entry", "method", "login");
		ExchangeCode(code);
	}

	public void CheckWebLogin()
	{
		PollWebLogin(1);
	}

	public void CancelWebLogin()
	{
		LoopbackLogin.Stop();
		if (pollRoutine != null) { StopCoroutine(pollRoutine); pollRoutine = null; }
		ClearLoginWindow();
	}

	Coroutine pollRoutine;
	string pollingState;
	const int DefaultPollAttempts = 45;
	const float PollIntervalSeconds = 2f;
	// A pending check answers inside seconds; a transport that stays silent this long never
	// answers, and counting its time against the window would starve the remaining attempts.
	const float CheckLoginCallTimeout = 20f;
	const int LoginWindowPollAttempts = 70;
	const int PollFastAttempts = 15;
	const float PollIntervalSecondsSlow = 5f;
	const int CancelPollAttempts = 5;
	// How long a stashed login window stays worth resuming before it is dropped.
	const long LoginWindowLifetimeSeconds = 300;

	/// <summary>
	/// Polls auth.checkLogin for the current login state. With no state in memory or storage it
	/// only hides the loader.
	/// </summary>
	public void PollWebLogin(int maxAttempts = DefaultPollAttempts, Action onFirstPending = null)
	{
		if (string.IsNullOrEmpty(loginState))
			loginState = SaveHandler.GetValue<string>("LOGIN_STATE", null);
		if (string.IsNullOrEmpty(loginState)) { if (LoginScreen.Instance != null) LoginScreen.Instance.HideLoader(); return; }

		if (pollRoutine != null)
		{
			// Already polling this exact login: a second call must not start a duplicate loop
			// firing the same HTTP check in parallel. But a stale loop left over from an older
			// login must be stopped so the new attempt proceeds.
			if (pollingState == loginState)
				return;
			StopCoroutine(pollRoutine);
		}

		pollingState = loginState;
		// At least one check always runs, even for a requested count of zero or less.
		pollRoutine = StartCoroutine(PollWebLoginRoutine(Mathf.Max(1, maxAttempts), onFirstPending));
	}

	IEnumerator PollWebLoginRoutine(int maxAttempts, Action onFirstPending = null)
	{
		if (LoginScreen.Instance != null) LoginScreen.Instance.ShowLoader();

		// The state is captured once so each check asks about the login this loop was started for.
		string pollState = loginState;
		for (int attempt = 0; attempt < maxAttempts; attempt++)
		{
			bool done = false;
			bool keepPolling = false;

			// A check ends the loop only when it reports errors or grants the code. Pending,
			// unreadable, failed or silent replies all move on to the next attempt.
			API.DoSingleApiCall(new APICall("auth.checkLogin", new Dictionary<string, object>
			{
				{ "state", pollState }
			}, delegate (Data data, ErrorsData errors)
			{
				try
				{
					if (errors != null && errors.HasErrors())
					{
						if (Popups.Instance != null)
							Popups.Instance.Show(T._("Error"), !errors.GetErrors()[0].Message.Equals("") ? errors.GetErrors()[0].Message : T._("An error occured while trying to log-in"), false);
						Logout();
						if (LoginScreen.Instance != null) LoginScreen.Instance.HideLoader();
						if (onLoginFailed != null) onLoginFailed();
						return;
					}

					if (data.Get<string>("status") == "granted")
					{
						FirebaseMng.Instance.LogEvent("entry", "method", "login");
						ExchangeCode(data.Get<string>("code"));
					}
					else
					{
						keepPolling = true;
					}
				}
				catch (Exception)
				{
					// A miscast or malformed reply is a failed check, not the end of the login:
					// the remaining attempts still run.
					keepPolling = true;
				}
				finally
				{
					done = true;
				}
			},
			delegate (string error)
			{
				// A failed check is retried, not fatal: a transient server or network error must
				// not end the login while the remaining attempts could still succeed.
				keepPolling = true;
				done = true;
			},
			true));

			// A check that stays silent (no answer, no error) past the timeout counts as pending.
			float waited = 0f;
			while (!done && waited < CheckLoginCallTimeout)
			{
				waited += Time.unscaledDeltaTime;
				yield return null;
			}
			if (!done)
				keepPolling = true;

			if (!keepPolling)
			{
				pollingState = null;
				pollRoutine = null;
				yield break;
			}

			// The login was cleared or replaced while this check was pending, so this loop ends
			// quietly.
			if (string.IsNullOrEmpty(loginState) || loginState != pollState)
			{
				pollingState = null;
				pollRoutine = null;
				yield break;
			}

			// Runs once, after the first check came back pending, never on a granted first check.
			if (attempt == 0 && onFirstPending != null)
				onFirstPending();

			// The first 15 attempts wait 2 s, the rest 5 s, with no wait after the last one. For
			// 70 attempts that is 15×2 + 54×5 = 300 s, matching LoginWindowLifetimeSeconds. For 45
			// attempts it is 30 + 29×5 = 175 s, plus call time.
			if (attempt < maxAttempts - 1)
				yield return new WaitForSecondsRealtime(attempt < PollFastAttempts ? PollIntervalSeconds : PollIntervalSecondsSlow);
		}

		if (LoginScreen.Instance != null) LoginScreen.Instance.HideLoader();
		// Short polls (5 attempts or fewer, such as after a cancel) run out without a popup. So
		// does a loop whose login was replaced.
		if (maxAttempts > CancelPollAttempts && loginState == pollState && Popups.Instance != null)
			Popups.Instance.Show(T._("Error"), T._("An error occured while trying to log-in, please try again"), false);

		pollingState = null;
		pollRoutine = null;
	}

	/// <summary>
	/// Uses the in-memory verifier, or the persisted one after a restart. Success stores tokens
	/// before dropping the login window and starting the session.
	/// </summary>
	void ExchangeCode(string code)
	{
		if (string.IsNullOrEmpty(pkceVerifier))
			pkceVerifier = SaveHandler.GetValue<string>("PKCE_VERIFIER", null);

		API.DoSingleApiCall(new APICall("auth.exchangeToken", new Dictionary<string, object>
		{
			{ "code", code },
			{ "verifier", pkceVerifier },
			{ "platform", ServerConfig.PLATFORM }
		}, delegate (Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				// A blocked account: the ban screen is already shown and the tokens are
				// discarded, so going through Logout() is skipped.
				if (HandleBlockedError(errors))
					return;

				Popups.Instance.Show(T._("Error"), T._("An error occured while trying to log-in, please try again"), false);
				if (onLoginFailed != null) onLoginFailed();
				Logout();
				if (LoginScreen.Instance != null) LoginScreen.Instance.HideLoader();
				return;
			}

			StoreTokens(data);
			ClearLoginWindow();
			StartSession();
		}, delegate (string error)
		{
			if (onLoginFailed != null) onLoginFailed();
		},
		true));
	}

	// Only one refresh runs at a time: a second call would rotate the refresh token while the
	// first one's response is still in flight.
	bool refreshInFlight;

	// Callers of a refresh queued behind one already in flight. The running exchange answers all
	// of them at once.
	readonly List<Action> refreshOnSuccess = new List<Action>();
	readonly List<Action> refreshOnFail = new List<Action>();

	public void RefreshTokens(Action onSuccess, Action onFail)
	{
		// Falls back to the persisted refresh token when none is held in memory.
		if (string.IsNullOrEmpty(refreshToken))
			refreshToken = SaveHandler.GetValue<string>("REFRESH_TOKEN", null);

		if (string.IsNullOrEmpty(refreshToken))
		{
			if (onFail != null) onFail();
			return;
		}

		refreshOnSuccess.Add(onSuccess);
		refreshOnFail.Add(onFail);
		// Later callers only queue their callbacks; the running request answers them all.
		if (refreshInFlight) return;
		refreshInFlight = true;

		API.DoSingleApiCall(new APICall("auth.refresh", new Dictionary<string, object>
		{
			{ "refreshToken", refreshToken }
		}, delegate (Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				if (HandleBlockedError(errors))
				{
					// Queued callbacks are discarded unanswered because the ban screen takes over.
					DropRefreshWaiters();
					return;
				}
				ClearTokens();
				CompleteRefresh(false);
				return;
			}

			StoreTokens(data);
			CompleteRefresh(true);
		},
		delegate (string error)
		{
			CompleteRefresh(false);
		}
		,
		true));
	}

	void CompleteRefresh(bool success)
	{
		refreshInFlight = false;
		// The list is copied and cleared before the calls. A callback that starts a new refresh
		// then queues into fresh lists and is not run in this round.
		Action[] callbacks = (success ? refreshOnSuccess : refreshOnFail).ToArray();
		refreshOnSuccess.Clear();
		refreshOnFail.Clear();
		foreach (Action callback in callbacks)
			if (callback != null) callback();
	}

	void DropRefreshWaiters()
	{
		refreshInFlight = false;
		refreshOnSuccess.Clear();
		refreshOnFail.Clear();
	}

	void StoreTokens(Data data)
	{
		accessToken = data.Get<string>("accessToken");
		refreshToken = data.Get<string>("refreshToken");
		int expiresIn = data.Get<int>("accessTokenExpiresIn");
		// expiresIn is in seconds. Example: timestamp 5000 with expiresIn 3600 gives expiresAt
		// 8600.
		accessTokenExpiresAt = AcuteUtils.Timestamp + expiresIn;

		SaveHandler.SetValue("ACCESS_TOKEN", accessToken);
		SaveHandler.SetValue("REFRESH_TOKEN", refreshToken);
		SaveHandler.SetValue("ACCESS_TOKEN_EXPIRES_AT", accessTokenExpiresAt);
		// Saved immediately so a rotated refresh token is not lost if the app is killed.
		SaveHandler.SaveNow();
	}

	void ClearTokens()
	{
		accessToken = null;
		refreshToken = null;
		accessTokenExpiresAt = 0;
		SaveHandler.RemoveValue("ACCESS_TOKEN");
		SaveHandler.RemoveValue("REFRESH_TOKEN");
		SaveHandler.RemoveValue("ACCESS_TOKEN_EXPIRES_AT");
		SaveHandler.SaveNow();
	}

	void ClearLoginWindow()
	{
		// Drop a polling loop still quoting the cancelled window, or it shows the login error
		// once the attempts it was given expire.
		if (pollRoutine != null)
		{
			StopCoroutine(pollRoutine);
			pollRoutine = null;
			if (LoginScreen.Instance != null) LoginScreen.Instance.HideLoader();
		}
		pollingState = null;

		pkceVerifier = null;
		loginState = null;
		loginURL = null;
		SaveHandler.RemoveValue("PKCE_VERIFIER");
		SaveHandler.RemoveValue("LOGIN_STATE");
		SaveHandler.RemoveValue("LOGIN_STARTED_AT");
	}

	// Detects the blocked-account error (code 5) a login returns and shows the ban screen.
	bool HandleBlockedError(ErrorsData errors)
	{
		// Only error ID 5 counts; Find returns null when there is none.
		var blocked = errors.GetErrors().Find(e => e.ID == 5);
		if (blocked == null) return false;

		ShowBlocked(blocked);
		if (onLoginFailed != null) onLoginFailed();
		return true;
	}

	public void OnBlockedSession(Error blocked)
	{
		ShowBlocked(blocked);
	}

	void ShowBlocked(Error blocked)
	{
		// Tokens and the login window are cleared before the login scene is shown, so no stale
		// login resumes.
		ClearTokens();
		ClearLoginWindow();

		ScenesMng.Instance.ShowLogin();
		if (LoginScreen.Instance != null)
			LoginScreen.Instance.ShowBlocked(blocked.Reason, blocked.Until, blocked.AppealURL);
		else
			Popups.Instance.Show(T._("Account blocked"), blocked.Reason, false);
	}

	public bool ResumePendingLoginWindow()
	{
		// A state already in memory means a login is live, so there is nothing to resume.
		if (!string.IsNullOrEmpty(loginState)) return false;

		string saved = SaveHandler.GetValue<string>("LOGIN_STATE", null);
		if (string.IsNullOrEmpty(saved)) return false;

		long startedAt = SaveHandler.HasValue("LOGIN_STARTED_AT") ? SaveHandler.GetValue<long>("LOGIN_STARTED_AT", null) : 0;
		// A missing start time or one older than 300 s is treated as expired.
		if (startedAt <= 0 || AcuteUtils.Timestamp - startedAt > LoginWindowLifetimeSeconds)
		{
			// Expired: drop it quietly and fall back to a normal anonymous start. Popping an
			// error here would bury whatever happened just before the app was killed.
			ClearLoginWindow();
			return false;
		}

		PollWebLogin(DefaultPollAttempts);
		return true;
	}

	void ShouldLogin()
	{
		ScenesMng.Instance.ShowLogin();
	}

	void StartSession()
	{
		// A missing TOS flag counts as not accepted. general.config runs only after acceptance.
		if (!SaveHandler.HasValue("Accepted-TOS") || !SaveHandler.GetValue<bool>("Accepted-TOS", null))
		{
			Views.Boot.ShowTermsOfUse(delegate
			{
				// Chain general.config after acceptance
				API.DoSingleApiCall(new APICall("general.config", null, OnClientParamsReceived, OnClientParamsError, false));
			});
		}
		else
		{
			API.DoSingleApiCall(new APICall("general.config", null, OnClientParamsReceived, OnClientParamsError, false));
		}
	}

	void OnClientParamsReceived(Data data, ErrorsData errors)
	{
		if (errors != null && errors.HasErrors())
		{
			if (LoginScreen.Instance != null)
			{
				LoginScreen.Instance.HideLoader();
				LoginScreen.Instance.MarkWebLoginSettled();
			}
			if (Popups.Instance != null)
				Popups.Instance.Show(T._("Error"), T._("An error occured while trying to log-in"), false);
			return;
		}
		BootProfiler.Start();
		GameMng.Instance.SetParams(data);

		// Marked connected before the pass and player load, so a failure there still leaves the
		// flag set until Logout.
		PlayerMng.Instance.IsConnected = true;

		// Load the pass, then the player and the base data.
		LoadPassThenBoot();
	}

	// Loads the pass, then the player; a failure offers a retry or a logout.
	void LoadPassThenBoot()
	{
		ClintCityPassMng.Instance.LoadPass(delegate
		{
			BootProfiler.Mark("pass (LoadPass)");
			Views.Pass.PreloadPass(delegate
			{
				BootProfiler.Mark("preloadPass");
				PlayerMng.Instance.LoadPlayer(this.gameObject, LoadBaseData, false);
			}, null);
		}, delegate
		{
			// Retry restarts from the pass load; the other choice logs out.
			Popups.Instance.Show(T._("Connection issue"), T._("We couldn't finish loading your account. Check your connection and try again."),
				() => LoadPassThenBoot(), Logout, T._("Retry"), T._("Log out"), false);
		});
	}

	void OnClientParamsError(string error)
	{
		Logout();
	}

	void LoadBaseData()
	{
		BootProfiler.Mark("player (LoadPlayer)");

		// Purchase init failure is logged and the boot goes on.
		try
		{
			ShopMng.Instance.InitPurchaseManager();
		}
		catch (Exception e)
		{
			// The purchase manager may already be initialised or the IAP service may be
			// unavailable: don't block account/card data on it.
			Debug.LogWarning("Purchase manager init failed, continuing boot: " + e.Message);
		}
		BootProfiler.Mark("InitPurchaseManager");
		Views.Boot.ShowFirstLoading();
		Views.Boot.SetFirstLoading(0.1f);

		// Five loaders run in parallel; the asset bundles load once all of them have answered.
		int remaining = 5;
		Action onOneLoaded = null;
		onOneLoaded = () =>
		{
			remaining--;
			// Progress example: 0.1 + 5 × 0.15 = 0.85, which the final set then pins.
			Views.Boot.IncrementFirstLoading(0.15f);
			if (remaining > 0) return;

			Views.Boot.SetFirstLoading(0.85f);
			LeanTween.delayedCall(0.1f, delegate
			{
				AssetBundlesHandler.TryLoadingAssetBundles(delegate
				{
					BootProfiler.Mark("bundles (TryLoadingAssetBundles)");
					Views.Boot.HideFirstLoading();
					BootProfiler.Mark("===== TOTAL (→ ShowHome) =====");
					OnSessionStarted();
				}, true);
			});
		};

		ClansMng.Instance.LoadClans(delegate
		{
			BootProfiler.Mark("clans (LoadClans)");
			onOneLoaded();
		});
		CollectionHandler.GetAllCards(delegate
		{
			BootProfiler.Mark("cards (GetAllCards TOTAL)");
			onOneLoaded();
		});
		StickersDB.Instance.GetAllStickersData(delegate (List<Data> data)
		{
			BootProfiler.Mark("stickersDB");
			// Stickers count once, only after both the sticker DB and the stickers have loaded.
			StickerzHandler.GetStickerz(delegate (List<Sticker> stickers)
			{ BootProfiler.Mark("stickerz"); onOneLoaded(); });
		});
		BattleRulesMng.Instance.LoadRooms(delegate
		{
			BootProfiler.Mark("rooms (LoadRooms)");
			// Rooms load before player data, and the pair counts once.
			BattleRulesMng.Instance.LoadPlayerData(delegate
			{ BootProfiler.Mark("playerData (LoadPlayerData)"); onOneLoaded(); });
		});
		RiftMng.Instance.LoadInfos(delegate
		{
			BootProfiler.Mark("rift (LoadInfos)");
			onOneLoaded();
		});
	}

	// The base data finished loading: open the game socket, then show the home scene.
	void OnSessionStarted()
	{
		SocketMng.Instance.Connect();
		ScenesMng.Instance.ShowHome(false);
	}

	// Drops the session and reconnects anonymously: the tokens are cleared, so FinishConnect
	// lands on the login screen.
	public void Logout()
	{
		ClearTokens();
		ClearLoginWindow();
		// A fresh OAuth object so nothing from the old session carries over.
		classicOAuth = new ClassicOAuth(ServerConfig.CONSUMER_KEY, ServerConfig.CONSUMER_SECRET);
		BattleRulesMng.Instance.BattleRules.Clear();
		PlayerMng.Instance.Player = null;
		PlayerMng.Instance.IsConnected = false;
		PlayerMng.Instance.ResetPlayerLoadState();
		PlayerMng.Instance.LoginRewards = null;
		GameMng.Instance.ClubChatAvailable = false;
		SocketMng.Instance.Disconnect();
		BattleMng.Instance.CurrentBattle = null;
		MatchmakingMng.Instance.BattleID = 0;
		Views.Boot.ResetTutorial();
		if (ClansMng.Instance.Clans != null)
			ClansMng.Instance.Clans.Clear();
		if (CardsDB.Instance.CollectionCards != null)
			CardsDB.Instance.CollectionCards.Clear();
		if (MemoryMng.Instance != null)
			MemoryMng.Instance.ReleaseUnderPressure();
		// Ends by reconnecting; with tokens cleared this goes through the status check to the
		// login screen.
		Connect();
	}

	// Creates an account and starts its session with the tokens the server returns, stored the
	// same way login stores them.
	public void Register(Action onRegisterFailed)
	{
		API.DoSingleApiCall(new APICall("auth.register", new Dictionary<string, object>
		{
			{ "platform", ServerConfig.PLATFORM }
		}, delegate (Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				// The server's first message is shown when it is not empty, otherwise a generic
				// text.
				Popups.Instance.Show(T._("Error"), !errors.GetErrors()[0].Message.Equals("") ? errors.GetErrors()[0].Message : T._("An error occured while trying to register"), false);
				Logout();
				if (onRegisterFailed != null) onRegisterFailed();
				return;
			}

			FirebaseMng.Instance.LogEvent("entry", "method", "new_account");
			Telemetry.VisaMilestone("registration", null);
			StoreTokens(data);
			ClearLoginWindow();
			StartSession();
		}, delegate (string error)
		{
			Popups.Instance.Show("Error", error, false);
			if (onRegisterFailed != null) onRegisterFailed();
		},
		true));
	}

	public void CheckVersionAndServerStatus()
	{
		// Dev builds skip the maintenance / version check entirely and connect straight away.
		if (ServerConfig.IsDevBuild())
		{
			FinishConnect();
			return;
		}

		// The status page decides between the maintenance popup, the update popup and
		// FinishConnect.
		StartCoroutine(GetStatusWebPage());
	}

	System.Collections.IEnumerator GetStatusWebPage()
	{
		UnityWebRequest request = UnityWebRequest.Get(ServerConfig.STATUS_URL);
		request.timeout = 20;
		yield return request.SendWebRequest();

		if (!string.IsNullOrEmpty(request.error))
		{
			Popups.Instance.Show(T._("Error"), T._("Can't connect to server, check your internet access and your firewall.\n Error code : {0}", request.error), CheckVersionAndServerStatus, () => { Application.Quit(); }, false);
		}
		else
		{
			Dictionary<string, object> systemStatus = Json.Deserialize(request.downloadHandler.text) as Dictionary<string, object>;

			if (systemStatus.ContainsKey("maintenance"))
			{
				// The value is compared as text, so "true" in any letter case means maintenance.
				if (systemStatus["maintenance"].ToString().ToLowerInvariant().Equals("true"))
				{
					string endTimestamp = "Unknown";
					if (systemStatus.ContainsKey("endTimestamp"))
					{
						// endTimestamp is in Unix seconds. Its Kind is unspecified, which
						// ToLocalTime treats as UTC.
						DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
						epoch = epoch.AddSeconds(Convert.ToInt64(systemStatus["endTimestamp"]));
						epoch = epoch.ToLocalTime();
						endTimestamp = epoch.ToString();
					}
					Popups.Instance.Show(T._("Maintenance"), T._("Servers are currently unavailable, estimated reopening :\n{0}", endTimestamp), CheckVersionAndServerStatus, () => { Application.Quit(); }, false);
				}
				else
				{
					CheckStatus(systemStatus);
				}
			}
			else
			{
				CheckStatus(systemStatus);
			}
		}
	}

	public void CheckStatus(Dictionary<string, object> status)
	{
		string mustUpdateKey = "";
		mustUpdateKey = "ur_windows";

		if (!mustUpdateKey.Equals(""))
		{
			string version = status[mustUpdateKey] as string;

			if (IsLatestOrBetterVersion(version))
			{
				FinishConnect();
			}
			else
			{
				Popups.Instance.Show(T._("Update"), T._("A new version of DalraRix is available !\nYou have to update your application to play."), RedirectToStore, () => { Application.Quit(); }, false);
			}
		}
		else
			FinishConnect();
	}

	/// <summary>
	/// Compares the first three dotted parts as numbers, with missing parts counting as 0. Example:
	/// "1.10" against "1.9.5" is newer, and "1.2" equals "1.2.0". An empty server version or any
	/// part that is not a number counts as up to date.
	/// </summary>
	public bool IsLatestOrBetterVersion(string version)
	{
		if (string.IsNullOrEmpty(version))
			return true;

		string[] currentVersion = GameConfig.GAME_VERSION.Split('.');
		string[] serverVersion = version.Split('.');

		for (int i = 0; i < 3; i++)
		{
			int serverValue = 0;
			int currentValue = 0;

			if (i < currentVersion.Length && !int.TryParse(currentVersion[i], out currentValue))
				return true;

			if (i < serverVersion.Length && !int.TryParse(serverVersion[i], out serverValue))
				return true;

			if (currentValue > serverValue)
				return true;
			else if (currentValue < serverValue)
				return false;
		}

		// All three parts are equal, so the client counts as up to date.
		return true;
	}

	public void RedirectToStore()
	{
		Application.OpenURL(ServerConfig.WEBSITE_URL + "game/play/");
		Application.Quit();
	}
}
