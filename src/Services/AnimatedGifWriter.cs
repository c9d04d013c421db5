/*
 * Encodes every frame as its own single-image GIF, then joins them into one file. The file has a
 * GIF89a header that takes its screen size from the first frame and has no global palette, an
 * optional infinite-loop extension, one delay extension and image block per frame, and a trailer.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace ScreenShotPro.Services;

/// <summary>
/// GIF animado a partir de fotogramas: cada fotograma se codifica con el codificador GIF de Windows
/// y aquí se unen con su retardo y, si se pide, la repetición continua (extensión NETSCAPE2.0).
/// </summary>
public static class AnimatedGifWriter
{
    public static void Write(Stream output, IReadOnlyList<BitmapSource> frames, int delayMs, bool loop)
    {
        var encoded = frames.Select(frame =>
        {
            var encoder = new GifBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame));
            using var memory = new MemoryStream();
            encoder.Save(memory);
            return memory.ToArray();
        }).ToList();
        var bytes = Assemble(encoded, delayMs, loop);
        output.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Une GIF de un solo fotograma en uno animado. Cada fotograma lleva su propia paleta.</summary>
    public static byte[] Assemble(IReadOnlyList<byte[]> singleFrameGifs, int delayMs, bool loop)
    {
        if (singleFrameGifs.Count == 0) throw new ArgumentException("No frames.", nameof(singleFrameGifs));
        using var output = new MemoryStream();
        var first = singleFrameGifs[0];
        output.Write("GIF89a"u8);
        // Bytes 6 to 9 hold the logical screen width and height, and byte 10 keeps only the
        // colour-resolution bits. The global-table flag is therefore clear, so each frame must
        // carry a local palette.
        output.Write(first, 6, 4);
        output.WriteByte((byte)(first[10] & 0x70));
        output.WriteByte(0);
        output.WriteByte(0);
        if (loop)
        {
            output.Write(new byte[] { 0x21, 0xFF, 0x0B });
            output.Write("NETSCAPE2.0"u8);
            // A loop count of 0 in this sub-block means repeat forever; it is followed by the
            // block terminator.
            output.Write(new byte[] { 0x03, 0x01, 0x00, 0x00, 0x00 });
        }
        // GIF delays are in hundredths of a second: 100 ms becomes 10, and 4 ms rounds to 0 and is
        // raised to 1.
        int delay = Math.Clamp((int)Math.Round(delayMs / 10.0), 1, 65535);
        foreach (var gif in singleFrameGifs) WriteFrame(output, gif, delay);
        output.WriteByte(0x3B);
        return output.ToArray();
    }

    private static void WriteFrame(Stream output, byte[] gif, int delay)
    {
        // Data starts after the 13-byte header and screen descriptor; a flagged global table takes
        // 3 << (bits+1) bytes, for example 768 for size bits 7.
        int pos = 13;
        byte[]? globalTable = null;
        int globalSizeBits = gif[10] & 0x07;
        if ((gif[10] & 0x80) != 0)
        {
            int length = 3 << (globalSizeBits + 1);
            globalTable = gif[pos..(pos + length)];
            pos += length;
        }
        while (pos < gif.Length)
        {
            byte block = gif[pos];
            if (block == 0x21)
            {
                // Extensions from the source are dropped: the introducer and label are skipped,
                // then their sub-blocks.
                pos += 2;
                pos = SkipSubBlocks(gif, pos);
            }
            else if (block == 0x2C)
            {
                output.Write(new byte[] { 0x21, 0xF9, 0x04, 0x04, (byte)(delay & 0xFF), (byte)(delay >> 8), 0x00, 0x00 });
                byte packed = gif[pos + 9];
                output.Write(gif, pos, 9);
                pos += 10;
                if ((packed & 0x80) != 0)
                {
                    output.WriteByte(packed);
                }
                else if (globalTable != null)
                {
                    // The frame's global palette is turned into a local one, keeping the interlace
                    // bit, because the output header has no global palette.
                    output.WriteByte((byte)(0x80 | (packed & 0x40) | globalSizeBits));
                    output.Write(globalTable);
                }
                else output.WriteByte(packed);
                int dataStart = pos;
                if ((packed & 0x80) != 0) dataStart += 3 << ((packed & 0x07) + 1);
                // Image data opens with one LZW code-size byte before its sub-blocks. Everything
                // from after the descriptor up to the terminator is copied, including any local
                // palette.
                int end = SkipSubBlocks(gif, dataStart + 1);
                output.Write(gif, pos, end - pos);
                return;
            }
            else break;
        }
        throw new InvalidDataException("GIF frame without image data.");
    }

    /// <summary>
    /// Each sub-block is a length byte plus that many bytes; this returns the position just past
    /// the zero terminator.
    /// </summary>
    private static int SkipSubBlocks(byte[] data, int pos)
    {
        while (pos < data.Length && data[pos] != 0) pos += data[pos] + 1;
        return pos + 1;
    }
}
