using System;

namespace UR.Game.Screens.Transition
{
    /// <summary>
    /// The black transition veil: the screen-side rules of the plain and stylized
    /// transitions, the curtain callbacks and its watchdog. Playing the veil is the
    /// host's job.
    /// </summary>
    public sealed class TransitionPresenter
    {
        /// <summary>Duration of the wipe, in seconds.</summary>
        public const float WipeSeconds = 0.33f;

        /// <summary>Duration of the veil, in seconds.</summary>
        public const float VeilSeconds = 0.1f;

        /// <summary>How long a shut curtain may stay shut before the host forces it back open.</summary>
        public const float CurtainWatchdogSeconds = 12f;

        readonly ITransitionHost host;

        public TransitionPresenter(ITransitionHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>Plays the transition. True — no effect at all (it cannot run).</summary>
        public bool ShowTransition(TransitionDirection direction, Action done)
        {
            // When the transition cannot run, done is never called and true is returned, so the
            // caller must continue on its own.
            if (!host.DimensionalCanRun) return true;
            host.PlayDimensional(done, direction, false);
            return false;
        }

        /// <summary>Stylized transition: done only runs while the caller is still alive.
        /// True — no effect at all (it cannot run).</summary>
        public bool ShowStylized(Func<bool> callerAlive, Action done, bool dontClose)
        {
            if (!host.DimensionalCanRun) return true;

            void Covered()
            {
                // The liveness check runs when the veil covers, not when the transition is
                // requested.
                if (callerAlive()) done?.Invoke();
            }

            host.PlayDimensional(Covered, TransitionDirection.Forward, dontClose);
            return false;
        }

        /// <summary>Runs the callback once the veil covers the screen.</summary>
        public void VeilCovered(Action done)
        {
            try { done?.Invoke(); }
            catch (Exception e)
            {   // one broken callback must not leave the screen black for good
                host.LogError("Transition callback failed, lifting the veil anyway\n" + e);
            }
        }

        /// <summary>The stylized cover: done runs while the curtain is down.
        /// `dontClose` means the curtain stays shut, closed later by
        /// <see cref="CloseStylized"/>. Returns whether to reveal.</summary>
        public bool CurtainCovered(Func<bool> callerAlive, Action done, bool dontClose)
        {
            try
            {
                // When the caller is gone, done is skipped but the curtain still follows
                // dontClose.
                if (callerAlive() && done != null) done();
            }
            catch (Exception e)
            {   // never leave the screen black
                host.LogError("Transition callback failed, opening the curtain anyway\n" + e);
                // Forcing a reveal means a failed callback cannot leave the curtain shut waiting
                // for a CloseStylized that may never come.
                dontClose = false;
            }
            return !dontClose;
        }

        /// <summary>The watchdog's verdict: still shut `CurtainWatchdogSeconds` later
        /// means nothing reopened it — force the curtain back open.</summary>
        public bool WatchdogFired(bool curtainShut)
        {
            // An open curtain is a no-op and logs nothing.
            if (!curtainShut) return false;
            host.LogError($"Transition curtain still shut {CurtainWatchdogSeconds}s after closing: nothing reopened it. Forcing it back open.");
            return true;
        }

        /// <summary>Closes the stylized transition: a running transition is released;
        /// false when it was running and the curtain is not up.</summary>
        public bool CloseStylized(bool curtainUp)
        {
            if (host.DimensionalRunning)
            {
                host.ReleaseDimensional();
                // A released transition whose curtain is still down reports false.
                if (!curtainUp) return false;
            }
            return true;
        }
    }
}
