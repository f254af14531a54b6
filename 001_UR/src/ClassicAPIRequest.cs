/*
 * Groups classic calls into one list with an optional completion callback, returning itself from
 * AddAPICall so calls can be chained.
 */
using System.Collections.Generic;
using System;

public class ClassicAPIRequest
{
	private List<ClassicAPICall> apiCalls = new List<ClassicAPICall>();
	private Action completedCallback;

	public List<ClassicAPICall> ApiCalls { get { return apiCalls; } }
	public Action CompletedCallback { get { return completedCallback; } }

	public ClassicAPIRequest(Action completedCb = null)
	{
		this.completedCallback = completedCb;
	}

	public ClassicAPIRequest AddAPICall(ClassicAPICall apiCall)
	{
		apiCalls.Add(apiCall);
		return this;
	}
}
