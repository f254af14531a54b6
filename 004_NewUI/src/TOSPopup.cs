/*
 * Shows the terms and privacy text in one popup and saves acceptance before calling hide.
 */
using UnityEngine;

public class TOSPopup
{
public static TOSPopup Instance = new TOSPopup();

public void Show(System.Action hide)
{
// Shows the TOS and the privacy policy text together.
Telemetry.ScreenView("tos_popup");
Telemetry.ScreenView("privacy_popup");
var tos = Resources.Load<TextAsset>("UITK/Legal/TOSText");
var privacy = Resources.Load<TextAsset>("UITK/Legal/PrivacyText");
// Each part is skipped when its asset is missing; with only the privacy asset present, the text
// starts with the blank-line separator.
var text = (tos != null ? T._(tos.text) : "")
+ (privacy != null ? "\n\n" + T._("Privacy policy").ToUpperInvariant() + "\n\n" + T._(privacy.text) : "");
GenericPopupView.Instance.ShowOk(T._("Terms of use and privacy"), text, T._("I agree"),
() => { SaveHandler.SetValue("Accepted-TOS", true); if (hide != null) hide(); });
}
}
