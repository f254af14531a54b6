using System;

namespace UR.Game.Screens.TwoFACodeInput
{
    /// <summary>
    /// The 2FA code entry as a host of its own: the code box, the send-and-wait
    /// countdown (driven by Tick while the overlay is up) and Ok/Cancel/Skip.
    /// Show skips straight to onSkip when the player has no 2FA and the flow is
    /// not forced.
    /// </summary>
    public sealed class TwoFACodeInputPresenter : IDisposable
    {
        public static readonly string ErrorTitleKey = T._TAG("Wait!");
        public static readonly string EmptyCodeKey = T._TAG("Please enter the 2FA code you received");

        readonly ITwoFAHost host;
        Action<string> onValidate;
        Action onCancel;
        string phone;

        public bool Visible { get; private set; }
        public bool Ticking { get; private set; }
        public string Input { get; private set; } = "";
        public bool SendEnabled { get; private set; } = true;
        public long CooldownUntil { get; private set; }
        public bool SendWaiting => CooldownUntil > host.Now;

        public event Action<TwoFAChange> Changed;

        public TwoFACodeInputPresenter(ITwoFAHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>False when 2FA is off and the flow was skipped through onSkip.</summary>
        public bool Show(Action<string> validate, Action onSkip, Action cancel, bool force, string phone)
        {
            if (!host.PlayerHas2FA && !force) { onSkip?.Invoke(); return false; }
            onValidate = validate; onCancel = cancel; this.phone = phone;
            // The cooldown is kept across Shows, so sending stays blocked until it ends.
            Input = "";
            SendEnabled = !SendWaiting;
            Ticking = true;
            Visible = true;
            Changed?.Invoke(TwoFAChange.Input | TwoFAChange.Send | TwoFAChange.Visible);
            return true;
        }

        public void SetInput(string value) => Input = value ?? "";

        /// <summary>
        /// One ticker frame: recompute SendEnabled from the cooldown and push it.
        /// </summary>
        public void Tick()
        {
            SendEnabled = !SendWaiting;
            Changed?.Invoke(TwoFAChange.Send);
        }

        /// <summary>
        /// Send button: disables sending, asks the host to send the code; the reply's
        /// time starts the countdown.
        /// </summary>
        public void SendCode()
        {
            SendEnabled = false;
            Changed?.Invoke(TwoFAChange.Send);
            // The host's reply carries the cooldown end time. Tick then re-enables sending once
            // host.Now passes it.
            host.SendCode(phone, t => { CooldownUntil = t; Tick(); });
        }

        /// <summary>
        /// Ok/enter: empty input shows the "Wait!" error; a non-empty code hides the
        /// screen and runs the caller's validate.
        /// </summary>
        public void Ok()
        {
            // An empty code keeps the screen up and the callbacks armed.
            if (Input.Length <= 0) { host.ShowError(ErrorTitleKey, EmptyCodeKey); return; }
            // The callback and code are captured before Hide. A listener on the Visible change
            // might call Show again and replace them.
            var onValidate = this.onValidate;
            var code = Input;
            Hide();
            onValidate?.Invoke(code);
        }

        public void Cancel()
        {
            // Captured before Hide for the same reason as in Ok.
            var onCancel = this.onCancel;
            Hide();
            onCancel?.Invoke();
        }

        public void Hide()
        {
            Ticking = false;
            Visible = false;
            Changed?.Invoke(TwoFAChange.Visible);
        }

        public string Snapshot()
            => $"visible={Visible}|ticking={Ticking}|input={Input}|send={SendEnabled}|until={CooldownUntil}";

        public void Dispose()
        {
            // Dropping listeners and callbacks means later calls raise nothing.
            Changed = null;
            onValidate = null;
            onCancel = null;
        }
    }
}
