namespace DayConv;

// Reader over a disc image: yields 2048-byte user sectors by seeking to LBA*size, plus 16 (mode 1) or 24 (mode 2) for raw 2352-byte sectors.
public sealed class FileSectorSource : ISectorSource, IDisposable {
    readonly FileStream _f;
    readonly long _start; // file offset of sector 0
    readonly int _size;   // 2048 when already user data
    readonly int _skip;   // 16 (MODE1 header) or 24 (XA header) when _size == 2352

    /// <summary>
    /// startSector counts sectors of sectorSize bytes.
    /// </summary>
    public FileSectorSource(string path, long startSector, int sectorSize) {
        _f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        _size = sectorSize;
        _start = startSector * sectorSize;
        _skip = 0;
        if (sectorSize == 2352) {
            Span<byte> h = stackalloc byte[16];
            _f.Position = _start; _f.ReadExactly(h);
            // Byte 15 of a raw sector header is the mode. Mode 2 skips 24 bytes (sync, header and
            // XA subheader); any other value skips 16.
            _skip = h[15] == 2 ? 24 : 16;
        }
    }

    // true if the file starts with the raw sector sync pattern (0, 10x 0xFF, 0)
    public static bool LooksRaw(string path) {
        using var f = File.OpenRead(path);
        Span<byte> h = stackalloc byte[12];
        if (f.Read(h) < 12) return false;
        return h[0] == 0 && h[11] == 0 && h[1..11].ToArray().All(b => b == 0xFF);
    }
    public byte[] ReadSector(long lba) {
        var b = new byte[2048];
        _f.Position = _start + lba * _size + _skip;
        // ReadExactly throws past the end of the file rather than returning a short sector.
        _f.ReadExactly(b);
        return b;
    }
    public void Dispose() => _f.Dispose();
}
