/*
 * Runs the client end of a WebSocket over a stream that is already connected. A background reader
 * thread parses incoming frames, reassembles fragmented messages, answers pings and close frames,
 * and hands each complete text message to a callback. Outgoing frames are masked and chained onto
 * one task tail under a lock, so writes from any thread go out in call order. Close queues a close
 * frame and shuts the socket once that write ends or a one-second grace passes. When the reader
 * exits, it gives queued writes a bounded chance before shutting down. Four 0/1 flags, changed
 * with Interlocked or Volatile, coordinate the threads: they guard Start, mark a local Close, stop
 * writes after shutdown, and let onClosed fire at most once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TriMesh.Core
{
    /// <summary>The live end of the bridge connection. Reads on its own background thread; writes
    /// from anywhere. Owns the socket once built and closes it when the connection ends.</summary>
    internal sealed class WebSocketConnection : IWebSocket, IDisposable
    {
        /// <summary>
        /// Opcode values from the WebSocket framing standard; any opcode with bit 0x8 set is a
        /// control frame.
        /// </summary>
        private const int OpContinuation = 0x0, OpText = 0x1, OpBinary = 0x2, OpClose = 0x8, OpPing = 0x9, OpPong = 0xA;
        /// <summary>How long the reader gets to close out after a Close(), so one hung link
        /// (a cable pulled with the send window full) can't block us.</summary>
        private static readonly TimeSpan CloseGrace = TimeSpan.FromSeconds(1);

        private readonly TcpClient tcp;
        private readonly Stream stream;
        private readonly BufferedInput input;
        private readonly int maxMessageBytes;
        /// <summary>
        /// One generator is shared by all connections, so BuildFrame locks it because sends run on
        /// several threads.
        /// </summary>
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        private Action<string> onText;
        private Action<string> onClosed;
        private int started;
        private int closing;
        /// <summary>
        /// Set by Shutdown; after that, WriteNow drops queued frames and SendFrame returns false.
        /// </summary>
        private int broken;
        /// <summary>
        /// Once this is 1, SendFrame refuses new frames and onClosed can no longer be invoked.
        /// </summary>
        private int finished;

        // Writes are queued and written in order, so a long SendText can't interleave with a Ping.
        private readonly object sendLock = new object();
        /// <summary>
        /// The chain starts as a completed task, so the first queued frame is written at once; each
        /// later frame continues the current tail.
        /// </summary>
        private Task sendChain = Task.FromResult(true);

        public WebSocketConnection(TcpClient tcp, Stream stream, BufferedInput input, int maxMessageBytes,
                                   string certificateNote)
        {
            this.tcp = tcp;
            this.stream = stream;
            this.input = input;
            this.maxMessageBytes = maxMessageBytes;
            CertificateNote = certificateNote;
        }

        public string CertificateNote { get; private set; }

        public void Start(Action<string> onText, Action<string> onClosed)
        {
            // The exchange makes a second Start throw even when two callers race.
            if (Interlocked.Exchange(ref started, 1) == 1) throw new InvalidOperationException("already started");
            this.onText = onText;
            this.onClosed = onClosed;
            // A background thread, so a reader blocked on the socket does not keep the process
            // alive.
            new Thread(ReadLoop) { IsBackground = true, Name = "TriMesh bridge reader" }.Start();
        }

        public bool SendText(string text)
        {
            // Null text is sent as an empty text frame. True only means the frame was queued, not
            // that it was written.
            return SendFrame(OpText, Encoding.UTF8.GetBytes(text ?? ""));
        }

        public void Close()
        {
            // Only the first call does anything, so repeated Close or Dispose calls return at
            // once.
            if (Interlocked.Exchange(ref closing, 1) == 1) return;
            // Send our close frame, give the reader a moment to read the bridge's answer and
            // finish cleanly, then make sure the socket is shut. A link that isn't moving bytes
            // would otherwise hold us here, and Close must always return.
            Task sent = Queue(OpClose, new byte[] { 0x03, 0xE8 });        // code 1000, normal closure
            // Close does not wait here. Shutdown disposes the stream, which makes the reader's
            // pending read fail, and ReadLoop then reports "closed by the driver".
            Task.Factory.ContinueWhenAny(new[] { sent, Delay(CloseGrace) }, done => Shutdown(),
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            // If we never read this far, nobody will call the callback either way.
            if (Volatile.Read(ref started) == 0) Interlocked.Exchange(ref finished, 1);
        }

        private static Task Delay(TimeSpan delay)
        {
            var done = new TaskCompletionSource<bool>();
            Timer timer = null;
            timer = new Timer(_ =>
            {
                done.TrySetResult(true);
                Timer current = timer;
                // The null check covers the callback firing before the constructed timer has been
                // stored in the variable.
                if (current != null) current.Dispose();
            }, null, delay, Timeout.InfiniteTimeSpan);
            return done.Task;
        }

        public void Dispose()
        {
            Close();
        }

        // ------------------- reading --------------------------------------------
        private void ReadLoop()
        {
            string reason = "the connection ended";
            try
            {
                reason = ReadMessages();
            }
            catch (WebSocketProtocolException e)
            {
                reason = "the bridge sent data that is not valid WebSocket (" + e.Message + ")";
                // Code 1002 tells the bridge it broke the framing rules; the frame is flushed in
                // the finally block.
                SendClose(1002);
            }
            catch (MessageTooBigException e)
            {
                reason = e.Message;
                SendClose(1009);                                           // message too big
            }
            catch (EndOfStreamException)
            {
                // The stream ending mid-frame is treated as the bridge hanging up without a close
                // frame.
                reason = "the bridge closed the connection";
            }
            catch (Exception e)
            {
                reason = "the connection dropped (" + WebSocketConnector.Innermost(e) + ")";
            }
            finally
            {
                // A local Close wins over whatever error the torn-down socket produced.
                if (Volatile.Read(ref closing) == 1) reason = "closed by the driver";
                // This runs before the callback, so a queued close frame or close reply has up to
                // CloseGrace to go out.
                FlushThenShutdown();
                if (Interlocked.Exchange(ref finished, 1) == 0 && onClosed != null)
                {
                    // Callback exceptions are swallowed because an unhandled exception on this
                    // thread would end the process.
                    try { onClosed(reason); } catch (Exception) { }
                }
            }
        }

        /// <summary>Returns the close reason once the bridge closes cleanly.</summary>
        private string ReadMessages()
        {
            // One buffer is reused for every message and emptied when each new data frame begins.
            var message = new MemoryStream();
            bool building = false;
            bool messageIsText = false;

            while (true)
            {
                int first = input.ReadByte();
                int second = input.ReadByte();
                // First byte: FIN flag in 0x80, reserved bits in 0x70, opcode in the low four
                // bits. Second byte: mask flag in 0x80, then a 7-bit length.
                bool fin = (first & 0x80) != 0;
                int opcode = first & 0x0F;
                if ((first & 0x70) != 0) throw new WebSocketProtocolException("reserved bits set");
                if ((second & 0x80) != 0) throw new WebSocketProtocolException("the bridge masked a frame");

                long length = second & 0x7F;
                // 126 means a 16-bit big-endian length follows. For example, 0x01 0x2C gives 300.
                if (length == 126)
                {
                    length = (input.ReadByte() << 8) | input.ReadByte();
                }
                else if (length == 127)
                {
                    length = 0;
                    for (int i = 0; i < 8; i++) length = (length << 8) | (uint)input.ReadByte();
                    // 127 means a 64-bit length follows; a value with the top bit set wraps
                    // negative and is rejected.
                    if (length < 0) throw new WebSocketProtocolException("frame length out of range");
                }
                bool control = (opcode & 0x8) != 0;
                // Control frames must be unfragmented and carry at most 125 bytes.
                if (control && (!fin || length > 125))
                    throw new WebSocketProtocolException("control frame too long or split");

                // The limit measures the whole message, not just this fragment: a peer could send
                // many small fragments and defeat a per-fragment check.
                long runningTotal = building ? message.Length : 0;
                // Example: with a limit of 1,048,576 and 1,000,000 bytes already buffered, a
                // 100,000-byte fragment totals 1,100,000 and throws before any allocation. Control
                // frames skip this check because they are capped at 125.
                if (!control && runningTotal + length > maxMessageBytes)
                    throw new MessageTooBigException(maxMessageBytes);

                // Because of the checks above, length fits in an int here.
                byte[] payload = new byte[length];
                input.ReadExactly(payload, 0, (int)length);

                switch (opcode)
                {
                    case OpContinuation:
                        if (!building) throw new WebSocketProtocolException("continuation with no message in progress");
                        message.Write(payload, 0, payload.Length);
                        if (fin)
                        {
                            building = false;
                            Deliver(message, messageIsText);
                        }
                        break;

                    case OpText:
                    case OpBinary:
                        // Control frames may arrive between fragments because they never touch
                        // building.
                        if (building) throw new WebSocketProtocolException("new message started before the last one finished");
                        message.SetLength(0);
                        message.Write(payload, 0, payload.Length);
                        messageIsText = opcode == OpText;
                        building = !fin;
                        if (fin) Deliver(message, messageIsText);
                        break;

                    case OpClose:
                    {
                        // The status code is big-endian in the first two bytes; 1005 stands for a
                        // close frame that carries none.
                        int code = payload.Length >= 2 ? (payload[0] << 8) | payload[1] : 1005;
                        string why = payload.Length > 2 ? Encoding.UTF8.GetString(payload, 2, payload.Length - 2) : "";
                        // The bridge's close is echoed with its own code only if we had not
                        // already started closing, since otherwise our close frame is already
                        // queued.
                        if (Volatile.Read(ref closing) == 0)
                            SendFrame(OpClose, payload.Length >= 2 ? new[] { payload[0], payload[1] } : new byte[0]);
                        return "the bridge closed the connection (code " + code.ToString(CultureInfo.InvariantCulture) +
                               (why.Length > 0 ? ", " + why : "") + ")";
                    }

                    case OpPing:
                        // A pong must echo the ping's payload.
                        SendFrame(OpPong, payload);
                        break;

                    case OpPong:
                        break; // nothing waited on it

                    default:
                        throw new WebSocketProtocolException("unknown frame type " + opcode.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        private void Deliver(MemoryStream message, bool isText)
        {
            if (!isText) return; // the bridge speaks text; a binary message is ignored, not fatal
            // GetBuffer avoids a copy; only the first Length bytes are valid.
            string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            if (onText == null) return;
            try { onText(text); } catch (Exception) { } // one bad message must not end the session
        }

        // ------------------- writing --------------------------------------------
        private void SendClose(int code)
        {
            // The code is sent as two big-endian bytes; 1009 becomes 0x03 0xF1.
            SendFrame(OpClose, new[] { (byte)(code >> 8), (byte)(code & 0xFF) });
        }

        private bool SendFrame(int opcode, byte[] payload)
        {
            // Close calls Queue directly, so its close frame is queued regardless of these flags.
            if (Volatile.Read(ref broken) == 1 || Volatile.Read(ref finished) == 1) return false;
            Queue(opcode, payload);
            return true;
        }

        private Task Queue(int opcode, byte[] payload)
        {
            byte[] frame;
            lock (sendLock)
            {
                frame = BuildFrame(opcode, payload);
                // Building and chaining under the lock keeps wire order equal to call order. The
                // continuation runs even if an earlier write faulted, and WriteNow catches its own
                // errors.
                sendChain = sendChain.ContinueWith(_ => WriteNow(frame),
                    CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                // The returned task completes when this frame's write attempt ends.
                return sendChain;
            }
        }

        private void WriteNow(byte[] frame)
        {
            if (Volatile.Read(ref broken) == 1) return;
            try
            {
                stream.Write(frame, 0, frame.Length);
                stream.Flush();
            }
            catch (Exception)
            {
                Shutdown(); // the reader sees the socket go and reports the close
            }
        }

        private static byte[] BuildFrame(int opcode, byte[] payload)
        {
            int length = payload.Length;
            // Example: a 300-byte payload gets a 4-byte header plus a 4-byte mask, making a
            // 308-byte frame with frame[1] = 0xFE and the length bytes 0x01 0x2C.
            int header = length < 126 ? 2 : length <= 0xFFFF ? 4 : 10;
            byte[] frame = new byte[header + 4 + length];
            // FIN is always set, so outgoing messages are never fragmented.
            frame[0] = (byte)(0x80 | opcode);
            if (length < 126)
            {
                frame[1] = (byte)(0x80 | length);
            }
            else if (length <= 0xFFFF)
            {
                frame[1] = 0x80 | 126;
                frame[2] = (byte)(length >> 8);
                frame[3] = (byte)length;
            }
            else
            {
                frame[1] = 0x80 | 127;
                long len = length;
                // The 64-bit length is written big-endian, with its most significant byte first.
                for (int i = 0; i < 8; i++) frame[2 + i] = (byte)(len >> (56 - 8 * i));
            }

            var mask = new byte[4];
            lock (Rng) Rng.GetBytes(mask);                                  // clients mask; a real mask defeats proxy cache poisoning
            Buffer.BlockCopy(mask, 0, frame, header, 4);
            int offset = header + 4;
            // The mask repeats every four bytes through i & 3.
            for (int i = 0; i < length; i++) frame[offset + i] = (byte)(payload[i] ^ mask[i & 3]);
            return frame;
        }

        /// <summary>Closes after any queued writes (the close frame, usually) get their chance,
        /// bounded so Close can't block forever on an unwritable link.</summary>
        private void FlushThenShutdown()
        {
            // Only the tail read here is waited on; a frame queued after this point is not.
            Task chain; lock (sendLock) chain = sendChain;
            // A timeout or a faulted write is ignored, and shutdown proceeds either way.
            try { chain.Wait(CloseGrace); } catch (Exception) { }
            Shutdown();
        }

        private void Shutdown()
        {
            // Shutdown can run more than once (from Close, the reader, or a failed write). Setting
            // broken first makes writes that start later skip the stream.
            Volatile.Write(ref broken, 1);
            try { stream.Dispose(); } catch (Exception) { }
            try { tcp.Close(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Thrown by the reader for frames that break the framing rules; ReadLoop answers with close
    /// code 1002.
    /// </summary>
    internal sealed class WebSocketProtocolException : Exception
    {
        public WebSocketProtocolException(string message) : base(message) { }
    }

    /// <summary>
    /// ReadLoop answers with close code 1009 and reports this message as the reason.
    /// </summary>
    internal sealed class MessageTooBigException : Exception
    {
        public MessageTooBigException(int limit)
            : base("the bridge sent a message bigger than " + Describe(limit)) { }

        private static string Describe(int bytes)
        {
            // Integer division rounds down: 1,500,000 gives "1 MB", while 65,536 gives "65536
            // bytes".
            return bytes >= 1024 * 1024
                ? (bytes / (1024 * 1024)).ToString(CultureInfo.InvariantCulture) + " MB"
                : bytes.ToString(CultureInfo.InvariantCulture) + " bytes";
        }
    }
}
