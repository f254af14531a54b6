/*
 * Produces OAuth 1.0 HMAC-SHA1 signatures and the matching header parameter list from one
 * dictionary of oauth_* entries. The constructor fills that dictionary, and the token methods
 * update it and store tokens through SaveHandler. Each signing call first writes a fresh nonce and
 * timestamp into the dictionary, so BuildOAuthParams should be read after signing for the header
 * to match the signature. The signing key joins the escaped consumer secret and the escaped token
 * secret with "&".
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// OAuth 1.0 HMAC-SHA1 signer. The nonce and timestamp are renewed each time a signature is
/// generated, so every signed request carries its own nonce and timestamp.
/// </summary>
public class ClassicOAuth
{
    private string oauthConsumerKey = null;
    private string oauthConsumerSecret = null;
    private string oauthToken = null;
    private string oauthTokenSecret = null;
    /// <summary>
    /// Overwritten on every signing call; the constructor's value is only used until the first
    /// signature.
    /// </summary>
    private string oauthNonce = null;
    private string oauthTimeStamp = null;
    private const string oauthMethod = "HMAC-SHA1";
    private const string oauthVersion = "1.0";

    /// <summary>
    /// Keys and values are stored already escaped, except the realm value; realm is listed in the
    /// header but left out of the signature base.
    /// </summary>
    private Dictionary<string, string> urlParamsDictionary = null;
    
    
    public ClassicOAuth(string consumerKey, string consumerSecret)
    {
        this.oauthConsumerKey = consumerKey;
        this.oauthConsumerSecret = consumerSecret;
        this.oauthNonce = GetNonce();
        this.oauthTimeStamp = GetTimestamp();
        GenerateBaseParams();
    }

    /// <summary>
    /// moreParams are appended to the base as given, without escaping here.
    /// </summary>
    public string GenerateRequestSignature(string url, string HTTP_Method, Dictionary<string, string> moreParams, bool doubleEncoding = false)
    {
        RefreshNonceAndTimestamp();
        string signatureBase = GenerateSignatureBase(url, HTTP_Method, moreParams);
        return GenerateSignature(signatureBase);
    }

    public string GenerateUrbanSignature(string url, string HTTP_Method, string moreParams)
    {
        RefreshNonceAndTimestamp();
        string signatureBase = GenerateUrbanSignatureBase(url, HTTP_Method, moreParams);
        return GenerateSignature(signatureBase);
    }

    private void RefreshNonceAndTimestamp()
    {
        this.oauthNonce = GetNonce();
        this.oauthTimeStamp = GetTimestamp();
        // Updating the dictionary, not only the fields, keeps the header's nonce and timestamp
        // equal to the signed ones.
        urlParamsDictionary[Uri.EscapeDataString("oauth_nonce")] = Uri.EscapeDataString(this.oauthNonce);
        urlParamsDictionary[Uri.EscapeDataString("oauth_timestamp")] = Uri.EscapeDataString(this.oauthTimeStamp);
    }
    
    
    private string GetNonce()
    {
        return Guid.NewGuid().ToString("N");
    }

    private string GetTimestamp()
    {
        // Seconds since 1970 in UTC. The fraction is dropped by cutting at the decimal point,
        // after a comma separator is normalized to '.': "12345.678" gives "12345".
        TimeSpan timeSpan = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0));
        string result = timeSpan.TotalSeconds.ToString();
        result = result.Replace(',', '.');
        result = result.Substring(0, result.IndexOf("."));
        return result;
    }

    private void GenerateBaseParams()
    {
        this.urlParamsDictionary = new Dictionary<string, string>
        {
            {"oauth_realm"                          , ServerConfig.CLASSIC_API_URL},
            {Uri.EscapeDataString("oauth_consumer_key") , Uri.EscapeDataString(this.oauthConsumerKey)},
            {Uri.EscapeDataString("oauth_nonce")        , Uri.EscapeDataString(this.oauthNonce)},
            {Uri.EscapeDataString("oauth_signature_method"), Uri.EscapeDataString(oauthMethod)},
            {Uri.EscapeDataString("oauth_timestamp")    , Uri.EscapeDataString(this.oauthTimeStamp)},
            {Uri.EscapeDataString("oauth_version")    , Uri.EscapeDataString(oauthVersion)},
        };
    }

    /// <summary>
    /// The token goes into the parameter list, while the token secret stays only in fields and is
    /// used solely in the HMAC key.
    /// </summary>
    public void AddRequestToken(string t, string ts)
    {
        this.oauthToken = t;
        this.oauthTokenSecret = ts;

        SaveHandler.SetValue("REQUEST_TOKEN", oauthToken);
        SaveHandler.SetValue("REQUEST_TOKEN_SECRET", oauthTokenSecret);

        // oauth_version is removed and re-added after oauth_token; the header and the base are
        // both built by walking the dictionary, so these inserts set where each entry appears.
        urlParamsDictionary.Remove("oauth_version");
        urlParamsDictionary["oauth_token"] = t;
        urlParamsDictionary["oauth_version"] = oauthVersion;
    }

    public void AddAccessToken(string t, string ts)
    {
        this.oauthToken = t;
        this.oauthTokenSecret = ts;

        SaveHandler.SetValue("ACCESS_TOKEN", oauthToken);
        SaveHandler.SetValue("ACCESS_TOKEN_SECRET", oauthTokenSecret);

        urlParamsDictionary.Remove("oauth_version");
        urlParamsDictionary["oauth_token"] = t;
        urlParamsDictionary["oauth_version"] = oauthVersion;
    }

    /// <summary>
    /// The secrets become "" rather than null, so the signing key is still "&lt;escaped consumer
    /// secret&gt;&amp;" plus an empty token secret, the same key as before any token was set.
    /// </summary>
    public void RemoveTokens()
    {
        this.oauthToken = "";
        this.oauthTokenSecret = "";
        urlParamsDictionary.Remove("oauth_version");
        urlParamsDictionary.Remove("oauth_token");
        urlParamsDictionary.Remove("oauth_token_secret");
        urlParamsDictionary["oauth_version"] = oauthVersion;
    }

    /// <summary>
    /// Produces key="value", with a comma after each entry, including the last one.
    /// </summary>
    public string BuildOAuthParams()
    {
        string oauth_param_header = "";

        foreach (KeyValuePair<string, string> urlParam in urlParamsDictionary)
        {
            oauth_param_header += urlParam.Key + "=\"" + urlParam.Value + "\",";
        }
        return oauth_param_header;
    }

    /// <summary>
    /// Non-realm entries are joined as key=value with '&amp;', then moreParams are added. The
    /// result is METHOD&amp;escaped url&amp;escaped params, so with params "a=1&amp;b=2" the last
    /// part reads a%3D1%26b%3D2.
    /// </summary>
    private string GenerateSignatureBase(string url, string HTTP_Method, Dictionary<string, string> moreParams)
    {
        string signature_params     = string.Empty;
        int paramsCount             = urlParamsDictionary.Keys.Count;
        int morParamsCount          = moreParams.Keys.Count;
        int currPos                 = 0;

        foreach (KeyValuePair<string, string> urlParam in urlParamsDictionary)
        {
            if(urlParam.Key.Equals("oauth_realm"))
            {
                currPos++;
                continue;
            }
            signature_params += urlParam.Key + "=" + urlParam.Value;
            
            if (++currPos != paramsCount)
            {
                signature_params += "&";
            }
        }
        if(morParamsCount > 0)
        {
            signature_params += "&";
        }
        foreach (KeyValuePair<string, string> urlParam in moreParams)
        {
            signature_params += urlParam.Key + "=" + urlParam.Value;
            
            if (++currPos != morParamsCount)
            {
                signature_params += "&";
            }
        }

        // The parameter string is escaped again as a whole, so values already escaped in the
        // dictionary appear double-escaped in the base.
        return HTTP_Method.ToUpperInvariant() + "&" + Uri.EscapeDataString(url) + "&" + Uri.EscapeDataString(signature_params);
    }

    /// <summary>
    /// The whole payload is one string, escaped with AcuteUtils.EscapeDataLongString and added as
    /// the value of "request". The combined parameter string then passes through that same helper
    /// instead of Uri.EscapeDataString.
    /// </summary>
    private string GenerateUrbanSignatureBase(string url, string HTTP_Method, string moreParams)
    {
        string signature_params     = string.Empty;
        string requestParam         = string.Empty;
        int paramsCount             = urlParamsDictionary.Keys.Count;
        int currPos                 = 0;

        foreach (KeyValuePair<string, string> urlParam in urlParamsDictionary)
        {
            if(urlParam.Key.Equals("oauth_realm"))
            {
                currPos++;
                continue;
            }
            signature_params += urlParam.Key + "=" + urlParam.Value;
            
            if (++currPos != paramsCount)
            {
                signature_params += "&";
            }
        }
        // The separator is always added, because a request entry always follows.
        signature_params += "&";
        requestParam = AcuteUtils.EscapeDataLongString(moreParams);

        return HTTP_Method.ToUpperInvariant() + "&" + Uri.EscapeDataString(url) + "&" + AcuteUtils.EscapeDataLongString(signature_params +"request=" + requestParam);
    }

    private string GenerateSignature(string signatureBase)
    {
        string oauth_token_secret = "";
        String hmacKey = "";
        // After RemoveTokens, both fields are "" rather than null, so this branch runs and yields
        // the same key as the else branch.
        if (this.oauthToken != null && this.oauthTokenSecret != null)
        {
            oauth_token_secret = Uri.EscapeDataString(this.oauthTokenSecret);
            hmacKey = Uri.EscapeDataString(this.oauthConsumerSecret) + "&" + oauth_token_secret;
        }
        else
        {
            hmacKey = Uri.EscapeDataString(this.oauthConsumerSecret) + "&";
        }

        // Key and base are read as ASCII, so non-ASCII characters must already be escaped before
        // this point.
        HMACSHA1 hmacGenerator = new HMACSHA1(new ASCIIEncoding().GetBytes(hmacKey));

        byte[] hashBytes = hmacGenerator.ComputeHash(new ASCIIEncoding().GetBytes(signatureBase));

        // Only '+' is percent-encoded; '/' and '=' from Base64 are left as they are.
        return Convert.ToBase64String(hashBytes).Replace("+", "%2B");
    }
}
