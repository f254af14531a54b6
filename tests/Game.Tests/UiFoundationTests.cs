/*
 * Tests the popup layer stack and the animated GIF player. The layer tests push and pop entries
 * into bands under a plain root VisualElement and check mount order, band raising from an open
 * opener, the routing of cancel and answer to a recording presenter, and rebuilding from a new
 * factory. The GIF test checks when a decoded sprite and texture are destroyed, depending on
 * whether a source URL lets the cache hold them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;
using UR.UI.Foundation;
using Xunit;

namespace Game.Tests
{
    /// <summary>The layer stack that every popup and toast opens through (002_UR LayerService).</summary>
    public class LayerServiceTests
    {
        /// <summary>
        /// Records each cancel and answer as a string so the test can check their order and which
        /// ones arrived.
        /// </summary>
        sealed class Presenter : IPopupPresenter
        {
            public readonly List<string> Calls = new List<string>();
            public void OnAnswer(LayerEntry entry, object answer) => Calls.Add("answer:" + answer);
            public void OnCancel(LayerEntry entry) => Calls.Add("cancel:" + entry.Key);
        }

        /// <summary>
        /// Every request's factory makes a label named "content-" plus the key, so a test can find
        /// the mounted content inside the entry.
        /// </summary>
        static LayerRequest Request(string key, LayerBand band, LayerEntry from = null, IPopupPresenter p = null)
            => new LayerRequest { Key = key, Band = band, OpenedFrom = from, Presenter = p, Factory = e => new Label(key) { name = "content-" + key } };

        [Fact]
        public void PushMountsEntriesInBandOrderAndPopUnmountsThem()
        {
            var root = new VisualElement();
            var service = new LayerService(root);
            int changes = 0;
            service.Changed += () => changes++;

            var toast = service.Push(Request("toast", LayerBand.Toasts));
            var modal = service.Push(Request("modal", LayerBand.Modal));
            var modal2 = service.Push(Request("modal2", LayerBand.Modal));

            // Entries come in band order, then push order within a band: both modals before the
            // toast, and the toast is Top.
            Assert.Equal(new[] { "modal", "modal2", "toast" }, service.Entries.Select(e => e.Key));
            Assert.Same(toast, service.Top);
            // Mounted entries are numbered in push order across all bands: the toast took 1, so
            // the two modals are layer-entry-2 and layer-entry-3.
            Assert.Equal(new[] { "layer-entry-2", "layer-entry-3" }, service.GetBand(LayerBand.Modal).Children().Select(c => c.name));
            Assert.NotNull(modal.Root.Q<Label>("content-modal"));
            Assert.True(modal.Scrim.ClassListContains(LayerService.ScrimClass));

            Assert.True(service.Pop(modal));
            Assert.False(service.Pop(modal));
            Assert.False(modal.IsOpen);
            Assert.Null(modal.Root.parent);
            // Four changes are three pushes and the one successful pop; the second pop returns
            // false and raises nothing.
            Assert.Equal(4, changes);
        }

        [Fact]
        public void AnEntryOpenedFromAHigherOpenEntryIsRaisedToItsBand()
        {
            var service = new LayerService(new VisualElement());
            var reward = service.Push(Request("reward", LayerBand.Rewards));
            // The child asks for Modal, but its opener is open in the higher Rewards band, so it
            // is raised to Rewards.
            var child = service.Push(Request("child", LayerBand.Modal, reward));
            Assert.Equal(LayerBand.Rewards, child.Band);

            service.Pop(reward);
            // Once the opener is closed, the requested Modal band is kept, so raising applies only
            // while the opener is open.
            Assert.Equal(LayerBand.Modal, LayerService.ResolveBand(LayerBand.Modal, reward));
        }

        [Fact]
        public void BackGoesToTheTopPresenterAndAnswersSkipClosedEntries()
        {
            var service = new LayerService(new VisualElement());
            // With no entries there is nothing to cancel, so CancelTop returns false.
            Assert.False(service.CancelTop());

            var presenter = new Presenter();
            var entry = service.Open(Request("ask", LayerBand.Modal, null, presenter));
            Assert.True(service.CancelTop());
            // The answer reaches the presenter while the entry is open; the late one after Close
            // does not.
            service.Answer(entry, "yes");
            service.Close(entry);
            service.Answer(entry, "late");

            Assert.Equal(new[] { "cancel:ask", "answer:yes" }, presenter.Calls);
            Assert.Empty(service.Entries);
        }

        [Fact]
        public void RebuildMountsEveryEntryAgainFromTheNewFactory()
        {
            var service = new LayerService(new VisualElement());
            var entry = service.Push(Request("a", LayerBand.Screens));
            var oldRoot = entry.Root;

            // Rebuild mounts every entry again from the new factory, detaching the old root and
            // placing the new one in the same band.
            service.Rebuild(e => new Label("rebuilt") { name = "rebuilt" });

            Assert.NotSame(oldRoot, entry.Root);
            Assert.Null(oldRoot.parent);
            Assert.Same(service.GetBand(LayerBand.Screens), entry.Root.parent);
            Assert.NotNull(entry.Root.Q<Label>("rebuilt"));
        }
    }

    /// <summary>The shared animated GIF player (001_UR GifImage) and its cache.</summary>
    public class GifImageTests
    {
        [Fact]
        public void AnOwnDecodeIsDestroyedWhenReleasedButACachedOneIsNot()
        {
            // a 1x1 GIF with two frames
            byte[] bytes = { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 1, 0, 1, 0, 0, 0, 0,
                0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 0,
                0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 0, 0x3B };
            var own = new UnityEngine.GameObject("gif").AddComponent<GifImage>();
            own.DecodeGif(bytes);                        // no URL: the cache does not take it
            var first = own.CurrentSprite; var firstTexture = first.texture;
            // A second decode without a URL destroys the first sprite and its texture, which then
            // compare equal to null.
            own.DecodeGif(bytes);
            Assert.True(first == null && firstTexture == null);

            var cached = new UnityEngine.GameObject("gif").AddComponent<GifImage>();
            // With a source URL the decode goes into the cache, so the sprite survives when its
            // GameObject is destroyed.
            cached.SetSourceUrl("https://example.test/own-or-cached.gif");
            cached.DecodeGif(bytes);
            var shared = cached.CurrentSprite;
            UnityEngine.Object.Destroy(cached.gameObject);
            UnityEngine.Object.Destroy(own.gameObject);
            Assert.True(shared != null && shared.texture != null);
        }
    }
}
