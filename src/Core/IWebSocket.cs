using System;

namespace TriMesh.Core
{
    /// <summary>
    /// Hub connection failures, enough for the driver to say why it isn't connecting rather than just that
    /// it isn't.
    /// </summary>
    public enum ConnectFailureKind
    {
        /// <summary>The hub's name didn't resolve.</summary>
        NameNotFound,
        /// <summary>Nothing answered that name.</summary>
        Unreachable,
        /// <summary>The hub didn't answer in time.</summary>
        TimedOut,
        /// <summary>A connection wasn't possible.</summary>
        NoAnswer,
        /// <summary>The hub's certificate was rejected.</summary>
        CertificateRejected,
        /// <summary>Some other secure-socket (TLS) handshake failure.</summary>
        SecureConnectionFailed,
        /// <summary>The hub answered with an HTTP status instead of an upgrade.</summary>
        HttpStatus,
        /// <summary>What came back wasn't a WebSocket.</summary>
        NotAWebSocket,
        /// <summary>The connection closed while trying to open.</summary>
        Closed
    }

    /// <summary>
    /// One client WebSocket, text frames only.
    /// </summary>
    public interface IWebSocket : IDisposable
    {
        /// <summary>
        /// Begins receiving: each completed text message goes to onText, and onClosed fires with the
        /// close reason.
        /// </summary>
        void Start(Action<string> onText, Action<string> onClosed);

        /// <summary>
        /// Sends one text message. False if it was not sent.
        /// </summary>
        bool SendText(string text);

        /// <summary>
        /// Closes the socket.
        /// </summary>
        void Close();

        /// <summary>
        /// What this socket says about its transport's certificate check, for diagnostics.
        /// </summary>
        string CertificateNote { get; }
    }

    /// <summary>
    /// Opens client connections to controllers.
    /// </summary>
    public interface IWebSocketConnector
    {
        /// <summary>
        /// The returned socket is IDisposable, so whoever calls Connect owns it and disposes it
        /// when finished.
        /// </summary>
        IWebSocket Connect(WebSocketRequest request);
    }
}
