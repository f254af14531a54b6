using UR.Game.Screens.RoomSheet;

namespace UR.Game.Screens.RoomSheet
{
    /// <summary>
    /// One player's row in a room's live ranking.
    /// </summary>
    public sealed class RoomRankLine
    {
        /// <summary>The player's position in the ranking.</summary>
        public int Rank;

        /// <summary>This room's own score.</summary>
        public int Score;

        /// <summary>
        /// The player's level shown on the row.
        /// </summary>
        public int Level;
        /// <summary>
        /// The player's displayed name.
        /// </summary>
        public string Name;

        /// <summary>The player's picture.</summary>
        public string PictureURL;

        /// <summary>The grade shown beside the player.</summary>
        public string Grade;
    }
}
