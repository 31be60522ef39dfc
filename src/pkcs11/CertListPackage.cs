using System.Runtime.InteropServices;

namespace pkcs11.certstoreupdater
{
    /// <summary>
    /// The card's certificates by kind. root comes first: a package pointer is also read as the
    /// std.CertList* of its root list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CertListPackage
    {
        public std.CertList root;
        public std.CertList ca;
        public std.CertList own;
        public std.CertList other;
    }
}
