/*
 * Holds a static helper that reads one query-string parameter out of a URL; Instance is recorded
 * on construction.
 */
using UnityEngine;
using UnityEngine.Networking;

public class SecureWebMng : MonoBehaviour
{
    public static SecureWebMng Instance;

    private const string LoginDonePath = "/api/private/weblogin/done.php";

    public SecureWebMng()
    {
        Instance = this;
    }

    public void OpenURL(string url)
    {
    }

    /// <summary>
    /// Keeps the text after the first '?', cuts it at '#', splits it on '&amp;' and URL-decodes the
    /// first matching value: "a?x=1&amp;y=b%20c#f" with key "y" gives "b c". No '?' or no match
    /// gives null.
    /// </summary>
    private static string QueryValue(string url, string key)
    {
        int queryIndex = url.IndexOf('?');
        if (queryIndex < 0)
        {
            return null;
        }

        string query = url.Substring(queryIndex + 1);
        int fragmentIndex = query.IndexOf('#');
        if (fragmentIndex >= 0)
        {
            query = query.Substring(0, fragmentIndex);
        }

        foreach (string pair in query.Split('&'))
        {
            int equalsIndex = pair.IndexOf('=');
            if (equalsIndex > 0 && pair.Substring(0, equalsIndex) == key)
            {
                return UnityWebRequest.UnEscapeURL(pair.Substring(equalsIndex + 1));
            }
        }

        return null;
    }

    public void CloseBrowser()
    {
    }
}
