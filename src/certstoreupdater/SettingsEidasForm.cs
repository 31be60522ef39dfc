/*
 * Edits the startup flags and the proxy settings in a modal dialog. The constructor copies the
 * current values from the given UpdaterSettings, reading the proxy fields from the native
 * configuration that p11Settings returns. The OK handler writes the boxes back into that same
 * object, and writing it to storage is left to whoever showed the dialog. The proxy port is
 * checked when its box is validated on losing focus.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;

namespace certstoreupdater
{
    public partial class SettingsEidasForm : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Resources.ResourceManager m_stringResources;
        private ToolTip profileDescriptionToolTip;
        private ErrorProvider errorProvider;
        private GroupBox groupBox2;
        private TextBox proxyPortTextBox;
        private TextBox proxyPwdTextBox;
        private Label proxyPwdLabel;
        private TextBox proxyUserTextBox;
        private Label proxyUserLabel;
        private TextBox proxyHostTextBox;
        private Label proxyUrlLabel;
        private GroupBox groupBox1;
        private Label portLabel;
        private CheckBox openStartCheckBox;
        private CheckBox runStartupCheckBox;
        /// <summary>
        /// Shared with the caller, so changes made on OK are visible to it without copying.
        /// </summary>
        private UpdaterSettings settings;


        public unsafe SettingsEidasForm(UpdaterSettings settings, System.Resources.ResourceManager stringResources)
        {
            this.settings = settings;
            m_stringResources = stringResources;
            InitializeComponent();
            runStartupCheckBox.Checked = settings.cspSettings().getRunOnWindowsStartup();
            openStartCheckBox.Checked = settings.cspSettings().getOpenSessionOnStart();
            pkcs11.certstoreupdater.Pkcs11ConfigEidas* config = settings.p11Settings().config();
            proxyHostTextBox.Text = Native.GetString(&config->proxyHost);
            proxyPortTextBox.Text = Native.GetString(&config->proxyPort);
            proxyUserTextBox.Text = Native.GetString(&config->proxyUser);
            proxyPwdTextBox.Text = Native.GetString(&config->proxyPassword);
            proxyPortTextBox.Validating += new CancelEventHandler(this.proxyPortValidation);
        }

        /*******************
         * ** PROTECTED ***
        ********************/
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            // The container's components, the tooltip and the error provider, are disposed first;
            // base.Dispose runs even if that throws.
            if (disposing)
            {
                try
                {
                    releaseComponents();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        private void releaseComponents()
        {
            if (components != null)
            {
                components.Dispose();
            }
        }

        /// <summary>
        /// okButton has DialogResult OK, so the dialog still closes with OK after this handler. A
        /// setter that throws is only reported, and the values set before it stay applied.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            try
            {
                settings.cspSettings().setRunOnWindowsStartup(this.runStartupCheckBox.Checked);
                settings.cspSettings().setOpenSessionOnStart(this.openStartCheckBox.Checked);
                settings.p11Settings().setProxy(proxyHostTextBox.Text, proxyPortTextBox.Text, proxyUserTextBox.Text, proxyPwdTextBox.Text);
            }
            catch (Exception ex)
            {
                showError(new ErrorContext.Value("error.context.configError"), ex);
            }
        }

        #region validacion proxy

        private void showError(ErrorContext.Value context, System.Exception exception)
        {
            // Uses this dialog's handle as owner, so the error box belongs to the settings window.
            new ErrorDialog(this.Handle, m_stringResources).show(context, exception);
        }

        

        private void proxyPortValidation(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ushort portNumber;
            // The port is required only when a host is set and must parse as an unsigned 16-bit
            // number: '8080' passes, '70000' and 'abc' fail, and an empty port passes while the
            // host is empty.
            if (!String.IsNullOrEmpty(proxyHostTextBox.Text) && !ushort.TryParse(proxyPortTextBox.Text, out portNumber))
            {
                proxyPortTextBox.Select(0, proxyPortTextBox.Text.Length);
                // The text is selected and an error icon is shown, but e.Cancel is left unset, so
                // focus may still move and OK still applies the text.
                errorProvider.SetError(proxyPortTextBox, m_stringResources.GetString("error.message.invalidProxyPort"));
            }
            else
            {
                // An empty message clears the error icon.
                errorProvider.SetError(proxyPortTextBox, "");
            }
        }
        #endregion


        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SettingsEidasForm));
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.profileDescriptionToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.openStartCheckBox = new System.Windows.Forms.CheckBox();
            this.runStartupCheckBox = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.portLabel = new System.Windows.Forms.Label();
            this.proxyPortTextBox = new System.Windows.Forms.TextBox();
            this.proxyPwdTextBox = new System.Windows.Forms.TextBox();
            this.proxyPwdLabel = new System.Windows.Forms.Label();
            this.proxyUserTextBox = new System.Windows.Forms.TextBox();
            this.proxyUserLabel = new System.Windows.Forms.Label();
            this.proxyHostTextBox = new System.Windows.Forms.TextBox();
            this.proxyUrlLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            resources.ApplyResources(this.okButton, "okButton");
            this.okButton.Name = "okButton";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // profileDescriptionToolTip
            // 
            this.profileDescriptionToolTip.AutomaticDelay = 0;
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.openStartCheckBox);
            this.groupBox1.Controls.Add(this.runStartupCheckBox);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // openStartCheckBox
            // 
            resources.ApplyResources(this.openStartCheckBox, "openStartCheckBox");
            this.openStartCheckBox.Name = "openStartCheckBox";
            this.openStartCheckBox.UseVisualStyleBackColor = true;
            // 
            // runStartupCheckBox
            // 
            resources.ApplyResources(this.runStartupCheckBox, "runStartupCheckBox");
            this.runStartupCheckBox.Name = "runStartupCheckBox";
            this.runStartupCheckBox.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.portLabel);
            this.groupBox2.Controls.Add(this.proxyPortTextBox);
            this.groupBox2.Controls.Add(this.proxyPwdTextBox);
            this.groupBox2.Controls.Add(this.proxyPwdLabel);
            this.groupBox2.Controls.Add(this.proxyUserTextBox);
            this.groupBox2.Controls.Add(this.proxyUserLabel);
            this.groupBox2.Controls.Add(this.proxyHostTextBox);
            this.groupBox2.Controls.Add(this.proxyUrlLabel);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // portLabel
            // 
            resources.ApplyResources(this.portLabel, "portLabel");
            this.portLabel.Name = "portLabel";
            // 
            // proxyPortTextBox
            // 
            resources.ApplyResources(this.proxyPortTextBox, "proxyPortTextBox");
            this.proxyPortTextBox.Name = "proxyPortTextBox";
            // 
            // proxyPwdTextBox
            // 
            resources.ApplyResources(this.proxyPwdTextBox, "proxyPwdTextBox");
            this.proxyPwdTextBox.Name = "proxyPwdTextBox";
            // 
            // proxyPwdLabel
            // 
            resources.ApplyResources(this.proxyPwdLabel, "proxyPwdLabel");
            this.proxyPwdLabel.Name = "proxyPwdLabel";
            // 
            // proxyUserTextBox
            // 
            resources.ApplyResources(this.proxyUserTextBox, "proxyUserTextBox");
            this.proxyUserTextBox.Name = "proxyUserTextBox";
            // 
            // proxyUserLabel
            // 
            resources.ApplyResources(this.proxyUserLabel, "proxyUserLabel");
            this.proxyUserLabel.Name = "proxyUserLabel";
            // 
            // proxyHostTextBox
            // 
            resources.ApplyResources(this.proxyHostTextBox, "proxyHostTextBox");
            this.proxyHostTextBox.Name = "proxyHostTextBox";
            // 
            // proxyUrlLabel
            // 
            resources.ApplyResources(this.proxyUrlLabel, "proxyUrlLabel");
            this.proxyUrlLabel.Name = "proxyUrlLabel";
            // 
            // SettingsEidasForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsEidasForm";
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }

}
