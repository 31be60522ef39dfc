/*
 * Loads a PKCS#11 library through Pkcs11Interop and sorts the certificates on its tokens into a
 * CertListPackage. The loaded library lives behind the struct's GCHandle, so readCertificates
 * resolves it with Native.Target. The package's lists must already exist, as
 * Native.CreateCertListPackage makes them. Each certificate goes into exactly one list, chosen by
 * the first test it passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace pkcs11.certstoreupdater
{
    /// <summary>
    /// The card's PKCS#11 library: the GCHandle of the loaded Pkcs11Interop library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Pkcs11Helper
    {
        public IntPtr library;

        /// <summary>
        /// A single set of factories serves loading, attribute templates and every library loaded.
        /// </summary>
        private static readonly Pkcs11InteropFactories s_factories = new Pkcs11InteropFactories();

        public static IPkcs11Library loadLibrary(string libraryPath)
        {
            // AppType.MultiThreaded makes Pkcs11Interop initialize the library for calls from
            // several threads.
            return s_factories.Pkcs11LibraryFactory.LoadPkcs11Library(s_factories, libraryPath, AppType.MultiThreaded);
        }

        /// <summary>
        /// Reads every certificate of every initialized token into the package: own when the token holds a key
        /// under the certificate's CKA_ID, root when self-signed, CA when its basic constraints say
        /// so, other for the rest.
        /// </summary>
        public static void readCertificates(Pkcs11Helper* helper, CertListPackage* package)
        {
            // A freed handle gives null here, and GetSlotList then throws NullReferenceException.
            IPkcs11Library library = Native.Target<IPkcs11Library>(helper->library);
            // WithTokenPresent leaves out slots without a token.
            foreach (ISlot slot in library.GetSlotList(SlotsType.WithTokenPresent))
            {
                // A slot may hold a token that is not initialized yet: it has no objects.
                if (!slot.GetTokenInfo().TokenFlags.TokenInitialized)
                {
                    continue;
                }
                // The session is read-only and never logged in, so objects that PKCS#11 marks
                // private are invisible to both searches.
                using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                {
                    List<IObjectAttribute> certTemplate = new List<IObjectAttribute> {
                        s_factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };
                    foreach (IObjectHandle handle in session.FindAllObjects(certTemplate))
                    {
                        // Attributes come back in request order, so values[0] is CKA_VALUE and
                        // values[1] is CKA_ID.
                        List<IObjectAttribute> values = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                        // Bytes that do not parse as a certificate throw CryptographicException
                        // and end the whole read.
                        X509Certificate2 cert = new X509Certificate2(values[0].GetValueAsByteArray());
                        std.CertList* list;
                        // Test order settles overlaps: a self-signed certificate with a matching
                        // key goes to own. The self-signed test compares the subject and issuer
                        // DER bytes exactly, so equal names encoded differently do not match.
                        if (hasKey(session, values[1].GetValueAsByteArray()))
                        {
                            list = &package->own;
                        }
                        else if (cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData))
                        {
                            list = &package->root;
                        }
                        else if (isCa(cert))
                        {
                            list = &package->ca;
                        }
                        else
                        {
                            list = &package->other;
                        }
                        // Certs resolves the list's handle; for a destroyed package it gives null
                        // and Add throws.
                        Native.Certs(list).Add(cert);
                    }
                }
            }
        }

        private static bool hasKey(ISession session, byte[] id)
        {
            // A certificate with no CKA_ID, or an empty one, never counts as owned.
            if (id == null || id.Length == 0)
            {
                return false;
            }
            List<IObjectAttribute> template = new List<IObjectAttribute> {
                s_factories.ObjectAttributeFactory.Create(CKA.CKA_ID, id) };
            foreach (IObjectHandle handle in session.FindAllObjects(template))
            {
                // The search also finds the certificate itself, which shares the ID, so only key
                // classes count.
                ulong objectClass = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_CLASS })[0].GetValueAsUlong();
                if (objectClass == (ulong)CKO.CKO_PUBLIC_KEY || objectClass == (ulong)CKO.CKO_PRIVATE_KEY)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool isCa(X509Certificate2 cert)
        {
            // Only the first basic constraints extension is read; a certificate without one is not
            // a CA.
            X509BasicConstraintsExtension constraints = cert.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault();
            return constraints != null && constraints.CertificateAuthority;
        }
    }
}
