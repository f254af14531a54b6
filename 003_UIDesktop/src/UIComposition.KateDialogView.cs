using UnityEngine;

namespace UI.Desktop
{
    /// <summary>
    /// Kate dialog — desktop: the standard direct sheet, animated by the shared fade slide.
    /// </summary>
    public sealed class KateDialogComposition : NewUI.IKateDialogUITKViewComposition
    {
        readonly NewUI.IKateDialogUITKViewCompositionHost v;
        public KateDialogComposition(NewUI.IKateDialogUITKViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UR.Game.Screens.UiCompositions.Register<NewUI.IKateDialogUITKViewCompositionHost, NewUI.IKateDialogUITKViewComposition>(
                UR.Game.Screens.UiPlatform.Desktop, h => new KateDialogComposition(h));
        }

        public UR.Game.Screens.UiPlatform Kind => UR.Game.Screens.UiPlatform.Desktop;

        /// <summary>
        /// Root, call overlay, scrim, then the chat sheet, so the sheet draws above the scrim.
        /// </summary>
        public void Mount()
        {
            v.MountRoot();
            v.AddCallOverlay();
            v.AddScrim();
            v.Chat = NewUI.UiKit.E("sheet gp-sheet kdlg-chat");
            v.FillChat();
            v.Root.Add(v.Chat);
        }

        /// <summary>
        /// Animates the chat element, not a separate sheet, with the shared sheet-in slide.
        /// </summary>
        public void AnimateIn() { NewUI.UiKit.SheetIn(v.Chat); }
    }
}
