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
//   "Owner.field=this"          a component of the field's type on Owner's own object (a sheet view's DraggablePopup)
//   "(inactive)"                the scene object is inactive in its asset (Scenes.Inactive)
// Owner is a component type name (short, with its namespace, or a base type's); the entry holds for every
// component of that type in the object's tree, so "RewardPrefab.cardObject=..." reaches the RewardPrefab made
// for "RewardsView.rewardPrefab=RewardPrefab": references one level down, and deeper, as prefabs nest. On an
// engine component (MeshRenderer, ...) an entry names a property ("MeshRenderer.sharedMaterials[2]"): only
// entries set an engine component's values.
// Every serialized reference that no entry names is filled by stubs/Player/Assets.cs the way an asset holds it:
// an existing singleton or a root of the scene, else a child object with that type (its own references filled in
// turn, Assets.Depth levels deep; a GameObject field named "...Prefab": a prefab asset out of the scene), a blank StyleSheet /
// PanelSettings / ScriptableObject, blank art, an empty array. Every UIDocument has the one blank PanelSettings.
// So entries are only needed where a GameObject field must hold a component, an array needs a length, or a
// field must stay empty.
namespace Player
{
    public static class Scenes
    {
        public const string First = "Boot";
        const string Doc = "UnityEngine.UIElements.UIDocument";
        /// <summary>An entry that leaves the scene object inactive, as its asset has it (it wakes when the game shows it).</summary>
        public const string Inactive = "(inactive)";
        // a sheet view's DraggablePopup has no uGUI panel to slide: it shows and hides its own object (the view's own, for a mounted screen that starts hidden; else a child, inactive while closed, so its Escape is registered only while shown)
        static readonly string[] NoPanel = { "DraggablePopup.popupView=None", "DraggablePopup.popup=None" };
        // what the reward item prefabs hold: the reward's card mesh with its materials, the slots of the reward materials
        static readonly string[] RewardItems = { "RewardPrefab.cardObject=MeshRenderer", "MeshRenderer.sharedMaterials[2]", "RewardPrefab.rewardMaterials[7]" };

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
                ("LightRewards", new[] { Doc, "LightRewardsView", "LightRewardsView.rewardsLayout=Transform", "LightRewardsView.popup=DraggablePopup (inactive)",
                    "LightRewardsView.rewardPrefab=RewardPrefab", "LightRewardsView.cardRewardPrefab=RewardCardHandlerPrefab",
                    "LightRewardsView.stickerRewardPrefab=RewardStickerHandlerPrefab", RewardItems[0], RewardItems[1], RewardItems[2] }),
                ("InfoCardView", new[] { "InfoCardView" }),
                ("GenericFXsUI", new[] { "GenericFXsUI" }),
                ("BugReportUITKView", new[] { Doc, "BugReportUITKView", "BugReportView" }),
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
                ("ClubzView", new[] { Doc, "ClubzView", "ClubzView.draggablePopup=DraggablePopup (inactive)", NoPanel[0], NoPanel[1] }),
                ("RankingsUITKView", new[] { Doc, "RankingsUITKView" }),
                ("AIBotUITKView", new[] { Doc, "AIBotUITKView" }),
                ("GallarexView", new[] { Doc, "GallarexView" }),
                ("TeamBattleUITKView", new[] { Doc, "TeamBattleUITKView" }),
                // the team battle's shell and panels: shown on demand (their Show activates them)
                ("TeamBattleBackground", new[] { Inactive, "TeamBattleBackgroundView" }),
                ("TeamBattleMatchmaking", new[] { Inactive, "TeamBattleMatchmakingView" }),
                ("TeamBattleInvite", new[] { Inactive, "TeamBattleInviteView" }),
                ("TeamBattleFound", new[] { Inactive, "TeamBattleFoundView" }),
                ("TeamBattlePicksAndBans", new[] { Inactive, "TeamBattlePicksAndBansView" }),
                ("TeamBattleDeckBuilder", new[] { Inactive, "TeamBattleDeckBuilderView" }),
                ("TeamBattleResult", new[] { Inactive, "TeamBattleResultView" }),
                ("TeamBattleForfeit", new[] { Inactive, "TeamBattleForfeitView" }),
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
            // the fight: its effects, curves and log, the combat HUD, and (waking last, as it starts the fight) the scene's view:
            // four card slots a side in a row, a tip a card, a weather a kind from RAIN, the camera before the cards, the zoom and result
            // panels hidden until shown (entries: "[N]@x,y,z" a row, "@x,y,z" a place, " (inactive)" hidden; see Assets.Rule)
            ("Fight", new[] { ("FightFXsUI", new[] { "FightFXsUI", "FightFXsUI.koParent=SortingGroup" }), ("CustomCurvesMng", new[] { "CustomCurvesMng" }), ("BattleLogUI", new[] { "BattleLogUI" }),
                ("CombatHUD", new[] { Doc, "NewUI.CombatHUDUITKView" }),
                ("BattleScene", new[] { "BattleScene", "ShakeThis", "BattleScene.playerCards[4]@-3.75,-2,0,2.5,0,0", "BattleScene.opponentCards[4]@-3.75,2,0,2.5,0,0",
                    "BattleScene.battleTips[4]", "BattleScene.weathers[11]", "BattleScene.fightCamera@0,0,-10",
                    "BattleScene.cardInBattleZoomedUI (inactive)", "CardInBattleZoomedUI.infoBoxUI (inactive)", "CardInBattleZoomedUI.pillzBoxUI (inactive)",
                    "CardInBattleZoomedUI.teamBattleTipUI (inactive)", "BattleScene.resultUI (inactive)", "BattleScene.smallResultUI (inactive)",
                    "BattleScene.playerImmortalVSEffect=ParticleSystem", "BattleScene.opponentImmortalVSEffect=ParticleSystem",
                    "BattleScene.playerAttackText=TextMeshPro+BounceEffect", "BattleScene.opponentAttackText=TextMeshPro+BounceEffect",
                    "CardPrefab.playerHitCardEffect=ParticleSystem", "CardPrefab.opponentHitCardEffect=ParticleSystem", "CardPrefab.previouslyPlayedEffect=MeshRenderer",
                    // the fight card's mesh holds the collider that the scene's pointer hits (ClickOn3DScene)
                    "CardPrefab.cardModel=MeshRenderer+BoxCollider#Clickable" }) }),
            ("Rift", new[]
            {
                ("RiftScene", new[] { "RiftScene",
                    "RiftScene.mainCamera=Camera", "RiftScene.riftArenaUI=RiftArenaUI+ShakeThis", "RiftArenaUI.weathers[10]=GameObject",
                    "RiftScene.riftCardPrefab=RiftCardPrefab", "RiftScene.riftHiddenCardPrefab=RiftCardPrefab", "RiftScene.riftPerkPrefab=RiftPerkPrefab",
                    "RiftCardPrefab.stars[5]", "RiftCardPrefab.rarities[7]", "RiftCardPrefab.cardShape=MeshRenderer+BoxCollider#Clickable", "MeshRenderer.sharedMaterials[4]",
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
            ("Views/Popup-View-Rewards", false, new[] { Doc, "RewardsView", "RewardsView.rewardsLayout=Transform",
                "RewardsView.rewardPrefab=RewardPrefab", "RewardsView.cardRewardPrefab=RewardCardHandlerPrefab",
                "RewardsView.stickerRewardPrefab=RewardStickerHandlerPrefab", "RewardsView.cardPackInRewardsPrefab=CardPackInRewardsPrefab",
                RewardItems[0], RewardItems[1], RewardItems[2] }),
            ("Views/InfoCard", true, new[] { Doc, "InfoCardUITKView" }),
            ("Views/Popup-View-SlotMachine", true, new[] { Doc, "SlotMachinePopupView",
                "SlotMachinePopupView.uiIcons[13]", "SlotMachinePopupView.uiBlurred[13]", "SlotMachinePopupView.uiNudges[3]" }),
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
            ("Canvas-View-Room", new[] { "RoomView.popup=this", NoPanel[0], NoPanel[1] }),
            ("Canvas-View-Events", new[] { "EventsView.popup=this", NoPanel[0], NoPanel[1] }),
            // the collection's deck editing and format filter are logic hosts; the deck's cards show in the document, not in a uGUI list
            ("Group-View-Collection", new[] { "CollectionView.formatsUI=FormatsUI", "DeckbuilderUI.deckCardsLayout=None", "DeckbuilderUI.cardUIPrefab=None",
                "DeckbuilderUI.cardSlotUIPrefab=None" }),
            // the market's clan, filter and settings sheets: children, inactive while closed
            ("Group-View-Market", new[] { "MarketView.clansAndFiltersDraggablePopup=DraggablePopup (inactive)", "MarketView.filtersPopup=DraggablePopup (inactive)",
                "MarketView.settingsPopup=DraggablePopup (inactive)", NoPanel[0], NoPanel[1] }),
        };

        /// <summary>What the game's prefabs hold wherever they are used (a prefab nested in many assets): by component type,
        /// the other components on its object and the entries of its tree (as above), put in place wherever the Player
        /// makes or fills a component of that type.</summary>
        public static readonly (string component, string[] entries)[] Parts =
        {
            // the 3D collection card that the views' card stages clone, wherever a field is named for it
            ("MonoBehaviour", new[] { "MonoBehaviour.cardPrefab3D=CollectionCardHandlerPrefab", "MonoBehaviour.showcaseCardPrefab=CollectionCardHandlerPrefab",
                "MonoBehaviour.singlesCardPrefab=CollectionCardHandlerPrefab", "CollectionView.cardPrefab=CollectionCardHandlerPrefab" }),
            // the 3D card: its hover motion, the card and border meshes (slots 1 front, 2 picture, 3 back), its stickers' canvas,
            // sparkles in sorting groups
            ("CardPrefab", new[] { "LevitateOnHover", "SortingGroup", "CardPrefab.cardModel=MeshRenderer", "CardPrefab.borderModel=MeshRenderer", "MeshRenderer.sharedMaterials[4]",
                "CardPrefab.stickerzCanvas=Canvas", "CardPrefab.andromedaSparkles=SortingGroup", "CardPrefab.knightBlazeSparkles=SortingGroup", "CardPrefab.voidSparkles=SortingGroup" }),
        };
    }
}
