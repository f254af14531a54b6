using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The single access point to the client's screens and services: every
/// implementation registers itself under its interface type.
/// </summary>
public static class Services
{
    /// <summary>
    /// There is one entry per exact type; an implementation is found only under the T it was
    /// registered with, not under its base types or interfaces.
    /// </summary>
    private static readonly Dictionary<Type, object> registered = new Dictionary<Type, object>();

    /// <summary>
    /// Registers an implementation under the type T, replacing any previous one.
    /// </summary>
    public static void Register<T>(T implementation) where T : class
    {
        if (implementation == null)
            throw new ArgumentNullException(nameof(implementation));

        // Registering a second implementation under the same T replaces the first one without any
        // warning.
        registered[typeof(T)] = implementation;
    }

    /// <summary>
    /// The implementation registered under T; throws when there is none.
    /// </summary>
    public static T Get<T>() where T : class
    {
        object service;
        if (registered.TryGetValue(typeof(T), out service))
            return (T)service;

        // Views and the screen accessors below use Get, so they throw while their screen has not
        // been registered yet.
        throw new InvalidOperationException("Service not registered: " + typeof(T).Name);
    }

    /// <summary>
    /// The implementation registered under T, or null when there is none.
    /// </summary>
    public static T Find<T>() where T : class
    {
        object service;
        if (!registered.TryGetValue(typeof(T), out service))
            return default(T);

        return (T)service;
    }
}

/// <summary>
/// The generic popup screen.
/// </summary>
public static class Popups
{
    public static IPopups Instance
    {
        get
        {
            IPopups screen = Services.Get<IPopups>();
            // Get throws when nothing is registered; null is returned only when a registered
            // screen reports that it is not Live.
            return screen.Live ? screen : null;
        }
    }
}

/// <summary>
/// The pre-game / login screen.
/// </summary>
public static class LoginScreen
{
    public static ILoginScreen Instance
    {
        get
        {
            ILoginScreen screen = Services.Get<ILoginScreen>();
            return screen.Live ? screen : null;
        }
    }
}

/// <summary>
/// The home screen.
/// </summary>
public static class HomeScreen
{
    public static IHomeScreen Instance
    {
        get
        {
            IHomeScreen screen = Services.Get<IHomeScreen>();
            return screen.Live ? screen : null;
        }
    }
}

/// <summary>
/// The shared toasts.
/// </summary>
public static class Toasts
{
    public static IToasts Instance
    {
        get
        {
            IToasts screen = Services.Get<IToasts>();
            return screen.Live ? screen : null;
        }
    }
}

/// <summary>
/// The game's in-app purchase subsystem.
/// </summary>
public static class Store
{
    public const string NotInitialized = "StoreNotInitialized";

    /// <summary>
    /// The registered subsystem, or null when none is registered.
    /// </summary>
    public static IStore Current => Services.Find<IStore>();
}

/// <summary>
/// Typed access to the singleton screens registered in Services.
/// </summary>
public static class Views
{
    public static IUIShell Shell => Services.Get<IUIShell>();

    public static IBootScreens Boot => Services.Get<IBootScreens>();

    public static IRewardScreens Rewards => Services.Get<IRewardScreens>();

    public static IPassScreen Pass => Services.Get<IPassScreen>();

    public static ISocialScreens Social => Services.Get<ISocialScreens>();

    public static IMatchScreens Match => Services.Get<IMatchScreens>();
}
