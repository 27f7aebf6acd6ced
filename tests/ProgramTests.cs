/*
 * Runs the built Organization.Token.Generator as a separate dotnet process and judges it only by
 * its exit code, its console output and the files it leaves behind. Each test gets a fresh
 * temporary folder holding a self-signed certificate, exported as a password-protected PFX, and a
 * copy of Template.Xml, and Dispose deletes that folder. Successful runs must leave one token
 * whose XML signature verifies against the test certificate, plus a non-empty SDK log. Failed runs
 * must print the expected message and create no out folder. Every Run rewrites the one config file
 * beside the assembly before it starts the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace Organization.Token.Generator.Tests
{
    // Starts the built program as a user does, with settings written beside it and a working folder of its own.
    public class ProgramTests : IDisposable
    {
        private const string Password = "secret";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and its own
        /// certificate.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly X509Certificate2 _certificate;

        public ProgramTests()
        {
            // The subject CN shows up as expected text in the token, and the validity window from
            // one day back to one day ahead keeps the certificate valid while the test runs.
            var request = new CertificateRequest("CN=Zorgaanbieder Certificaat", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // A PFX keeps the private key, which a session needs in order to open; the password
            // must match the default that Run writes.
            File.WriteAllBytes(Path.Combine(_folder, "organization.pfx"), _certificate.Export(X509ContentType.Pfx, Password));
            // The template sits in the working folder so that a test can overwrite it, as the
            // failure test does, without touching the build output.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Template.Xml"), Path.Combine(_folder, "Template.Xml"));
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void CertificateFileMakesSignedToken()
        {
            AssertSignedToken(Run("", "organization.pfx"));
        }

        [Fact]
        public void ThumbprintMakesSignedTokenFromCurrentUserStore()
        {
            using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            // Loaded from RawData alone, this copy carries no private key, so only the public
            // certificate goes into the Root store as its own trusted issuer.
            using var issuer = X509CertificateLoader.LoadCertificate(_certificate.RawData);
            my.Open(OpenFlags.ReadWrite);
            root.Open(OpenFlags.ReadWrite);
            try
            {
                my.Add(_certificate);
                root.Add(issuer);
                AssertSignedToken(Run(_certificate.Thumbprint, ""));
            }
            finally
            {
                // Both certificates are removed even when the run or an assertion throws, so none
                // stays behind in the user's stores.
                my.Remove(_certificate);
                root.Remove(issuer);
            }
        }

        [Fact]
        public void FailuresPrintTheirMessageAndWriteNoToken()
        {
            File.WriteAllBytes(Path.Combine(_folder, "public.cer"), _certificate.Export(X509ContentType.Cert));
            // With neither a thumbprint nor a path set, the program is expected to print the
            // message yet exit with 0, unlike the other failures, which exit with 1.
            AssertFails(Run("", ""), 0, "No valid certificate thumbprint was configured and no valid certificate path was configured.");
            AssertFails(Run("", "organization.pfx", "wrong"), 1, "please check the configured certificate filename and password.");
            AssertFails(Run("", "public.cer"), 1, "Could not open certificate using the specified file.");
            // Forty hex characters have the length of a thumbprint but match no installed
            // certificate.
            AssertFails(Run(new string('0', 40), ""), 1, "please check the configured certificate thumprint.");
            // Text that is not XML makes signing fail after the certificate has opened, so the
            // expected message changes to this one.
            File.WriteAllText(Path.Combine(_folder, "Template.Xml"), "{ID} is not XML");
            AssertFails(Run("", "organization.pfx"), 1, "Cannot sign.");
        }

        private (int ExitCode, string Output) Run(string thumbprint, string path, string password = Password)
        {
            // LogPath and OutPath are relative, so they resolve inside _folder through the working
            // directory; AssertSignedToken and AssertFails look for log and out there.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Organization.Token.Generator.dll.config"),
                "<configuration><appSettings>" +
                $"<add key='CertificateThumbprint' value='{thumbprint}'/><add key='CertificatePath' value='{path}'/>" +
                $"<add key='CertificatePassword' value='{password}'/><add key='OrganizationName' value='Test Organization'/>" +
                "<add key='OrganizationURA' value='12345678'/><add key='LogPath' value='log'/><add key='OutPath' value='out'/>" +
                "</appSettings></configuration>");
            var startInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Organization.Token.Generator.dll"))
            {
                WorkingDirectory = _folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using var process = Process.Start(startInfo);
            // Closing stdin at once means any console read by the program gets end of input
            // instead of blocking the test.
            process.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full pipe buffer from stalling both
            // processes.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        private void AssertSignedToken((int ExitCode, string Output) run)
        {
            Assert.Equal(0, run.ExitCode);
            // The file name carries the URA from the settings, and Single fails if the run left no
            // token or more than one.
            var token = Assert.Single(Directory.GetFiles(Path.Combine(_folder, "out"), "org_12345678_*.xml"));
            // Path.Combine uses the platform separator, so the expected relative path matches what
            // the program prints on any OS.
            Assert.Contains("Signed token stored as " + Path.Combine("out", Path.GetFileName(token)) + Environment.NewLine + "Done.", run.Output);
            var text = File.ReadAllText(token);
            Assert.Contains("NameID>12345678<", text);
            Assert.Contains("AttributeValue>12345678<", text);
            Assert.Contains(">Test Organization<", text);
            Assert.Contains(">Zorgaanbieder Certificaat<", text);
            // No brace left in the text shows that every placeholder in the template was replaced.
            Assert.DoesNotContain("{", text);
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(text);
            var signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // Passing true checks only the signature against this certificate, not its chain.
            Assert.True(signedXml.CheckSignature(_certificate, true));
            Assert.NotEmpty(File.ReadAllText(Path.Combine(_folder, "log", "Nl.Aet.Cid.Client.Sdk.log")));
        }

        private void AssertFails((int ExitCode, string Output) run, int exitCode, string message)
        {
            Assert.Equal(exitCode, run.ExitCode);
            Assert.Contains(message, run.Output);
            // The out folder must not exist at all, so a failed run may not create it before it
            // fails.
            Assert.False(Directory.Exists(Path.Combine(_folder, "out")));
        }
    }
}
