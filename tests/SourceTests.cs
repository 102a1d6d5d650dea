using DayConv;
using Xunit;

namespace DayConv.Tests;

public class SourceTests {
    [Fact]
    public void ConvertsACueImageWithMusic() {
        var dir = Disc.Dir();
        var cue = Disc.Cue(dir);
        var log = new List<string>();
        var conv = new Converter { Log = s => { lock (log) log.Add(s); } };
        using (var src = GameSource.Open(cue, conv.Log)) conv.Run(src, Path.Combine(dir, "out"), CancellationToken.None);

        var game = Path.Combine(dir, "out", "data", "dayusadx");
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "cd", "GAME", "SUB", "DATA.BIN")), File.ReadAllBytes(Path.Combine(game, "SUB", "DATA.BIN")));
        Assert.True(File.Exists(Path.Combine(game, GameSource.ExeName)));
        foreach (var n in new[] { "02", "03" }) {
            var mp3 = File.ReadAllBytes(Path.Combine(game, "CDDA_BGM", n + ".mp3"));
            Assert.True(mp3.Length > 1000 && mp3[0] == 0xFF && (mp3[1] & 0xE0) == 0xE0, n + ".mp3 holds no MP3 frames");
        }
        Assert.True(File.Exists(Path.Combine(dir, "out", "README.txt")));
        Assert.Contains("WARNING: the original CD has 23 music tracks, this source has 2.", log);
    }

    [Fact]
    public void ReadsGameFilesAndAudioTracksOfAnImage() {
        var dir = Disc.Dir();
        var cue = Disc.Cue(dir);
        File.WriteAllBytes(Path.Combine(dir, "music.bin"), Disc.Pattern(4, 10 * 2352));
        File.AppendAllText(cue, "FILE music.bin MOTOROLA\n  TRACK 04 AUDIO\n    INDEX 01 00:00:00\n");
        using var src = GameSource.Open(cue, _ => { });

        Assert.Equal(["DAYTONA USA Deluxe.exe", "README", "SUB/DATA.BIN"], src.GameFiles().OrderBy(f => f, StringComparer.Ordinal));
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "cd", "GAME", "SUB", "DATA.BIN")), src.ReadGameFile("SUB/DATA.BIN"));
        Assert.Equal([2, 3, 4], src.Audio.Select(t => t.Number));
        Assert.Equal([75L, 50, 10], src.Audio.Select(t => t.Sectors));

        var buf = new byte[64 * 2352];
        Assert.Equal(64, src.Audio[0].Read(0, 64, buf));
        Assert.Equal(Disc.Pattern(2, 64 * 2352), buf);
        Assert.Equal(11, src.Audio[0].Read(64, 64, buf));
        Assert.Equal(0, src.Audio[0].Read(75, 64, buf));
        Assert.Equal(10, src.Audio[2].Read(0, 64, buf));
        Assert.Equal(new byte[] { 11, 4, 25, 18 }, buf.Take(4));
    }

    [Fact]
    public void OpensBareImagesAndFindsTheSheetOfABin() {
        var dir = Disc.Dir();
        Disc.Cue(dir);
        File.Move(Path.Combine(dir, "game.cue"), Path.Combine(dir, "other.cue"));
        using (var bin = GameSource.Open(Path.Combine(dir, "game.bin"), _ => { }))
            Assert.Equal(2, bin.Audio.Count);
        File.Copy(Path.Combine(dir, "cd.iso"), Path.Combine(dir, "cd.img"));
        foreach (var image in new[] { "cd.iso", "cd.img" }) {
            using var src = GameSource.Open(Path.Combine(dir, image), _ => { });
            Assert.Empty(src.Audio);
            Assert.Contains("DAYTONA USA Deluxe.exe", src.GameFiles());
        }

        // Plain ISO 9660 names lose their ";1" and the trailing dot of a name without extension.
        var plain = Disc.Dir();
        File.WriteAllBytes(Path.Combine(plain, "plain.iso"), Disc.Iso(plain, joliet: false));
        using var iso = GameSource.Open(Path.Combine(plain, "plain.iso"), _ => { });
        Assert.Contains("README", iso.GameFiles());
        Assert.Contains("SUB/DATA.BIN", iso.GameFiles());
    }

    [Fact]
    public void ConvertsAnExeFolderWithoutMusic() {
        var dir = Disc.Dir();
        var game = Disc.Tree(dir);
        var log = new List<string>();
        var conv = new Converter { Log = log.Add };
        var exe = Path.Combine(game, GameSource.ExeName);
        Assert.Null(conv.OpenAndCheck(exe, out var md5));
        Assert.Equal(Converter.Md5Hex(File.ReadAllBytes(exe)), md5);

        using (var src = GameSource.Open(exe, conv.Log)) conv.Run(src, Path.Combine(dir, "out"), CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(Path.Combine(game, "SUB", "DATA.BIN")), File.ReadAllBytes(Path.Combine(dir, "out", "data", "dayusadx", "SUB", "DATA.BIN")));
        Assert.Contains(log, s => s.StartsWith("WARNING: no CD audio tracks"));
    }
}
