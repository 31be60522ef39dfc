/*
 * Talks to the eIDAS server over HTTP, reading its settings from the native configuration buffers
 * on every call. server() forms the base address. discovery() fetches the OpenID discovery
 * document, which supplies the authorize and logout addresses. token, signIdentities and logout
 * call fixed paths under the base. Every request goes through send, which adds the bearer header
 * and form body, applies the configured proxy and maps failures to updater exceptions. Nothing is
 * cached, so each authorizeUri or logoutUri call fetches the discovery document again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace certstoreupdater
{
    /// <summary>
    /// The HTTP client of the eIDAS signing server, configured by p11eidas.cnf: [Server] Url,
    /// ClientId, RedirectUri, and the [Proxy] values when a host is set. The authorize and logout
    /// addresses come from the server's discovery document.
    /// </summary>
    public unsafe class EidasServices : IDisposable
    {
        /// <summary>
        /// Filled by token() from the JSON fields user, access_token and expires_in.
        /// </summary>
        public class Token
        {
            public string user;
            public string accessToken;
            public double expiresIn;
        }

        private readonly P11SettingsEidas m_settings;

        public EidasServices(P11SettingsEidas settings)
        {
            m_settings = settings;
        }

        private string server()
        {
            // Trailing slashes are trimmed and exactly one is added, so a Url ending in "/api" or
            // "/api//" both become ".../api/" and send can append a relative path; a missing Url
            // throws NullReferenceException.
            return Native.GetString(&m_settings.config()->url).TrimEnd('/') + "/";
        }

        public Uri redirectUri()
        {
            // A missing RedirectUri throws ArgumentNullException, and a relative one throws
            // UriFormatException.
            return new Uri(Native.GetString(&m_settings.config()->redirectUri));
        }

        /// <summary>
        /// The authorize address that the server publishes, with the login's parameters.
        /// </summary>
        public Uri authorizeUri(string scope, string state)
        {
            // Every value is URL-encoded, and scope is omitted when null; token() builds
            // redirect_uri the same way, so both requests carry the same value.
            string query = "?response_type=code&client_id=" + HttpUtility.UrlEncode(Native.GetString(&m_settings.config()->clientId))
                + "&redirect_uri=" + HttpUtility.UrlEncode(redirectUri().ToString()) + "&state=" + HttpUtility.UrlEncode(state);
            if (scope != null)
            {
                query += "&scope=" + HttpUtility.UrlEncode(scope);
            }
            // A discovery document without authorization_endpoint throws KeyNotFoundException, and
            // a non-string value throws InvalidCastException.
            return new Uri((string)discovery()["authorization_endpoint"] + query);
        }

        /// <summary>
        /// The logout page that the server publishes.
        /// </summary>
        public Uri logoutUri()
        {
            return new Uri((string)discovery()["end_session_endpoint"] + "?post_logout_redirect_uri=" + HttpUtility.UrlEncode(redirectUri().ToString()));
        }

        /// <summary>
        /// The server's discovery document, which names its addresses.
        /// </summary>
        private Dictionary<string, object> discovery()
        {
            // The path is relative to server(), so discovery is looked up under the configured
            // base, not the host root.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(send(".well-known/openid-configuration", "GET", null, null));
        }

        /// <summary>
        /// Exchanges an authorization code for a token; bearer, when given, is the session's token.
        /// </summary>
        public Token token(string code, string bearer)
        {
            string body = "grant_type=authorization_code&code=" + HttpUtility.UrlEncode(code)
                + "&client_id=" + HttpUtility.UrlEncode(Native.GetString(&m_settings.config()->clientId))
                + "&redirect_uri=" + HttpUtility.UrlEncode(redirectUri().ToString());
            // A body makes send POST it as a form; a missing user, access_token or expires_in
            // field throws KeyNotFoundException.
            Dictionary<string, object> json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(send("token", "POST", bearer, body));
            Token token = new Token();
            token.user = (string)json["user"];
            token.accessToken = (string)json["access_token"];
            token.expiresIn = Convert.ToDouble(json["expires_in"]);
            return token;
        }

        public string signIdentities(string accessToken)
        {
            return send("signidentities", "GET", accessToken, null);
        }

        public void logout(string accessToken)
        {
            // An empty body, not null, so send still sets the form content type and writes a
            // zero-length body.
            send("logout", "POST", accessToken, "");
        }

        /// <summary>
        /// A 401 answer throws UpdaterException_OAuthAccessNotAllowedError, any other error
        /// UpdaterException_OAuthServerError.
        /// </summary>
        private string send(string path, string method, string bearer, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(server() + path);
            request.Method = method;
            // A null proxy from proxy() disables proxying for this request instead of using the
            // system default.
            request.Proxy = proxy();
            if (bearer != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
            }
            // Only the POST calls pass a body; GetRequestStream on a GET request would throw
            // ProtocolViolationException.
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/x-www-form-urlencoded";
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            // Only the response is guarded: a failure while writing the body propagates as a plain
            // WebException.
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                // ex.Response is null when no answer arrived at all, and that case becomes a
                // server error like any status other than 401.
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new UpdaterException_OAuthAccessNotAllowedError(ex.Message, ex);
                }
                throw new UpdaterException_OAuthServerError(ex.Message, ex);
            }
        }

        private IWebProxy proxy()
        {
            string host = Native.GetString(&m_settings.config()->proxyHost);
            if (string.IsNullOrEmpty(host))
            {
                return null;
            }
            // The port must be numeric text: a missing port throws ArgumentNullException, and a
            // non-numeric one throws FormatException.
            WebProxy proxy = new WebProxy(host, int.Parse(Native.GetString(&m_settings.config()->proxyPort)));
            string user = Native.GetString(&m_settings.config()->proxyUser);
            if (!string.IsNullOrEmpty(user))
            {
                // Credentials are set only when a user is configured; the password may then be
                // null.
                proxy.Credentials = new NetworkCredential(user, Native.GetString(&m_settings.config()->proxyPassword));
            }
            return proxy;
        }

        public void Dispose()
        {
            // Releases nothing; m_settings is neither disposed nor changed.
            GC.SuppressFinalize(this);
        }
    }
}
