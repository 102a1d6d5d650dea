namespace DayConv;

/// <summary>A CD image: the game files from the GAME folder of the data track, the music from its audio tracks.</summary>
public sealed class DiscImageSource : GameSource
{
	readonly FileSectorSource _data;
	readonly Dictionary<string, IsoFile> _files = [];
	readonly Iso9660 _iso;

	public DiscImageSource(CueSheet sheet, Action<string> log)
	{
		var track = sheet.Tracks.First(t => !t.Audio);
		_data = new FileSectorSource(track.File, track.Index1, track.SectorSize);
		try
		{
			_iso = new Iso9660(_data);
			// Game file names are relative to the GAME folder, whatever its case on the disc.
			foreach (var f in _iso.Files)
				if (f.Path.StartsWith("GAME/", StringComparison.OrdinalIgnoreCase)) _files[f.Path[5..]] = f;
			foreach (var t in sheet.Tracks.Where(t => t.Audio)) Audio.Add(new ImageTrack(t));
		}
		catch { Dispose(); throw; }
		Description = $"{Path.GetFileName(track.File)}: {_files.Count} game files, {Audio.Count} music tracks";
		log($"Data track {track.Number}: {_iso.Files.Count} files, {_files.Count} of them in GAME.");
		foreach (var t in Audio) log($"Audio track {t.Number:00}: {t.Sectors} sectors.");
	}

	public override IEnumerable<string> GameFiles() => _files.Keys;

	public override byte[] ReadGameFile(string rel) => _iso.Read(_files[rel]);

	public override void Dispose()
	{
		_data.Dispose();
		foreach (ImageTrack t in Audio) t.Dispose();
	}

	/// <summary>An audio track read from its file on a stream of its own, so tracks can be read in parallel.</summary>
	sealed class ImageTrack : AudioTrack, IDisposable
	{
		readonly FileStream _f;
		readonly long _start;
		readonly bool _swap;

		public ImageTrack(CueSheet.Track t)
		{
			_f = new FileStream(t.File, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
			Number = t.Number;
			_start = t.Index1;
			_swap = t.BigEndian;
			// End = -1: the track runs to the end of its file.
			Sectors = (t.End >= 0 ? t.End : _f.Length / 2352) - t.Index1;
		}

		public override int Read(long first, int count, byte[] buf)
		{
			int want = (int)Math.Max(0, Math.Min(count, Sectors - first)) * 2352, got = 0, r;
			_f.Position = (_start + first) * 2352;
			while (got < want && (r = _f.Read(buf, got, want - got)) > 0) got += r;
			got -= got % 2352;
			// MOTOROLA samples are big-endian: swap each 16-bit sample to little-endian.
			if (_swap)
				for (int i = 0; i < got; i += 2) (buf[i], buf[i + 1]) = (buf[i + 1], buf[i]);
			return got / 2352;
		}

		public void Dispose() => _f.Dispose();
	}
}
