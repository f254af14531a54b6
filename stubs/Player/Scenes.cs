// Stand-in for the engine's scene and prefab assets: the root objects and components that each
// scene of the game would create, and the serialized references the assets would hold. No logic.
namespace Player
{
    public static class Scenes
    {
        public const string First = "Boot";

        /// <summary>Scene name, then its root objects: the object's name and its components' type names.</summary>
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
                }),
            }),
            ("SceneHop", new (string, string[])[0]),
            ("Login", new[] { ("LoginScene", new[] { "UnityEngine.UIElements.UIDocument", "LoginScene" }) }),
            ("Home", new[] { ("HomeScene", new[] { "HomeScene" }) }),
            ("Fight", new[] { ("BattleScene", new[] { "BattleScene" }) }),
            ("Rift", new[] { ("RiftScene", new[] { "RiftScene" }) }),
        };
    }
}
