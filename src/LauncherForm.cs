/*
 * Shows the launcher window and, on a worker thread, brings the package folder in line with a
 * signed update manifest before the player can start main.exe. RunUpdate reads the manifest URL
 * from Config.ini, and ReadManifest accepts the manifest only if its RSA signature matches
 * UpdatePublicKey. Files whose SHA-256 differs from the manifest are downloaded to a temporary
 * folder and checked, and Apply then swaps them in with backups, so a failure undoes the whole
 * set. Progress reaches the controls only through OnWindow, and JOGAR is enabled once the check
 * ends, whether it succeeded or failed. RunUpdateCheckOnly runs the same path without the window
 * and turns a failure into its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RenlaVel.Launcher
{
    /// <summary>
    /// The main window: it updates the package root, the launcher's own folder, and starts main.exe.
    /// </summary>
    internal sealed class LauncherForm : Form
    {
        // Only the holder of the matching private key can publish an update. A release puts the
        // public half of its publisher's key here.
        private const string UpdatePublicKey = "<RSAKeyValue><Modulus>qzfglf13WGyXBaf9x95Zt+jfnudiU+2FSnzGCkDXO9ns7XY2CkEPePSQmWfy166XkK+hI0m7naQqZz0srqPqhCeg3g70StJqK6bDD+nauFOyJWZV+/54w0fZBu83w9cY3EdVXs4S3D9Cpw2z/s06bbgOHlQkHltVYEiOo1erXN0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The launcher's own folder is the package root: Config.ini, main.exe and every manifest
        /// path are resolved against it.
        /// </summary>
        private readonly string packageRoot = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Button play;
        private readonly Label status;
        private readonly ProgressBar progress;

        public LauncherForm()
        {
            Text = "RenlaVel Launcher";
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("RenlaVel.Launcher.Background.png"))
            using (Image image = Image.FromStream(resource))
            {
                // A copy, because an image read from a stream needs that stream for its lifetime.
                BackgroundImage = new Bitmap(image);
            }

            // The window takes exactly the size of the background picture, and the fixed border
            // with no maximize box keeps that size, so the absolute positions given to the
            // controls below stay on the picture.
            ClientSize = BackgroundImage.Size;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(12, 16, 23);
            ForeColor = Color.FromArgb(235, 237, 242);
            Font = new Font("Segoe UI", 10F);

            Button settings = ConfigForm.MakeDialogButton("CONFIGURAÇÕES", 560, 375, false);
            settings.Width = 135;
            settings.Click += delegate
            {
                // Each click builds a new dialog on the package's Config.ini and disposes it when
                // the modal dialog closes.
                using (ConfigForm form = new ConfigForm(Path.Combine(packageRoot, "Config.ini")))
                    form.ShowDialog(this);
            };
            Controls.Add(settings);

            Button exit = ConfigForm.MakeDialogButton("SAIR", 705, 375, false);
            exit.Width = 70;
            exit.Click += delegate { Close(); };
            Controls.Add(exit);

            // The game must not start on files that the update check may still replace.
            play = ConfigForm.MakeDialogButton("JOGAR", 560, 420, true);
            play.Width = 215;
            play.Height = 55;
            play.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            play.Enabled = false;
            play.Click += StartGame;
            Controls.Add(play);

            status = new Label { Left = 25, Top = 435, Width = 500, Height = 22, BackColor = Color.Transparent, ForeColor = Color.FromArgb(185, 192, 203) };
            Controls.Add(status);
            progress = new ProgressBar { Left = 25, Top = 460, Width = 500, Height = 14 };
            Controls.Add(progress);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Downloads would freeze the window on the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                // report is called from the worker thread and only queues the label and bar update
                // on the UI thread, so RunUpdate never touches a control itself.
                Action<string, int, int> report = (text, value, maximum) => OnWindow(delegate
                {
                    status.Text = text;
                    // Maximum is set before Value because a ProgressBar rejects a Value above its
                    // current Maximum. For example, going from 1 of 1 to 3 of 5 needs Maximum 5
                    // first.
                    progress.Maximum = maximum;
                    progress.Value = value;
                });
                try
                {
                    RunUpdate(report);
                }
                catch (Exception exception)
                {
                    // Any exception, not only an UpdateException, ends up as the status text with
                    // an empty bar; the window shows no exit code.
                    report(exception.Message, 0, 1);
                }

                // Reached after success and after failure alike, so the game can always be started
                // once the check is over. It is queued after the last report, so the status text
                // is already set when the button turns on.
                OnWindow(delegate { play.Enabled = true; });
            });
        }

        /// <summary>The update check without the window: 0, or the failure's code (see README).</summary>
        public int RunUpdateCheckOnly()
        {
            try
            {
                // Progress goes to standard output as plain lines, and the numbers are dropped.
                RunUpdate(delegate(string text, int value, int maximum) { Console.WriteLine(text); });
                return 0;
            }
            catch (UpdateException exception)
            {
                // Only UpdateException is caught, so any other exception leaves this method. The
                // codes thrown in RunUpdate are 31 for no URL, 32 for a failed download, 33 for a
                // rejected manifest, and 34 for a file that fails its check or could not be
                // applied.
                Console.Error.WriteLine(exception.Message);
                return exception.Code;
            }
        }

        private void StartGame(object sender, EventArgs e)
        {
            try
            {
                // With UseShellExecute false, main.exe is started directly with the package as its
                // working directory. Dispose releases only this launcher's handle to the new
                // process, which keeps running after Close.
                Process.Start(new ProcessStartInfo(Path.Combine(packageRoot, "main.exe")) { WorkingDirectory = packageRoot, UseShellExecute = false }).Dispose();
                Close();
            }
            catch (Exception exception)
            {
                // On failure the launcher stays open, so the player can try again after reading
                // the message.
                MessageBox.Show(this, "Nao foi possivel iniciar o main.exe.\n\n" + exception.Message, "RenlaVel Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnWindow(MethodInvoker action)
        {
            try
            {
                // BeginInvoke posts the action to the UI thread and returns without waiting, so
                // the worker is never held up by the window.
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // The window was closed while the check ran: there is nothing left to show.
            }
        }

        private UpdateResult RunUpdate(Action<string, int, int> report)
        {
            // A missing or blank Url turns updating off: the check fails with code 31 before any
            // network access.
            string url = IniFile.ReadString("Update", "Url", string.Empty, Path.Combine(packageRoot, "Config.ini")).Trim();
            if (url.Length == 0)
                throw new UpdateException(31, "Atualização desativada: o Config.ini não tem [Update] Url.");

            report("Verificando atualizações...", 0, 1);
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                string json = null;
                // The download runs inside a lambda so that a WebException from DownloadString
                // becomes code 32 in Download.
                Download(url, () => json = client.DownloadString(url));
                UpdateManifest manifest = ReadManifest(json);
                // A file counts as changed when its local SHA-256 differs from the manifest's. A
                // missing local file hashes to null, so it is always downloaded. For example, with
                // three listed files of which one already matches, changed holds the other two.
                List<UpdateFile> changed = manifest.files.FindAll(file => Sha256(Path.Combine(packageRoot, file.path)) != file.sha256);
                // A fresh GUID-named folder under the system temp path keeps downloads apart from
                // the package and from other runs, and the finally below removes it whatever
                // happens.
                string temporary = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temporary);
                try
                {
                    // Every file is checked before the package is touched.
                    for (int i = 0; i < changed.Count; i++)
                    {
                        UpdateFile file = changed[i];
                        // Downloads are named by their index in changed, for example temp/0 and
                        // temp/1, and Apply finds file i again by that index. Manifest paths are
                        // never used as temporary names.
                        string downloaded = Path.Combine(temporary, i.ToString());
                        report(string.Format("Baixando arquivo {0} de {1}: {2}", i + 1, changed.Count, file.path), i, changed.Count);
                        Download(file.url, () => client.DownloadFile(file.url, downloaded));
                        // Both the size and the hash must match the manifest. Any mismatch stops
                        // with code 34 before Apply runs, so the package is untouched.
                        if (new FileInfo(downloaded).Length != file.size || Sha256(downloaded) != file.sha256)
                            throw new UpdateException(34, "O arquivo " + file.path + " baixado não confere com a atualização.");
                    }

                    int applied = Apply(changed, temporary, manifest.delete);
                    // This is reported even when changed is empty, so every successful check ends
                    // with the manifest's version in the status.
                    report("Jogo atualizado: versão " + manifest.version + ".", 1, 1);
                    // Updated is true when Apply placed or deleted at least one file. FileCount
                    // counts only downloaded files, not deletions.
                    return new UpdateResult { Updated = applied > 0, FileCount = changed.Count };
                }
                finally
                {
                    Directory.Delete(temporary, true);
                }
            }
        }

        private static UpdateManifest ReadManifest(string json)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // The downloaded JSON is an envelope that holds the manifest as a string (payload)
                // plus a Base64 signature. The payload is parsed only after its exact UTF-8 bytes
                // pass the RSA SHA-256 check, so a single changed character in it fails
                // verification.
                SignedUpdateEnvelope envelope = serializer.Deserialize<SignedUpdateEnvelope>(json);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(UpdatePublicKey);
                    if (rsa.VerifyData(Encoding.UTF8.GetBytes(envelope.payload), "SHA256", Convert.FromBase64String(envelope.signature)))
                    {
                        UpdateManifest manifest = serializer.Deserialize<UpdateManifest>(envelope.payload);
                        // Only format 1 with both lists present is accepted, and RunUpdate and
                        // Apply rely on files and delete being non-null.
                        if (manifest.format == 1 && manifest.files != null && manifest.delete != null)
                            return manifest;
                    }
                }
            }
            catch (Exception)
            {
                // What cannot be read as a signed manifest is rejected as a bad one.
            }

            // A failed signature, a wrong format and any exception above (null JSON, a missing
            // field, bad Base64) all end here with code 33.
            throw new UpdateException(33, "A atualização foi recusada: assinatura ou formato inválido.");
        }

        // What a file replaces or deletes is moved to a backup first, so a failure can put the
        // package back as it was.
        private int Apply(List<UpdateFile> changed, string temporary, List<string> deleted)
        {
            // applied records, in order, every destination whose original was moved aside or that
            // may have received a new file; the rollback walks it backwards.
            List<AppliedUpdateFile> applied = new List<AppliedUpdateFile>();
            try
            {
                // One index runs over changed and then deleted. With 2 changed and 1 deleted, i =
                // 0 and 1 place files and i = 2 handles deleted[0]. The temporary name i matches
                // the download index only while i is below changed.Count.
                for (int i = 0; i < changed.Count + deleted.Count; i++)
                {
                    string destination = Path.Combine(packageRoot, i < changed.Count ? changed[i].path : deleted[i - changed.Count]);
                    AppliedUpdateFile entry = new AppliedUpdateFile { Destination = destination, Backup = destination + ".bak", HadOriginal = File.Exists(destination) };
                    // A listed deletion whose file is absent is skipped and recorded nowhere.
                    if (i >= changed.Count && !entry.HadOriginal)
                        continue;

                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // File.Exists is false for a folder, so a folder at the destination is not
                    // backed up and the later move onto it fails, which rolls the update back. A
                    // .bak file that already exists also makes the move to the backup fail.
                    if (entry.HadOriginal)
                        File.Move(destination, entry.Backup);
                    // The entry is recorded before the new file is moved in, so a failure in that
                    // move still restores the backup. For a deletion, the move to .bak is the
                    // whole deletion.
                    applied.Add(entry);
                    if (i < changed.Count)
                        File.Move(Path.Combine(temporary, i.ToString()), destination);
                }
            }
            catch (Exception exception)
            {
                // Undo runs in reverse order: whatever now sits at the destination is removed and
                // the backup is moved back, so restored files keep their original timestamps. An
                // exception during the undo itself escapes instead of code 34.
                for (int i = applied.Count - 1; i >= 0; i--)
                {
                    if (File.Exists(applied[i].Destination))
                        File.Delete(applied[i].Destination);
                    if (applied[i].HadOriginal)
                        File.Move(applied[i].Backup, applied[i].Destination);
                }

                throw new UpdateException(34, "A atualização foi desfeita: " + exception.Message);
            }

            // Backups are removed only after every step succeeded; until then they are what the
            // rollback restores.
            foreach (AppliedUpdateFile entry in applied)
            {
                if (entry.HadOriginal)
                    File.Delete(entry.Backup);
            }

            // The count covers placed files plus deletions that actually removed a file.
            return applied.Count;
        }

        private static void Download(string url, Action download)
        {
            try
            {
                download();
            }
            catch (WebException exception)
            {
                // Only a WebException becomes code 32, with the failing URL in the message.
                throw new UpdateException(32, "Falha ao baixar " + url + ": " + exception.Message);
            }
        }

        /// <summary>
        /// The hash is returned as lowercase hexadecimal without dashes, because manifest hashes
        /// are compared to it as plain strings.
        /// </summary>
        private static string Sha256(string path)
        {
            if (!File.Exists(path))
                return null;
            using (SHA256 sha = SHA256.Create())
            using (Stream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>A failed update check, with its exit code for --check-updates-only.</summary>
        private sealed class UpdateException : Exception
        {
            /// <summary>
            /// One of the codes 31 to 34 thrown in RunUpdate; RunUpdateCheckOnly returns it as the
            /// process exit code.
            /// </summary>
            public readonly int Code;

            public UpdateException(int code, string message)
                : base(message)
            {
                Code = code;
            }
        }
    }
}
