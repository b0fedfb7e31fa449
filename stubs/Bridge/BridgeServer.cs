// Stand-in for the TriMesh bridge (a device that can't be had here): its API over a TLS WebSocket on
// 127.0.0.1, as the driver reads and writes it. It moves its devices as it is told and says so.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace TriMesh.BridgeStandIn
{
    /// <summary>
    /// Serves the bridge's API to the driver on the loopback address. Each accepted connection gets
    /// its own background thread, which makes a TLS 1.2 handshake with a self-signed certificate
    /// created at construction. The thread then checks the HTTP upgrade for the /api/ws path, the
    /// bearer token and a WebSocket key, and sends hello and initialDevices before reading frames.
    /// Text frames are parsed as JSON with a type and a payload. deviceCommand and groupCommand
    /// accept only motor.move, which sets each target's motor.position at once, answers with a
    /// commandResult carrying the command's id and sends devicePropertiesUpdated to every connected
    /// client. The devices object and the client list are shared across threads and locked whenever
    /// read or changed, and WriteFrame locks the stream so frames from different threads don't
    /// interleave.
    /// </summary>
    public sealed class BridgeServer : IDisposable
    {
        private const string AcceptMagic = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private const int OpText = 0x1, OpClose = 0x8, OpPing = 0x9, OpPong = 0xA;

        private readonly string token;
        private readonly TextWriter log;
        private readonly JsonObject devices;          // uid to device, as initialDevices carries it
        private readonly X509Certificate2 certificate;
        private readonly List<Stream> clients = new List<Stream>();
        private TcpListener listener;

        public BridgeServer(string token, string devicesJson, TextWriter log)
        {
            this.token = token;
            this.log = TextWriter.Synchronized(log);
            devices = JsonNode.Parse(devicesJson).AsObject();
            certificate = MakeCertificate();
        }

        public int Port { get; private set; }

        /// <summary>Listens on 127.0.0.1; port 0 takes a free one.</summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true, Name = "bridge stand-in" }.Start();
        }

        public void Dispose()
        {
            if (listener != null) listener.Stop();
            lock (clients)
            {
                foreach (Stream client in clients) client.Dispose();
                clients.Clear();
            }
        }

        private static X509Certificate2 MakeCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=si-ip-bridge.local", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("si-ip-bridge.local");
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch (Exception) { return; }   // stopped
                new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient tcp)
        {
            var tls = new SslStream(tcp.GetStream(), false);
            try
            {
                tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                if (!Upgrade(tls)) return;
                lock (clients) clients.Add(tls);
                log.WriteLine("connected");
                Send(tls, "hello", new JsonObject
                {
                    ["schemaVersion"] = 1, ["bridgeVersion"] = "stand-in", ["tokenName"] = "stand-in token", ["hostname"] = "si-ip-bridge.local"
                });
                SendDevices(tls);
                while (true)
                {
                    int opcode;
                    byte[] payload = ReadFrame(tls, out opcode);
                    if (opcode == OpClose)
                    {
                        WriteFrame(tls, OpClose, payload);
                        break;
                    }
                    if (opcode == OpPing) WriteFrame(tls, OpPong, payload);
                    else if (opcode == OpText) Handle(tls, Encoding.UTF8.GetString(payload));
                }
            }
            catch (Exception error)
            {
                log.WriteLine("connection ended: " + error.Message);
            }
            finally
            {
                lock (clients) clients.Remove(tls);
                log.WriteLine("disconnected");
                tls.Dispose();
                tcp.Close();
            }
        }

        // ---- the HTTP upgrade ----------------------------------------------------------

        private bool Upgrade(Stream stream)
        {
            string[] start = ReadLine(stream).Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string authorization, key;
            headers.TryGetValue("Authorization", out authorization);
            headers.TryGetValue("Sec-WebSocket-Key", out key);
            string answer;
            if (start.Length < 2 || start[1] != "/api/ws") answer = "404 Not Found";
            else if (authorization != "Bearer " + token) answer = "401 Unauthorized";
            else if (key == null) answer = "400 Bad Request";
            else
            {
                string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + AcceptMagic)));
                Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                return true;
            }
            log.WriteLine("refused the connection: " + answer);
            Write(stream, "HTTP/1.1 " + answer + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            return false;
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0) throw new EndOfStreamException("the client hung up");
                if (b != '\r') line.Append((char)b);
            }
            return line.ToString();
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        // ---- frames: masked from the client, unmasked to it ---------------------------

        private static byte[] ReadFrame(Stream stream, out int opcode)
        {
            byte[] head = ReadExactly(stream, 2);
            opcode = head[0] & 0x0F;
            long length = head[1] & 0x7F;
            if (length == 126) length = BigEndian(ReadExactly(stream, 2));
            else if (length == 127) length = BigEndian(ReadExactly(stream, 8));
            byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(stream, 4) : null;
            byte[] payload = ReadExactly(stream, (int)length);
            if (mask != null) for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i & 3];
            return payload;
        }

        private static long BigEndian(byte[] bytes)
        {
            long value = 0;
            foreach (byte b in bytes) value = (value << 8) | b;
            return value;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        private static void WriteFrame(Stream stream, int opcode, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126) frame.WriteByte((byte)payload.Length);
            else if (payload.Length <= 0xFFFF)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                for (int i = 7; i >= 0; i--) frame.WriteByte((byte)((long)payload.Length >> (8 * i)));
            }
            frame.Write(payload, 0, payload.Length);
            lock (stream)
            {
                stream.Write(frame.ToArray(), 0, (int)frame.Length);
                stream.Flush();
            }
        }

        // ---- the bridge's messages -----------------------------------------------------

        private void Send(Stream stream, string type, JsonNode payload)
        {
            string text = new JsonObject { ["type"] = type, ["payload"] = payload }.ToJsonString();
            log.WriteLine("-> " + text);
            WriteFrame(stream, OpText, Encoding.UTF8.GetBytes(text));
        }

        private void SendDevices(Stream stream)
        {
            JsonNode all;
            lock (devices) all = devices.DeepClone();
            Send(stream, "initialDevices", all);
        }

        private void Handle(Stream stream, string text)
        {
            log.WriteLine("<- " + text);
            JsonNode message = JsonNode.Parse(text);
            JsonNode payload = message["payload"];
            switch ((string)message["type"])
            {
                case "getDevices": SendDevices(stream); break;
                case "ping": Send(stream, "pong", new JsonObject()); break;
                case "deviceCommand":
                {
                    string uid = (string)payload["deviceUid"];
                    JsonObject device;
                    lock (devices) device = uid != null && devices.ContainsKey(uid) ? devices[uid] as JsonObject : null;
                    Answer(stream, payload, device == null ? null : new Dictionary<string, JsonObject> { { uid, device } },
                        "no device " + uid + " on this bridge");
                    break;
                }
                case "groupCommand":
                {
                    string protocol = (string)payload["protocol"], group = (string)payload["groupId"];
                    var members = new Dictionary<string, JsonObject>();
                    lock (devices)
                    {
                        foreach (KeyValuePair<string, JsonNode> entry in devices)
                        {
                            bool inGroup = false;
                            foreach (JsonNode id in entry.Value["display"]?["groups"] as JsonArray ?? new JsonArray())
                                inGroup |= id is JsonValue value && value.TryGetValue(out string name) && name == group;
                            if ((string)entry.Value["protocol"] == protocol && inGroup && entry.Value["capabilities"]?["motor"] != null)
                                members[entry.Key] = entry.Value.AsObject();
                        }
                    }
                    Answer(stream, payload, members.Count == 0 ? null : members,
                        "no motor on " + protocol + " is in group " + group);
                    break;
                }
                default: log.WriteLine("(not a message this bridge answers)"); break;
            }
        }

        /// <summary>Moves each device, answers the command, then tells every client the new positions.</summary>
        private void Answer(Stream stream, JsonNode command, Dictionary<string, JsonObject> targets, string notFound)
        {
            string error = targets == null ? notFound
                : (string)command["command"] != "motor.move" ? "unknown command " + (string)command["command"] : null;
            var updates = new List<JsonObject>();
            if (error == null)
            {
                lock (devices)
                {
                    foreach (KeyValuePair<string, JsonObject> device in targets)
                    {
                        error = Move(device.Value, command["args"]);
                        if (error != null) break;
                        updates.Add(new JsonObject
                        {
                            ["uid"] = device.Key,
                            ["properties"] = new JsonObject { ["motor.position"] = device.Value["properties"]["motor.position"]?.DeepClone() }
                        });
                    }
                }
            }
            var result = new JsonObject { ["id"] = (string)command["id"], ["ok"] = error == null };
            if (error != null) result["error"] = error;
            Send(stream, "commandResult", result);
            if (error != null) return;

            List<Stream> everyone;
            lock (clients) everyone = new List<Stream>(clients);
            foreach (JsonObject update in updates)
                foreach (Stream client in everyone)
                {
                    try { Send(client, "devicePropertiesUpdated", update.DeepClone()); }
                    catch (Exception) { }   // that client is going; its own thread says so
                }
        }

        /// <summary>Sets the device's motor.position in its own count: synergy and sdn count 0 as open.</summary>
        private static string Move(JsonObject device, JsonNode args)
        {
            JsonObject properties = device["properties"] as JsonObject;
            if (properties == null) device["properties"] = properties = new JsonObject();
            string protocol = (string)device["protocol"];
            bool zeroIsOpen = protocol == "synergy" || protocol == "sdn";
            JsonNode position = args?["position"];
            string direction = position == null ? (string)args?["direction"] : null;
            if (position != null) properties["motor.position"] = (double)position;
            else if (direction == "up") properties["motor.position"] = zeroIsOpen ? 0 : 100;
            else if (direction == "down") properties["motor.position"] = zeroIsOpen ? 100 : 0;
            else if (direction != "stop") return "motor.move needs a position or a direction of up, down or stop";
            return null;
        }
    }
}
