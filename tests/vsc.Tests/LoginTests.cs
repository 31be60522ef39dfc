/*
 * Tests the browser login of SessionManager against the test server. It covers a full login, use
 * and logout of the token, which redirect addresses end the browser window, cancelling by closing
 * the window, a server that is down, an error returned in the redirect, and an expired token.
 * Token reads the token out of the session's native user info, and the agent and session tests
 * reuse it to call the server directly or to compare replies. The managers sit in using blocks, so
 * a failing assertion still disposes them.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using certstoreupdater;
using Xunit;

namespace vsc.Tests
{
    public class LoginTests
    {
        internal static unsafe string Token(SessionManager sessionManager)
        {
            // Takes the address of the token field inside the native struct held by m_userInfo,
            // and Native.GetString turns it into a managed string; callers use it after login and
            // before logout.
            return Native.GetString(&Reflect.Get<UserInfoHandle>(sessionManager, "m_userInfo").GetPointer()->token);
        }

        [Fact]
        public void LoginThroughTheBrowserAndLogoutMakesTheServerRefuseTheToken()
        {
            Ui.Run(() =>
            {
                UpdaterSettings settings = Env.Settings();
                using (EidasSessionManager eidas = new EidasSessionManager(settings, Env.Strings))
                using (SessionManager sessionManager = new SessionManager(eidas, Env.Strings))
                {
                    sessionManager.login();
                    Assert.True(sessionManager.isValidSession());
                    Assert.Equal("VSC Test User", sessionManager.userName());
                    string token = Token(sessionManager);
                    EidasServices services = new EidasServices(settings.p11Settings());
                    // The token works before logout, and the same token afterwards gets
                    // UpdaterException_OAuthAccessNotAllowedError, so logout must reach the server
                    // and not just clear local state.
                    Assert.Contains("\"identities\"", services.signIdentities(token));
                    sessionManager.logout();
                    Assert.False(sessionManager.isSessionOpen());
                    Assert.Throws<UpdaterException_OAuthAccessNotAllowedError>(() => services.signIdentities(token));
                }
            });
        }

        [Fact]
        public void LoginEndsOnlyAtTheRedirectAddress()
        {
            Ui.Run(() =>
            {
                Uri redirect = new Uri(Env.ServerUrl + "/callback");
                using (BrowserForm form = new BrowserForm(eidas.clnt.BrowserType.Login, new Uri(Env.ServerUrl + "/authorize"), redirect, false))
                {
                    // hasFinished is called through Reflect with a Uri. The cases expect that
                    // query strings and path case are ignored. They also expect rejection of other
                    // host spellings, ports or schemes, and of an address whose query only
                    // mentions the callback path.
                    Func<string, bool> finished = url => (bool)Reflect.Call(form, "hasFinished", new Uri(url));
                    Assert.True(finished(Env.ServerUrl + "/callback?code=a&state=b"));
                    Assert.True(finished(Env.ServerUrl + "/CALLBACK"));
                    Assert.False(finished("http://localhost:8941/callback"));
                    Assert.False(finished("http://127.0.0.1:8942/callback"));
                    Assert.False(finished(Env.ServerUrl + "/authorize?redirect_uri=/callback"));
                    Assert.False(finished("https://127.0.0.1:8941/callback"));
                }
            });
        }

        [Fact]
        public void ClosingTheLoginWindowCancelsTheLogin()
        {
            // A server whose authorize address does not answer: the login window waits until the
            // user closes it.
            HttpListener server = new HttpListener();
            // BeginGetContext is called once, so the listener answers only the first request, the
            // discovery document. Its authorize endpoint points at the port the server-down test
            // also uses, so the browser window gets no page that could end the login.
            server.Prefixes.Add("http://127.0.0.1:8943/");
            server.Start();
            server.BeginGetContext(result =>
            {
                HttpListenerContext context = server.EndGetContext(result);
                byte[] body = Encoding.UTF8.GetBytes("{\"authorization_endpoint\": \"http://127.0.0.1:8942/authorize\"}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            try
            {
                Ui.Run(() =>
                {
                    UpdaterSettings settings = Env.Settings("vsc", "http://127.0.0.1:8943");
                    using (EidasSessionManager eidas = new EidasSessionManager(settings, Env.Strings))
                    using (SessionManager sessionManager = new SessionManager(eidas, Env.Strings))
                    {
                        Ui.OnDialog(dialog => false);
                        // The login must end with UpdaterException_UpdaterError carrying the
                        // localized loginCancelled text, with exactly one recorded dialog starting
                        // with Log in| and no open session.
                        UpdaterException_UpdaterError error = Assert.Throws<UpdaterException_UpdaterError>(() => sessionManager.login());
                        Assert.Equal(Env.Strings.GetString("error.message.loginCancelled"), error.Message);
                        Assert.StartsWith("Log in|", Ui.Dialogs.Single());
                        Assert.False(sessionManager.isSessionOpen());
                    }
                });
            }
            finally
            {
                // Closed in finally so the port is freed even when an assertion fails.
                server.Close();
            }
        }

        [Fact]
        public void OpenSessionWithTheServerDownShowsTheErrorAndStaysDisconnected()
        {
            Ui.RunWithForm((form, settings) =>
            {
                // With these arguments no server answers. Clicking Open Session must report the
                // opensession error context in one dialog, keep the disconnected tooltip and leave
                // Open Session enabled for another try.
                Reflect.Get<System.Windows.Forms.ToolStripMenuItem>(form, "openSessionToolStripMenuItem").PerformClick();
                Assert.Contains(Env.Strings.GetString("error.context.opensession"), Ui.Dialogs.Single());
                Assert.EndsWith(Env.Strings.GetString("tooltip.state.Disconnected"), Reflect.Get<System.Windows.Forms.NotifyIcon>(form, "notifyIcon1").Text);
                Assert.True(Reflect.Get<System.Windows.Forms.ToolStripMenuItem>(form, "openSessionToolStripMenuItem").Enabled);
            }, "vsc", "http://127.0.0.1:8942");
        }

        [Fact]
        public void AnErrorInTheRedirectEndsTheLoginWithTheServersText()
        {
            Ui.Run(() =>
            {
                UpdaterSettings settings = Env.Settings("unknown-client");
                using (EidasSessionManager eidas = new EidasSessionManager(settings, Env.Strings))
                using (SessionManager sessionManager = new SessionManager(eidas, Env.Strings))
                {
                    // The message must be the server's text unchanged, not a localized wrapper.
                    UpdaterException_OAuthServerError error = Assert.Throws<UpdaterException_OAuthServerError>(() => sessionManager.login());
                    Assert.Equal("Unknown client unknown-client", error.Message);
                    Assert.False(sessionManager.isSessionOpen());
                }
            });
        }

        [Fact]
        public unsafe void AnExpiredTokenIsNoValidSession()
        {
            Ui.Run(() =>
            {
                using (EidasSessionManager eidas = new EidasSessionManager(Env.Settings(), Env.Strings))
                using (SessionManager sessionManager = new SessionManager(eidas, Env.Strings))
                {
                    sessionManager.login();
                    // Sets the native expiry to one second in the past as UTC ticks. The session
                    // stays open, but isValidSession must report false, so validity depends on
                    // expiry and not only on an open session.
                    Reflect.Get<UserInfoHandle>(sessionManager, "m_userInfo").GetPointer()->expiry = DateTime.UtcNow.AddSeconds(-1).Ticks;
                    Assert.True(sessionManager.isSessionOpen());
                    Assert.False(sessionManager.isValidSession());
                    // Logs out explicitly before the using blocks dispose both managers.
                    sessionManager.logout();
                }
            });
        }
    }
}
