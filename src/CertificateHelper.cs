/*
 * Loads an X509 certificate that has a private key, either from a password-protected file or by
 * thumbprint from the personal ("MY") store. The thumbprint lookup tries the current user's store
 * before the local machine's.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Organization.Token.Generator
{
    static class CertificateHelper
    {
        /// <summary>
        /// Imports every certificate in the file and returns the first one that has a private key,
        /// or null when none has one. PersistKeySet keeps the imported key in key storage.
        /// </summary>
        internal static X509Certificate2 OpenCertificateFile(string certificatePath, string certificatePassword)
        {
            var collection = new X509Certificate2Collection();
            collection.Import(certificatePath, certificatePassword, X509KeyStorageFlags.PersistKeySet);
            return collection.FirstOrDefault(certificate => certificate.HasPrivateKey);
        }

        internal static X509Certificate2 OpenCertificateByThumbprint(string thumbprint)
        {
            // The local machine store is searched only when the current user store yields null.
            return OpenCertificateCurrentUser(thumbprint) ?? OpenCertificateLocalMachine(thumbprint);
        }

        private static X509Certificate2 OpenCertificateLocalMachine(string certificateThumbPrint)
        {
            var store = new X509Store("MY", StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            // With validOnly set to true, certificates that fail chain validation are excluded, so
            // an expired or untrusted match also ends in null.
            var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, certificateThumbPrint, true);
            if (certificates.Count == 0)
                return null;
            return certificates[0];
        }

        private static X509Certificate2 OpenCertificateCurrentUser(string certificateThumbPrint)
        {
            var store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, certificateThumbPrint, true);
            if (certificates.Count == 0)
                return null;
            return certificates[0];
        }
    }
}
