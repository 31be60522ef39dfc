/*
 * Drives the agent end to end through its named pipe. Each test writes a one-line request and
 * reads a one-line answer on a worker task. It then checks the reply, the HTTP requests the test
 * server logged, the session objects read out of the form through Reflect, and the tray tooltip.
 * The requests helper drains the shared server log, so each call sees only what arrived since the
 * previous drain; a test that counts requests empties the log first. The last test checks the need
 * for authorization directly on an EidasSessionManager, without a form.
 */
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using certstoreupdater;
using device.clnt;
using Xunit;

namespace vsc.Tests
{
    public class AgentTests
    {
        /// <summary>
        /// Sends one request as the card's driver does, handling the UI thread's messages meanwhile.
        /// </summary>
        private static string ask(string request)
        {
            // The pipe exchange runs on a pool thread so the calling thread is not blocked inside
            // Connect or ReadLine and can reach the PumpUntil call below.
            Task<string> answer = Task.Run(() =>
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pkcs11.certstoreupdater.Agent.PipeName, PipeDirection.InOut))
                {
                    // Connect gives up after 5000 milliseconds with a TimeoutException; the task
                    // carries it, and answer.Result rethrows it wrapped in an AggregateException.
                    pipe.Connect(5000);
                    // The writer is left undisposed because disposing a StreamWriter also closes
                    // the pipe underneath, which would happen before the reply is read.
                    StreamWriter writer = new StreamWriter(pipe);
                    writer.WriteLine(request);
                    // Without Flush the line could stay in the writer's buffer while ReadLine
                    // below waits for a reply.
                    writer.Flush();
                    // Only the first line of the reply is returned, and it is null if the pipe
                    // ends before any line arrives.
                    return new StreamReader(pipe).ReadLine();
                }
            });
            Assert.True(Ui.PumpUntil(() => answer.IsCompleted, 30000));
            return answer.Result;
        }

        /// <summary>
        /// The signing server's requests since the last call, as method and address.
        /// </summary>
        private static string[] requests()
        {
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            // Every queued entry is removed, so the next call only sees requests logged after this
            // one.
            while (Env.ServerLog.TryDequeue(out string line))
            {
                lines.Add(line);
            }
            // Keeps lines containing a quote and takes the text between the first two quotes,
            // without the protocol version; for example, a line such as x "POST /token HTTP/1.1"
            // 200 yields "POST /token".
            return lines.Where(line => line != null && line.Contains("\"")).Select(line => line.Split('"')[1].Replace(" HTTP/1.1", "").Replace(" HTTP/1.0", "")).ToArray();
        }

        private static string tray(MainForm form)
        {
            // Tests check this text with Contains for the user name and with EndsWith for the
            // localized state string.
            return Reflect.Get<NotifyIcon>(form, "notifyIcon1").Text;
        }

        [Fact]
        public void IdentitiesLogsInAuthorizesAndOpensTheSessionThenSignNeedsNoAuthorization()
        {
            Ui.RunWithForm((form, settings) =>
            {
                // Empties the server log so the request list below starts with this test's first
                // request.
                while (Env.ServerLog.TryDequeue(out string _)) { }
                string identities = ask("identities");
                Assert.StartsWith("OK {\"user\": \"VSC Test User\", \"identities\": [{\"label\": \"signature\"", identities);
                string[] log = requests();
                string discovery = "GET /.well-known/openid-configuration";
                // The expected order is two full rounds of discovery, authorize, callback and
                // token, then the identities call. Take(9) ignores any later requests, and
                // Split('?') drops query strings before comparing.
                Assert.Equal(new[] { discovery, "GET /authorize", "GET /callback", "POST /token", discovery, "GET /authorize", "GET /callback", "POST /token", "GET /signidentities" },
                    log.Take(9).Select(request => request.Split('?')[0]));
                // log[5] is the second authorize request; its query must ask for the
                // ObtainPublicKeyInformations scope, while the first round's query is not checked.
                Assert.Contains("scope=ObtainPublicKeyInformations", log[5]);
                Assert.True(Reflect.Get<UpdaterApp>(form, "updaterApp").isSessionOpen());
                Assert.Contains("VSC Test User", tray(form));
                Assert.EndsWith(Env.Strings.GetString("tooltip.state.Connected"), tray(form));

                // The reply is OK, the user name and the token the session manager holds. The next
                // assertion expects no authorize request for Sign, in line with the last test,
                // where Sign needs no authorization.
                Assert.Equal("OK VSC Test User " + LoginTests.Token(Reflect.Get<SessionManager>(form, "m_sessionManager")), ask("authorize Sign"));
                Assert.DoesNotContain(requests(), request => request.StartsWith("GET /authorize"));
            });
        }

        [Fact]
        public void ARefusedTokenShowsExpiredAndTheNextRequestLogsInAgain()
        {
            Ui.RunWithForm((form, settings) =>
            {
                // Opens the session directly through the form's openAppSession member, so a token
                // exists before it is logged out on the server.
                Reflect.Call(form, "openAppSession");
                SessionManager sessionManager = Reflect.Get<SessionManager>(form, "m_sessionManager");
                // The server forgets the token, as after its restart.
                new EidasServices(settings.p11Settings()).logout(LoginTests.Token(sessionManager));
                // With the token gone on the server, the first request must answer an ERROR line,
                // show the expired state and leave the session invalid.
                Assert.StartsWith("ERROR ", ask("identities"));
                Assert.EndsWith(Env.Strings.GetString("tooltip.state.Expired"), tray(form));
                Assert.False(sessionManager.isValidSession());

                // An identical second request is expected to log in again and bring back the
                // connected state with an open session.
                Assert.StartsWith("OK {", ask("identities"));
                Assert.True(sessionManager.isValidSession());
                Assert.EndsWith(Env.Strings.GetString("tooltip.state.Connected"), tray(form));
                Assert.True(Reflect.Get<UpdaterApp>(form, "updaterApp").isSessionOpen());
            });
        }

        [Fact]
        public void AFailedLoginAnswersAnErrorAndLeavesTheSessionClosed()
        {
            Ui.RunWithForm((form, settings) =>
            {
                // With the unknown-client argument, the reply carries the server's error text
                // after ERROR, and both session objects stay closed with a disconnected tooltip.
                Assert.Equal("ERROR Unknown client unknown-client", ask("authorize Sign"));
                Assert.False(Reflect.Get<SessionManager>(form, "m_sessionManager").isSessionOpen());
                Assert.False(Reflect.Get<UpdaterApp>(form, "updaterApp").isSessionOpen());
                Assert.EndsWith(Env.Strings.GetString("tooltip.state.Disconnected"), tray(form));
            }, "unknown-client");
        }

        [Fact]
        public void OnlyPublicKeyInformationNeedsAuthorization()
        {
            // Needs no form: public key lookup must require authorization, while Sign must not.
            Env.Ensure();
            using (EidasSessionManager eidas = new EidasSessionManager(Env.Settings(), Env.Strings))
            {
                Assert.True(eidas.needsAuthz(ServiceOperation.ObtainPublicKeyInformations));
                Assert.False(eidas.needsAuthz(ServiceOperation.Sign));
            }
        }
    }
}
