// Stand-in for the Daldaza.WebSocket library, which no package registry serves: a small
// RFC 6455 server and client with only the members BTEAdapter calls. The HTTP opening
// handshake is done here; message framing is handed to System.Net.WebSockets.WebSocketProtocol.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Daldaza.WebSocket
{
    public interface IProtocol
    {
        bool SecurityCheck(WebSocketHeader header);
        void Perform(WSServer server, WebSocketHeader header);
    }

    public class WebSocketHeader
    {
        public string Path { get; private set; }
        public Dictionary<string, string> Headers { get; private set; }

        // Reads the HTTP head byte by byte, so that no WebSocket frame is taken with it.
        internal static string ReadHead(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            while (!sb.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b == -1)
                {
                    break;
                }
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        internal static WebSocketHeader Parse(string head)
        {
            string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            WebSocketHeader header = new WebSocketHeader();
            header.Path = lines[0].Split(' ')[1];
            header.Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                header.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            return header;
        }
    }

    public class WSServer
    {
        const string GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        TcpListener listener;
        TcpClient client;
        System.Net.WebSockets.WebSocket socket;

        public Dictionary<string, IProtocol> Protocols { get; private set; }
        public IProtocol DefaultProtocol { get; set; }
        public int ReceiveTimeout { get; set; }

        public WSServer(string ip, int port)
        {
            listener = new TcpListener(IPAddress.Parse(ip), port);
            Protocols = new Dictionary<string, IProtocol>();
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Stop();
            TcpClient current = client;
            if (current != null)
            {
                current.Close();
            }
        }

        void Listen()
        {
            while (true)
            {
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch
                {
                    return;
                }
                try
                {
                    Serve(client.GetStream());
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Connection ended: " + ex.Message);
                }
                finally
                {
                    client.Close();
                    socket = null;
                }
            }
        }

        void Serve(NetworkStream stream)
        {
            WebSocketHeader header = WebSocketHeader.Parse(WebSocketHeader.ReadHead(stream));

            IProtocol protocol = DefaultProtocol;
            string protocolName = null;
            string requested;
            if (header.Headers.TryGetValue("Sec-WebSocket-Protocol", out requested))
            {
                foreach (string name in requested.Split(','))
                {
                    if (Protocols.ContainsKey(name.Trim()))
                    {
                        protocolName = name.Trim();
                        protocol = Protocols[protocolName];
                        break;
                    }
                }
            }

            if (protocol == null || !protocol.SecurityCheck(header))
            {
                WriteAscii(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
                return;
            }

            string accept;
            using (SHA1 sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(header.Headers["Sec-WebSocket-Key"] + GUID)));
            }
            WriteAscii(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Accept: " + accept + "\r\n"
                + (protocolName != null ? "Sec-WebSocket-Protocol: " + protocolName + "\r\n" : "")
                + "\r\n");

            socket = WebSocketProtocol.CreateFromStream(stream, true, protocolName, Timeout.InfiniteTimeSpan);
            protocol.Perform(this, header);
            try
            {
                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
            }
            catch { }
        }

        static void WriteAscii(Stream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }

        WebSocketReceiveResult ReceivePart(byte[] buffer)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                if (ReceiveTimeout > 0)
                {
                    cts.CancelAfter(ReceiveTimeout);
                }
                WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token).GetAwaiter().GetResult();
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    throw new IOException("The client closed the connection.");
                }
                return result;
            }
        }

        public void ReceiveBinary(Stream stream, out byte frameType)
        {
            byte[] buffer = new byte[65536];
            WebSocketReceiveResult result;
            do
            {
                result = ReceivePart(buffer);
                stream.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            frameType = result.MessageType == WebSocketMessageType.Text ? (byte)1 : (byte)2;
        }

        public void ReceiveBinary(out byte[] data, out byte frameType)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ReceiveBinary(ms, out frameType);
                data = ms.ToArray();
            }
        }

        public string ReceiveString()
        {
            byte[] data;
            byte frameType;
            ReceiveBinary(out data, out frameType);
            return Encoding.UTF8.GetString(data);
        }

        void Send(byte[] data, byte opcode)
        {
            WebSocketMessageType type = opcode == 1 ? WebSocketMessageType.Text : WebSocketMessageType.Binary;
            socket.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Send(string text)
        {
            Send(Encoding.UTF8.GetBytes(text), 1);
        }

        public void Send(byte value)
        {
            Send(new byte[] { value }, 2);
        }

        public void Send(Stream stream, byte opcode)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                Send(ms.ToArray(), opcode);
            }
        }

        // The client has gone once its socket reads as closed with nothing left to read.
        public bool IsConnected()
        {
            TcpClient current = client;
            if (socket == null || socket.State != WebSocketState.Open || current == null || !current.Connected)
            {
                return false;
            }
            Socket s = current.Client;
            return !(s.Poll(0, SelectMode.SelectRead) && s.Available == 0);
        }
    }

    public class WSClient
    {
        string ip;
        int port;
        TcpClient client;

        public WSClient(string ip, int port)
        {
            this.ip = ip;
            this.port = port;
        }

        public void Connect()
        {
            client = new TcpClient();
            client.Connect(ip, port);
            byte[] key = new byte[16];
            new Random().NextBytes(key);
            byte[] request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: " + ip + ":" + port + "\r\n"
                + "Upgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Key: " + Convert.ToBase64String(key) + "\r\nSec-WebSocket-Version: 13\r\n\r\n");
            client.GetStream().Write(request, 0, request.Length);
        }

        public string ReceiveData()
        {
            return WebSocketHeader.ReadHead(client.GetStream());
        }

        public void Close()
        {
            client.Close();
        }
    }
}
