using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window tests share the build output's Config.ini and main.exe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;

    public static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public static void Write(string folder, params string[] pathsAndTexts)
    {
        for (int i = 0; i < pathsAndTexts.Length; i += 2)
        {
            string path = Path.Combine(folder, pathsAndTexts[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, pathsAndTexts[i + 1]);
        }
    }

    public static Button Button(Form form, string text) => form.Controls.OfType<Button>().Single(button => button.Text == text);

    public static void WaitFor(Func<bool> done)
    {
        for (int i = 0; !done(); i++)
        {
            Assert.True(i < 300, "timed out");
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    /// <summary>Acts on the next form other than except to show, from within its modal loop.</summary>
    public static void WhenDialogOpens(Form except, Action<Form> act)
    {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != except && form.Visible);
            if (dialog != null)
            {
                timer.Dispose();
                act(dialog);
            }
        };
        timer.Start();
    }
}

/// <summary>A folder served over HTTP on this machine, as a release is.</summary>
sealed class UpdateSource : IDisposable
{
    public readonly string Folder = Helpers.TempFolder();
    private readonly Process server;
    private readonly string address;

    public UpdateSource()
    {
        // Port 0 lets the server take a free port, which it names once it listens.
        server = Process.Start(new ProcessStartInfo("python3", "-u -m http.server 0 --bind 127.0.0.1 --directory " + Folder) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        address = "http://127.0.0.1:" + server.StandardOutput.ReadLine().Split(' ')[5] + "/";
        server.BeginErrorReadLine();
    }

    public string Url => address + "update.json";

    public void Publish(string version, params string[] deleted) => Assert.Equal(0, Publisher.Main(new[] { Folder, address, version }.Concat(deleted).ToArray()));

    public void Dispose() => server.Kill();
}
