/*
 * Checks that opening a session registers the card's certificates in the current user's Windows
 * certificate stores and lists them in the form, and that closing removes them again. inStore and
 * removeTestCerts go over the stores in Stores and match certificates by subject; the test
 * certificates all have common names starting with VSC. Further tests cover opening a listed
 * certificate, how each registration flag picks a store, settings validation, and cleanup when
 * closing fails.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using certstoreupdater;
using Xunit;

namespace vsc.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// Personal, trusted root, intermediate CA and other people stores; the close check and
        /// removeTestCerts go through all four.
        /// </summary>
        private static readonly string[] Stores = { "MY", "Root", "CA", "AddressBook" };

        private static bool inStore(string storeName, string commonName)
        {
            using (X509Store store = new X509Store(storeName, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // The whole subject must equal CN= plus the name, so a subject with any further
                // field does not match.
                return store.Certificates.Cast<X509Certificate2>().Any(c => c.Subject == "CN=" + commonName);
            }
        }

        private static void removeTestCerts()
        {
            foreach (string storeName in Stores)
            {
                using (X509Store store = new X509Store(storeName, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    // ToList fixes the set of matches before any Remove call. Every current-user
                    // certificate whose subject starts with CN=VSC is removed, whatever test added
                    // it.
                    foreach (X509Certificate2 cert in store.Certificates.Cast<X509Certificate2>().Where(c => c.Subject.StartsWith("CN=VSC ")).ToList())
                    {
                        store.Remove(cert);
                    }
                }
            }
        }

        [Fact]
        public void OpenRegistersTheCardsCertificatesByKindAndCloseRemovesThem()
        {
            Ui.RunWithForm((form, settings) =>
            {
                Reflect.Get<ToolStripMenuItem>(form, "openSessionToolStripMenuItem").PerformClick();
                // The assertion below expects the order root, issuing CA, own, other, with image
                // indices 2, 1, 0 and 3.
                ListView list = Reflect.Get<ListView>(form, "certListView");
                // Image indices: 0 own, 1 CA, 2 root, 3 other.
                Assert.Equal(new[] { "CN=VSC Test Root CA:2", "CN=VSC Test Issuing CA:1", "CN=VSC Test User:0", "CN=VSC Other Person:3" },
                    list.Items.Cast<ListViewItem>().Select(item => item.Text + ":" + item.ImageIndex));
                // Own, CA and other certificates land in their stores, but the root, though
                // listed, must stay out of Root with these settings.
                Assert.True(inStore("MY", "VSC Test User"));
                Assert.True(inStore("CA", "VSC Test Issuing CA"));
                Assert.True(inStore("AddressBook", "VSC Other Person"));
                Assert.False(inStore("Root", "VSC Test Root CA"));
                Assert.True(Reflect.Get<ToolStripMenuItem>(form, "closeSessionToolStripMenuItem").Enabled);
                // Apart from dialogs starting with Log in|, opening the session must show no
                // dialog.
                Assert.Empty(Ui.Dialogs.Where(text => !text.StartsWith("Log in|")));

                Reflect.Get<ToolStripMenuItem>(form, "closeSessionToolStripMenuItem").PerformClick();
                Assert.Empty(list.Items);
                // Closing must empty the list and remove all three registered certificates from
                // every store.
                Assert.False(Stores.Any(store => inStore(store, "VSC Test User") || inStore(store, "VSC Test Issuing CA") || inStore(store, "VSC Other Person")));
                Assert.True(Reflect.Get<ToolStripMenuItem>(form, "openSessionToolStripMenuItem").Enabled);

                // Reopening after a close must list all four again and register them again.
                Reflect.Get<ToolStripMenuItem>(form, "openSessionToolStripMenuItem").PerformClick();
                Assert.Equal(4, list.Items.Count);
                Assert.True(inStore("MY", "VSC Test User"));
            });
            // Runs after RunWithForm returns and expects the own certificate gone once the form
            // run has ended.
            Assert.False(inStore("MY", "VSC Test User"));
        }

        [Fact]
        public void ActivatingARowShowsItsCertificate()
        {
            Ui.RunWithForm((form, settings) =>
            {
                Reflect.Call(form, "openAppSession");
                ListView list = Reflect.Get<ListView>(form, "certListView");
                ListViewItem row = list.Items.Cast<ListViewItem>().Single(item => item.Text == "CN=VSC Other Person");
                Reflect.Get<ToolStripMenuItem>(form, "showMenuItem").PerformClick();
                row.Selected = true;
                // Cleared after the earlier steps so Single below sees only the text produced by
                // activating the row.
                Ui.Dialogs.Clear();
                // The handler is called with the list as sender; the dialog must show the row's
                // Tag as the thumbprint, and the row's subject.
                Reflect.Call(form, "certListView_ItemActivate", list, System.EventArgs.Empty);
                Assert.Contains("Thumbprint: " + row.Tag, Ui.Dialogs.Single());
                Assert.Contains("Subject: CN=VSC Other Person", Ui.Dialogs.Single());
            });
        }

        [Fact]
        public void EachRegisterFlagDecidesItsStore()
        {
            Ui.Run(() =>
            {
                // The flags change only in memory and nothing here saves them, so the config file
                // keeps its values.
                UpdaterSettings settings = Env.Settings();
                settings.cspSettings().setRegisterRootCerts(true);
                settings.cspSettings().setRegisterCaCerts(false);
                settings.cspSettings().setRegisterOthersCerts(false);
                using (EidasSessionManager eidas = new EidasSessionManager(settings, Env.Strings))
                using (SessionManager sessionManager = new SessionManager(eidas, Env.Strings))
                using (UpdaterApp app = new UpdaterApp(settings.installSettings(), settings.cspSettings(), sessionManager, Env.Strings))
                {
                    // With root on and CA and other off, only the own certificate and the root are
                    // registered, and closing must remove the root too.
                    app.openSession();
                    Assert.True(inStore("MY", "VSC Test User"));
                    Assert.True(inStore("Root", "VSC Test Root CA"));
                    Assert.False(inStore("CA", "VSC Test Issuing CA"));
                    Assert.False(inStore("AddressBook", "VSC Other Person"));
                    app.closeSession();
                    Assert.False(inStore("Root", "VSC Test Root CA"));
                    Assert.False(inStore("MY", "VSC Test User"));
                }
            });
        }

        [Fact]
        public void CheckSettingsWantsTheLibraryAndTheStoreNames()
        {
            InstallSettings installSettings = new InstallSettings();
            // null is passed for the session manager since only checkSettings is used here.
            UpdaterApp app = new UpdaterApp(installSettings, new CspSettings("none"), null, Env.Strings);
            // Fails while the PKCS#11 library path is unset, passes once it is set, and fails
            // again when the CA store name is emptied.
            Assert.Throws<UpdaterException_InvalidConfiguration>(() => app.checkSettings(installSettings));
            Reflect.Set(installSettings, "m_pkcs11Library", "/usr/lib/softhsm/libsofthsm2.so");
            app.checkSettings(installSettings);
            Reflect.Set(installSettings, "m_caCertStore", "");
            Assert.Throws<UpdaterException_InvalidConfiguration>(() => app.checkSettings(installSettings));
        }

        [Fact]
        public unsafe void AFailureWhileClosingStillUnloadsTheLibraryAndLogsOut()
        {
            try
            {
                Ui.Run(() =>
                {
                    UpdaterSettings settings = Env.Settings();
                    using (EidasSessionManager eidas = new EidasSessionManager(settings, Env.Strings))
                    using (SessionManager sessionManager = new SessionManager(eidas, Env.Strings))
                    using (UpdaterApp app = new UpdaterApp(settings.installSettings(), settings.cspSettings(), sessionManager, Env.Strings))
                    {
                        app.openSession();
                        string token = LoginTests.Token(sessionManager);
                        // An empty library path makes closeSession throw. The assertions after it
                        // expect the library handle freed, no own certificates left, the session
                        // closed and the token refused by the server, so the cleanup must still
                        // finish when close fails.
                        Reflect.Set(settings.installSettings(), "m_pkcs11Library", "");
                        Assert.Throws<UpdaterException_InvalidConfiguration>(() => app.closeSession());
                        Assert.True(Reflect.Get<Pkcs11LibraryHandle>(app, "m_p11Lib").GetPointer() == null);
                        Assert.Empty(Native.Certs(app.pkcs11OwnCerts()));
                        Assert.False(sessionManager.isSessionOpen());
                        Assert.Throws<UpdaterException_OAuthAccessNotAllowedError>(() => new EidasServices(settings.p11Settings()).signIdentities(token));
                    }
                });
            }
            finally
            {
                // In finally because a failed close can leave test certificates in the stores.
                removeTestCerts();
            }
        }
    }
}
