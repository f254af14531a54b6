/*
 * Shows and hides a panel group through a host, with optional zone and arrow animations. Show
 * turns the group on and plays whichever in-animations exist. Hide plays the out-animations and
 * turns the group off in a completion callback. A version counter makes an older completion do
 * nothing once Show has run after it.
 */
using System;
namespace UR.Game.Screens.MotionPanel
{
public sealed class MotionPanelPresenter
{
    private readonly IMotionPanelHost host;
    /// <summary>
    /// Raised by every Show and every accepted Hide; each completion callback compares it with the
    /// value it captured.
    /// </summary>
    private int hideVersion;

    public bool IsHiding { get; private set; }

    public MotionPanelPresenter(IMotionPanelHost host)
    {
        this.host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public void Show()
    {
        // A group that is already active and not hiding is left alone, but a Show during a hide
        // cancels that hide.
        if (host.GroupActive && !IsHiding) return;

        IsHiding = false;
        hideVersion++;
        host.SetGroupActive(true);
        if (host.HasZone) host.ZoneIn();
        if (host.HasArrow) host.ArrowIn();
    }

    public void Hide(Action cb)
    {
        if (IsHiding) return;
        IsHiding = true;
        int version = ++hideVersion;

        Action onDone = () =>
        {
            // A Show during the out-animation raises hideVersion, so this stale completion skips
            // both cb and the deactivation.
            if (version != hideVersion) return;
            cb?.Invoke();
            host.SetGroupActive(false);
            IsHiding = false;
        };

        if (host.HasZone)
        {
            // With both parts present, only the zone's completion ends the hide; the arrow gets a
            // null callback.
            if (host.HasArrow) host.ArrowOut(null);
            host.ZoneOut(onDone);
        }
        else if (host.HasArrow)
        {
            host.ArrowOut(onDone);
        }
        else
        {
            onDone();
        }
    }

    public string Snapshot() => "hiding=" + (IsHiding ? 1 : 0);
}
}
