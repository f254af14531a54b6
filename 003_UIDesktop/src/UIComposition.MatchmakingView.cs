using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.Matchmaking;

namespace UI.Desktop
{
    /// <summary>
    /// Matchmaking on desktop: adds the estimate line, uses landscape bar and clip classes, and
    /// does not join the fight panel.
    /// </summary>
    public sealed class MatchmakingComposition : IMatchmakingUITKViewComposition
    {
        public MatchmakingCapabilities Capabilities { get; } = new MatchmakingCapabilities
        {
            ShowsEstimate = true,  // the site telemetry line, which mobile does not carry
        };

        readonly IMatchmakingUITKViewCompositionHost v;
        public MatchmakingComposition(IMatchmakingUITKViewCompositionHost view) { v = view; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UiCompositions.Register<IMatchmakingUITKViewCompositionHost, IMatchmakingUITKViewComposition>(
                UiPlatform.Desktop, h => new MatchmakingComposition(h));
        }

        public UiPlatform Kind => UiPlatform.Desktop;

        // Landscape sits above the portrait rail: indented, and the clip must not trim its
        // top. The geometry watch absorbs a drag that began while portrait tiles were
        // showing — the clip resolves last, then the rail snaps back to the edge.
        public void Decorate()
        {
            v.bar.AddToClassList("mm-bar--land");
            v.clip.AddToClassList("mm-clip--land");
            // Starts indented by the rail; the callback below can later reset this margin to zero.
            v.bar.style.marginLeft = NewUI.UiKit.CurrentRailWidth;
            v.clip.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // Writes the margin only when it is still non-zero, so each geometry change does
                // not trigger another layout pass.
                if (v.clip.ClassListContains("drag-free") && v.bar.style.marginLeft != 0f)
                    v.bar.style.marginLeft = 0f;
            });
        }

        public bool JoinsFightPanel => false;
    }
}
