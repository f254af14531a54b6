/*
 * Slices one sprite sheet loaded from Resources into a 5x8 grid of talking frames, caches them for
 * the process, and animates them on portrait elements. Each Flipbook shows the first frame and
 * schedules a repeating tick that advances one frame every FrameMs. The tick stays paused until
 * Play. Stop pauses it and rewinds to the first frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    public static class KateTalk
    {
        // milliseconds per frame of the flipbook (5x8 grid)
        public const int FrameMs = 100;

        static List<Sprite> frames;

        public static List<Sprite> Frames()
        {
            // The list is cached even when the sheet fails to load, so a missing sheet gives an
            // empty list on every later call and the load is never retried.
            if (frames != null) { return frames; }
            frames = new List<Sprite>();
            Texture2D sheet = Resources.Load<Texture2D>("UITK/Kate/KateTalk");
            if (sheet == null) { return frames; }

            // Sprite rects count y from the bottom, so sheet row 0 (the top) sits at y = 4 * fh.
            // For example, an 800x500 sheet gives 100x100 frames, and row 0, col 2 starts at (200,
            // 400).
            float fw = sheet.width / 8f, fh = sheet.height / 5f;
            for (int row = 0; row < 5; row++)
            {
                for (int col = 0; col < 8; col++)
                {
                    frames.Add(Sprite.Create(sheet, new Rect(col * fw, (4 - row) * fh, fw, fh),
                        new Vector2(0.5f, 0.5f)));
                }
            }
            return frames;
        }

        /// <summary>
        /// Flipbook playback state for one Kate portrait.
        /// </summary>
        public sealed class Flipbook
        {
            readonly VisualElement face;
            readonly IVisualElementScheduledItem tick;
            int frame;

            public Flipbook(VisualElement face)
            {
                this.face = face;
                List<Sprite> f = Frames();
                if (f.Count > 0) { face.style.backgroundImage = new StyleBackground(f[0]); }
                // paused until Play()
                tick = face.schedule.Execute(() =>
                {
                    if (f.Count == 0) { return; }
                    // Wraps after the last frame: with 40 frames, frame 39 advances to 0.
                    frame = (frame + 1) % f.Count;
                    face.style.backgroundImage = new StyleBackground(f[frame]);
                })
                .Every(FrameMs);
                tick.Pause();
            }

            public void Play() { tick.Resume(); }

            public void Stop()
            {
                tick.Pause();
                frame = 0;
                List<Sprite> f = Frames();
                if (f.Count > 0) { face.style.backgroundImage = new StyleBackground(f[0]); }
            }
        }
    }
}
