using System.Collections.Generic;
using System.Linq;

namespace UR.Game.Screens.RiftHud
{
    // The climb estimate for the result card, from the player's own global
    // board position: the (up to four) lines above them, whether a gap
    // separates the last of them from the player's line, the player's own
    // rank, score and name, and the estimated climb.
    public sealed class RiftRankClimb
    {
        public bool Ranked;
        // an entry missing between the last one above and the player's own line
        public bool Gap;
        /// <summary>
        /// The climb and start rank are estimates built by BuildClimb, not ranks read from the
        /// board.
        /// </summary>
        public int MyRank, MyScore, Climb, StartRank;
        public string MyName;
        public List<RankingLine> Above = new List<RankingLine>();
    }
}
