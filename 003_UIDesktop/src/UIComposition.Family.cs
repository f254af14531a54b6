/*
 * Registers the desktop compositions at Unity's SubsystemRegistration load step, before any scene
 * loads. FamilyDefault registers a desktop fallback with UiCompositions, and three placeholder
 * classes each register a parameterless factory for their own interface. None of these types takes
 * a host or holds state, and each reports Desktop as its Kind.
 */
using UnityEngine;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>Registers the desktop platform's fallback for compositions without their own.</summary>
    public static class FamilyDefault
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // Passes only the platform, with no interface or factory, unlike the typed
            // registrations below.
            UiCompositions.RegisterDefault(UiPlatform.Desktop);
        }
    }

    /// <summary>Empty by design — the family's placeholder. See FamilyDefault.</summary>
    public sealed class FiltersUIComposition : IFiltersUIComposition
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // There is no host type parameter, so the factory takes no arguments and the instance
            // has nothing to call back into.
            UiCompositions.Register<IFiltersUIComposition>(UiPlatform.Desktop,
                () => new FiltersUIComposition());
        }

        public UiPlatform Kind => UiPlatform.Desktop;
    }

    /// <summary>Empty by design — the family's placeholder. See FamilyDefault.</summary>
    public sealed class FormatsUIComposition : IFormatsUIComposition
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UiCompositions.Register<IFormatsUIComposition>(UiPlatform.Desktop,
                () => new FormatsUIComposition());
        }

        /// <summary>
        /// Kind is the only member besides registration, and it is the same for all three
        /// placeholders.
        /// </summary>
        public UiPlatform Kind => UiPlatform.Desktop;
    }

    /// <summary>Empty by design — the family's placeholder. See FamilyDefault.</summary>
    public sealed class GenericFXsUIComposition : IGenericFXsUIComposition
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UiCompositions.Register<IGenericFXsUIComposition>(UiPlatform.Desktop,
                () => new GenericFXsUIComposition());
        }

        public UiPlatform Kind => UiPlatform.Desktop;
    }
}
