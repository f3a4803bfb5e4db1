/*
 * Runs a modal settings dialog for five chat events: contact signs in, signs out or changes
 * status, and message received or sent. Each event has a "show in conversation" flag and an
 * optional WAV sound. The owner builds it with an ICore, calls LoadSettings to fill the controls
 * from the "EventNotifier" settings section, then shows it. OK hands every control back to
 * SaveSetting before closing; Cancel, bound to the Cancel dialog result and the Esc key, writes
 * nothing. Each sound checkbox and its Browse button point at each other through Tag, and five
 * path fields carry the chosen sounds from loading through browsing to saving.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using renvevio.shaim;
using System.Globalization;

namespace EventNotifier
{
    public class ConfigPanel : Form
    {
        /// <summary>
        /// Settings store used by every Load and Save method and for the default sound folder; it
        /// stays null when only the parameterless constructor runs, so LoadSettings and OK need the
        /// ICore constructor.
        /// </summary>
        private readonly ICore shaimCore;

        /// <summary>
        /// Full path of each event's sound, set by a loader only when the stored file exists and
        /// replaced by a Browse pick; it is saved only while the matching sound checkbox is
        /// checked, otherwise an empty string is stored.
        /// </summary>
        private String signInSoundFile;
        private String signOutSoundFile;
        private String statusSoundFile;
        private String msgReceivedSoundFile;
        private String msgSentSoundFile;

        /// <summary>
        /// The Tag pairing must follow InitializeComponent, because the controls exist only then,
        /// and precede LoadSettings, so that checking a sound box during load can find its button.
        /// </summary>
        public ConfigPanel()
        {
            InitializeComponent();
            // The checkbox's Tag is cast to Button in chkPlaySound_CheckedChanged; the button's
            // Tag holds its checkbox the other way round.
            btnBrowseSignIn.Tag = chkSignInSound;
            chkSignInSound.Tag = btnBrowseSignIn;

            btnBrowseSignOut.Tag = chkSignOutSound;
            chkSignOutSound.Tag = btnBrowseSignOut;

            btnBrowseStatusChange.Tag = chkStatusSound;
            chkStatusSound.Tag = btnBrowseStatusChange;

            btnBrowseMessageReceive.Tag = chkMsgReceivedSound;
            chkMsgReceivedSound.Tag = btnBrowseMessageReceive;

            btnBrowseMessageSent.Tag = chkMsgSentSound;
            chkMsgSentSound.Tag = btnBrowseMessageSent;
        }   // ctor()

        /// <summary>
        /// Chains to the parameterless constructor so the controls and Tag pairs are built first,
        /// then keeps the core for loading and saving.
        /// </summary>
        public ConfigPanel(ICore shaimCore) : this()
        {
            this.shaimCore = shaimCore;
        }   // ctor()

        /// <summary>
        /// Neither constructor loads anything, so the owner must call this before showing the
        /// dialog; the five loaders are independent and each touches only its own row.
        /// </summary>
        public void LoadSettings()
        {
            LoadSignInSettings();
            LoadSignOutSettings();
            LoadStatusChangeSettings();
            LoadMessageReceivedSettings();
            LoadMessageSentSettings();
        }   // LoadSettings()

        /// <summary>
        /// Writes all five rows, each as text flag then sound path, before setting OK and closing,
        /// so the owner sees OK only after every setting has gone to the core.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            SaveSignInSetting();
            SaveSignOutSetting();
            SaveStatusSetting();
            SaveMessageReceivedSetting();
            SaveMessageSentSetting();

            this.DialogResult = DialogResult.OK;
            this.Close();
        }   // btnOK_Click()

        /// <summary>
        /// Builds the fallback sound path under the core's folder, for example ShaimDir "D:\app"
        /// with "signin" gives "D:\app\sounds\signin.wav"; ".wav" is appended here, so callers pass
        /// the bare name.
        /// </summary>
        internal static string CreateDefaultSetting(ICore shaimCore, string soundFileName)
        {
            return Path.Combine(Path.Combine(shaimCore.ShaimDir, "sounds"), soundFileName) + ".wav";
        }

        #region LoadSettings() methods

        /// <summary>
        /// The text flag defaults to true when nothing is stored; the sound path defaults to the
        /// file from CreateDefaultSetting.
        /// </summary>
        private void LoadSignInSettings()
        {
            chkSignInText.Checked = shaimCore.LoadSetting("EventNotifier", "SignInText", true);

            var signInSoundDefault = CreateDefaultSetting(shaimCore, "signin");
            var signInSoundSetting = shaimCore.LoadSetting("EventNotifier", "SignInSound", signInSoundDefault);

            // The sound box is checked only if the stored or default path names an existing file,
            // and setting Checked raises chkPlaySound_CheckedChanged, which enables Browse. A
            // saved empty path fails File.Exists, so a sound turned off stays off.
            chkSignInSound.Checked = File.Exists(signInSoundSetting);
            // When the file is missing, the field keeps its previous value (null on first load)
            // and the label keeps its designer text "Play a sound (none)".
            if (chkSignInSound.Checked)
            {
                signInSoundFile = signInSoundSetting;
                chkSignInSound.Text = string.Format(
                    CultureInfo.CurrentUICulture,
                    "Play a sound ({0})",
                    Path.GetFileName(signInSoundSetting));
            }
        }   // LoadSignInSettings()

        /// <summary>
        /// Same pattern as the sign-in row: the text flag defaults to true, and the sound box is
        /// checked only if the stored or default "signout" file exists.
        /// </summary>
        private void LoadSignOutSettings()
        {
            chkSignOutText.Checked = shaimCore.LoadSetting("EventNotifier", "SignOutText", true);
            String signOutSoundDefault = CreateDefaultSetting(shaimCore, "signout");
            String signOutSoundSetting = shaimCore.LoadSetting("EventNotifier", "SignOutSound", signOutSoundDefault);
            chkSignOutSound.Checked = File.Exists(signOutSoundSetting);
            if (chkSignOutSound.Checked)
            {
                signOutSoundFile = signOutSoundSetting;
                chkSignOutSound.Text = string.Format(
                    CultureInfo.CurrentUICulture,
                    "Play a sound ({0})",
                    Path.GetFileName(signOutSoundSetting));
            }
        }   // LoadSignOutSettings()

        /// <summary>
        /// Same pattern for status changes, with keys "StatusChangeText" and "StatusChangeSound"
        /// and default file "status".
        /// </summary>
        private void LoadStatusChangeSettings()
        {
            chkStatusText.Checked = shaimCore.LoadSetting("EventNotifier", "StatusChangeText", true);
            var statusSoundDefault = CreateDefaultSetting(shaimCore, "status");
            var statusSoundSetting = shaimCore.LoadSetting("EventNotifier", "StatusChangeSound", statusSoundDefault);

            chkStatusSound.Checked = File.Exists(statusSoundSetting);
            if (chkStatusSound.Checked)
            {
                statusSoundFile = statusSoundSetting;
                chkStatusSound.Text = string.Format(
                    CultureInfo.CurrentUICulture,
                    "Play a sound ({0})",
                    Path.GetFileName(statusSoundSetting));
            }
        }   // LoadStatusChangeSettings()

        /// <summary>
        /// Loads only the sound for received messages; this row's text checkbox is disabled in the
        /// designer and is not read from settings here, though SaveMessageReceivedSetting still
        /// writes its state.
        /// </summary>
        private void LoadMessageReceivedSettings()
        {
            var msgReceivedSoundDefault = CreateDefaultSetting(shaimCore, "receive");
            var msgReceivedSoundSetting = shaimCore.LoadSetting("EventNotifier", "MessageReceivedSound", msgReceivedSoundDefault);

            chkMsgReceivedSound.Checked = File.Exists(msgReceivedSoundSetting);
            if (chkMsgReceivedSound.Checked)
            {
                msgReceivedSoundFile = msgReceivedSoundSetting;
                chkMsgReceivedSound.Text = string.Format(
                    CultureInfo.CurrentUICulture,
                    "Play a sound ({0})",
                    Path.GetFileName(msgReceivedSoundSetting));
            }
        }   // LoadMessageReceivedSettings()

        /// <summary>
        /// Same as the received-message loader with key "MessageSentSound" and default file "send";
        /// the sent-message text checkbox is likewise not loaded.
        /// </summary>
        private void LoadMessageSentSettings()
        {
            var msgSentSoundDefault = CreateDefaultSetting(shaimCore, "send");
            var msgSentSoundSetting = shaimCore.LoadSetting("EventNotifier", "MessageSentSound", msgSentSoundDefault);

            chkMsgSentSound.Checked = File.Exists(msgSentSoundSetting);
            if (chkMsgSentSound.Checked)
            {
                msgSentSoundFile = msgSentSoundSetting;
                chkMsgSentSound.Text = string.Format(
                    CultureInfo.CurrentUICulture,
                    "Play a sound ({0})",
                    Path.GetFileName(msgSentSoundSetting));
            }
        }   // LoadMessageSentSettings()

        #endregion LoadSettings() methods

        #region PlaySound Checkbox methods

        /// <summary>
        /// Shared by all five sound checkboxes; the Tag set in the constructor maps each to its
        /// Browse button, so unchecking disables browsing while the path field is kept for a later
        /// re-check.
        /// </summary>
        private void chkPlaySound_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox chk = sender as CheckBox;
            if (null != chk)
            {
                (chk.Tag as Button).Enabled = chk.Checked;
            }
        }   // chkPlaySound_CheckedChanged()

        #region Browse for sound buttons

        /// <summary>
        /// Stores the picker's result and refreshes the label with the file name only; on cancel
        /// the old path comes back, so the label is rewritten unchanged.
        /// </summary>
        private void btnBrowseSignIn_Click(object sender, EventArgs e)
        {
            signInSoundFile = BrowseForSoundFile(signInSoundFile);
            chkSignInSound.Text = string.Format(
                CultureInfo.CurrentUICulture,
                "Play a sound ({0})",
                Path.GetFileName(signInSoundFile));
        }   // btnBrowseSignIn()

        private void btnBrowseSignOut_Click(object sender, EventArgs e)
        {
            signOutSoundFile = BrowseForSoundFile(signOutSoundFile);
            chkSignOutSound.Text = string.Format(
                CultureInfo.CurrentUICulture,
                "Play a sound ({0})",
                Path.GetFileName(signOutSoundFile));
        }   // btnBrowseSignOut()

        private void btnBrowseStatusChange_Click(object sender, EventArgs e)
        {
            statusSoundFile = BrowseForSoundFile(statusSoundFile);
            chkStatusSound.Text = string.Format(
                CultureInfo.CurrentUICulture,
                "Play a sound ({0})",
                Path.GetFileName(statusSoundFile));
        }   // btnBrowseStatusChange()

        private void btnBrowseMessageReceive_Click(object sender, EventArgs e)
        {
            msgReceivedSoundFile = BrowseForSoundFile(msgReceivedSoundFile);
            chkMsgReceivedSound.Text = string.Format(
                CultureInfo.CurrentUICulture,
                "Play a sound ({0})",
                Path.GetFileName(msgReceivedSoundFile));
        }   // btnBrowseMessageReceive()

        /// <summary>
        /// Same as the other Browse handlers, for the sent-message row.
        /// </summary>
        private void btnBrowseMessageSent_Click(object sender, EventArgs e)
        {
            msgSentSoundFile = BrowseForSoundFile(msgSentSoundFile);
            chkMsgSentSound.Text = string.Format(
                CultureInfo.CurrentUICulture,
                "Play a sound ({0})",
                Path.GetFileName(msgSentSoundFile));
        }   // btnBrowseMessageSent()

        /// <summary>
        /// Opens a modal WAV picker seeded from the current path and returns the picked file, or
        /// originalFile unchanged if the dialog is not confirmed; the using block disposes the
        /// dialog on both paths.
        /// </summary>
        private string BrowseForSoundFile(string originalFile)
        {
            using (OpenFileDialog openSound = new OpenFileDialog())
            {
                openSound.AutoUpgradeEnabled = true;
                // The dialog itself refuses a name that does not exist, so a confirmed result
                // names an existing file.
                openSound.CheckFileExists = true;
                openSound.DefaultExt = ".wav";
                // Splitting the path opens the picker in the old file's folder with its name
                // preselected; for example "D:\snd\ping.wav" gives folder "D:\snd" and name
                // "ping.wav".
                openSound.FileName = Path.GetFileName(originalFile);
                openSound.Filter = "WAV files (*.wav)|*.wav";
                openSound.FilterIndex = 0;
                openSound.InitialDirectory = Path.GetDirectoryName(originalFile);
                openSound.Multiselect = false;
                openSound.Title = "Browse for sound";
                // Passing this as owner keeps the picker in front of the settings form.
                if (openSound.ShowDialog(this) != DialogResult.OK)
                    return originalFile;

                return openSound.FileName;
            }
        }

        #endregion Browse for sound buttons

        #endregion PlaySound Checkbox methods

        #region SaveSettings() methods

        /// <summary>
        /// Each saver writes the text flag as a bool and the sound as a path; an unchecked sound
        /// box saves an empty string, which the loader then treats as no sound because no such file
        /// exists.
        /// </summary>
        private void SaveSignInSetting()
        {
            this.shaimCore.SaveSetting("EventNotifier", "SignInText", this.chkSignInText.Checked);
            this.shaimCore.SaveSetting("EventNotifier", "SignInSound", this.chkSignInSound.Checked ? signInSoundFile : "");
        }   // SaveSignInSetting()

        private void SaveSignOutSetting()
        {
            this.shaimCore.SaveSetting("EventNotifier", "SignOutText", this.chkSignOutText.Checked);
            this.shaimCore.SaveSetting("EventNotifier", "SignOutSound", this.chkSignOutSound.Checked ? signOutSoundFile : "");
        }   // SaveSignOutSetting()

        private void SaveStatusSetting()
        {
            this.shaimCore.SaveSetting("EventNotifier", "StatusChangeText", this.chkStatusText.Checked);
            this.shaimCore.SaveSetting("EventNotifier", "StatusChangeSound", this.chkStatusSound.Checked ? statusSoundFile : "");
        }   // SaveStatusSetting()

        private void SaveMessageReceivedSetting()
        {
            // The text flag is written from the disabled checkbox, which nothing in this form
            // sets, so it is stored in its default unchecked state.
            this.shaimCore.SaveSetting("EventNotifier", "MessageReceivedText", this.chkMsgReceivedText.Checked);
            this.shaimCore.SaveSetting("EventNotifier", "MessageReceivedSound", this.chkMsgReceivedSound.Checked ? msgReceivedSoundFile : "");
        }   // SaveMessageReceivedSetting()

        private void SaveMessageSentSetting()
        {
            this.shaimCore.SaveSetting("EventNotifier", "MessageSentText", this.chkMsgSentText.Checked);
            this.shaimCore.SaveSetting("EventNotifier", "MessageSentSound", this.chkMsgSentSound.Checked ? msgSentSoundFile : "");
        }   // SaveMessageSentSetting

        #endregion SaveSettings() methods

        /// <summary>
        /// Container for designer components, released in Dispose only when it is non-null.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Managed components are released only on explicit disposal (disposing true);
            // base.Dispose then disposes the form and its child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.btnBrowseMessageSent = new System.Windows.Forms.Button();
            this.btnBrowseMessageReceive = new System.Windows.Forms.Button();
            this.btnBrowseStatusChange = new System.Windows.Forms.Button();
            this.btnBrowseSignOut = new System.Windows.Forms.Button();
            this.chkMsgSentSound = new System.Windows.Forms.CheckBox();
            this.chkMsgReceivedSound = new System.Windows.Forms.CheckBox();
            this.chkStatusSound = new System.Windows.Forms.CheckBox();
            this.chkSignOutSound = new System.Windows.Forms.CheckBox();
            this.chkMsgReceivedText = new System.Windows.Forms.CheckBox();
            this.chkStatusText = new System.Windows.Forms.CheckBox();
            this.chkSignOutText = new System.Windows.Forms.CheckBox();
            this.lblEvent1 = new System.Windows.Forms.Label();
            this.lblEvent2 = new System.Windows.Forms.Label();
            this.lblEvent4 = new System.Windows.Forms.Label();
            this.lblEvent5 = new System.Windows.Forms.Label();
            this.lblEvent3 = new System.Windows.Forms.Label();
            this.chkSignInText = new System.Windows.Forms.CheckBox();
            this.chkMsgSentText = new System.Windows.Forms.CheckBox();
            this.chkSignInSound = new System.Windows.Forms.CheckBox();
            this.btnBrowseSignIn = new System.Windows.Forms.Button();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(635, 237);
            this.tabControl1.TabIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.tableLayoutPanel1);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(627, 211);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Events";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 4;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.btnBrowseMessageSent, 3, 4);
            this.tableLayoutPanel1.Controls.Add(this.btnBrowseMessageReceive, 3, 3);
            this.tableLayoutPanel1.Controls.Add(this.btnBrowseStatusChange, 3, 2);
            this.tableLayoutPanel1.Controls.Add(this.btnBrowseSignOut, 3, 1);
            this.tableLayoutPanel1.Controls.Add(this.chkMsgSentSound, 2, 4);
            this.tableLayoutPanel1.Controls.Add(this.chkMsgReceivedSound, 2, 3);
            this.tableLayoutPanel1.Controls.Add(this.chkStatusSound, 2, 2);
            this.tableLayoutPanel1.Controls.Add(this.chkSignOutSound, 2, 1);
            this.tableLayoutPanel1.Controls.Add(this.chkMsgReceivedText, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.chkStatusText, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.chkSignOutText, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.lblEvent1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.lblEvent2, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.lblEvent4, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.lblEvent5, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.lblEvent3, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.chkSignInText, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.chkMsgSentText, 1, 4);
            this.tableLayoutPanel1.Controls.Add(this.chkSignInSound, 2, 0);
            this.tableLayoutPanel1.Controls.Add(this.btnBrowseSignIn, 3, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(3, 3);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 6;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(621, 205);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // btnBrowseMessageSent
            // 
            this.btnBrowseMessageSent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnBrowseMessageSent.Enabled = false;
            this.btnBrowseMessageSent.Location = new System.Drawing.Point(440, 135);
            this.btnBrowseMessageSent.Name = "btnBrowseMessageSent";
            this.btnBrowseMessageSent.Size = new System.Drawing.Size(178, 27);
            this.btnBrowseMessageSent.TabIndex = 25;
            this.btnBrowseMessageSent.Text = "Browse...";
            this.btnBrowseMessageSent.UseVisualStyleBackColor = true;
            this.btnBrowseMessageSent.Click += new System.EventHandler(this.btnBrowseMessageSent_Click);
            // 
            // btnBrowseMessageReceive
            // 
            this.btnBrowseMessageReceive.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnBrowseMessageReceive.Enabled = false;
            this.btnBrowseMessageReceive.Location = new System.Drawing.Point(440, 102);
            this.btnBrowseMessageReceive.Name = "btnBrowseMessageReceive";
            this.btnBrowseMessageReceive.Size = new System.Drawing.Size(178, 27);
            this.btnBrowseMessageReceive.TabIndex = 24;
            this.btnBrowseMessageReceive.Text = "Browse...";
            this.btnBrowseMessageReceive.UseVisualStyleBackColor = true;
            this.btnBrowseMessageReceive.Click += new System.EventHandler(this.btnBrowseMessageReceive_Click);
            // 
            // btnBrowseStatusChange
            // 
            this.btnBrowseStatusChange.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnBrowseStatusChange.Enabled = false;
            this.btnBrowseStatusChange.Location = new System.Drawing.Point(440, 69);
            this.btnBrowseStatusChange.Name = "btnBrowseStatusChange";
            this.btnBrowseStatusChange.Size = new System.Drawing.Size(178, 27);
            this.btnBrowseStatusChange.TabIndex = 23;
            this.btnBrowseStatusChange.Text = "Browse...";
            this.btnBrowseStatusChange.UseVisualStyleBackColor = true;
            this.btnBrowseStatusChange.Click += new System.EventHandler(this.btnBrowseStatusChange_Click);
            // 
            // btnBrowseSignOut
            // 
            this.btnBrowseSignOut.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnBrowseSignOut.Enabled = false;
            this.btnBrowseSignOut.Location = new System.Drawing.Point(440, 36);
            this.btnBrowseSignOut.Name = "btnBrowseSignOut";
            this.btnBrowseSignOut.Size = new System.Drawing.Size(178, 27);
            this.btnBrowseSignOut.TabIndex = 22;
            this.btnBrowseSignOut.Text = "Browse...";
            this.btnBrowseSignOut.UseVisualStyleBackColor = true;
            this.btnBrowseSignOut.Click += new System.EventHandler(this.btnBrowseSignOut_Click);
            // 
            // chkMsgSentSound
            // 
            this.chkMsgSentSound.AutoSize = true;
            this.chkMsgSentSound.Location = new System.Drawing.Point(304, 135);
            this.chkMsgSentSound.Name = "chkMsgSentSound";
            this.chkMsgSentSound.Padding = new System.Windows.Forms.Padding(5);
            this.chkMsgSentSound.Size = new System.Drawing.Size(130, 27);
            this.chkMsgSentSound.TabIndex = 20;
            this.chkMsgSentSound.Text = "Play a sound (none)";
            this.chkMsgSentSound.UseVisualStyleBackColor = true;
            this.chkMsgSentSound.CheckedChanged += new System.EventHandler(this.chkPlaySound_CheckedChanged);
            // 
            // chkMsgReceivedSound
            // 
            this.chkMsgReceivedSound.AutoSize = true;
            this.chkMsgReceivedSound.Location = new System.Drawing.Point(304, 102);
            this.chkMsgReceivedSound.Name = "chkMsgReceivedSound";
            this.chkMsgReceivedSound.Padding = new System.Windows.Forms.Padding(5);
            this.chkMsgReceivedSound.Size = new System.Drawing.Size(130, 27);
            this.chkMsgReceivedSound.TabIndex = 19;
            this.chkMsgReceivedSound.Text = "Play a sound (none)";
            this.chkMsgReceivedSound.UseVisualStyleBackColor = true;
            this.chkMsgReceivedSound.CheckedChanged += new System.EventHandler(this.chkPlaySound_CheckedChanged);
            // 
            // chkStatusSound
            // 
            this.chkStatusSound.AutoSize = true;
            this.chkStatusSound.Location = new System.Drawing.Point(304, 69);
            this.chkStatusSound.Name = "chkStatusSound";
            this.chkStatusSound.Padding = new System.Windows.Forms.Padding(5);
            this.chkStatusSound.Size = new System.Drawing.Size(130, 27);
            this.chkStatusSound.TabIndex = 18;
            this.chkStatusSound.Text = "Play a sound (none)";
            this.chkStatusSound.UseVisualStyleBackColor = true;
            this.chkStatusSound.CheckedChanged += new System.EventHandler(this.chkPlaySound_CheckedChanged);
            // 
            // chkSignOutSound
            // 
            this.chkSignOutSound.AutoSize = true;
            this.chkSignOutSound.Location = new System.Drawing.Point(304, 36);
            this.chkSignOutSound.Name = "chkSignOutSound";
            this.chkSignOutSound.Padding = new System.Windows.Forms.Padding(5);
            this.chkSignOutSound.Size = new System.Drawing.Size(130, 27);
            this.chkSignOutSound.TabIndex = 17;
            this.chkSignOutSound.Text = "Play a sound (none)";
            this.chkSignOutSound.UseVisualStyleBackColor = true;
            this.chkSignOutSound.CheckedChanged += new System.EventHandler(this.chkPlaySound_CheckedChanged);
            // 
            // chkMsgReceivedText
            // 
            this.chkMsgReceivedText.AutoSize = true;
            this.chkMsgReceivedText.Enabled = false;
            this.chkMsgReceivedText.Location = new System.Drawing.Point(160, 102);
            this.chkMsgReceivedText.Name = "chkMsgReceivedText";
            this.chkMsgReceivedText.Padding = new System.Windows.Forms.Padding(5);
            this.chkMsgReceivedText.Size = new System.Drawing.Size(138, 27);
            this.chkMsgReceivedText.TabIndex = 14;
            this.chkMsgReceivedText.Text = "Show in conversation";
            this.chkMsgReceivedText.UseVisualStyleBackColor = true;
            // 
            // chkStatusText
            // 
            this.chkStatusText.AutoSize = true;
            this.chkStatusText.Location = new System.Drawing.Point(160, 69);
            this.chkStatusText.Name = "chkStatusText";
            this.chkStatusText.Padding = new System.Windows.Forms.Padding(5);
            this.chkStatusText.Size = new System.Drawing.Size(138, 27);
            this.chkStatusText.TabIndex = 13;
            this.chkStatusText.Text = "Show in conversation";
            this.chkStatusText.UseVisualStyleBackColor = true;
            // 
            // chkSignOutText
            // 
            this.chkSignOutText.AutoSize = true;
            this.chkSignOutText.Location = new System.Drawing.Point(160, 36);
            this.chkSignOutText.Name = "chkSignOutText";
            this.chkSignOutText.Padding = new System.Windows.Forms.Padding(5);
            this.chkSignOutText.Size = new System.Drawing.Size(138, 27);
            this.chkSignOutText.TabIndex = 12;
            this.chkSignOutText.Text = "Show in conversation";
            this.chkSignOutText.UseVisualStyleBackColor = true;
            // 
            // lblEvent1
            // 
            this.lblEvent1.AutoSize = true;
            this.lblEvent1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblEvent1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblEvent1.Location = new System.Drawing.Point(3, 0);
            this.lblEvent1.Name = "lblEvent1";
            this.lblEvent1.Padding = new System.Windows.Forms.Padding(5);
            this.lblEvent1.Size = new System.Drawing.Size(151, 33);
            this.lblEvent1.TabIndex = 0;
            this.lblEvent1.Text = "Contact signs in";
            this.lblEvent1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblEvent2
            // 
            this.lblEvent2.AutoSize = true;
            this.lblEvent2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblEvent2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblEvent2.Location = new System.Drawing.Point(3, 33);
            this.lblEvent2.Name = "lblEvent2";
            this.lblEvent2.Padding = new System.Windows.Forms.Padding(5);
            this.lblEvent2.Size = new System.Drawing.Size(151, 33);
            this.lblEvent2.TabIndex = 1;
            this.lblEvent2.Text = "Contact signs out";
            this.lblEvent2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblEvent4
            // 
            this.lblEvent4.AutoSize = true;
            this.lblEvent4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblEvent4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblEvent4.Location = new System.Drawing.Point(3, 99);
            this.lblEvent4.Name = "lblEvent4";
            this.lblEvent4.Padding = new System.Windows.Forms.Padding(5);
            this.lblEvent4.Size = new System.Drawing.Size(151, 33);
            this.lblEvent4.TabIndex = 2;
            this.lblEvent4.Text = "Message received";
            this.lblEvent4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblEvent5
            // 
            this.lblEvent5.AutoSize = true;
            this.lblEvent5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblEvent5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblEvent5.Location = new System.Drawing.Point(3, 132);
            this.lblEvent5.Name = "lblEvent5";
            this.lblEvent5.Padding = new System.Windows.Forms.Padding(5);
            this.lblEvent5.Size = new System.Drawing.Size(151, 33);
            this.lblEvent5.TabIndex = 3;
            this.lblEvent5.Text = "Message sent";
            this.lblEvent5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblEvent3
            // 
            this.lblEvent3.AutoSize = true;
            this.lblEvent3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblEvent3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblEvent3.Location = new System.Drawing.Point(3, 66);
            this.lblEvent3.Name = "lblEvent3";
            this.lblEvent3.Padding = new System.Windows.Forms.Padding(5);
            this.lblEvent3.Size = new System.Drawing.Size(151, 33);
            this.lblEvent3.TabIndex = 4;
            this.lblEvent3.Text = "Contact status changes";
            this.lblEvent3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // chkSignInText
            // 
            this.chkSignInText.AutoSize = true;
            this.chkSignInText.Location = new System.Drawing.Point(160, 3);
            this.chkSignInText.Name = "chkSignInText";
            this.chkSignInText.Padding = new System.Windows.Forms.Padding(5);
            this.chkSignInText.Size = new System.Drawing.Size(138, 27);
            this.chkSignInText.TabIndex = 10;
            this.chkSignInText.Text = "Show in conversation";
            this.chkSignInText.UseVisualStyleBackColor = true;
            // 
            // chkMsgSentText
            // 
            this.chkMsgSentText.AutoSize = true;
            this.chkMsgSentText.Enabled = false;
            this.chkMsgSentText.Location = new System.Drawing.Point(160, 135);
            this.chkMsgSentText.Name = "chkMsgSentText";
            this.chkMsgSentText.Padding = new System.Windows.Forms.Padding(5);
            this.chkMsgSentText.Size = new System.Drawing.Size(138, 27);
            this.chkMsgSentText.TabIndex = 15;
            this.chkMsgSentText.Text = "Show in conversation";
            this.chkMsgSentText.UseVisualStyleBackColor = true;
            // 
            // chkSignInSound
            // 
            this.chkSignInSound.AutoSize = true;
            this.chkSignInSound.Location = new System.Drawing.Point(304, 3);
            this.chkSignInSound.Name = "chkSignInSound";
            this.chkSignInSound.Padding = new System.Windows.Forms.Padding(5);
            this.chkSignInSound.Size = new System.Drawing.Size(130, 27);
            this.chkSignInSound.TabIndex = 16;
            this.chkSignInSound.Text = "Play a sound (none)";
            this.chkSignInSound.UseVisualStyleBackColor = true;
            this.chkSignInSound.CheckedChanged += new System.EventHandler(this.chkPlaySound_CheckedChanged);
            // 
            // btnBrowseSignIn
            // 
            this.btnBrowseSignIn.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnBrowseSignIn.Enabled = false;
            this.btnBrowseSignIn.Location = new System.Drawing.Point(440, 3);
            this.btnBrowseSignIn.Name = "btnBrowseSignIn";
            this.btnBrowseSignIn.Size = new System.Drawing.Size(178, 27);
            this.btnBrowseSignIn.TabIndex = 21;
            this.btnBrowseSignIn.Text = "Browse...";
            this.btnBrowseSignIn.UseVisualStyleBackColor = true;
            this.btnBrowseSignIn.Click += new System.EventHandler(this.btnBrowseSignIn_Click);
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.btnCancel);
            this.flowLayoutPanel1.Controls.Add(this.btnOK);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 195);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(635, 42);
            this.flowLayoutPanel1.TabIndex = 1;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(557, 3);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "C&ancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(476, 3);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // ConfigPanel
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(635, 237);
            this.Controls.Add(this.flowLayoutPanel1);
            this.Controls.Add(this.tabControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigPanel";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Event Notifier";
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion Windows Form Designer generated code

        /// <summary>
        /// Designer controls sit in a four-column grid: column 0 event label, 1 text checkbox, 2
        /// sound checkbox, 3 Browse button. Rows 0 to 4 are sign in, sign out, status change,
        /// message received and message sent.
        /// </summary>
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TableLayoutPanel tableLayoutPanel1;
        private Label lblEvent1;
        private Label lblEvent2;
        private Label lblEvent3;
        private Label lblEvent5;
        private Label lblEvent4;
        private CheckBox chkMsgReceivedText;
        private CheckBox chkStatusText;
        private CheckBox chkSignOutText;
        private CheckBox chkSignInText;
        private CheckBox chkMsgSentText;
        private CheckBox chkSignInSound;
        private FlowLayoutPanel flowLayoutPanel1;
        private CheckBox chkMsgSentSound;
        private CheckBox chkMsgReceivedSound;
        private CheckBox chkStatusSound;
        private CheckBox chkSignOutSound;
        private Button btnBrowseSignIn;
        private Button btnBrowseStatusChange;
        private Button btnBrowseSignOut;
        private Button btnBrowseMessageSent;
        private Button btnBrowseMessageReceive;
        private Button btnCancel;
        private Button btnOK;
    }   // class ConfigPanel
}   // namespace EventNotifier
