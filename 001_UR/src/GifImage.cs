using System;
using System.Collections;
using System.Collections.Generic;
using ThreeDISevenZeroR.UnityGifDecoder;
using ThreeDISevenZeroR.UnityGifDecoder.Model;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shared animated GIF player.
/// Decodes the frames in a coroutine and swaps them through a UI.Image on
/// WaitForSecondsRealtime (so it keeps playing while Time.timeScale == 0).
/// </summary>
public class GifImage : MonoBehaviour
{
    List<Sprite> frames = new List<Sprite>();
    List<float> frameDelays = new List<float>();
    Image image;
    int currentFrame;
    Coroutine loadGifCr;
    Coroutine playGifCr;

    string sourceUrl;
    // true while frames is this player's own decode that GifCache did not take
    bool ownFrames;

    /// <summary>
    /// Fires as soon as the first frame is up.
    /// </summary>
    public event Action OnReady;

    public bool IsReady => frames.Count > 0;
    public int FrameCount => frames.Count;
    public Sprite CurrentSprite => frames.Count > 0
        ? frames[Mathf.Clamp(currentFrame, 0, frames.Count - 1)]
        : null;

    /// <summary>
    /// Decodes a GIF on the main thread, drawing the first frame at once and
    /// yielding every few tokens while the rest is decoded, so a big GIF does
    /// not freeze the UI.
    /// </summary>
    public void DecodeGif(byte[] bytes)
    {
        // Unity overloads == so that a destroyed component compares equal to null; calling this on
        // a destroyed player or with no bytes does nothing.
        if (this == null || bytes == null || bytes.Length == 0)
            return;

        image = GetComponent<Image>();
        // Old frames are dropped before the new decode starts, so IsReady reads false until the
        // first new frame exists.
        ReleaseFrames();
        StopAll();
        // Only one load runs at a time: StopAll above has already ended any earlier LoadGif or
        // PlayGif coroutine.
        loadGifCr = StartCoroutine(LoadGif(bytes));
    }

    /// <summary>
    /// Plays frames that were already decoded by another player. The frames
    /// stay owned by the other player.
    /// </summary>
    public void UseSharedFrames(List<Sprite> sharedFrames, List<float> delays)
    {
        if (sharedFrames == null || sharedFrames.Count == 0)
            return;

        image = GetComponent<Image>();
        ReleaseFrames();
        StopAll();

        // The lists are used as given, not copied, so a change the owner makes to them shows up
        // here as well.
        frames = sharedFrames;
        frameDelays = delays;
        currentFrame = 0;
        Ready();
    }

    IEnumerator LoadGif(byte[] bytes)
    {
        var decoded = new List<Sprite>();
        var delays = new List<float>();
        bool firstAnnounced = false;
        ownFrames = true;

        GifStream gifStream;
        try
        {
            gifStream = new GifStream(bytes);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"GifImage: cannot open GIF stream ({e.Message})");
            // A stream that cannot be opened ends the load with no frames, and OnReady never
            // fires.
            yield break;
        }

        // The stream is disposed on every exit, including the yield break taken when the player is
        // destroyed mid-decode.
        using (gifStream)
        {
            int sinceYield = 0;
            while (gifStream.HasMoreData)
            {
                bool badData = false;
                try
                {
                    switch (gifStream.CurrentToken)
                    {
                        case GifStream.Token.Image:
                            ThreeDISevenZeroR.UnityGifDecoder.Model.GifImage gifFrame = gifStream.ReadImage();

                            // Every frame gets a texture the size of the whole GIF, taken from the
                            // header rather than from the frame's own rectangle.
                            var texture = new Texture2D(
                                gifStream.Header.width,
                                gifStream.Header.height,
                                TextureFormat.ARGB32,
                                mipChain: false);
                            texture.SetPixels32(gifFrame.colors);
                            // makeNoLongerReadable frees the CPU copy of the pixels, so the
                            // texture cannot be read back after this.
                            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

                            decoded.Add(Sprite.Create(
                                texture,
                                new Rect(0f, 0f, texture.width, texture.height),
                                new Vector2(0.5f, 0.5f)));
                            delays.Add(gifFrame.SafeDelaySeconds);
                            break;

                        case GifStream.Token.Comment:
                            gifStream.ReadComment();
                            break;

                        default:
                            gifStream.SkipToken();
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Keep what was already decoded.
                    Debug.LogWarning($"GifImage: GIF decoding stopped early ({e.Message})");
                    badData = true;
                }

                // One bad token ends the decode, but the frames already built are kept and played.
                if (badData)
                    break;

                // Show a still frame as soon as it exists.
                if (!firstAnnounced && decoded.Count > 0)
                {
                    firstAnnounced = true;
                    // The lists being filled are published at once, so frames keeps growing while
                    // the decode goes on and PlayGif's modulo picks up the new frames.
                    frames = decoded;
                    frameDelays = delays;
                    Ready();
                }

                // The coroutine yields once every four tokens, skipped ones included; with ten
                // tokens it hands back control after the 4th and the 8th.
                if (++sinceYield >= 4)
                {
                    sinceYield = 0;
                    yield return null;
                    // The component can be destroyed while the coroutine is yielding, so the check
                    // stops the decode before it touches the destroyed object.
                    if (this == null)
                        yield break;
                }
            }
        }

        frames = decoded;
        frameDelays = delays;

        if (frames.Count == 0)
        {
            Debug.LogWarning("GifImage: no frame decoded, nothing to play");
            yield break;
        }

        // Frames decoded but not announced yet.
        if (!firstAnnounced)
            Ready();

        // A GIF that yields no frames never reaches this call, so the cache only ever holds
        // non-empty frame lists. The cache takes them only under a URL it does not hold yet.
        ownFrames = string.IsNullOrEmpty(sourceUrl) || GifCache.Owns(sourceUrl);
        GifCache.Store(sourceUrl, frames, frameDelays);
        // Restarting makes PlayGif run again if it stopped while only one frame had been decoded.
        RestartPlayback();
    }

    /// <summary>
    /// The URL the frames come from, used as the cache key.
    /// </summary>
    public void SetSourceUrl(string url)
    {
        sourceUrl = url;
    }

    void Ready()
    {
        if (image != null)
        {
            image.color = Color.white;
            // frames[0] is only read here because every caller has first checked that frames is
            // not empty.
            image.sprite = frames[0];
        }

        RestartPlayback();
        OnReady?.Invoke();
    }

    void RestartPlayback()
    {
        // A coroutine cannot be started on an inactive object, so playback waits here until
        // OnEnable calls this again.
        if (!isActiveAndEnabled || frames.Count == 0)
            return;

        if (playGifCr != null) StopCoroutine(playGifCr);
        playGifCr = StartCoroutine(PlayGif());
    }

    void OnEnable()
    {
        if (frames.Count > 0)
            RestartPlayback();
    }

    void OnDisable()
    {
        if (playGifCr != null)
        {
            StopCoroutine(playGifCr);
            playGifCr = null;
        }
    }

    /// <summary>
    /// Plays the frames with their own delays, 0.1 s when a delay is missing.
    /// </summary>
    IEnumerator PlayGif()
    {
        // A single frame is only shown as a still image; the loop also ends when the frames are
        // released and the count drops to 0 or 1.
        while (frames.Count > 1)
        {
            if (image != null)
                image.sprite = frames[currentFrame];

            // The delays list can be shorter than the frames list when it was handed in through
            // UseSharedFrames, so a missing entry falls back to 0.1 s.
            float delay = currentFrame < frameDelays.Count ? frameDelays[currentFrame] : 0.1f;
            if (delay <= 0f)
                delay = 0.1f;

            // Realtime keeps the GIFs turning while Time.timeScale == 0.
            yield return new WaitForSecondsRealtime(delay);

            // Advancing after the wait means the first frame is shown for its full delay before
            // the next one; with 3 frames the index goes 0, 1, 2, 0 and so on.
            currentFrame = (currentFrame + 1) % frames.Count;
        }

        playGifCr = null;
    }

    void StopAll()
    {
        if (loadGifCr != null) { StopCoroutine(loadGifCr); loadGifCr = null; }
        if (playGifCr != null) { StopCoroutine(playGifCr); playGifCr = null; }
    }

    void ReleaseFrames()
    {
        // Frames this player decoded and the cache did not take are destroyed with their textures.
        // New lists are assigned rather than clearing the old ones, so the lists shared with other
        // players or with GifCache are never emptied.
        if (ownFrames)
            foreach (var sprite in frames) { Destroy(sprite.texture); Destroy(sprite); }
        ownFrames = false;
        frames = new List<Sprite>();
        frameDelays = new List<float>();
        currentFrame = 0;
    }

    void OnDestroy()
    {
        StopAll();
        ReleaseFrames();
        // Clearing the subscribers lets this component drop its references to their handlers when
        // it is destroyed.
        OnReady = null;
    }
}
