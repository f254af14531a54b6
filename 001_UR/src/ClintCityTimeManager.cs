using System;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public static class ClintCityTimeManager
{
    public static event Action<Phase> PhaseChanged;

    // Normalized progress thresholds of the phases on the cycle.
    const float DawnEnd = 0.06f;
    /// <summary>
    /// Dawn wraps around 0: progress of 0.94 and above, or below 0.06, is dawn.
    /// </summary>
    const float DuskStart = 0.44f;
    const float DuskEnd = 0.56f;
    const float DawnStart = 0.94f;

    const int FallbackDayHours = 4;

    public static long ServerNow { get { return BreakingPointMng.ServerNow; } }

    // The one knob: from DaytimeMng. A whole day+night cycle lasts twice that.
    static int DayHours
    {
        get
        {
            int h = DaytimeMng.Instance != null ? DaytimeMng.Instance.DayInterval : 0;
            // A missing DaytimeMng or a non-positive interval falls back to 4h, an 8h cycle.
            return h > 0 ? h : FallbackDayHours;
        }
    }
    public static int CycleSeconds { get { return DayHours * 2 * 3600; } }

    static bool StartsWithDay
    {
        // The fallback cycle always starts with day.
        get { return DaytimeMng.Instance == null || DaytimeMng.Instance.DayInterval <= 0 || DaytimeMng.Instance.StartDay; }
    }

    // Overrides the cycle progress when set; null = driven by the server clock.
    public static float? OverrideProgress;
    public static float CycleProgress
    {
        get
        {
            if (OverrideProgress.HasValue)
                return Mathf.Repeat(OverrideProgress.Value, 1f);
            return ProgressAt(ServerNow);
        }
    }

    // Pure function of the clock: progress within the cycle, counted from
    // the start of the day; StartDay off shifts it by half a cycle
    public static float ProgressAt(long unixSeconds)
    {
        int cycle = CycleSeconds;
        // The cycle restarts at each UTC midnight; the double modulo keeps negative stamps
        // positive. Example: 8h cycle, 10:00 UTC gives 36000 % 28800 = 7200, progress 0.25. A
        // cycle that does not divide 24h gives a short last cycle before midnight.
        long offset = ((unixSeconds % 86400) + 86400) % 86400 % cycle;
        if (!StartsWithDay)
            offset = (offset + cycle / 2) % cycle;
        return (float)offset / cycle;
    }

    // Day = first half of the cycle, night = second half
    public static bool IsDay { get { return CycleProgress < 0.5f; } }

    // 0 ... 1 over the cycle, brightest at a quarter of it and darkest at three quarters
    public static float DaylightIntensity
    {
        // Sine of a full turn: 1 at progress 0.25, 0 at 0.75 and 0.5 at 0 and 0.5.
        get { return 0.5f + 0.5f * Mathf.Sin(CycleProgress * 2f * Mathf.PI); }
    }

    public enum Phase { Dawn, Day, Dusk, Night }

    public static Phase CurrentPhase
    {
        get { return PhaseAt(CycleProgress); }
    }

    public static Phase PhaseAt(float p)
    {
        if (p >= DawnStart || p < DawnEnd) return Phase.Dawn;
        if (p < DuskStart) return Phase.Day;
        if (p < DuskEnd) return Phase.Dusk;
        return Phase.Night;
    }

    public static TimeSpan TimeUntilNextPhase
    {
        get
        {
            float p = CycleProgress;
            float next = p < DawnEnd ? DawnEnd
                       : p < DuskStart ? DuskStart
                       : p < DuskEnd ? DuskEnd
                       : p < DawnStart ? DawnStart
                       : 1f + DawnEnd;
            // The override, when set, is not a clock, so this may not match real time.
            return TimeSpan.FromSeconds((next - p) * CycleSeconds);
        }
    }

    // Phase midpoints on the cycle
    public static float PhaseCenter(Phase phase)
    {
        switch (phase)
        {
            // Dawn centers on 0 because it wraps around the start of the cycle.
            case Phase.Dawn: return 0f;
            case Phase.Day: return 0.25f;
            case Phase.Dusk: return 0.5f;
            default: return 0.75f;
        }
    }

    static Phase? lastPhase;

    // Fires PhaseChanged when the phase differs from the one seen on the
    // last call, the first call included. Nothing is persisted.
    public static void Tick()
    {
        Phase phase = CurrentPhase;
        // Runs only on calls; a phase passed between two calls is never reported.
        if (lastPhase.HasValue && lastPhase.Value == phase)
            return;
        lastPhase = phase;
        if (PhaseChanged != null)
            PhaseChanged(phase);
    }
}
