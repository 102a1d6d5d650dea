namespace DayConv;

/// <summary>A track of the game CD that holds CD music.</summary>
public abstract class AudioTrack
{
	/// <summary>Track number.</summary>
	public int Number;
	/// <summary>Length in CD sectors (75 per second).</summary>
	public long Sectors;
	/// <summary>Reads <paramref name="count"/> sectors of raw 2352-byte stereo 16-bit PCM at the given sector.</summary>
	abstract public int Read(long first, int count, byte[] buf);
}

/// <summary>Where the game files and the CD music come from (a CUE/BIN image, a bare BIN image, or an exe folder).</summary>
public abstract class GameSource : IDisposable
{
	/// <summary>The original game exe name.</summary>
	public const string ExeName = "DAYTONA USA Deluxe.exe";
	public string Description = "";

	/// <summary>The music tracks.</summary>
	public readonly List<AudioTrack> Audio = [];

	/// <summary>The game files, as relative paths.</summary>
	abstract public IEnumerable<string> GameFiles();

	/// <summary>Returns the bytes of a game file by its path above.</summary>
	abstract public byte[] ReadGameFile(string rel);

	public virtual void Dispose() { }

	/// <summary>Opens whatever the user chose: .cue, .bin/.img (with its .cue if one is found), .iso (data track only), or the game's exe (its folder).</summary>
	public static GameSource Open(string path, Action<string> log)
	{
		switch (Path.GetExtension(path).ToLowerInvariant())
		{
			case ".cue":
				return new DiscImageSource(CueSheet.Parse(path), log);
			case ".bin":
			case ".img":
				{
					// Prefer the .cue of the same name; otherwise a .cue in the same folder that names this BIN.
					string cue = Path.ChangeExtension(path, ".cue");
					// Every .cue in the folder is read whole. The first one that mentions this
					// file name, ignoring case, is used.
					if (!File.Exists(cue))
						cue = Directory.GetFiles(Path.GetDirectoryName(path)!, "*.cue").FirstOrDefault(c => File.ReadAllText(c).Contains(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)) ?? "";
					if (cue != "")
					{
						log("Using the CUE sheet " + Path.GetFileName(cue));
						return new DiscImageSource(CueSheet.Parse(cue), log);
					}
					log("No CUE sheet next to the BIN: only the data track is read (no music).");
					// Without a sheet, the sector size is guessed from the file: 2352 for raw
					// sectors, otherwise 2048.
					return new DiscImageSource(CueSheet.SingleData(path, FileSectorSource.LooksRaw(path) ? 2352 : 2048), log);
				}
			case ".iso":
				log("An ISO holds only the data track: the CD music is not in it.");
				return new DiscImageSource(CueSheet.SingleData(path, FileSectorSource.LooksRaw(path) ? 2352 : 2048), log);
			case ".exe":
				return new FolderSource(Path.GetDirectoryName(path)!, log);
			default:
				throw new InvalidDataException("Choose a .cue, .bin, .iso or the game's .exe.");
		}
	}
}

/// <summary>Minimal CUE sheet reader (FILE/TRACK/INDEX) that also keeps the INDEX 00 pregap and the end of each track within its file.</summary>
public sealed class CueSheet
{
	public readonly List<Track> Tracks = [];

	public sealed class Track
	{
		public int Number;
		public string File;
		public bool Audio, BigEndian;
		public int SectorSize = 2352;
		public long Index1;
		/// <summary>
		/// -1 means the CUE sheet gave no INDEX 00 or no end.
		/// </summary>
		public long Index0 = -1, End = -1;
	}

	public static CueSheet Parse(string path)
	{
		var s = new CueSheet();
		string dir = Path.GetDirectoryName(path)!;
		string? file = null;
		bool motorola = false;
		Track? cur = null;
		foreach (string raw in File.ReadAllLines(path))
		{
			string line = raw.Trim();
			if (line.StartsWith("FILE ", StringComparison.OrdinalIgnoreCase))
			{
				// A quoted name may contain spaces; an unquoted one is taken as the second word.
				int a = line.IndexOf('"'), b = line.LastIndexOf('"');
				string name = a >= 0 && b > a ? line[(a + 1)..b] : line.Split(' ')[1];
				file = Path.Combine(dir, name);
				// MOTOROLA marks big-endian samples. The flag applies to every track listed under
				// this FILE.
				motorola = line.EndsWith("MOTOROLA", StringComparison.OrdinalIgnoreCase);
				// A sheet that names a missing file fails here rather than later during the
				// conversion.
				if (!File.Exists(file)) throw new FileNotFoundException("The CUE sheet names a missing file: " + name);
			}
			else if (line.StartsWith("TRACK ", StringComparison.OrdinalIgnoreCase))
			{
				string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				cur = new Track { Number = int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture), File = file!, BigEndian = motorola };
				// A TRACK line with no mode counts as audio. Modes ending in /2048 or /2336 set
				// that sector size; all others keep 2352.
				string mode = p.Length > 2 ? p[2].ToUpperInvariant() : "AUDIO";
				cur.Audio = mode == "AUDIO";
				if (mode.EndsWith("/2048")) cur.SectorSize = 2048;
				else if (mode.EndsWith("/2336")) cur.SectorSize = 2336;
				s.Tracks.Add(cur);
			}
			else if (line.StartsWith("INDEX ", StringComparison.OrdinalIgnoreCase) && cur != null)
			{
				string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				string[] t = p[2].Split(':');
				// MM:SS:FF becomes a sector count at 75 frames per second. For example, 03:02:10
				// gives (3*60+2)*75+10 = 13660.
				long sec = (long.Parse(t[0]) * 60 + long.Parse(t[1])) * 75 + long.Parse(t[2]);
				// Only INDEX 00 and 01 are kept; any other index is ignored.
				if (p[1] == "00") cur.Index0 = sec;
				else if (p[1] == "01") cur.Index1 = sec;
			}
		}
		// Lengths: a track runs to where the next track in the same file starts, or to the end of that file.
		for (int i = 0; i < s.Tracks.Count; i++)
		{
			var t = s.Tracks[i];
			if (i + 1 < s.Tracks.Count && s.Tracks[i + 1].File == t.File)
			{
				var nx = s.Tracks[i + 1];
				// The track ends where the next one's pregap (INDEX 00) begins, or at its INDEX 01
				// when it has none. The last track of each file keeps End = -1, meaning the end of
				// that file.
				t.End = nx.Index0 >= 0 ? nx.Index0 : nx.Index1;
			}
		}
		// A sheet of audio tracks only is rejected, since the game files come from the data track.
		if (!s.Tracks.Any(x => !x.Audio)) throw new InvalidDataException("The CUE sheet has no data track.");
		return s;
	}

	/// <summary>A single file that is all the data track.</summary>
	public static CueSheet SingleData(string path, int sectorSize) => new() { Tracks = { new Track { Number = 1, File = path, Audio = false, SectorSize = sectorSize } } };
}
