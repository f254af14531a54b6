/*
 * Lists orientation policies; LockPortrait comes first, so it is the default value.
 */
namespace UR.Game.Screens
{
    public enum OrientationPolicy
    {
        LockPortrait,
        AllowBoth,
        LockLandscape
    }
}
