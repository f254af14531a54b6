using System;

namespace UR.Game.Screens.SpotWall
{
    /// <summary>The menu's "Add your spot" box: image staging + send.</summary>
    public sealed class SpotComposer
    {
        public event Action ImageChanged;

        readonly ISpotWallData data;
        readonly ISpotWallNavigation nav;
        string imgB64;
        string imgExt;

        public bool HasImage => !string.IsNullOrEmpty(imgB64);

        internal SpotComposer(ISpotWallData data, ISpotWallNavigation nav)
        {
            this.data = data;
            this.nav = nav;
        }

        /// <summary>The gate on the posting path: blank and no image → nothing.</summary>
        public bool CanSend(string trimmed) =>
            !string.IsNullOrWhiteSpace(trimmed) || !string.IsNullOrEmpty(imgB64);

        /// <summary>Add toggles: while an image is staged it removes it;
        /// otherwise a picked image is staged.</summary>
        public void ToggleAttach()
        {
            // Removing a staged image never opens the picker; a second tap is needed to pick
            // another.
            if (!string.IsNullOrEmpty(imgB64))
            {
                imgB64 = null;
                imgExt = null;
                ImageChanged?.Invoke();
                return;
            }
            nav.PickImage((b64, ext) =>
            {
                // The pick callback overwrites any image that was staged meanwhile.
                imgB64 = b64;
                imgExt = ext;
                ImageChanged?.Invoke();
            });
        }

        /// <summary>Sends <paramref name="encoded"/> (markup already encoded by
        /// the caller): image post when an image is staged, plain post otherwise;
        /// either way the staged image clears on send.</summary>
        public void Send(string encoded, Action onPosted)
        {
            if (!string.IsNullOrEmpty(imgB64))
            {
                data.PublishWithImage(encoded, imgB64, imgExt, () => onPosted?.Invoke());
                // The image is cleared right after the send starts, not on success, so a failed
                // image post loses the staged image.
                imgB64 = null;
                imgExt = null;
                ImageChanged?.Invoke();
                return;
            }
            data.Publish(encoded, () => onPosted?.Invoke());
        }
    }
}
