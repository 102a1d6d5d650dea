/*
 * Turns a game disc source into an output folder in four steps. It checks the game's exe by MD5,
 * copies the disc's files, writes the files produced by the loaded patches and encodes the CD
 * audio tracks to MP3. Call OpenAndCheck first. Only a source it returns should go to Run, and the
 * caller then owns that source and must dispose it. Log and Progress are shared by every step,
 * including the parallel encoders. Progress runs 0–29 while copying, reaches 35 after patching,
 * and climbs from 35 to 100 while encoding.
 */
using System.Security.Cryptography;
using System.Windows.Forms;
using NAudio.Lame;
using NAudio.Wave;

/// <summary>
/// Sets up WinForms visual styles and GDI+-free text rendering before any form is created.
/// </summary>
static class ApplicationConfiguration {
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}

namespace DayConv {

public sealed class Converter {
    // md5 of the game exe on the original CD
    public const string CdExeMd5 = "c1e334a15d9472219441ed5f2bb89fb1";
    /// <summary>
    /// Lowercase hex, so the result compares directly with the lowercase hash constants.
    /// </summary>
    public static string Md5Hex(byte[] d) => Convert.ToHexString(MD5.HashData(d)).ToLowerInvariant();
    /// <summary>
    /// These hashes only choose a more specific log message; OpenAndCheck still rejects them.
    /// </summary>
    static readonly Dictionary<string, string> KnownOther = new() {
        ["61a168d474f6bab8fdeffc3a1058082e"] = "the v1.20E update exe (already patched)",
        ["5b726410caeee505adda28df2d52025a"] = "the v1.20E update exe with a No-CD change (already patched)",
        ["ee476877f27b8c77905033726b9704af"] = "the exe this converter makes (already converted)"
    };

    /// <summary>
    /// The no-op defaults let callers skip the callbacks. Run calls both from parallel workers, so
    /// handlers must tolerate concurrent calls.
    /// </summary>
    public Action<string> Log = _ => { };
    public Action<int, string> Progress = (_, _) => { };
    public int Bitrate = 192;

    // Opens (and closes) the source; on anything but the original CD it reports what it is.
    public GameSource? OpenAndCheck(string input, out string? md5) {
        // md5 stays null when the exe is missing or reading it throws.
        md5 = null;
        var src = GameSource.Open(input, Log);
        try {
            var exe = src.GameFiles().FirstOrDefault(f => f.Equals("DAYTONA USA Deluxe.exe", StringComparison.OrdinalIgnoreCase)) ??
                throw new FileNotFoundException("The game's exe (GAME\\DAYTONA USA Deluxe.exe) is not on this disc.");
            var data = src.ReadGameFile(exe);
            md5 = Md5Hex(data);
            Log($"DAYTONA USA Deluxe.exe: md5 {md5}");
            // On a match the source stays open and passes to the caller.
            if (md5 == CdExeMd5) return src;
            Log(KnownOther.TryGetValue(md5, out var what) ? $"This is {what}. Use the files from the original CD instead." :
                $"This is not the exe of the original CD (expected md5 {CdExeMd5}).");
            // On any other hash, md5 is still returned for display, but the source is closed here.
            src.Dispose();
            return null;
        } catch { src.Dispose(); throw; }
    }

    // Writes <outRoot>/data/dayusadx/**.
    public void Run(GameSource src, string outRoot, CancellationToken ct) {
        var gameDir = Path.Combine(outRoot, "data", "dayusadx");
        Directory.CreateDirectory(gameDir);

        var patches = Patch.Load();
        // Patch targets are left out of the plain copy, so step 2 is the only writer of those
        // names.
        var patched = new HashSet<string>(patches.Select(p => p.Target), StringComparer.OrdinalIgnoreCase);

        // 1. files straight off the disc (everything the CD had except the files that get patched)
        var copies = src.GameFiles().Where(f => !patched.Contains(f)).ToList();
        Log($"Copying {copies.Count} game files...");
        for (var i = 0; i < copies.Count; i++) {
            ct.ThrowIfCancellationRequested();
            var dst = PathInside(gameDir, copies[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.WriteAllBytes(dst, src.ReadGameFile(copies[i]));
            // Progress updates every 25th file and stays below 30, e.g. i=75 of 100 gives 22. An
            // empty list never divides.
            if (i % 25 == 0) Progress(i * 30 / copies.Count, "Copying game files");
        }

        // 2. files from the v1.20E update
        Log("Applying the v1.20E update...");
        // This case-insensitive identity map recovers the disc's own spelling of a patch source
        // name.
        var cdMap = src.GameFiles().ToDictionary(f => f, f => f, StringComparer.OrdinalIgnoreCase);
        foreach (var p in patches) {
            ct.ThrowIfCancellationRequested();
            var sourceData = Array.Empty<byte>();
            // An empty Source means the patch builds its output from an empty input.
            if (p.Source.Length > 0) {
                // "GAME/X.DAT" becomes "X.DAT", because the 5-character prefix is dropped.
                var logical = p.Source.StartsWith("GAME/", StringComparison.OrdinalIgnoreCase) ? p.Source[5..] : p.Source;
                if (!cdMap.TryGetValue(logical, out var real)) throw new FileNotFoundException($"Missing on the disc: {p.Source}");
                sourceData = src.ReadGameFile(real);
            }
            var data = p.Apply(sourceData);
            var dst = PathInside(gameDir, p.Target);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // Any existing file whose name differs only in case is removed, so only the new file
            // remains.
            foreach (var old in Directory.GetFiles(Path.GetDirectoryName(dst)!)) // case-insensitive overwrite
                if (string.Equals(Path.GetFileName(old), Path.GetFileName(dst), StringComparison.OrdinalIgnoreCase)) File.Delete(old);
            File.WriteAllBytes(dst, data);
            Log($"  {p.Target}: ok (md5 {Md5Hex(data)})");
        }
        Progress(35, "Update applied");

        // 3. CD audio -> MP3
        var tracks = src.Audio.Where(t => t.Number >= 2).OrderBy(t => t.Number).ToList();
        if (tracks.Count == 0) { Log("WARNING: no CD audio tracks - the game will have no music. Use a BIN/CUE or the CD itself."); }
        else {
            var bgm = Path.Combine(gameDir, "CDDA_BGM");
            Directory.CreateDirectory(bgm);
            Log($"Encoding {tracks.Count} music tracks to MP3 ({Bitrate} kbps)...");
            int done = 0;
            // One core is left free, with at least one worker. The token stops new tracks from
            // starting, and EncodeTrack checks it between chunks.
            Parallel.ForEach(tracks, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) }, t => {
                EncodeTrack(t, Path.Combine(bgm, $"{t.Number:00}.mp3"), ct);
                // Workers finish out of order, so d counts completed tracks rather than naming
                // one.
                var d = Interlocked.Increment(ref done);
                // At 75 sectors per second, 13500 sectors gives 180 s and prints 3:00.
                Log($"  track {t.Number:00}: {t.Sectors / 75 / 60}:{t.Sectors / 75 % 60:00}");
                // With 23 tracks and d=10, progress is 35 + 650/23 = 63.
                Progress(35 + d * 65 / tracks.Count, $"Encoding music ({d}/{tracks.Count})");
            });
            if (tracks.Count < 23) Log($"WARNING: the original CD has 23 music tracks, this source has {tracks.Count}.");
        }
        File.WriteAllText(Path.Combine(outRoot, "README.txt"),
            "Copy the \"data\" folder to the root of ux0: on your PS Vita (it merges with the\r\n" +
            "existing ux0:data folder). The game files must end up in ux0:data/dayusadx/.\r\n");
        Progress(100, "Done");
    }

    // Resolves a game-relative name below root; names that would end up outside root are rejected.
    static string PathInside(string root, string rel) {
        // The trailing separator stops a sibling such as "dayusadx2" from passing as inside
        // "dayusadx".
        var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." segments, so an escape shows up in the prefix test below.
        var full = Path.GetFullPath(Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar)));
        // Equal length means the name resolved to the root itself, e.g. "" or ".".
        if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || full.Length == baseDir.Length)
            throw new InvalidDataException($"Invalid file name on the disc: {rel}");
        return full;
    }

    void EncodeTrack(AudioTrack t, string path, CancellationToken ct) {
        // Encoding goes to a ".part" file that is moved into place only on success, so a cancelled
        // track never leaves a finished-looking MP3.
        var tmp = path + ".part";
        using (var fs = File.Create(tmp))
        using (var mp3 = new LameMP3FileWriter(fs, new WaveFormat(44100, 16, 2), Bitrate, null)) {
            // This is 64 sectors of 2352 bytes.
            var buf = new byte[150528];   // 64 sectors
            long lba = 0;
            while (lba < t.Sectors) {
                ct.ThrowIfCancellationRequested();
                // n is the number of sectors read, so n*2352 bytes are written. A short or empty
                // read ends the track early.
                var n = t.Read(lba, 64, buf);
                if (n <= 0) break;
                mp3.Write(buf, 0, n * 2352);
                lba += n;
            }
        }
        File.Move(tmp, path, true);
    }
}
}
