/*
 * Reads the program's settings from the application configuration's appSettings once, at
 * construction; the private setters keep them fixed afterwards.
 */
using System.Configuration;

namespace Organization.Token.Generator
{
    public class ConfigurationSection
    {
        public ConfigurationSection()
        {
            // A key missing from appSettings leaves its property null, which Program treats as not
            // configured for both the thumbprint and the certificate path.
            CertificateThumbprint = ConfigurationManager.AppSettings["CertificateThumbprint"];
            OrganizationName = ConfigurationManager.AppSettings["OrganizationName"];
            OrganizationURA = ConfigurationManager.AppSettings["OrganizationURA"];
            LogPath = ConfigurationManager.AppSettings["LogPath"];
            OutPath = ConfigurationManager.AppSettings["OutPath"];
            CertificatePassword = ConfigurationManager.AppSettings["CertificatePassword"];
            CertificatePath = ConfigurationManager.AppSettings["CertificatePath"];            
        }

        public string OrganizationName { get; private set; }

        public string OrganizationURA { get; private set; }

        /// <summary>
        /// Used only together with CertificatePath, as the password for importing that file.
        /// </summary>
        public string CertificatePassword { get; private set; }

        public string CertificatePath { get; private set; }

        public string CertificateThumbprint { get; private set; }

        public string LogPath { get; private set; }

        public string OutPath { get; private set; }
    }
}
