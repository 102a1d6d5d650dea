/*
 * Shows a window that takes an input file, an output folder and an MP3 bitrate, checks the input
 * in the background, and runs a Converter on a worker thread. The constructor places every control
 * at fixed coordinates. The Browse button, drag-and-drop and leaving the input box all call Check.
 * StartAsync repeats the check before calling Converter.Run. _cts is shared between the Convert
 * button, StartAsync and FormClosing: it marks a running conversion and cancels it. Converter
 * calls Log and Progress from the worker thread, so both hand their work back to the UI thread
 * through BeginInvoke.
 */
namespace DayConv;

/// <summary>Small window: pick the CD image (or the game's exe), convert, done.</summary>
public sealed class MainForm : Form
{
	readonly TextBox _input = new() { Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
	readonly TextBox _output = new() { Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
	readonly ComboBox _quality = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
	readonly Button _browseIn = new() { Text = "Browse...", Anchor = AnchorStyles.Top | AnchorStyles.Right };
	readonly Button _browseOut = new() { Text = "Browse...", Anchor = AnchorStyles.Top | AnchorStyles.Right };
	readonly Button _start = new() { Text = "Convert", Width = 120, Height = 32, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
	readonly Label _check = new() { AutoSize = true, Text = "", Anchor = AnchorStyles.Top | AnchorStyles.Right };
	readonly ProgressBar _bar = new() { Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, Height = 22 };
	readonly Label _step = new() { AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
	readonly TextBox _log = new()
	{
		Multiline = true,
		ReadOnly = true,
		ScrollBars = ScrollBars.Vertical,
		WordWrap = false,
		Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom,
		Font = new Font(FontFamily.GenericMonospace, 8.5f),
		BackColor = SystemColors.Window,
	};
	/// <summary>
	/// Null when idle and non-null while StartAsync runs. StartAsync's finally block sets it back
	/// to null, so the Convert button and FormClosing read it to tell whether a conversion is
	/// running.
	/// </summary>
	CancellationTokenSource? _cts;

	public MainForm()
	{
		Text = "Daytona USA Deluxe - PS Vita data converter";
		ClientSize = new Size(720, 520);
		MinimumSize = new Size(600, 440);
		StartPosition = FormStartPosition.CenterScreen;
		Font = new Font("Segoe UI", 9f);
		// The icon is set only when the embedded resource exists; otherwise the window keeps the
		// default icon.
		using (var ico = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
			if (ico != null) Icon = new Icon(ico);

		var info = new Label
		{
			Text = "Makes the game folder for the PS Vita port from your original Daytona USA Deluxe CD.\n" +
			       "Choose the CD image (.cue / .bin / .iso) or the game's exe on the CD (GAME\\DAYTONA USA Deluxe.exe).\n" +
			       "The files are checked, updated to v1.20E (Direct3D) and the CD music is converted to MP3.",
			Location = new Point(12, 10), Size = new Size(696, 54),
			Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
		};
		var linput = new Label { Text = "Game CD / image:", Location = new Point(12, 76), AutoSize = true };
		_input.SetBounds(130, 72, 480, 24); _browseIn.SetBounds(618, 71, 90, 26); _browseIn.Click += (_, _) =>
		{
			using var dlg = new OpenFileDialog
			{
				Title = "Choose the game CD image or the game's exe",
				Filter = "CD image or game exe (*.cue;*.bin;*.img;*.iso;*.exe)|*.cue;*.bin;*.img;*.iso;*.exe|All files (*.*)|*.*",
			};
			if (dlg.ShowDialog(this) == DialogResult.OK) { _input.Text = dlg.FileName; Check(); }
		};
		_check.Location = new Point(130, 100);
		var loutput = new Label { Text = "Output folder:", Location = new Point(12, 128), AutoSize = true };
		_output.SetBounds(130, 124, 480, 24); _browseOut.SetBounds(618, 123, 90, 26); _browseOut.Click += (_, _) =>
		{
			using var dlg = new FolderBrowserDialog { Description = "Where to put the converted files" };
			if (dlg.ShowDialog(this) == DialogResult.OK) _output.Text = dlg.SelectedPath;
		};
		var lqual = new Label { Text = "Music quality:", Location = new Point(12, 162), AutoSize = true };
		_quality.Location = new Point(130, 158);
		// StartAsync reads the bitrate from the number before the space, so new entries must keep
		// the "<number> kbps" shape.
		_quality.Items.AddRange(["128 kbps",  "160 kbps", "192 kbps", "256 kbps", "320 kbps"]);
		// Default to 192 kbps.
		_quality.SelectedIndex = 2;
		_log.SetBounds(12, 192, 696, 230);
		_step.Location = new Point(12, 432);
		_bar.SetBounds(12, 452, 696, 22);
		_start.Location = new Point(588, 480); _start.Click += async (_, _) => await StartAsync();

		_output.Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "DaytonaUSA_Vita");
		Controls.AddRange([info, linput, _input, _browseIn, _check, loutput, _output, _browseOut, lqual, _quality, _log, _step, _bar, _start]);
		// Leaving an empty box skips Check, so tabbing past it does not show "File not found.".
		_input.Leave += (_, _) => { if (_input.Text.Length > 0) Check(); };
		// Drop the CD image / exe onto the window.
		AllowDrop = true;
		// Only file drops get the Copy effect; any other data keeps the no-drop cursor, and
		// DragDrop is not raised.
		DragEnter += (_, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
		DragDrop += (_, e) =>
		{
			// When several files are dropped, only the first one is used.
			if (e.Data.GetData(DataFormats.FileDrop) is string[] f && f.Length > 0) { _input.Text = f[0]; Check(); }
		};
		// When idle, the window closes without asking. During a run, No keeps the window open and
		// Yes cancels the token.
		FormClosing += (_, e) =>
		{
			if (_cts != null && MessageBox.Show(this, "Stop the conversion?", Text, MessageBoxButtons.YesNo) == DialogResult.No)
				e.Cancel = true;
			else _cts?.Cancel();
		};
	}

	void Log(string s)
	{
		// Converter calls this from the worker thread. The call is re-posted to the UI thread
		// without waiting, so logging never blocks the conversion.
		if (InvokeRequired) { BeginInvoke(new Action(() => Log(s))); return; }
		_log.AppendText(s + Environment.NewLine);
	}

	void SetCheck(bool? ok, string text)
	{
		_check.Text = text;
		// Null gives the neutral colour used for "Checking...", true gives green and false gives
		// red.
		_check.ForeColor = ok == true ? Color.DarkGreen : ok == false ? Color.Firebrick : SystemColors.ControlText;
	}

	/// <summary>Opens the chosen input and reports what it is, in the little label under it.</summary>
	async void Check()
	{
		// Strips surrounding quotes and spaces, so a pasted path like "C:\cd\game.cue" still
		// resolves.
		string path = _input.Text.Trim('"', ' ');
		if (!File.Exists(path)) { SetCheck(false, "File not found."); return; }

		SetCheck(null, "Checking...");
		try
		{
			var conv = new Converter { Log = Log };
			// The source is opened and disposed on the thread pool; only the null test and the md5
			// text leave the lambda. Because Check is async void, its own catch is the only place
			// failures are shown.
			var (ok, what) = await Task.Run(() =>
			{
				using var src = conv.OpenAndCheck(path, out string? shown);
				return (src != null, shown);
			});
			// When the check fails and gives no md5, the message leaves out the bracketed part.
			SetCheck(ok, ok ? "Original CD exe found (md5 " + what + ")" : "Not the original CD exe" + (what != null ? " (md5 " + what + ")" : ""));
		}
		catch (Exception ex) { SetCheck(false, ex.Message); }
	}

	/// <summary>Converts the chosen input to the output folder in the worker thread, then tells the result.</summary>
	async Task StartAsync()
	{
		if (_cts != null) { _cts.Cancel(); return; }  // reuse as stop button while running

		string input = _input.Text.Trim('"', ' ');
		string output = _output.Text.Trim('"', ' ');
		if (!File.Exists(input)) { MessageBox.Show(this, "Choose the game CD image or exe first.", Text); return; }
		if (output.Length == 0) { MessageBox.Show(this, "Choose an output folder.", Text); return; }
		// Asks before writing only when this folder exists and already holds entries. Answering
		// anything but Yes aborts before any work starts.
		string dest = System.IO.Path.Combine(output, "data", "dayusadx");
		if (Directory.Exists(dest) && Directory.EnumerateFileSystemEntries(dest).Any() &&
			MessageBox.Show(this, dest + " already has files. Replace them?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
			return;

		// "320 kbps" parses to 320. Progress clamps p because ProgressBar.Value throws outside its
		// default 0–100 range. It posts with BeginInvoke so the worker does not wait on the UI.
		var conv = new Converter
		{
			Log = Log,
			Bitrate = int.Parse(((string)_quality.SelectedItem!).Split(' ')[0]),
			Progress = (p, s) => BeginInvoke(new Action(() => { _bar.Value = Math.Clamp(p, 0, 100); _step.Text = s; })),
		};

		_cts = new CancellationTokenSource();
		_start.Text = "Stop";
		// Locks the inputs so their values cannot change during the run; _start stays enabled
		// because it now acts as Stop.
		foreach (Control c in new Control[] { _input, _output, _browseIn, _browseOut, _quality }) c.Enabled = false;
		_log.Clear();

		var t0 = DateTime.Now;
		try
		{
			// A failed check becomes an InvalidDataException, which the general catch below logs
			// and shows.
			await Task.Run(() =>
			{
				// Parse/verify off the UI thread.
				using var src = conv.OpenAndCheck(input, out _) ?? throw new InvalidDataException("This is not the exe of the original Daytona USA Deluxe CD (md5 c1e334a15d9472219441ed5f2bb89fb1).");
				Log("Source: " + src.Description);
				conv.Run(src, output, _cts.Token);
			});
			// Reached only when the run succeeds. The elapsed seconds print with no decimals, so
			// 83.6 s shows as "84 s".
			Log($"Finished in {(DateTime.Now - t0).TotalSeconds:0} s.");
			MessageBox.Show(this, "Done.\n\nCopy the \"data\" folder from\n" + output + "\nto ux0: on your PS Vita (the game files go in ux0:data/dayusadx/).",
				Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		catch (OperationCanceledException) { Log("Stopped."); }
		catch (Exception ex) { Log("ERROR: " + ex.Message); MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
		finally
		{
			// Runs after success, stop or error alike, returning the form to idle so the next
			// click starts a new conversion.
			_cts = null;
			_start.Text = "Convert";
			foreach (Control c in new Control[] { _input, _output, _browseIn, _browseOut, _quality }) c.Enabled = true;
		}
	}
}
