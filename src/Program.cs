/*
 * Issues a signed XML token for the configured organization through the client SDK. Main reads the
 * settings, initializes the SDK instance manager, subscribes the event handlers, then opens an
 * attached session with a certificate found by thumbprint or loaded from a file. Once the session
 * opens, Sign fills the placeholders in Template.Xml and submits it, and the finished handler
 * writes the result under OutPath. The static fields are shared by every step, so Initialize must
 * run before InitializeCallbacks and both before Start.
 */
using Nl.Aet.Cid.Client.Sdk;
using Nl.Aet.Cid.Client.Sdk.Desktop;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Organization.Token.Generator
{
    class Program
    {
        private static IInstanceManager _instanceManager = null;
        private static ISessionManager _sessionManager = null;
        private static ITransactionManager _transactionManager = null;
        private static ConfigurationSection _configurationSection;

        static void Main(string[] args)
        {
            Initialize();
            InitializeCallbacks();

            // A thumbprint longer than ten characters takes precedence; otherwise the certificate
            // file is used if it exists, and File.Exists returns false for a null path.
            if (_configurationSection.CertificateThumbprint != null && _configurationSection.CertificateThumbprint.Length > 10)
                Start(_configurationSection.CertificateThumbprint);  
            else if(File.Exists(_configurationSection.CertificatePath))
                Start(_configurationSection.CertificatePath, _configurationSection.CertificatePassword);
            else
            {
                Console.WriteLine("No valid certificate thumbprint was configured and no valid certificate path was configured.");
                Console.ReadLine();
                return;
            }
            // Session opening and signing report back through the event handlers, so this read
            // keeps the console waiting until the user presses Enter.
            Console.ReadLine();
        }

        private static void InitializeCallbacks()
        {
            // Subscribing needs both managers; if either is null, the program stops through
            // HandleError.
            if (_sessionManager != null && _transactionManager != null)
            {
                _sessionManager.SessionOpenCancelled += SessionManager_SessionOpenCancelled;
                _sessionManager.SessionOpened += SessionManager_SessionOpened;
                _transactionManager.TransactionActionFinished += TransactionManager_TransactionActionFinished;
                _transactionManager.TransactionActionCancelled += TransactionManager_TransactionActionCancelled;
            }
            else
                HandleError("Cannot initialize callbacks.");
        }

        private static void TransactionManager_TransactionActionCancelled(object sender, TransactionCancelledEventArgs eventArgs)
        {
            // A cancelled signing action ends the program and shows the cancellation reason.
            HandleError("Cannot sign. " + eventArgs.Reason.ToString());
        }

        private static void Initialize()
        {
            _configurationSection = new ConfigurationSection();

            try
            {
                // Verbose logging goes to files under LogPath. No certificate store is given to
                // the SDK, because the certificate is passed to OpenAttached directly.
                var configuration = new Configuration(
                        logLevel: LogLevel.Verbose,
                        logTarget: LogTarget.File,
                        logPath: _configurationSection.LogPath,
                        certificateStore: null);

                // The SDK must be initialized before Instance() returns the manager whose session
                // and transaction managers are stored in the static fields.
                InstanceManager.Initialize(configuration, null);
                _instanceManager = InstanceManager.Instance();
                if (_instanceManager == null)
                    HandleError("Cannot instantiate instance manager.");
                _sessionManager = _instanceManager.SessionManager;
                _transactionManager = _instanceManager.TransactionManager;
            }
            catch (Exception e)
            {
                HandleError("Cannot instantiate instance manager." + e.Message);
            }
        }

        private static void Start(string certificatePath, string certificatePassword)
        {
            try
            {
                // HandleError exits the process, so a null certificate or a missing private key
                // stops execution before OpenAttached is reached.
                var certificate = CertificateHelper.OpenCertificateFile(certificatePath, certificatePassword);
                if (certificate == null)
                    HandleError("Could not open certificate using the specified file.");
                if (!certificate.HasPrivateKey)
                    HandleError("The specified certificates private key is inaccesible or not available.");
                // The outcome is reported through the SessionOpened or SessionOpenCancelled
                // handlers subscribed earlier.
                _sessionManager.OpenAttached(certificate);
            }
            catch (Exception e)
            {
                HandleError("An error occured while opening the certificate, please check the configured certificate filename and password. " + 
                    Environment.NewLine + e);
            }
        }

        private static void Start(string thumbprint)
        {
            try
            {
                // Same steps as the file overload, but the certificate comes from the user or
                // machine store.
                var certificate = CertificateHelper.OpenCertificateByThumbprint(thumbprint);
                if (certificate == null)
                    HandleError("Could not open certificate using the specified thumbprint.");
                if (!certificate.HasPrivateKey)
                    HandleError("The specified certificates private key is inaccesible.");
                _sessionManager.OpenAttached(certificate);
            }
            catch (Exception e)
            {
                HandleError("An error occured while opening the certificate, please check the configured certificate thumprint. " + 
                    Environment.NewLine + e);
            }
        }

        /// <summary>
        /// Shows the message, waits for Enter so it can be read, disposes the SDK instance if there
        /// is one, and exits with code 1; callers rely on it never returning.
        /// </summary>
        private static void HandleError(string error)
        {
            Console.WriteLine(error);
            Console.ReadLine();
            if (_instanceManager != null)
                _instanceManager.Dispose();
            Environment.Exit(1);
        }

        private static void Sign(Guid sessionId, SecureElement secureElement)
        {
            try
            {
                // The session's authentication certificate arrives Base64-encoded; its simple name
                // later fills the {DN} placeholder.
                var cert = new X509Certificate2(Convert.FromBase64String(secureElement.AuthenticationCertificate.RawValue));

                var xml = System.IO.File.ReadAllText("Template.Xml", Encoding.UTF8);

                // UTC time with milliseconds and a Z suffix, used for both {IssueInstant} and
                // {AuthnInstant}.
                var timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

                var final = xml.Replace("{IssueInstant}", timestamp);
                // The validity window starts one minute before now and ends ten years less a day
                // later: 120 months ahead, then one day back.
                var notBefore = DateTime.UtcNow.Subtract(new TimeSpan(0, 0, 1, 0)).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                final = final.Replace("{NotBefore}", notBefore);
                var notOnOrAfter = DateTime.UtcNow.AddMonths(120).AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                final = final.Replace("{NotOnOrAfter}", notOnOrAfter);

                // Replace substitutes every occurrence of a placeholder; the URA fills both {URA}
                // and {NameID}.
                final = final.Replace("{ID}", Guid.NewGuid().ToString());
                final = final.Replace("{URA}", _configurationSection.OrganizationURA);
                final = final.Replace("{DN}", cert.GetNameInfo(X509NameType.SimpleName, false));
                final = final.Replace("{NameID}", _configurationSection.OrganizationURA);
                final = final.Replace("{Organization}", _configurationSection.OrganizationName);
                final = final.Replace("{AuthnInstant}", timestamp);

                // Wraps the filled XML in a single request with a fresh correlation token and asks
                // for a SHA-256 hash.
                var signRequest = new SignDataRequestBag("token-3");
                signRequest.HashAlgorithm = "sha-256";
                var correlationToken = Guid.NewGuid().ToString();
                
                var request = new SignDataRequest(final, correlationToken);

                signRequest.Add(request);

                // The result arrives later in TransactionActionFinished or
                // TransactionActionCancelled.
                _transactionManager.Sign(sessionId, signRequest);
            } 
            catch (Exception e)
            {
                HandleError("Could not sign." +
                    Environment.NewLine + e);
            }
        }

        #region Callbacks
        private static void SessionManager_SessionOpened(object sender, SessionOpenedEventArgs args)
        {
            // Sign reports its own failures through HandleError; any other exception is discarded
            // here.
            try
            {
                Sign(args.SessionId, args.SecureElement);
            }
            catch (Exception)
            {
            }
        }

        private static void SessionManager_SessionOpenCancelled(object sender, SessionOpenCancelledEventArgs args)
        {
            HandleError("Could not open session.");
        }

        private static void TransactionManager_TransactionActionFinished(object sender, TransactionFinishedEventArgs args)
        {
            string outputPath;
            try
            {
                // CreateDirectory does nothing when the directory already exists.
                System.IO.Directory.CreateDirectory(_configurationSection.OutPath);
            }
            catch (Exception e)
            {
                HandleError("Could not create output directory." + e);
            }

            // The file name is org_, the URA, an underscore, local time as yyyyMMddHHmmss, then
            // .xml. Two results within the same second share one name, and AppendAllText then adds
            // to that file instead of replacing it.
            outputPath = Path.Combine(_configurationSection.OutPath, "org_" + _configurationSection.OrganizationURA + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml");
            try
            {                
                // Only the first entry of the signed bag is written, which matches the single
                // request that Sign submits.
                File.AppendAllText(outputPath, args.SignedDataBag.Values.First().Data);
            }
            catch(Exception e)
            {
                HandleError("Could not create output file." + e);
            }
            Console.WriteLine("Signed token stored as " + outputPath);
            Console.WriteLine("Done.");
        }
        #endregion
    }
}
