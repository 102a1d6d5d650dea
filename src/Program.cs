/*
 * Given exactly "--cli", an input and an output folder, converts without a window, returning 2 if
 * the check fails; any other arguments open MainForm.
 */
namespace DayConv;

static class Program
{
	[System.STAThread]
	static int Main(string[] args)
	{
		if (args.Length == 3 && args[0] == "--cli")
		{
			// Command line use: DayConv --cli <cue|bin|exe> <outputfolder>
			var conv = new Converter { Log = Console.WriteLine };
			using var src = conv.OpenAndCheck(args[1], out _);
			if (src == null) return 2;
			conv.Run(src, args[2], CancellationToken.None);
			return 0;
		}
		ApplicationConfiguration.Initialize();
		Application.Run(new MainForm());
		return 0;
	}
}
