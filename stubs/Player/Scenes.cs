// Stand-in for the engine's scene and prefab assets: the root objects and components that each
// scene of the game would create, and the serialized references the assets would hold. No logic.
namespace Player
{
    public static class Scenes
    {
        public const string First = "Boot";
        const string Doc = "UnityEngine.UIElements.UIDocument";

        /// <summary>Scene name, then its root objects: the object's name and its components' type names; an entry
        /// "Owner.field=Type" is the asset's child object named as the field, holding a Type ("GameObject": just the object; a ScriptableObject type: an empty asset),
        /// set in the Owner component's serialized field.</summary>
        public static readonly (string scene, (string name, string[] components)[] roots)[] All =
        {
            (First, new[]
            {
                ("GameMng", new[] { "GameMng" }),
                ("Managers", new[]
                {
                    "UR.MainThreadManager", "CoroutinesMng", "ServerMng", "SocketMng", "ScenesMng", "PlayerMng", "SettingsMng",
                    "TranslationMng", "SoundMng", "CardsDB", "ClansMng", "ShopMng", "MatchmakingMng", "TeamBattleMng",
                    "ClintCityPassMng", "RiftMng", "RiftEnvironmentsMng", "RiftWeathersMng", "MissionsProgressMng",
                    "NotificationsMng", "NewsMng", "RankingsMng", "OnboardingMng", "PopupsMng", "TourneyMng", "MemoryMng",
                    "SpotMng", "ParallaxMng", "SecureWebMng", "UR.KeyboardMng", "BattleMng", "BattleRulesMng", "ClansDB",
                    "StickersDB", "ClubChatMng", "DaytimeMng", "FirebaseMng", "CommonAssetsMng",
                    "SoundMng.sfxSource=AudioSource", "SoundMng.ambiencesSource=AudioSource", "SoundMng.packOpeningSource=AudioSource",
                    "SoundMng.weathersSource=AudioSource", "SoundMng.musicsSource=AudioSource", "SoundMng.soundDB=SoundDB", "PopupsMng.profileView=ProfileView",
                }),
                // the first scene's views, kept with it: each on its own object with its document
                ("FirstLoading", new[] { Doc, "FirstLoadingView" }),
                ("Transition", new[] { Doc, "TransitionView" }),
                ("GenericPopup", new[] { Doc, "GenericPopupView" }),
                ("SystemDialogs", new[] { Doc, "SystemDialogsUITKView" }),
                ("SettingsButtons", new[] { "SettingsButtonsView" }),
                ("ClintCityPass", new[] { "ClintCityPassView" }),
                ("LightRewards", new[] { Doc, "LightRewardsView", "LightRewardsView.rewardsLayout=Transform" }),
                ("SettingsUITKView", new[] { Doc, "SettingsUITKView" }),
                ("SmallMenuView", new[] { Doc, "SmallMenuView" }),
                ("ProgressedTaskUITKView", new[] { Doc, "ProgressedTaskUITKView" }),
                ("ProgressedMissionsUITKView", new[] { Doc, "ProgressedMissionsUITKView" }),
                ("KateDialogUITKView", new[] { Doc, "NewUI.KateDialogUITKView" }),
                ("ClanPopupUITKView", new[] { Doc, "ClanPopupUITKView" }),
                ("MarketPopupUITKView", new[] { Doc, "MarketPopupUITKView" }),
                ("SalesPopupUITKView", new[] { Doc, "SalesPopupUITKView" }),
                ("CurrencyTooltipUITKView", new[] { Doc, "CurrencyTooltipUITKView" }),
                ("PlayerActionsUITKView", new[] { Doc, "PlayerActionsUITKView" }),
                ("FormatInfosUITKView", new[] { Doc, "FormatInfosUITKView" }),
                ("EFCVoteUITKView", new[] { Doc, "EFCVoteUITKView" }),
                ("RewardsCalendarUITKView", new[] { Doc, "RewardsCalendarUITKView" }),
                ("SeasonLevelUITKView", new[] { Doc, "SeasonLevelUITKView" }),
                ("TWOFACodeInputUITKView", new[] { Doc, "TWOFACodeInputUITKView" }),
                ("PhoneNumberInputUITKView", new[] { Doc, "PhoneNumberInputUITKView" }),
                ("BugReportUITKView", new[] { Doc, "BugReportUITKView" }),
                ("NewBloodsUITKView", new[] { Doc, "NewBloodsUITKView" }),
                ("TutorialBasicsUITKView", new[] { Doc, "TutorialBasicsUITKView" }),
                ("ClintCityPassUITKView", new[] { Doc, "ClintCityPassUITKView" }),
                ("ClintCityMapUITKView", new[] { Doc, "ClintCityMapUITKView" }),
                ("RiftDialogsUITKView", new[] { Doc, "RiftDialogsUITKView" }),
                ("MatchmakingUITKView", new[] { Doc, "MatchmakingUITKView" }),
                ("AdvancedNotificationsUITKView", new[] { Doc, "AdvancedNotificationsUITKView" }),
                ("ChoicePopupView", new[] { Doc, "ChoicePopupView" }),
                ("MessagingView", new[] { Doc, "MessagingView" }),
                ("CommunityUITKView", new[] { Doc, "CommunityUITKView" }),
                ("ClubBrowserUITKView", new[] { Doc, "ClubBrowserUITKView" }),
                ("ClubzView", new[] { Doc, "ClubzView" }),
                ("RankingsUITKView", new[] { Doc, "RankingsUITKView" }),
                ("AIBotUITKView", new[] { Doc, "AIBotUITKView" }),
                ("GallarexView", new[] { Doc, "GallarexView" }),
                ("TeamBattleUITKView", new[] { Doc, "TeamBattleUITKView" }),
                ("ShopPackInfoView", new[] { Doc, "ShopPackInfoView" }),
                ("SpotUITKView", new[] { Doc, "NewUI.SpotUITKView" }),
                ("MarketFiltersSheetView", new[] { Doc, "MarketFiltersSheetView" }),
                ("CollectionFiltersSheetView", new[] { Doc, "CollectionFiltersSheetView" }),
            }),
            ("SceneHop", new (string, string[])[0]),
            ("Login", new[] { ("LoginScene", new[] { Doc, "LoginScene" }) }),
            ("Home", new[] { ("HomeToast", new[] { Doc, "NewUI.HomeToastView" }), ("DecksView", new[] { Doc, "DecksView" }), ("HomeScene", new[] { "HomeScene",
                "HomeScene.homeBackground=SpriteRenderer", "HomeScene.homeBackground2=SpriteRenderer", "HomeScene.homeBackground3=SpriteRenderer",
                "HomeScene.soloBgMask=GameObject", "HomeScene.multiplayerBgMask=GameObject", "HomeScene.playBackground=GameObject",
                "HomeScene.riftBackground=GameObject", "HomeScene.missionsBackground=GameObject", "HomeScene.shopBackground=GameObject",
                "HomeScene.bricksBackground=GameObject" }) }),
            ("Fight", new[] { ("BattleScene", new[] { "BattleScene" }) }),
            ("Rift", new[] { ("RiftScene", new[] { "RiftScene" }) }),
        };

        /// <summary>The prefabs under Resources, by path: whether the asset's root is active, and its components (as above).</summary>
        public static readonly (string path, bool active, string[] components)[] Prefabs =
        {
            ("Views/Popup-View-Rewards", false, new[] { Doc, "RewardsView", "RewardsView.rewardsLayout=Transform" }),
            ("Views/Profile", true, new[] { Doc, "ProfileUITKView" }),
            ("Views/DeckTools", true, new[] { Doc, "DeckToolsUITKView" }),
            ("Views/IleCertificate", true, new[] { Doc, "IleCertificateUITKView" }),
            ("Views/DeckInMatchmaking", true, new[] { Doc, "DeckInMatchmakingUITKView" }),
            ("Views/Popup-View-TrainingLoading", true, new[] { Doc, "TrainingLoadingView" }),
        };
    }
}
