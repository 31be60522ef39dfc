using System.Runtime.InteropServices;

namespace pkcs11.certstoreupdater
{
    /// <summary>
    /// The card's certificates by kind. root comes first: a package pointer is also read as the
    /// std.ce* of its root list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CertListPackage
    {
        public std.ce root;
        public std.ce ca;
        public std.ce own;
        public std.ce other;
    }
}
