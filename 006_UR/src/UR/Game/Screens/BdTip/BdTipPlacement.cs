/*
 * Carries a BdTip position; a default value leaves Valid false and every coordinate zero.
 */
namespace UR.Game.Screens.BdTip
{
    public struct BdTipPlacement
    {
        public bool Valid;
        public float Left;
        public float Top;
        public bool ShowTail;
        public bool Below;
        public float TailLeft;
    }
}
