/*
 * Drives LauncherForm and ConfigForm inside the test process. The launcher tests work on the
 * shared package at Root, where these tests expect LauncherForm's base directory to be. So each
 * test first deletes or rewrites Root's Config.ini and puts back anything it moves or creates.
 * ConfigFormTests instead give each instance its own Config.ini path in a temp folder.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using RenlaVel.Launcher;
using static Helpers;

public class LauncherWindowTests
{
    private static readonly string ConfigIni = Path.Combine(Root, "Config.ini");

    private static LauncherForm Open()
    {
        LauncherForm launcher = new LauncherForm();
        launcher.Show();
        // JOGAR turns on only after the update check has ended, successfully or not, so nothing
        // below races that check.
        WaitFor(() => Button(launcher, "JOGAR").Enabled);
        return launcher;
    }

    [Fact]
    public void PlayStartsMainExeAndCloses()
    {
        string log = Path.Combine(Root, "main.log");
        // Without Config.ini the check fails at once for lack of a Url, and JOGAR turns on without
        // network access.
        File.Delete(ConfigIni);
        File.Delete(log);
        using (LauncherForm launcher = Open())
        {
            Assert.Equal(launcher.BackgroundImage.Size, launcher.ClientSize);
            Assert.Equal(new[] { "CONFIGURAÇÕES", "SAIR", "JOGAR" }, launcher.Controls.OfType<Button>().Select(button => button.Text));
            Button(launcher, "JOGAR").PerformClick();
            // Close on a window opened with Show disposes it, which shows that StartGame reached
            // Close.
            Assert.True(launcher.IsDisposed);
        }

        WaitFor(() => File.Exists(log));
        // StartGame sets the package root as main.exe's working directory. The log is expected to
        // begin with that root, without its trailing slash, followed by a space.
        Assert.StartsWith(Root.TrimEnd('/') + " ", File.ReadAllText(log));
    }

    [Fact]
    public void PlayWithoutMainExeSaysSoAndStaysOpen()
    {
        string mainExe = Path.Combine(Root, "main.exe");
        File.Delete(ConfigIni);
        // main.exe is hidden by renaming it, and the finally puts it back so later tests on Root
        // still find it.
        File.Move(mainExe, mainExe + ".hidden");
        try
        {
            using (LauncherForm launcher = Open())
            {
                string caption = null;
                // The handler runs when the modal message box opens, records its caption and
                // closes it, so PerformClick can return.
                WhenDialogOpens(launcher, dialog => { caption = dialog.Text; dialog.Close(); });
                Button(launcher, "JOGAR").PerformClick();
                Assert.Equal("RenlaVel Launcher", caption);
                // StartGame calls Close only after a successful start, so the window is still
                // visible.
                Assert.True(launcher.Visible);
            }
        }
        finally
        {
            File.Move(mainExe + ".hidden", mainExe);
        }
    }

    [Fact]
    public void SettingsOpensTheDialogOnThePackageConfigIni()
    {
        // This Config.ini has no [Update] section, so the check fails fast. The dialog must read
        // this same file.
        File.WriteAllText(ConfigIni, "[User]\nUsername=Pacote\n");
        using (LauncherForm launcher = Open())
        {
            string shown = null;
            WhenDialogOpens(launcher, dialog => { shown = dialog.Controls.OfType<TextBox>().Single().Text; dialog.Close(); });
            Button(launcher, "CONFIGURAÇÕES").PerformClick();
            Assert.Equal("Pacote", shown);
        }
    }

    [Fact]
    public void OpeningTheWindowAppliesTheUpdate()
    {
        using (UpdateSource source = new UpdateSource())
        {
            Write(source.Folder, "teste/novo.txt", "novo");
            source.Publish("3.1");
            File.WriteAllText(ConfigIni, "[Update]\nUrl=" + source.Url);
            using (LauncherForm launcher = Open())
                Assert.Contains(launcher.Controls.OfType<Label>(), label => label.Text.Contains("versão 3.1"));
            Assert.Equal("novo", File.ReadAllText(Path.Combine(Root, "teste", "novo.txt")));
            // The new file landed in the shared package, so it is removed. Config.ini still names
            // the source, and the other tests replace or delete it first.
            Directory.Delete(Path.Combine(Root, "teste"), true);
        }
    }
}

public class ConfigFormTests
{
    /// <summary>
    /// Only the path is chosen; the file does not exist until a test writes it.
    /// </summary>
    private readonly string configIni = Path.Combine(TempFolder(), "Config.ini");

    // The resolution's index, the four boxes, both levels and the user name, in the dialog's order.
    private static string Shown(ConfigForm form) => string.Join(",",
        new object[] { form.Controls.OfType<ComboBox>().Single().SelectedIndex }
        .Concat(form.Controls.OfType<CheckBox>().Select(box => (object)(box.Checked ? 1 : 0)))
        .Concat(form.Controls.OfType<TrackBar>().Select(track => (object)track.Value))
        .Concat(new[] { form.Controls.OfType<TextBox>().Single().Text }));

    private DialogResult EditAndClick(string button)
    {
        using (ConfigForm form = new ConfigForm(configIni))
        {
            form.Controls.OfType<ComboBox>().Single().SelectedIndex = 3;
            form.Controls.OfType<TextBox>().Single().Text = "  Maria  ";
            // Clicks the named button once the dialog is open; ShowDialog then returns the result
            // that button sets.
            WhenDialogOpens(null, dialog => Button(dialog, button).PerformClick());
            return form.ShowDialog();
        }
    }

    [Fact]
    public void DialogShowsWhatConfigIniHolds()
    {
        // With no file, the dialog is expected to show defaults: index 0, boxes 1,0,1,1, both
        // levels at 4 and an empty name.
        using (ConfigForm form = new ConfigForm(configIni))
            Assert.Equal("0,1,0,1,1,4,4,", Shown(form));

        // Sections and keys use other letter cases and surrounding spaces, EnableSound is
        // commented out, and some values are out of range.
        File.WriteAllText(configIni, "; nota\n[window]\n RESOLUTION = 99 \nwindowmode=0\n[Sound]\n;EnableSound=0\nSoundLevel=12\nMusicLevel = -3\nEnableMusic=0\n[User]\nUsername = João \n");
        using (ConfigForm form = new ConfigForm(configIni))
        {
            // Expected: Resolution 99 shows as index 0, WindowMode=0 clears the first box,
            // EnableSound keeps its default 1, SoundLevel 12 shows as 9, MusicLevel -3 as 0, and
            // the name is trimmed.
            Assert.Equal("0,0,0,1,0,9,0,João", Shown(form));
            // The second box is expected to be disabled while the first is cleared.
            Assert.False(form.Controls.OfType<CheckBox>().ElementAt(1).Enabled);
        }
    }

    [Fact]
    public void SaveWritesEveryKeyAndKeepsTheRestCancelWritesNothing()
    {
        const string original = "[Window]\nResolution=5\nExtra=1\n\n[Other]\nKeep=yes";
        File.WriteAllText(configIni, original);
        Assert.Equal(DialogResult.Cancel, EditAndClick("CANCELAR"));
        // Cancel must leave the file byte for byte, including its missing final newline.
        Assert.Equal(original, File.ReadAllText(configIni));

        Assert.Equal(DialogResult.OK, EditAndClick("SALVAR"));
        // Expected: Resolution changed in place, Extra kept, the missing Window keys added inside
        // their section before its blank line, and [Other] kept. [Sound] and [User] are added at
        // the end, the name is trimmed, and every line ends with a newline.
        Assert.Equal(
            "[Window]\nResolution=3\nExtra=1\nWindowMode=1\nBorderless=0\n\n[Other]\nKeep=yes\n" +
            "[Sound]\nEnableSound=1\nSoundLevel=4\nEnableMusic=1\nMusicLevel=4\n[User]\nUsername=Maria\n",
            File.ReadAllText(configIni));
    }

    [Fact]
    public void WritingIntoAMissingFolderRaisesIOException()
    {
        // The path puts Config.ini inside a folder named Config.ini that does not exist, and the
        // write must throw rather than create that folder.
        Assert.Throws<IOException>(() => IniFile.WriteString("User", "Username", "x", Path.Combine(configIni, "Config.ini")));
    }
}
