/*
 * Checks two byte helpers on zero-filled 512-byte buffers: Checksum, which tests whether the bytes
 * sum to zero, and Statistic, which reads a flagged little-endian value at an offset.
 */
using Spindle.Core;
using Xunit;

namespace Spindle.Tests;

public class NativeTests
{
    [Theory]
    [InlineData(new byte[0], false)]
    [InlineData(new byte[] { 1, 0xFF }, true)]
    [InlineData(new byte[] { 1, 0xFE }, false)]
    [InlineData(new byte[] { 0x80, 0x80, 0 }, true)]
    public void Checksum_adds_to_zero_and_is_not_all_zero(byte[] start, bool ok)
    {
        var table = new byte[512];
        // Worked: 1 + 0xFF = 256 wraps to 0 and passes, 1 + 0xFE = 255 fails, 0x80 + 0x80 = 256
        // passes, and an all-zero table fails.
        start.CopyTo(table, 0);
        Assert.Equal(ok, Native.Checksum(table));
    }

    [Theory]
    [InlineData(0xC0, 10000L)]
    [InlineData(0xFF, 10000L)]
    [InlineData(0x80, null)]
    [InlineData(0x40, null)]
    public void Statistic_needs_the_supported_and_valid_flags(int flags, long? value)
    {
        var page = new byte[512];
        // 0x10, 0x27 read little-endian is 0x2710 = 10000. Byte 15 is the top byte of the
        // eight-byte entry at 8, and a value comes back only when both 0x80 and 0x40 are set
        // there.
        page[8] = 0x10; page[9] = 0x27; page[15] = (byte)flags;
        Assert.Equal(value, Native.Statistic(page, 8, 4));
    }

    [Fact]
    public void Statistic_reads_six_bytes_little_endian()
    {
        var page = new byte[512];
        new byte[] { 1, 2, 3, 4, 5, 6, 7, 0xC0 }.CopyTo(page, 24);
        Assert.Equal(0x060504030201L, Native.Statistic(page, 24, 6));
    }
}
