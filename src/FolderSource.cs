namespace DayConv;

/// <summary>The game's folder on the CD (where its exe is): the game files without the CD music.</summary>
public sealed class FolderSource : GameSource
{
	readonly string _dir;

	public FolderSource(string dir, Action<string> log)
	{
		_dir = Path.GetFullPath(dir.Length > 0 ? dir : ".");
		Description = "Game folder " + _dir;
		log("A folder holds no CD music: use the CD image to get the music too.");
	}

	/// <summary>Every file under the folder, with '/' between sub-folders.</summary>
	public override IEnumerable<string> GameFiles() =>
		Directory.GetFiles(_dir, "*", SearchOption.AllDirectories).Select(f => f[_dir.Length..].TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'));

	public override byte[] ReadGameFile(string rel) => File.ReadAllBytes(Path.Combine(_dir, rel));
}
