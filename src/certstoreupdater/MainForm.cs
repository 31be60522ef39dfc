/*
 * Runs the tray-resident window that opens and closes a certificate session and lists that
 * session's certificates. The constructor wraps the given session manager, builds the UpdaterApp
 * and a native agent helper around it, and registers itself as the AuthListener; a subclass then
 * calls applicationReady. Authentication callbacks are marshalled onto the UI thread before they
 * change state. Every visible state change goes through changeApplicationState, and
 * updateCtxMenuButtons keeps the menu in step with the session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;
using System.Runtime.ExceptionServices;
using System.Reflection;

namespace certstoreupdater
{
    public abstract partial class MainForm : Form, AuthListener
    {
        private NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem showMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitMenuItem;
        private System.ComponentModel.IContainer components;
        private Button okButton;
        private ToolStripMenuItem openSessionToolStripMenuItem;        
        private ToolStripMenuItem closeSessionToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripSeparator toolStripSeparator3;
        protected ToolStripMenuItem configurationToolStripMenuItem;
        private Icon closedSessionIcon;
        private ToolStripMenuItem acercaDeToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ListView certListView;
        private ColumnHeader subjectColumnHeader;
        private ColumnHeader expirationColumnHeader;


        /// <summary>
        /// Locks the whole tray menu, subclass items included through the hook, while a modal step
        /// or a session open is running; updateCtxMenuButtons undoes it.
        /// </summary>
        protected void disableCtxMenuButtons()
        {
            showMenuItem.Enabled = false;
            openSessionToolStripMenuItem.Enabled = false;
            closeSessionToolStripMenuItem.Enabled = false;
            configurationToolStripMenuItem.Enabled = false;
            acercaDeToolStripMenuItem.Enabled = false;
            exitMenuItem.Enabled = false;
            disableCtxCustomMenuButtons();
        }

        /// <summary>
        /// Show and Close session are enabled only with an open session and Open session only
        /// without one; the other items are enabled here, and the subclass hook may then override
        /// its own.
        /// </summary>
        protected void updateCtxMenuButtons()
        {
            showMenuItem.Enabled = updaterApp.isSessionOpen();
            openSessionToolStripMenuItem.Enabled = !updaterApp.isSessionOpen();
            closeSessionToolStripMenuItem.Enabled = updaterApp.isSessionOpen();
            configurationToolStripMenuItem.Enabled = true;
            acercaDeToolStripMenuItem.Enabled = true;
            exitMenuItem.Enabled = true;
            updateCtxCustomMenuButtons();
        }

        /// <summary>
        /// Init, Disconnected and Expired all show the closed-session icon. The enum name also
        /// builds the tooltip resource key, so renaming a value needs a matching string.
        /// </summary>
        protected enum AppState
        {
            Init, Disconnected, Connecting, Connected, Expired
        }

        private delegate void ReopenAppSessionDelegate();

        /// <summary>
        /// initializeCustomComponent and updateCustomMenuButtons are called from
        /// InitializeComponent inside this base constructor, so a subclass override runs before its
        /// own constructor body has assigned its fields.
        /// </summary>
        protected abstract void initializeCustomComponent();
        protected abstract void updateCtxCustomMenuButtons();
        protected abstract void disableCtxCustomMenuButtons();
        protected abstract void updateCustomMenuButtons(System.Windows.Forms.ContextMenuStrip contextMenuStrip1);
        protected abstract String getConnectedNotificationText();
        protected abstract bool configure();

        /// <summary>
        /// Owns the native helper created at the end of the constructor; Dispose releases it last.
        /// </summary>
        private readonly AgentHandle m_agentHelper;

        protected UpdaterApp updaterApp;
        protected InstallSettings m_installSettings;
        protected CspSettings m_cspSettings;
        protected ResourceManager stringResources;
        protected SessionManager m_sessionManager;
        protected ComponentResourceManager mainFormResources;
        protected Icon openedSessionIcon;
        protected Icon connectingTrustedX;
        /// <summary>
        /// Re-entry guard for openAppSession: 1 while an open is in progress, otherwise 0.
        /// </summary>
        protected Byte m_isAppOpenProcess;
        private bool m_firstShow;

        /// <summary>
        /// Builds the session manager, the application and the agent around the given session
        /// manager, then the window, the tray icon and its state icons.
        /// </summary>
        protected MainForm(ResourceManager stringResources, UpdaterSettings updaterSettings, AbstractSessionManager sessionManager)
        {
            this.stringResources = stringResources;
            m_installSettings = updaterSettings.installSettings();
            m_cspSettings = updaterSettings.cspSettings();
            m_sessionManager = new SessionManager(sessionManager, stringResources);
            updaterApp = new UpdaterApp(m_installSettings, m_cspSettings, m_sessionManager, stringResources);
            m_agentHelper = new AgentHandle();
            m_isAppOpenProcess = 0;
            m_firstShow = true;
            InitializeComponent();
            // Mono's NotifyIcon(IContainer) leaves the container empty; without this the tray icon
            // is never disposed and its finalizer hangs the exit. Adding it again is a no-op.
            components.Add(notifyIcon1);
            mainFormResources = new ComponentResourceManager(typeof(MainForm));
            closedSessionIcon = (Icon)mainFormResources.GetObject("closedSessionIcon");
            openedSessionIcon = (Icon)mainFormResources.GetObject("openedSessionIcon");
            connectingTrustedX = (Icon)mainFormResources.GetObject("connectingIcon");
            // The image list order matches CertVisualStatus, so casting a status gives its image;
            // for example, Root is 2 and shows caRoot.
            initStatusIconsForCertListView(certListView);
            m_sessionManager.setAuthListener(this);
            unsafe
            {
                m_agentHelper.Reset(Native.CreateAgentHelper(m_sessionManager));
            }
        }

        /// <summary>
        /// Opens the session and fills the window's list; a failure is shown and leaves the tray
        /// Disconnected.
        /// </summary>
        protected void openAppSession()
        {
            // A call that arrives while an open is still running, including one handled during the
            // modal error dialog below, returns at once without touching the menus.
            if (m_isAppOpenProcess != 0)
            {
                return;
            }
            m_isAppOpenProcess = 1;
            try
            {
                // Menus are locked before the open so no second action can start; the finally
                // block re-enables them from the resulting session state.
                disableCtxMenuButtons();
                updaterApp.openSession();
                // If reading the certificates throws, the catch still reports the open as failed
                // and Connected is never shown.
                refreshCertListView(certListView, updaterApp);
                changeApplicationState(AppState.Connected, true);
            }
            catch (Exception ex)
            {
                // The state is reset before the dialog, so the tray already shows Disconnected
                // while the error is on screen; notify has no effect outside Connected.
                changeApplicationState(AppState.Disconnected, false);
                showError(ErrorContext.OpenSession(), ex);
            }
            finally
            {
                m_isAppOpenProcess = 0;
                updateCtxMenuButtons();
            }
        }

        /// <summary>
        /// Closes whatever is open; with nothing open it only shows the Disconnected state.
        /// </summary>
        protected void closeAppSession()
        {
            try
            {
                if (updaterApp.isSessionOpen() || m_sessionManager.isSessionOpen())
                {
                    updaterApp.closeSession();
                }
            }
            catch (Exception ex)
            {
                showError(ErrorContext.CloseSession(), ex);
            }
            // The list and state are reset even if closing threw. Menus are not updated here, so
            // callers that need it call updateCtxMenuButtons afterwards.
            certListView.Items.Clear();
            changeApplicationState(AppState.Disconnected, false);
        }

        /// <summary>
        /// Shows the state in the tray icon and its tooltip; Connected also shows the balloon when
        /// notify is set.
        /// </summary>
        protected void changeApplicationState(AppState state, bool notify)
        {
            Icon icon = closedSessionIcon;
            if (state == AppState.Connected)
            {
                icon = openedSessionIcon;
            }
            else if (state == AppState.Connecting)
            {
                icon = connectingTrustedX;
            }
            notifyIcon1.Icon = icon;
            // A missing user name shows as a dash. For example, state Expired reads the
            // tooltip.state.Expired string.
            string user = m_sessionManager.userName() ?? "-";
            notifyIcon1.Text = tipResizeSize(stringResources.GetString("tooltip.user"), user, stringResources.GetString("tooltip.state." + state));
            // Making the icon visible here is what first puts it in the tray, through the Init
            // state from applicationReady.
            notifyIcon1.Visible = true;
            if (state == AppState.Connected && notify)
            {
                showNotification(getConnectedNotificationText());
            }
        }

        /// <summary>
        /// MultiSelect is off, so at most one item is handled. The thumbprint kept in Tag is copied
        /// into a native buffer for the lookup, and the buffer is freed even if showing the
        /// certificate throws.
        /// </summary>
        private unsafe void certListView_ItemActivate(object sender, EventArgs e)
        {
            foreach (ListViewItem item in certListView.SelectedItems)
            {
                NativeBuffer keyId = default(NativeBuffer);
                Native.SetBuffer(&keyId, (string)item.Tag);
                try
                {
                    processSelectedCert(&keyId, updaterApp);
                }
                finally
                {
                    Native.FreeBuffer(&keyId);
                }
            }
        }

        /// <summary>
        /// Adds a row per certificate: subject, expiration, the image of its kind, and its
        /// thumbprint in Tag.
        /// </summary>
        private unsafe void refreshCertListView(ListView listView, std.CertList* certs, CertVisualStatus status)
        {
            // Rows are only appended; the UpdaterApp overload clears the list first.
            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 cert in Native.Certs(certs))
            {
                ListViewItem item = new ListViewItem(cert.Subject, (int)status);
                item.SubItems.Add(cert.NotAfter.ToShortDateString());
                item.Tag = cert.Thumbprint;
                listView.Items.Add(item);
            }
        }

        /// <summary>
        /// Shows the certificate whose thumbprint is keyId; false when the list has none.
        /// </summary>
        private unsafe bool processSelectedCert(NativeBuffer* keyId, std.CertList* certs)
        {
            // The comparison is exact on the string, so keyId must carry the thumbprint in the
            // same form that X509Certificate2.Thumbprint gives.
            string thumbprint = MarshalString.convert(keyId);
            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 cert in Native.Certs(certs))
            {
                if (cert.Thumbprint == thumbprint)
                {
                    System.Security.Cryptography.X509Certificates.X509Certificate2UI.DisplayCertificate(cert, Handle);
                    return true;
                }
            }
            return false;
        }

        /*******************
         * ** PROTECTED ***
        ********************/
        
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            // The session close and the component disposal, which includes the tray icon, run
            // first, then the base form, then the native agent. Each later step sits in a finally
            // so it still runs when an earlier one throws.
            if (disposing)
            {
                try
                {
                    releaseResources();
                }
                finally
                {
                    try
                    {
                        base.Dispose(true);
                    }
                    finally
                    {
                        this.m_agentHelper.Dispose();
                    }
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        /// <summary>
        /// MainEidasForm calls this at the end of its constructor, once the form is fully built.
        /// Init shows the closed icon, and the session opens right away when the settings ask for
        /// it.
        /// </summary>
        protected void applicationReady() 
        {
            // Actualizar visualización botones menú contextual
            updateCtxMenuButtons();
            // Actualizar visualización aplicación       
            changeApplicationState(AppState.Init, false);
            // Abrir sesión al inicio
            if (m_cspSettings.getOpenSessionOnStart())
            {
                openAppSession();
            }
        }

        protected void showNotification(string text)
        {
            // A null or empty text means no balloon; the balloon asks for a 3000 ms timeout.
            if (!String.IsNullOrEmpty(text))
            {
                notifyIcon1.ShowBalloonTip(3000, "TrustedX eIDAS Virtual Smart Card", text, ToolTipIcon.Info);
            }
        }

        protected void showError(ErrorContext.Value context, System.Exception exception)
        {
            new ErrorDialog(System.IntPtr.Zero, stringResources).show(context, exception);
        }

        private void acercaDeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Menus stay locked while the modal About box is open and are re-enabled
                // afterwards, also when it throws.
                disableCtxMenuButtons();
                new AboutForm(m_installSettings).ShowDialog();                
            }
            catch (Exception ex)
            {
                showError(new ErrorContext.Value("error.context.configError"), ex);
            }
            updateCtxMenuButtons();
        }

        /*
         * Autenticación asíncrona finalizada (normal, timeout, error, .. - incluye invalidSession)
         */
        public virtual void onAsyncAuthenticationFinished()
        {
            // Invoke is synchronous: the calling thread waits until the UI thread has run the Impl
            // method.
            if (this.InvokeRequired == true)
            {
                ReopenAppSessionDelegate delegado = new ReopenAppSessionDelegate(onAsyncAuthenticationFinishedImpl);
                this.Invoke(delegado);
            }
            else
            {
                onAsyncAuthenticationFinishedImpl();
            }
        }

        /*
         * Autenticación asíncrona iniciada
         */
        public virtual void onAuthenticationStarted()
        {
            if (this.InvokeRequired == true)
            {
                ReopenAppSessionDelegate delegado = new ReopenAppSessionDelegate(onAuthenticationStartedImpl);
                this.Invoke(delegado);
            }
            else
            {
                onAuthenticationStartedImpl();
            }
        }

        /* 
         * Indica que la sesión obtenida seleccionando certificado no es válida
         * - Se obtiene tras un login con datos de sesión incorrectos y
         *   seleccionando un certificado de la tarjeta.
        */
        public virtual void onInvalidSession()
        {
            // Exceptions from Invoke, including those thrown by onInvalidSessionImpl on the UI
            // thread, end up here and are shown in the error dialog.
            try
            {
                if (this.InvokeRequired == true)
                {
                    ReopenAppSessionDelegate delegado = new ReopenAppSessionDelegate(onInvalidSessionImpl);
                    this.Invoke(delegado);
                }
                else
                {
                    onInvalidSessionImpl();
                }
            }
            catch (Exception ex)
            {
                showError(new ErrorContext.Value("error.context.opensession"), ex);
            }
        }

        private void onAuthenticationStartedImpl()
        {
            changeApplicationState(AppState.Connecting, true);
        }

        /// <summary>
        /// There are four outcomes. If the manager has no session, everything is closed. If a
        /// session exists but is not valid, Expired is shown. If the session is valid and the
        /// application is open, its certificates are registered and Connected is shown. Otherwise
        /// the application session is opened now, and Disconnected is shown if that open fails.
        /// </summary>
        private void onAsyncAuthenticationFinishedImpl()
        {
            if (!m_sessionManager.isSessionOpen())
            {
                closeAppSession();
            }
            else if (!m_sessionManager.isValidSession())
            {
                changeApplicationState(AppState.Expired, true);
            }
            else if (updaterApp.isSessionOpen())
            {
                updaterApp.registerCerts();
                changeApplicationState(AppState.Connected, true);
            }
            else
            {
                openAppSession();
                if (!updaterApp.isSessionOpen())
                {
                    changeApplicationState(AppState.Disconnected, true);
                }
            }
        }

        private void onInvalidSessionImpl()
        {
            changeApplicationState(AppState.Expired, true);
        }

        private void releaseResources() 
        {
            // Closing the session first means disposing the form ends any open session before the
            // components, tray icon included, are disposed.
            closeAppSession();
            if (this.components != null)
            {
                this.components.Dispose();
            }
        }

         #region Eventos

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // With a session open, a double-click restores the window. Without one it starts an
            // open, but only while the Open item is enabled, which it is not during an open or a
            // modal dialog.
            if (updaterApp.isSessionOpen())
            {
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
            }
            else if (openSessionToolStripMenuItem.Enabled == true)
            {
                openAppSession();
            }
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            // Minimizing takes the window off the screen and the taskbar, leaving only the tray
            // icon.
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
            }
        }

        //show menu in taskbar
        private void showMenuItem_Click(object sender, EventArgs e)
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /* 
         * Se oculta la aplicación
         * */
        private void minimizeButton_Click(object sender, EventArgs e)
        {
            // Calling the Resize handler directly hides the window even when it was already
            // minimized and no Resize event fires.
            WindowState = FormWindowState.Minimized;
            this.MainForm_Resize(sender, e);
        }


        private void exitMenuItem_Click(object sender, EventArgs e)
        {
            closeAppSession();
            Close();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // The form is hidden as soon as it loads, so it lives only in the tray until the user
            // asks to show it.
            Hide();
        }

        private void openSessionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            openAppSession();
        }

        private void closeSessionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            closeAppSession();
            // closeAppSession leaves the menus as they were, so they are refreshed here to offer
            // Open again.
            updateCtxMenuButtons();
        }

        private void configurationToolStripMenuItem_Click(object sender, EventArgs e)
        {                
            // A true result means the new settings need a reconnect. The session is restarted only
            // if one was open.
            if (configure() == true)
            {
                if (updaterApp != null && updaterApp.isSessionOpen())
                {
                    closeAppSession();
                    openAppSession();
                }
            }
            updateCtxMenuButtons();
        }

        #endregion        

        #region Inicializar iconos

        /// <summary>
        /// The context menu is built in two halves around updateCustomMenuButtons, so subclass
        /// items land between Show and Configuration. One-click activation with hover selection
        /// lets pointing at a row select it and a single click show its certificate. okButton is
        /// the accept button and only hides the window.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.openSessionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.closeSessionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.showMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.configurationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.acercaDeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.exitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.okButton = new System.Windows.Forms.Button();
            this.certListView = new System.Windows.Forms.ListView();
            this.subjectColumnHeader = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.expirationColumnHeader = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            resources.ApplyResources(this.notifyIcon1, "notifyIcon1");
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openSessionToolStripMenuItem,
            this.closeSessionToolStripMenuItem,
            this.toolStripSeparator2,
            this.showMenuItem});
            this.updateCustomMenuButtons(this.contextMenuStrip1);
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.configurationToolStripMenuItem,
            this.toolStripSeparator1,
            this.acercaDeToolStripMenuItem,
            this.toolStripSeparator3,
            this.exitMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
            // 
            // openSessionToolStripMenuItem
            // 
            this.openSessionToolStripMenuItem.Name = "openSessionToolStripMenuItem";
            resources.ApplyResources(this.openSessionToolStripMenuItem, "openSessionToolStripMenuItem");
            this.openSessionToolStripMenuItem.Click += new System.EventHandler(this.openSessionToolStripMenuItem_Click);
            // 
            // closeSessionToolStripMenuItem
            // 
            this.closeSessionToolStripMenuItem.Name = "closeSessionToolStripMenuItem";
            resources.ApplyResources(this.closeSessionToolStripMenuItem, "closeSessionToolStripMenuItem");
            this.closeSessionToolStripMenuItem.Click += new System.EventHandler(this.closeSessionToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            // 
            // showMenuItem
            // 
            this.showMenuItem.Name = "showMenuItem";
            resources.ApplyResources(this.showMenuItem, "showMenuItem");
            this.showMenuItem.Click += new System.EventHandler(this.showMenuItem_Click);
            // 
            // configurationToolStripMenuItem
            // 
            this.configurationToolStripMenuItem.Name = "configurationToolStripMenuItem";
            resources.ApplyResources(this.configurationToolStripMenuItem, "configurationToolStripMenuItem");
            this.configurationToolStripMenuItem.Click += new System.EventHandler(this.configurationToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // acercaDeToolStripMenuItem
            // 
            this.acercaDeToolStripMenuItem.Name = "acercaDeToolStripMenuItem";
            resources.ApplyResources(this.acercaDeToolStripMenuItem, "acercaDeToolStripMenuItem");
            this.acercaDeToolStripMenuItem.Click += new System.EventHandler(this.acercaDeToolStripMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            resources.ApplyResources(this.toolStripSeparator3, "toolStripSeparator3");
            // 
            // exitMenuItem
            // 
            this.exitMenuItem.Name = "exitMenuItem";
            resources.ApplyResources(this.exitMenuItem, "exitMenuItem");
            this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            resources.ApplyResources(this.okButton, "okButton");
            this.okButton.Name = "okButton";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.minimizeButton_Click);
            // 
            // certListView
            // 
            this.certListView.Activation = System.Windows.Forms.ItemActivation.OneClick;
            this.certListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.subjectColumnHeader,
            this.expirationColumnHeader});
            this.certListView.HotTracking = true;
            this.certListView.HoverSelection = true;
            resources.ApplyResources(this.certListView, "certListView");
            this.certListView.MultiSelect = false;
            this.certListView.Name = "certListView";
            this.certListView.UseCompatibleStateImageBehavior = false;
            this.certListView.View = System.Windows.Forms.View.Details;
            this.certListView.ItemActivate += new System.EventHandler(this.certListView_ItemActivate);
            this.initializeCustomComponent();
            // 
            // subjectColumnHeader
            // 
            resources.ApplyResources(this.subjectColumnHeader, "subjectColumnHeader");
            // 
            // expirationColumnHeader
            // 
            resources.ApplyResources(this.expirationColumnHeader, "expirationColumnHeader");
            // 
            // MainForm
            // 
            this.AcceptButton = this.okButton;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.certListView);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }


        private void initStatusIconsForCertListView(ListView listView)
        {
            // The four bitmaps are added in CertVisualStatus order; any other order would show the
            // wrong image for each kind of certificate.
            ResourceManager resources = new ResourceManager("certstoreupdater.certstoreupdater.bitmaps", System.Reflection.Assembly.GetExecutingAssembly());
            ImageList l = new ImageList();
            l.Images.Add((Bitmap)resources.GetObject("ownCert"));
            l.Images.Add((Bitmap)resources.GetObject("ca"));
            l.Images.Add((Bitmap)resources.GetObject("caRoot"));
            l.Images.Add((Bitmap)resources.GetObject("cert"));
            listView.SmallImageList = l;
        }

        /// <summary>
        /// Clears the list, then adds root, CA, own and other certificates in that order, each list
        /// read from the open session.
        /// </summary>
        private unsafe void refreshCertListView(ListView listView, UpdaterApp updaterApp)
        {
            listView.Items.Clear();
            refreshCertListView(listView, updaterApp.pkcs11RootCerts(), CertVisualStatus.Root);
            refreshCertListView(listView, updaterApp.pkcs11CaCerts(), CertVisualStatus.CA);
            refreshCertListView(listView, updaterApp.pkcs11OwnCerts(), CertVisualStatus.Own);
            refreshCertListView(listView, updaterApp.pkcs11OtherCerts(), CertVisualStatus.Other);
        }

        /// <summary>
        /// Looks in own, root, CA and other certificates in that order and stops at the first list
        /// holding the thumbprint; if none holds it, nothing is shown.
        /// </summary>
        private unsafe void processSelectedCert(NativeBuffer* keyId, UpdaterApp updaterApp)
        {
            if (!processSelectedCert(keyId, updaterApp.pkcs11OwnCerts()))
            {
                if (!processSelectedCert(keyId, updaterApp.pkcs11RootCerts()))
                {
                    if (!processSelectedCert(keyId, updaterApp.pkcs11CaCerts()))
                    {
                        processSelectedCert(keyId, updaterApp.pkcs11OtherCerts());
                    }
                }
            }
        }

        protected enum CertVisualStatus
        {
            Own, CA, Root, Other
        }

        // Desactiva el botón de cierre de la ventana (CS_NOCLOSE)
        protected override CreateParams CreateParams
        {
            get
            {
                // Read whenever the window handle is created, so the close button stays disabled
                // if the handle is rebuilt.
                CreateParams cp = base.CreateParams;
                cp.ClassStyle = cp.ClassStyle | 0x200;
                return cp;
            }
        }


        /// <summary>
        /// A line longer than 31 characters becomes its first 28 plus three dots, exactly 31; for
        /// example, 40 characters give 28 + 3.
        /// </summary>
        private string tipResizeLine(string text)
        {
            if (text.Length > 31)
            {                
                return (text.Substring(0, 28) + "...");
            }
            return text;
        }

        /* 
         * Windows hace cortes a los Tips.
         * Se ajusta la longitud cuando es necesario
         */
        private string tipResizeSize(string prefix, string user, string profile)
        {
            //cadena total del protocolo user profile
            string upCad = prefix + ": " + user + "\n" + profile;
            // Example: prefix 'User', a 40-character user and a 20-character profile give 4 + 2 +
            // 40 + 1 + 20 = 67 > 63. The first line is cut to 31, so the result is 31 + 1 + 20 =
            // 52; two cut lines give at most 63.
            if (upCad.Length > 63)
            {
                string prefAndUser = prefix + ": " + user;
                return tipResizeLine(prefAndUser) + "\n" + tipResizeLine(profile);
            }
            else
            {
                return upCad;
            }
        }
        #endregion        
    }
}
