/*
 * Opens a client WebSocket over TLS to a bridge and returns an open connection, or throws a
 * ConnectFailure that names why not. Connect runs its steps in a fixed order. OpenTcp resolves the
 * host and tries its addresses under one deadline. TLS is then negotiated, with the request's
 * certificate policy deciding trust. Only after that are the upgrade request and its bearer token
 * written and the 101 answer checked. A Watchdog bounds the TLS and upgrade steps by closing the
 * socket, per-read socket timeouts bound each step, and Classify turns any failure into the most
 * telling ConnectFailure.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TriMesh.Core;

/// <summary>Everything needed to open one connection to a bridge.</summary>
public sealed class WebSocketRequest
{
    /// <summary>
    /// The defaults give an HTTPS-port connection to /api/ws that trusts bridge certificates, with
    /// 10-second bounds on connecting, the handshake and writes.
    /// </summary>
    public WebSocketRequest()
    {
        Port = 443;
        Path = "/api/ws";
        Certificates = CertificatePolicy.SiBridge();
        ConnectTimeout = TimeSpan.FromSeconds(10);
        HandshakeTimeout = TimeSpan.FromSeconds(10);
        WriteTimeout = TimeSpan.FromSeconds(10);
        // 32 MiB, passed on as the connection's message size limit.
        MaxMessageBytes = 32 * 1024 * 1024;
    }

    /// <summary>Address or name. No default, no scheme; the caller decides.</summary>
    public string Host { get; set; }

    public int Port { get; set; }
    public string Path { get; set; }

    /// <summary>The credential, sent as a header.</summary>
    public string BearerToken { get; set; }

    public string UserAgent { get; set; }
    public CertificatePolicy Certificates { get; set; }

    /// <summary>
    /// Covers name lookup and the TCP connects to every resolved address together, not each one
    /// separately.
    /// </summary>
    public TimeSpan ConnectTimeout { get; set; }

    /// <summary>
    /// Bounds each socket read and write during the handshake. Twice this value bounds the whole
    /// TLS-plus-upgrade exchange; for example, 10 seconds gives a 20-second watchdog.
    /// </summary>
    public TimeSpan HandshakeTimeout { get; set; }

    /// <summary>Applies to sending once the connection is open.</summary>
    public TimeSpan WriteTimeout { get; set; }

    public int MaxMessageBytes { get; set; }

    /// <summary>
    /// Leaves the socket's read and write timeouts unbounded during the
    /// handshake; otherwise they are set to <see cref="HandshakeTimeout"/>.
    /// </summary>
    internal bool IgnoreSocketTimeouts { get; set; }
}

/// <summary>
/// WebSocket (RFC 6455) over TLS, at the byte level. Opens a TCP connection,
/// negotiates TLS with the request's <see cref="CertificatePolicy"/>, and
/// only then offers the WebSocket upgrade: the credential rides that request,
/// so it must not go out before the server's identity has been checked.
/// </summary>
public sealed class WebSocketConnector : IWebSocketConnector
{
    /// <summary>
    /// The fixed GUID that RFC 6455 appends to the client key before hashing to form
    /// Sec-WebSocket-Accept.
    /// </summary>
    private const string AcceptMagic = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
    /// <summary>
    /// Caps each answer line, the whole answer head, and the size of BufferedInput's buffer.
    /// </summary>
    internal const int MaxResponseHead = 16 * 1024;

    /// <summary>The only protocol the connection may use.</summary>
    internal static SslProtocols TlsProtocols = SslProtocols.Tls12;

    public IWebSocket Connect(WebSocketRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrEmpty(request.Host))
            throw new ArgumentException("no host to connect to");
        // Control characters such as CR or LF would split the Authorization header, so they are
        // refused before any socket is opened.
        if (request.BearerToken != null && HasLineBreakOrControl(request.BearerToken))
            throw new ArgumentException("the token contains characters that cannot go in a header");

        var tcp = OpenTcp(request);
        SslStream secure = null;
        CertificateVerdict verdict = null;

        // AuthenticateAsClient has no timeout parameter, so the whole handshake
        // gets a watchdog of twice the handshake bound; on expiry the socket is
        // closed and the pending operation unblocks.
        var tlsBound = TimeSpan.FromTicks(request.HandshakeTimeout.Ticks * 2);
        // The countdown starts here, so TLS, sending the upgrade and reading the answer all share
        // the one budget until Disarm.
        using var watchdog = new Watchdog(tlsBound, () => tcp.Close());
        try
        {
            var raw = tcp.GetStream();
            // Infinite is -1; otherwise the bound is in milliseconds, for example 10 seconds
            // becomes 10000.
            var socketBound = request.IgnoreSocketTimeouts
                ? System.Threading.Timeout.Infinite
                : (int)request.HandshakeTimeout.TotalMilliseconds;
            raw.ReadTimeout = socketBound;
            raw.WriteTimeout = socketBound;

            // A request whose Certificates was set to null still gets the bridge policy.
            var policy = request.Certificates ?? CertificatePolicy.SiBridge();
            secure = new SslStream(raw, leaveInnerStreamOpen: false,
                (_, cert, chain, errors) =>
                {
                    // Gathers every certificate from the platform-built chain and its extra store.
                    // The list stays empty when no chain was given.
                    var intermediates = new System.Collections.Generic.List<X509Certificate>();
                    if (chain != null)
                    {
                        foreach (var element in chain.ChainElements)
                            intermediates.Add(element.Certificate);
                        foreach (var extra in chain.ChainPolicy.ExtraStore)
                            intermediates.Add(extra);
                    }

                    // The callback ignores the platform's errors value, so only the policy's
                    // verdict decides acceptance. The verdict is kept for Classify and for the
                    // connection's note.
                    verdict = policy.Check(cert, intermediates, DateTime.UtcNow);
                    return verdict.Trusted;
                });
            // Host is sent as the target name. No client certificates are offered, and the final
            // false turns off revocation checking.
            secure.AuthenticateAsClient(request.Host, null, TlsProtocols, false);

            var key = NewKey();
            SendUpgrade(secure, request, key);

            var input = new BufferedInput(secure);
            // The key is checked against the answer's Sec-WebSocket-Accept to prove the server
            // took part in this particular upgrade.
            ReadUpgradeAnswer(input, key);

            // A handshake that completes only after its budget is no handshake.
            if (!watchdog.Disarm())
                throw new ConnectFailure(ConnectFailureKind.NoAnswer,
                    "the handshake finished too late");

            // Once the connection is open, reads wait indefinitely for the next message, while
            // writes are bounded by WriteTimeout.
            raw.ReadTimeout = Timeout.Infinite;
            raw.WriteTimeout = (int)request.WriteTimeout.TotalMilliseconds;

            // The BufferedInput is handed on because it may already hold bytes read past the
            // answer head, which belong to the first frames.
            return new WebSocketConnection(tcp, secure, input,
                request.MaxMessageBytes, verdict != null ? verdict.Note : null);
        }
        catch (Exception ex)
        {
            // Disposing secure also closes raw, since the inner stream is not left open. tcp is
            // still closed, because secure is null if the failure came first.
            secure?.Dispose();
            tcp.Close();
            // Fired is read here, before the using statement disposes the watchdog.
            throw Classify(ex, verdict, watchdog.Fired, tlsBound);
        }
    }

    // ---- failure classification ---------------------------------------------

    private static ConnectFailure Classify(Exception ex, CertificateVerdict verdict,
        bool watchdogFired, TimeSpan allowed)
    {
        // The certificate verdict is checked first because a rejected certificate makes
        // AuthenticateAsClient throw a generic AuthenticationException. The watchdog comes next
        // because closing the socket surfaces as IOException or ObjectDisposedException.
        if (verdict != null && !verdict.Trusted)
            return new ConnectFailure(ConnectFailureKind.CertificateRejected, verdict.Reason);

        if (watchdogFired)
            return new ConnectFailure(ConnectFailureKind.NoAnswer,
                "no answer within " + Seconds(allowed) + " of connecting");

        // Failures already named by the steps, such as an HTTP status or a bad accept key, pass
        // through unchanged.
        if (ex is ConnectFailure typed) return typed;

        if (ex is AuthenticationException)
        {
            // AuthenticateAsClient wraps several distinct failures in a generic
            // AuthenticationException; the innermost message names the real one.
            return new ConnectFailure(ConnectFailureKind.SecureConnectionFailed, Innermost(ex));
        }

        if (ex is IOException io) return HandshakeIoFailure(io, "secure handshake");

        if (ex is ObjectDisposedException)
            return new ConnectFailure(ConnectFailureKind.Closed,
                "the connection closed during the handshake");

        return new ConnectFailure(ConnectFailureKind.Closed,
            ex.GetType().Name + ": " + Innermost(ex));
    }

    // ---- TCP ------------------------------------------------------------------

    private static TcpClient OpenTcp(WebSocketRequest request)
    {
        // One budget for the whole thing, so a name that resolves to several
        // addresses cannot multiply the wait.
        var deadline = DateTime.UtcNow + request.ConnectTimeout;
        // Lookup gets the full ConnectTimeout but uses up the shared deadline, so a slow lookup
        // leaves less time for connecting.
        var addresses = Resolve(request.Host, request.ConnectTimeout);

        ConnectFailure last = null;
        // Addresses are tried in order, and the first one that connects wins. For example, with a
        // 10-second budget, if the first address takes 7 seconds to fail, the second gets the
        // remaining 3.
        foreach (var address in addresses)
        {
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) break;

            var tcp = new TcpClient(address.AddressFamily) { NoDelay = true };
            try
            {
                var task = tcp.ConnectAsync(address, request.Port);
                // If Wait times out, the connect is abandoned, so its later fault is marked
                // observed here.
                Observe(task);
                if (task.Wait(remaining)) return tcp;

                // The message quotes the full ConnectTimeout, not the remaining slice that
                // actually ran out.
                last = new ConnectFailure(ConnectFailureKind.NoAnswer,
                    "no answer from " + address + " within " + Seconds(request.ConnectTimeout));
            }
            catch (AggregateException ae)
            {
                // Wait wraps the socket's fault in an AggregateException, so the inner exception
                // is what gets classified.
                last = SocketFailure(ae.InnerException, address);
            }
            catch (SocketException se)
            {
                last = SocketFailure(se, address);
            }
            // Closing the client also aborts a connect still pending after a timed-out Wait.
            tcp.Close();
        }

        // last is null only when no address was tried, which happens when the deadline had already
        // passed after lookup.
        throw last ?? new ConnectFailure(ConnectFailureKind.TimedOut,
            "no answer within " + Seconds(request.ConnectTimeout));
    }

    private static IPAddress[] Resolve(string host, TimeSpan timeout)
    {
        // An address literal needs no lookup.
        if (IPAddress.TryParse(host, out var literal)) return new[] { literal };

        try
        {
            var task = Dns.GetHostAddressesAsync(host);
            Observe(task);
            // This ConnectFailure is not caught by the catches below, so it reaches the caller as
            // thrown.
            if (!task.Wait(timeout))
                throw new ConnectFailure(ConnectFailureKind.NameNotFound,
                    "looking up " + host + " took too long");

            // IPv4 addresses first, then IPv6.
            var ordered = new System.Collections.Generic.List<IPAddress>();
            // Addresses of any other family are dropped.
            foreach (var address in task.Result)
                if (address.AddressFamily == AddressFamily.InterNetwork) ordered.Add(address);
            foreach (var address in task.Result)
                if (address.AddressFamily == AddressFamily.InterNetworkV6) ordered.Add(address);

            if (ordered.Count == 0)
                throw new ConnectFailure(ConnectFailureKind.NameNotFound,
                    host + " has no network address");
            return ordered.ToArray();
        }
        catch (AggregateException ae)
        {
            throw new ConnectFailure(ConnectFailureKind.NameNotFound,
                "could not look up " + host + " (" + Innermost(ae) + ")");
        }
        catch (SocketException se)
        {
            throw new ConnectFailure(ConnectFailureKind.NameNotFound,
                "could not look up " + host + " (" + se.Message + ")");
        }
    }

    /// <summary>Names why a connection to one address could not be made.</summary>
    private static ConnectFailure SocketFailure(Exception ex, IPAddress address)
    {
        // A refused or unroutable connect falls to the default case, which reports the raw
        // SocketError name.
        if (ex is SocketException se)
        {
            switch (se.SocketErrorCode)
            {
                case SocketError.TimedOut:
                    return new ConnectFailure(ConnectFailureKind.NoAnswer,
                        "no answer from " + address);
                case SocketError.HostNotFound:
                case SocketError.NoData:
                    return new ConnectFailure(ConnectFailureKind.NameNotFound,
                        "address not found: " + address);
                default:
                    return new ConnectFailure(ConnectFailureKind.Unreachable,
                        address + ": " + se.SocketErrorCode);
            }
        }
        return new ConnectFailure(ConnectFailureKind.Unreachable,
            address + ": " + (ex?.Message ?? "unknown error"));
    }

    /// <summary>
    /// A read or write that a <see cref="NetworkStream"/> timeout interrupted
    /// surfaces as an IOException whose inner is a SocketException carrying
    /// TimedOut; without a socket error the message is checked instead.
    /// </summary>
    private static ConnectFailure HandshakeIoFailure(IOException ex, string stage)
    {
        if (ex.InnerException is SocketException se &&
            se.SocketErrorCode == SocketError.TimedOut)
            return new ConnectFailure(ConnectFailureKind.NoAnswer, "no answer during the " + stage);

        // The message is checked only when there is no socket error to go by, so a SocketException
        // with another code is always treated as Closed.
        if (!(ex.InnerException is SocketException) &&
            ex.Message.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0)
            return new ConnectFailure(ConnectFailureKind.NoAnswer, "no answer during the " + stage);

        return new ConnectFailure(ConnectFailureKind.Closed,
            "connection closed during the " + stage + " (" + ex.Message + ")");
    }

    // ---- the upgrade ----------------------------------------------------------

    private static void SendUpgrade(Stream stream, WebSocketRequest request, string key)
    {
        var requestText = new StringBuilder();
        // An empty or null Path requests the root.
        requestText.Append("GET ").Append(string.IsNullOrEmpty(request.Path) ? "/" : request.Path)
            .Append(" HTTP/1.1\r\n");
        requestText.Append("Host: ").Append(HostHeader(request.Host, request.Port)).Append("\r\n");
        requestText.Append("Upgrade: websocket\r\n");
        requestText.Append("Connection: Upgrade\r\n");
        requestText.Append("Sec-WebSocket-Key: ").Append(key).Append("\r\n");
        requestText.Append("Sec-WebSocket-Version: 13\r\n");
        // A null or empty token sends no Authorization header at all.
        if (!string.IsNullOrEmpty(request.BearerToken))
            requestText.Append("Authorization: Bearer ").Append(request.BearerToken).Append("\r\n");
        if (!string.IsNullOrEmpty(request.UserAgent))
            requestText.Append("User-Agent: ").Append(request.UserAgent).Append("\r\n");
        // The blank line ends the request head; no body follows.
        requestText.Append("\r\n");

        var bytes = Encoding.UTF8.GetBytes(requestText.ToString());
        try
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
        catch (IOException ex)
        {
            throw HandshakeIoFailure(ex, "connection request");
        }
    }

    /// <summary>
    /// Reads the status line and headers one line at a time, then checks the status code, the
    /// Upgrade header and the accept key, in that order.
    /// </summary>
    private static void ReadUpgradeAnswer(BufferedInput input, string key)
    {
        string status;
        var headers = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            status = input.ReadLine(MaxResponseHead);
            // The status line is counted without its line end, and each header line with 2 extra
            // bytes for CRLF. The running total trips the size cap even when every line is short
            // on its own.
            var consumed = status.Length;
            while (true)
            {
                var line = input.ReadLine(MaxResponseHead);
                consumed += line.Length + 2;
                if (consumed > MaxResponseHead)
                    throw new ConnectFailure(ConnectFailureKind.NotAWebSocket,
                        "the answer's headers are far too long");
                // The blank line that ends the head is checked after the size test, so it also
                // counts toward the cap.
                if (line.Length == 0) break;

                var colon = line.IndexOf(':');
                // A line without a name before the colon is skipped. Header names match regardless
                // of case, and a repeated name keeps its last value.
                if (colon > 0)
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
        }
        catch (EndOfStreamException)
        {
            throw new ConnectFailure(ConnectFailureKind.Closed,
                "the bridge closed the connection instead of answering");
        }
        catch (IOException ex)
        {
            throw HandshakeIoFailure(ex, "connection request");
        }

        // At most three parts are made, so the reason phrase keeps its spaces: "HTTP/1.1 101
        // Switching Protocols" gives "HTTP/1.1", "101" and "Switching Protocols".
        var parts = status.Split(new[] { ' ' }, 3);
        // NumberStyles.None accepts digits only, with no sign or spaces.
        if (parts.Length < 2 || !parts[0].StartsWith("HTTP/", StringComparison.Ordinal)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var code))
            throw new ConnectFailure(ConnectFailureKind.NotAWebSocket, "the answer was not HTTP");

        if (code != 101)
        {
            var reason = parts.Length > 2 ? parts[2] : "";
            // For example, "HTTP/1.1 401 Unauthorized" becomes an HttpStatus failure that carries
            // 401.
            throw new ConnectFailure(ConnectFailureKind.HttpStatus,
                "the bridge answered HTTP " + code + (reason.Length > 0 ? " " + reason : ""), code);
        }

        if (!headers.TryGetValue("Upgrade", out var upgrade) ||
            !string.Equals(upgrade, "websocket", StringComparison.OrdinalIgnoreCase))
            throw new ConnectFailure(ConnectFailureKind.NotAWebSocket,
                "the answer did not agree to a WebSocket");

        // An ordinal comparison of the Base64 text is used, since case matters in Base64.
        if (!headers.TryGetValue("Sec-WebSocket-Accept", out var accepted) ||
            accepted != ExpectedAccept(key))
            throw new ConnectFailure(ConnectFailureKind.NotAWebSocket,
                "the answer's WebSocket key did not match");
    }

    /// <summary>
    /// Hashes the key with the magic GUID appended using SHA-1 and returns the Base64 form, which
    /// is the value a conforming server must echo.
    /// </summary>
    internal static string ExpectedAccept(string key)
    {
        using (var sha = SHA1.Create())
            return Convert.ToBase64String(sha.ComputeHash(
                Encoding.ASCII.GetBytes(key + AcceptMagic)));
    }

    /// <summary>
    /// Sixteen random bytes encode as 24 Base64 characters ending in "==".
    /// </summary>
    private static string NewKey()
    {
        var raw = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
        return Convert.ToBase64String(raw);
    }

    /// <summary>
    /// For example, "fe80::1" on port 8443 gives "[fe80::1]:8443", and "bridge.local" on port 443
    /// gives "bridge.local" with no port.
    /// </summary>
    private static string HostHeader(string host, int port)
    {
        var text = host;
        // An IPv6 literal has to be bracketed, or the port looks like part of it.
        if (text.IndexOf(':') >= 0 && !text.StartsWith("[", StringComparison.Ordinal))
            text = "[" + text + "]";
        return port == 443 ? text : text + ":" + port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Checks every character below space, and DEL.
    /// </summary>
    private static bool HasLineBreakOrControl(string s)
    {
        foreach (var c in s)
            if (c < 0x20 || c == 0x7F) return true;
        return false;
    }

    /// <summary>
    /// Reading Exception marks a faulted task's error as observed, so an abandoned task does not
    /// raise an unobserved-task exception later.
    /// </summary>
    private static void Observe(Task task)
    {
        task.ContinueWith(t => { var ignored = t.Exception; },
            TaskContinuationOptions.OnlyOnFaulted);
    }

    internal static string Innermost(Exception ex)
    {
        while (ex.InnerException != null) ex = ex.InnerException;
        return ex.Message;
    }

    /// <summary>
    /// The value is rounded to the nearest whole second, for example 2.6 seconds gives "3 seconds".
    /// Math.Round rounds halves to even, so 2.5 seconds gives "2 seconds".
    /// </summary>
    private static string Seconds(TimeSpan t) =>
        ((int)Math.Round(t.TotalSeconds)).ToString(CultureInfo.InvariantCulture) + " seconds";
}

/// <summary>Buffered reads over the connection's stream, for the upgrade answer and what follows it.</summary>
internal sealed class BufferedInput
{
    private readonly Stream stream;
    private readonly byte[] buffer = new byte[WebSocketConnector.MaxResponseHead];
    /// <summary>
    /// The unread bytes are buffer[start..end); the buffer is refilled only when start equals end.
    /// </summary>
    private int start;
    private int end;

    public BufferedInput(Stream stream) { this.stream = stream; }

    /// <summary>
    /// Returns 0 to 255 and never -1; the end of the stream throws from Fill instead.
    /// </summary>
    public int ReadByte()
    {
        if (start == end) Fill();
        return buffer[start++];
    }

    /// <summary>
    /// Drains buffered bytes first and only then reads the stream, so bytes left over from the
    /// upgrade answer are not lost.
    /// </summary>
    public void ReadExactly(byte[] target, int offset, int count)
    {
        while (count > 0)
        {
            if (start == end) Fill();
            var take = Math.Min(count, end - start);
            Buffer.BlockCopy(buffer, start, target, offset, take);
            start += take;
            offset += take;
            count -= take;
        }
    }

    /// <summary>
    /// A line ends at LF, and one CR before it is dropped, so a bare LF is also accepted.
    /// </summary>
    public string ReadLine(int maxLength)
    {
        var line = new System.Collections.Generic.List<byte>();
        while (true)
        {
            var b = ReadByte();
            if (b == '\n')
            {
                if (line.Count > 0 && line[line.Count - 1] == '\r')
                    line.RemoveAt(line.Count - 1);
                // ASCII decoding turns any byte above 0x7F into '?'.
                return Encoding.ASCII.GetString(line.ToArray());
            }
            line.Add((byte)b);
            // The check runs after each added byte, so a line of maxLength + 1 bytes, counting a
            // trailing CR, throws.
            if (line.Count > maxLength)
                throw new ConnectFailure(ConnectFailureKind.NotAWebSocket,
                    "the answer is not HTTP (line too long)");
        }
    }

    private void Fill()
    {
        start = 0;
        // Fill is called only when the buffer is empty, so overwriting it from index 0 loses
        // nothing.
        end = stream.Read(buffer, 0, buffer.Length);
        if (end <= 0)
        {
            // end is reset to 0 so that start == end stays true after the throw.
            end = 0;
            throw new EndOfStreamException();
        }
    }
}

/// <summary>
/// A timer that bounds the part of a connect that has no timeout of its own.
/// Disarm and Fire are decided under a lock so the action cannot run after
/// Connect has returned, and cannot be missed either.
/// </summary>
internal sealed class Watchdog : IDisposable
{
    private readonly Action onFire;
    private readonly Timer timer;
    private readonly object gate = new object();
    /// <summary>
    /// A state leaves 0 only once: either to disarmed or to fired, whichever comes first under the
    /// lock.
    /// </summary>
    private int state; // 0 = armed, 1 = disarmed, 2 = fired

    public Watchdog(TimeSpan after, Action onFire)
    {
        this.onFire = onFire;
        // The timer fires once, on a thread-pool thread, because the period is infinite.
        timer = new Timer(Fire, null, after, Timeout.InfiniteTimeSpan);
    }

    public bool Fired { get { lock (gate) return state == 2; } }

    /// <summary>False when the action has already started; True when it never will.</summary>
    public bool Disarm()
    {
        // Calling Disarm again after a successful disarm still returns true, which is why Dispose
        // can call it safely after Connect has.
        lock (gate)
        {
            if (state == 0) state = 1;
            return state == 1;
        }
    }

    private void Fire(object ignored)
    {
        lock (gate)
        {
            if (state != 0) return;
            state = 2;
        }
        // The action runs outside the lock, so Disarm never waits on it. Its exceptions are
        // swallowed because nothing on the timer thread could handle them.
        try { onFire(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Disarming before disposal stops a timer callback that is already queued from running the
    /// action.
    /// </summary>
    public void Dispose() { Disarm(); timer.Dispose(); }
}
