/*
 * Keeps a desktop client joined to a relay room over a WebSocket and exchanges encrypted clipboard
 * text and files with the other devices in that room. Connect stores the room, access code and
 * relay address, then starts a background loop. Each pass of that loop builds the socket URL,
 * opens the socket, sends a join packet, starts a heartbeat and reads messages until the socket
 * ends, then retries after three seconds unless cancelled. Incoming broadcasts are decrypted with
 * the access code: base64 data URIs are saved under Downloads and reported through OnFileReceived,
 * and other text goes to OnClipReceived. The join, pings, PushClip and PushFile all go through
 * SendText, and Disconnect cancels the loop's token and disposes the socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BriveVio
{
    /// <summary>
    /// Most events fire on background threads: the connect loop, its receive loop or a push task.
    /// Disconnect and Connect's rejection raise their status on the caller's thread, so UI handlers
    /// must marshal for themselves.
    /// </summary>
    public class WebSocketService : IDisposable
    {
        /// <summary>
        /// Replaced on each connect attempt and set to null by Disconnect. HeartbeatLoop compares
        /// its captured socket with this field to notice it has been replaced, and SendText writes
        /// to whatever socket the field holds at that moment.
        /// </summary>
        private ClientWebSocket ws;
        /// <summary>
        /// Connect makes one source per call and Disconnect cancels and drops it, so a loop holding
        /// an older token stops even after a newer source exists.
        /// </summary>
        private CancellationTokenSource cts;
        private string currentRoomId;
        /// <summary>
        /// Passed as the secret to NativeCrypto.Encrypt and Decrypt. It is never placed in any
        /// packet this class sends.
        /// </summary>
        private string currentAccessCode;
        private string currentRelayUrl;
        /// <summary>
        /// Made once per instance, so it stays the same across reconnects but differs for each new
        /// service. It is sent in the join, the pings and the push metadata.
        /// </summary>
        private string deviceId;

        private JavaScriptSerializer jsonSerializer;
        // A WebSocket takes one send at a time, so the join, pings, clips and files queue here.
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        // Event handlers
        public event Action<string, string> OnClipReceived; // plaintext, sender name
        /// <summary>
        /// savedPath can differ from the sender's file name when a clash forced a random suffix.
        /// </summary>
        public event Action<string, string, string, string> OnFileReceived; // savedPath, fileName, sender name, mimeType
        public event Action<bool, string> OnConnectionStatusChanged; // connected, message
        /// <summary>
        /// The count comes from roomPeerCount in AUTH_ACK or from the length of the peers array in
        /// PEER_LIST.
        /// </summary>
        public event Action<int> OnPeersCountChanged;

        /// <summary>
        /// True from the start of each attempt until the socket opens or the attempt ends.
        /// </summary>
        public bool IsConnecting { get; private set; }
        /// <summary>
        /// False before the first connect, after Disconnect nulls the socket, and while the socket
        /// is closing or closed.
        /// </summary>
        public bool IsConnected => ws != null && ws.State == WebSocketState.Open;
        public string CurrentRoomId => currentRoomId;

        public WebSocketService()
        {
            // GUID format "N" gives 32 hex digits with no hyphens, so the id is the prefix
            // followed by 8 random hex characters.
            deviceId = "dev_pc_tray_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            jsonSerializer = new JavaScriptSerializer();
            // The limit counts JSON characters and applies to both Serialize and Deserialize. An
            // oversized incoming message throws inside ProcessIncomingMessage and is logged there.
            jsonSerializer.MaxJsonLength = 50 * 1024 * 1024; // allow 50 MB JSON messages
        }

        /// <summary>
        /// Returns at once. The outcome is reported only through OnConnectionStatusChanged. The
        /// fields are assigned before the check, so even a rejected call replaces the stored room,
        /// code and relay.
        /// </summary>
        public void Connect(string roomId, string accessCode, string relayUrl)
        {
            currentRoomId = (roomId ?? "").Trim();
            currentAccessCode = (accessCode ?? "").Trim();
            // A null or blank relay falls back to the default wss address.
            currentRelayUrl = relayUrl != null && relayUrl.Trim().Length > 0 ? relayUrl.Trim() : "wss://share-relay.example";

            if (string.IsNullOrEmpty(currentRoomId) || string.IsNullOrEmpty(currentAccessCode))
            {
                if (OnConnectionStatusChanged != null) OnConnectionStatusChanged(false, "Room ID and Password required");
                return;
            }

            // Stopping any earlier loop first means its token is cancelled and its socket disposed
            // before the new loop starts. It also raises "Disconnected" just before the new
            // "Connecting" status.
            Disconnect();
            cts = new CancellationTokenSource();
            // The token is taken now: the field may already hold a newer source, or null, when the
            // task starts.
            CancellationToken token = cts.Token;
            // The returned task is never awaited, so ConnectLoop must handle its own exceptions.
            // Because it is async, it moves to pool threads after its first await.
            Task.Factory.StartNew(() => ConnectLoop(token), TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Can be called repeatedly, and each call raises "Disconnected" even if nothing was open.
        /// Cancelling and disposing both make a pending receive or connect throw. ConnectLoop then
        /// stays silent about the error because the token is already cancelled.
        /// </summary>
        public void Disconnect()
        {
            if (cts != null)
            {
                cts.Cancel();
                cts = null;
            }
            if (ws != null)
            {
                try { ws.Dispose(); } catch {}
                ws = null;
            }
            if (OnConnectionStatusChanged != null) OnConnectionStatusChanged(false, "Disconnected");
        }

        /// <summary>
        /// Each pass of the loop is one connection attempt. When ReceiveLoop returns because of a
        /// remote close, or when anything throws, the pass ends and the next one starts after three
        /// seconds.
        /// </summary>
        private async Task ConnectLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    IsConnecting = true;
                    if (OnConnectionStatusChanged != null) OnConnectionStatusChanged(false, "Connecting to " + currentRoomId + "...");

                    string wsUrl = currentRelayUrl.Trim();
                    if (wsUrl.StartsWith("http://"))
                    {
                        wsUrl = "ws://" + wsUrl.Substring(7);
                    }
                    else if (wsUrl.StartsWith("https://"))
                    {
                        wsUrl = "wss://" + wsUrl.Substring(8);
                    }
                    else if (!wsUrl.StartsWith("ws://") && !wsUrl.StartsWith("wss://"))
                    {
                        // A bare host with no scheme is given wss.
                        wsUrl = "wss://" + wsUrl;
                    }

                    wsUrl = wsUrl.TrimEnd('/');
                    // A relay URL that already contains "/ws/room/" is used unchanged, so the room
                    // in the path comes from that URL. The join packet still carries
                    // currentRoomId.
                    if (!wsUrl.Contains("/ws/room/"))
                    {
                        wsUrl = wsUrl + "/ws/room/" + Uri.EscapeDataString(currentRoomId);
                    }

                    // Disposing the previous attempt's socket also makes its heartbeat loop exit,
                    // because its captured socket no longer equals ws.
                    if (ws != null) ws.Dispose();
                    ws = new ClientWebSocket();
                    await ws.ConnectAsync(new Uri(wsUrl), token);

                    // If the socket is not Open after connecting, no join is sent and the loop
                    // falls through to the retry delay.
                    if (ws.State == WebSocketState.Open)
                    {
                        IsConnecting = false;
                        if (OnConnectionStatusChanged != null) OnConnectionStatusChanged(true, "Connected • Room: " + currentRoomId);

                        // Send join packet
                        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        // Every timestamp is milliseconds since the Unix epoch, and joinedAt,
                        // lastPing and timestamp share one value.
                        var pkt = new Dictionary<string, object>
                        {
                            { "type", "JOIN_ROOM" },
                            { "roomId", currentRoomId },
                            { "device", new Dictionary<string, object> {
                                { "deviceId", deviceId },
                                { "deviceName", "PC (" + Environment.MachineName + ")" },
                                { "os", "windows" },
                                { "clientType", "desktop-native" },
                                { "joinedAt", now },
                                { "lastPing", now }
                            } },
                            { "timestamp", now }
                        };
                        string joinJson = jsonSerializer.Serialize(pkt);
                        byte[] joinBuf = Encoding.UTF8.GetBytes(joinJson);
                        // The join is sent before the heartbeat and receive loops start, so it is
                        // the first message on the new socket.
                        await SendText(joinBuf, token);

                        // Start ping and receiver background loops
                        _ = Task.Run(() => HeartbeatLoop(token), token);
                        // Awaiting the receive loop keeps this attempt alive for as long as the
                        // socket delivers messages.
                        await ReceiveLoop(token);
                    }
                }
                catch (Exception ex)
                {
                    // Errors that follow a cancellation are not reported, so a deliberate
                    // disconnect shows only "Disconnected".
                    if (OnConnectionStatusChanged != null && !token.IsCancellationRequested)
                    {
                        OnConnectionStatusChanged(false, "Connection error: " + ex.Message);
                    }
                }
                finally
                {
                    IsConnecting = false;
                }

                if (!token.IsCancellationRequested)
                {
                    // Cancellation makes the delay throw. The exception is swallowed and the while
                    // condition then ends the loop.
                    try { await Task.Delay(3000, token); } catch {}
                }
            }
        }

        /// <summary>
        /// Sends DEVICE_PING every 20 seconds. Every exception is swallowed, including cancellation
        /// of the delay, and the loop condition alone decides whether to continue.
        /// </summary>
        private async Task HeartbeatLoop(CancellationToken token)
        {
            // Each loop pings its own socket only, and ends once a reconnect has replaced it.
            ClientWebSocket socket = ws;
            while (!token.IsCancellationRequested && socket == ws && IsConnected)
            {
                try
                {
                    await Task.Delay(20000, token);
                    // Checked again after the delay because the socket may have been replaced or
                    // closed during the 20-second wait.
                    if (socket == ws && IsConnected)
                    {
                        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        var ping = new Dictionary<string, object>
                        {
                            { "type", "DEVICE_PING" },
                            { "roomId", currentRoomId },
                            { "deviceId", deviceId },
                            { "timestamp", now }
                        };
                        string pingJson = jsonSerializer.Serialize(ping);
                        byte[] pingBuf = Encoding.UTF8.GetBytes(pingJson);
                        await SendText(pingBuf, token);
                    }
                }
                catch {}
            }
        }

        /// <summary>
        /// Reads one message at a time into memory, 64 KB per read, until EndOfMessage. Message
        /// size is not capped here. Binary messages are decoded as UTF-8 as well, because only
        /// Close is checked.
        /// </summary>
        private async Task ReceiveLoop(CancellationToken token)
        {
            byte[] buffer = new byte[65536];
            while (!token.IsCancellationRequested && ws != null && ws.State == WebSocketState.Open)
            {
                using (var ms = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // Answers the server's close handshake. Returning then ends the
                            // attempt, and ConnectLoop retries after its delay.
                            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", token);
                            return;
                        }
                        ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    string messageJson = Encoding.UTF8.GetString(ms.ToArray());
                    // Processing runs inline, so the next message is not read until files are
                    // saved and handlers have returned.
                    ProcessIncomingMessage(messageJson);
                }
            }
        }

        /// <summary>
        /// Unknown types are ignored. Any exception is logged to the console and dropped, so the
        /// receive loop keeps going.
        /// </summary>
        private void ProcessIncomingMessage(string json)
        {
            try
            {
                var pkt = jsonSerializer.Deserialize<Dictionary<string, object>>(json);
                if (pkt == null || !pkt.ContainsKey("type")) return;

                // A type that is not a string becomes null and matches no branch.
                string type = pkt["type"] as string;

                // ACK / Peers updates
                if (type == "AUTH_ACK" && pkt.ContainsKey("roomPeerCount"))
                {
                    // Convert.ToInt32 accepts any numeric form the serializer produced. A
                    // non-numeric value throws and is logged by the outer catch.
                    int count = Convert.ToInt32(pkt["roomPeerCount"]);
                    if (OnPeersCountChanged != null) OnPeersCountChanged(count);
                }
                else if (type == "PEER_LIST" && pkt.ContainsKey("peers"))
                {
                    var peers = pkt["peers"] as System.Collections.ArrayList;
                    // If peers is not deserialized as an ArrayList, the count reported is 0.
                    int count = peers != null ? peers.Count : 0;
                    if (OnPeersCountChanged != null) OnPeersCountChanged(count);
                }

                // Incoming encrypted clip or file
                if (type == "CLIPBOARD_BROADCAST" || type == "QUICK_DROP_BROADCAST")
                {
                    if (pkt.ContainsKey("encrypted"))
                    {
                        var env = pkt["encrypted"] as Dictionary<string, object>;
                        if (env != null)
                        {
                            string iv = env.ContainsKey("iv") ? env["iv"] as string : "";
                            string salt = env.ContainsKey("salt") ? env["salt"] as string : "";
                            string ciphertext = env.ContainsKey("ciphertext") ? env["ciphertext"] as string : "";

                            string sender = "Remote Device";
                            string fileName = null;
                            string mimeType = "application/octet-stream";

                            if (pkt.ContainsKey("metadata"))
                            {
                                var meta = pkt["metadata"] as Dictionary<string, object>;
                                if (meta != null)
                                {
                                    // A metadata value that is present but not a string becomes
                                    // null through "as string". In that case sender, fileName or
                                    // mimeType reaches the handlers as null.
                                    if (meta.ContainsKey("senderDeviceName")) sender = meta["senderDeviceName"] as string;
                                    if (meta.ContainsKey("fileName")) fileName = meta["fileName"] as string;
                                    if (meta.ContainsKey("fileMimeType")) mimeType = meta["fileMimeType"] as string;
                                }
                            }

                            if (!string.IsNullOrEmpty(iv) && !string.IsNullOrEmpty(salt) && !string.IsNullOrEmpty(ciphertext))
                            {
                                var bundle = new EncryptedBundle {
                                    iv = iv,
                                    salt = salt,
                                    ciphertext = ciphertext
                                };

                                // If decryption throws, the outer catch logs the error and the
                                // message is lost.
                                string decrypted = NativeCrypto.Decrypt(bundle, currentAccessCode);

                                // Handle received file automatic save and notification
                                if (decrypted.StartsWith("data:") && decrypted.Contains(";base64,"))
                                {
                                    try
                                    {
                                        // Parse Data URI
                                        int commaIdx = decrypted.IndexOf(',');
                                        // Example: for "data:image/png;base64,AAAA", commaIdx is
                                        // 21, so the header is Substring(5, 16) =
                                        // "image/png;base64" and the data is "AAAA". The extension
                                        // comes from this header, but OnFileReceived gets the
                                        // metadata mimeType.
                                        string header = decrypted.Substring(5, commaIdx - 5); // e.g. "image/png;base64"
                                        string dataBase64 = decrypted.Substring(commaIdx + 1);

                                        // Only the part after the last directory separator is kept
                                        // from the sender's name.
                                        if (!string.IsNullOrEmpty(fileName)) fileName = Path.GetFileName(fileName);
                                        if (string.IsNullOrEmpty(fileName))
                                        {
                                            string ext = GetExtensionFromMime(header.Replace(";base64", ""));
                                            // The fallback name uses local time as yyyyMMdd_HHmmss
                                            // plus the extension from the header, e.g. ".png" for
                                            // "image/png".
                                            fileName = "CK_Received_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ext;
                                        }

                                        string downloadDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "CK_Share");
                                        Directory.CreateDirectory(downloadDir);

                                        string savePath = Path.Combine(downloadDir, fileName);
                                        // On a clash, "photo.png" becomes "photo_" plus 4 random
                                        // hex characters plus ".png". The new path is not checked
                                        // again, and WriteAllBytes overwrites whatever is there.
                                        if (File.Exists(savePath))
                                        {
                                            string nameOnly = Path.GetFileNameWithoutExtension(fileName);
                                            string extOnly = Path.GetExtension(fileName);
                                            savePath = Path.Combine(downloadDir, nameOnly + "_" + Guid.NewGuid().ToString("N").Substring(0, 4) + extOnly);
                                        }

                                        // Invalid base64 throws a FormatException here, after the
                                        // path is chosen but before anything is written.
                                        byte[] bytes = Convert.FromBase64String(dataBase64);
                                        File.WriteAllBytes(savePath, bytes);

                                        // Trigger OnFileReceived
                                        if (OnFileReceived != null)
                                        {
                                            OnFileReceived(savePath, Path.GetFileName(savePath), sender, mimeType);
                                        }
                                        // Returning here skips the text-clip handler below.
                                        return;
                                    }
                                    catch (Exception ex)
                                    {
                                        // After logging, execution falls through to the text-clip
                                        // handler, so the raw data URI is delivered as a clip.
                                        Console.WriteLine("[CK Tray] Error auto-saving file: " + ex.Message);
                                    }
                                }

                                // Text clip
                                if (OnClipReceived != null)
                                {
                                    OnClipReceived(decrypted, sender);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[CK Tray] Error processing incoming clip: " + ex.Message);
            }
        }

        /// <summary>
        /// Encrypts and sends plaintext clipboard text to the relay room.
        /// </summary>
        public void PushClip(string plaintext)
        {
            // Does nothing, without any report, when disconnected or given empty text. Otherwise
            // it encrypts and sends on a pool thread and returns before the send finishes.
            if (!IsConnected || string.IsNullOrEmpty(currentAccessCode) || string.IsNullOrEmpty(plaintext)) return;

            Task.Run(async () =>
            {
                try
                {
                    var enc = NativeCrypto.Encrypt(plaintext, currentAccessCode);
                    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // sizeBytes below is the UTF-8 length of the plaintext, not of the ciphertext.
                    string clipId = "clip_pc_" + Guid.NewGuid().ToString("N").Substring(0, 8);

                    var pkt = new Dictionary<string, object>
                    {
                        { "type", "CLIPBOARD_PUSH" },
                        { "roomId", currentRoomId },
                        { "metadata", new Dictionary<string, object> {
                            { "id", clipId },
                            { "senderDeviceId", deviceId },
                            { "senderDeviceName", "PC (" + Environment.MachineName + ")" },
                            { "senderOs", "windows" },
                            { "timestamp", now },
                            { "type", "text" },
                            { "sizeBytes", Encoding.UTF8.GetByteCount(plaintext) }
                        } },
                        { "encrypted", new Dictionary<string, object> {
                            { "iv", enc.iv },
                            { "salt", enc.salt },
                            { "ciphertext", enc.ciphertext }
                        } },
                        { "timestamp", now }
                    };

                    string json = jsonSerializer.Serialize(pkt);
                    byte[] buf = Encoding.UTF8.GetBytes(json);
                    // With no token, Disconnect cannot cancel this send. A disposed or null socket
                    // makes it throw, and the catch below logs that.
                    await SendText(buf, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[CK Tray] Failed pushing clip: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Encrypts and sends a local file to the relay room.
        /// </summary>
        public async Task<bool> PushFile(string filePath)
        {
            // Returns false when a precondition fails, throws above 15,728,640 bytes, and returns
            // true once the packet is sent. Reading and encryption run on the caller's thread
            // before the first await, and errors from read, encrypt or send reach the caller.
            if (!IsConnected || string.IsNullOrEmpty(currentAccessCode) || string.IsNullOrEmpty(filePath)) return false;
            if (!File.Exists(filePath)) return false;

            FileInfo fi = new FileInfo(filePath);
            if (fi.Length > 15 * 1024 * 1024)
            {
                throw new Exception("File size exceeds 15 MB direct transfer limit.");
            }

            string fileName = Path.GetFileName(filePath);
            string mimeType = GetMimeType(filePath);
            byte[] bytes = File.ReadAllBytes(filePath);
            // Base64 grows the data by 4/3, so a 15 MB file becomes about 20 MB of characters
            // before any growth from encryption. That stays under the 50 MB MaxJsonLength.
            string base64 = Convert.ToBase64String(bytes);
            string dataUri = "data:" + mimeType + ";base64," + base64;

            // Encrypt binary payload
            var enc = NativeCrypto.Encrypt(dataUri, currentAccessCode);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string fileId = "file_pc_" + Guid.NewGuid().ToString("N").Substring(0, 8);

            var pkt = new Dictionary<string, object>
            {
                { "type", "QUICK_DROP_PUSH" },
                { "roomId", currentRoomId },
                { "metadata", new Dictionary<string, object> {
                    { "id", fileId },
                    { "senderDeviceId", deviceId },
                    { "senderDeviceName", "PC (" + Environment.MachineName + ")" },
                    { "senderOs", "windows" },
                    { "timestamp", now },
                    { "type", mimeType.StartsWith("image/") ? "image" : "file" },
                    { "fileName", fileName },
                    { "fileMimeType", mimeType },
                    { "sizeBytes", bytes.Length }
                } },
                { "encrypted", new Dictionary<string, object> {
                    { "iv", enc.iv },
                    { "salt", enc.salt },
                    { "ciphertext", enc.ciphertext }
                } },
                { "timestamp", now }
            };

            string json = jsonSerializer.Serialize(pkt);
            byte[] buf = Encoding.UTF8.GetBytes(json);
            await SendText(buf, CancellationToken.None);

            return true;
        }

        /// <summary>
        /// Sends one whole text message once the send before it has finished.
        /// </summary>
        private async Task SendText(byte[] buf, CancellationToken token)
        {
            // If the token is cancelled while waiting for the lock, this throws and nothing is
            // sent. Release sits in finally so that a failed send does not block later senders.
            await sendLock.WaitAsync(token);
            try
            {
                // The whole buffer goes out as one final text frame.
                await ws.SendAsync(new ArraySegment<byte>(buf), WebSocketMessageType.Text, true, token);
            }
            finally
            {
                sendLock.Release();
            }
        }

        /// <summary>
        /// Matching ignores case, e.g. "Photo.JPG" gives "image/jpeg". Unknown extensions and
        /// missing extensions give "application/octet-stream".
        /// </summary>
        public static string GetMimeType(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".webp": return "image/webp";
                case ".svg": return "image/svg+xml";
                case ".pdf": return "application/pdf";
                case ".txt": return "text/plain";
                case ".json": return "application/json";
                case ".zip": return "application/zip";
                case ".mp4": return "video/mp4";
                case ".mp3": return "audio/mpeg";
            }
            return "application/octet-stream";
        }

        /// <summary>
        /// The checks are substring tests in order, and the first match wins. "audio/mpeg" gives
        /// ".mp3" and "image/svg+xml" gives ".svg", while "text/plain" matches nothing and gives
        /// ".bin".
        /// </summary>
        public static string GetExtensionFromMime(string mime)
        {
            if (string.IsNullOrEmpty(mime)) return ".bin";
            if (mime.Contains("png")) return ".png";
            if (mime.Contains("jpeg") || mime.Contains("jpg")) return ".jpg";
            if (mime.Contains("gif")) return ".gif";
            if (mime.Contains("webp")) return ".webp";
            if (mime.Contains("svg")) return ".svg";
            if (mime.Contains("pdf")) return ".pdf";
            if (mime.Contains("zip")) return ".zip";
            if (mime.Contains("mp4")) return ".mp4";
            if (mime.Contains("mpeg") || mime.Contains("mp3")) return ".mp3";
            return ".bin";
        }

        /// <summary>
        /// Does the same as Disconnect, so it also raises the "Disconnected" status.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
    }
}
