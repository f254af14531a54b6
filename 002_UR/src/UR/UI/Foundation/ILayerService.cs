/*
 * Declares the UI Toolkit layer stack: eight named stacking bands, and a service that pushes,
 * pops, cancels and rebuilds LayerEntry items under one app root.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace UR.UI.Foundation
{
    /// <summary>Stacking bands, bottom→top.</summary>
    public enum LayerBand
    {
        /// <summary>
        /// Values run from 0 to 7 in declaration order, so numeric order matches stacking order.
        /// </summary>
        Screens = 0,
        Chrome = 1,
        Modal = 2,
        Toasts = 3,
        Onboarding = 4,
        Rewards = 5,
        Bubbles = 6,
        Debug = 7,
    }

    public interface ILayerService
    {
        VisualElement AppRoot { get; }

        VisualElement GetBand(LayerBand band);
        LayerEntry Push(LayerRequest request);

        bool Pop(LayerEntry entry);

        LayerEntry Top { get; }
        IReadOnlyList<LayerEntry> Entries { get; }

        bool CancelTop();

        void Rebuild(Func<LayerEntry, VisualElement> factory = null);

        event Action Changed;
    }
}
