using UnityEngine;



public class ErrorsHandler
{
    /// <summary>
    /// Only 401 is handled, by logging out; other HTTP codes are ignored here.
    /// </summary>
    public static void HandleHTTPError(long httpErrorCode)
    {
        if (httpErrorCode == 401)
        {
            ServerMng.Instance.Logout();
        }
    }


    public static void HandleAPIErrors(Error error)
    {
        // Error codes 1 and 4 end the session; 5 goes to the blocked-session flow; all others are
        // left to the caller.
        switch(error.ErrorCode)
        {
            case 1:
            case 4:

                ServerMng.Instance.Logout();

                break;


            case 5:

                ServerMng.Instance.OnBlockedSession(error);

                break;
        }
    }
}
