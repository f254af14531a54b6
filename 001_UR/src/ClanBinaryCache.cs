/*
 * Decodes compact binary cache files, optionally gzip-compressed, into dictionaries keyed by an
 * integer id, and reads their base timestamp. Read inflates the whole buffer, checks magic and
 * version, loads the string table, then decodes one tagged value tree per id through the recursive
 * ReadValue. In those trees, dictionary keys and strings are indices into the string table.
 * ReadBaseTimestamp inflates only the 16-byte header, and its TextAsset overload memoizes the
 * result per asset and magic in a locked static dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

/// <summary>
/// Reader for the precompiled binary clan cache (.bin), optionally gzip-compressed.
/// The payload is string-interned tagged value data.
///
/// Structure:
///   u32 magic | i32 version | i64 baseTimestamp
///   i32 stringCount | stringCount x (length-prefixed string)
///   i32 clanCount   | clanCount x (i32 clanId + tagged value tree)
/// The base timestamp can be read separately from the header, without decoding the payload.
/// </summary>
public static class ClanBinaryCache
{
    /// <summary>
    /// The caller passes the expected magic, which is compared with the file's first u32, so one
    /// reader serves both file kinds. A mismatch makes Read return null and ReadBaseTimestamp
    /// return 0.
    /// </summary>
    public const uint MAGIC_CLANS = 0x55524342;
    public const uint MAGIC_STICKERS = 0x55525342;
    private const int VERSION = 1;

    /// <summary>
    /// Every value starts with one of these bytes. Dict and List are followed by an i32 count, and
    /// Str by an i32 string-table index.
    /// </summary>
    private enum Tag : byte { Null = 0, Dict = 1, List = 2, Str = 3, Long = 4, Double = 5, Bool = 6 }

    private static byte[] MaybeDecompress(byte[] bytes)
    {
        // Only data starting with the gzip header bytes 0x1f 0x8b is inflated; anything else,
        // including null, is returned as is.
        if (bytes == null || bytes.Length < 2 || bytes[0] != 0x1f || bytes[1] != 0x8b)
            return bytes;
        using (MemoryStream raw = new MemoryStream(bytes))
        using (GZipStream gz = new GZipStream(raw, CompressionMode.Decompress))
        using (MemoryStream inflated = new MemoryStream())
        {
            gz.CopyTo(inflated);
            return inflated.ToArray();
        }
    }

    private static readonly Dictionary<int, long> baseTimestamps = new Dictionary<int, long>();

    public static long ReadBaseTimestamp(TextAsset bin, uint expectedMagic)
    {
        if (bin == null)
            return 0;

        // The key combines the asset's instance id with the magic, so the same asset read with a
        // different magic gets its own cached value.
        int key = bin.GetInstanceID() ^ unchecked((int)expectedMagic);
        lock (baseTimestamps)
        {
            long cached;
            if (baseTimestamps.TryGetValue(key, out cached))
                return cached;
        }

        // Parsing happens outside the lock, so two first calls can both parse before either stores
        // its result.
        long ts = ReadBaseTimestamp(bin.bytes, expectedMagic);
        lock (baseTimestamps)
            baseTimestamps[key] = ts;
        return ts;
    }

    /// <summary>Just the base timestamp from the header — magic/version checked, payload (and any
    /// inflate beyond the header) skipped.</summary>
    public static long ReadBaseTimestamp(byte[] bytes, uint expectedMagic)
    {
        if (bytes == null || bytes.Length < 2)
            return 0;

        // Gzip is detected by the same header bytes and read as a stream, so only the first 16
        // decompressed bytes are produced.
        bool gz = bytes[0] == 0x1f && bytes[1] == 0x8b;
        MemoryStream raw = new MemoryStream(bytes);
        Stream input = gz ? (Stream)new GZipStream(raw, CompressionMode.Decompress) : raw;
        using (input)
        {
            // magic(4) + version(4) + baseTimestamp(8) = 16 bytes.
            byte[] header = new byte[16];
            int read = 0;
            // Stream.Read may return fewer bytes than asked, hence the loop; a stream ending
            // before 16 bytes yields 0.
            while (read < header.Length)
            {
                int n = input.Read(header, read, header.Length - read);
                if (n <= 0) return 0;
                read += n;
            }
            using (BinaryReader r = new BinaryReader(new MemoryStream(header), Encoding.UTF8))
            {
                // A wrong magic or a version other than 1 also yields 0, the same value as a
                // missing asset.
                if (r.ReadUInt32() != expectedMagic) return 0;
                if (r.ReadInt32() != 1) return 0;
                return r.ReadInt64();
            }
        }
    }

    public static Dictionary<int, Dictionary<string, object>> Read(byte[] bytes, uint expectedMagic, out long baseTimestamp)
    {
        baseTimestamp = 0;
        // The whole buffer is inflated first. On a wrong magic or version, null is returned and
        // baseTimestamp stays 0.
        bytes = MaybeDecompress(bytes);
        using (var src = new MemoryStream(bytes))
        using (var r = new BinaryReader(src, Encoding.UTF8))
        {
            if (r.ReadUInt32() != expectedMagic) return null;
            if (r.ReadInt32() != 1) return null;
            baseTimestamp = r.ReadInt64();
            int sc = r.ReadInt32();
            string[] str = new string[sc];
            // BinaryReader.ReadString reads a 7-bit-encoded length followed by UTF-8 bytes.
            for (int i = 0; i < sc; i++) str[i] = r.ReadString();
            int cc = r.ReadInt32();
            var outp = new Dictionary<int, Dictionary<string, object>>(cc);
            for (int i = 0; i < cc; i++)
            {
                int id = r.ReadInt32();
                // Each id's tree must start with a Dict or Null tag. A Null gives a null entry,
                // and any other tag throws on the cast. A repeated id keeps the last tree.
                outp[id] = (Dictionary<string, object>)ReadValue(r, str);
            }
            return outp;
        }
    }

    private static object ReadValue(BinaryReader r, string[] str)
    {
        // An unknown tag returns null without consuming any payload bytes.
        switch ((Tag)r.ReadByte())
        {
            case Tag.Null:
                return null;
            case Tag.Dict:
                {
                    int n = r.ReadInt32();
                    var d = new Dictionary<string, object>(n);
                    for (int i = 0; i < n; i++)
                    {
                        string k = str[r.ReadInt32()];
                        d[k] = ReadValue(r, str);
                    }
                    return d;
                }
            case Tag.List:
                {
                    int n = r.ReadInt32();
                    var l = new List<object>(n);
                    for (int i = 0; i < n; i++) l.Add(ReadValue(r, str));
                    return l;
                }
            case Tag.Str:
                return str[r.ReadInt32()];
            case Tag.Long:
                return r.ReadInt64();
            case Tag.Double:
                return r.ReadDouble();
            case Tag.Bool:
                return r.ReadBoolean();
        }
        return null;
    }
}
