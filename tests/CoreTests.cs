using System.Security.Cryptography;
using DayConv;
using Xunit;

namespace DayConv.Tests;

public class PatchTests {
    static PatchEntry Entry(byte[] src, byte[] dst, byte[] ops) => new() {
        Target = "T.BIN", Source = "GAME/S.BIN", SourceMd5 = MD5.Create().ComputeHash(src),
        TargetMd5 = MD5.Create().ComputeHash(dst), TargetSize = dst.Length, Ops = ops };

    [Fact]
    public void ApplyBuildsTheTargetAndChecksIt() {
        var src = Disc.Pattern(0, 400);
        var dst = src.Skip(100).Concat("abc"u8.ToArray()).ToArray();
        // Copy 300 (varint AC 02) bytes from offset 100, then 3 literal bytes.
        byte[] ops = [0, 100, 0xAC, 0x02, 1, 3, (byte)'a', (byte)'b', (byte)'c'];
        Assert.Equal(dst, Entry(src, dst, ops).Apply(src));

        var other = Disc.Pattern(1, 400);
        Assert.Throws<InvalidDataException>(() => Entry(other, dst, ops).Apply(src));
        var shortResult = Entry(src, dst, ops);
        shortResult.TargetSize = 304;
        Assert.Throws<InvalidDataException>(() => shortResult.Apply(src));
        var wrongMd5 = Entry(src, dst, ops);
        wrongMd5.TargetMd5 = new byte[16];
        Assert.Throws<InvalidDataException>(() => wrongMd5.Apply(src));
    }

    [Fact]
    public void ShippedPatchDataLoads() => Assert.Empty(Patch.Load());
}

public class CueSheetTests {
    [Fact]
    public void ParsesFilesModesIndexesAndEnds() {
        var dir = Disc.Dir();
        File.WriteAllText(Path.Combine(dir, "data.bin"), "");
        File.WriteAllText(Path.Combine(dir, "my music.bin"), "");
        var cue = Path.Combine(dir, "x.cue");
        File.WriteAllText(cue, "FILE data.bin BINARY\nTRACK 01 MODE1/2048\nINDEX 01 00:00:00\nTRACK 02 MODE2/2336\nINDEX 01 00:02:00\n" +
            "TRACK 03 AUDIO\nINDEX 00 03:02:10\nINDEX 01 03:04:10\nTRACK 04 AUDIO\nINDEX 01 04:00:00\n" +
            "FILE \"my music.bin\" MOTOROLA\n  TRACK 05 AUDIO\n    INDEX 01 00:00:00\n");
        var t = CueSheet.Parse(cue).Tracks;
        Assert.Equal([2048, 2336, 2352, 2352, 2352], t.Select(x => x.SectorSize));
        Assert.Equal([false, false, true, true, true], t.Select(x => x.Audio));
        Assert.Equal([false, false, false, false, true], t.Select(x => x.BigEndian));
        Assert.Equal(13660, t[2].Index0);
        Assert.Equal(13810, t[2].Index1);
        // Ends: the next INDEX 01 without INDEX 00, else its INDEX 00; the last track of a file runs to its end.
        Assert.Equal([150L, 13660, 18000, -1, -1], t.Select(x => x.End));
        Assert.Equal(Path.Combine(dir, "my music.bin"), t[4].File);
    }

    [Fact]
    public void RejectsMissingFilesAndSheetsWithoutData() {
        var dir = Disc.Dir();
        var cue = Path.Combine(dir, "x.cue");
        File.WriteAllText(cue, "FILE \"gone.bin\" BINARY\nTRACK 01 MODE1/2352\nINDEX 01 00:00:00\n");
        Assert.Throws<FileNotFoundException>(() => CueSheet.Parse(cue));
        File.WriteAllText(Path.Combine(dir, "a.bin"), "");
        File.WriteAllText(cue, "FILE a.bin BINARY\nTRACK 01 AUDIO\nINDEX 01 00:00:00\n");
        Assert.Throws<InvalidDataException>(() => CueSheet.Parse(cue));
    }
}
