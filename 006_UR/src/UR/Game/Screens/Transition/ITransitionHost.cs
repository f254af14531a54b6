/*
 * Host side of the dimensional transition: whether it can run or is running, playing it in a
 * direction with a done callback, releasing it and logging errors.
 */
using System;

namespace UR.Game.Screens.Transition {
    public enum TransitionDirection {
        Forward,
        Back,
        Lateral
    }

    public interface ITransitionHost {
        bool DimensionalCanRun { get; }
        bool DimensionalRunning { get; }

        void PlayDimensional(Action done, TransitionDirection direction, bool dontClose);
        void ReleaseDimensional();

        void LogError(string message);
    }
}
