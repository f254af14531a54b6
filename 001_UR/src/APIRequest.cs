/*
 * Groups calls sent together as one batch, with an optional callback run when the batch finishes;
 * RefreshRetried allows one token-refresh retry.
 */
using System.Collections.Generic;
using System;

public class APIRequest
{
	private List<APICall> apiCalls = new List<APICall>();
	private Action completedCallback;

	public List<APICall> ApiCalls { get { return apiCalls; } }
	public Action CompletedCallback { get { return completedCallback; } }
	public bool RefreshRetried { get; set; }

	public APIRequest(Action completedCb = null)
	{
		this.completedCallback = completedCb;
	}

	public APIRequest AddAPICall(APICall apiCall)
	{
		apiCalls.Add(apiCall);
		return this;
	}
}
