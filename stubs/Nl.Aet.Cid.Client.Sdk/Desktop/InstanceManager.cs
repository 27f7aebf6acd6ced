// Stand-in for the Nl.Aet.Cid.Client.Sdk client SDK's instance manager. A session opens on a certificate
// that holds its private key, not on a smart card, and Sign puts an enveloped XML signature (RSA-SHA256)
// made with that key on each request's data. Events are raised before the call returns.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Nl.Aet.Cid.Client.Sdk.Desktop
{
    public sealed class InstanceManager : IInstanceManager, ISessionManager, ITransactionManager
    {
        private static InstanceManager _instance;
        private readonly Dictionary<Guid, X509Certificate2> _sessions = new Dictionary<Guid, X509Certificate2>();
        private readonly string _logPath;

        private InstanceManager(Configuration configuration)
        {
            _logPath = configuration.LogPath;
        }

        public event EventHandler<SessionOpenedEventArgs> SessionOpened;

        public event EventHandler<SessionOpenCancelledEventArgs> SessionOpenCancelled;

        public event EventHandler<TransactionFinishedEventArgs> TransactionActionFinished;

        public event EventHandler<TransactionCancelledEventArgs> TransactionActionCancelled;

        public ISessionManager SessionManager => this;

        public ITransactionManager TransactionManager => this;

        public static void Initialize(Configuration configuration, object options)
        {
            _instance = new InstanceManager(configuration);
        }

        public static IInstanceManager Instance()
        {
            return _instance;
        }

        public void OpenAttached(X509Certificate2 certificate)
        {
            if (certificate == null || !certificate.HasPrivateKey)
            {
                Log("Session open cancelled: no certificate with a private key.");
                SessionOpenCancelled?.Invoke(this, new SessionOpenCancelledEventArgs());
                return;
            }
            var sessionId = Guid.NewGuid();
            _sessions[sessionId] = certificate;
            Log("Session " + sessionId + " opened for " + certificate.Subject + ".");
            var secureElement = new SecureElement { AuthenticationCertificate = new Certificate { RawValue = Convert.ToBase64String(certificate.RawData) } };
            SessionOpened?.Invoke(this, new SessionOpenedEventArgs { SessionId = sessionId, SecureElement = secureElement });
        }

        public void Sign(Guid sessionId, SignDataRequestBag signDataRequestBag)
        {
            if (!_sessions.TryGetValue(sessionId, out var certificate))
            {
                Cancel("Unknown session " + sessionId + ".");
                return;
            }
            if (signDataRequestBag.HashAlgorithm != "sha-256")
            {
                Cancel("Unsupported hash algorithm " + signDataRequestBag.HashAlgorithm + ".");
                return;
            }
            Dictionary<string, SignedData> signedDataBag;
            try
            {
                signedDataBag = signDataRequestBag.ToDictionary(request => request.CorrelationToken, request => new SignedData { Data = SignXml(request.Data, certificate) });
            }
            catch (XmlException e)
            {
                Cancel("The data is not XML: " + e.Message);
                return;
            }
            Log("Transaction " + signDataRequestBag.Name + " finished: " + signedDataBag.Count + " signed.");
            TransactionActionFinished?.Invoke(this, new TransactionFinishedEventArgs { SignedDataBag = signedDataBag });
        }

        public void Dispose()
        {
            _sessions.Clear();
        }

        private static string SignXml(string data, X509Certificate2 certificate)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(data);
            var signedXml = new SignedXml(document) { SigningKey = certificate.GetRSAPrivateKey() };
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            return document.OuterXml;
        }

        private void Cancel(string reason)
        {
            Log("Transaction cancelled: " + reason);
            TransactionActionCancelled?.Invoke(this, new TransactionCancelledEventArgs { Reason = reason });
        }

        private void Log(string message)
        {
            Directory.CreateDirectory(_logPath);
            File.AppendAllText(Path.Combine(_logPath, "Nl.Aet.Cid.Client.Sdk.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
        }
    }
}
