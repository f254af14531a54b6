// Stand-in for the UnityGifDecoder plug-in (ThreeDISevenZeroR.UnityGifDecoder): walks the GIF's blocks,
// reads the header's size and each frame's delay; frames come out blank (no LZW decoding).
using System;
using System.IO;
using UnityEngine;

namespace ThreeDISevenZeroR.UnityGifDecoder.Model
{
    public partial struct GifHeader { public int width; public int height; }

    public partial class GifImage
    {
        public Color32[] colors;
        public int delay; // hundredths of a second
        /// <summary>The frame's delay in seconds; a delay under 0.02 s counts as 0.1 s, as browsers do.</summary>
        public float SafeDelaySeconds => delay < 2 ? 0.1f : delay / 100f;
    }
}

namespace ThreeDISevenZeroR.UnityGifDecoder
{
    using ThreeDISevenZeroR.UnityGifDecoder.Model;

    public partial class GifStream : IDisposable
    {
        /// <summary>
        /// Only Image, Comment, PlainText, NetscapeExtension and EndOfFile are ever set here,
        /// because the constructor consumes the header and palette and Advance consumes
        /// graphics-control blocks itself. The library stops on those blocks as tokens, which a
        /// caller passes over with SkipToken.
        /// </summary>
        public enum Token { Header, Palette, GraphicsControl, ImageDescriptor, Image, Comment, PlainText, NetscapeExtension, EndOfFile }

        readonly Stream stream;
        int pendingDelay;

        public GifStream(byte[] bytes) : this(new MemoryStream(bytes)) { }
        public GifStream(Stream stream)
        {
            this.stream = stream;
            var sig = new byte[6];
            if (stream.Read(sig, 0, 6) != 6 || sig[0] != 'G' || sig[1] != 'I' || sig[2] != 'F') throw new InvalidDataException("not a GIF");
            int w = U16(), h = U16(), flags = Byte();
            Byte(); Byte();
            Header = new GifHeader { width = w, height = h };
            if ((flags & 0x80) != 0) Skip(3 << ((flags & 7) + 1));
            Advance();
        }

        public GifHeader Header { get; }
        public Token CurrentToken { get; private set; }
        public bool HasMoreData => CurrentToken != Token.EndOfFile;

        int Byte() { int b = stream.ReadByte(); if (b < 0) throw new EndOfStreamException(); return b; }
        int U16() { int lo = Byte(); return lo | (Byte() << 8); }
        void Skip(int n) { for (int k = 0; k < n; k++) Byte(); }
        void SkipSubBlocks() { for (int n = Byte(); n > 0; n = Byte()) Skip(n); }

        /// <summary>Reads the next block's introducer and sets CurrentToken; graphics-control blocks are read on the way.</summary>
        void Advance()
        {
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0 || b == 0x3B) { CurrentToken = Token.EndOfFile; return; }
                if (b == 0x2C) { CurrentToken = Token.Image; return; }
                if (b != 0x21) throw new InvalidDataException("bad GIF block");
                int label = Byte();
                if (label == 0xF9)
                {
                    int n = Byte(); Byte(); pendingDelay = U16(); Skip(n - 3); SkipSubBlocks();
                    continue;
                }
                CurrentToken = label == 0xFE ? Token.Comment : label == 0x01 ? Token.PlainText : Token.NetscapeExtension;
                return;
            }
        }

        public GifImage ReadImage()
        {
            if (CurrentToken != Token.Image) throw new InvalidOperationException("not at an image");
            Skip(8);
            int flags = Byte();
            if ((flags & 0x80) != 0) Skip(3 << ((flags & 7) + 1));
            Byte(); // LZW minimum code size
            SkipSubBlocks();
            var img = new GifImage { colors = new Color32[Header.width * Header.height], delay = pendingDelay };
            pendingDelay = 0;
            Advance();
            return img;
        }

        public string ReadComment()
        {
            var ms = new MemoryStream();
            for (int n = Byte(); n > 0; n = Byte()) for (int k = 0; k < n; k++) ms.WriteByte((byte)Byte());
            Advance();
            return System.Text.Encoding.ASCII.GetString(ms.ToArray());
        }

        public void SkipToken()
        {
            if (CurrentToken == Token.Image) { ReadImage(); return; }
            if (CurrentToken != Token.EndOfFile) { SkipSubBlocks(); Advance(); }
        }

        public void Dispose() => stream.Dispose();
    }
}
