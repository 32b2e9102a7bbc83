/*
 * Checks the built launcher's exit codes under mono and what each run leaves on disk. Every test
 * instance copies the launcher, its config, libprofile.so and main.exe from Root into its own
 * TempFolder, so tests share no files. Config.ini is not copied, so updating stays off until a
 * test writes one. Snapshot turns the whole package into one string so a test can assert that a
 * run changed nothing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;
using static Helpers;

/// <summary>Runs the launcher as its users do, from a package root of its own.</summary>
public class CommandLineTests
{
    private readonly string package = TempFolder();

    public CommandLineTests()
    {
        foreach (string file in new[] { "RenlaVel.Launcher.exe", "RenlaVel.Launcher.exe.config", "libprofile.so", "main.exe" })
            File.Copy(Path.Combine(Root, file), Path.Combine(package, file));
    }

    private int Run(params string[] args)
    {
        // The arguments are joined with spaces into one command line, and the exit code is read
        // only after the process ends.
        using (Process launcher = Process.Start("mono", package + "/RenlaVel.Launcher.exe " + string.Join(" ", args)))
        {
            launcher.WaitForExit();
            return launcher.ExitCode;
        }
    }

    // Whatever a run changes in the package changes this.
    private string Snapshot() => string.Join("\n", Directory.GetFiles(package, "*", SearchOption.AllDirectories).OrderBy(file => file)
        .Select(file => file + File.GetLastWriteTimeUtc(file).Ticks + File.ReadAllText(file)));

    [Fact]
    public void SelfTestPassesInThePackage()
    {
        Assert.Equal(0, Run("--self-test"));
    }

    [Fact]
    public void RenderModesWriteTheirWindowOrTheError()
    {
        // The expected sizes are the main window's 800 by 500 and the settings dialog's 570 by
        // 505.
        Assert.Equal(0, Run("--render-preview", package + "/preview.png"));
        Assert.Equal(new Size(800, 500), new Bitmap(package + "/preview.png").Size);
        Assert.Equal(0, Run("--render-settings", package + "/settings.png"));
        Assert.Equal(new Size(570, 505), new Bitmap(package + "/settings.png").Size);
        // Given the package folder itself as the image path, the render fails with exit code 21
        // and writes an error file at package + ".error.txt".
        Assert.Equal(21, Run("--render-preview", package));
        Assert.True(File.Exists(package + ".error.txt"));
    }

    [Fact]
    public void CheckUpdatesOnlyBringsThePackageToTheManifest()
    {
        using (UpdateSource source = new UpdateSource())
        {
            // Write takes a folder, then name and content pairs. The package starts with igual.txt
            // current, dados/mudou.txt outdated and velho.txt due for deletion, while the source
            // adds dados/faltava.txt.
            Write(package, "Config.ini", "[Update]\nUrl=" + source.Url, "igual.txt", "igual", "dados/mudou.txt", "antigo", "velho.txt", "velho");
            Write(source.Folder, "igual.txt", "igual", "dados/mudou.txt", "novo", "dados/faltava.txt", "faltava");
            // An old timestamp on the current file shows below whether the update rewrote it.
            File.SetLastWriteTimeUtc(package + "/igual.txt", new DateTime(2020, 1, 1));
            // velho.txt exists and must be deleted; nunca-existiu.txt does not exist and must be
            // skipped without failing.
            source.Publish("1.1", "velho.txt", "nunca-existiu.txt");

            Assert.Equal(0, Run("--check-updates-only"));
            Assert.Equal("novo", File.ReadAllText(package + "/dados/mudou.txt"));
            Assert.Equal("faltava", File.ReadAllText(package + "/dados/faltava.txt"));
            Assert.False(File.Exists(package + "/velho.txt"));
            Assert.Equal(2020, File.GetLastWriteTimeUtc(package + "/igual.txt").Year);
            Assert.Empty(Directory.GetFiles(package, "*.bak", SearchOption.AllDirectories));

            string updated = Snapshot();
            // On the second run every hash matches, so nothing may be written, not even a
            // timestamp.
            Assert.Equal(0, Run("--check-updates-only"));
            Assert.Equal(updated, Snapshot());
        }
    }

    [Fact]
    public void RejectedUpdatesLeaveThePackageAsItWas()
    {
        using (UpdateSource source = new UpdateSource())
        {
            Write(package, "Config.ini", "[Update]\nUrl=" + source.Url, "a.txt", "antigo");
            Write(source.Folder, "a.txt", "novo");
            source.Publish("2.0");
            string signed = File.ReadAllText(source.Folder + "/update.json");
            string before = Snapshot();

            // Editing the signed text changes the payload, so the signature no longer matches:
            // code 33 and no change.
            Write(source.Folder, "update.json", signed.Replace("2.0", "2.1"));
            Assert.Equal(33, Run("--check-updates-only"));
            Assert.Equal(before, Snapshot());

            // The original manifest is served with a.txt altered. "nova" has the same 4-byte
            // length as "novo", so only the hash check catches it, giving code 34.
            Write(source.Folder, "update.json", signed, "a.txt", "nova");
            Assert.Equal(34, Run("--check-updates-only"));
            Assert.Equal(before, Snapshot());

            // a.txt is put in place before zz, which a folder in the package blocks.
            Write(source.Folder, "a.txt", "novo", "zz", "arquivo");
            // zz counts as changed because File.Exists is false for a folder. The snapshot then
            // proves that a.txt, already replaced, was restored with its old content and
            // timestamp.
            Directory.CreateDirectory(package + "/zz");
            source.Publish("2.0");
            Assert.Equal(34, Run("--check-updates-only"));
            Assert.Equal(before, Snapshot());
        }

        // The server is gone.
        Assert.Equal(32, Run("--check-updates-only"));
    }

    [Fact]
    public void CheckUpdatesOnlyWithoutAUrlGivesItsCode()
    {
        // No Config.ini is copied into this package, so the Url is empty: code 31.
        Assert.Equal(31, Run("--check-updates-only"));
    }
}
