/*
 * Forwards profile display to the UI Toolkit profile view when one exists and toggles boolean
 * profile parameters held by the player manager; the remaining members are stubs or simple
 * accessors.
 */
using UnityEngine;

public class ProfileView : MonoBehaviour
{
    public static ProfileView Legacy => PopupsMng.Instance.ProfileViewHost as ProfileView;

    Transform nearestClanTransform;
    public Transform NearestClanTransform { get => nearestClanTransform; set => nearestClanTransform = value; }

    public void ShowPlayerProfile(Player p)
    {
        if (ProfileUITKView.Instance != null) ProfileUITKView.Instance.Show(p);
    }

    public void OnBack() { gameObject.SetActive(false); }
    public void RefreshPassNotification() { }
    public void RefreshProfileParameters() { }
    public void SetProfileParameter(string parameter)
    {
        var dict = PlayerMng.Instance.ProfileParameters;
        // A missing dictionary or key counts as false, so the first call sets the parameter to
        // true.
        PlayerMng.Instance.SetProfileParameter(parameter, dict == null || !dict.ContainsKey(parameter) || !dict[parameter]);
    }
}
