/*
 * Specialises the tray form: it hides the configuration menu item, adds no extra menu entries or
 * controls and shows no connected balloon. The constructor calls applicationReady once the base
 * form is built, so the session may open inside the constructor when the settings ask for it.
 */
using System;
using System.Windows.Forms;
using System.Resources;
namespace certstoreupdater
{
    //Clase propia para la interfaz gráfica de Updater de EIDAS
    public class MainEidasForm : MainForm
    {
        private ResourceManager m_stringResources;
        private UpdaterSettings m_updaterSettings;

        public MainEidasForm(ResourceManager stringResources, UpdaterSettings updaterSettings, EidasSessionManager sessionManager)
            : base(stringResources, updaterSettings, sessionManager)
        {
            m_stringResources = stringResources;
            m_updaterSettings = updaterSettings;
            applicationReady();
        }

        protected override void initializeCustomComponent()
        {

        }
        protected override void updateCtxCustomMenuButtons()
        {
            this.configurationToolStripMenuItem.Enabled = false;
            this.configurationToolStripMenuItem.Visible = false;
        }

        protected override void disableCtxCustomMenuButtons()
        {
            this.configurationToolStripMenuItem.Enabled = false;
            this.configurationToolStripMenuItem.Visible = false;
        }

        protected override void updateCustomMenuButtons(ContextMenuStrip contextMenuStrip1)
        {

        }

        /// <summary>
        /// Menus stay disabled while the modal settings dialog is open, and OK saves the settings
        /// to storage. Both paths return false, so the caller never reconnects; after a cancel the
        /// caller refreshes the menus.
        /// </summary>
        protected override bool configure() 
        {
            using (SettingsEidasForm settingsEidasForm = new SettingsEidasForm(m_updaterSettings, m_stringResources))
            {
                disableCtxMenuButtons();
                if (settingsEidasForm.ShowDialog() == DialogResult.OK)
                {
                    m_updaterSettings.save();
                    updateCtxMenuButtons();
                    return false;
                }
                return false;
            }
        }

        protected override String getConnectedNotificationText() 
        {
            // An empty text makes showNotification skip the balloon.
            return "";
        }
    }
}
