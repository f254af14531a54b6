/*
 * Describes one named server call with its parameters and callbacks; API puts ApiURLRaw and
 * Parameters into the batch body and matches reply sections by ApiURLRaw.
 */
using System.Collections.Generic;
using System;

public class APICall
{
	private string apiURLRaw;
	private string apiURL;
	private Dictionary<string, object> parameters;
	private Action<Data, ErrorsData> successCallback;
	private Action<string> failedCallback;
	private bool removeAPIFromURL;

	public string ApiURLRaw { get { return apiURLRaw; } }
	public string ApiURL { get { return removeAPIFromURL ? apiURL.Replace("//api.", "//www.") : apiURL; } }
	public Dictionary<string, object> Parameters { get { return parameters; } }
	public Action<Data, ErrorsData> SuccessCallback { get { return successCallback; } }
	public Action<string> FailedCallback { get { return failedCallback; } }

	public APICall(string api, Dictionary<string, object> parms = null, Action<Data, ErrorsData> success = null, Action<string> fail = null, bool noAPIInURL = false)
	{
		this.apiURLRaw = api;
		// Dots become path segments: "user.get" gives API_URL + "user/get.php". A null api throws
		// here.
		this.apiURL = ServerConfig.API_URL + api.Replace(".", "/") + ".php";
		// A null dictionary becomes an empty one, so Parameters is never null.
		this.parameters = parms == null ? new Dictionary<string, object>() : parms;
		this.successCallback = success;
		this.failedCallback = fail;
		this.removeAPIFromURL = noAPIInURL;
	}
}
