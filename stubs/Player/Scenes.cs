// Stand-in for the engine's scene and prefab assets: the root objects and components that each
// scene of the game would create, and the serialized references the assets would hold. No logic.
//
// An object is described by a list of entries:
//   "TypeName"                  a component on the object (a game type, or an engine type such as UnityEngine.UIElements.UIDocument)
//   "Owner.field=Type"          the asset sets Owner's field to a Type: a child object named as the field holding a Type
//                               ("GameObject": just the object), a blank asset for a ScriptableObject type, a blank
//                               placeholder for art (Sprite, Texture2D, AudioClip, ...)
//   "Owner.field[N]"            an array or List field with N elements, each made as the element type says
//   "Owner.field[N]=Type"       the same, each element made as a Type
//   "Owner.field=None"          the asset leaves the field empty (a reference the code sets itself)
//   "Owner.field=Type+Other"    the child holds a Type and the Other components beside it ("...#Tag": the child's tag;
//                               "Holder>Type...": the child sits in an object of its own holding the Holder components)
//   "Renderer.materials[N]"     every such renderer made for the object has N blank materials (its mesh's slots)
// Owner is a component type name (short or with its namespace, or a base type's); the entry holds for every
// component of that type in the object's tree, so "RewardPrefab.cardObject=..." reaches the RewardPrefab made
// for "RewardsView.rewardPrefab=RewardPrefab": references one level down, and deeper, as prefabs nest.
// Every serialized reference that no entry names is filled by stubs/Player/Assets.cs the way an asset holds it:
// an existing singleton or a root of the scene, else a child object with that type (its own references filled in
// turn, Assets.Depth levels deep; a "Prefab" field: an asset out of the scene), a blank StyleSheet /
// PanelSettings / ScriptableObject, blank art, an empty array. Every UIDocument has the one blank PanelSettings.
// So entries are only needed where a GameObject field must hold a component, an array needs a length, or a
// field must stay empty.
namespace Player
{
    public static class Scenes
    {
        public const string First = "Boot";
        const string Doc = "UnityEngine.UIElements.UIDocument";

        /// <summary>Scene name, then its root objects: the object's name and its entries (see the header).</summary>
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
                    // no sceneries' data: the rift arena shows its stages bare (an empty database would leave no scenery to fall back to)
                    "RiftEnvironmentsMng.riftEnvironmentsDB=None",
                }),
                // the first scene's views, kept with it: each on its own object with its document
                ("FirstLoading", new[] { Doc, "FirstLoadingView" }),
                ("Transition", new[] { Doc, "TransitionView" }),
                ("GenericPopup", new[] { Doc, "GenericPopupView" }),
                ("SystemDialogs", new[] { Doc, "SystemDialogsUITKView" }),
                ("SettingsButtons", new[] { "SettingsButtonsView" }),
                ("ClintCityPass", new[] { "ClintCityPassView", "ScrollingTextInPassBg.bgTextLeft[3]", "ScrollingTextInPassBg.bgTextRight[3]", "ScrollingTextInPassBg.scrollSpeeds[3]" }),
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
            ("Rift", new[]
            {
                ("RiftScene", new[] { "RiftScene",
                    "RiftScene.mainCamera=Camera", "RiftScene.riftArenaUI=RiftArenaUI+ShakeThis", "RiftArenaUI.weathers[10]=GameObject",
                    "RiftScene.riftCardPrefab=RiftCardPrefab", "RiftScene.riftHiddenCardPrefab=RiftCardPrefab", "RiftScene.riftPerkPrefab=RiftPerkPrefab",
                    "RiftCardPrefab.stars[5]", "RiftCardPrefab.rarities[7]", "RiftCardPrefab.cardShape=MeshRenderer+BoxCollider#Clickable", "MeshRenderer.materials[4]",
                    "RiftCardPrefab.infoText=SpriteRenderer>TMPro.TextMeshPro+Translatable", "RiftCardPrefab.glowCardVFX=ParticleSystem", "RiftCardPrefab.powerUpVFX=ParticleSystem",
                    "RiftCardPrefab.factionVFX=ParticleSystem", "RiftCardPrefab.playerHitCardVFX=ParticleSystem", "RiftCardPrefab.opponentHitCardVFX=ParticleSystem",
                    "RiftCardPrefab.levelUpCardVFX=ParticleSystem",
                    "RiftPerkPrefab.perkText=TMPro.TextMeshPro+Translatable", "RiftPerkPrefab.perkRenderer=MeshRenderer+BoxCollider#Clickable", "RiftPerkPrefab.perksSprites[12]",
                    "RiftPerkPrefab.perksRaritiesMats[10]",
                    "MiddleInfosInRiftUI.winrates[7]", "RiftScene.koFightParticles=ParticleSystem", "RiftScene.prismaticModeParticles=ParticleSystem",
                    "RiftScene.prismaticModeText=TMPro.TextMeshPro" }),
                ("RiftFXs", new[] { "RiftFXsUI" }),
                ("RiftHUD", new[] { Doc, "NewUI.RiftHUDUITKView" }),
            }),
        };

        /// <summary>The prefabs under Resources, by path: whether the asset's root is active, and its entries (as above).</summary>
        public static readonly (string path, bool active, string[] components)[] Prefabs =
        {
            ("Views/Popup-View-Rewards", false, new[] { Doc, "RewardsView", "RewardsView.rewardsLayout=Transform" }),
            ("Views/Profile", true, new[] { Doc, "ProfileUITKView" }),
            ("Views/DeckTools", true, new[] { Doc, "DeckToolsUITKView" }),
            ("Views/IleCertificate", true, new[] { Doc, "IleCertificateUITKView" }),
            ("Views/DeckInMatchmaking", true, new[] { Doc, "DeckInMatchmakingUITKView" }),
            ("Views/Popup-View-TrainingLoading", true, new[] { Doc, "TrainingLoadingView" }),
        };

        /// <summary>The screens that the game mounts at run time (UR.Bootstrap.UIBootstrap), by mount id: the entries of
        /// their assets (the game adds the document and the view; components named here are added beside them).</summary>
        public static readonly (string name, string[] components)[] Mounted =
        {
        };
    }
}
