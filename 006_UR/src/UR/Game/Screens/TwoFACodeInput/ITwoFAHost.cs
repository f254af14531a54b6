/*
 * Host side of the 2FA code input: whether 2FA is on, the current time, sending a code and showing
 * errors.
 */
namespace UR.Game.Screens.TwoFACodeInput {
    public interface ITwoFAHost {
        bool PlayerHas2FA { get; }
        long Now { get; }
        void SendCode(string phone, System.Action<long> cooldownUntil);
        void ShowError(string titleKey, string textKey);
    }
}
