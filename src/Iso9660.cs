/*
 * Parses an ISO 9660 file system from any ISectorSource. All the work happens in the constructor:
 * it reads the volume descriptors and prefers a Joliet supplementary descriptor over the primary
 * one. It then walks the directory tree recursively and fills Files with paths, start sectors and
 * sizes. Read later fetches a listed file's bytes.
 */
using System.Text;

namespace DayConv;

/// <summary>Gives the 2048 user bytes of each sector of a data track.</summary>
public interface ISectorSource { byte[] ReadSector(long lba); }

public sealed class IsoFile { public string Path = ""; public long Lba; public long Size; }

// Reads the data track's ISO 9660 file system. Uses the Joliet tree when present.
public sealed class Iso9660 {
    readonly ISectorSource _src;
    public readonly List<IsoFile> Files = new();

    public Iso9660(ISectorSource src) {
        _src = src;
        byte[]? pvd = null, sv = null;
        // Descriptors begin at sector 16. The scan stops at the terminator (type 255) or after
        // sector 63.
        for (long lba = 16; lba < 64; lba++) {
            var t = src.ReadSector(lba);
            // Every sector scanned must carry the "CD001" identifier.
            if (t[1] != 'C' || t[2] != 'D' || t[3] != '0' || t[4] != '0' || t[5] != '1') throw new InvalidDataException("No ISO 9660 file system on the data track.");
            if (t[0] == 255) break;
            if (t[0] == 1 && pvd == null) pvd = t;
            // Escape sequences %/@, %/C or %/E mark Joliet UCS-2 levels 1–3. The last such
            // descriptor wins.
            if (t[0] == 2 && t[88] == '%' && t[89] == '/' && (t[90] == '@' || t[90] == 'C' || t[90] == 'E')) sv = t;
        }
        var vd = sv ?? pvd ?? throw new InvalidDataException("No volume descriptor.");
        bool joliet = sv != null;
        // These offsets are the root directory record's extent sector and length, read from the
        // little-endian half of each field.
        Walk(BitConverter.ToUInt32(vd, 158), BitConverter.ToUInt32(vd, 166), "", joliet, 0);
    }

    void Walk(long lba, long size, string path, bool joliet, int depth) {
        // The depth cap bounds recursion on malformed or looping trees.
        if (depth > 16) return;
        var dir = ReadExtent(lba, size);
        for (int p = 0; p < dir.Length;) {
            int len = dir[p];
            // A zero length byte is padding to the end of the sector, so p=3000 jumps to 4096.
            if (len == 0) { p = p / 2048 * 2048 + 2048; continue; }
            if (p + len > dir.Length) break;
            long eLba = BitConverter.ToUInt32(dir, p + 2), eSize = BitConverter.ToUInt32(dir, p + 10);
            int flags = dir[p + 25], nameLen = dir[p + 32];
            string? name;
            // The single-byte identifiers 0x00 and 0x01 are the self and parent entries.
            if (nameLen == 1 && (dir[p + 33] == 0 || dir[p + 33] == 1)) name = null; // . / ..
            else name = joliet ? Encoding.BigEndianUnicode.GetString(dir, p + 33, nameLen & ~1) : Encoding.Latin1.GetString(dir, p + 33, nameLen);
            p += len;
            if (name == null) continue;
            // A version suffix such as ";1" is stripped. Plain names also drop a trailing dot left
            // when there is no extension.
            var semi = name.IndexOf(';'); if (semi >= 0) name = name[..semi];
            if (!joliet && name.EndsWith('.')) name = name[..^1];
            var full = path.Length == 0 ? name : path + "/" + name;
            // Flag value 2 marks a directory.
            if ((flags & 2) != 0) Walk(eLba, eSize, full, joliet, depth + 1);
            else Files.Add(new IsoFile { Path = full, Lba = eLba, Size = eSize });
        }
    }

    // Reads an extent sector by sector, starting at its LBA.
    byte[] ReadExtent(long lba, long size) {
        // A size of 0 yields an empty array without reading any sector.
        var o = new byte[size]; long pos = 0;
        for (long l = lba; pos < size; l++) {
            var s = _src.ReadSector(l);
            var n = (int)Math.Min(2048, size - pos);
            Array.Copy(s, 0, o, pos, n); pos += n;
        }
        return o;
    }
    public byte[] Read(IsoFile f) => ReadExtent(f.Lba, f.Size);
}
