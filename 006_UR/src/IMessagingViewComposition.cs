/*
 * Splits the Messaging screen into two parts. A platform composition fills the slots: title, bar,
 * notification header and rows, message mounting, chip badges and chat input wiring, plus
 * before-show, after-show and after-open hooks. A host offers the building blocks for those slots,
 * often in pairs, such as MessagingTitle or ClubChatTitle for Title, and MountMessagesSplit or
 * MountMessagesList for MountMessages.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface IMessagingViewComposition
{
    UiPlatform Kind { get; }
    UR.Game.Screens.MessagingSheet.MessagingCaps Caps { get; }
    void BeforeShow();
    Label Title();
    void MountBar(VisualElement head, VisualElement tw);
    void WatchViewport(ScrollView sv);
    void AfterShow(string key);
    void AfterOpen();
    VisualElement NotifHeader();
    VisualElement NotifRow(Notification n);
    void MountMessages();
    bool ChipBadge(string key, VisualElement chip);
    void WireChatInput(TextField input, System.Action send);
}

public interface IMessagingViewCompositionHost
{
    Label MessagingTitle();
    void MountSiteBar(VisualElement head, VisualElement tw);
    void FitDmSplit();
    void FocusTab(string key);
    void RefreshInboxPills();
    VisualElement NotifFilters();
    VisualElement SiteNotifRow(Notification n);
    void MountMessagesSplit();
    bool SiteChipBadge(string key, VisualElement chip);
    void SendOnEnter(TextField input, System.Action sendChat);
    void ApplyOrientationContract();
    VisualElement NotifTools();
    /// <summary>
    /// Shares its signature with IMessagingViewComposition.NotifRow, so in a class that implements
    /// both interfaces, one public method serves both.
    /// </summary>
    VisualElement NotifRow(Notification n);
    void MountMessagesList();
    Label ClubChatTitle();
    void MountSitePillsRow();
}
