/*
 * Disk cache of downloaded image bytes under temporaryCachePath/imgcache, keyed by the SHA-1 hex
 * of the URL. Store writes on the thread pool through a temp file that is then moved into place.
 * TryGet returns the path if the file is non-empty and was written within 30 days, and queues an
 * access-time bump that a single background drainer applies. The first TryGet schedules one
 * low-priority thread that, after 90 s, removes expired files and old temp files. If the remaining
 * files exceed 200 MB, it deletes the least recently accessed ones until the total is at or below
 * 160 MB.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public static class ImageDiskCache
{
    /// <summary>
    /// Age is measured from the last write, so reading a file does not extend its life; only a new
    /// Store does.
    /// </summary>
    static readonly TimeSpan MAX_AGE = TimeSpan.FromDays(30);
    const long MAX_TOTAL_BYTES = 200L * 1024 * 1024;
    const long TRIM_TARGET_BYTES = 160L * 1024 * 1024;

    static string directory;
    static bool cleanupStarted;
    /// <summary>
    /// 0 or 1, changed only through Interlocked; 1 while a drainer task owns pendingTouches.
    /// </summary>
    static int touchDrainerRunning;
    static readonly ConcurrentQueue<string> pendingTouches = new ConcurrentQueue<string>();

    public static bool Enabled => true;

    static string Directory
    {
        get
        {
            if (directory == null)
                directory = Path.Combine(UnityEngine.Application.temporaryCachePath, "imgcache");
            return directory;
        }
    }

    public static bool ShouldCache(string url)
    {
        if (!Enabled || string.IsNullOrEmpty(url)) return false;
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return false;
        return url.Contains("/characters/") || url.Contains("?");
    }

    // Returns a local path when the image is on disk and fresh.
    public static string TryGet(string url)
    {
        StartCleanupOnce();
        try
        {
            var path = PathFor(url);
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            if (DateTime.UtcNow - info.LastWriteTimeUtc > MAX_AGE)
            {
                Delete(path);
                return null;
            }

            if (info.Length == 0)
            {
                Delete(path);
                return null;
            }

            Touch(path);
            return path;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string FileUri(string path)
    {
        return new Uri(path).AbsoluteUri;
    }

    /// <summary>
    /// The target path is computed on the caller's thread. Each write uses a temp name with a GUID
    /// suffix, so two stores of the same URL never share a temp file. Failures are swallowed after
    /// removing the temp file.
    /// </summary>
    public static void Store(string url, byte[] bytes)
    {
        if (!Enabled || bytes == null || bytes.Length == 0) return;
        var path = PathFor(url);
        var dir = Directory;
        Task.Run(() =>
        {
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                File.WriteAllBytes(tmp, bytes);
                // File.Move throws if the destination exists, so any older copy is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
            }
            catch (Exception)
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
            }
        });
    }

    public static void Invalidate(string url)
    {
        Delete(PathFor(url));
    }

    static void Delete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
    }

    /// <summary>
    /// 20 SHA-1 bytes become 40 lowercase hex characters plus ".img".
    /// </summary>
    static string PathFor(string url)
    {
        using (var sha = SHA1.Create())
        {
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(url));
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return Path.Combine(Directory, sb.Append(".img").ToString());
        }
    }

    // LRU bump without blocking the caller.
    static void Touch(string path)
    {
        pendingTouches.Enqueue(path);
        // Only the call that flips the flag from 0 to 1 starts a drainer; other calls just
        // enqueue.
        if (Interlocked.CompareExchange(ref touchDrainerRunning, 1, 0) == 0)
            Task.Run(() => DrainTouches());
    }

    static void DrainTouches()
    {
        while (true)
        {
            while (pendingTouches.TryDequeue(out var path))
            {
                try { File.SetLastAccessTimeUtc(path, DateTime.UtcNow); } catch (Exception) { }
            }
            // The queue is re-checked after clearing the flag, because a Touch that enqueued after
            // the last dequeue saw the flag still set and started nothing. The loop continues only
            // if the flag can be taken back; otherwise a newer drainer handles the queue.
            Interlocked.Exchange(ref touchDrainerRunning, 0);
            if (pendingTouches.IsEmpty) break;
            if (Interlocked.CompareExchange(ref touchDrainerRunning, 1, 0) != 0) break;
        }
    }

    static void StartCleanupOnce()
    {
        if (cleanupStarted || !Enabled) return;
        cleanupStarted = true;
        var dir = Directory;
        var thread = new Thread(() =>
        {
            // Waits 90 s so the scan does not compete with loading at startup.
            Thread.Sleep(CLEANUP_DELAY_MS);
            Cleanup(dir);
        });
        thread.IsBackground = true;
        thread.Priority = ThreadPriority.Lowest;
        thread.Start();
    }

    const int CLEANUP_DELAY_MS = 90 * 1000;

    static void Cleanup(string dir)
    {
        try
        {
            if (!System.IO.Directory.Exists(dir)) return;
            var now = DateTime.UtcNow;
            var files = new DirectoryInfo(dir).GetFiles().ToList();
            long total = 0;
            // Iterates backward so RemoveAt does not shift entries not yet visited.
            for (var i = files.Count - 1; i >= 0; i--)
            {
                var f = files[i];
                var expired = now - f.LastWriteTimeUtc > MAX_AGE;
                // Expired and temp files are left out of the size total whether or not they could
                // be deleted.
                if (expired || f.Name.EndsWith(".tmp"))
                {
                    // A fraction of a second old .tmp is a Store write in progress.
                    if (now - f.LastWriteTimeUtc > TimeSpan.FromMinutes(5)) TryDelete(f);
                    files.RemoveAt(i);
                    continue;
                }

                total += f.Length;
            }

            if (total <= MAX_TOTAL_BYTES) return;
            // Deletes the oldest access times first. For example, at 210 MB it deletes until the
            // total is 160 MB or less. A failed delete leaves the total unchanged and moves on to
            // the next file.
            foreach (var f in files.OrderBy(f => f.LastAccessTimeUtc))
            {
                if (total <= TRIM_TARGET_BYTES) break;
                var size = f.Length;
                if (TryDelete(f)) total -= size;
            }
        }
        catch (Exception)
        {
        }
    }

    static bool TryDelete(FileInfo f)
    {
        try { f.Delete(); return true; }
        catch (Exception) { return false; }
    }
}
