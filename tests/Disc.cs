using System.Diagnostics;
using DayConv;

namespace DayConv.Tests;

/// <summary>Makes the tests' CDs: a GAME folder, its ISO 9660 image (genisoimage) and a raw CUE/BIN with music.</summary>
static class Disc {
    public static string Dir() {
        var d = Path.Combine(Path.GetTempPath(), "dayconv-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static byte[] Pattern(int seed, int n) => Enumerable.Range(0, n).Select(k => (byte)(k * 7 + seed)).ToArray();

    /// <summary>dir/cd/GAME with the exe (not the original), a file without extension and a nested one.</summary>
    public static string Tree(string dir) {
        var game = Path.Combine(dir, "cd", "GAME");
        Directory.CreateDirectory(Path.Combine(game, "SUB"));
        File.WriteAllText(Path.Combine(game, GameSource.ExeName), "not the original exe");
        File.WriteAllText(Path.Combine(game, "README"), "no extension");
        File.WriteAllBytes(Path.Combine(game, "SUB", "DATA.BIN"), Pattern(1, 5000));
        return game;
    }

    /// <summary>The ISO 9660 image of dir/cd, with Joliet names or without.</summary>
    public static byte[] Iso(string dir, bool joliet = true) {
        Tree(dir);
        var iso = Path.Combine(dir, "cd.iso");
        using (var p = Process.Start(new ProcessStartInfo("genisoimage", $"-quiet {(joliet ? "-J " : "")}-o \"{iso}\" \"{Path.Combine(dir, "cd")}\"") { UseShellExecute = false }))
            p!.WaitForExit();
        return File.ReadAllBytes(iso);
    }

    /// <summary>dir/game.cue and game.bin: the raw MODE1 data track, then audio track 2 (2-sector pregap, 75 sectors)
    /// and track 3 (50 sectors, to the end of the file).</summary>
    public static string Cue(string dir) {
        var iso = Iso(dir);
        int d = iso.Length / 2048;
        var bin = new byte[(d + 2 + 75 + 50) * 2352];
        for (int s = 0; s < d; s++) {
            for (int i = 1; i < 11; i++) bin[s * 2352 + i] = 0xFF;
            bin[s * 2352 + 15] = 1;
            Buffer.BlockCopy(iso, s * 2048, bin, s * 2352 + 16, 2048);
        }
        Buffer.BlockCopy(Pattern(2, 75 * 2352), 0, bin, (d + 2) * 2352, 75 * 2352);
        Buffer.BlockCopy(Pattern(3, 50 * 2352), 0, bin, (d + 77) * 2352, 50 * 2352);
        File.WriteAllBytes(Path.Combine(dir, "game.bin"), bin);
        static string Msf(int n) => $"{n / 75 / 60:00}:{n / 75 % 60:00}:{n % 75:00}";
        var cue = Path.Combine(dir, "game.cue");
        File.WriteAllText(cue, $"FILE \"game.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n" +
            $"  TRACK 02 AUDIO\n    INDEX 00 {Msf(d)}\n    INDEX 01 {Msf(d + 2)}\n  TRACK 03 AUDIO\n    INDEX 01 {Msf(d + 77)}\n");
        return cue;
    }
}
