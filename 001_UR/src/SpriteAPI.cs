/*
 * Turns URLs into Sprites through a queue that runs up to 4 download coroutines on CoroutinesMng.
 * An in-memory cache holds 50 sprites, and concurrent requests for one URL share a single
 * download. The Image and SpriteRenderer overloads hide the target at alpha 0, then fade it in
 * over 0.25 s when the sprite arrives. Character pictures older than the bundle timestamp come
 * from asset bundles and are cached separately. DownloadImage tries ImageDiskCache first for
 * eligible URLs, then the network. When it finishes, it frees its slot, notifies every waiter
 * (with null on failure) and pumps the queue.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System;
using System.Linq;

public class SpriteAPI
{
    private struct SpriteQueueItem
    {
        public GameObject Caller { get; }
        public string URL { get; }
        public System.Action<Sprite> Callback { get; }
        public bool FullRect { get; }
        public bool Readable { get; }

        public SpriteQueueItem(GameObject caller, string url, System.Action<Sprite> cb, bool fullRect, bool readable)
        {
            Caller = caller;
            URL = url;
            Callback = cb;
            FullRect = fullRect;
            Readable = readable;
        }
    }

    /// <summary>
    /// Size limit shared by both sprite caches.
    /// </summary>
    const int MAX_CACHE = 50;
    const int MAX_PARALLEL_DOWNLOADS = 4;
    static int activeDownloads = 0;
    static Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();
    /// <summary>
    /// Insertion order of the cache keys. Hits do not reorder entries, so eviction removes the
    /// oldest inserted key.
    /// </summary>
    static List<string> spriteCacheOrder = new List<string>();
    static Dictionary<string, Sprite> bundleSpriteCache = new Dictionary<string, Sprite>();
    static List<string> bundleSpriteCacheOrder = new List<string>();
    static List<SpriteQueueItem> spriteQueue = new List<SpriteQueueItem>();
    /// <summary>
    /// Maps each URL being downloaded to the callbacks waiting for it; the entry is removed before
    /// those callbacks run.
    /// </summary>
    static readonly Dictionary<string, List<System.Action<Sprite>>> inFlight =
        new Dictionary<string, List<System.Action<Sprite>>>();

    public static void LoadCharacterPictureSprite(GameObject caller, string url, int year,
        long timestampLastUpdate, Image img)
    {
        if (string.IsNullOrEmpty(url)) return;

        // Pictures updated at or after the bundle's timestamp are always downloaded rather than
        // taken from a bundle.
        if (timestampLastUpdate >= AssetBundleConfig.TIMESTAMP_LAST_UPDATE)
        {
            LoadSprite(caller, url, img, null, true);
            return;
        }

        // The bundle is searched by the URL's last path segment and the year; a null texture falls
        // back to a download.
        AssetBundlesHandler.GetCharacterPictureFromBundle(url.Split("/").Last(), year, texture =>
        {
            if (texture == null)
            {
                LoadSprite(caller, url, img, null, true);
                return;
            }


            // The key includes the HD index, so a sprite built under another quality setting is
            // not reused, e.g. ".../a.png|2020|1".
            var cacheKey = url + "|" + year + "|" + SettingsMng.Instance.CurrentHDCharactersIndex;
            if (!bundleSpriteCache.TryGetValue(cacheKey, out var cachedSprite) || cachedSprite == null)
            {
                cachedSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero, 100, 0, SpriteMeshType.FullRect);
                bundleSpriteCache[cacheKey] = cachedSprite;
                bundleSpriteCacheOrder.Remove(cacheKey);
                bundleSpriteCacheOrder.Add(cacheKey);
                if (bundleSpriteCache.Count > MAX_CACHE)
                {
                    bundleSpriteCache.Remove(bundleSpriteCacheOrder[0]);
                    bundleSpriteCacheOrder.RemoveAt(0);
                }
            }

            // With a null image the sprite is still cached for later calls.
            if (img == null) return;
            img.sprite = cachedSprite;
            LeanTween.alpha(img.rectTransform, 1, 0.25f);
        });
    }

    public static void LoadSprite(GameObject caller, string url, Image img, System.Action cb, bool fullRect,
        bool readable = false, bool priority = false)
    {
        // The image is hidden at once. The callback assigns the sprite even when it is null.
        if (img != null)
            LeanTween.alpha(img.rectTransform, 0, 0);

        LoadSprite(caller, url, (sprite) =>
        {
            if (img != null)
            {
                img.sprite = sprite;
                LeanTween.alpha(img.rectTransform, 1, 0.25f);
            }

            cb?.Invoke();
        }, fullRect, readable, priority);
    }

    public static void LoadSprite(GameObject caller, string url, SpriteRenderer renderer, System.Action cb,
        bool fullRect)
    {
        if (renderer != null)
            LeanTween.alpha(renderer.gameObject, 0, 0);

        LoadSprite(caller, url, (sprite) =>
        {
            if (renderer != null && sprite != null)
            {
                renderer.sprite = sprite;
                LeanTween.alpha(renderer.gameObject, 1, 0.25f);
            }

            cb?.Invoke();
        }, fullRect, false);
    }

    public static void LoadSprite(GameObject caller, string url, System.Action<Sprite> cb, bool fullRect,
        bool readable, bool priority = false)
    {
        // An empty URL returns without calling cb, so the Image overloads leave their target at
        // alpha 0.
        if (string.IsNullOrEmpty(url)) return;

        // Priority requests jump to the front of the queue; they still wait for a free download
        // slot.
        if (priority)
            spriteQueue.Insert(0, new SpriteQueueItem(caller, url, cb, fullRect, readable));
        else
            spriteQueue.Add(new SpriteQueueItem(caller, url, cb, fullRect, readable));
        ProcessNextImage();
    }

    public static void ClearCache()
    {
        spriteCache.Clear();
        spriteCacheOrder.Clear();
        bundleSpriteCache.Clear();
        bundleSpriteCacheOrder.Clear();
    }

    // Drops one entry so the next load decodes the updated file.
    public static void RemoveFromCache(string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        spriteCache.Remove(url);
        spriteCacheOrder.Remove(url);
    }

    static void ProcessNextImage()
    {
        // Drops items whose caller GameObject has been destroyed.
        spriteQueue.RemoveAll(i => i.Caller == null);

        while (spriteQueue.Count > 0 && activeDownloads < MAX_PARALLEL_DOWNLOADS)
        {
            var url = spriteQueue[0].URL;
            var cb = spriteQueue[0].Callback;
            var fullRect = spriteQueue[0].FullRect;
            var readable = spriteQueue[0].Readable;
            spriteQueue.RemoveAt(0);

            // Cache hits are answered synchronously and use no download slot.
            if (spriteCache.ContainsKey(url))
            {
                cb?.Invoke(spriteCache[url]);
                continue;
            }

            // A URL already downloading gets one more waiter instead of a second request.
            if (inFlight.TryGetValue(url, out var waiters))
            {
                if (cb != null) waiters.Add(cb);
                continue;
            }

            var newWaiters = new List<System.Action<Sprite>>();
            if (cb != null) newWaiters.Add(cb);
            inFlight[url] = newWaiters;
            activeDownloads++;

            // Without an active CoroutinesMng, the counter and in-flight entry are rolled back and
            // the loop exits. That request's callbacks never run, and the rest of the queue waits
            // for the next call.
            if (CoroutinesMng.Instance == null || !CoroutinesMng.Instance.isActiveAndEnabled)
            {
                activeDownloads--;
                inFlight.Remove(url);
                return;
            }

            CoroutinesMng.Instance.StartCoroutine(DownloadImage(url, fullRect, readable));
        }
    }

    static IEnumerator DownloadImage(string url, bool fullRect, bool readable)
    {
        Sprite sprite = null;
        var useDiskCache = ImageDiskCache.ShouldCache(url);
        Texture2D fromDisk = null;

        if (useDiskCache)
        {
            var localPath = ImageDiskCache.TryGet(url);
            if (localPath != null)
            {
                // The second argument is nonReadable, so readable requests keep a CPU copy of the
                // pixels.
                using var fileReq = UnityWebRequestTexture.GetTexture(ImageDiskCache.FileUri(localPath), !readable);
                yield return fileReq.SendWebRequest();
                if (fileReq.result == UnityWebRequest.Result.Success)
                    fromDisk = DownloadHandlerTexture.GetContent(fileReq);
                // A disk file that fails to load is invalidated, and the code falls through to the
                // network.
                if (fromDisk == null) ImageDiskCache.Invalidate(url);
            }
        }

        // req is null after a disk hit, and the next condition treats that as success.
        using var req = fromDisk != null ? null : UnityWebRequestTexture.GetTexture(url, !readable);
        if (req != null) yield return req.SendWebRequest();
        if (req == null || req.result == UnityWebRequest.Result.Success)
        {
            var texture = fromDisk;
            if (texture == null)
            {
                texture = DownloadHandlerTexture.GetContent(req);
                if (useDiskCache && texture != null)
                    ImageDiskCache.Store(url, req.downloadHandler.data);
            }
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                Vector2.zero, 100, 0, fullRect ? SpriteMeshType.FullRect : SpriteMeshType.Tight);
            // For example, adding a 51st entry evicts the key inserted first.
            if (!spriteCache.ContainsKey(url))
            {
                spriteCache.Add(url, sprite);
                spriteCacheOrder.Add(url);

                if (spriteCache.Count > MAX_CACHE)
                {
                    spriteCache.Remove(spriteCacheOrder[0]);
                    spriteCacheOrder.RemoveAt(0);
                }
            }
        }

        // Runs on success and failure alike; on failure the waiters receive a null sprite.
        activeDownloads--;

        if (inFlight.TryGetValue(url, out var waiters))
        {
            inFlight.Remove(url);
            foreach (var w in waiters)
                w(sprite);
        }

        // Uses the freed slot to start the next queued request.
        ProcessNextImage();
    }
}
