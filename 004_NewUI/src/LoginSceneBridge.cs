/*
 * Exposes LoginScene to the rest of the app as the ILoginScreen service, registered once before
 * the first scene loads. Every member except Live forwards straight to LoginScene.Instance, so
 * those calls work only while that instance is set.
 */
using System.Collections.Generic;
using UnityEngine;

// Registers the UITK login screen. Auth still flows through ServerMng.
// Live is false while the scene isn't up.
public class LoginSceneBridge : ILoginScreen
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Register()
    {
        Services.Register<ILoginScreen>(new LoginSceneBridge());
    }

    static LoginScene Scene { get { return LoginScene.Instance; } }

    public bool Live { get { return Scene != null; } }

    /// <summary>
    /// Callers check Live first: with no instance set, each forwarding call throws a
    /// NullReferenceException.
    /// </summary>
    public void MarkWebLoginOpened() { Scene.MarkWebLoginOpened(); }

    public void MarkWebLoginSettled() { Scene.MarkWebLoginSettled(); }

    public void ShowLoader() { Scene.ShowLoader(); }

    public void HideLoader() { Scene.HideLoader(); }

    public void ShowBlocked(string reason, long until, string appealURL) { Scene.ShowBlocked(reason, until, appealURL); }

    public void OnLoginCompletedViaSafari(Dictionary<string, string> deepLinkParams = null) { Scene.OnLoginCompletedViaSafari(deepLinkParams); }

    public void OnLoginCompletedViaAndroid(Dictionary<string, string> deepLinkParams = null) { Scene.OnLoginCompletedViaAndroid(deepLinkParams); }
}
