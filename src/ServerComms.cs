/*
 * Client side of a length-prefixed TCP protocol with the update server, whose host name an
 * environment variable can override. Start queues doActions, which keeps reconnecting through
 * determineKey whenever the client is not connected. determineKey sends a hello frame, reads the
 * server's reply, derives two 16-byte keys from a SHA-512 hash and then starts doReceive. Each
 * frame is a 4-byte length in BitConverter byte order followed by the body; outgoing bodies begin
 * with _clientKey, and doReceive acts only on frames that begin with _serverKey, passing MANI: and
 * FILE: payloads to Program.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;

namespace vStripsStart {
    public static class ServerComms {
        /// <summary>
        /// Raised with null sender and arguments each time readData updates DownloadProgess during
        /// a large frame.
        /// </summary>
        public static event EventHandler DownloadProgessChanged = null;

        private static int serverPortTestSweatbox = 17793;
        private static string vStripsServerName = Environment.GetEnvironmentVariable("VSTRIPS_SERVER") ?? "hub.updates.example";
        private static int vStripsPort = 0;
        private static bool _started = false;
        private static string _psk = "PRE_SHARED_KEY_PLACEHOLDER";
        private static List<char> validKeyChars = new List<char>() { '0','1','2','3','4','5','6','7','8','9','a','b','c','d','e','f','A','B','C','D','E','F' };
        private static TcpClient _vStripsClient = null;
        private static bool _keepRunning = true;
        /// <summary>
        /// Each Start increments this and gives its value to doActions, whose loop ends once a
        /// newer Start has run, even though _keepRunning is true again.
        /// </summary>
        private static int _runs = 0;
        private static byte[] _serverKey = new byte[16];
        private static byte[] _clientKey = new byte[16];
        private static byte[] rxData = new byte[4];
        private static string uniqueId = null;

        /// <summary>
        /// Percentage from 0 to 100 for the frame currently being read.
        /// </summary>
        public static int DownloadProgess = 0;

        public static void SendGet(string name) {
            SendMessage("GET:" + name);
        }

        public static void Start(string myId) {
            // A second Start closes the current client and clears _keepRunning before the new
            // client and loop are created.
            if (_started) {
                Thread.Sleep(100);
                Stop();
                Thread.Sleep(100);
            }
            vStripsPort = serverPortTestSweatbox;
            _vStripsClient = new TcpClient();
            _keepRunning = _started = true;
            uniqueId = myId;
            int run = ++_runs;
            ThreadPool.QueueUserWorkItem((o) => { doActions(run); });
        }

        public static void Stop() {
            if (_started) {
                _keepRunning = false;
                // Closing the client makes pending reads in doReceive fail, and that ends its
                // loop.
                _vStripsClient.Close();
                _started = false;
            }
        }

        private static void SendMessage(string message) {
            try {
                bool connected = false;
                try {
                    // An error while reading Connected is treated as not connected, and the
                    // message is then dropped.
                    connected = _vStripsClient.Connected;
                }
                catch {
                    connected = false;
                }
                if (connected) {
                    // The length counts the key and the text but not the prefix itself, e.g.
                    // GET:START gives 16 + 9 = 25, so 29 bytes are sent.
                    int messageLength = _clientKey.Length + Encoding.UTF8.GetByteCount(message);
                    byte[] data = new byte[messageLength + 4];
                    BitConverter.GetBytes(messageLength).CopyTo(data, 0);
                    _clientKey.CopyTo(data, 4);
                    Encoding.UTF8.GetBytes(message).CopyTo(data, _clientKey.Length + 4);
                    try {
                        _vStripsClient.GetStream().Write(data, 0, data.Length);
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static string MyKey { get; private set; }
        public static string ServerKey { get; private set; }

        private static void doActions(int run) {
            // While connected this only checks once a second; after a drop, determineKey
            // reconnects, and it sleeps 5 s itself after a failure.
            while (_keepRunning && run == _runs) {
                bool connected = false;
                try {
                    connected = _vStripsClient.Connected;
                }
                catch {
                    connected = false;
                }
                if (!connected) {
                    determineKey();
                }
                else {
                    Thread.Sleep(1000);
                }
            }
        }

        private static void doReceive() {
            Console.WriteLine("RECEIVING");
            int dataLength;
            // Starts at 300 bytes and is replaced whenever a larger frame arrives; it never
            // shrinks.
            byte[] buffer = new byte[300];
            bool keepListening = true;
            while (keepListening) {
                // Reset on each pass so an exception ends the loop; the loop continues only after
                // a whole frame has been read.
                keepListening = false;
                try {
                    if (_vStripsClient.Connected) {
                        dataLength = 0;
                        bool readOK = readData(4, buffer);
                        if (readOK) {
                            // The prefix counts only the body; a zero length skips the body read,
                            // and because readOK stays true the loop waits for the next frame.
                            dataLength = BitConverter.ToInt32(buffer, 0);
                            if (dataLength > buffer.Length) {
                                buffer = new byte[dataLength];
                            }
                        }
                        if (dataLength != 0) {
                            readOK = readData(dataLength, buffer);
                        }
                        if (readOK && dataLength != 0) {
                            bool keyOK = false;
                            // A frame must be longer than the 16-byte key and begin with
                            // _serverKey; any other frame is read and then ignored.
                            if (dataLength > _serverKey.Length) {
                                keyOK = true;
                                for (int i = 0; keyOK && i < _serverKey.Length; i++) {
                                    if (buffer[i] != _serverKey[i]) {
                                        keyOK = false;
                                    }
                                }
                            }
                            if (keyOK) {
                                // Bytes 16 to 20 hold a five-character command, and the payload
                                // starts right after it.
                                string command = Encoding.UTF8.GetString(buffer, _serverKey.Length, 5);
                                int dataIndex = _serverKey.Length + 5;
                                int remainingLength = dataLength - dataIndex;
                                if (command == "MANI:") {
                                    // MANIfest
                                    command = Encoding.UTF8.GetString(buffer, dataIndex, remainingLength);
                                    // ManifestReceived runs on this thread and hands the downloads
                                    // to another thread, so this loop is free to read the FILE
                                    // replies.
                                    Program.ManifestReceived(command);
                                }
                                else if (command == "FILE:") {
                                    // FILE
                                    StringBuilder fileName = new StringBuilder();
                                    // The FILE payload is the name, a colon, then the file bytes;
                                    // each name byte becomes one char, e.g. START:… gives the name
                                    // START.
                                    while ((char)buffer[dataIndex++] != ':') {
                                        fileName.Append((char)buffer[dataIndex - 1]);
                                    }
                                    // Recomputed after the name and colon, so fileData holds
                                    // exactly the bytes after the colon.
                                    remainingLength = dataLength - dataIndex;
                                    byte[] fileData = new byte[remainingLength];
                                    Array.Copy(buffer, dataIndex, fileData, 0, remainingLength);
                                    // FileUpdater's disk writes run on this thread before the next
                                    // frame is read.
                                    Program.FileReceived(fileName.ToString(), fileData);
                                }
                            }
                        }
                        keepListening = readOK;
                        if (!readOK) {
                            // closed or dropped by the server: doActions connects again
                            _vStripsClient.Close();
                        }
                    }
                }
                catch (Exception ex) {
                    Console.WriteLine(ex.Message);
                }
            }
            Console.WriteLine("NOT RECEIVING");
        }

        /// <summary>
        /// Fills data from index 0 and returns true only when all dataLength bytes arrived; a
        /// length of 0 returns true at once, while a negative length, a too-small buffer, a
        /// zero-byte read or an exception leaves bytes outstanding and returns false.
        /// </summary>
        private static bool readData(int dataLength, byte[] data) {
            int remainingLength = dataLength;
            try {
                NetworkStream stream = _vStripsClient.GetStream();
                if (dataLength > 0 && data.Length >= dataLength) {
                    int dataIndex = 0;
                    int chunk = 0;
                    // Frames under 1000 bytes are requested in one read and larger ones in about
                    // 100 reads so progress can be shown, e.g. 50000 bytes uses reads of 500.
                    int chunkSize = dataLength<1000?dataLength:dataLength / 100;
                    do {
                        if (chunkSize > remainingLength) {
                            chunkSize = remainingLength;
                        }
                        chunk = stream.Read(data, dataIndex, chunkSize);
                        dataIndex += chunk;
                        remainingLength -= chunk;
                        // report progress
                        if (chunkSize != dataLength && dataLength >= 100) {
                            // With 50000 bytes, after 12500 have arrived this gives 12500 / 500 =
                            // 25; Min holds it at 100 when integer division leaves a remainder.
                            DownloadProgess = Math.Min(dataIndex / (dataLength / 100), 100);
                            DownloadProgessChanged?.Invoke(null, null);
                        }
                    } while (chunk != 0 && remainingLength != 0);
                }
            }
            catch (Exception ex) {
                while (ex != null) {
                    Console.WriteLine("READ DATA EX : {0}", ex.Message);
                    ex = ex.InnerException;
                }
            }
            return remainingLength == 0;
        }

        /// <summary>
        /// Makes one connection and handshake attempt and returns true only when both keys were
        /// derived and doReceive was queued.
        /// </summary>
        private static bool determineKey() {
            bool keyOK = false;

            IPHostEntry result = null;
            try {
                // The name is resolved first so a failed lookup costs only a 5 s pause instead of
                // a connect attempt.
                result = Dns.GetHostEntry(vStripsServerName);
            }
            catch { }
            if (result != null && result.AddressList.Length > 0) {
                try {
                    _vStripsClient.Close();
                    _vStripsClient = new TcpClient();
                    _vStripsClient.Connect(vStripsServerName, vStripsPort);
                    NetworkStream stream = _vStripsClient.GetStream();

                    Guid guid = Guid.NewGuid();
                    string requestCode = "0.0.0.0-00";
                    // Hello body: 16 GUID bytes, the 10-character request code, then :id:user when
                    // an id exists; without an id the length is 16 + 10 = 26.
                    int messageLength = guid.ToByteArray().Length + requestCode.Length;
                    string userName = Environment.UserName;
                    string uId = null;
                    if (!string.IsNullOrEmpty(uniqueId)) {
                        uId = ":" + uniqueId + ":" + userName;
                        messageLength += Encoding.UTF8.GetByteCount(uId);
                    }
                    byte[] data = new byte[messageLength + 4];
                    BitConverter.GetBytes(messageLength).CopyTo(data, 0);
                    guid.ToByteArray().CopyTo(data, 4);
                    Encoding.UTF8.GetBytes(requestCode).CopyTo(data, guid.ToByteArray().Length + 4);
                    if (!string.IsNullOrEmpty(uId)) {
                        Encoding.UTF8.GetBytes(uId).CopyTo(data, requestCode.Length + guid.ToByteArray().Length + 4);
                    }
                    stream.Write(data, 0, data.Length);

                    bool handshakeEnded = false;
                    // Zero-length frames from the server are skipped, and the first non-empty
                    // frame is taken as the server's reply.
                    while (!handshakeEnded) {
                        if (!readData(4, data)) {
                            _vStripsClient.Close();
                            handshakeEnded = true;
                        }
                        else {
                            messageLength = BitConverter.ToInt32(data, 0);
                            if (messageLength != 0) {
                                handshakeEnded = true;
                                data = new byte[messageLength];
                                if (!readData(messageLength, data)) {
                                    _vStripsClient.Close();
                                    handshakeEnded = true;
                                }
                                else {
                                    byte[] ps = Encoding.UTF8.GetBytes(_psk);
                                    // Hash input is the GUID bytes, the server's reply from offset
                                    // 16 and the UTF-8 bytes of _psk from offset 32, so 16 bytes
                                    // are set aside for the reply.
                                    byte[] key = new byte[16 + guid.ToByteArray().Length + ps.Length];
                                    guid.ToByteArray().CopyTo(key, 0);
                                    data.CopyTo(key, guid.ToByteArray().Length);
                                    ps.CopyTo(key, 16 + guid.ToByteArray().Length);
                                    using (SHA512Managed sha512 = new SHA512Managed()) {
                                        byte[] hash512 = sha512.ComputeHash(key);
                                        // The first 16 bytes of the 64-byte hash become _clientKey
                                        // and the next 16 become _serverKey; the remaining 32 are
                                        // not used.
                                        Array.Copy(hash512, _clientKey, _clientKey.Length);
                                        Array.Copy(hash512, _clientKey.Length, _serverKey, 0, _serverKey.Length);
                                        keyOK = true;
                                    }
                                    // Receiving starts only after both keys are set, since
                                    // doReceive checks every frame against _serverKey.
                                    ThreadPool.QueueUserWorkItem((o) => { doReceive(); });
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    while (ex != null) {
                        Console.WriteLine("SERVER ERROR : {0}", ex.Message);
                        ex = ex.InnerException;
                    }
                    // as after a failed look-up: no tight loop of connects while the server is down
                    Thread.Sleep(5000);
                }
            }
            else {
                Console.WriteLine("Failed DNS lookup of [{0}]", vStripsServerName);
                Thread.Sleep(5000);
            }
            return keyOK;
        }
    }
}
