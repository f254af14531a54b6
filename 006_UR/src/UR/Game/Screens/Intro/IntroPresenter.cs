/*
 * Plays a timed intro: fade in over 0.45 s, hold for 1.2 s, fade out over 0.4 s, while the scale
 * eases up by 6%. ShowIntro stores the completion callback and reports a screen view. It then
 * finishes at once if the host says to skip, or else tries to mount, retrying every 0.1 s up to 30
 * more times before logging and finishing. The caller must call Tick each frame; Tick derives
 * opacity and scale from the time since mounting and finishes once 2.05 s have passed.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace UR.Game.Screens.Intro
{
    public sealed class IntroPresenter : IDisposable
    {
        public const float InSeconds = 0.45f;
        public const float HoldSeconds = 1.2f;
        public const float OutSeconds = 0.4f;
        public const float ZoomIn = 0.06f;
        public const int MaxAttempts = 30;
        public const float RetrySeconds = 0.1f;

        readonly IIntroHost host;
        Action onComplete;
        float startedAt;

        public bool Playing { get; private set; }
        public float Opacity { get; private set; }
        public float Scale { get; private set; } = 1f;

        public event Action<IntroChange> Changed;

        public IntroPresenter(IIntroHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public void ShowIntro(Action complete)
        {
            onComplete = complete;
            host.ScreenView();

            if (host.SkipIntro)
            {
                Finish();
                return;
            }

            TryStart(0);
        }

        void TryStart(int attempt)
        {
            if (!host.TryMount())
            {
                // Attempt 0 plus 30 retries gives 31 mount tries before giving up.
                if (attempt >= MaxAttempts)
                {
                    host.LogNoDocument();
                    Finish();
                    return;
                }

                host.After(RetrySeconds, () => TryStart(attempt + 1));
                return;
            }

            Opacity = 0f;
            Scale = 1f;
            startedAt = host.Now;
            Playing = true;

            Changed?.Invoke(IntroChange.Mounted);
            host.RegisterSkipKey();
        }

        public void Tick()
        {
            if (!Playing)
                return;

            float elapsed = host.Now - startedAt;
            float total = InSeconds + HoldSeconds + OutSeconds;

            if (elapsed >= total)
            {
                Finish();
                return;
            }

            float opacity;

            if (elapsed < InSeconds)
            {
                float t = elapsed / InSeconds;
                // Quadratic ease-out: halfway through the fade-in, t = 0.5 gives 1 − 0.25 = 0.75.
                opacity = 1f - (1f - t) * (1f - t);
            }
            else if (elapsed < InSeconds + HoldSeconds)
            {
                opacity = 1f;
            }
            else
            {
                // Linear fade-out: at elapsed 1.85 s, (1.85 − 1.65) / 0.4 = 0.5.
                opacity = 1f - (elapsed - InSeconds - HoldSeconds) / OutSeconds;
            }

            float t2 = elapsed / total;
            // The scale eases over the whole run from 1 to 1.06; at elapsed 1.025 s, t2 = 0.5
            // gives 1 + 0.06 × 0.75 = 1.045.
            float scale = 1f + ZoomIn * (1f - (1f - t2) * (1f - t2));

            Opacity = opacity;
            Scale = scale;

            Changed?.Invoke(IntroChange.Frame);
        }

        public void Skip() => Finish();

        void Finish()
        {
            host.UnregisterSkipKey();
            Playing = false;

            // The callback is cleared before it is invoked, so a ShowIntro called from inside it
            // keeps its new callback, and a second Finish calls nothing.
            var callback = onComplete;
            onComplete = null;

            Changed?.Invoke(IntroChange.Finished);
            callback?.Invoke();
        }

        public string Snapshot()
        {
            // Invariant culture keeps a dot as the decimal separator whatever the device locale.
            return "playing=" + (Playing ? 1 : 0)
                 + " opacity=" + Opacity.ToString("0.00", CultureInfo.InvariantCulture)
                 + " scale=" + Scale.ToString("0.000", CultureInfo.InvariantCulture);
        }

        public void Dispose() => Changed = null;
    }
}
