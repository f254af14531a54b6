using System;
using System.Collections.Generic;

/// <summary>
/// Calls that touch the account (email, password, linked accounts) and that the server may refuse
/// with ERROR_2FA_CODE_REQUIRED: the player is then asked for a 2FA code and the call is sent
/// again with it ("2FACode"). A code that passed is reused for a few minutes (the grace), so a
/// second change right after does not ask again.
/// </summary>
public static class TwoFactorGrace
{
	const long GRACE_SECONDS = 300;

	static string lastCode;
	static long lastCodeAt;

	public static void Call(string api, Dictionary<string, object> parameters, Action<Data, ErrorsData> cb)
	{
		var p = parameters != null ? new Dictionary<string, object>(parameters) : new Dictionary<string, object>();
		if (lastCode != null && AcuteUtils.Timestamp - lastCodeAt <= GRACE_SECONDS && !p.ContainsKey("2FACode")) p["2FACode"] = lastCode;
		API.DoSingleApiCall(new APICall(api, p, (Data data, ErrorsData errors) =>
		{
			bool codeRequired = errors != null && errors.HasErrors() && errors.GetErrors().Exists(e => e.ErrorCode == Error.ERROR_2FA_CODE_REQUIRED);
			if (!codeRequired)
			{
				if ((errors == null || !errors.HasErrors()) && p.ContainsKey("2FACode"))
				{
					lastCode = p["2FACode"] as string;
					lastCodeAt = AcuteUtils.Timestamp;
				}
				if (cb != null) cb(data, errors);
				return;
			}
			// The remembered code (if any) did not pass: forget it and ask the player.
			lastCode = null;
			Views.Boot.Show2FA(code =>
			{
				var retry = parameters != null ? new Dictionary<string, object>(parameters) : new Dictionary<string, object>();
				retry["2FACode"] = code;
				Call(api, retry, cb);
			}, () => { if (cb != null) cb(data, errors); }, null, true);
		}));
	}
}
