using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Spindle.Core;

/// <summary>
///     Asks a drive about itself through the disk device, which needs the right to open the disk and send
///     it requests.
/// </summary>
static class Native
{
    const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    const uint ShareReadWrite = 3;
    const uint OpenExisting = 3;

    // IOCTL_STORAGE_QUERY_PROPERTY, used here for the NVMe health log.
    const uint IoctlStorageQueryProperty = 0x2D1400;

    // IOCTL_ATA_PASS_THROUGH, for SMART and for the ATA device statistics log.
    const uint IoctlAtaPassThrough = 0x4D02C;

    // SMART_RCV_DRIVE_DATA, the older SMART route through the disk driver.
    const uint SmartRcvDriveData = 0x7C088;

    public const int ErrorAccessDenied = 5;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize,
        byte[] output, int outputSize, out int returned, nint overlapped);

    /// <summary>Opens a physical disk; read and write access only when asked for.</summary>
    public static SafeFileHandle? Open(int disk, bool readWrite, out int error)
    {
        // Access 0 opens the disk for queries only, with no read or write rights, which is enough
        // for some requests; the pass-through paths ask for read and write.
        var h = CreateFileW(@"\\.\PhysicalDrive" + disk, readWrite ? GenericRead | GenericWrite : 0,
                            ShareReadWrite, nint.Zero, OpenExisting, 0, nint.Zero);
        // The error is read straight after the call, before anything else can overwrite the
        // thread's last error, and it is cleared to 0 on success.
        error = Marshal.GetLastWin32Error();
        if (h.IsInvalid) { h.Dispose(); return null; }
        error = 0;
        return h;
    }

    static void W16(byte[] b, int o, int v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
    static void W32(byte[] b, int o, uint v) { W16(b, o, (int)(v & 0xFFFF)); W16(b, o + 2, (int)(v >> 16)); }
    static uint R32(byte[] b, int o) => BitConverter.ToUInt32(b, o);

    /// <summary>The NVMe health log: temperature, spare, media errors and the other counters the drive keeps itself.</summary>
    public static byte[]? NvmeHealthLog(SafeFileHandle h, out int error)
    {
        // PropertyId 50 asks the device for protocol-specific data; protocol 3 is NVMe, data type 2 a log
        // page, and page 2 the SMART/health log.
        var input = new byte[560];
        W32(input, 0, 50);
        W32(input, 4, 0);
        W32(input, 8, 3);       // ProtocolType NVMe
        W32(input, 12 + 0, 2);  // DataType LogPage
        W32(input, 12 + 4, 2);  // RequestValue, the log page
        W32(input, 12 + 8, 0);  // RequestSubValue
        // The data offset (40) and length (512) fit inside the 560-byte buffer, and the output
        // buffer is the same size.
        W32(input, 12 + 12, 40);
        W32(input, 12 + 16, 512);

        var output = new byte[input.Length];
        if (!DeviceIoControl(h, IoctlStorageQueryProperty, input, input.Length, output, output.Length,
                             out int returned, nint.Zero)) { error = Marshal.GetLastWin32Error(); return null; }
        error = 0;

        // The returned descriptor gives the data offset, counted from the protocol block that
        // starts at byte 8, and the data length; both are checked against the bytes actually
        // returned.
        int o = 8 + (int)R32(output, 24), n = (int)R32(output, 28);
        if (n < 512 || o + 512 > returned || o + 512 > output.Length) { error = -1; return null; }
        return output.AsSpan(o, 512).ToArray();
    }

    /// <summary>
    ///     One ATA request, by task file. Returns the device's registers as they came back, and fills
    ///     <paramref name="data" /> with what the device sent.
    /// </summary>
    static byte[]? Ata(SafeFileHandle h, byte feature, byte lbaLow, byte lbaMid, byte lbaHigh,
        byte command, byte[]? data, bool ext, out int error)
    {
        var input = new byte[48 + (data != null ? data.Length : 0)];
        W16(input, 0, 48);
        // DrdyRequired | DataIn | 48-bit command
        W16(input, 2, 0x0001 | (data != null ? 0x0002 : 0) | (ext ? 0x08 : 0));
        W32(input, 8, (uint)(data != null ? data.Length : 0));
        W32(input, 12, 10);
        // The data sits straight after the 48-byte header, so the offset is 48 when there is data
        // and 0 when there is none.
        W32(input, 24, (uint)(data != null ? 48 : 0));
        input[40] = feature;    // Features
        input[41] = 1;          // SectorCount
        input[42] = lbaLow; input[43] = lbaMid; input[44] = lbaHigh;
        input[45] = 0xA0;       // Device register
        input[46] = command;    // SMART, or READ LOG EXT

        if (!DeviceIoControl(h, IoctlAtaPassThrough, input, input.Length, input, input.Length,
                             out _, nint.Zero)) { error = Marshal.GetLastWin32Error(); return null; }
        // After the call, byte 46 holds the returned status register; bit 0 set means the device
        // rejected the command.
        if ((input[46] & 1) != 0) { error = -1; return null; }       // Error bit
        error = 0;
        if (data != null) Array.Clear(data, 0, data.Length);
        if (data != null) Array.Copy(input, 48, data, 0, data.Length);
        // The seven returned task-file bytes; SmartFailing reads the LBA mid and high from them.
        return input.AsSpan(40, 7).ToArray();
    }

    /// <summary>SMART READ DATA (feature 0xD0) or READ THRESHOLDS (0xD1), with the device's checksum checked.</summary>
    public static byte[]? SmartTable(SafeFileHandle h, bool thresholds, int disk, out int error)
    {
        byte feature = thresholds ? (byte)0xD1 : (byte)0xD0;
        var data = new byte[512];
        // SMART (0xB0) READ DATA or READ THRESHOLDS: 512 bytes, checked by the same checksum.
        if (Ata(h, feature, 0, 0x4F, 0xC2, 0xB0, data, false, out error) != null && Checksum(data))
            return data;

        // Otherwise the same request through the SMART driver interface.
        var input = new byte[33];
        W32(input, 0, 512);             // DataSize
        input[4] = feature;             // Features
        input[5] = 1;                   // SectorCount
        input[6] = 1;                   // SectorNumber
        input[7] = 0x4F; input[8] = 0xC2;
        input[9] = 0xA0;
        input[10] = 0xB0;               // Command, SMART
        input[12] = (byte)disk;

        var output = new byte[16 + 512];
        // The input length is 32 even though the buffer is 33 bytes.
        if (!DeviceIoControl(h, SmartRcvDriveData, input, 32, output, output.Length,
                             out _, nint.Zero))
        {
            int e = Marshal.GetLastWin32Error();
            // Keeps the error from the pass-through attempt when it was a real Win32 code, so that
            // first cause is the one reported.
            if (error <= 0) error = e;
            return null;
        }
        if (output[4] != 0) { error = -1; return null; }
        Array.Copy(output, 16, data, 0, 512);
        if (!Checksum(data)) { error = -2; return null; }
        error = 0;
        return data;
    }

    /// <summary>SMART RETURN STATUS, the drive's own yes or no: tripped when an attribute fails.</summary>
    public static bool? SmartFailing(SafeFileHandle h)
    {
        if (Ata(h, 0xDA, 0, 0x4F, 0xC2, 0xB0, null, false, out _) is not { } regs) return null;
        // Mid 0xF4 and high 0x2C mean the threshold was exceeded; 0x4F and 0xC2 echoed back mean
        // it passed; any other pair is unknown.
        if (regs[3] == 0xF4 && regs[4] == 0x2C) return true;
        if (regs[3] == 0x4F && regs[4] == 0xC2) return false;
        return null;
    }

    /// <summary>READ LOG EXT for one page of the device statistics log.</summary>
    public static byte[]? DeviceStatistics(SafeFileHandle h, byte page)
    {
        var data = new byte[512];
        if (Ata(h, 0, 0x04, page, 0, 0x2F, data, true, out _) == null) return null;
        // A page whose header does not name the requested page number is rejected.
        return data[2] == page ? data : null;
    }

    /// <summary>One statistic, honouring whether the drive has put a value there at all.</summary>
    public static long? Statistic(byte[] page, int offset, int bytes)
    {
        byte flags = page[offset + 7];
        // Both the supported bit and the valid bit must be set, otherwise the value is treated as
        // not reported.
        if ((flags & 0x80) == 0 || (flags & 0x40) == 0) return null;
        long v = 0;
        // Little-endian: the value is built starting from its highest byte.
        for (int i = bytes - 1; i >= 0; i--) v = (v << 8) | page[offset + i];
        return v;
    }

    /// <summary>The bytes of a SMART table add up to zero mod 256; an all-zero table is no answer.</summary>
    public static bool Checksum(byte[] table)
    {
        int sum = 0;
        foreach (byte b in table) sum += b;
        // An all-zero buffer would pass the sum check, so at least one byte must be non-zero.
        return (sum & 0xFF) == 0 && table.Any(b => b != 0);
    }
}
