using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Desktop
{
    public sealed class MissionsViewComposition : IMissionsViewComposition
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UR.Game.Screens.UiCompositions.Register<IMissionsViewComposition>(
                UR.Game.Screens.UiPlatform.Desktop, () => new MissionsViewComposition());
        }

        public UR.Game.Screens.UiPlatform Kind => UR.Game.Screens.UiPlatform.Desktop;

        /// <summary>
        /// Frames the missions screen for landscape and adds a phone class when the phone layout is
        /// active.
        /// </summary>
        public void Frame(VisualElement root, ScrollView scroll, VisualElement content)
        {
            // Screens don't extend into the fight area's band; phone layouts get their own class.
            NewUI.UiKit.ApplyScreenLandscape(scroll);
            // The class is added and never removed here, so calling Frame again does not undo it.
            if (NewUI.UiKit.PhoneLayout) content.AddToClassList("msn--phone");
        }

        // No band, no reserve.
        public float ScrollBottom(float safeBottom) { return 0f; }
    }
}
