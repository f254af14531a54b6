/*
 * Shows one notification row whose background sprite reflects its read state. A click first passes
 * the row to the owner's callback. If the notification is unread, the click then sends a
 * notifications.setRead call and, only on success, updates the row and reloads the unread
 * notifications.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;
using UR;

public class NotificationPrefab : MonoBehaviour
{
	[Header("Elements")]
	[SerializeField] private Image notificationBgImg;
	[SerializeField] private TextMeshProUGUI messageTitleText;
	[SerializeField] private TextMeshProUGUI dateText;
	[Header("Sprites")]
	[SerializeField] private Sprite readNotificationSprite;
	[SerializeField] private Sprite unreadNotificationSprite;

	private Action<NotificationPrefab> onClick;
	private Notification notification;
	public Notification Notification { get => notification; }

	public void SetNotification(Notification n, Action<NotificationPrefab> onClickOnConversation)
	{
		onClick = onClickOnConversation;
		notification = n;
		Refresh();
	}

	private void Refresh()
	{
		notificationBgImg.sprite = notification.IsRead ? readNotificationSprite : unreadNotificationSprite;
		messageTitleText.text = notification.Title;

		// Date holds Unix seconds. ToLocalTime treats the resulting offset-zero DateTime as UTC,
		// so the text shows local time.
		DateTime dtDateTime = DateTimeOffset.FromUnixTimeSeconds(notification.Date).DateTime;
		dateText.text = dtDateTime.ToLocalTime().ToString("HH:mm | dd/MM/yyyy");
	}

	public void OnClick()
	{
		onClick?.Invoke(this);
		if (!notification.IsRead)
		{
			Dictionary<string, object> dictionary;
			string action = "notifications.setRead";
			dictionary = new()
			{
				{ "notificationsIDs", new int[] { notification.ID} }
			};
			API.DoSingleApiCall(new APICall(action, dictionary, 
				(data, errors) => 
				{
					// On errors nothing changes, so the next click sends the call again.
					if (errors != null && errors.HasErrors())
					{
						return;
					}

					notification.IsRead = true;
					notificationBgImg.sprite = readNotificationSprite;
					NotificationsMng.Instance.LoadUnreadNotifications();
				}, null, false));
		}
	}
}
