// Stand-in for the engine's scene and prefab assets: the root objects and components that each
// scene of the game would create, and the serialized references the assets would hold. No logic.
namespace Player
{
    public static class Scenes
    {
        public const string First = "Boot";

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
                    "StickersDB", "ClubChatMng", "DaytimeMng", "FirebaseMng",
                    "SoundMng.sfxSource=AudioSource", "SoundMng.ambiencesSource=AudioSource", "SoundMng.packOpeningSource=AudioSource",
                    "SoundMng.weathersSource=AudioSource", "SoundMng.musicsSource=AudioSource", "SoundMng.soundDB=SoundDB", "PopupsMng.profileView=ProfileView",
                }),
                // the first scene's views, kept with it: each on its own object with its document
                ("FirstLoading", new[] { "UnityEngine.UIElements.UIDocument", "FirstLoadingView" }),
                ("Transition", new[] { "UnityEngine.UIElements.UIDocument", "TransitionView" }),
                ("GenericPopup", new[] { "UnityEngine.UIElements.UIDocument", "GenericPopupView" }),
                ("SystemDialogs", new[] { "UnityEngine.UIElements.UIDocument", "SystemDialogsUITKView" }),
                ("SettingsButtons", new[] { "SettingsButtonsView" }),
                ("ClintCityPass", new[] { "ClintCityPassView" }),
                ("LightRewards", new[] { "UnityEngine.UIElements.UIDocument", "LightRewardsView", "LightRewardsView.rewardsLayout=Transform" }),
            }),
            ("SceneHop", new (string, string[])[0]),
            ("Login", new[] { ("LoginScene", new[] { "UnityEngine.UIElements.UIDocument", "LoginScene" }) }),
            ("Home", new[] { ("HomeScene", new[] { "HomeScene",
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
            ("Views/Popup-View-Rewards", false, new[] { "UnityEngine.UIElements.UIDocument", "RewardsView", "RewardsView.rewardsLayout=Transform" }),
            ("Views/Profile", true, new[] { "UnityEngine.UIElements.UIDocument", "ProfileUITKView" }),
            ("Views/DeckTools", true, new[] { "UnityEngine.UIElements.UIDocument", "DeckToolsUITKView" }),
            ("Views/IleCertificate", true, new[] { "UnityEngine.UIElements.UIDocument", "IleCertificateUITKView" }),
            ("Views/DeckInMatchmaking", true, new[] { "UnityEngine.UIElements.UIDocument", "DeckInMatchmakingUITKView" }),
            ("Views/Popup-View-TrainingLoading", true, new[] { "UnityEngine.UIElements.UIDocument", "TrainingLoadingView" }),
        };
    }
}
