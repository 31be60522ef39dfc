using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using certstoreupdater;
using device.clnt;

namespace pkcs11.certstoreupdater
{
    /// <summary>
    /// The agent through which the card's driver reaches the session manager: the GCHandle of an
    /// Agent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AgentHelper
    {
        public IntPtr agent;
    }

    /// <summary>
    /// Listens on a named pipe on a worker thread; each request (one line in, one line out) runs on
    /// the thread that created the agent, through its SynchronizationContext.
    /// </summary>
    public class Agent : IDisposable
    {
        public const string PipeName = "vsc-eidas-agent";

        private readonly SessionManager m_sessionManager;
        private readonly SynchronizationContext m_context;
        private readonly Thread m_thread;
        private volatile bool m_stopped;

        public Agent(SessionManager sessionManager)
        {
            m_sessionManager = sessionManager;
            m_context = SynchronizationContext.Current ?? new SynchronizationContext();
            m_thread = new Thread(listen);
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        private void listen()
        {
            while (!m_stopped)
            {
                try
                {
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1))
                    {
                        pipe.WaitForConnection();
                        StreamReader reader = new StreamReader(pipe);
                        StreamWriter writer = new StreamWriter(pipe);
                        string request = reader.ReadLine();
                        if (m_stopped || request == null)
                        {
                            continue;
                        }
                        string answer = null;
                        m_context.Send(state => answer = handle(request), null);
                        writer.WriteLine(answer);
                        writer.Flush();
                    }
                }
                catch (IOException)
                {
                    // The driver went away before its answer, or the pipe is not free yet.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// "authorize &lt;operation&gt;" answers "OK &lt;user&gt; &lt;token&gt;"; "identities" answers
        /// "OK &lt;json&gt;"; a failure answers "ERROR &lt;message&gt;".
        /// </summary>
        public string handle(string request)
        {
            try
            {
                string[] words = request.Trim().Split(new[] { ' ' }, 2);
                if (words[0] == "authorize" && words.Length == 2)
                {
                    ServiceOperation operation = (ServiceOperation)Enum.Parse(typeof(ServiceOperation), words[1]);
                    return "OK " + m_sessionManager.authorize(operation);
                }
                if (words[0] == "identities")
                {
                    return "OK " + m_sessionManager.signIdentities();
                }
                return "ERROR unknown request: " + request;
            }
            catch (Exception ex)
            {
                return "ERROR " + ex.Message.Replace('\n', ' ');
            }
        }

        public void Dispose()
        {
            m_stopped = true;
            try
            {
                // A connection wakes the listener so that it sees the stop.
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    client.Connect(1000);
                }
            }
            catch (Exception)
            {
                // The listener has already stopped.
            }
            m_thread.Join(2000);
        }
    }
}
