using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// Ile Certificate — desktop: the capped centred sheet from the backbone, no anchoring,
    /// plain fade.
    /// </summary>
    public sealed class IleCertificateComposition : IIleCertificateUITKViewComposition
    {
        readonly IIleCertificateUITKViewCompositionHost v;
        public IleCertificateComposition(IIleCertificateUITKViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UiCompositions.Register<IIleCertificateUITKViewCompositionHost, IIleCertificateUITKViewComposition>(
                UiPlatform.Desktop, h => new IleCertificateComposition(h));
        }

        public UiPlatform Kind => UiPlatform.Desktop;

        // The standard body-filling surface that requests route through.
        public VisualElement Host()
        {
            // The wrapper goes onto the host's Root, so Root must already exist when Host is
            // called.
            var host = NewUI.UiKit.E("ic-modal-wrap");
            // The wrapper covers the body but ignores picks, so clicks reach the sheet and
            // whatever lies beneath.
            host.pickingMode = PickingMode.Ignore;
            v.Root.Add(host);
            return host;
        }

        /// <summary>
        /// Left empty so the sheet keeps the backbone's centred placement, with no anchoring.
        /// </summary>
        public void PlaceSheet() { }

        /// <summary>
        /// Resets translate to zero, so any slide offset is cleared and only a fade can remain.
        /// </summary>
        public void AnimateIn() { v.Sheet.style.translate = new StyleTranslate(new Translate(0, 0)); }
    }
}
