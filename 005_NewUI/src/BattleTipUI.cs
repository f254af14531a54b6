using TMPro;
using UnityEngine;

/// <summary>
/// A teammate's tip shown on a card of the hand: the round to play it, its pillz and fury.
/// </summary>
public class BattleTipUI : MonoBehaviour
{
    [SerializeField] private TextMeshPro tipText;

    public void Show(int round, int pillz, bool fury)
    {
        gameObject.SetActive(true);
        if (tipText != null)
            tipText.text = T._("Round {0}", round) + "\n" + T._("{0} pillz", pillz) + (fury ? "\n" + T._("Fury") : "");
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
