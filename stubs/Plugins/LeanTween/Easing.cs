// Stand-in for the easing curves shared by the tween plug-ins (LeanTween, DOTween): Penner's equations.
using System;

namespace UnityEngine.StandIn
{
    internal static class TweenEasing
    {
        const float Back = 1.70158f;

        /// <summary>Eased ratio for t in [0,1]. kind: "Quad", "Cubic", "Quart", "Quint", "Sine", "Expo", "Circ",
        /// "Back", "Elastic", "Bounce" or "Linear"; dir: 0 in, 1 out, 2 in-out.</summary>
        public static float Apply(string kind, int dir, float t)
        {
            Func<float, float> ein = In(kind);
            switch (dir)
            {
                case 0: return ein(t);
                case 1: return 1f - ein(1f - t);
                default: return t < 0.5f ? ein(t * 2f) * 0.5f : 1f - ein((1f - t) * 2f) * 0.5f;
            }
        }

        static Func<float, float> In(string kind)
        {
            switch (kind)
            {
                case "Quad": return t => t * t;
                case "Cubic": return t => t * t * t;
                case "Quart": return t => t * t * t * t;
                case "Quint": return t => t * t * t * t * t;
                case "Sine": return t => 1f - Mathf.Cos(t * Mathf.PI / 2f);
                case "Expo": return t => t <= 0f ? 0f : Mathf.Pow(2f, 10f * (t - 1f));
                case "Circ": return t => 1f - Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
                case "Back": return t => t * t * ((Back + 1f) * t - Back);
                case "Elastic": return t => t <= 0f || t >= 1f ? t : -Mathf.Pow(2f, 10f * (t - 1f)) * Mathf.Sin((t - 1.075f) * (2f * Mathf.PI) / 0.3f);
                case "Bounce": return t => 1f - BounceOut(1f - t);
                default: return t => t;
            }
        }

        static float BounceOut(float t)
        {
            if (t < 1f / 2.75f) return 7.5625f * t * t;
            if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
            if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
            t -= 2.625f / 2.75f; return 7.5625f * t * t + 0.984375f;
        }

        /// <summary>Splits an enum name such as "easeInOutQuad" or "OutBack" into (kind, dir).</summary>
        public static (string kind, int dir) Parse(string name)
        {
            if (name.StartsWith("ease")) name = name.Substring(4);
            int dir = name.StartsWith("InOut") ? 2 : name.StartsWith("In") ? 0 : name.StartsWith("Out") ? 1 : -1;
            string kind = dir == 2 ? name.Substring(5) : dir == 0 ? name.Substring(2) : dir == 1 ? name.Substring(3) : name;
            return (kind, dir < 0 ? 0 : dir);
        }

        /// <summary>A damped oscillation around 0 (punch and shake tweens): starts and ends at 0.</summary>
        public static float Punch(float t, int vibrato = 10, float elasticity = 1f)
            => t <= 0f || t >= 1f ? 0f : Mathf.Sin(t * Mathf.PI * Math.Max(1, vibrato)) * (1f - t) * Mathf.Clamp01(0.3f + elasticity * 0.7f);
    }
}
