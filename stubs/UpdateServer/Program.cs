// Stand-in for the launcher's update server (port 17793), which cannot be had here. It does the
// server's side of ServerComms' protocol on 127.0.0.1 only, one client after another, until stopped,
// and serves the files that manifest.txt in the folder named on its command line lists, a line each:
// NAME|VERSION|PATH|FILE, FILE being relative to that folder and read from disk when asked for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace UpdateServer {
    static class Program {
        private const int port = 17793;
        // the same value as ServerComms' pre-shared key
        private const string psk = "PRE_SHARED_KEY_PLACEHOLDER";

        static void Main(string[] args) {
            string folder = Path.GetFullPath(args[0]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Serving {0} on 127.0.0.1:{1}", folder, port);
            while (true) {
                using (TcpClient client = listener.AcceptTcpClient()) {
                    try {
                        serve(client.GetStream(), folder);
                    }
                    catch (Exception ex) {
                        Console.WriteLine("Client dropped : {0}", ex.Message);
                    }
                }
            }
        }

        private static void serve(NetworkStream stream, string folder) {
            // hello: a 16-byte guid, the request code, then ":id:user" when the client has an id
            byte[] hello = readMessage(stream);
            if (hello == null || hello.Length < 16) {
                return;
            }
            string[] request = Encoding.UTF8.GetString(hello, 16, hello.Length - 16).Split(':');
            Console.WriteLine("Client request {0}, id {1}, user {2}", request[0],
                request.Length > 1 ? request[1] : "(none)", request.Length > 2 ? request[2] : "(none)");

            byte[] challenge = new byte[16];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider()) {
                random.GetBytes(challenge);
            }
            sendMessage(stream, challenge);

            byte[] hash;
            using (SHA512Managed sha512 = new SHA512Managed()) {
                hash = sha512.ComputeHash(hello.Take(16).Concat(challenge).Concat(Encoding.UTF8.GetBytes(psk)).ToArray());
            }
            byte[] clientKey = hash.Take(16).ToArray();
            byte[] serverKey = hash.Skip(16).Take(16).ToArray();

            // NAME|VERSION|PATH|FILE
            List<string[]> entries = File.ReadAllLines(Path.Combine(folder, "manifest.txt"))
                .Where(line => line.Trim().Length > 0)
                .Select(line => line.Trim().Split('|'))
                .ToList();
            string manifest = string.Join(",", entries.Select(entry => string.Join("|", entry.Take(3))));
            sendMessage(stream, serverKey.Concat(Encoding.UTF8.GetBytes("MANI:" + manifest)).ToArray());

            byte[] message;
            while ((message = readMessage(stream)) != null) {
                if (message.Length <= 16 || !message.Take(16).SequenceEqual(clientKey)) {
                    continue;
                }
                string command = Encoding.UTF8.GetString(message, 16, message.Length - 16);
                if (!command.StartsWith("GET:")) {
                    continue;
                }
                string name = command.Substring(4);
                Console.WriteLine("GET {0}", name);
                string[] entry = entries.FirstOrDefault(e => e[0] == name);
                if (entry != null) {
                    byte[] fileData = File.ReadAllBytes(Path.Combine(folder, entry[3]));
                    sendMessage(stream, serverKey.Concat(Encoding.UTF8.GetBytes("FILE:" + name + ":")).Concat(fileData).ToArray());
                }
            }
            Console.WriteLine("Client gone");
        }

        // every message is a 4-byte little-endian length followed by that many bytes
        private static void sendMessage(NetworkStream stream, byte[] payload) {
            byte[] data = BitConverter.GetBytes(payload.Length).Concat(payload).ToArray();
            stream.Write(data, 0, data.Length);
        }

        private static byte[] readMessage(NetworkStream stream) {
            byte[] length = readBytes(stream, 4);
            return length == null ? null : readBytes(stream, BitConverter.ToInt32(length, 0));
        }

        private static byte[] readBytes(NetworkStream stream, int count) {
            byte[] data = new byte[count];
            int read = 0;
            while (read < count) {
                int chunk = stream.Read(data, read, count - read);
                if (chunk == 0) {
                    return null;
                }
                read += chunk;
            }
            return data;
        }
    }
}
