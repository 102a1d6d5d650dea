using System.Reflection;
using System.Windows.Forms;
using DayConv;
using Xunit;

namespace DayConv.Tests;

public class StartTests {
    [Fact]
    public void CommandLineRefusesAnExeThatIsNotTheOriginal() {
        var dir = Disc.Dir();
        var cue = Disc.Cue(dir);
        var exe = Path.Combine(dir, "cd", "GAME", GameSource.ExeName);
        var main = typeof(Converter).Assembly.EntryPoint!;
        var was = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try {
            Assert.Equal(2, main.Invoke(null, [new[] { "--cli", cue, Path.Combine(dir, "out") }]));
        } finally { Console.SetOut(was); }
        Assert.Contains(GameSource.ExeName + ": md5 " + Converter.Md5Hex(File.ReadAllBytes(exe)), output.ToString());
        Assert.False(Directory.Exists(Path.Combine(dir, "out")));
    }

    [Fact]
    public void WindowChecksTheInput() {
        var dir = Disc.Dir();
        var cue = Disc.Cue(dir);
        string? missing = null, image = null;
        var ui = new Thread(() => {
            var form = new MainForm();
            T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
            void Check(string path) {
                Field<TextBox>("_input").Text = path;
                typeof(MainForm).GetMethod("Check", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);
            }
            form.Shown += async (_, _) => {
                Check(Path.Combine(dir, "none.cue"));
                missing = Field<Label>("_check").Text;
                Check(cue);
                for (int i = 0; i < 600 && Field<Label>("_check").Text == "Checking..."; i++) await Task.Delay(50);
                image = Field<Label>("_check").Text;
                form.Close();
            };
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(60000), "the window did not close");
        Assert.Equal("File not found.", missing);
        Assert.Equal("Not the original CD exe (md5 " + Converter.Md5Hex(File.ReadAllBytes(Path.Combine(dir, "cd", "GAME", GameSource.ExeName))) + ")", image);
    }
}
