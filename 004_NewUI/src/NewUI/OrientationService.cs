using UnityEngine;

namespace NewUI
{
    /// <summary>
    /// The device orientation that screens ask for: the rift, the team battle shell and the Fight
    /// scene lock landscape, the shop's form factor picks the app's own policy, and leaving a locked
    /// screen goes back to the app's orientation (portrait for the phone layouts, else landscape).
    /// A positive delay (seconds) lets a transition cover the screen before it rotates; zero or less
    /// rotates at once. A newer request drops a delayed one still waiting.
    /// </summary>
    public static class OrientationService
    {
        static int request;

        public static void LockLandscape(float delay = 0f) => Apply(false, true, delay);

        public static void LockPortrait(float delay = 0f) => Apply(true, false, delay);

        public static void AllowBoth() => Apply(true, true, 0f);

        public static void BackToApp(float delay = 0f) => Apply(!DisplayProfile.IsLandscapeLayout, DisplayProfile.IsLandscapeLayout, delay);

        /// <summary>Orients for the scene about to load, under its transition: Fight and Rift play in landscape.</summary>
        public static void ForScene(string scene)
        {
            if (scene == "Fight" || scene == "Rift") LockLandscape();
            else BackToApp();
        }

        /// <summary>Lets the device turn within the sides the last lock allows; the loaded scene's views lock again as they need.</summary>
        public static void ReleaseToAutoRotation()
        {
            request++;
            Screen.orientation = ScreenOrientation.AutoRotation;
        }

        static void Apply(bool portrait, bool landscape, float delay)
        {
            int id = ++request;
            if (delay > 0f) LeanTween.delayedCall(delay, () => { if (id == request) Rotate(portrait, landscape); });
            else Rotate(portrait, landscape);
        }

        static void Rotate(bool portrait, bool landscape)
        {
            Screen.autorotateToPortrait = portrait;
            Screen.autorotateToPortraitUpsideDown = false;
            Screen.autorotateToLandscapeLeft = landscape;
            Screen.autorotateToLandscapeRight = landscape;
            Screen.orientation = portrait && landscape ? ScreenOrientation.AutoRotation
                : portrait ? ScreenOrientation.Portrait : ScreenOrientation.LandscapeLeft;
        }
    }
}
