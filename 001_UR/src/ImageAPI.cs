/*
 * Routes image loads for UI Image components. GIF URLs go through a download queue that handles
 * one GIF at a time and hands the bytes to a GifImage component; all other URLs go to SpriteAPI.
 * Sticker pictures are looked up in Resources first, then in a base64 file under
 * persistentDataPath, and only then downloaded, with the download written back to that file. The
 * GIF queue is static state shared by all callers: ProcessNextGif pops one entry and sets
 * isProcessingGif, and the coroutine's finally block clears the flag and pulls the next entry.
 * Entries whose caller or image has been destroyed are dropped before each pop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UR;

public class ImageAPI : MonoBehaviour
{
    /// <summary>
    /// Pending GIF requests in arrival order. Entries are added by LoadGif and removed only by
    /// ProcessNextGif.
    /// </summary>
    static List<GifInQueue> gifsQueue = new List<GifInQueue>();
    /// <summary>
    /// Set while a RequestAndApplyGif coroutine holds the single GIF slot; ProcessNextGif starts
    /// nothing while it is true.
    /// </summary>
    static bool isProcessingGif = false;

    const int GifTimeoutSeconds = 15;
    static Coroutine requestAndApplyGifCr;

    public static void LoadImage(GameObject caller, string url, Image img, Action cb = null, bool fullRect = true,
        bool priority = false)
    {
        // An empty URL still fires the callback, so the caller's completion logic runs even though
        // nothing loads.
        if (string.IsNullOrEmpty(url))
        {
            cb?.Invoke();
            return;
        }

        if (IsGifUrl(url))
        {
            LoadGif(caller, url, img, cb);
            return;
        }

        // Removes a GifImage left on the same object by an earlier GIF load before a static sprite
        // is loaded into it.
        if (img != null && img.gameObject.GetComponent<GifImage>() != null) Destroy(img.gameObject.GetComponent<GifImage>());
        SpriteAPI.LoadSprite(caller, url, img, cb, fullRect, false, priority);
    }

    public static void LoadStickerImg(GameObject caller, string url, Image img, int stickerID, Action cb = null,
        bool priority = false)
    {
        // The resource name is the URL's file name without its extension, e.g. ".../smile.png"
        // looks up "Stickers/Pictures/smile".
        var resourceSticker =
            Resources.Load<Sprite>(
                "Stickers/Pictures/" + Path.GetFileNameWithoutExtension(url).Split('/').Last());
        if (resourceSticker != null)
        {
            img.sprite = resourceSticker;
            cb?.Invoke();
            return;
        }

        // Cache files are named "<stickerID>_<name>". For id 7 and ".../smile.png" that is
        // "Stickers/7_smile"; an older file named just "Stickers/7" is deleted.
        var stickerImgPath = Path.Combine(Application.persistentDataPath, "Stickers/") + stickerID + "_" +
                             Path.GetFileNameWithoutExtension((url));
        var outdatedStickerImgPath = Path.Combine(Application.persistentDataPath, "Stickers/") + stickerID;
        if (AcuteIO.DoesFileExists(outdatedStickerImgPath))
            AcuteIO.DeleteFile(outdatedStickerImgPath);
        if (AcuteIO.DoesFileExists(stickerImgPath))
        {
            var rawImageData = AcuteIO.GetTextFromFile(stickerImgPath);
            var textureData = Convert.FromBase64String(rawImageData);
            // The file read and base64 decode happen on the calling thread, while the Texture2D
            // and Sprite are created inside the action queued on MainThreadManager.
            MainThreadManager.Instance.CallQueue.Enqueue(() =>
            {
                var texture = new Texture2D(0, 0);
                texture.LoadImage(textureData, true);
                var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    Vector2.zero, 100, 0, SpriteMeshType.FullRect);
                img.sprite = sprite;
                cb?.Invoke();
            });
            return;
        }

        // Loads with readable set to true so the callback can call EncodeToPNG on the texture. The
        // PNG is saved as base64 only when no cache file exists yet.
        SpriteAPI.LoadSprite(caller, url, img, () =>
        {
            if (!AcuteIO.DoesFileExists(stickerImgPath))
                AcuteIO.WriteTextToFile(stickerImgPath, Convert.ToBase64String(img.sprite.texture.EncodeToPNG()));
            cb?.Invoke();
        }, true, true, priority);
    }

    /// <summary>
    /// Removes both naming forms, the bare ID file and any "&lt;id&gt;_..." file. It then drops the
    /// URL from SpriteAPI's memory cache so the next load does not reuse the old sprite.
    /// </summary>
    public static void ClearStickerCache(int stickerID, string pictureURL)
    {
        foreach (var path in AcuteIO.GetAllFilePathsInFolder(Path.Combine(Application.persistentDataPath, "Stickers/")))
        {
            var fileName = Path.GetFileName(path);
            if (fileName == stickerID.ToString() || fileName.StartsWith(stickerID + "_"))
                AcuteIO.DeleteFile(path);
        }

        if (!string.IsNullOrEmpty(pictureURL))
            SpriteAPI.RemoveFromCache(pictureURL);
    }

    /// <summary>
    /// A null image or empty URL returns without invoking cb. On a GifCache hit, the frames are
    /// shared with the GifImage and cb fires at once.
    /// </summary>
    public static void LoadGif(GameObject caller, string url, Image img, Action cb)
    {
        if (string.IsNullOrEmpty(url) || img == null) return;
        if (GifCache.TryGet(url, out var frames, out var delays))
        {
            var gifImage = img.gameObject.GetComponent<GifImage>();
            if (gifImage == null) gifImage = img.gameObject.AddComponent<GifImage>();
            gifImage.SetSourceUrl(url);
            gifImage.UseSharedFrames(frames, delays);
            cb?.Invoke();
            return;
        }

        gifsQueue.Add(new GifInQueue(caller, url, img, cb));
        ProcessNextGif();
    }

    /// <summary>
    /// If a GIF is already being processed this returns, and the running coroutine's finally block
    /// calls it again when it finishes.
    /// </summary>
    static void ProcessNextGif()
    {
        gifsQueue.RemoveAll(g => g.Caller == null || g.Img == null);
        if (gifsQueue.Count < 1 || isProcessingGif) return;

        var url = gifsQueue[0].URL;
        var img = gifsQueue[0].Img;
        var cb = gifsQueue[0].Callback;
        gifsQueue.RemoveAt(0);

        isProcessingGif = true;
        Coroutines.SecureStart(RequestAndApplyGif(url, img, cb), ref requestAndApplyGifCr);
    }

    /// <summary>
    /// The finally block releases the slot and advances the queue on every exit path, including
    /// each yield break. The image is made fully transparent before the request. If the request
    /// fails or returns no bytes, cb is invoked. If the image is destroyed after the download, cb
    /// is not invoked.
    /// </summary>
    static IEnumerator RequestAndApplyGif(string url, Image img, Action cb = null)
    {
        try
        {
            if (img == null || string.IsNullOrEmpty(url))
                yield break;

            img.color = new Color(0f, 0f, 0f, 0f);

            using (var request = UnityWebRequest.Get(url))
            {
                request.timeout = GifTimeoutSeconds;
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    cb?.Invoke();
                    yield break;
                }

                if (img == null || img.gameObject == null)
                    yield break;

                var bytes = request.downloadHandler?.data;
                if (bytes == null || bytes.Length == 0)
                {
                    cb?.Invoke();
                    yield break;
                }

                var gifImage = img.gameObject.GetComponent<GifImage>();
                if (gifImage == null)
                    gifImage = img.gameObject.AddComponent<GifImage>();

                gifImage.SetSourceUrl(url);
                // cb is subscribed before DecodeGif so it runs when the GifImage raises OnReady.
                if (cb != null)
                    gifImage.OnReady += () => cb();
                gifImage.DecodeGif(bytes);
            }
        }
        finally
        {
            isProcessingGif = false;
            ProcessNextGif();
        }
    }

    /// <summary>
    /// The query and fragment are cut off first: "a.gif?v=2" gives "a.gif", which is true, while
    /// "a.png#x.gif" gives "a.png", which is false.
    /// </summary>
    public static bool IsGifUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        var qIndex = url.IndexOfAny(new[] { '?', '#' });
        var path = qIndex >= 0 ? url.Substring(0, qIndex) : url;
        return path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Holds one queued GIF request. Caller is used only to check whether the request is still alive.
/// </summary>
public class GifInQueue
{
    protected string url;
    protected Image img;
    protected Action cb;

    public GameObject Caller { get; }
    public string URL => url;
    public Image Img => img;
    public Action Callback => cb;

    public GifInQueue(GameObject caller, string u, Image i, Action c)
    {
        Caller = caller;
        url = u;
        img = i;
        cb = c;
    }
}
