// Stand-in for FreedomProxy.exe, the outside blocking proxy that ProxyManager starts: an HTTP
// proxy on the loopback address at -port that refuses blocked hosts with 403 and carries other
// requests to their hosts, and that takes its commands as JSON-RPC on 127.0.0.1:9090
// (FreedomProxy.BlockSites, FreedomProxy.UpdateProperties).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace FreedomProxy
{
    static class Program
    {
        private const int rpcPort = 9090;
        private static string[] blockedHosts = new string[0];
        private static JToken userProperties;

        static void Main(string[] args)
        {
            // Arguments come as -name=value, e.g. -port=7769 -user-id=5
            var options = args.Where(arg => arg.StartsWith("-") && arg.Contains("="))
                              .ToDictionary(arg => arg.Substring(1, arg.IndexOf('=') - 1), arg => arg.Substring(arg.IndexOf('=') + 1));
            var proxyListener = new TcpListener(IPAddress.Loopback, int.Parse(options["port"]));
            var rpcListener = new TcpListener(IPAddress.Loopback, rpcPort);
            proxyListener.Start();
            rpcListener.Start();
            Console.WriteLine("Proxy on {0}, commands on {1}", proxyListener.LocalEndpoint, rpcListener.LocalEndpoint);
            Task.Run(() => Serve(rpcListener, ApplyCommand));
            Serve(proxyListener, HandleProxyRequest);
        }

        private static void Serve(TcpListener listener, Action<TcpClient> handler)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() =>
                {
                    using (client)
                    {
                        try
                        {
                            handler(client);
                        }
                        catch (Exception ex) when (ex is IOException || ex is SocketException)
                        {
                        }
                    }
                });
            }
        }

        /// <summary>
        /// One command a connection: {"method": ..., "params": [ ... ], "id": 1}, read to its end.
        /// </summary>
        private static void ApplyCommand(TcpClient client)
        {
            var command = JObject.Parse(new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd());
            JToken parameter = command["params"][0];
            switch ((string)command["method"])
            {
                case "FreedomProxy.BlockSites":
                    blockedHosts = parameter.ToObject<string[]>();
                    Console.WriteLine("BlockSites: {0}", string.Join(",", blockedHosts));
                    break;
                case "FreedomProxy.UpdateProperties":
                    userProperties = parameter;
                    Console.WriteLine("UpdateProperties: {0}", userProperties.ToString(Newtonsoft.Json.Formatting.None));
                    break;
            }
        }

        /// <summary>
        /// "*" blocks every host; "example.com" blocks example.com and www.example.com.
        /// </summary>
        private static bool IsBlocked(string host)
        {
            return blockedHosts.Any(site => site == "*"
                || host.Equals(site, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + site, StringComparison.OrdinalIgnoreCase));
        }

        private static void HandleProxyRequest(TcpClient client)
        {
            NetworkStream clientStream = client.GetStream();
            var head = new MemoryStream();
            byte[] rest = ReadHead(clientStream, head);
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            bool tunnel = requestLine[0] == "CONNECT";
            // CONNECT host:port for https, an absolute URL for http
            Uri target = new Uri(tunnel ? "https://" + requestLine[1] : requestLine[1]);

            if (IsBlocked(target.Host))
            {
                Reply(clientStream, "403 Forbidden\r\nContent-Length: 0\r\nConnection: close");
                return;
            }

            var server = new TcpClient();
            try
            {
                server.Connect(target.Host, target.Port);
            }
            catch (SocketException)
            {
                Reply(clientStream, "502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close");
                return;
            }
            using (server)
            {
                NetworkStream serverStream = server.GetStream();
                if (tunnel)
                {
                    Reply(clientStream, "200 Connection Established");
                }
                else
                {
                    // Forwarded with its path, one request a connection
                    var forwarded = new StringBuilder(requestLine[0] + " " + target.PathAndQuery + " " + requestLine[2] + "\r\n");
                    foreach (string line in lines.Skip(1))
                    {
                        if (!line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase) && !line.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase))
                        {
                            forwarded.Append(line + "\r\n");
                        }
                    }
                    forwarded.Append("Connection: close\r\n\r\n");
                    byte[] forwardedHead = Encoding.ASCII.GetBytes(forwarded.ToString());
                    serverStream.Write(forwardedHead, 0, forwardedHead.Length);
                }
                serverStream.Write(rest, 0, rest.Length);
                Task.WaitAny(clientStream.CopyToAsync(serverStream), serverStream.CopyToAsync(clientStream));
            }
        }

        /// <summary>
        /// Reads up to the blank line that ends the request head into head, and returns what was
        /// read past it.
        /// </summary>
        private static byte[] ReadHead(Stream stream, MemoryStream head)
        {
            var buffer = new byte[8192];
            while (true)
            {
                int read = stream.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    throw new IOException("Connection closed before the request head ended");
                }
                head.Write(buffer, 0, read);
                byte[] received = head.ToArray();
                for (int i = 3; i < received.Length; i++)
                {
                    if (received[i - 3] == '\r' && received[i - 2] == '\n' && received[i - 1] == '\r' && received[i] == '\n')
                    {
                        head.SetLength(i - 3);
                        return received.Skip(i + 1).ToArray();
                    }
                }
            }
        }

        private static void Reply(Stream stream, string statusAndHeaders)
        {
            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 " + statusAndHeaders + "\r\n\r\n");
            stream.Write(reply, 0, reply.Length);
        }
    }
}
