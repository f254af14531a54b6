/*
 * Combinable flag bits for which parts of the 2FA input changed: input, send state and visibility.
 */
namespace UR.Game.Screens.TwoFACodeInput {
    [System.Flags]
    public enum TwoFAChange {
        None = 0,
        Input = 1 << 0,
        Send = 1 << 1,
        Visible = 1 << 2
    }
}
