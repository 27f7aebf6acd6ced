// Stand-in for the Nl.Aet.Cid.Client.Sdk client SDK, which no package registry serves. It holds only the
// types and members that Organization.Token.Generator calls; Desktop/InstanceManager.cs does the work.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Nl.Aet.Cid.Client.Sdk
{
    public enum LogLevel
    {
        Verbose
    }

    public enum LogTarget
    {
        File
    }

    public class Configuration
    {
        public Configuration(LogLevel logLevel, LogTarget logTarget, string logPath, X509Store certificateStore)
        {
            LogPath = logPath;
        }

        internal string LogPath { get; }
    }

    public interface IInstanceManager : IDisposable
    {
        ISessionManager SessionManager { get; }

        ITransactionManager TransactionManager { get; }
    }

    public interface ISessionManager
    {
        event EventHandler<SessionOpenedEventArgs> SessionOpened;

        event EventHandler<SessionOpenCancelledEventArgs> SessionOpenCancelled;

        void OpenAttached(X509Certificate2 certificate);
    }

    public interface ITransactionManager
    {
        event EventHandler<TransactionFinishedEventArgs> TransactionActionFinished;

        event EventHandler<TransactionCancelledEventArgs> TransactionActionCancelled;

        void Sign(Guid sessionId, SignDataRequestBag signDataRequestBag);
    }

    public class SessionOpenedEventArgs : EventArgs
    {
        public Guid SessionId { get; internal set; }

        public SecureElement SecureElement { get; internal set; }
    }

    public class SessionOpenCancelledEventArgs : EventArgs
    {
    }

    public class SecureElement
    {
        public Certificate AuthenticationCertificate { get; internal set; }
    }

    public class Certificate
    {
        public string RawValue { get; internal set; }
    }

    public class TransactionFinishedEventArgs : EventArgs
    {
        public Dictionary<string, SignedData> SignedDataBag { get; internal set; }
    }

    public class TransactionCancelledEventArgs : EventArgs
    {
        public string Reason { get; internal set; }
    }

    public class SignedData
    {
        public string Data { get; internal set; }
    }

    public class SignDataRequestBag : List<SignDataRequest>
    {
        public SignDataRequestBag(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string HashAlgorithm { get; set; }
    }

    public class SignDataRequest
    {
        public SignDataRequest(string data, string correlationToken)
        {
            Data = data;
            CorrelationToken = correlationToken;
        }

        public string Data { get; }

        public string CorrelationToken { get; }
    }
}
