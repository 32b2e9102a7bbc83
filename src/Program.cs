/*
 * Chooses a mode from the command line: a self-test, an update check with no window, rendering the
 * launcher or settings form to a PNG, or the normal interactive launcher. Each headless mode
 * reports its outcome through the process exit code, and render failures also write the exception
 * text next to the requested image. The sealed classes at the end hold update data: a payload with
 * its signature, a manifest listing files and deletions, and the result of an update.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RenlaVel.Launcher
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Both calls must come before any form is created, because
            // SetCompatibleTextRenderingDefault throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Flags are matched case-insensitively and checked in order, and the first match wins;
            // an unknown flag, or a render flag without a path, falls through to the normal
            // launcher.
            if (args.Length >= 1 && string.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase))
                return RunSelfTest();
            if (args.Length >= 1 && string.Equals(args[0], "--check-updates-only", StringComparison.OrdinalIgnoreCase))
            {
                // The form is built only to run the check and is disposed without entering a
                // message loop, so the check's return value becomes the exit code.
                using (LauncherForm launcher = new LauncherForm())
                    return launcher.RunUpdateCheckOnly();
            }
            if (args.Length >= 2 && string.Equals(args[0], "--render-preview", StringComparison.OrdinalIgnoreCase))
            {
                // A relative path resolves against the current working directory, not the
                // executable's folder.
                string output = Path.GetFullPath(args[1]);
                try
                {
                    using (LauncherForm launcher = new LauncherForm())
                    using (Bitmap bitmap = new Bitmap(launcher.ClientSize.Width, launcher.ClientSize.Height))
                    {
                        launcher.ShowInTaskbar = false;
                        launcher.StartPosition = FormStartPosition.Manual;
                        // Placing the form far off-screen lets it be created and laid out without
                        // being visible; DoEvents then processes the pending layout and paint
                        // messages before the capture.
                        launcher.Location = new Point(-32000, -32000);
                        launcher.Show();
                        Application.DoEvents();
                        launcher.DrawToBitmap(bitmap, launcher.ClientRectangle);
                        launcher.Hide();
                        bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    // If writing this file also fails, that exception leaves Main unhandled.
                    File.WriteAllText(output + ".error.txt", ex.ToString());
                    // Exit code 21 marks a launcher render failure and 22 a settings render
                    // failure.
                    return 21;
                }
            }
            if (args.Length >= 2 && string.Equals(args[0], "--render-settings", StringComparison.OrdinalIgnoreCase))
            {
                string output = Path.GetFullPath(args[1]);
                try
                {
                    // Config.ini is read from the executable's folder, whatever the working
                    // directory is.
                    string settingsIni = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.ini");
                    using (ConfigForm form = new ConfigForm(settingsIni))
                    using (Bitmap bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
                    {
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-32000, -32000);
                        form.Show();
                        Application.DoEvents();
                        form.DrawToBitmap(bitmap, form.ClientRectangle);
                        form.Hide();
                        bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    File.WriteAllText(output + ".error.txt", ex.ToString());
                    return 22;
                }
            }

            Application.Run(new LauncherForm());
            return 0;
        }

        /// <summary>
        /// Returns 0 when every check passes, the code of the first failing check (10 to 13, in
        /// order), or 20 if any check throws.
        /// </summary>
        private static int RunSelfTest()
        {
            // A GUID in "N" format (32 hex digits) gives each run its own temp file, so parallel
            // runs do not collide.
            string temporaryIni = Path.Combine(
                Path.GetTempPath(),
                "renlavel-launcher-" + Guid.NewGuid().ToString("N") + ".ini");

            try
            {
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "RenlaVel.Launcher.Background.png"))
                {
                    if (resource == null || resource.Length == 0)
                        return 10;
                }

                // The values are written and read back; the default of -1 makes a missing key fail
                // the comparison.
                IniFile.WriteString("Window", "Resolution", "6", temporaryIni);
                IniFile.WriteString("Sound", "EnableSound", "1", temporaryIni);
                if (IniFile.ReadInt("Window", "Resolution", -1, temporaryIni) != 6)
                    return 11;
                if (IniFile.ReadInt("Sound", "EnableSound", -1, temporaryIni) != 1)
                    return 12;

                string packageRoot = AppDomain.CurrentDomain.BaseDirectory;
                if (!File.Exists(Path.Combine(packageRoot, "main.exe")))
                    return 13;

                return 0;
            }
            catch
            {
                return 20;
            }
            finally
            {
                // Errors during cleanup are swallowed so they cannot replace the code already
                // being returned.
                try
                {
                    if (File.Exists(temporaryIni))
                        File.Delete(temporaryIni);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// The payload and signature are kept as separate strings.
    /// </summary>
    sealed class SignedUpdateEnvelope
    {
        public string payload { get; set; }
        public string signature { get; set; }
    }

    sealed class UpdateManifest
    {
        /// <summary>
        /// Property names are lowercase, so any serializer that binds by name maps them to those
        /// exact keys.
        /// </summary>
        public int format { get; set; }
        public string version { get; set; }
        public List<UpdateFile> files { get; set; }
        public List<string> delete { get; set; }
    }

    sealed class UpdateFile
    {
        public string path { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string url { get; set; }
    }

    sealed class UpdateResult
    {
        public bool Updated { get; set; }
        public int FileCount { get; set; }
    }

    /// <summary>
    /// Records where a file was written, where its backup went, and whether a file already existed
    /// at the destination.
    /// </summary>
    sealed class AppliedUpdateFile
    {
        public string Destination { get; set; }
        public string Backup { get; set; }
        public bool HadOriginal { get; set; }
    }
}
