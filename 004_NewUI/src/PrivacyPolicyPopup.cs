/*
 * Logs the screen view and shows the bundled privacy text, translated, in a popup whose agree
 * button calls hide when one is given; a missing resource shows empty text.
 */
using UnityEngine;

public class PrivacyPolicyPopup
{
public static PrivacyPolicyPopup Instance = new PrivacyPolicyPopup();

public void Show(System.Action hide)
{
Telemetry.ScreenView("privacy_popup");
var pp = Resources.Load<TextAsset>("UITK/Legal/PrivacyText");
GenericPopupView.Instance.ShowOk(T._("Privacy policy"), pp != null ? T._(pp.text) : "", T._("I agree"),
() => { if (hide != null) hide(); });
}
}
