/*
 * Queues batches of server calls and runs at most four of them at once as coroutines. DoApiRequest
 * and DoSingleApiCall file requests under rising IDs in a sorted queue, and DoPriorityApiCall adds
 * them to a list that is always drained first. ProcessNextApiRequest fills free slots.
 * UrbanApiCalling posts one batch as a single form field and retries once after a token refresh on
 * a 401. It parses the reply on a worker task, hands each call its part, and in its finally block
 * frees the slot and pulls the next request. The queues, the active count and the ID counter are
 * static state shared by all callers.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class API
{
	private const int MAX_CONCURRENT_REQUESTS = 4;
	/// <summary>
	/// Keys only rise, so First() is always the oldest request still waiting, which gives first-in,
	/// first-out order.
	/// </summary>
	private static SortedDictionary<long, APIRequest> apiRequestsQueue = new SortedDictionary<long, APIRequest>();
	/// <summary>
	/// Entries here carry no ID, so they cannot be cancelled, and they are not counted by the
	/// overflow check.
	/// </summary>
	private static readonly List<APIRequest> priorityQueue = new List<APIRequest>();
	/// <summary>
	/// Incremented before a coroutine starts and decremented in its finally block, so each started
	/// request holds exactly one slot.
	/// </summary>
	private static int activeRequests = 0;
	/// <summary>
	/// Starts at 1, so the -1 returned for a dropped request never matches a real ID.
	/// </summary>
	private static long nextAPIRequestID = 1;
	private static bool connectionErrorPopupShown = false;
	public static bool LogTimings = false;

	private const int MAX_QUEUED_REQUESTS = 256;

	static bool IsQueueOverflowing(APIRequest request)
	{
		// Only the regular queue is measured: with 256 requests already waiting, the new one is
		// logged and refused.
		if (apiRequestsQueue.Count < MAX_QUEUED_REQUESTS) return false;
		var names = string.Join(",", request.ApiCalls.Select(c => c.ApiURLRaw));
		Debug.LogError($"[API] {apiRequestsQueue.Count} requests already queued, dropping {names} - a caller is enqueueing in a loop.");
		return true;
	}

	/// <summary>
	/// The returned ID cancels the request only while it is still waiting; ProcessNextApiRequest
	/// may dequeue it before this method returns.
	/// </summary>
	public static long DoApiRequest(APIRequest request)
	{
		if (IsQueueOverflowing(request)) return -1;
		apiRequestsQueue.Add(nextAPIRequestID, request);
		long ret = nextAPIRequestID;
		nextAPIRequestID++;
		ProcessNextApiRequest();
		return ret;
	}

	public static long DoSingleApiCall(APICall apiCall)
	{
		APIRequest apiRequest = new APIRequest().AddAPICall(apiCall);
		if (IsQueueOverflowing(apiRequest)) return -1;
		apiRequestsQueue.Add(nextAPIRequestID, apiRequest);
		long ret = nextAPIRequestID;
		nextAPIRequestID++;
		ProcessNextApiRequest();
		return ret;
	}

	// The handlers' form: the callbacks given beside the call instead of inside it.
	public static long DoSingleApiCall(APICall apiCall, Action<Data, ErrorsData> success, Action<string> fail = null)
	{
		// A new call is built from the given call's name and parameters, so any callbacks already
		// set on that call are replaced by these two.
		return DoSingleApiCall(new APICall(apiCall.ApiURLRaw, apiCall.Parameters, success, fail));
	}

	public static void DoPriorityApiCall(APICall apiCall)
	{
		priorityQueue.Add(new APIRequest().AddAPICall(apiCall));
		ProcessNextApiRequest();
	}

	public static void CancelAPIRequest(long apiRequestID)
	{
		// An unknown or already dequeued ID is ignored, so a request that has started cannot be
		// stopped here.
		if (apiRequestsQueue.ContainsKey(apiRequestID))
		{
			apiRequestsQueue.Remove(apiRequestID);
		}
	}

	public static void ProcessNextApiRequest()
	{
		// Fills slots until four are busy or both queues are empty; with three running and two
		// waiting, one starts and the loop stops.
		while (activeRequests < MAX_CONCURRENT_REQUESTS && (apiRequestsQueue.Count > 0 || priorityQueue.Count > 0))
		{
			APIRequest current;
			if (priorityQueue.Count > 0)
			{
				current = priorityQueue[0];
				priorityQueue.RemoveAt(0);
			}
			else
			{
				var firstRequest = apiRequestsQueue.First();
				current = firstRequest.Value;
				apiRequestsQueue.Remove(firstRequest.Key);
			}
			activeRequests++;
			// If the coroutine cannot start, the slot taken just above is handed back and filling
			// stops.
			if (!Coroutines.FreeStart(UrbanApiCalling(current)))
			{
				activeRequests--;
				break;
			}
		}
	}

	/// <summary>
	/// Runs on a worker task. JSON text is deserialized; other text is read as key=value pairs
	/// split on '&amp;', so "a=1&amp;b" gives a="1" and b="".
	/// </summary>
	static Dictionary<string, object> ParseResponse(byte[] data)
	{
		var raw = Encoding.UTF8.GetString(data);
		Views.Shell.ScanCjk(raw);
		Dictionary<string, object> ret;
		if (Json.IsJson(raw))
		{
			// A JSON reply whose top level is not an object yields null here, and the final ??
			// turns that into an empty dictionary.
			ret = Json.Deserialize(raw) as Dictionary<string, object>;
		}
		else
		{
			ret = new Dictionary<string, object>();
			foreach (var keyValue in raw.Split('&'))
			{
				var pair = keyValue.Split('=');
				// Only the part after the first '=' is kept: "k=x=y" stores "x".
				ret[pair[0]] = pair.Length > 1 ? pair[1] : "";
			}
		}
		return ret ?? new Dictionary<string, object>();
	}

	static string clientHeader;
	static string ClientHeader
	{
		get
		{
			// Built once per run as "<platform>/<GameConfig.GAME_VERSION>"; platforms not listed
			// fall through to "windows".
			if (clientHeader == null)
			{
				string platform;
				switch (Application.platform)
				{
					case RuntimePlatform.OSXPlayer:
					case RuntimePlatform.OSXEditor:
						platform = "macos";
						break;
					case RuntimePlatform.LinuxPlayer:
					case RuntimePlatform.LinuxEditor:
						platform = "linux";
						break;
					case RuntimePlatform.Android:
						platform = "android";
						break;
					case RuntimePlatform.IPhonePlayer:
						platform = "ios";
						break;
					case RuntimePlatform.WebGLPlayer:
						platform = "webgl";
						break;
					case RuntimePlatform.WindowsPlayer:
					case RuntimePlatform.WindowsEditor:
					default:
						platform = "windows";
						break;
				}
				clientHeader = platform + "/" + GameConfig.GAME_VERSION;
			}
			return clientHeader;
		}
	}

	public static IEnumerator UrbanApiCalling(APIRequest apiRequest)
	{
		var sw = LogTimings ? Stopwatch.StartNew() : null;
		try
		{
			// Each call becomes {"call": name, "params": dictionary}, and the whole list is sent
			// as one JSON array in the "requests" form field.
			List<object> batchCalls = new List<object>();
			foreach (APICall call in apiRequest.ApiCalls)
			{
				var apiCall = new Dictionary<string, object>();
				apiCall.Add("call", call.ApiURLRaw);
				apiCall.Add("params", call.Parameters);
				batchCalls.Add(apiCall);
			}
			// If any call name starts with "auth.", the batch sends no bearer token and skips the
			// 401 refresh path.
			bool isAuthBatch = apiRequest.ApiCalls.Exists(c => c.ApiURLRaw != null && c.ApiURLRaw.StartsWith("auth."));

			WWWForm form = new WWWForm();
			form.AddField("requests", Json.Serialize(batchCalls));

			using (UnityWebRequest www = UnityWebRequest.Post(ServerConfig.API_URL, form))
			{
				www.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
				if (!isAuthBatch && !string.IsNullOrEmpty(ServerMng.Instance.AccessToken))
				{
					www.SetRequestHeader("Authorization", "Bearer " + ServerMng.Instance.AccessToken);
				}
				www.SetRequestHeader("Accept-Language", TranslationMng.Instance.GetCurrentLocaleHeader());
				www.SetRequestHeader("X-UR-Client", ClientHeader);
				www.timeout = 20;
				yield return www.SendWebRequest();

				if (sw != null)
				{
					var _ = sw.ElapsedMilliseconds;
				}

				// RefreshRetried limits each request to one refresh attempt, so a second 401 takes
				// the normal failure path.
				if (!isAuthBatch && www.responseCode == 401 && ServerMng.Instance.HasRefreshToken && !apiRequest.RefreshRetried)
				{
					apiRequest.RefreshRetried = true;
					bool refreshDone = false, refreshOk = false;
					// The slot is released while the refresh runs, so other requests can proceed,
					// and taken back afterwards so the finally block's decrement stays balanced.
					activeRequests--;
					ProcessNextApiRequest();
					ServerMng.Instance.RefreshTokens(
						onSuccess: () => { refreshOk = true; refreshDone = true; },
						onFail: () => { refreshOk = false; refreshDone = true; });
					// The wait is capped at 20 seconds of real time, counted even while the game
					// is paused.
					float refreshDeadline = Time.realtimeSinceStartup + 20f;
					while (!refreshDone && Time.realtimeSinceStartup < refreshDeadline) yield return null;
					activeRequests++;

					// None of the three exits from this branch runs CompletedCallback, but each
					// still passes through the finally block.
					if (refreshOk)
					{
						// The request is re-queued under a fresh ID at the back of the queue, so
						// its original ID no longer cancels it.
						apiRequestsQueue.Add(nextAPIRequestID, apiRequest);
						nextAPIRequestID++;
						ProcessNextApiRequest();
						yield break;
					}
					if (!refreshDone)
					{
						foreach (APICall call in apiRequest.ApiCalls)
							if (call.FailedCallback != null) { try { call.FailedCallback("refresh timeout#401"); } catch { } }
						yield break;
					}
					// A refresh that ran and failed logs out without calling any of the batch's
					// callbacks.
					ServerMng.Instance.Logout();
					yield break;
				}

				if (www.result == UnityWebRequest.Result.Success)
				{
					// An error string on a result marked Success sends "error#code" to every
					// failure callback and then ends early; CompletedCallback is called here
					// because the end of the method is skipped.
					if (www.error != null && !www.error.Equals(""))
					{
						foreach (APICall call in apiRequest.ApiCalls)
						{
							if (call.FailedCallback != null)
							{
								try { call.FailedCallback(www.error + "#" + www.responseCode); } catch { }
							}
						}
						ErrorsHandler.HandleHTTPError(www.responseCode);
						if (apiRequest.CompletedCallback != null)
							apiRequest.CompletedCallback();
						yield break;
					}

					var payload = www.downloadHandler.data;
					// Decoding and parsing run off the main thread, and the coroutine polls once
					// per frame until the task completes.
					var parseTask = Task.Run(() => ParseResponse(payload));
					while (!parseTask.IsCompleted)
						yield return null;
					var ret = parseTask.Result;

					Views.Shell.ApplyCjkIfWanted();
					// A top-level "error" goes to ErrorsHandler, but each call's callbacks still
					// run afterward.
					if (ret.ContainsKey("error"))
					{
						ErrorsHandler.HandleAPIErrors(new Error(new Data(ret["error"])));
					}

					foreach (APICall call in apiRequest.ApiCalls)
					{
						var resp = new Dictionary<string, object>();
						// Each call looks up its own name, for example reply["user.get"]. If that
						// key is missing, the call gets the whole reply, and a value that is not a
						// dictionary gives the call an empty one.
						if (ret.ContainsKey(call.ApiURLRaw))
						{
							resp = ret[call.ApiURLRaw] as Dictionary<string, object>;
						}
						else
						{
							resp = ret;
						}
						if (resp == null)
						{
							resp = new Dictionary<string, object>();
						}
						if (call.SuccessCallback != null)
						{
							Data data = null;
							ErrorsData errors = null;
							// Data is never null for the callback; errors stays null when the
							// reply has no "errors" key.
							if (resp.ContainsKey("data"))
							{
								data = new Data(resp["data"] as Dictionary<string, object>);
							}
							else
							{
								data = new Data(new Dictionary<string, object>());
							}

							if (resp.ContainsKey("errors"))
							{
								errors = new ErrorsData(resp["errors"] as List<object>);
								if (errors.HasErrors())
								{
									Telemetry.ScreenView("error_shown", "call=" + call.ApiURLRaw + ";code=" + errors.Errors[0].ErrorCode + ";id=" + errors.Errors[0].ID);
								}
							}
							// A throwing callback is logged so the remaining calls in the batch
							// still receive theirs.
							try { call.SuccessCallback(data, errors); }
							catch (Exception e) { Debug.LogError($"Failed to execute callback of {call.ApiURLRaw}\n{e}"); }
						}
					}
				}
				else
				{
					// A transport failure shows the popup except on 401, which reaches here when
					// no refresh is tried.
					if (www.responseCode != 401) ShowConnectionErrorPopup();
					foreach (APICall call in apiRequest.ApiCalls)
					{
						if (call.FailedCallback != null)
						{
							try { call.FailedCallback(www.error + "#" + www.responseCode); }
							catch { }
						}
					}
				}
			}

			if (apiRequest.CompletedCallback != null)
				apiRequest.CompletedCallback();
		}
		finally
		{
			// Runs on every exit, including yield break and exceptions, so the slot is always
			// freed and the next request pulled.
			if (sw != null) sw.Stop();
			activeRequests--;
			ProcessNextApiRequest();
		}
	}


	private static void ShowConnectionErrorPopup()
	{
		// The flag allows only one popup at a time and is cleared only when the popup closes; with
		// no Popups instance, nothing is shown or flagged.
		if (connectionErrorPopupShown || Popups.Instance == null) return;
		connectionErrorPopupShown = true;
		Telemetry.ScreenView("connection_lost", null);
		Popups.Instance.Closed += ReleaseConnectionErrorPopup;
		Popups.Instance.Show(T._("Error"),
			T._("Connection error, please check your internet connection and try again"),
			false);
	}

	private static void ReleaseConnectionErrorPopup()
	{
		connectionErrorPopupShown = false;
		// Unsubscribing makes the handler run once per popup it was added for.
		if (Popups.Instance != null) Popups.Instance.Closed -= ReleaseConnectionErrorPopup;
	}

	public static void QueryWebPage(string url, Action<Dictionary<string, object>> onWebPageQueried)
	{
		Coroutines.FreeStart(QueryingWebPage(url, onWebPageQueried));
	}

	/// <summary>
	/// Runs outside the queue and the slot count; the callback fires only when there is no error,
	/// and gets null for JSON that is not an object.
	/// </summary>
	static IEnumerator QueryingWebPage(string url, Action<Dictionary<string, object>> onWebPageQueried)
	{
		using (UnityWebRequest request = UnityWebRequest.Get(url))
		{
			yield return request.SendWebRequest();
			if (string.IsNullOrEmpty(request.error))
			{
				if (onWebPageQueried != null)
					onWebPageQueried(Json.Deserialize(request.downloadHandler.text) as Dictionary<string, object>);
			}
		}
	}

	public static string BuildLoginURL(string codeChallenge, string state)
	{
		// Each of code_challenge, state and platform is URL-escaped before being appended as a
		// query parameter.
		return ServerConfig.WEBLOGIN_URL + "?code_challenge=" + UnityWebRequest.EscapeURL(codeChallenge)
			+ "&state=" + UnityWebRequest.EscapeURL(state)
			+ "&platform=" + UnityWebRequest.EscapeURL(ServerConfig.PLATFORM);
	}

	public static void OpenLoginURL(string loginURL)
	{
		LinkURL.OpenURL(loginURL, false);
	}
}
