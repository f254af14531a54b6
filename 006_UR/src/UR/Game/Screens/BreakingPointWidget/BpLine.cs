using System;

namespace UR.Game.Screens.BreakingPointWidget
{
    /// <summary>A countdown line text.</summary>
    public sealed class BpLine
    {
        /// <summary>The locale key with {0},{1},… placeholders.</summary>
        public string Key;
        /// <summary>Whether the line carries a countdown.</summary>
        public bool Ticking;
        /// <summary>The remaining ticks while <see cref="Ticking"/>.</summary>
        public long TicksUntil;
        /// <summary>
        /// Args starts empty, not null, so a key with no placeholders formats as it is.
        /// </summary>
        public string[] Args = System.Array.Empty<string>();
        /// <summary>The literal title.</summary>
        public string Literal = "";
    }
}
