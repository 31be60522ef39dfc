using System.Runtime.InteropServices;
using certstoreupdater;

namespace pkcs11.certstoreupdater
{
    /// <summary>
    /// The PKCS#11 configuration (p11eidas.cnf): the file's path, [Server] Url, ClientId,
    /// RedirectUri and [Proxy] Host, Port, User, Password. Module1.copyPkcs11Config copies it,
    /// savePkcs11Config saves it, destroyPkcs11Config destroys it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Pkcs11ConfigEidas
    {
        public NativeBuffer path;
        public NativeBuffer url;
        public NativeBuffer clientId;
        public NativeBuffer redirectUri;
        public NativeBuffer proxyHost;
        public NativeBuffer proxyPort;
        public NativeBuffer proxyUser;
        public NativeBuffer proxyPassword;

        public const int FieldCount = 8;

        public static readonly string[][] Keys = {
            new[] { "Server", "Url" }, new[] { "Server", "ClientId" }, new[] { "Server", "RedirectUri" },
            new[] { "Proxy", "Host" }, new[] { "Proxy", "Port" }, new[] { "Proxy", "User" }, new[] { "Proxy", "Password" } };
    }
}
