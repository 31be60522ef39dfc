// Stand-in for a browser engine (a renderer): Mono's WinForms WebBrowser has no engine on this
// machine. Mono loads this assembly when MONO_BROWSER_ENGINE=webkit and mono-webkit.dll lies beside
// the program. Go(url) fetches the address over HTTP off the UI thread, follows redirects, and
// raises LoadStarted, LoadCommited and LoadFinished for each address through the caller's
// SynchronizationContext. It draws nothing and runs no script.
using System;
using System.Net;
using System.Threading;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser, INavigation
    {
        private const int MaxRedirects = 10;
        private SynchronizationContext m_context;
        private int m_generation;

        public bool Initialized => true;
        /// <summary>
        /// Window and Document are fixed at null here, where a real engine gives the loaded page's
        /// window and DOM, so code reading the page gets nothing.
        /// </summary>
        public IWindow Window => null;
        public IDocument Document => null;
        public bool Offline { get; set; }
        public INavigation Navigation => this;

        /// <summary>
        /// Load always reports success without creating any view in the handle, as a real engine
        /// would.
        /// </summary>
        public bool Load(IntPtr handle, int width, int height) => true;
        public void Shutdown() => Stop();
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Resize(int width, int height) { }
        public void Render(byte[] data) { }
        public void Render(string html) { }
        public void Render(string html, string uri, string contentType) { }
        public void ExecuteScript(string script) { }

        /// <summary>
        /// History is fixed empty: Back and Forward return false and Go(index) does nothing, unlike
        /// an engine that keeps visited pages.
        /// </summary>
        public bool CanGoBack => false;
        public bool CanGoForward => false;
        public int HistoryCount => 0;
        public bool Back() => false;
        public bool Forward() => false;
        public void Home() { }
        /// <summary>
        /// Reload does nothing here, whereas a real engine fetches the current page again.
        /// </summary>
        public void Reload() { }
        public void Reload(ReloadOption option) { }
        public void Go(int index) { }
        public void Go(int index, bool relative) { }
        public void Go(string url) => Go(url, LoadFlags.None);

        /// <summary>
        /// Starts the fetch on a worker thread; no event is raised before this returns.
        /// </summary>
        public void Go(string url, LoadFlags flags)
        {
            m_context = SynchronizationContext.Current ?? new SynchronizationContext();
            int generation = Interlocked.Increment(ref m_generation);
            ThreadPool.QueueUserWorkItem(_ => fetch(url, generation));
        }

        public void Stop()
        {
            Interlocked.Increment(ref m_generation);
        }

        private void fetch(string url, int generation)
        {
            for (int i = 0; i <= MaxRedirects && url != null; i++)
            {
                string current = url;
                url = null;
                post(generation, () => LoadStarted?.Invoke(this, new LoadStartedEventArgs(current, "")));
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(current);
                    request.AllowAutoRedirect = false;
                    using (HttpWebResponse response = getResponse(request))
                    {
                        if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400 && response.Headers["Location"] != null)
                        {
                            url = new Uri(new Uri(current), response.Headers["Location"]).ToString();
                        }
                    }
                }
                catch (WebException)
                {
                    // A page that cannot be fetched still finishes loading, blank.
                }
                post(generation, () => LoadCommited?.Invoke(this, new LoadCommitedEventArgs(current)));
                post(generation, () => LoadFinished?.Invoke(this, new LoadFinishedEventArgs(current)));
            }
        }

        private static HttpWebResponse getResponse(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        private void post(int generation, Action raise)
        {
            m_context.Post(_ =>
            {
                if (generation == m_generation)
                {
                    raise();
                }
            }, null);
        }

        public event AlertEventHandler Alert;
        public event ContextMenuEventHandler ContextMenuShown;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event EventHandler Focus;
        public event NodeEventHandler KeyDown;
        public event NodeEventHandler KeyPress;
        public event NodeEventHandler KeyUp;
        public event LoadCommitedEventHandler LoadCommited;
        public event LoadFinishedEventHandler LoadFinished;
        public event LoadStartedEventHandler LoadStarted;
        public event NodeEventHandler MouseClick;
        public event NodeEventHandler MouseDoubleClick;
        public event NodeEventHandler MouseDown;
        public event NodeEventHandler MouseEnter;
        public event NodeEventHandler MouseLeave;
        public event NodeEventHandler MouseMove;
        public event NodeEventHandler MouseUp;
        public event NavigationRequestedEventHandler NavigationRequested;
        public event ProgressChangedEventHandler ProgressChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event StatusChangedEventHandler StatusChanged;
    }
}
