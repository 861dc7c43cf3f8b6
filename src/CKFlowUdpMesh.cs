/*
 * Joins devices on a LAN into a room over UDP broadcast on one fixed port, signing each packet
 * with an HMAC of the room id and access code so that packets from other rooms are dropped. Start
 * opens a listening socket and a sending socket, then runs two background threads. The listener
 * checks each datagram's tag, records the sender in a shared peer table and raises events. The
 * beacon broadcasts a heartbeat every two seconds and prunes peers that have gone quiet. All
 * access to the peer table goes through _peerLock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;

namespace BriveVio
{
    public class CKFlowUdpMesh : IDisposable
    {
        public const int FLOW_PORT = 52815;
        // The HMAC-SHA256 room tag at the end of every packet.
        private const int ROOM_TAG_LENGTH = 32;
        
        private UdpClient _udpListener;
        private UdpClient _udpSender;
        private Thread _listenThread;
        private Thread _beaconThread;
        /// <summary>
        /// Volatile because the listener and beacon threads poll it to know when to exit.
        /// </summary>
        private volatile bool _isRunning;
        private string _roomId;
        private string _accessCode;

        private readonly object _peerLock = new object();
        /// <summary>
        /// Keyed by machine name with case-insensitive matching, so names differing only in case
        /// share one entry.
        /// </summary>
        private readonly Dictionary<string, FlowPeerInfo> _peers = new Dictionary<string, FlowPeerInfo>(StringComparer.OrdinalIgnoreCase);
        public event Action<FlowPacket, FlowPeerInfo> OnPacketReceived;
        public event Action<Dictionary<string, FlowPeerInfo>> OnPeersUpdated;

        public CKFlowUdpMesh()
        {
            _peers = new Dictionary<string, FlowPeerInfo>(StringComparer.OrdinalIgnoreCase);
        }

        public void Start(string roomId, string accessCode)
        {
            // Closes any previous sockets first; threads from an earlier Start then see they are
            // no longer the current thread and end.
            Stop();
            _roomId = roomId;
            _accessCode = accessCode;
            _isRunning = true;

            // If any setup step throws, Stop runs and leaves _isRunning false, so the send methods
            // do nothing and the caller is not told of the failure.
            try
            {
                _udpListener = new UdpClient();
                // ReuseAddress lets this socket bind the port even when another socket on the
                // machine already has it.
                _udpListener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udpListener.Client.ReceiveBufferSize = 131072;
                _udpListener.Client.Bind(new IPEndPoint(IPAddress.Any, FLOW_PORT));

                // The sender is not bound to a port, so it sends from an ephemeral port, and
                // receivers cannot reply to the source port.
                _udpSender = new UdpClient();
                _udpSender.EnableBroadcast = true;
                _udpSender.Client.SendBufferSize = 131072;

                // Background threads do not keep the process alive after the main thread exits.
                _listenThread = new Thread(ListenLoop)
                {
                    IsBackground = true,
                    Priority = ThreadPriority.Highest,
                    Name = "CKFlowUdpListener"
                };
                _listenThread.Start();

                _beaconThread = new Thread(BeaconLoop)
                {
                    IsBackground = true,
                    Name = "CKFlowUdpBeacon"
                };
                _beaconThread.Start();
            }
            catch (Exception) { Stop(); }
        }

        public void Stop()
        {
            _isRunning = false;
            try
            {
                if (_udpListener != null) _udpListener.Close();
            }
            catch { }
            try
            {
                if (_udpSender != null) _udpSender.Close();
            }
            catch { }

            // Nulling the fields makes SendPacket and the listener loop stop at their null checks.
            _udpListener = null;
            _udpSender = null;
        }

        public void SendPacketTo(string targetMachine, FlowPacket packet)
        {
            if (!_isRunning || _udpSender == null || packet == null) return;

            IPEndPoint target = null;
            // An empty name, or a name not in the peer table, leaves target null, so the packet is
            // broadcast instead.
            if (!string.IsNullOrEmpty(targetMachine))
            {
                lock (_peerLock)
                {
                    FlowPeerInfo peer;
                    if (_peers.TryGetValue(targetMachine, out peer)) target = peer.EndPoint;
                }
            }
            SendPacket(packet, target);
        }

        public void SendPacket(FlowPacket packet, IPEndPoint target = null)
        {
            if (!_isRunning || _udpSender == null || packet == null) return;

            try
            {
                // The packet goes out with its room tag after it.
                byte[] body = packet.Serialize();
                // For a 100-byte body the buffer is 132 bytes, with the tag at offsets 100 to 131.
                byte[] buffer = new byte[body.Length + ROOM_TAG_LENGTH];
                Buffer.BlockCopy(body, 0, buffer, 0, body.Length);
                Buffer.BlockCopy(RoomTag(body, body.Length), 0, buffer, body.Length, ROOM_TAG_LENGTH);
                if (target != null)
                {
                    _udpSender.Send(buffer, buffer.Length, target);
                }
                else
                {
                    // With no target the datagram goes to the limited broadcast address, so every
                    // room member on the subnet gets it.
                    _udpSender.Send(buffer, buffer.Length, new IPEndPoint(IPAddress.Broadcast, FLOW_PORT));
                }
            }
            catch { }
        }

        public bool TryGetPeer(string machineName, out FlowPeerInfo peer)
        {
            lock (_peerLock)
            {
                // The name is checked first because Dictionary lookups throw on a null key.
                if (!string.IsNullOrEmpty(machineName)) return _peers.TryGetValue(machineName, out peer);
                peer = null;
                return false;
            }
        }

        public FlowPeerInfo GetFirstRemotePeer()
        {
            lock (_peerLock)
            {
                foreach (KeyValuePair<string, FlowPeerInfo> kv in _peers)
                {
                    // Which remote peer counts as first depends on Dictionary enumeration order,
                    // which is not guaranteed.
                    if (!string.Equals(kv.Key, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        return kv.Value;
                }
                return null;
            }
        }

        private void ListenLoop()
        {
            IPEndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);
            // A thread of an earlier Start ends once a later Start has replaced it.
            while (_isRunning && _udpListener != null && Thread.CurrentThread == _listenThread)
            {
                try
                {
                    byte[] buf = _udpListener.Receive(ref remoteEp);
                    // A datagram of 32 bytes or fewer has no body in front of its tag.
                    if (buf == null || buf.Length <= ROOM_TAG_LENGTH) continue;

                    // Only a packet that ends in this room's tag is heard. FlowPacket reads the
                    // packet before the tag and ignores the bytes after it.
                    byte[] tag = RoomTag(buf, buf.Length - ROOM_TAG_LENGTH);
                    int diff = 0;
                    // All 32 bytes are folded into diff, with no early exit at the first mismatch.
                    for (int i = 0; i < ROOM_TAG_LENGTH; i++) diff |= tag[i] ^ buf[buf.Length - ROOM_TAG_LENGTH + i];
                    if (diff != 0) continue;

                    FlowPacket packet = FlowPacket.Deserialize(buf);
                    // The local machine's own broadcasts also reach this listener and are skipped
                    // here by machine name.
                    if (packet == null || string.Equals(packet.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) continue;

                    FlowPeerInfo peer;
                    bool isNew = false;
                    lock (_peerLock)
                    {
                        if (!_peers.TryGetValue(packet.MachineName, out peer))
                        {
                            peer = new FlowPeerInfo { MachineName = packet.MachineName };
                            _peers[packet.MachineName] = peer;
                            isNew = true;
                        }
                        // Uses the listening port, not the sender's ephemeral source port, so
                        // replies reach the peer's listener.
                        peer.EndPoint = new IPEndPoint(remoteEp.Address, FLOW_PORT);
                        // A zero or negative size keeps the size recorded earlier.
                        if (packet.ScreenWidth > 0) peer.ScreenWidth = packet.ScreenWidth;
                        if (packet.ScreenHeight > 0) peer.ScreenHeight = packet.ScreenHeight;
                        peer.LastSeen = DateTime.UtcNow;
                    }

                    // Heartbeats only refresh the peer table and are never passed to
                    // OnPacketReceived. The peer list event fires only the first time a peer is
                    // heard.
                    if (packet.Type == FlowPacketType.Heartbeat)
                    {
                        if (isNew && OnPeersUpdated != null) OnPeersUpdated(GetPeers());
                        continue;
                    }

                    if (OnPacketReceived != null) OnPacketReceived(packet, peer);
                }
                catch
                {
                    // Closing the socket in Stop makes Receive throw, which ends the loop. Other
                    // errors while running are ignored and receiving goes on.
                    if (!_isRunning) break;
                }
            }
        }

        private void BeaconLoop()
        {
            // The same thread check as in ListenLoop ends a beacon thread left from an earlier
            // Start.
            while (_isRunning && Thread.CurrentThread == _beaconThread)
            {
                try
                {
                    // The heartbeat carries the primary screen size, which receivers store on
                    // their entry for this machine.
                    Rectangle bounds = Screen.PrimaryScreen.Bounds;
                    FlowPacket hb = new FlowPacket
                    {
                        Type = FlowPacketType.Heartbeat,
                        MachineName = Environment.MachineName,
                        ScreenWidth = bounds.Width,
                        ScreenHeight = bounds.Height
                    };
                    SendPacket(hb);

                    lock (_peerLock)
                    {
                        List<string> stale = new List<string>();
                        DateTime now = DateTime.UtcNow;
                        foreach (KeyValuePair<string, FlowPeerInfo> kv in _peers)
                        {
                            // Peers are pruned every two seconds once silent for over eight
                            // seconds, so removal comes 8 to 10 seconds after a peer's last
                            // packet.
                            if ((now - kv.Value.LastSeen).TotalSeconds > 8.0) stale.Add(kv.Key);
                        }
                        foreach (string key in stale) _peers.Remove(key);
                        // GetPeers takes _peerLock again on the same thread, which Monitor allows
                        // because its locks are reentrant.
                        if (stale.Count > 0 && OnPeersUpdated != null) OnPeersUpdated(GetPeers());
                    }
                }
                catch { }
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// The HMAC-SHA256 of the first count bytes under the room id and access code, so that only
        /// devices of the same room hear each other.
        /// </summary>
        private byte[] RoomTag(byte[] data, int count)
        {
            // A new HMAC instance is built for every call, from the UTF-8 bytes of the room id and
            // access code joined by a newline.
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_roomId + "\n" + _accessCode)))
            {
                return hmac.ComputeHash(data, 0, count);
            }
        }

        public Dictionary<string, FlowPeerInfo> GetPeers()
        {
            lock (_peerLock)
            {
                // The new dictionary can be enumerated without the lock, but it holds the same
                // FlowPeerInfo objects, which ListenLoop keeps updating.
                return new Dictionary<string, FlowPeerInfo>(_peers, StringComparer.OrdinalIgnoreCase);
            }
        }

        public void Dispose() { Stop(); }
    }
}
