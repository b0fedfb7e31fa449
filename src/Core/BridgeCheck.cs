/*
 * Probes bridge settings once and reports whether the bridge took them, how settled that answer
 * is, and which setting is to blame. Address and token are first checked locally, with no network
 * traffic. Then a WebSocket connect runs on a thread-pool thread while the caller waits at most a
 * budget. Attempt is the only state shared between the two threads and is guarded by a lock. If
 * the caller gives up first, the worker thread closes any socket that arrives late.
 */
using System;
using System.Threading;

namespace TriMesh.Core
{
    public static class BridgeCheck
    {
        /// <summary>
        /// Wait is set as both the connect and handshake timeout on the request. Budget bounds how
        /// long Run blocks overall.
        /// </summary>
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(4);
        public static readonly TimeSpan Budget = TimeSpan.FromSeconds(5);

        public static Result Run(BridgeSettings settings)
        {
            return Run(settings, new WebSocketConnector(), null, Budget);
        }

        /// <summary>
        /// Lets the caller supply the connector and the certificate-policy factory. The public
        /// overload passes a null factory.
        /// </summary>
        internal static Result Run(BridgeSettings settings, IWebSocketConnector connector, Func<CertificateCheck, CertificatePolicy> policyFor)
        {
            return Run(settings, connector, policyFor, Budget);
        }

        internal static Result Run(BridgeSettings settings, IWebSocketConnector connector, Func<CertificateCheck, CertificatePolicy> policyFor, TimeSpan budget)
        {
            if (settings == null) throw new ArgumentNullException("settings");

            string host;
            int port;
            string problem = BridgeClient.CheckAddress(settings.Address, out host, out port);
            // Local validation failures are definite and name the offending setting.
            if (problem != null) return new Result(false, true, BridgeSetting.Address, problem);

            problem = BridgeClient.CheckToken(settings.Token);
            if (problem != null) return new Result(false, true, BridgeSetting.Token, problem);

            string address = BridgeSettings.Trim(settings.Address);
            WebSocketRequest request = BridgeClient.BuildRequest(settings, policyFor, out problem);
            request.ConnectTimeout = Wait;
            request.HandshakeTimeout = Wait;

            Attempt attempt = new Attempt(connector, request);
            // Connecting off-thread means the caller's wait is bounded by the budget however long
            // Connect itself blocks.
            ThreadPool.QueueUserWorkItem(_ => attempt.Run());

            // On timeout the result is not definite and names no setting. WaitFor has already
            // marked the attempt abandoned, so Run will hang up a socket that connects later.
            if (!attempt.WaitFor(budget))
                return new Result(false, false, BridgeSetting.None, "The bridge at " + address + " did not answer within a few seconds.");

            // Only ConnectFailure is mapped to a specific setting. Any other exception gives a
            // generic message with its text.
            ConnectFailure failure = attempt.Failure as ConnectFailure;
            if (failure != null) return Refused(failure, address);

            if (attempt.Failure != null)
                return new Result(false, false, BridgeSetting.None, "Could not connect to the bridge at " + address + " (" + attempt.Failure.Message + ").");

            // Success needs only the completed handshake, so the probe socket is closed at once.
            HangUp(attempt.Socket);
            return new Result(true, true, BridgeSetting.None, null);
        }

        /// <summary>
        /// Close errors are swallowed because the outcome is already decided by then.
        /// </summary>
        private static void HangUp(IWebSocket ws)
        {
            if (ws == null) return;
            try
            {
                ws.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Maps refusals: HTTP 401 or 403 blame the token and 404 the address, both definite. Other
        /// statuses are not definite. A rejected certificate blames the certificate check and a
        /// non-WebSocket answer the address, both definite. A name that isn't found blames the
        /// address but is not definite.
        /// </summary>
        private static Result Refused(ConnectFailure f, string address)
        {
            string words = BridgeClient.DescribeFailure(f, address);
            switch (f.Kind)
            {
                case ConnectFailureKind.HttpStatus:
                    if (f.HttpStatus == 401 || f.HttpStatus == 403)
                        return new Result(false, true, BridgeSetting.Token, words);
                    if (f.HttpStatus == 404)
                        return new Result(false, true, BridgeSetting.Address, words);
                    return new Result(false, false, BridgeSetting.None, words);
                case ConnectFailureKind.CertificateRejected:
                    return new Result(false, true, BridgeSetting.CertificateCheck, words);
                case ConnectFailureKind.NotAWebSocket:
                    return new Result(false, true, BridgeSetting.Address, words);
                case ConnectFailureKind.NameNotFound:
                    return new Result(false, false, BridgeSetting.Address, words);
                default:
                    return new Result(false, false, BridgeSetting.None, words);
            }
        }

        /// <summary>
        /// Accepted is true only after a completed handshake. Words is null exactly then, and
        /// Setting is None when no single setting is blamed.
        /// </summary>
        public sealed class Result
        {
            internal Result(bool accepted, bool definite, BridgeSetting setting, string words)
            {
                Accepted = accepted;
                Definite = definite;
                Setting = setting;
                Words = words;
            }

            public bool Accepted { get; private set; }

            public bool Definite { get; private set; }

            public BridgeSetting Setting { get; private set; }

            public string Words { get; private set; }
        }

        /// <summary>
        /// Hands the connect outcome from the worker thread to the waiting caller. The done and
        /// abandoned flags are only read or written under gate.
        /// </summary>
        private sealed class Attempt
        {
            private readonly IWebSocketConnector connector;
            private readonly WebSocketRequest request;
            private readonly object gate = new object();
            private bool done;
            private bool abandoned;

            public Attempt(IWebSocketConnector connector, WebSocketRequest request)
            {
                this.connector = connector;
                this.request = request;
            }

            public IWebSocket Socket { get; private set; }

            public Exception Failure { get; private set; }

            /// <summary>
            /// Every exception is caught, so done is always set and a waiting caller always wakes.
            /// </summary>
            public void Run()
            {
                IWebSocket socket = null;
                Exception failure = null;
                try
                {
                    socket = connector.Connect(request);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }

                bool hangUp;
                lock (gate)
                {
                    Socket = socket;
                    Failure = failure;
                    done = true;
                    // Reading abandoned inside the same lock that sets done means exactly one side
                    // owns closing the socket: the caller if it saw done, this thread if the
                    // caller had already given up.
                    hangUp = abandoned;
                    Monitor.PulseAll(gate);
                }

                // The close runs outside the lock so a slow Close never holds up the caller.
                if (hangUp) HangUp(socket);
            }

            /// <summary>
            /// Time left is recomputed from a fixed deadline on each pass, because Monitor.Wait can
            /// return before the deadline. Setting abandoned under the lock at timeout keeps a late
            /// Run from leaving its socket open.
            /// </summary>
            public bool WaitFor(TimeSpan budget)
            {
                DateTime deadline = DateTime.UtcNow + budget;
                lock (gate)
                {
                    while (!done)
                    {
                        TimeSpan left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero)
                        {
                            abandoned = true;
                            return false;
                        }
                        Monitor.Wait(gate, left);
                    }
                    return true;
                }
            }
        }
    }
}
