/*
 * A settings dialog that loads game options from an INI file into its controls when it is built,
 * and writes them back when the save button is clicked. The constructor lays out the controls and
 * then calls LoadSettings, which reads each value through IniFile. SaveSettings writes every value
 * back as text, then sets DialogResult to OK and closes. A failed write becomes an IOException,
 * which is shown in a message box and leaves the dialog open. Cancel and Escape close the dialog
 * with DialogResult.Cancel and write nothing.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace RenlaVel.Launcher
{
    internal sealed class ConfigForm : Form
    {
        /// <summary>
        /// The INI file stores the position of the selected entry, not its text, so reordering or
        /// inserting entries changes what a saved index means.
        /// </summary>
        private static readonly string[] Resolutions =
        {
            "640 x 480",
            "800 x 600",
            "1024 x 768",
            "1280 x 1024",
            "1280 x 720",
            "1366 x 768",
            "1600 x 900",
            "1920 x 1080"
        };

        /// <summary>
        /// Every IniFile read and write goes to this path, so all values share one file.
        /// </summary>
        private readonly string configPath;
        private readonly ComboBox resolution;
        private readonly CheckBox windowMode;
        private readonly CheckBox borderless;
        private readonly CheckBox soundEnabled;
        private readonly CheckBox musicEnabled;
        private readonly TrackBar soundLevel;
        private readonly TrackBar musicLevel;
        private readonly TextBox username;

        public ConfigForm(string configPath)
        {
            this.configPath = configPath;
            Text = "Configurações - RenlaVel";
            ClientSize = new Size(570, 505);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(12, 16, 23);
            ForeColor = Color.FromArgb(235, 237, 242);
            Font = new Font("Segoe UI", 10F);

            Controls.Add(MakeLabel("CONFIGURAÇÕES DO JOGO", 25, 20, 330, 34, 18, true, Color.FromArgb(240, 195, 72)));

            Controls.Add(MakeLabel("Resolução", 25, 82, 180, 24, 10, true, ForeColor));
            resolution = new ComboBox
            {
                Left = 235,
                Top = 78,
                Width = 290,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            resolution.Items.AddRange(Resolutions);
            Controls.Add(resolution);

            windowMode = MakeCheck("Executar em modo janela", 25, 125);
            Controls.Add(windowMode);
            borderless = MakeCheck("Janela sem bordas", 300, 125);
            Controls.Add(borderless);
            // This handler only runs when the box changes, which is why LoadSettings also sets
            // Enabled itself. Disabling borderless does not clear its check, so a checked value is
            // still saved while window mode is off.
            windowMode.CheckedChanged += delegate { borderless.Enabled = windowMode.Checked; };

            soundEnabled = MakeCheck("Ativar efeitos sonoros", 25, 175);
            Controls.Add(soundEnabled);
            Controls.Add(MakeLabel("Volume dos efeitos", 25, 214, 180, 24, 10, false, ForeColor));
            // The track bars cover 0 to 9, the same range that LoadSettings clamps stored levels
            // into.
            soundLevel = MakeTrack(218, 204);
            Controls.Add(soundLevel);

            musicEnabled = MakeCheck("Ativar música", 25, 265);
            Controls.Add(musicEnabled);
            Controls.Add(MakeLabel("Volume da música", 25, 304, 180, 24, 10, false, ForeColor));
            musicLevel = MakeTrack(218, 294);
            Controls.Add(musicLevel);

            Controls.Add(MakeLabel("Usuario salvo", 25, 365, 180, 24, 10, true, ForeColor));
            username = new TextBox
            {
                Left = 218,
                Top = 360,
                Width = 307,
                BackColor = Color.FromArgb(23, 28, 37),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(username);

            Controls.Add(MakeLabel("Observacao: o modo tela cheia antigo pode nao funcionar no Windows 10/11.", 25, 405, 520, 30, 9, false, Color.FromArgb(185, 192, 203)));

            Button cancel = MakeDialogButton("CANCELAR", 315, 450, false);
            // Giving the button a DialogResult lets a click close the modal dialog with Cancel
            // without any handler.
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            Button save = MakeDialogButton("SALVAR", 430, 450, true);
            // Save has no DialogResult of its own, so the dialog only closes once SaveSettings has
            // finished every write.
            save.Click += SaveSettings;
            Controls.Add(save);

            AcceptButton = save;
            CancelButton = cancel;

            // This runs last because LoadSettings writes into controls that must already exist.
            LoadSettings();
        }

        private void LoadSettings()
        {
            // A missing key yields the default of 0. An index outside the list falls back to the
            // first entry, so a stored 12 becomes 0.
            int savedResolution = IniFile.ReadInt("Window", "Resolution", 0, configPath);
            if (savedResolution < 0 || savedResolution >= Resolutions.Length)
            {
                savedResolution = 0;
            }

            resolution.SelectedIndex = savedResolution;
            // Any nonzero value counts as on. With no file, window mode starts on and borderless
            // starts off.
            windowMode.Checked = IniFile.ReadInt("Window", "WindowMode", 1, configPath) != 0;
            borderless.Checked = IniFile.ReadInt("Window", "Borderless", 0, configPath) != 0;
            borderless.Enabled = windowMode.Checked;

            soundEnabled.Checked = IniFile.ReadInt("Sound", "EnableSound", 1, configPath) != 0;
            musicEnabled.Checked = IniFile.ReadInt("Sound", "EnableMusic", 1, configPath) != 0;
            // TrackBar.Value throws outside Minimum..Maximum, so stored levels are clamped first:
            // 15 becomes 9 and -3 becomes 0.
            soundLevel.Value = Clamp(IniFile.ReadInt("Sound", "SoundLevel", 4, configPath), 0, 9);
            musicLevel.Value = Clamp(IniFile.ReadInt("Sound", "MusicLevel", 4, configPath), 0, 9);
            username.Text = IniFile.ReadString("User", "Username", string.Empty, configPath);
        }

        private void SaveSettings(object sender, EventArgs e)
        {
            try
            {
                // The writes run one after another, so if one throws, the keys before it are
                // already in the file. SelectedIndex is never -1 here, because LoadSettings always
                // selects an entry in a DropDownList box.
                IniFile.WriteString("Window", "Resolution", resolution.SelectedIndex.ToString(), configPath);
                IniFile.WriteString("Window", "WindowMode", windowMode.Checked ? "1" : "0", configPath);
                IniFile.WriteString("Window", "Borderless", borderless.Checked ? "1" : "0", configPath);
                IniFile.WriteString("Sound", "EnableSound", soundEnabled.Checked ? "1" : "0", configPath);
                IniFile.WriteString("Sound", "SoundLevel", soundLevel.Value.ToString(), configPath);
                IniFile.WriteString("Sound", "EnableMusic", musicEnabled.Checked ? "1" : "0", configPath);
                IniFile.WriteString("Sound", "MusicLevel", musicLevel.Value.ToString(), configPath);
                // Surrounding spaces are removed before storing, so the box shows the trimmed name
                // when it is reloaded.
                IniFile.WriteString("User", "Username", username.Text.Trim(), configPath);

                // This is only reached when every write above succeeded.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception exception)
            {
                // The Windows refusal text from WriteString is appended after a blank line.
                MessageBox.Show(this, "Nao foi possivel salvar o Config.ini.\n\n" + exception.Message, "RenlaVel Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Every label uses Segoe UI. The size is in points and the bold flag picks the style.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y, int width, int height, int size, bool bold, Color color)
        {
            return new Label
            {
                Text = text,
                Left = x,
                Top = y,
                Width = width,
                Height = height,
                ForeColor = color,
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular)
            };
        }

        private static CheckBox MakeCheck(string text, int x, int y)
        {
            return new CheckBox
            {
                Text = text,
                Left = x,
                Top = y,
                Width = 245,
                Height = 28,
                FlatStyle = FlatStyle.Flat
            };
        }

        private static TrackBar MakeTrack(int x, int y)
        {
            return new TrackBar
            {
                Left = x,
                Top = y,
                Width = 307,
                Minimum = 0,
                Maximum = 9,
                TickFrequency = 1
            };
        }

        /// <summary>
        /// The primary style has a gold fill with dark text, and the other style has a dark fill
        /// with gold text. Both share the same gold border, which is set after construction through
        /// FlatAppearance.
        /// </summary>
        internal static Button MakeDialogButton(string text, int x, int y, bool primary)
        {
            Button button = new Button
            {
                Text = text,
                Left = x,
                Top = y,
                Width = 95,
                Height = 35,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Color.FromArgb(218, 153, 30) : Color.FromArgb(25, 30, 39),
                ForeColor = primary ? Color.FromArgb(20, 15, 7) : Color.FromArgb(232, 202, 117),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(205, 155, 48);
            return button;
        }

        /// <summary>
        /// The value is capped at max first, then raised to at least min. For 12 with 0..9, Min
        /// gives 9 and Max keeps 9.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }

    /// <summary>
    /// A thin wrapper over the kernel32 profile functions. Each call names the file by path, and
    /// nothing is cached between calls.
    /// </summary>
    internal static class IniFile
    {
        /// <summary>
        /// CharSet.Unicode binds the wide-character versions, so non-ASCII text such as the
        /// username passes through intact.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder returnedString, int size, string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileInt(string section, string key, int defaultValue, string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);

        public static string ReadString(string section, string key, string defaultValue, string path)
        {
            // The buffer size passed is its capacity, so a longer value is cut to fit, with room
            // kept for the terminating null.
            StringBuilder value = new StringBuilder(2048);
            // The returned length is ignored. When the key is missing, Windows copies defaultValue
            // into the buffer instead.
            GetPrivateProfileString(section, key, defaultValue, value, value.Capacity, path);
            return value.ToString();
        }

        public static int ReadInt(string section, string key, int defaultValue, string path)
        {
            return GetPrivateProfileInt(section, key, defaultValue, path);
        }

        public static void WriteString(string section, string key, string value, string path)
        {
            // A false return is turned into an IOException so that the catch in SaveSettings shows
            // it. The last error code is not read here.
            if (!WritePrivateProfileString(section, key, value, path))
            {
                throw new System.IO.IOException("O Windows recusou a escrita em " + path);
            }
        }
    }
}
