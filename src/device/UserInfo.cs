using System.Runtime.InteropServices;
using certstoreupdater;

namespace device.clnt
{
    /// <summary>
    /// The signed-in user: name and access token, expiry (UTC ticks) and the valid flag.
    /// Module1.destroyUserInfo frees the texts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UserInfo
    {
        public NativeBuffer user;
        public NativeBuffer token;
        public long expiry;
        public byte valid;
    }

    /// <summary>
    /// The operations the card's driver asks the agent to authorize.
    /// </summary>
    public enum ServiceOperation
    {
        ObtainPublicKeyInformations,
        Sign
    }
}
