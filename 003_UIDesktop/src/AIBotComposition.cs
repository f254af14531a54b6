using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.AIBot;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop side of the AIBot screen. The view is shared with mobile; on desktop
    /// the composition only mounts the sheet.
    /// </summary>
    public sealed class AIBotComposition : IAIBotUITKViewComposition
    {
        private readonly IAIBotUITKViewCompositionHost v;

        public AIBotComposition(IAIBotUITKViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Unity calls this by reflection at SubsystemRegistration, before the first scene
            // loads, so a private static method is enough and no call site exists for it.
            UiCompositions.Register<IAIBotUITKViewCompositionHost, IAIBotUITKViewComposition>(
                UiPlatform.DesktopClient, h => new AIBotComposition(h));
        }

        /// <summary>
        /// Must match the platform passed to Register above, or the registry and the instance
        /// disagree.
        /// </summary>
        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        public void Mount() { v.MountSheet(); }
    }
}
