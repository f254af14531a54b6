/*
 * Fills a message row with the message body and its creation time, shown in the device's local
 * time zone.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class MessagePrefab : MonoBehaviour {
    [Header("Elements")]
    [SerializeField] TextMeshProUGUI contentText;
    [SerializeField] TextMeshProUGUI dateText;

    private Message message;

    public void SetMessage(Message m) {
        message = m;
        Refresh();
    }

    void Refresh() {
        contentText.text = message.Body;
        // DateCreation is in Unix seconds; the resulting DateTime has unspecified kind, which
        // ToLocalTime treats as UTC.
        DateTime date = DateTimeOffset.FromUnixTimeSeconds(message.DateCreation).DateTime;
        dateText.text = date.ToLocalTime().ToString("HH:mm | dd/MM/yyyy");
    }
}
