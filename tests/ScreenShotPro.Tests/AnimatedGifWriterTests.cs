/*
 * Tests that AnimatedGifWriter.Assemble merges separately encoded one-frame GIFs into one
 * animation. SingleFrame builds the inputs, and Count searches the output for byte patterns to
 * check the header, the loop block, each frame's delay and each frame's palette.
 */
using System.Text;
using ScreenShotPro.Services;

namespace ScreenShotPro.Tests;

public class AnimatedGifWriterTests
{
    // A 1×1 GIF as an encoder writes it: global palette of two colours, its own control block, one image.
    private static byte[] SingleFrame(byte colour) => new byte[]
    {
        (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a', 1, 0, 1, 0, 0x80, 0, 0,
        colour, 0, 0, 255, 255, 255,
        0x21, 0xF9, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0x00,
        0x02, 0x02, 0x44, 0x01, 0x00,
        0x3B
    };

    /// <summary>
    /// Tests every start offset, so overlapping matches all count. It returns 0 when the pattern is
    /// longer than the data.
    /// </summary>
    private static int Count(byte[] data, byte[] pattern)
    {
        int count = 0;
        for (int i = 0; i + pattern.Length <= data.Length; i++)
            if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern)) count++;
        return count;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Joins_frames_with_their_delay_own_palette_and_loop_only_when_asked(bool loop)
    {
        var gif = AnimatedGifWriter.Assemble(new[] { SingleFrame(10), SingleFrame(20) }, delayMs: 80, loop);

        Assert.Equal("GIF89a", Encoding.ASCII.GetString(gif, 0, 6));
        // Byte 10 is the packed field of the logical screen descriptor. Its top bit, the global
        // palette flag, must be clear because every frame now carries its own palette.
        Assert.Equal(0, gif[10] & 0x80);
        Assert.Equal(loop ? 1 : 0, Count(gif, Encoding.ASCII.GetBytes("NETSCAPE2.0")));
        // GIF delays are in hundredths of a second, so 80 ms is stored as 8, and both frames must
        // carry it.
        Assert.Equal(2, Count(gif, new byte[] { 0x21, 0xF9, 0x04, 0x04, 8, 0, 0, 0 }));
        // Each frame's former global palette must reappear as a local palette right after its
        // image descriptor.
        Assert.Equal(1, Count(gif, new byte[] { 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0x80, 10, 0, 0, 255, 255, 255, 0x02 }));
        Assert.Equal(1, Count(gif, new byte[] { 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0x80, 20, 0, 0, 255, 255, 255, 0x02 }));
        Assert.Equal(0x3B, gif[^1]);
    }
}
