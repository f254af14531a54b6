/*
 * A static registry maps a composition type and platform pair to a factory delegate. Create tries
 * the requested platform first, then the default platforms in their stored order, and calls the
 * first factory found with the host.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens
{
    /// <summary>
    /// Composition factory registry. Factories are registered per platform and looked
    /// up with the configured default platforms as fallback.
    /// </summary>
    public static class UiCompositions
    {
        static readonly Dictionary<(Type manager, UiPlatform platform), Delegate> factories = new Dictionary<(Type, UiPlatform), Delegate>();
        static readonly List<UiPlatform> defaults = new List<UiPlatform>();

        public static void Register<THost, TComposition>(UiPlatform p, Func<THost, TComposition> make) where TComposition : class
            => factories[(typeof(TComposition), p)] = make ?? throw new ArgumentNullException(nameof(make));

        /// <summary>
        /// Host-less factories are wrapped as Func&lt;object, T&gt;, the form that Create's second
        /// cast expects.
        /// </summary>
        public static void Register<TComposition>(UiPlatform p, Func<TComposition> make) where TComposition : class
            => Register(p, (object _) => make());

        public static void RegisterDefault(UiPlatform p)
        {
            if (defaults.Contains(p)) return;
            // Default always goes to the front of the fallback order; the others keep their
            // registration order, and duplicates are ignored.
            if (p == UiPlatform.Default) defaults.Insert(0, p);
            else defaults.Add(p);
        }

        public static TComposition Create<THost, TComposition>(UiPlatform p, THost host) where TComposition : class
        {
            if (!factories.TryGetValue((typeof(TComposition), p), out var factory))
                foreach (var fallback in defaults)
                    if (factories.TryGetValue((typeof(TComposition), fallback), out factory))
                        break;

            if (factory != null)
            {
                // A factory registered for a different host type fails both casts and throws
                // InvalidCastException.
                if (factory is Func<THost, TComposition> typed) return typed(host);
                return ((Func<object, TComposition>)factory)(host);
            }
            // Reached when neither the platform nor any default has a factory.
            throw new InvalidOperationException("Composition not registered: " + typeof(TComposition).Name);
        }

        public static TComposition Create<TComposition>(UiPlatform p) where TComposition : class
            => Create<object, TComposition>(p, null);
    }
}
